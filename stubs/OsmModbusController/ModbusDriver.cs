// Stand-in for the OsmModbusController Modbus RTU driver library (not served): an RTU master over
// SerialPort with read holding registers (0x03), write registers (0x10), CRC-16 and a reply timeout.
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using OsmModbusController.Exceptions;

namespace OsmModbusController.Exceptions
{
    public class DeviceIsNotRespondingException : Exception
    {
        public DeviceIsNotRespondingException(string message) : base(message)
        {
        }
    }
}

namespace OsmModbusController
{
    public class ModbusDriver
    {
        private readonly SerialPort _port;

        /// <summary>Milliseconds to wait for a whole reply.</summary>
        public int Timeout { get; set; }

        public ModbusDriver(SerialPort port, int timeout)
        {
            _port = port;
            Timeout = timeout;
        }

        public ushort[] ReadHoldingRegisters(byte slave, ushort start, ushort count)
        {
            var reply = Exchange(new byte[] { slave, 0x03, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count }, 5 + 2 * count);
            return Enumerable.Range(0, count).Select(i => (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i])).ToArray();
        }

        public void WriteMultipleRegisters(byte slave, ushort start, ushort[] values)
        {
            var request = new byte[] { slave, 0x10, (byte)(start >> 8), (byte)start, 0, (byte)values.Length, (byte)(values.Length * 2) }
                .Concat(values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })).ToArray();
            Exchange(request, 8);
        }

        /// <summary>
        /// Sends the frame with its CRC and collects the reply until it is whole (or an exception
        /// reply is), checking slave, function and CRC.
        /// </summary>
        private byte[] Exchange(byte[] request, int length)
        {
            var frame = request.Concat(Crc(request, request.Length)).ToArray();
            _port.DiscardInBuffer();
            _port.Write(frame, 0, frame.Length);
            var reply = new byte[length];
            int read = 0;
            var watch = Stopwatch.StartNew();
            while (read < length)
            {
                if (read >= 5 && (reply[1] & 0x80) != 0) { length = 5; break; }
                if (watch.ElapsedMilliseconds > Timeout)
                    throw new DeviceIsNotRespondingException($"Устройство {request[0]} не отвечает");
                if (_port.BytesToRead > 0) read += _port.Read(reply, read, Math.Min(length - read, _port.BytesToRead));
                else Thread.Sleep(5);
            }
            var crc = Crc(reply, length - 2);
            if (reply[0] != request[0] || (reply[1] & 0x7F) != request[1] || crc[0] != reply[length - 2] || crc[1] != reply[length - 1])
                throw new DeviceIsNotRespondingException($"Устройство {request[0]}: неверный ответ");
            if ((reply[1] & 0x80) != 0)
                throw new InvalidOperationException($"Устройство {request[0]}: исключение Modbus {reply[2]}");
            return reply;
        }

        public static byte[] Crc(byte[] data, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
