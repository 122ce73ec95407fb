/*
 * Sends request telegrams to devices on a serial bus and returns the parsed reply. Each public
 * request method checks the address, builds a data block, wraps it with BuldTelegram (STX, length,
 * address byte with bit 7 set, data, XOR checksum), clears pending input, writes it, then awaits
 * Read. Read polls the port until the collected bytes pass CheckTelegram or TimeOut expires, and
 * ParseResponse then splits the reply into a parameter value and a status word. Every call shares
 * one port and one receive buffer field, so overlapping calls on one driver would mix their input.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FCprotocol
{
    /// <summary>
    /// The members FCdriver uses from a serial port, so the driver can be built over any
    /// implementation of them as well as over a SerialPort.
    /// </summary>
    public interface ISerial
    {
        int ReadTimeout { get; set; }
        void DiscardInBuffer();

        int BytesToRead { get; }

        System.IO.Stream BaseStream { get; }

        void Write(byte[] bytes, int offset, int size);
    }

    /// <summary>
    /// Forwards each member straight to the wrapped SerialPort.
    /// </summary>
    public class SerialPortImpl : ISerial
    {
        SerialPort port;
        public SerialPortImpl(SerialPort port)
        {
            this.port = port;
        }

        public int ReadTimeout
        {
            get
            {
                return port.ReadTimeout;
            }

            set
            {
                port.ReadTimeout = value;
            }
        }

        public void DiscardInBuffer()
        {
            port.DiscardInBuffer();
        }

        public int BytesToRead
        {
            get
            {
                return port.BytesToRead;
            }
        }

        public System.IO.Stream BaseStream
        {
            get
            {
                return port.BaseStream;
            }
        }

        public void Write(byte[] bytes, int offset, int size)
        {
            port.Write(bytes, offset, size);
        }
    }

    public class FCdriver
    {

        /// <summary>
        /// Thrown by each public request method before anything is written when the address is
        /// outside 1 to 126.
        /// </summary>
        public class InvalidAdressException : Exception
        {
            public InvalidAdressException(string message) : base(message)
            {
            }
        }
        /// <summary>
        /// Thrown when Read returns null, meaning no bytes passing CheckTelegram arrived before
        /// TimeOut or reading failed.
        /// </summary>
        public class NoAnswerException : Exception
        {
            public NoAnswerException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Indicates the beginning of a new telegram
        /// </summary>
        const byte STX = 0x2;

        /// <summary>
        /// BuildPKE shifts these codes into the upper four bits of the PKE high byte. The largest
        /// value, 15, still fits in those four bits.
        /// </summary>
        public enum ParameterCommandMasterToSlave
        {
            NoCommand = 0,
            ReadParameterValue = 1,
            WriteParameterValue_RAM_word = 2,
            WriteParameterValue_RAM_double_word = 3,
            WriteParameterValue_RAM_And_EEPROM_word = 14,
            WriteParameterValue_RAM_And_EEPROM_double_word = 13,
            ReadText = 15
        }
        public enum ParameterCommandSlaveToMaster
        {
            NoResponse = 0,
            ParameterValueTransfered_word = 1,
            ParameterValueTransfered_double_word = 2,
            CommandCannotBePerformed = 7,
            TextTransfered = 15
        }

        /// <summary>
        /// Bounds the whole polling loop in Read and is also copied into the port's ReadTimeout.
        /// </summary>
        public TimeSpan TimeOut { get; set; } = TimeSpan.FromMilliseconds(200);

        private ISerial port;
        /// <summary>
        /// Read fills this field at increasing offsets. A reply longer than 100 bytes makes
        /// ReadAsync throw, which ends Read with null.
        /// </summary>
        private byte[] buffer = new byte[100];


        public FCdriver(ISerial port)
        {
            this.port = port;
        }

        public FCdriver(SerialPort port)
        {
            this.port = new SerialPortImpl(port);
        }
        /// <summary>
        /// Accumulates incoming bytes until they form one complete telegram. A partial reply fails
        /// the length check, so the loop keeps reading. It waits 10 ms between empty polls and
        /// returns null on timeout or on any exception.
        /// </summary>
        async Task<byte[]> Read()
        {
            int readed = 0;
            Array.Clear(buffer, 0, buffer.Length);
            try
            {
                // The token cancels itself once TimeOut has passed, and the loop tests it before
                // every poll.
                var cts = new CancellationTokenSource(TimeOut);
                CancellationToken token = cts.Token;
                port.ReadTimeout = (int)TimeOut.TotalMilliseconds;
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        if (port.BytesToRead != 0)
                        {
                            Console.WriteLine(port.BytesToRead);
                            // ReadAsync may return fewer bytes than requested. Adding the actual
                            // count keeps the next read appending right after the last byte.
                            readed += await port.BaseStream.ReadAsync(buffer, readed, port.BytesToRead);
                            var bytes =  buffer.Take(readed).ToArray();
                            Console.WriteLine();
                            foreach (var b in bytes)
                            {
                                Console.Write(b + " ");
                            }
                            Console.WriteLine();
                            // For example, a 16-byte reply carries 14 in byte 1. If only 8 bytes
                            // have arrived, 14 does not equal 6, so the check fails and polling
                            // continues.
                            if (CheckTelegram(bytes))
                            {
                                return bytes;
                            }
                        }
                        else
                        {
                            await Task.Delay(10);
                        }


                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        // Any exception during polling stops the loop, and Read falls through to
                        // return null.
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Requests a value or text and returns only the parameter value bytes from the reply. Read
        /// returns only telegrams that already passed CheckTelegram, so ParseResponse never hands
        /// back a null value here.
        /// </summary>
        public async Task<byte[]> ReadParameter(byte deviceAddress, byte index, ushort paramNumber, bool isText)
        {
            if (deviceAddress < 1 || deviceAddress > 126)
            {
                throw new InvalidAdressException("Device Address must be between 1-126");
            }
            var dataA = BuildData_ParameterValueBlock(index, paramNumber, isText ? ParameterCommandMasterToSlave.ReadText : ParameterCommandMasterToSlave.ReadParameterValue);
            var telegram = BuldTelegram(deviceAddress, dataA);
            // Stale input is dropped before the request goes out, so a fast reply is not lost.
            port.DiscardInBuffer();
            port.Write(telegram, 0, telegram.Length);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine($"Request {paramNumber}");
            for (int i = 0; i < telegram.Length; i++)
            {
                Console.Write(telegram[i] + " ");
            }
            Console.WriteLine();
            var buffer = await Read();
            if (buffer == null)
            {
                Console.WriteLine("Invalid answer");
                throw new NoAnswerException("Invalid answer");

            }
            for (int i = 0; i < buffer.Length; i++)
            {
                Console.Write(buffer[i] + " ");
            }
            try
            {
                var result = ParseResponse(buffer);
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Response");
                for (int i = 0; i < result.Item2.Length; i++)
                {
                    Console.Write(result.Item2[i] + " ");
                }
                Console.WriteLine();
                if (!isText)
                {
                    // The reply value arrives high byte first in each word, and swapping the pairs
                    // lets BitConverter read it on a little-endian host. For example, 00 00 01 F4
                    // becomes 00 00 F4 01, and ToUInt16 at offset 2 gives 500.
                    SwapBytes(result.Item2);
                }
                // Reading at offset 2 needs at least four value bytes. A shorter value throws
                // here, and the catch below logs that exception and rethrows it.
                Console.WriteLine(BitConverter.ToUInt16(result.Item2, 2));
                Console.WriteLine(System.Text.Encoding.ASCII.GetString(result.Item2));
                Console.WriteLine();
                return result.Item2;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Works like ReadParameter but also returns the status word bytes. ParseResponse has
        /// already reversed those bytes so that their low byte comes first.
        /// </summary>
        public async Task<(byte[],byte[])> ReadParameterWithStatus(byte deviceAddress, byte index, ushort paramNumber,bool isText)
        {
            if (deviceAddress < 1 || deviceAddress > 126)
            {
                throw new InvalidAdressException("Device Address must be between 1-126");
            }
            var dataA = BuildData_ParameterValueBlock(index, paramNumber, isText ? ParameterCommandMasterToSlave.ReadText : ParameterCommandMasterToSlave.ReadParameterValue);
            var telegram = BuldTelegram(deviceAddress, dataA);
            // Stale input is dropped before the request goes out, so a fast reply is not lost.
            port.DiscardInBuffer();
            port.Write(telegram, 0, telegram.Length);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine($"Request {paramNumber}");
            for (int i = 0; i < telegram.Length; i++)
            {
                Console.Write(telegram[i] + " ");
            }
            Console.WriteLine();
            var buffer = await Read();
            if (buffer == null)
            {
                Console.WriteLine("Invalid answer");
                throw new NoAnswerException("Invalid answer");

            }
            for (int i = 0; i < buffer.Length; i++)
            {
                Console.Write(buffer[i] + " ");
            }
            try
            {
                var result = ParseResponse(buffer);
                var paramValue =  result.Item2;
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Response");
                for (int i = 0; i < paramValue.Length; i++)
                {
                    Console.Write(paramValue[i] + " ");
                }
                Console.WriteLine();
                if (!isText)
                {
                    SwapBytes(paramValue);
                }
                Console.WriteLine(BitConverter.ToUInt16(paramValue, 2));
                Console.WriteLine(System.Text.Encoding.ASCII.GetString(paramValue));
                Console.WriteLine();
                return (paramValue, result.Item3);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw ex;
            }
        }



        /// <summary>
        /// Always uses the RAM-and-EEPROM write commands, and isDWord picks only the command code.
        /// The value must be 2 or 4 bytes or BuildData_ParameterValueBlock throws
        /// NotSupportedException. The bytes are copied unchanged, so the caller supplies them in
        /// wire order.
        /// </summary>
        public async Task<byte[]> WriteParameter(byte deviceAddress, byte index, ushort paramNumber, bool isDWord, byte[] value)
        {
            if (deviceAddress < 1 || deviceAddress > 126)
            {
                throw new InvalidAdressException("Device Address must be between 1-126");
            }
            byte[] block = null;
            if (isDWord)
            {
                block = BuildData_ParameterValueBlock(index, paramNumber, ParameterCommandMasterToSlave.WriteParameterValue_RAM_And_EEPROM_double_word, value);
            }
            else
            {
                block = BuildData_ParameterValueBlock(index, paramNumber, ParameterCommandMasterToSlave.WriteParameterValue_RAM_And_EEPROM_word, value);
            }
            var telegram = BuldTelegram(deviceAddress, block);
            // Stale input is dropped before the request goes out, so a fast reply is not lost.
            port.DiscardInBuffer();
            port.Write(telegram, 0, telegram.Length);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine($"Request {paramNumber}");
            for (int i = 0; i < telegram.Length; i++)
            {
                Console.Write(telegram[i] + " ");
            }
            Console.WriteLine();
            var buffer = await Read();
            if (buffer == null)
            {
                Console.WriteLine("Invalid answer");
                throw new NoAnswerException("Invalid answer");

            }
            for (int i = 0; i < buffer.Length; i++)
            {
                Console.Write(buffer[i] + " ");
            }
            try
            {
                var result = ParseResponse(buffer);
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Response");
                for (int i = 0; i < result.Item2.Length; i++)
                {
                    Console.Write(result.Item2[i] + " ");
                }
                Console.WriteLine();
                // The value bytes are swapped here whether the parameter was written as a word or
                // as a double word.
                SwapBytes(result.Item2);
                Console.WriteLine(BitConverter.ToUInt16(result.Item2, 2));
                Console.WriteLine(System.Text.Encoding.ASCII.GetString(result.Item2));
                Console.WriteLine();
                return result.Item2;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sends a four-byte command block and returns the status word bytes from the reply. The
        /// telegram is 8 bytes long with a length byte of 6.
        /// </summary>
        public async Task<byte[]> WriteCommand(byte deviceAddress, ushort commandWord, ushort frequency)
        {
            if (deviceAddress < 1 || deviceAddress > 126)
            {
                throw new InvalidAdressException("Device Address must be between 1-126");
            }
            var commandWordByte = new List<byte>();
            // On a little-endian host, GetBytes puts the low byte first, so reversing sends each
            // word high byte first. For example, 0x047F goes out as 04 7F.
            commandWordByte.AddRange(BitConverter.GetBytes(commandWord).Reverse());
            commandWordByte.AddRange(BitConverter.GetBytes(frequency).Reverse());
            var block = BuildData_CommandBlock(commandWordByte.ToArray());
            var telegram = BuldTelegram(deviceAddress, block);
            // Stale input is dropped before the request goes out, so a fast reply is not lost.
            port.DiscardInBuffer();
            port.Write(telegram, 0, telegram.Length);

            var buffer = await Read();
            if (buffer == null)
            {
                Console.WriteLine("Invalid answer");
                throw new NoAnswerException("Invalid answer");
            }
            for (int i = 0; i < buffer.Length; i++)
            {
                Console.Write(buffer[i] + " ");
            }
            try
            {
                var result = ParseResponse(buffer);
                return result.Item3;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Swaps adjacent byte pairs in place and returns the same array. An odd final byte stays
        /// put, so [1,2,3] becomes [2,1,3].
        /// </summary>
        public static byte[] SwapBytes(byte[] arr)
        {
            for (int i = 0; i < arr.Length - 1; i += 2)
            {
                var temp = arr[i];
                arr[i] = arr[i + 1];
                arr[i + 1] = temp;
            }
            return arr;
        }


        /// <summary>
        /// Produces a 12-byte block: PKE (2 bytes), IND (2 bytes), 4 value bytes, then 4 zero
        /// bytes. With no value, the value bytes are zero. A 2-byte value goes into the last two
        /// value bytes.
        /// </summary>
        public byte[] BuildData_ParameterValueBlock(byte index, ushort paramNumber, ParameterCommandMasterToSlave command, byte[] value = null)
        {
            List<byte> dataBlock = new List<byte>();
            var pke = BuildPKE(command, paramNumber);
            var ind = BuildIndex(index);
            // Reversing puts the high byte first on the wire when the host is little-endian. For
            // parameter 1 with ReadParameterValue, BuildPKE gives 01 10, which goes out as 10 01.
            dataBlock.AddRange(pke.Reverse());
            dataBlock.AddRange(ind.Reverse());
            if (value == null)
            {
                dataBlock.Add(00);
                dataBlock.Add(00);
                dataBlock.Add(00);
                dataBlock.Add(00);
            }
            else if (value.Length == 2)
            {
                dataBlock.Add(00);
                dataBlock.Add(00);
                dataBlock.AddRange(value);
            }
            else if (value.Length == 4)
            {
                dataBlock.AddRange(value);
            }
            else
            {
                throw new NotSupportedException();
            }
            // These four bytes sit where GetStatusWord reads in a reply block of the same size.
            dataBlock.Add(00);
            dataBlock.Add(00);
            dataBlock.Add(00);
            dataBlock.Add(00);

            return dataBlock.ToArray();
        }
        /// <summary>
        /// Accepts exactly four bytes, the control word and the frequency already in wire order.
        /// Any other length throws.
        /// </summary>
        public byte[] BuildData_CommandBlock(byte[] commandWord)
        {
            List<byte> dataBlock = new List<byte>();
            if (commandWord.Length != 4)
            {
                throw new NotSupportedException();
            }
            dataBlock.AddRange(commandWord);

            return dataBlock.ToArray();
        }


        /// <summary>
        /// Layout is STX, length, address, data, BCC. The length byte counts the address, data and
        /// BCC bytes, which is the data length plus 2. For a 12-byte block, the telegram is 16
        /// bytes and byte 1 is 14.
        /// </summary>
        public byte[] BuldTelegram(byte deviceAddress, byte[] data)
        {
            byte[] telegram = new byte[data.Length + 4];
            byte length = (byte)(data.Length + 2);
            telegram[0] = STX;
            telegram[1] = length;
            byte addr = deviceAddress;
            // Addresses are at most 126, so they fit in the low seven bits. GetDevAddress reports
            // bit 7 as its first result.
            addr |= 0x80;
            telegram[2] = addr;
            Array.Copy(data, 0, telegram, 3, data.Length);
            // The checksum is the XOR of every byte before the last slot, including STX and the
            // length byte.
            telegram[telegram.Length - 1] = GetBCC(telegram, 0, telegram.Length - 1);
            return telegram;
        }

        /// <summary>
        /// Returns paramNumber's bytes in host order with the command code added into the upper
        /// four bits of p[1]. That byte is the high byte only on a little-endian host. Parameter
        /// numbers above 0xFFF would overlap the code, and the byte addition wraps.
        /// </summary>
        public byte[] BuildPKE(ParameterCommandMasterToSlave command, ushort paramNumber)
        {
            var p = BitConverter.GetBytes(paramNumber);
            // For example, ReadText (15) gives 0xF0, and ReadParameterValue (1) gives 0x10.
            var b = (byte)(Convert.ToByte(command) << 4);
            p[1] += b;
            return p;
        }

        /// <summary>
        /// Gives the index in host byte order, and the caller reverses it. The high byte is always
        /// zero.
        /// </summary>
        public byte[] BuildIndex(byte index)
        {
            return BitConverter.GetBytes((short)index);
        }


        /// <summary>
        /// XORs the bytes from startIndex up to, but not including, count, so count acts as an end
        /// position. A null or empty array yields 0. For example, 02 06 81 gives 02^06=04, then
        /// 04^81=85.
        /// </summary>
        public static byte GetBCC(byte[] inputStream, int startIndex, int count)
        {
            byte result = 0x00;
            if (inputStream != null)
            {
                if (inputStream.Length != 0)
                {
                    for (int i = startIndex; i < count; i++)
                    {
                        result ^= inputStream[i];
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// Returns (hasError, value, status). On a failed check both arrays are null.
        /// </summary>
        public static (bool, byte[], byte[]) ParseResponse(byte[] response)
        {
            var hasError = !CheckTelegram(response);
            if (hasError)
            {
                return (hasError, null, null);
            }
            var DataBlock = GetDataBlock(response);
            // The status word arrives high byte first, and reversing it lets BitConverter read it
            // on a little-endian host.
            var statusWordForCOM = GetStatusWord(DataBlock).Reverse().ToArray();
            return (hasError, GetParamValue(DataBlock), statusWordForCOM);
        }


        /// <summary>
        /// Requires a leading STX, a length byte equal to the total length minus 2, and a matching
        /// BCC as the last byte. An empty or one-byte buffer throws inside the try, so the method
        /// returns false.
        /// </summary>
        public static bool CheckTelegram(byte[] buffer)
        {
            try
            {
                var hasSTX = buffer.First() == STX;
                var telegramLengthIsValid = buffer[1] == buffer.Length - 2;
                var bccIsValid = buffer.Last() == GetBCC(buffer, 0, buffer.Length - 1);
                return hasSTX & bccIsValid & telegramLengthIsValid;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Splits the address byte into its bit 7 flag and the low seven bits.
        /// </summary>
        public static (bool,byte) GetDevAddress(byte[] buffer)
        {
            var b = buffer[2];
            var isBroardcast = IsBitSet(b, 7);
            var address = (b & 0x7F);
            return (isBroardcast, (byte)address);
        }
        /// <summary>
        /// Drops STX, the length byte, the address byte and the trailing BCC. A 16-byte telegram
        /// yields 12 bytes.
        /// </summary>
        public static byte[] GetDataBlock(byte[] telegram)
        {
            return telegram.Skip(3).Take(telegram.Length - 4).ToArray();
        }
        /// <summary>
        /// Drops the 4-byte PKE and IND head and the last 4 bytes. A 12-byte block yields bytes 4
        /// to 7, and a block of 8 bytes or fewer yields an empty array.
        /// </summary>
        public static byte[] GetParamValue(byte[] dataBlock)
        {
            return dataBlock.Skip(4).Take(dataBlock.Length - 8).ToArray();
        }
        /// <summary>
        /// Takes the first two of the last four bytes: bytes 8 and 9 of a 12-byte block, or bytes 0
        /// and 1 of a 4-byte block.
        /// </summary>
        public static byte[] GetStatusWord(byte[] dataBlock)
        {
            return dataBlock.Skip(dataBlock.Length - 4).Take(2).ToArray();
        }

        /// <summary>
        /// Tests bit pos, counted from 0 at the least significant bit.
        /// </summary>
        static bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }
    }
}
