/*
 * Common contract of the FC and Modbus RTU links: typed reads and writes of a register at an array
 * index, a status word read, a command word with a speed, and Disconnect to close the port. Signed
 * and unsigned variants differ only in the cast.
 */
namespace Configurator.Communications
{
    /// <summary>
    /// Обмен с преобразователем по последовательной линии: addr - регистр Modbus (dec), index - индекс массива
    /// </summary>
    public interface IFVCSerialCommunication
    {
        void Disconnect();
        ushort ReadStatusWord();
        void WriteCommandWord(ushort word, ushort speed);
        byte ReadByte(ushort addr, byte index);
        ushort ReadUInt16(ushort addr, byte index);
        uint ReadUInt32(ushort addr, byte index);
        short ReadInt16(ushort addr, byte index);
        int ReadInt32(ushort addr, byte index);
        string ReadString(ushort addr, byte index, int length);
        void WriteByte(int addr, byte index, byte value);
        void WriteUInt16(ushort addr, byte index, ushort value);
        void WriteUInt32(ushort addr, byte index, uint value);
        void WriteInt16(ushort addr, byte index, short value);
        void WriteInt32(ushort addr, byte index, int value);
    }
}
