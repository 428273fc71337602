/*
 * Stands in for a web server or a web proxy in the network tests. Requests are handled one at a
 * time on a background thread; each request target is recorded and answered with a body that the
 * test computes from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A one-connection-at-a-time HTTP server on 127.0.0.1 that records each request target
    /// and answers with the body the test gives for it.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, byte[]> answer;
        /// <summary>
        /// Written from the serving thread, so readers take the same lock.
        /// </summary>
        public readonly List<string> Targets = new List<string>();

        public LocalHttpServer(Func<string, byte[]> answer)
        {
            this.answer = answer;
            listener.Start();
            // Runs in the background, so a thread blocked in Accept does not keep the test process
            // alive.
            new Thread(serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // The second word of the request line. Through a proxy this is the full
                        // URL; otherwise it is the path and query.
                        string target = reader.ReadLine().Split(' ')[1];
                        // Skips the headers up to the blank line. The requests are expected to
                        // carry no body.
                        while (reader.ReadLine().Length > 0) { }
                        lock (Targets) { Targets.Add(target); }
                        byte[] body = answer(target);
                        // An exact Content-Length with Connection: close lets the client finish
                        // reading when the using block closes the socket.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends serve
            // through its catch.
            listener.Stop();
        }
    }
}
