/*
 * Talks to the converter over the FC protocol through FCdriver. The serial port is opened by the
 * constructor and closed by Disconnect. Every call blocks on the driver's async methods through
 * Wait. Register numbers become parameter numbers through Parameter. Numeric reads all go through
 * the four-byte Read and are narrowed afterwards, while writes send two or four bytes in reversed
 * machine order.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FCprotocol;

namespace Configurator.Communications
{
    /// <summary>
    /// Протокол FC через FCdriver: номер параметра (dec + 1) / 10, индекс - regidx
    /// </summary>
    public class FCCommunication : IFVCSerialCommunication
    {
        private readonly SerialPort _port;
        private readonly FCdriver _driver;
        private readonly byte _address;

        public FCCommunication(string portname, int baud, Parity parity, int databits, StopBits stopbits, int address)
        {
            _port = new SerialPort(portname, baud, parity, databits, stopbits);
            _port.Open();
            _driver = new FCdriver(_port);
            // Only the low 8 bits of address are kept: 257 becomes 1.
            _address = (byte)address;
        }

        /// <summary>
        /// Integer division: register 1219 gives (1219 + 1) / 10 = 122, and 105 gives 10.
        /// </summary>
        private static ushort Parameter(int addr) => (ushort)((addr + 1) / 10);

        // The driver's async calls run off the caller's context, so a blocking wait can't deadlock it.
        private static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

        /// <summary>
        /// Value bytes come pair-swapped: offset 0 holds the high word, offset 2 the low word.
        /// </summary>
        private uint Read(ushort addr, byte index)
        {
            var value = Wait(() => _driver.ReadParameter(_address, index, Parameter(addr), false));
            // The reply must hold at least four bytes. Narrowed reads keep the low bits, so
            // ReadByte returns the low byte of the word at offset 2.
            return (uint)BitConverter.ToUInt16(value, 0) << 16 | BitConverter.ToUInt16(value, 2);
        }

        private void Write(int addr, byte index, uint value, bool isDWord)
        {
            // On a little-endian machine 0x00012345 gives 45 23 01 00, which reversed is 00 01 23
            // 45; a two-byte write skips to 23 45 and drops the high word.
            var bytes = BitConverter.GetBytes(value).Reverse().Skip(isDWord ? 0 : 2).ToArray();
            Wait(() => _driver.WriteParameter(_address, index, Parameter(addr), isDWord, bytes));
        }

        public void Disconnect() => _port.Close();

        /// <summary>
        /// Every reply carries the status word; 0-10, the active set, is read for it.
        /// </summary>
        public ushort ReadStatusWord()
        {
            // Parameter 10 is passed as is, not through Parameter, and only the first two bytes of
            // Item2 are used.
            var reply = Wait(() => _driver.ReadParameterWithStatus(_address, 0, 10, false));
            return BitConverter.ToUInt16(reply.Item2, 0);
        }

        public void WriteCommandWord(ushort word, ushort speed) => Wait(() => _driver.WriteCommand(_address, word, speed));
        public byte ReadByte(ushort addr, byte index) => (byte)Read(addr, index);
        public ushort ReadUInt16(ushort addr, byte index) => (ushort)Read(addr, index);
        public uint ReadUInt32(ushort addr, byte index) => Read(addr, index);
        public short ReadInt16(ushort addr, byte index) => (short)Read(addr, index);
        public int ReadInt32(ushort addr, byte index) => (int)Read(addr, index);

        public string ReadString(ushort addr, byte index, int length)
        {
            // Only here is the last argument true. Longer text is cut to length, and shorter text
            // is returned without padding.
            var text = Encoding.ASCII.GetString(Wait(() => _driver.ReadParameter(_address, index, Parameter(addr), true)));
            return text.Length > length ? text.Substring(0, length) : text;
        }

        public void WriteByte(int addr, byte index, byte value) => Write(addr, index, value, false);
        public void WriteUInt16(ushort addr, byte index, ushort value) => Write(addr, index, value, false);
        public void WriteUInt32(ushort addr, byte index, uint value) => Write(addr, index, value, true);
        /// <summary>
        /// Negative values go as two's complement: -1 is sent as FF FF.
        /// </summary>
        public void WriteInt16(ushort addr, byte index, short value) => Write(addr, index, (ushort)value, false);
        public void WriteInt32(ushort addr, byte index, int value) => Write(addr, index, (uint)value, true);
    }
}
