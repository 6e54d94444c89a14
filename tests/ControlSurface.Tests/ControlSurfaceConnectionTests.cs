using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share the global Trace.Listeners, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalbevan.Tests {
    public class ControlSurfaceConnectionTests : IDisposable {
        private readonly TraceLines m_Trace = new TraceLines();
        private readonly String m_Dir = Directory.CreateTempSubdirectory().FullName;
        private readonly String m_PortFile;

        public ControlSurfaceConnectionTests() {
            m_PortFile = Path.Combine(m_Dir, "port");
            Trace.Listeners.Add(m_Trace);
        }

        public void Dispose() {
            Trace.Listeners.Remove(m_Trace);
            Directory.Delete(m_Dir, true);
        }

        [Fact]
        public void ConnectWithoutAReachableHostThrowsNothingAndTraces() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var cases = new (String Content, String Line)[] {
                (null, "Warning: control surface port file doesn't exist"),
                ("abc", "Warning: control surface port file is malformed"),
                ("0", "Warning: control surface port file contained an invalid port number"),
                (closedPort.ToString(), "Error: failed to connect to control surface"),
            };
            foreach (var (content, line) in cases) {
                File.Delete(m_PortFile);
                if (content != null)
                    File.WriteAllText(m_PortFile, content);
                var connection = new ControlSurfaceConnection();
                var connected = 0;
                connection.Connected += (sender, e) => connected++;
                connection.Init(m_PortFile);
                connection.Connect();
                Assert.Equal(0, connected);
                Assert.False(connection.IsConnected);
                Assert.True(m_Trace.WaitFor(line, 0), line);
            }
        }

        [Fact]
        public void SendAndReceiveWithoutHostReturnsEmptyAfterTimeout() {
            var connection = new ControlSurfaceConnection();
            connection.Init(m_PortFile);
            var watch = Stopwatch.StartNew();
            Assert.Equal("", connection.SendAndReceive("{\"event\":\"version\"}", 300));
            Assert.True(watch.ElapsedMilliseconds >= 250);
        }
    }
}
