/*
 * Adapts a TcpClient to the ISerial interface, so serial-style callers can read and write over a
 * TCP connection, with the read timeout mapped onto the socket's receive timeout.
 */
using System.IO;
using System.Net.Sockets;

namespace FCprotocol
{
    public class TcpSocketSerialImpl : ISerial
    {
        private TcpClient client;
        public TcpSocketSerialImpl(TcpClient client)
        {
            this.client = client;
        }

        public int ReadTimeout
        {
            get => client.ReceiveTimeout;
            set => client.ReceiveTimeout = value;
        }

        public void DiscardInBuffer()
        {
            
        }

        public int BytesToRead => 1;

        public Stream BaseStream => client.GetStream();

        /// <summary>
        /// Each call writes the given slice to the client's network stream and then flushes it.
        /// </summary>
        public void Write(byte[] bytes, int offset, int size)
        {
           BaseStream.Write(bytes, offset, size);
            BaseStream.Flush();
        }
    }
}
