/*
 * Fixes the byte layout of StructSELVIRO1 packets: start byte, length, answer type and state sit
 * at offsets 0 to 3, data begins at offset 4, and status, read and write commands have their own
 * codes.
 */
using ElneVik.Models;
namespace ElneVik.PacketStruct
{
    public static class StructSELVIRO1
    {
        //START данные
        public const byte startByte = 0xE8;
        public const byte START = 0;
        public const byte LENGTH = START + 1;
        public const byte TYPEANSWER = LENGTH + 1;
        public const byte STATE = TYPEANSWER + 1;
        //DATA
        public const byte DATA_START = STATE + 1;


        //КОМАНДЫ
        //start/stop/status
        public const byte StatusPacket = 0x11;
        //read
        public const byte ReadStart = 0x12;
        public const byte ReadData = 0x13;
        //write
        public const byte WriteData = 0x14;
    }
}
