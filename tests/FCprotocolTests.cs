/*
 * Runs the FCprotocol driver over TCP against a drive from Stands, using TcpSocketSerialImpl in
 * place of a serial port and a one-second timeout. The tests cover parameter reads with and
 * without the status word, word and double-word writes, a command telegram, rejected addresses,
 * and a peer that sends a broken telegram and then hangs up.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FCprotocol;
using Xunit;

namespace Tests
{
    public class FCprotocolTests
    {
        /// <summary>
        /// Each call opens a new TCP connection to the port, and the one-second TimeOut bounds each
        /// wait for an answer.
        /// </summary>
        static FCdriver Connect(int port) =>
            new FCdriver(new TcpSocketSerialImpl(new TcpClient("127.0.0.1", port))) { TimeOut = TimeSpan.FromSeconds(1) };

        [Fact]
        public async Task ReadsParameterWithAndWithoutStatusWord()
        {
            var (drive, port) = Stands.Drive();
            var fc = Connect(port);
            // A 16-bit value is read from offset 2 of the returned bytes, while a 32-bit value is
            // rebuilt from the high word at 0 and the low word at 2.
            Assert.Equal(400, BitConverter.ToUInt16(await fc.ReadParameter(1, 0, 122, false), 2));
            var (value, status) = await fc.ReadParameterWithStatus(1, 0, 120, false);
            Assert.Equal(750u, (uint)BitConverter.ToUInt16(value, 0) << 16 | BitConverter.ToUInt16(value, 2));
            Assert.Equal(drive.StatusWord, BitConverter.ToUInt16(status, 0));
            // With the last flag set to true, the parameter comes back as text.
            Assert.StartsWith("DRIVE", System.Text.Encoding.ASCII.GetString(await fc.ReadParameter(1, 0, 1543, true)));
        }

        [Fact]
        public async Task WritesWordAndDoubleWordThenReadsThemBack()
        {
            var (drive, port) = Stands.Drive();
            var fc = Connect(port);
            // A write to index 2 leaves index 0 at 10.
            await fc.WriteParameter(1, 2, 2201, false, new byte[] { 0x01, 0x02 });
            Assert.Equal(0x0102, BitConverter.ToUInt16(await fc.ReadParameter(1, 2, 2201, false), 2));
            Assert.Equal(10u, drive.Get(2201, 0));
            // Here true writes a double word: 0x000186A0 is 100000.
            await fc.WriteParameter(1, 0, 303, true, new byte[] { 0x00, 0x01, 0x86, 0xA0 });
            var back = await fc.ReadParameter(1, 0, 303, false);
            Assert.Equal(100000u, (uint)BitConverter.ToUInt16(back, 0) << 16 | BitConverter.ToUInt16(back, 2));
        }

        [Fact]
        public async Task CommandReturnsStatusWord()
        {
            var (drive, port) = Stands.Drive();
            // WriteCommand returns the status word that follows the command, 0x0A03, and the drive
            // takes 0x2000 as its speed.
            var status = await Connect(port).WriteCommand(1, 0x047C, 0x2000);
            Assert.Equal(0x0A03, BitConverter.ToUInt16(status, 0));
            Assert.Equal(0x2000, drive.Speed);
        }

        [Fact]
        public async Task AddressOutOfRangeAndBrokenOrMissingAnswer()
        {
            var (_, port) = Stands.Drive();
            var fc = Connect(port);
            // Addresses 0 and 127 both throw InvalidAdressException.
            await Assert.ThrowsAsync<FCdriver.InvalidAdressException>(() => fc.ReadParameter(0, 0, 122, false));
            await Assert.ThrowsAsync<FCdriver.InvalidAdressException>(() => fc.WriteCommand(127, 0, 0));
            // a drive that sends a broken telegram and hangs up gives no answer
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var serve = Task.Run(() =>
            {
                using (var c = silent.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    s.Read(new byte[16], 0, 16);
                    // Writes 16 bytes and closes the connection, and the driver answers with
                    // NoAnswerException instead of returning any data.
                    s.Write(new byte[] { 2, 14, 0x81, 0x10, 0x7A, 0, 0, 0, 0, 1, 0x90, 2, 3, 0, 0, 0x78 }, 0, 16);
                }
            });
            var broken = Connect(((IPEndPoint)silent.LocalEndpoint).Port);
            await Assert.ThrowsAsync<FCdriver.NoAnswerException>(() => broken.ReadParameter(1, 0, 122, false));
            await serve;
            silent.Stop();
        }
    }
}
