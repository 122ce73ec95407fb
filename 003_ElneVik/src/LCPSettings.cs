/*
 * Reads and writes two text settings, a version string, a state byte and a 16-bit potentiometer
 * value on a device through a Transport, using small framed requests. Each request is a start
 * byte, a register address and a payload length, followed by the payload, and every reply is
 * parsed from index 3 onward. All exchanges go through SendWithTry, which turns any exception into
 * a logged null. Each public method handles that null in its own way: it keeps the old value, sets
 * a null property, throws, or returns WriteResponse.Error. Read results are cached in the public
 * properties, and ReadState updates the shared State object in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneVik.Service;
using ElneVik.Models;
using ElneVik.Packet;

namespace ElneVik
{
    public class LCPSettings
    {
        private const byte StartByte = 0xA8;
        private const byte PasswordAddress = 0x01;
        private const byte NameApAddress = 0x02;
        private const byte VersionAddress = 0x05;
        private const byte StateAddress = 0x06;
        private const byte PotenciometerAddress = 0x07;
        private const byte SaveCommandAddress = 0x08;
        private readonly Transport _transport;
        private ILogger _logger;
        public string Password { get; private set; }
        public string NameAp { get; private set; }
        public string Ver { get; private set; }
        public LCPState State { get; private set; }= new LCPState();
        public ushort Potenciometer { get; private set; }
        /// <summary>
        /// Read requests carry a zero payload length and no payload; these arrays are reused on
        /// every call.
        /// </summary>
        private readonly byte[] _passwordRequest = {StartByte, PasswordAddress, 0x00};
        private readonly byte[] _nameApRequest = {StartByte, NameApAddress, 0x00};
        private readonly byte[] _versionRequest = { StartByte, VersionAddress, 0x00 };
        private readonly byte[] _stateRequest = {StartByte, StateAddress, 0x00};
        private readonly byte[] _potenciometerRequest = { StartByte, PotenciometerAddress, 0x00 };

        /// <summary>
        /// Without a logger argument, the ILogger registered in ServiceLocator is used, which by
        /// default is a console logger; if none is registered, construction throws.
        /// </summary>
        public LCPSettings(Transport transport, ILogger logger=null)
        {
            _logger = logger;
            if (_logger == null)
            {
                _logger = ServiceLocator.GetService<ILogger>();
            }
            _transport = transport;
        }

        /// <summary>
        /// Reads five values in a fixed order. A failed string read sets that property to null and
        /// continues, but a failed potentiometer read throws, so ReadState is then never reached
        /// and State keeps its old value.
        /// </summary>
        public async Task ReadAll()
        {
            var result = await SendWithTry(_transport, _nameApRequest);
            
            // Text starts at reply index 3 and runs to the end of the reply array.
            NameAp = (result != null) ? BytesToAscii(result, 3) : null;
            result = await SendWithTry(_transport, _passwordRequest);
            Password = (result != null) ? BytesToAscii(result, 3) : null;
            result = await SendWithTry(_transport, _versionRequest);
            Ver = (result != null) ? BytesToAscii(result, 3) : null;
            await ReadPotenciometer();
            await ReadState();
        }
        public async Task<LCPState> ReadState()
        {
            var result = await SendWithTry(_transport, _stateRequest);
            // On a failed exchange the previous State is returned unchanged rather than reset.
            if (result == null)
            {
                return State;
            }
            // Bit 0 of reply byte 3 is the init flag. Bit 1 (SELVIRO1) is checked before bit 2 (SELVIRO3),
            // so if both are set the result is SELVIRO1.
            var state = new BitArray(new[] {result[3]});
            // BitArray index 0 is the least significant bit: reply byte 0x05 gives Undefined and
            // SELVIRO3, while 0x02 gives Ok and SELVIRO1.
            State.InitState = state[0] ? InitState.Undefined : InitState.Ok;          
            if (state[1])
            {
                State.SELVIROType = FVCtype.SELVIRO1;
            }else if (state[2])
            {
                State.SELVIROType = FVCtype.SELVIRO3;
            }
            else
            {
                State.SELVIROType = FVCtype.Undefined;
            }
            return State;
        }
        public async Task<ushort> ReadPotenciometer()
        {
            var result = await SendWithTry(_transport, _potenciometerRequest);
            if (result == null)
            {
                // Unlike the string reads, a missing reply here is an exception, which also aborts
                // ReadAll.
                throw  new Exception("Error read Potenctiometer data from LCP");
            }
            // Reply bytes 3 and 4 are combined in the machine's byte order; on a little-endian
            // machine 0x34, 0x12 gives 0x1234 (4660). A reply shorter than five bytes makes this
            // throw.
            Potenciometer = BitConverter.ToUInt16(result, 3);
            return Potenciometer;
        }
        public async Task<WriteResponse> WriteNameAp(string name)
        {
            // Null, empty or over-30-character names are rejected before anything is sent, so the
            // length fits the single length byte.
            if (string.IsNullOrEmpty(name) || name.Length > 30)
            {
                throw new Exception("Длина имени точки доступа должно быть не более 30 символов");
            }
            var offset = 3;
            // Example: "AP1" becomes A8 02 03 41 50 31, the header followed by one byte per
            // character.
            var request = new byte[name.Length + offset];
            request[0] = StartByte;
            request[1] = NameApAddress;
            request[2] = (byte) name.Length;
            AsciiEncoding(name).CopyTo(request, offset);
            var result = await SendWithTry(_transport, request);
            if (result == null)
            {
                return WriteResponse.Error;
            }
            // Reply byte 3 is the status: 0 is OK, 1 BadName, 2 Undefined, and anything else
            // Error.
            switch (result[3])
            {
                case 0:
                    return WriteResponse.OK;
                case 1:
                    return WriteResponse.BadName;
                case 2:
                    return WriteResponse.Undefined;
                default:
                    return WriteResponse.Error;
            }
        }
        public async Task<WriteResponse> WritePassword(string pass)
        {
            if(pass != null && pass.Length > 30)
            {
                throw new Exception("Длина пароля точки доступа должна быть не более 30 символов");
            }
            // Null or empty is replaced by "0", which is sent as length 1 with a single zero byte
            // instead of the character '0'; passing the string "0" produces the same request.
            if (string.IsNullOrEmpty(pass))
            {
                pass = "0";
            }
            var offset = 3;
            var request = new byte[pass.Length + offset];
            request[0] = StartByte;
            request[1] = PasswordAddress;
            request[2] = (byte)pass.Length;         
            if (pass == "0")
            {
                request[3] = 0x00;
            }
            else
            {
                AsciiEncoding(pass).CopyTo(request, offset);
            }
            var result = await SendWithTry(_transport, request);
            if (result == null)
            {
                return WriteResponse.Error;
            }
            // Same status mapping as WriteNameAp.
            switch (result[3])
            {
                case 0:
                    return WriteResponse.OK;
                case 1:
                    return WriteResponse.BadName;
                case 2:
                    return WriteResponse.Undefined;
                default:
                    return WriteResponse.Error;
            }
        }
        public async Task<WriteResponse> WritePotenciometer(ushort value)
        {
            var request = new byte[5];
            request[0] = StartByte;
            request[1] = PotenciometerAddress;
            request[2] = 0x02;
            // Value bytes use the same machine byte order as ReadPotenciometer, so a written value
            // reads back identically on the same platform.
            BitConverter.GetBytes(value).CopyTo(request, 3);
            var result = await SendWithTry(_transport, request);
            if (result == null)
            {
                return WriteResponse.Error;
            }
            switch (result[3])
            {
                case 0:
                    return WriteResponse.OK;
                case 1:
                    return WriteResponse.BadName;
                case 2:
                    return WriteResponse.Undefined;
                default:
                    return WriteResponse.Error;
            }
        }
        public async Task<WriteResponse> WriteSaveCommand()
        {
            var request = new byte[3];
            request[0] = StartByte;
            request[1] = SaveCommandAddress;
            request[2] = 0x00;
            var result = await SendWithTry(_transport, request);
            if (result == null)
            {
                return WriteResponse.Error;
            }
            // Here only status 0 counts as success; every other code is Error.
            switch (result[3])
            {
                case 0:
                    return WriteResponse.OK;
                default:
                    return WriteResponse.Error;
            }
        }
        /// <summary>
        /// Maps each byte to the char with the same code, 0 to 255, concatenating from startIndex
        /// to the end; a startIndex at or past the end gives an empty string.
        /// </summary>
        private static string BytesToAscii(IReadOnlyList<byte> arr, int startIndex)
        {
            string temp = "";
            for (int i = startIndex; i < arr.Count; i++)
            {
                temp += Convert.ToChar(arr[i]).ToString();
            }
            return temp;
        }
        /// <summary>
        /// Keeps only the low byte of each char, so characters above 255 are truncated rather than
        /// encoded.
        /// </summary>
        private static byte[] AsciiEncoding(string str)
        {
            var temp = new byte[str.Length];
            var arr = str.ToCharArray();
            for (var i = 0; i < temp.Length; i++)
            {
                temp[i] = (byte)arr[i];
            }
            return temp;
        }
        /// <summary>
        /// Any exception from printing the request or from the send is written to the debug log and
        /// reported as null, so callers see failures only as a null reply.
        /// </summary>
        private async Task<byte[]> SendWithTry(Transport transport, byte[] request)
        {
            try
            {
                Transport.ConsoleWrite(request, true);
                return await transport.SendATPacketAsync(request, 500, 500);
            }
            catch (Exception e)
            {
                _logger.Debug(e.ToString());
                return null;
            }
        }
    }
}
