// Stand-in for the Sockets.Plugin TCP client library (not served on NuGet): TcpSocketClient over
// System.Net.Sockets, with only the members ElneVik's Transport calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Sockets.Plugin.Abstractions;

namespace Sockets.Plugin.Abstractions
{
    public interface ITcpSocketClient : IDisposable
    {
        Task ConnectAsync(string address, int port, bool secure, CancellationToken cancellationToken);
        Task DisconnectAsync();
        Stream ReadStream { get; }
        Stream WriteStream { get; }
    }
}

namespace Sockets.Plugin
{
    public class TcpSocketClient : ITcpSocketClient
    {
        private readonly TcpClient _client = new TcpClient();
        private NetworkStream _stream;

        public Stream ReadStream => _stream;
        public Stream WriteStream => _stream;

        /// <summary>
        /// Cancelling the token closes the socket, so a pending connect ends in OperationCanceledException.
        /// </summary>
        public async Task ConnectAsync(string address, int port, bool secure, CancellationToken cancellationToken)
        {
            if (secure) throw new NotSupportedException("secure connections are not supported");
            using (cancellationToken.Register(() => _client.Close()))
            {
                try
                {
                    await _client.ConnectAsync(address, port);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            _stream = _client.GetStream();
        }

        public Task DisconnectAsync()
        {
            _client.Close();
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
