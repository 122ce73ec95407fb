// Stand-in for the frequency converter on its serial line (a device: not rebuilt).
// Listens on 127.0.0.1:PORT and answers FC telegrams and Modbus RTU frames from a small
// parameter table it holds and changes; socat joins a pty to it for the serial side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Drive
{
    /// <summary>One parameter: its width in bytes (0 for text) and its values per index and set.</summary>
    public class Param
    {
        public int Size;
        public bool TwoSets = true;
        public string Text;
        public Dictionary<int, uint[]> Values = new Dictionary<int, uint[]>();

        public uint[] At(int index) => Values.ContainsKey(index) ? Values[index] : Values[0];
    }

    public class Drive
    {
        public byte Address = 1;
        public Dictionary<int, Param> Table = new Dictionary<int, Param>();
        public ushort ControlWord, Speed;
        int modbusIndex;

        public Drive()
        {
            Add(10, 2, false, 1);        // 0-10 active set
            Add(11, 2, false, 1);        // 0-11 set being edited
            Add(20, 1, true, 1, 2);      // 0-20 display line (uint8)
            Add(120, 4, true, 750, 1100);   // 1-20 motor power, 0.01 kW
            Add(122, 2, true, 400, 380);    // 1-22 motor voltage, V
            Add(303, 4, true, 5000, 6000);  // 3-03 maximum reference, 0.01
            Add(315, 2, true, unchecked((uint)-20), 10); // 3-15 reference offset, int16
            Add(341, 4, true, 300, 500);    // 3-41 ramp-up time, 0.01 s
            Add(2201, 2, true, 10, 20);     // 22-01 array, index 0..2
            Table[2201].Values[1] = new uint[] { 11, 21 };
            Table[2201].Values[2] = new uint[] { 12, 22 };
            Table[1543] = new Param { Size = 0, TwoSets = false, Text = "DRIVE STAND-IN V1.0" }; // 15-43 version
        }

        void Add(int number, int size, bool twoSets, uint set1, uint set2 = 0)
        {
            Table[number] = new Param { Size = size, TwoSets = twoSets };
            Table[number].Values[0] = new uint[] { set1, twoSets ? set2 : set1 };
        }

        int Set(Param p) => p.TwoSets && Table[11].Values[0][0] == 2 ? 1 : 0;

        public uint Get(int number, int index) { var p = Table[number]; return p.At(index)[Set(p)]; }

        public void Put(int number, int index, uint value)
        {
            var p = Table[number];
            if (!p.Values.ContainsKey(index)) p.Values[index] = (uint[])p.Values[0].Clone();
            p.Values[index][Set(p)] = value;
            if (!p.TwoSets) p.Values[index][1] = value;
        }

        public ushort StatusWord => (ushort)(0x0203 | ((ControlWord & 0x40) != 0 ? 0x0800 : 0));

        /// <summary>Returns the length of a whole frame at the start of buf and its answer, or 0.</summary>
        public int Answer(List<byte> buf, out byte[] answer)
        {
            answer = null;
            if (buf.Count >= 4 && buf[0] == 0x02 && buf.Count >= buf[1] + 2)
            {
                var t = buf.Take(buf[1] + 2).ToArray();
                byte bcc = 0;
                for (int i = 0; i < t.Length - 1; i++) bcc ^= t[i];
                if (bcc == t[t.Length - 1])
                {
                    answer = Fc(t);
                    return t.Length;
                }
            }
            if (buf.Count >= 8)
            {
                int len = buf[1] == 0x10 && buf.Count > 6 ? 9 + buf[6] : 8;
                if (buf.Count >= len)
                {
                    var f = buf.Take(len).ToArray();
                    if (Crc(f, len - 2) == (f[len - 2] | f[len - 1] << 8))
                    {
                        answer = Modbus(f);
                        return len;
                    }
                }
            }
            return 0;
        }

        byte[] Fc(byte[] t)
        {
            if ((t[2] & 0x7F) != Address) return null;
            var data = t.Skip(3).Take(t.Length - 4).ToArray();
            var reply = new List<byte>();
            if (data.Length == 4)
            {
                ControlWord = (ushort)(data[0] << 8 | data[1]);
                Speed = (ushort)(data[2] << 8 | data[3]);
            }
            else
            {
                int command = data[0] >> 4, number = (data[0] & 0x0F) << 8 | data[1], index = data[3];
                uint value = (uint)(data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7]);
                int code;
                byte[] pwe;
                // a word write (2, 14) takes a 1- or 2-byte parameter, a double word one (3, 13) a 4-byte one
                bool write = command == 2 || command == 3 || command == 13 || command == 14;
                if (!Table.ContainsKey(number) || (command == 15) != (Table[number].Size == 0)
                    || write && (command == 3 || command == 13) != (Table[number].Size == 4))
                {
                    code = 7;
                    pwe = new byte[4];
                }
                else if (command == 15)
                {
                    code = 15;
                    pwe = Encoding.ASCII.GetBytes(Table[number].Text);
                }
                else
                {
                    if (write) Put(number, index, value);
                    code = Table[number].Size == 4 ? 2 : 1;
                    pwe = BitConverter.GetBytes(Get(number, index)).Reverse().ToArray();
                }
                reply.Add((byte)(code << 4 | number >> 8));
                reply.Add((byte)number);
                reply.Add(0);
                reply.Add((byte)index);
                reply.AddRange(pwe);
            }
            reply.Add((byte)(StatusWord >> 8));
            reply.Add((byte)StatusWord);
            reply.Add((byte)(Speed >> 8));
            reply.Add((byte)Speed);
            var telegram = new List<byte> { 0x02, (byte)(reply.Count + 2), (byte)(Address | 0x80) };
            telegram.AddRange(reply);
            byte bcc = 0;
            foreach (var b in telegram) bcc ^= b;
            telegram.Add(bcc);
            return telegram.ToArray();
        }

        // Register r holds word (r + 1) % 10 of parameter (r + 1) / 10: a 32-bit value high word first,
        // a text two characters a register.
        ushort ReadRegister(int r)
        {
            switch (r)
            {
                case 9: return (ushort)modbusIndex;
                case 2810: return ControlWord;
                case 2811: return Speed;
                case 2910: return StatusWord;
                case 2911: return Speed;
            }
            var p = Find(r, out int number, out int word);
            if (p.Size == 0)
            {
                var text = p.Text.PadRight(2 * word + 2);
                return (ushort)(text[2 * word] << 8 | text[2 * word + 1]);
            }
            uint v = Get(number, modbusIndex);
            return (ushort)(p.Size == 4 && word == 0 ? v >> 16 : v);
        }

        void WriteRegister(int r, ushort w)
        {
            switch (r)
            {
                case 9: modbusIndex = w; return;
                case 2810: ControlWord = w; return;
                case 2811: Speed = w; return;
            }
            var p = Find(r, out int number, out int word);
            uint v = Get(number, modbusIndex);
            if (p.Size == 4) v = word == 0 ? (uint)w << 16 | (v & 0xFFFF) : (v & 0xFFFF0000) | w;
            else v = p.Size == 1 ? (uint)(w & 0xFF) : w;
            Put(number, modbusIndex, v);
        }

        Param Find(int r, out int number, out int word)
        {
            for (word = 0; word < 20; word++)
            {
                number = (r + 1 - word) / 10;
                if ((r + 1 - word) % 10 == 0 && Table.ContainsKey(number))
                {
                    var p = Table[number];
                    if (word < (p.Size == 0 ? (p.Text.Length + 1) / 2 : p.Size == 4 ? 2 : 1)) return p;
                }
            }
            throw new KeyNotFoundException();
        }

        byte[] Modbus(byte[] f)
        {
            if (f[0] != Address) return null;
            int start = f[2] << 8 | f[3], count = f[4] << 8 | f[5];
            var reply = new List<byte> { f[0], f[1] };
            try
            {
                if (f[1] == 0x03)
                {
                    reply.Add((byte)(count * 2));
                    for (int i = 0; i < count; i++)
                    {
                        var w = ReadRegister(start + i);
                        reply.Add((byte)(w >> 8));
                        reply.Add((byte)w);
                    }
                }
                else if (f[1] == 0x10)
                {
                    // every register is checked before any is written
                    for (int i = 0; i < count; i++)
                        if (start + i != 9 && start + i != 2810 && start + i != 2811) Find(start + i, out _, out _);
                    for (int i = 0; i < count; i++) WriteRegister(start + i, (ushort)(f[7 + 2 * i] << 8 | f[8 + 2 * i]));
                    reply.AddRange(f.Skip(2).Take(4));
                }
                else throw new NotSupportedException();
            }
            catch (Exception e)
            {
                reply = new List<byte> { f[0], (byte)(f[1] | 0x80), (byte)(e is NotSupportedException ? 1 : 2) };
            }
            var crc = Crc(reply.ToArray(), reply.Count);
            reply.Add((byte)crc);
            reply.Add((byte)(crc >> 8));
            return reply.ToArray();
        }

        public static int Crc(byte[] data, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public void Start(int port)
        {
            StandIns.Loopback.Start(port, $"Drive stand-in, address {Address}", Answer, this);
        }

        static void Main(string[] args)
        {
            var drive = new Drive();
            if (args.Length > 1) drive.Address = byte.Parse(args[1]);
            drive.Start(args.Length > 0 ? int.Parse(args[0]) : 5020);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
