/*
 * Each test checks ControlSurfaceConnection against a ZalbevanHost listening on loopback, with the
 * two meeting through a port file in a fresh temporary directory. xUnit builds a new instance for
 * every test, so each test gets its own connection, its own TraceLines listener and its own
 * directory. The connection is given the port file's path before any file exists. Tests that start
 * a host let it write the port; the test without a host relies on the file being absent. Dispose
 * undoes the setup in reverse order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Zalbevan.Stubs;

namespace Zalbevan.Tests {
    // The tests of one class run one at a time, so each can add its listener to the global Trace.Listeners.
    public class ControlSurfaceConnectionTests : IDisposable {
        private readonly TraceLines m_Trace = new TraceLines();
        /// <summary>
        /// A new directory per instance means no port file written for another test is ever read
        /// here.
        /// </summary>
        private readonly String m_Dir = Directory.CreateTempSubdirectory().FullName;
        private readonly String m_PortFile;
        private readonly ControlSurfaceConnection m_Connection = new ControlSurfaceConnection();

        public ControlSurfaceConnectionTests() {
            m_PortFile = Path.Combine(m_Dir, "port");
            Trace.Listeners.Add(m_Trace);
            // Init only receives the path; the file may not exist until a host or a test case
            // writes it.
            m_Connection.Init(m_PortFile);
        }

        public void Dispose() {
            m_Connection.Dispose();
            Trace.Listeners.Remove(m_Trace);
            Directory.Delete(m_Dir, true);
        }

        [Fact]
        public void ConnectWithoutAReachableHostThrowsNothingAndTraces() {
            // The port the system assigned is released by Stop, so the last case has a port that
            // nothing listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The file carries over between cases: the first writes nothing, and each later case
            // overwrites it.
            var cases = new (String Content, String Line)[] {
                (null, "Warning: control surface port file doesn't exist"),
                ("abc", "Warning: control surface port file is malformed"),
                ("0", "Warning: control surface port file contained an invalid port number"),
                (closedPort.ToString(), "Error: failed to connect to control surface"),
            };
            var connected = 0;
            m_Connection.Connected += (sender, e) => connected++;
            foreach (var (content, line) in cases) {
                if (content != null)
                    File.WriteAllText(m_PortFile, content);
                m_Connection.Connect();
                Assert.Equal(0, connected);
                Assert.False(m_Connection.IsConnected);
                // A timeout of 0 makes WaitFor check only once, so Connect must already have
                // traced the line when it returns.
                Assert.True(m_Trace.WaitFor(line, 0), line);
            }
        }

        [Fact]
        public void SendAndReceiveWithoutHostReturnsEmptyAfterTimeout() {
            var watch = Stopwatch.StartNew();
            // Without a host, the 300 ms timeout must run out before the empty reply comes back;
            // the 250 ms bound leaves room for timer slack.
            Assert.Equal("", m_Connection.SendAndReceive("{\"event\":\"version\"}", 300));
            Assert.True(watch.ElapsedMilliseconds >= 250);
        }

        // Connects and makes one round trip, so that the host has accepted the connection.
        private void ConnectAndWaitForHost() {
            m_Connection.Connect();
            // The host echoes payloads, so getting "ready" back shows that it has accepted this
            // client, which Push and CloseConnection need.
            Assert.Equal("ready", m_Connection.SendAndReceive("ready"));
        }

        private static String Take(BlockingCollection<String> messages) {
            // Waits up to five seconds, then fails the test with the given message.
            Assert.True(messages.TryTake(out var message, 5000), "nothing arrived");
            return message;
        }

        [Fact]
        public void ConnectRaisesConnectedOnce() {
            using var host = new ZalbevanHost(m_PortFile);
            var connected = 0;
            m_Connection.Connected += (sender, e) => connected++;
            m_Connection.Connect();
            // A second Connect while connected raises nothing.
            m_Connection.Connect();
            Assert.Equal(1, connected);
            Assert.True(m_Connection.IsConnected);
        }

        [Fact]
        public void SendAndReceiveGetsEachRequestsOwnReply() {
            using var host = new ZalbevanHost(m_PortFile);
            // No Connect call is made here; SendAndReceive connects by itself.
            Assert.Equal("{\"event\":\"version\"}", m_Connection.SendAndReceive("{\"event\":\"version\"}"));
            Assert.Equal("{\"event\":\"other\"}", m_Connection.SendAndReceive("{\"event\":\"other\"}"));
            // The host sees the numbered forms "1:" and "2:", while each reply comes back with its
            // number removed.
            Assert.Equal("1:{\"event\":\"version\"}", Take(host.Received));
            Assert.Equal("2:{\"event\":\"other\"}", Take(host.Received));
        }

        [Fact]
        public void SendArrivesAsGseAndReconnectsAfterDisconnect() {
            using var host = new ZalbevanHost(m_PortFile);
            m_Connection.Connect();
            m_Connection.Send("{\"event\":\"hello\"}");
            // Send adds the "gse:" prefix, and the host sends nothing back.
            Assert.Equal("gse:{\"event\":\"hello\"}", Take(host.Received));
            m_Connection.Disconnect();
            // Send after Disconnect connects again before writing.
            m_Connection.Send("{\"event\":\"again\"}");
            Assert.True(m_Connection.IsConnected);
            Assert.Equal("gse:{\"event\":\"again\"}", Take(host.Received));
        }

        [Fact]
        public void PushedEventsRaiseEventReceivedAndMalformedOnesAreDropped() {
            using var host = new ZalbevanHost(m_PortFile);
            var events = new BlockingCollection<String>();
            m_Connection.EventReceived += (sender, e) => events.Add(e.Message);
            ConnectAndWaitForHost();
            host.Push("0:{\"event\":\"button\"}\n");
            Assert.Equal("{\"event\":\"button\"}", Take(events));
            // Two events in one write are two messages.
            host.Push("0:{\"event\":\"one\"}\n0:{\"event\":\"two\"}\n");
            Assert.Equal("{\"event\":\"one\"}", Take(events));
            Assert.Equal("{\"event\":\"two\"}", Take(events));
            // A line without a colon is traced and dropped, and reading goes on, as the next event
            // shows.
            host.Push("no colon\n");
            Assert.True(m_Trace.WaitFor("Warning: control surface message malformed"));
            host.Push("0:{\"event\":\"after\"}\n");
            Assert.Equal("{\"event\":\"after\"}", Take(events));
        }

        [Fact]
        public void DisconnectRaisesDisconnectedOnceAndSoDoesTheHostClosing() {
            using var host = new ZalbevanHost(m_PortFile);
            var disconnected = 0;
            // The second Disconnected follows the host closing, not a call on this thread, so the
            // counter is changed with Interlocked and waited for with Volatile.Read.
            m_Connection.Disconnected += (sender, e) => Interlocked.Increment(ref disconnected);
            m_Connection.Connect();
            m_Connection.Disconnect();
            m_Connection.Disconnect();
            Assert.Equal(1, disconnected);
            Assert.False(m_Connection.IsConnected);
            ConnectAndWaitForHost();
            host.CloseConnection();
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref disconnected) == 2, 5000));
            Assert.False(m_Connection.IsConnected);
        }

        [Fact]
        public void ReplyWithACharacterAcrossTwoReadsArrivesUnchanged() {
            using var host = new ZalbevanHost(m_PortFile);
            // "1:x" and 3000 two-byte characters: the first read of BUFFER_SIZE bytes ends inside one.
            var payload = "x" + new String('\u00e9', 3000);
            // The request is "1:x" (3 bytes) plus 6000 bytes of 'é'. That leaves 4093 bytes of 'é'
            // in the first 4096-byte read, which splits the 2047th character across two reads.
            Assert.Equal(payload, m_Connection.SendAndReceive(payload));
        }
    }
}
