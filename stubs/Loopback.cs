// Shared by the drive and panel stand-ins: a TCP server on 127.0.0.1 that hands each connection's bytes
// to the device's frame reader and writes its answers back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    /// <summary>Returns the length of a whole frame at the start of buf (0 while it is incomplete) and its answer, or null.</summary>
    public delegate int Answerer(List<byte> buf, out byte[] answer);

    public static class Loopback
    {
        /// <summary>Listens on 127.0.0.1:port and serves every connection on threads of its own, one frame at a time.</summary>
        public static void Start(int port, string name, Answerer answerer, object device)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"{name} on 127.0.0.1:{port}");
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Talk(client, answerer, device)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Talk(TcpClient client, Answerer answerer, object device)
        {
            var stream = client.GetStream();
            var buf = new List<byte>();
            var chunk = new byte[512];
            int n;
            try
            {
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buf.AddRange(chunk.Take(n));
                    int used;
                    lock (device)
                        while (buf.Count > 0 && (used = answerer(buf, out byte[] answer)) > 0)
                        {
                            Console.WriteLine("in:  " + string.Join(" ", buf.Take(used).Select(b => b.ToString("X2"))));
                            buf.RemoveRange(0, used);
                            if (answer == null) continue;
                            Console.WriteLine("out: " + string.Join(" ", answer.Select(b => b.ToString("X2"))));
                            stream.Write(answer, 0, answer.Length);
                        }
                    if (buf.Count > 300) buf.RemoveRange(0, buf.Count - 300);
                }
            }
            catch (IOException) { }
            client.Close();
        }
    }
}
