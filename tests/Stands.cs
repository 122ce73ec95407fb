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

        public static string Data(string name) => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", name);
    }
}
