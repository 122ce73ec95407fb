using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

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
            Task.Run(() => drive.Serve(port));
            Task.Delay(200).Wait();
            return (drive, port);
        }
    }
}
