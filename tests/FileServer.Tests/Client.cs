/*
 * Test-side client for the framed protocol. It connects over loopback, writes each text as a frame
 * of four ASCII length digits followed by its UTF-8 bytes, and reads frames back the same way.
 * Reads go through ReadExactly, and ReadUntil skips frames until the wanted text arrives. Tests
 * run one at a time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileServer.Tests
{
    /// <summary>
    /// A protocol client: frames of 4 ASCII digits giving the byte count, then the bytes.
    /// </summary>
    internal class Client : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;

        public Client(int port)
        {
            tcp = new TcpClient("127.0.0.1", port);
            stream = tcp.GetStream();
            // A 5000 ms read timeout makes a missing answer throw instead of hanging the test.
            stream.ReadTimeout = 5000;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free port, which is released before it is
            // returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static byte[] Frame(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte[] frame = new byte[data.Length + 4];
            // D4 pads the byte count to four digits; for example, "abc" gives "0003".
            Encoding.ASCII.GetBytes(data.Length.ToString("D4")).CopyTo(frame, 0);
            data.CopyTo(frame, 4);
            return frame;
        }

        public void Send(params string[] frames)
        {
            foreach (string text in frames)
            {
                byte[] frame = Frame(text);
                stream.Write(frame, 0, frame.Length);
            }
        }

        public void SendBytes(byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The next frame's text, or null when the server has closed the connection.
        /// </summary>
        public string Read()
        {
            byte[] length = ReadExactly(4);
            // The body length is parsed from the four header digits.
            return length == null ? null : Encoding.UTF8.GetString(ReadExactly(int.Parse(Encoding.ASCII.GetString(length))));
        }

        /// <summary>
        /// Reads frames until one equals the text; fails on a timeout or a closed connection.
        /// </summary>
        public void ReadUntil(string text)
        {
            string frame;
            while ((frame = Read()) != text)
            {
                // A null frame means the server closed the connection, so the test fails instead
                // of looping.
                Assert.NotNull(frame);
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            // The loop is needed because a stream read may return fewer bytes than asked; zero
            // means the peer closed.
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(data, read, count - read);
                if (n == 0)
                    return null;
            }
            return data;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
