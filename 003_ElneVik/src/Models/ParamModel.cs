/*
 * Pairs a parameter number string with a raw byte array.
 */
namespace ElneVik.Models
{
    public class ParamModel
    {
        public string number { get; set; }
        public byte[] byteArray { get; set; }
    }
}
