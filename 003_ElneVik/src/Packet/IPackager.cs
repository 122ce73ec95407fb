using ElneVik.Models;
using System.Xml.Linq;
namespace ElneVik.Packet
{
    /// <summary>
    /// Builds request packets to the drive; byte layout follows StructSELVIRO1 or StructSELVIRO3 depending
    /// on protocol version.
    /// </summary>
    public interface IPackager
    {
        byte[] createRequest(Command command, double potenciometr);
        /// <summary>
        /// Params is passed by ref so the array itself can be replaced.
        /// </summary>
        void fillWriteParamsModels(ref ParamModel[] Params, XDocument doc, Setup setupNumber);
        byte[] PackParamModels_ToWritePacket(ParamModel[] Params, byte packetNumber);
        byte[] createRequestReadStart();
        byte[] createRequestRead(int number);
        byte[] createRequestWriteStart1();
        byte[] createRequestWriteStart2();
    }
}
