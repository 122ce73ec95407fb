using ElneVik.Models;
namespace ElneVik.PacketStruct
{
    public static class StructSELVIRO3
    {
        //START данные
        public const byte startByte = 0xE9;
        /// <summary>
        /// Same offsets as StructSELVIRO1, so DATA_START is 4 here too.
        /// </summary>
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
        //ОТПРАВКА
        public const byte StatusRequest = 1;
        public const byte ReadRequest = 4;
        public const byte WriteRequest = 5;
    }
}
