// Stand-in for the converter's wireless panel (LCP): a device, not rebuilt. Speaks shared/lcp-protocol.md
// on 127.0.0.1:PORT: settings frames (0xA8) from what it holds, and drive frames (status, read and write
// packets) from an indicator that the keys change and a parameter table loaded from params.txt beside it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Panel
{
    public class Parameter
    {
        public string Number;
        public int Width;
        public long Min, Max;
        public long[][] Sets;   // [set][element]

        public byte[] Bytes(int set) => Sets[set].SelectMany(v => BitConverter.GetBytes(v).Take(Width)).ToArray();
        public byte[] Record() => Enumerable.Range(0, Sets.Length).SelectMany(Bytes).ToArray();
    }

    public class Panel
    {
        public string NameAp = "PANEL-STANDIN", Password = "12345678", Version = "1.0";
        /// <summary>Bit 0: still starting; bit 1: SELVIRO1 drive; bit 2: SELVIRO3 drive.</summary>
        public byte StateByte = 0x04;
        public ushort Potenciometer = 35;
        public int SavedCount;
        /// <summary>Indicator: bits of [3] (0 Auto, 1 Stop, 2 Run), menu 0 Status, 1 Quick, 2 General.</summary>
        public int State = 1, Menu, ActiveSet = 1;
        public List<Parameter> Table = new List<Parameter>();
        public int PerPacket = 3;
        int writeSet = 1;

        public Panel(string file = null)
        {
            file = file ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "params.txt");
            foreach (var line in File.ReadAllLines(file).Where(l => l.Trim() != "" && !l.StartsWith("#")))
            {
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var range = f[2].Split(new[] { ".." }, StringSplitOptions.None);
                Table.Add(new Parameter
                {
                    Number = f[0],
                    Width = f[1].EndsWith("8") ? 1 : f[1].EndsWith("16") ? 2 : 4,
                    Min = long.Parse(range[0]),
                    Max = long.Parse(range[1]),
                    Sets = f.Skip(3).Select(s => s.Split(',').Select(long.Parse).ToArray()).ToArray()
                });
            }
        }

        public Parameter this[string number] => Table.First(p => p.Number == number);

        byte StartByte => (StateByte & 0x02) != 0 ? (byte)0xE8 : (byte)0xE9;
        List<Parameter>[] Packets => Table.Select((p, i) => new { p, i }).GroupBy(x => x.i / PerPacket, x => x.p)
            .Select(g => g.ToList()).ToArray();

        /// <summary>Returns the length of a whole frame at the start of buf and its answer, or 0.</summary>
        public int Answer(List<byte> buf, out byte[] answer)
        {
            answer = null;
            if (buf[0] == 0xA8)
            {
                if (buf.Count < 3 || buf.Count < buf[2] + 3) return 0;
                answer = Settings(buf[1], buf.Skip(3).Take(buf[2]).ToArray());
                return buf[2] + 3;
            }
            if (buf[0] == StartByte)
            {
                if (buf.Count < 2 || buf.Count < buf[1]) return 0;
                var f = buf.Take(buf[1]).ToArray();
                if (f.Length > 3 && Sum(f, 0, f.Length - 1) == f[f.Length - 1]) answer = Drive(f);
                return f.Length;
            }
            return 1;
        }

        byte[] Settings(byte address, byte[] payload)
        {
            byte[] data;
            string Text() => Encoding.ASCII.GetString(payload);
            if (payload.Length == 0 && address != 0x08)
            {
                switch (address)
                {
                    case 0x01: data = Encoding.ASCII.GetBytes(Password); break;
                    case 0x02: data = Encoding.ASCII.GetBytes(NameAp); break;
                    case 0x05: data = Encoding.ASCII.GetBytes(Version); break;
                    case 0x06: data = new[] { StateByte }; break;
                    case 0x07: data = BitConverter.GetBytes(Potenciometer); break;
                    default: data = new byte[] { 2 }; break;
                }
            }
            else
            {
                byte status = 0;
                switch (address)
                {
                    case 0x01: Password = payload.Length == 1 && payload[0] == 0 ? "" : Text(); break;
                    case 0x02:
                        if (payload.Any(b => b <= 32 || b >= 127)) status = 1;
                        else NameAp = Text();
                        break;
                    case 0x07: Potenciometer = BitConverter.ToUInt16(payload, 0); break;
                    case 0x08: SavedCount++; break;
                    default: status = 2; break;
                }
                data = new[] { status };
            }
            return new byte[] { 0xA8, address, (byte)data.Length }.Concat(data).ToArray();
        }

        byte[] Drive(byte[] f)
        {
            switch (f[2])
            {
                case 0x01:
                    Key(f[3]);
                    Potenciometer = f[4];
                    return Frame(0x11, Indicator());
                case 0x04:
                    if (f[3] == 0) return Frame(0x12, new byte[] { (byte)Packets.Length, 1 });
                    return Frame(0x13, new[] { f[3] }.Concat(Packets[f[3] - 1].SelectMany(Record)).ToArray());
                case 0x05:
                    if (f[3] == 0)
                    {
                        writeSet = f[4];
                        return Frame(0x12, new byte[] { (byte)Packets.Length, 2 });
                    }
                    var stored = new List<Parameter>();
                    for (int pos = 4; pos < f.Length - 1;)
                    {
                        var number = Encoding.ASCII.GetString(f, pos + 1, f[pos]);
                        pos += f[pos] + 1;
                        var bytes = f.Skip(pos + 1).Take(f[pos]).ToArray();
                        pos += f[pos] + 1;
                        var p = Table.FirstOrDefault(x => x.Number == number);
                        if (p == null || bytes.Length != p.Record().Length)
                            return Frame(0x14, new byte[] { 0xFF, 2, 1 });
                        int set = p.Sets.Length > 1 && writeSet == 2 ? 1 : 0, n = p.Sets[set].Length;
                        var values = Enumerable.Range(0, n).Select(i => Value(bytes, (set * n + i) * p.Width, p.Width, p.Min < 0)).ToArray();
                        if (values.Any(v => v < p.Min || v > p.Max))
                            return Frame(0x14, new byte[] { 0xFF, 2, 2 });
                        p.Sets[set] = values;
                        stored.Add(p);
                    }
                    return Frame(0x14, new[] { f[3] }.Concat(stored.SelectMany(Record)).ToArray());
            }
            return null;
        }

        static long Value(byte[] b, int at, int width, bool signed)
        {
            long v = 0;
            for (int i = width - 1; i >= 0; i--) v = v << 8 | b[at + i];
            return signed && (v >> (8 * width - 1)) != 0 ? v - (1L << (8 * width)) : v;
        }

        static byte[] Record(Parameter p)
        {
            var number = Encoding.ASCII.GetBytes(p.Number);
            var bytes = p.Record();
            return new[] { (byte)number.Length }.Concat(number).Concat(new[] { (byte)bytes.Length }).Concat(bytes).ToArray();
        }

        void Key(byte key)
        {
            switch (key)
            {
                case 1: Menu = (Menu + 1) % 3; break;
                case 5: State = 2; break;
                case 6: State = 1; break;
                case 7: State = 0; break;
            }
        }

        byte[] Indicator()
        {
            byte bits = (byte)((ActiveSet == 1 ? 0x40 : 0x20) | (Menu == 2 ? 0x10 : Menu == 1 ? 0x08 : 0x04));
            string line1, line2;
            if (Menu == 2)
            {
                line1 = Table[1].Number + " Parameter";
                line2 = Table[1].Sets[ActiveSet - 1][0].ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                line1 = (State == 2 ? 50.0 * Potenciometer / 100 : 0).ToString("0.0", CultureInfo.InvariantCulture) + " Hz";
                line2 = Potenciometer.ToString(CultureInfo.InvariantCulture);
            }
            return new byte[] { (byte)(1 << State), bits, 0 }.Concat(Line(line1)).Concat(Line(line2)).ToArray();
        }

        static IEnumerable<byte> Line(string text) =>
            new byte[] { (byte)text.Length, 0, 0, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes(text));

        byte[] Frame(byte type, byte[] data)
        {
            var f = new List<byte> { StartByte, (byte)(data.Length + 4), type };
            f.AddRange(data);
            bool tail = StartByte == 0xE8 && (type == 0x13 || type == 0x14);
            f.Add(tail ? Sum(f.ToArray(), 3, f.Count - 3) : Sum(f.ToArray(), 0, f.Count));
            return f.ToArray();
        }

        static byte Sum(byte[] b, int start, int count)
        {
            byte s = 0;
            for (int i = start; i < start + count; i++) s += b[i];
            return s;
        }

        public void Start(int port)
        {
            StandIns.Loopback.Start(port, "Panel stand-in", Answer, this);
        }

        static void Main(string[] args)
        {
            var panel = new Panel();
            if (args.Length > 1) panel.StateByte = byte.Parse(args[1]);
            panel.Start(args.Length > 0 ? int.Parse(args[0]) : 5030);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
