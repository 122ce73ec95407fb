/*
 * Starts Drive and Panel servers inside the test process on loopback ports found by FreePort. It
 * also provides a serial path joined to a drive through socat, a progress recorder and test data
 * paths. The assembly attribute makes tests run one at a time.
 */
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the stand-ins in the test process on free loopback ports.</summary>
    static class Stands
    {
        public static int FreePort()
        {
            // Binding port 0 lets the operating system choose a free port. The listener is stopped
            // before returning so the caller can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static (Drive.Drive, int) Drive()
        {
            var drive = new Drive.Drive();
            int port = FreePort();
            drive.Start(port);
            return (drive, port);
        }

        public static (Panel.Panel, int) Panel()
        {
            var panel = new Panel.Panel();
            int port = FreePort();
            panel.Start(port);
            return (panel, port);
        }

        /// <summary>A drive behind a pty that socat joins to it; dispose to stop socat.</summary>
        public static SerialDrive Serial() => new SerialDrive();

        public class SerialDrive : System.IDisposable
        {
            public readonly global::Drive.Drive Drive;
            public readonly string Tty = "/tmp/ttyTEST" + FreePort();
            private readonly System.Diagnostics.Process _socat;

            public SerialDrive()
            {
                int port;
                (Drive, port) = Stands.Drive();
                // socat creates a raw pseudo-terminal without echo, links it at Tty and relays its
                // bytes to the drive's TCP port.
                _socat = System.Diagnostics.Process.Start("socat", $"pty,raw,echo=0,link={Tty} tcp:127.0.0.1:{port}");
                // Waits up to 50 times 50 ms, 2.5 seconds, for the link to appear, and returns
                // even if it never does.
                for (int i = 0; i < 50 && !System.IO.File.Exists(Tty); i++) System.Threading.Thread.Sleep(50);
            }

            public void Dispose()
            {
                _socat.Kill();
                _socat.WaitForExit();
            }
        }

        /// <summary>Records what is reported, on the reporting thread.</summary>
        public class ListProgress : System.IProgress<int>
        {
            private readonly System.Collections.Generic.List<int> _list;
            public ListProgress(System.Collections.Generic.List<int> list) { _list = list; }
            /// <summary>
            /// Adds to the list synchronously, unlike Progress&lt;T&gt;, which posts to a captured
            /// context, so values are present as soon as the awaited call returns.
            /// </summary>
            public void Report(int value) => _list.Add(value);
        }

        public static string Data(string name) => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", name);
    }
}
