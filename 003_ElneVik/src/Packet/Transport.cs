/*
 * Exchanges request and response frames with a device over one TCP socket and logs the bytes.
 * OpenConnection must succeed before either send method, because both read the static Client that
 * it creates. CloseConnection and a failed open set Client to null. Client and the logger are
 * static, so all Transport instances share one socket and the logger of the most recently
 * constructed instance. Each send writes the whole request and reads into a fixed buffer. A frame
 * checker then either trims that buffer to the first valid frame or reports none, and a missing
 * frame ends in an exception.
 */
using System;
using System.Threading.Tasks;
using Sockets.Plugin;
using System.Threading;
using ElneVik.Models;
using ElneVik.PacketStruct;
using ElneVik.Service;

namespace ElneVik.Packet
{
    public class Transport
    {
        private string ip;
        private int port;
        /// <summary>
        /// Milliseconds allowed for connecting and for starting a disconnect; 10000 is ten seconds.
        /// </summary>
        private int socketTimeout = 10000;
        /// <summary>
        /// Shared by every instance; null before a successful OpenConnection and after
        /// CloseConnection or a failed open.
        /// </summary>
        public static TcpSocketClient Client { get; set; }
        private static ILogger _logger;
        
        /// <summary>
        /// When no logger is passed, one is fetched from ServiceLocator; either way it replaces the
        /// static logger used by all instances.
        /// </summary>
        public Transport(string ip, int port, ILogger logger = null)
        {
            _logger = logger;

            if (logger == null)
            {
                _logger = ServiceLocator.GetService<ILogger>();
            }

            this.ip = ip;
            this.port = port;
        }
        
        public async Task<bool> OpenConnection()
        {
                var connectionResult = false;

                try
                {
                    // Any previous socket is disconnected first; a failure there is only logged,
                    // so the new connection attempt still runs.
                    if (Client != null)
                    {
                        try { await Client.DisconnectAsync(); }
                        catch (Exception ex)
                        {
                            _logger.Debug($"Ошибка отсоединения от сокета {ex}");
                        }
                    }

                    Client = new TcpSocketClient();

                    // The token cancels the connect after socketTimeout ms, which surfaces as
                    // OperationCanceledException and is logged as a timeout.
                    var token = new CancellationTokenSource(socketTimeout).Token;
                    
                    var cTask = Client.ConnectAsync(ip, port, false, token);
                    
                    await cTask;
                    
                    connectionResult = true;
                }
                catch(OperationCanceledException ex)
                {
                    _logger.Debug($"Превышен таймаут ({socketTimeout}ms) подключения к сокету");
                    _logger.Debug(ex.ToString());
                }
                catch(Exception ex)
                {
                    _logger.Debug(ex.ToString());
                }

                // On any failure the unconnected client is disposed and cleared, so callers see
                // Client as null rather than a dead socket.
                if (!connectionResult)
                {
                    Client?.Dispose();
                    Client = null;
                }

                return connectionResult;
        }

        public async Task CloseConnection()
        {
            if (Client != null)
            {
                // This token only stops the task from starting once the timeout has passed; it
                // does not cancel a DisconnectAsync already running.
                var token = new CancellationTokenSource(socketTimeout).Token;

                await Task.Run(async () => await Client.DisconnectAsync(), token);

                Client = null;
            }

            // The 10 ms pause runs even when there was no client.
            await Task.Delay(10);
        }

        /// <summary>
        /// Sends a request and collects reply bytes over up to ten rounds until CheckATPacket finds
        /// a complete frame. On success the returned array holds exactly that frame; otherwise an
        /// exception is thrown.
        /// </summary>
        public async Task<byte[]> SendATPacketAsync(byte[] request, int bufferSize = 500, int timeout = 500)
        {
            var readedBytes = 0;

            byte[] response = new byte[0];

            try
            {

                // A bufferSize of 0 sizes the reply buffer to the request, e.g. a 12-byte request
                // gets a 12-byte buffer.
                if (bufferSize == 0) { bufferSize = request.Length; }

                response = new byte[bufferSize];

                var readStream = Client.ReadStream;
                // ReadTimeout bounds each blocking Read; with the defaults the worst case is about
                // ten rounds of 150 ms wait plus 500 ms read, roughly 6.5 seconds.
                readStream.ReadTimeout = timeout;
                readStream.Flush();

                var writeStream = Client.WriteStream;

                writeStream.Write(request, 0, request.Length);
                writeStream.Flush();

                readedBytes = 0;

                var gotIt = false;

                int triesCount = 0;
                while (triesCount++ < 10)
                {
                    // The pause before each read lets more of the reply arrive.
                    await Task.Delay(150);

                    // size marks where this round's bytes start, so only the new slice is logged
                    // below.
                    var size = readedBytes;

                    try
                    {
                        await Task.Run(async () =>
                        {
                            // Each read appends after the bytes already collected, into the space
                            // left in the buffer.
                            readedBytes += readStream.Read(response, readedBytes, response.Length - readedBytes);
                            await Task.Delay(10);
                        });
                    }
                    catch (System.IO.IOException)
                    {
                        // A read timeout only ends this round; the next rounds read again.
                        _logger.Debug("Read timeout, wait new message");
                    }

                    byte[] fullResponse = new byte[readedBytes - size];

                    System.Array.Copy(response, size, fullResponse, 0, readedBytes - size);

                    ConsoleWrite(fullResponse, false);

                    // The check runs over all bytes collected so far, so a frame split across
                    // rounds is found once its last byte arrives.
                    gotIt = CheckATPacket(ref response, readedBytes);

                    if (gotIt) { break; }
                }

                if (!gotIt) { throw new Exception("Не удалось распознать пакет"); }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return response;
        }

        /// <summary>
        /// Finds the first byte 168 and treats the byte two places after it as a length; the frame
        /// is that length plus 3 bytes. E.g. with readedBytes 8 and bytes 5,168,1,4,... the start
        /// is index 1, the length byte 4 gives a 7-byte frame, and 1 + 7 = 8 fits, so indexes 1 to
        /// 7 become the new response. No checksum is checked.
        /// </summary>
        public static bool CheckATPacket(ref byte[] response, int readedBytes)
        {
            byte startByte = 168;

            for (int a = 0; a < readedBytes; a++)
            {
                if (response[a] == startByte)
                {

                    // Only the first 168 is considered: if its length byte or its full frame has
                    // not arrived yet, the method returns false instead of scanning further.
                    if (a + 2 < readedBytes)
                    {
                        int packetSize = response[a + 2] + 3;

                        if (packetSize + a <= readedBytes)
                        {
                            byte[] fixResponse = new byte[packetSize];

                            System.Array.Copy(response, a, fixResponse, 0, packetSize);

                            response = fixResponse;

                            return true;
                        }
                        else return false;
                    }
                    else return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the request and makes a single read attempt, because the loop body runs once. It
        /// then requires CheckPacket to find a frame of the given type and throws if Client is null
        /// or no frame is found.
        /// </summary>
        public async Task<byte[]> SendPacketAsync(byte[] request, int bufferSize, FVCtype type, CancellationToken cancellationToken = default(CancellationToken))
        {
            byte[] response = new byte[0];

            if (Client == null) { throw new Exception("Сокет неожиданно стал null"); }

            response = new byte[bufferSize];

            var readStream = Client.ReadStream;

            await readStream.FlushAsync(cancellationToken);

            // Reads and writes each get a 1000 ms timeout.
            readStream.ReadTimeout = 1000;

            var writeStream = Client.WriteStream;
            writeStream.WriteTimeout = 1000;

            await writeStream.WriteAsync(request, 0, request.Length, cancellationToken);
            await writeStream.FlushAsync(cancellationToken);

            var readedBytes = 0;

            var gotIt = false;

            int triesCount = 0;
            while (triesCount++ < 1)
            {
                try
                {
                    await Task.Run(async () =>
                      {
                          readedBytes += readStream.Read(response, readedBytes, response.Length - readedBytes);
                          await Task.Delay(10, cancellationToken);
                      }, cancellationToken);
                }
                catch (Exception)
                {
                    // Any read failure, including cancellation, is only logged; the check below
                    // still runs on whatever was read.
                    _logger.Debug("Read timeout, wait new message");
                }

                // The whole buffer is logged, including unused zero bytes past readedBytes.
                ConsoleWrite(response, false);

                gotIt = CheckPacket(ref response, type, readedBytes);

                if (gotIt) { break; }
            }

            if (!gotIt) { throw new Exception("Не удалось распознать пакет"); }

            return response;
        }


        /// <summary>
        /// A frame starts with 232 for SELVIRO1 and 233 otherwise; the next byte is the total frame
        /// length including the trailing checksum byte.
        /// </summary>
        private static bool CheckPacket(ref byte[] response, FVCtype type, int readedBytes)
        {

            byte packetIndicator = type == FVCtype.SELVIRO1 ? StructSELVIRO1.startByte : StructSELVIRO3.startByte;

            for (int a = 0; a < readedBytes; a++)
            {
                if (response[a] == packetIndicator)
                {
                    // A start byte as the last byte read means its length byte has not arrived, so
                    // the scan gives up.
                    if (a + 1 >= readedBytes)
                    {
                        return false;
                    }

                    int fieldCount = response[a + 1];

                    // Frames that run past the bytes read, or that are 3 bytes or shorter, are
                    // skipped, and the scan continues at the next byte.
                    if (fieldCount + a > readedBytes || fieldCount <= 3)
                    {
                        continue;
                    }

                    byte BccByte = response[a + fieldCount - 1];

                    // The checksum is the byte-wrapping sum of every frame byte before the last.
                    // E.g. a 5-byte frame at a = 0 sums bytes 0 to 3 modulo 256 and compares the
                    // result with byte 4.
                    byte wholePacketBcc = GetBcc(response, a, fieldCount - 1);

                    // Sum of the bytes after the first three header bytes, excluding the checksum;
                    // used for SELVIRO1 on message types 19 and 20.
                    byte tailPart = GetBcc(response, a + 3, fieldCount - 4);

                    byte clcBcc = wholePacketBcc;

                    // Type and special-message bytes are read relative to the frame start a.
                    if (response[a + 2] == StructSELVIRO3.ReadData || response[a + 2] == StructSELVIRO3.WriteData)
                    {
                        if (type == FVCtype.SELVIRO1)
                        {
                            // For SELVIRO1 read or write replies the sum covers only bytes after
                            // the three header bytes, so the 5-byte example compares byte 4 with
                            // byte 3 alone.
                            clcBcc = tailPart;
                        }

                        //---fix special message
                        if (response[a + 3] == 255 && response[a + 4] == 2)
                        {
                            // A frame with 255 and 2 right after the type byte is returned without
                            // any checksum comparison.
                            byte[] fullResponse = new byte[fieldCount];

                            System.Array.Copy(response, a, fullResponse, 0, fieldCount);

                            response = fullResponse;

                            return true;
                        }
                    }

                    // A checksum byte of 0 is accepted as well as a matching sum; either way the
                    // buffer is replaced by just the frame.
                    if (BccByte == clcBcc || BccByte == 0)
                    {
                        byte[] fullResponse = new byte[fieldCount];

                        System.Array.Copy(response, a, fullResponse, 0, fieldCount);

                        response = fullResponse;

                        return true;
                    }

                }
            }

            return false;
        }

        /// <summary>
        /// Adds count bytes from start into a byte, which wraps modulo 256: e.g. 200 + 100 gives
        /// 44. A count of 0 returns 0.
        /// </summary>
        public static byte GetBcc(byte[] array, int start, int count)
        {
            byte bcc = 0;

            for (int a = start; a < start + count; a++)
            {
                bcc += array[a];
            }

            return bcc;
        }

        /// <summary>
        /// Logs bytes as decimal comma list; "lpo" marks outgoing, "selviro" incoming.
        /// </summary>
        public static void ConsoleWrite(byte[] response, bool isRequest = true)
        {
            var text = "";

            // Each byte is followed by a comma, so bytes 1 and 2 log as 1,2, with a trailing
            // comma.
            for (int a = 0; a < response.Length; a++)
            {
                text += response[a] + ",";
            }

            var t = "lpo";
            if (!isRequest) { t = "selviro"; }

            _logger.Debug($"{DateTime.Now.ToString("HH:mm:ss.fff")} {t}: {text}");
        }

        /// <summary>
        /// Logs bytes 32 to 127 as characters and all others as decimals, each followed by an
        /// underscore: bytes 65 and 10 give A_10_.
        /// </summary>
        public static void ConsoleWriteAscii(byte[] response)
        {
            var text = "";

            foreach (var s in response)
            {
                if (s > 31 && s < 128)
                {
                    text += Convert.ToChar(s).ToString() + "_";
                }
                else
                {
                    text += s + "_";
                }
            }

            _logger.Debug(text);
        }

        /// <summary>
        /// Logs a blank line and the packet number, then the packet's bytes as a comma list between
        /// two banner lines.
        /// </summary>
        public static void ConsoleWrite(byte[] response, int packetNumber)
        {
            _logger.Debug("");
            _logger.Debug("Номер пакета : " + packetNumber);
            _logger.Debug("parsed***********************************************************");
            var text = "";

            for (int a = 0; a < response.Length; a++)
            {
                text += response[a] + ",";
            }

            _logger.Debug(text);
            _logger.Debug("parsed***********************************************************");
        }
    }
}
