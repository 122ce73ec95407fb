/*
 * Mutable holder that ReadState updates in place with decoded state bits.
 */
using ElneVik.Models;

namespace ElneVik
{
    public class LCPState
    {
        public FVCtype SELVIROType { get; set; }
        public InitState InitState { get; set; }
    }

}
