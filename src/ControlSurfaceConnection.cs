using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zalbevan {
    public class ControlSurfaceEventArgs : EventArgs {
        private readonly String m_Message;
        public String Message { get { return m_Message; } }
        public ControlSurfaceEventArgs(String message) {
            m_Message = message;
        }
    }

    public class ControlSurfaceConnection {
        // Member variables
        private String m_PortFile;
        private Object m_Locker;
        private Boolean m_Connecting;
        private Int32 m_Sequence;
        private Dictionary<Int32, String> m_MsgBuffer;
        private readonly Byte[] m_ReceiveBuffer = new Byte[ControlSurfaceDefs.BUFFER_SIZE];
        private ManualResetEvent m_SendAndReceiveWaiter = new ManualResetEvent(true);
        private TcpClient m_TcpClient;
        private NetworkStream m_TcpStream;

        // Property to let client code know if it connection to the control surface is currently connected
        public Boolean IsConnected {
            get { return m_TcpClient?.Connected ?? false; }
        }

        // Event to let client code know when the connection has been established
        public event EventHandler<EventArgs> Connected;

        // Event to let client code know when the connection has been disconnected
        public event EventHandler<EventArgs> Disconnected;

        // Event to let client code know when an event was received from the control surface
        public event EventHandler<ControlSurfaceEventArgs> EventReceived;

        /// <summary>
        /// Creates a new instance of the ControlSurfaceConection class
        /// </summary>
        public ControlSurfaceConnection() {
            m_Locker = new Object();
            m_MsgBuffer = new Dictionary<int, string>();
        }

        /// <summary>
        /// Initializes the object by providing the path to the port file.  Note - the port file will
        /// not be read until Connect() is called.  This is because Zalbevan will create that
        /// file when the control surface connects.  For the same reason if the connection is lost
        /// Connect() can be called to reconnect again (once the port file has been recreated)
        /// </summary>
        /// <param name="portFilePath">Fully qualified pth to the port file</param>
        public void Init(String portFilePath) {
            m_PortFile = portFilePath;
        }

        /// <summary>
        /// Connects to the control surface - when Zalbevan is started it hosts a TCP server at
        /// 127.0.0.1 on a dynamically assigned port which it writes to a file in the users local
        /// app data folder.  This method is used to read the port file and then connect
        /// to the TCP server hosted by  Zalbevan
        /// </summary>
        public void Connect() {
            // Connect can be entered again from SendBytes or an event handler; m_Connecting stops
            // a second attempt while one is in progress.
            if (IsConnected || m_Connecting) {
                Tracer.Trace("attempt to connect when already connecting/connected");
                return;
            }
            if (!File.Exists(m_PortFile)) {
                Tracer.Warning("control surface port file doesn't exist");
                return;
            }
            var port = -1;
            try {
                // The file must hold only the port number as text; TryParse rejects anything else,
                // and an unparsed value leaves port at 0.
                if (!Int32.TryParse(File.ReadAllText(m_PortFile), out port)) { 
                    Tracer.Warning("control surface port file is malformed!");
                    return;
                }
            }
            catch(Exception e) {
                Tracer.Warning("cannot read control surface port file - must be in use (try restarting zalbevan?)", e);
                return;
            }
            if (port <= 0) {
                Tracer.Warning("control surface port file contained an invalid port number");
                return;
            }
            Tracer.Trace($"attempt to connect to control surface on port {port}");
            // Closes any half-open earlier client before a new one replaces it.
            Disconnect();
            lock (m_Locker) {
                m_Connecting = true;
                try {
                    m_TcpClient = new TcpClient();
                    var endpoint = new IPEndPoint(IPAddress.Loopback, port);
                    m_TcpClient.Connect(endpoint);
                    m_TcpStream = m_TcpClient.GetStream();
                    StartReading();
                    Tracer.Trace("control surface sucessfully connected");
                    // Raised while m_Locker is held, so a handler that calls Disconnect on another
                    // thread would deadlock; on the same thread the lock is re-entrant.
                    Connected?.Invoke(this, new EventArgs());
                }
                catch (Exception e) {
                    var socketException = e as SocketException;
                    // Winsock's native "connection refused" code is expected while the host is not
                    // yet listening.
                    if (socketException != null && (Int32)SocketError.ConnectionRefused == socketException.NativeErrorCode)
                        Tracer.Error(e, "failed to connect to control surface - most likely because host (Zalbevan) is not yet listening on the given port (will try again later)");
                    else
                        Tracer.Error("failed to connect to control surface", e);
                    Disconnect();
                }
                // Cleared on both paths because the catch swallows every exception.
                m_Connecting = false;
            }
        }

        /// <summary>
        /// Disconnects from the control surface.  Sort of a reverse of Connect(), but can be called
        /// at any point (as at some times Disconnect() doesn't really have anything to do)
        /// </summary>
        public void Disconnect() {
            lock (m_Locker) {
                try {
                    if (m_TcpClient != null) {
                        // Disconnected fires only when the socket still reports itself connected,
                        // so a repeated or failed-connect Disconnect raises no event.
                        if (m_TcpClient.Connected) {
                            var stream = m_TcpClient.GetStream();
                            if (stream != null)
                                stream.Close();
                            Tracer.Trace("control surface disconnected");
                            Disconnected?.Invoke(this, new EventArgs());
                        }
                        m_TcpClient.Close();
                        // Setting m_TcpClient to null makes IsConnected false; m_TcpStream keeps
                        // the closed stream, and the pending read then fails with
                        // ObjectDisposedException.
                        m_TcpClient = null;
                    }
                }
                catch (Exception e) {
                    Tracer.Error("failed to disconnect from control surface", e);
                }
            }
        }

        /// <summary>
        /// A TcpClient is async by nature so we need a callback function we can pass to the
        /// TcpClient.Read async entry point that will be called back when a read operation has completed
        /// </summary>
        private void StartReading() {
            // Zero-length read: completes once data arrives or the host closes, without consuming
            // bytes, so ReadCallback can pull everything that is available with synchronous reads.
            m_TcpStream.BeginRead(m_ReceiveBuffer, 0, 0, new AsyncCallback(ReadCallback), null);
        }

        /// <summary>
        /// Callback from TcpClient.Read async to indicate that a read operation has completed.  This function will
        /// get the status of the read operation (which is the number of bytes read - we throw those away as we
        /// don't actually care about the number of bytes) and then will actually get the data read in to our 
        /// read buffer and process it
        /// </summary>
        /// <param name="result"></param>
        private void ReadCallback(IAsyncResult result) {
            try {
                m_TcpStream.EndRead(result);
                // A zero-length read can also complete on a readiness notice for data that an
                // earlier read already took (as on Linux); the socket then doesn't poll readable
                // and the read is armed again. Readable with nothing pending means the host closed
                // the connection.
                if (!m_TcpStream.Socket.Poll(0, SelectMode.SelectRead)) {
                    StartReading();
                    return;
                }
                if (!m_TcpStream.DataAvailable) {
                    Tracer.Warning("control surface connection closed by host");
                    Disconnect();
                    return;
                }
                var messageBytes = new MemoryStream(m_ReceiveBuffer.Length);
                var bytesReceived = 0;
                // Drains whatever is buffered right now; the loop stops as soon as DataAvailable
                // is false, so one callback sees exactly what had arrived by then.
                while (m_TcpStream.DataAvailable) {
                    var read = m_TcpStream.Read(m_ReceiveBuffer, 0, m_ReceiveBuffer.Length);
                    Tracer.Trace($"receiving {read} bytes from control surface");
                    // The bytes are decoded once all are read, so a multi-byte UTF-8 character
                    // split across two reads stays whole.
                    messageBytes.Write(m_ReceiveBuffer, 0, read);
                    bytesReceived += read;
                }
                var received = Encoding.UTF8.GetString(messageBytes.ToArray());
                Tracer.Trace($"received {bytesReceived} from control surface");
                // Messages are newline-terminated on the wire, as the ones sent are, so what has
                // arrived can hold several; each line is parsed as a message of its own.
                foreach (var msg in received.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
                    var preview = msg.Substring(0, Math.Min(64, msg.Length));
                    Tracer.Trace($"message = {preview}{(preview.Length < msg.Length ? "..." : "")}");
                    // parse message received and store in buffer - this code assumes we're talking to a GSE server
                    var delimiter = msg.IndexOf(':');
                    var index = -1;
                    // Wire format is "<index>:<payload>". A missing prefix, a leading colon, or a
                    // non-numeric prefix is logged and dropped; reading still continues.
                    if (delimiter <= 0 || !Int32.TryParse(msg.Substring(0, delimiter), out index)) {
                        Tracer.Warning("control surface message malformed");
                    }
                    else if(index > 0) {
                        lock(m_MsgBuffer) {
                            // A later reply with the same index overwrites an earlier, unclaimed one.
                            m_MsgBuffer[index] = msg.Substring(delimiter + 1);
                        }
                        // Wakes every waiting SendAndReceive caller; each then checks the buffer for
                        // its own index.
                        m_SendAndReceiveWaiter.Set();
                    }
                    else 
                        EventReceived?.Invoke(this, new ControlSurfaceEventArgs(msg.Substring(delimiter + 1)));
                }
                // Re-arms the read only on success; after an exception no read is pending and
                // receiving stops until Connect is called again.
                StartReading();
            }
            catch(Exception e) {
                if (e is ObjectDisposedException)
                    Tracer.Error(e, "failed to read from control surface during shutdown");
                else
                    Tracer.Error("failed to read from control surface", e);
            }
        }

        /// <summary>
        /// this function accepts a GSE JSON encoded string message as input and then forwards that message
        /// through to the control surface.  This function does not wait for a response from the message and just
        /// returns immediately
        /// </summary>
        /// <param name="message">GSE JSON Message</param>
        public void Send(String message) {
            try {
                SendBytes("gse:" + message);
            }
            catch (Exception e) {
                Tracer.Error("failed to send message to control surface", e);
            }
        }

        /// <summary>
        /// this function accepts a GSE JSON encoded string message as input and then forwards that message
        /// through to the control surface.  Once the message is sent, this function waits for a response from the
        /// control surface before returning back to the caller.  The reply is also GSE JSON encoded and is provided
        /// as the functions return value.
        /// </summary>
        /// <param name="message">GSE JSON Message (for example "{\"event\":\"version\"}")</param>
        /// <param name="millisecondsTimeout">Time in milliseconds to wait for a response.  Wait defaults to 5 seconds.</param>
        /// <returns>GSE JSON encoded reply (for example "{\"event\":\"version\",\"result\":{\"major\":2,\"minor\":0,\"build\":557,\"platform\":\"win\",\"arch\":\"x64\"}}")</returns>
        public String SendAndReceive(String message, Int32 millisecondsTimeout = 5000) {
            try {
                // Reset runs before the request is sent so that a reply can't set the event before
                // this wait begins. Concurrent callers share one event, so one caller's Reset can
                // swallow another's wake-up; that caller then waits until its timeout.
                m_SendAndReceiveWaiter.Reset();
                var index = 0;
                lock (m_MsgBuffer) {
                    // The sequence is incremented under the buffer lock so concurrent callers get
                    // distinct indices, starting at 1, which keeps them away from the event index
                    // 0.
                    m_Sequence += 1;
                    index = m_Sequence;
                }
                SendBytes($"{index}:{message}");
                var timeout = millisecondsTimeout;
                var sendTime = DateTime.Now;
                // Loops because a Set may belong to another caller's reply. The remaining time is
                // recomputed each pass, e.g. 5000 ms total, 1200 elapsed → wait 3800.
                do {
                    m_SendAndReceiveWaiter.WaitOne(timeout);
                    lock (m_MsgBuffer) {
                        if (m_MsgBuffer.ContainsKey(index)) {
                            var result = m_MsgBuffer[index];
                            m_MsgBuffer.Remove(index);
                            return result;
                        }
                    }
                    timeout = millisecondsTimeout - Convert.ToInt32((DateTime.Now - sendTime).TotalMilliseconds);
                } while (timeout > 0);
                var error = $"timeout while waiting for response (sequence = {index}) after {millisecondsTimeout} ms";
                Tracer.Trace(error);
                // Caught just below, so callers see a timeout, a send failure or an empty reply as
                // "" and never as an exception.
                throw new TimeoutException(error);
            }
            catch (Exception e) {
                Tracer.Error("failed to send message to control surface and get reply", e);
            }
            return "";
        }

        /// <summary>
        /// this function accepts a string, gets a byte array from it, appends a line break
        /// and then sends that complete buffer to the control surface.
        /// </summary>
        /// <param name="message">string containing data to send back to the control surface</param>
        private void SendBytes(String message) {
            try {
                // Sending reconnects lazily; if the port file is missing or the host is down, the
                // message is only traced and silently dropped.
                if (!IsConnected)
                    Connect();
                if (!IsConnected)
                    Tracer.Trace("no connection to Control surface, can't send message");
                else {
                    Tracer.Trace("start sending message to control surface: '" + message + "'");
                    // Messages are newline-terminated on the wire; a message containing its own
                    // "\n" would be split at the host.
                    message += "\n";
                    var msgBytes = Encoding.UTF8.GetBytes(message);
                    // The write is fire-and-forget; its AsyncState carries the byte count for the
                    // trace in SendCallback.
                    m_TcpClient.GetStream().BeginWrite(msgBytes, 0, msgBytes.Length, new AsyncCallback(SendCallback), msgBytes.Length);
                }
            }
            catch (Exception e) {
                Tracer.Error(e, "failed to send message to control surface");
                throw;
            }
        }

        /// <summary>
        /// This function will be called when the outgoing "Write" to the control surface has completed
        /// </summary>
        /// <param name="result"></param>
        private void SendCallback(IAsyncResult result) {
            try {
                // EndWrite completes the write and throws if it failed.
                m_TcpStream.EndWrite(result);
                var bytesWritten = (Int32)result.AsyncState;
                Tracer.Trace($"{bytesWritten} bytes written to socket");
            }
            catch (Exception e) {
                Tracer.Error("failed to write message to control surface", e);
            }
        }

        /// <summary>
        /// Disconnects from the control surface and frees any resources used by the connection
        /// </summary>
        public void Dispose() {
            try {
                Disconnect();
            }
            catch (Exception e) {
                Tracer.Error("could not dispose ControlSurfaceConnection object", e);
            }
        }
    }
}
