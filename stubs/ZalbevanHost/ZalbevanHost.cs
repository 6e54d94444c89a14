// A stand-in for the Zalbevan host program, which is not on these machines. It plays the host's
// part of the protocol only: it listens on 127.0.0.1 on a port the system assigns, writes that
// port to the port file, echoes each "<n>:<payload>" request's payload back as "<n>:<payload>"
// and a line break, records "gse:<payload>" messages without answering, and pushes texts (such
// as "0:<payload>" events) to the client as they are.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zalbevan.Stubs {
    public class ZalbevanHost : IDisposable {
        private readonly TcpListener m_Listener;
        private readonly Object m_Locker = new Object();
        private TcpClient m_Client;

        /// <summary>
        /// Every newline-terminated message received from a client, in order
        /// </summary>
        public BlockingCollection<String> Received { get; } = new BlockingCollection<String>();

        /// <summary>
        /// Starts listening on a port the system assigns, writes that port to the port file and
        /// accepts one connection after the other
        /// </summary>
        public ZalbevanHost(String portFile) {
            m_Listener = new TcpListener(IPAddress.Loopback, 0);
            m_Listener.Start();
            File.WriteAllText(portFile, ((IPEndPoint)m_Listener.LocalEndpoint).Port.ToString());
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        private void AcceptConnections() {
            while (true) {
                TcpClient client;
                try {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception) {
                    // The listener was stopped.
                    return;
                }
                lock (m_Locker) {
                    m_Client = client;
                }
                try {
                    var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    String line;
                    while ((line = reader.ReadLine()) != null) {
                        Received.Add(line);
                        var delimiter = line.IndexOf(':');
                        if (delimiter > 0 && Int32.TryParse(line.Substring(0, delimiter), out var index) && index > 0)
                            Write(client, line + "\n");
                    }
                }
                catch (Exception) {
                    // The connection was closed by this side.
                }
                client.Close();
            }
        }

        private void Write(TcpClient client, String text) {
            var bytes = Encoding.UTF8.GetBytes(text);
            lock (m_Locker) {
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Sends the text to the connected client as it is, with no line break added
        /// </summary>
        public void Push(String text) {
            if (m_Client == null)
                throw new InvalidOperationException("no client has connected yet");
            Write(m_Client, text);
        }

        /// <summary>
        /// Closes the connection to the current client; the next one is still accepted
        /// </summary>
        public void CloseConnection() {
            lock (m_Locker) {
                m_Client?.Close();
            }
        }

        /// <summary>
        /// Closes the connection and stops listening
        /// </summary>
        public void Dispose() {
            CloseConnection();
            m_Listener.Stop();
        }

        /// <summary>
        /// Runs the stand-in: prints each message received and sends each line typed on standard
        /// input, with its line break, to the client; ends when the input ends
        /// </summary>
        public static void Main(String[] args) {
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: ZalbevanHost <port file>");
                return;
            }
            using (var host = new ZalbevanHost(args[0])) {
                Console.WriteLine($"listening on {host.m_Listener.LocalEndpoint}, port written to {args[0]}");
                new Thread(() => {
                    foreach (var message in host.Received.GetConsumingEnumerable())
                        Console.WriteLine($"received: {message}");
                }) { IsBackground = true }.Start();
                String line;
                while ((line = Console.ReadLine()) != null) {
                    try {
                        host.Push(line + "\n");
                    }
                    catch (Exception e) {
                        Console.WriteLine($"not sent: {e.Message}");
                    }
                }
            }
        }
    }
}
