/*
 * Talks to the converter over Modbus RTU through ModbusDriver, on a serial port that the
 * constructor opens. Each parameter access takes two transactions: the array index is written to
 * IndexRegister first, then the holding registers at the decimal register number are read or
 * written. 32-bit values use two registers, high word first. The status and command registers skip
 * the index write.
 */
using System.IO.Ports;
using System.Linq;
using OsmModbusController;

namespace Configurator.Communications
{
    /// <summary>
    /// Modbus RTU через ModbusDriver: регистр - dec, индекс массива - в регистр 9, 32 бита старшим словом вперёд
    /// </summary>
    public class ModbusRTUCommunication : IFVCSerialCommunication
    {
        private const ushort IndexRegister = 9;
        /// <summary>
        /// The command word and the speed go to this register and the next one in a single write.
        /// </summary>
        private const ushort CommandRegister = 2810;
        private const ushort StatusRegister = 2910;
        private readonly SerialPort _port;
        private readonly ModbusDriver _driver;
        private readonly byte _address;

        public ModbusRTUCommunication(string portname, int baud, Parity parity, int databits, StopBits stopbits, int address, int timeout)
        {
            _port = new SerialPort(portname, baud, parity, databits, stopbits);
            _port.Open();
            _driver = new ModbusDriver(_port, timeout);
            _address = (byte)address;
        }

        private ushort[] Read(ushort addr, byte index, int count)
        {
            _driver.WriteMultipleRegisters(_address, IndexRegister, new ushort[] { index });
            return _driver.ReadHoldingRegisters(_address, addr, (ushort)count);
        }

        private uint Read32(ushort addr, byte index)
        {
            var words = Read(addr, index, 2);
            // Words 0x0001 and 0x86A0 give 0x000186A0, that is 100000.
            return (uint)words[0] << 16 | words[1];
        }

        private void Write(int addr, byte index, params ushort[] words)
        {
            _driver.WriteMultipleRegisters(_address, IndexRegister, new ushort[] { index });
            _driver.WriteMultipleRegisters(_address, (ushort)addr, words);
        }

        public void Disconnect() => _port.Close();
        public ushort ReadStatusWord() => _driver.ReadHoldingRegisters(_address, StatusRegister, 1)[0];
        public void WriteCommandWord(ushort word, ushort speed) => _driver.WriteMultipleRegisters(_address, CommandRegister, new[] { word, speed });
        /// <summary>
        /// Single-register reads narrow the 16-bit value, so ReadByte keeps its low byte.
        /// </summary>
        public byte ReadByte(ushort addr, byte index) => (byte)Read(addr, index, 1)[0];
        public ushort ReadUInt16(ushort addr, byte index) => Read(addr, index, 1)[0];
        public uint ReadUInt32(ushort addr, byte index) => Read32(addr, index);
        public short ReadInt16(ushort addr, byte index) => (short)Read(addr, index, 1)[0];
        public int ReadInt32(ushort addr, byte index) => (int)Read32(addr, index);

        /// <summary>
        /// Two characters a register, the first in the high byte.
        /// </summary>
        public string ReadString(ushort addr, byte index, int length)
        {
            // Length 5 reads 3 registers, which is six characters, and Take drops the sixth. Bytes
            // become chars by a plain cast.
            var words = Read(addr, index, (length + 1) / 2);
            return new string(words.SelectMany(w => new[] { (char)(w >> 8), (char)(w & 0xFF) }).Take(length).ToArray());
        }

        public void WriteByte(int addr, byte index, byte value) => Write(addr, index, value);
        public void WriteUInt16(ushort addr, byte index, ushort value) => Write(addr, index, value);
        public void WriteUInt32(ushort addr, byte index, uint value) => Write(addr, index, (ushort)(value >> 16), (ushort)value);
        public void WriteInt16(ushort addr, byte index, short value) => Write(addr, index, (ushort)value);
        /// <summary>
        /// The shift is done on the uint, so -2 is sent as 0xFFFF and then 0xFFFE.
        /// </summary>
        public void WriteInt32(ushort addr, byte index, int value) => Write(addr, index, (ushort)((uint)value >> 16), (ushort)value);
    }
}
