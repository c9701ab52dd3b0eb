/*
 * Bridges a line-based text protocol on loopback TCP and UDP to a BridgeEngine, plus small helpers
 * for Windows GATT calls. BridgeProtocol splits each request on '|', sends it to the engine and
 * answers through a reply callback. CONTROL and STOP queue a SendTicket and wait up to 2400 ms for
 * its result. Each TCP client gets its own thread, engine and protocol, and its writer thread
 * sends queued replies before the newest status and fast-telemetry lines. UDP shares one engine,
 * broadcasts engine events to recent senders, and caches final CONTROL/STOP answers so a retried
 * datagram gets the same reply. IpcHost builds both servers on one port number and starts and
 * stops them in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RALVOVAN.BleBridge {
    /// <summary>
    /// Turns one request line into one or more reply lines; it keeps no state beyond the engine and
    /// the optional shutdown action.
    /// </summary>
    internal sealed class BridgeProtocol {
        /// <summary>
        /// The handshake fields sent in READY and PONG lines, in this order: protocol version,
        /// product version, comma-separated capability list.
        /// </summary>
        public const string Version = "4";
        public const string ProductVersion = "35";
        public const string Capabilities = "ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE";
        /// <summary>
        /// How long ReplyReliable waits on a ticket before it cancels it and reports a timeout.
        /// </summary>
        public const int ReliableAckTimeoutMilliseconds = 2400;
        private readonly BridgeEngine engine;
        private readonly Action shutdown;
        /// <summary>
        /// A null shutdown is allowed; QUIT then only replies BYE.
        /// </summary>
        public BridgeProtocol(BridgeEngine engine, Action shutdown = null) {
            if (engine == null) throw new ArgumentNullException("engine");
            this.engine = engine; this.shutdown = shutdown;
        }
        /// <summary>
        /// A null request produces no reply at all. Lines over 32768 characters are rejected before
        /// any splitting. The command name is trimmed and upper-cased, so "ping" and " PING " both
        /// match.
        /// </summary>
        public void Execute(string request, Action<string> reply) {
            if (reply == null) throw new ArgumentNullException("reply");
            if (request == null) return;
            if (request.Length > 32768) {
                reply(Error("REQUEST", "Request line exceeds 32768 characters")); return;
            }
            // Only CR and LF are stripped from the ends, so spaces around the fields after the
            // command are kept.
            string line = request.Trim(new char[] { '\r', '\n' });
            string[] fields = line.Split('|');
            // For an empty line, Split yields one empty field, so command is empty and the line
            // falls through to the unknown-request error.
            string command = fields.Length == 0 ? string.Empty : fields[0].Trim().ToUpperInvariant();
            // Any exception a handler throws becomes a single ERR line tagged with the command
            // name, or REQUEST when the command is empty.
            try {
                if (command == "PING") reply(HandshakeLine("PONG"));
                else if (command == "SCAN") ExecuteScan(fields, reply);
                else if (command == "CONNECT") ExecuteConnect(fields, reply);
                else if (command == "CONNECT_SERIAL") {
                    // Needs exactly one argument, the serial port name; "CONNECT_SERIAL" alone or
                    // with extra fields is refused.
                    if (fields.Length != 2) reply(Error("CONNECT", "Usage: CONNECT_SERIAL|COMn"));
                    else {
                        // Serial failures are caught here so the message gets the USB prefix; the
                        // success line has the same shape as the BLE CONNECT reply.
                        try { string name = engine.ConnectSerial(fields[1]); reply("CONNECTED|" + WireText.ToBase64(name) + "|rx=" + (engine.CanReceiveLines ? "1" : "0") + engine.ReceiveDiagnosticsWireFields()); }
                        catch (Exception x) { reply(Error("CONNECT", "USB connection failed: " + x.Message)); }
                    }
                } else if (command == "SEND") ExecuteMotion(fields, reply);
                else if (command == "CONTROL" || command == "STOP") ExecuteReliable(fields, command == "STOP", reply);
                else if (command == "DISCONNECT") { engine.Disconnect(); reply("DISCONNECTED"); }
                else if (command == "STATUS") reply(engine.StatusWireLine());
                else if (command == "QUIT") { reply("BYE"); if (shutdown != null) shutdown(); }
                else if (command == "SUBSCRIBE") reply("ACK|SUBSCRIBE");
                else reply(Error("REQUEST", "Unknown request: " + command));
            } catch (Exception error) { reply(Error(command.Length == 0 ? "REQUEST" : command, error.Message)); }
        }
        /// <summary>
        /// For example, HandshakeLine("PONG") gives "PONG|4|35|" followed by the capability list.
        /// </summary>
        public static string HandshakeLine(string type) { return type + "|" + Version + "|" + ProductVersion + "|" + Capabilities; }
        /// <summary>
        /// Returns false only for commands other than CONTROL and STOP, and the caller then uses
        /// Execute. It returns true even when queueing failed, because QueueReliable has already
        /// sent the ERR line. The up to 2400 ms wait runs on the thread pool, so the reading thread
        /// can take the next request at once.
        /// </summary>
        public bool TryBeginReliableAsync(string request, Action<string> reply) {
            if (request == null || reply == null) return false;
            string line = request.Trim(new char[] { '\r', '\n' });
            string[] fields = line.Split('|');
            string command = fields.Length == 0 ? string.Empty : fields[0].Trim().ToUpperInvariant();
            bool stop;
            if (command == "CONTROL") stop = false;
            else if (command == "STOP") stop = true;
            else return false;

            string id;
            // A null ticket means the request was already answered with an error.
            SendTicket ticket = QueueReliable(fields, stop, reply, out id);
            if (ticket == null) return true;
            // ReplyReliable sends exactly one ACK or ERR for this id once the ticket finishes or
            // times out.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { ReplyReliable(ticket, id, reply); });
            return true;
        }
        private void ExecuteScan(string[] fields, Action<string> reply) {
            // Scan timeout in milliseconds. "SCAN|500" becomes 1200, "SCAN|20000" becomes 8000,
            // and a missing or non-numeric value keeps 3500.
            int timeout = 3500; int requested;
            if (fields.Length >= 2 && Int32.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out requested)) timeout = Math.Max(1200, Math.Min(8000, requested));
            IList<BleDeviceInfo> devices = engine.Scan(timeout);
            // Device names are Base64 so names containing '|' or line breaks cannot break the
            // field layout.
            for (int index = 0; index < devices.Count; index++) { BleDeviceInfo device = devices[index]; reply("DEVICE|" + device.AddressHex + "|" + device.Rssi.ToString(CultureInfo.InvariantCulture) + "|" + WireText.ToBase64(device.Name)); }
            // SCAN_DONE always follows the DEVICE lines and carries their count, so a client can
            // tell the scan ended even with zero devices.
            reply("SCAN_DONE|" + devices.Count.ToString(CultureInfo.InvariantCulture));
        }
        private void ExecuteConnect(string[] fields, Action<string> reply) {
            // Takes the address and, as an option, one receive preference; any other field count
            // gets the usage text.
            if (fields.Length < 2 || fields.Length > 3) { reply(Error("CONNECT", "Usage: CONNECT|ADDRHEX12[|RX=PREFER|RX=REQUIRE|RX=ALLOW]")); return; }
            ulong address;
            if (!WireText.TryParseAddress(fields[1], out address)) { reply(Error("CONNECT", "BLE address must contain 12 hexadecimal digits")); return; }
            BleReceivePreference receivePreference;
            // A missing third field parses as an empty string, which maps to Prefer.
            if (!TryParseReceivePreference(fields.Length >= 3 ? fields[2] : string.Empty, out receivePreference)) { reply(Error("CONNECT", "Receive preference must be RX=PREFER, RX=REQUIRE, or RX=ALLOW")); return; }
            string name = engine.Connect(address, receivePreference);
            reply("CONNECTED|" + WireText.ToBase64(name) + "|rx=" + (engine.CanReceiveLines ? "1" : "0") + engine.ReceiveDiagnosticsWireFields());
        }
        /// <summary>
        /// Accepts an optional "RX=" prefix and treats '-' as '_'. For example, "rx=require-rx"
        /// becomes "REQUIRE_RX", which gives Require. Empty or whitespace gives Prefer, and any
        /// other word fails.
        /// </summary>
        private static bool TryParseReceivePreference(string value, out BleReceivePreference receivePreference) {
            receivePreference = BleReceivePreference.Prefer;
            if (String.IsNullOrWhiteSpace(value)) return true;
            string normalized = value.Trim().ToUpperInvariant();
            if (normalized.StartsWith("RX=", StringComparison.Ordinal)) normalized = normalized.Substring(3);
            normalized = normalized.Replace("-", "_");
            if (normalized == "PREFER" || normalized == "PREFER_RX") { receivePreference = BleReceivePreference.Prefer; return true; }
            if (normalized == "REQUIRE" || normalized == "REQUIRE_RX") { receivePreference = BleReceivePreference.Require; return true; }
            if (normalized == "ALLOW" || normalized == "ANY" || normalized == "ALLOW_WRITE_ONLY") { receivePreference = BleReceivePreference.AllowWriteOnly; return true; }
            return false;
        }
        /// <summary>
        /// SEND is fire-and-forget: QUEUED only says the engine accepted the line into its motion
        /// queue, not that it was written to the device.
        /// </summary>
        private void ExecuteMotion(string[] fields, Action<string> reply) {
            if (fields.Length != 2) { reply(Error("SEND", "Usage: SEND|BASE64LINE")); return; }
            string deviceLine;
            if (!WireText.TryFromBase64(fields[1], out deviceLine)) { reply(Error("SEND", "Invalid Base64 device line")); return; }
            string error;
            if (!engine.QueueMotion(deviceLine, out error)) { reply(Error("SEND", error)); return; }
            reply("QUEUED");
        }
        /// <summary>
        /// The blocking path. The UDP server uses it for CONTROL and STOP, holding its worker for
        /// up to the ack timeout.
        /// </summary>
        private void ExecuteReliable(string[] fields, bool stop, Action<string> reply) {
            string id;
            SendTicket ticket = QueueReliable(fields, stop, reply, out id);
            if (ticket != null) ReplyReliable(ticket, id, reply);
        }
        private SendTicket QueueReliable(string[] fields, bool stop, Action<string> reply, out string id) {
            // The id is taken before the field count is checked, so even a usage error is tagged
            // with the client's id; "0" is used when no id was given.
            id = fields.Length >= 2 ? WireText.CleanId(fields[1]) : "0";
            // Both commands need exactly ID and a Base64 device line.
            if (fields.Length != 3) { reply(Error(id, "Usage: " + (stop ? "STOP" : "CONTROL") + "|ID|BASE64LINE")); return null; }
            string deviceLine;
            if (!WireText.TryFromBase64(fields[2], out deviceLine)) { reply(Error(id, "Invalid Base64 device line")); return null; }
            string error;
            // The engine either returns a ticket or sets error; the error is sent here so callers
            // only handle the non-null case.
            SendTicket ticket = engine.QueueReliable(id, deviceLine, stop, out error);
            if (ticket == null) reply(Error(id, error));
            return ticket;
        }
        /// <summary>
        /// Sends one reply per ticket. On timeout the ticket is cancelled before the ERR goes out;
        /// otherwise the ticket's Success chooses between ACK and ERR with the ticket's own error
        /// text.
        /// </summary>
        private static void ReplyReliable(SendTicket ticket, string id, Action<string> reply) {
            if (!ticket.Wait(ReliableAckTimeoutMilliseconds)) {
                ticket.Cancel();
                reply(Error(id, "BLE write acknowledgement timed out"));
            } else if (ticket.Success) {
                reply("ACK|" + id);
            } else {
                reply(Error(id, ticket.Error));
            }
        }
        /// <summary>
        /// The message is Base64-encoded so it cannot contain the '|' separator or a newline. The
        /// id is passed through CleanId, as the other wire ids are.
        /// </summary>
        private static string Error(string id, string message) { return "ERR|" + WireText.CleanId(id) + "|" + WireText.ToBase64(message); }
    }

    /// <summary>
    /// Blocks on a task for at most the given time; a negative timeout is treated as 0, which only
    /// checks whether the task has already completed. On timeout it runs cancel, ignores anything
    /// cancel throws, and throws TimeoutException. Otherwise GetAwaiter().GetResult() returns the
    /// result or rethrows the task's own exception instead of an AggregateException.
    /// </summary>
    internal static class GattAsyncWait {
        public static T Complete<T>(System.Threading.Tasks.Task<T> task, int timeoutMilliseconds, Action cancel = null) {
            if (task == null) throw new ArgumentNullException("task");
            if (!task.IsCompleted && System.Threading.Tasks.Task.WaitAny(new System.Threading.Tasks.Task[] { task }, Math.Max(0, timeoutMilliseconds)) < 0) {
                if (cancel != null) { try { cancel(); } catch { } }
                throw new System.TimeoutException("GATT 操作时间预算已到；后续 Profile 查询已停止");
            }
            return task.GetAwaiter().GetResult();
        }
    }

    internal static class GattServicePreparation {
        /// <summary>
        /// Asks for access first and calls openShared only when access is Allowed. Success and
        /// AlreadyOpened both count as ready. The detail text builds up
        /// "service_access=&lt;status&gt; open_shared=&lt;status&gt;" with notes, so the caller can
        /// log why it failed.
        /// </summary>
        public static bool Prepare(Func<Windows.Devices.Enumeration.DeviceAccessStatus> requestAccess,
                                   Func<Windows.Devices.Bluetooth.GenericAttributeProfile.GattOpenStatus> openShared,
                                   out string detail) {
            Windows.Devices.Enumeration.DeviceAccessStatus access = requestAccess();
            detail = "service_access=" + access;
            if (access != Windows.Devices.Enumeration.DeviceAccessStatus.Allowed) { detail += " · AccessDenied · Windows 未授予该 GATT 服务访问权"; return false; }
            Windows.Devices.Bluetooth.GenericAttributeProfile.GattOpenStatus open = openShared();
            detail += " open_shared=" + open;
            if (open == Windows.Devices.Bluetooth.GenericAttributeProfile.GattOpenStatus.Success ||
                open == Windows.Devices.Bluetooth.GenericAttributeProfile.GattOpenStatus.AlreadyOpened) return true;
            if (open == Windows.Devices.Bluetooth.GenericAttributeProfile.GattOpenStatus.SharingViolation)
                detail += " · Windows GATT 共享句柄冲突，请等待旧连接释放";
            return false;
        }
    }
    internal static class GattExceptionDiagnostics {
        /// <summary>
        /// Builds one diagnostic line by recursion. An AggregateException is flattened and its
        /// parts joined with " / ". Any other exception gives its type name, its HResult as eight
        /// hex digits (for example -1 becomes FFFFFFFF), its message, and then " -&gt; " and its
        /// inner exception.
        /// </summary>
        public static string Describe(Exception error) {
            if (error == null) return "UnknownError";
            AggregateException aggregate = error as AggregateException;
            if (aggregate != null) {
                System.Text.StringBuilder output = new System.Text.StringBuilder();
                foreach (Exception inner in aggregate.Flatten().InnerExceptions) {
                    if (output.Length > 0) output.Append(" / ");
                    output.Append(Describe(inner));
                }
                // An aggregate with no inner exceptions falls back to its type name.
                return output.Length > 0 ? output.ToString() : error.GetType().Name;
            }
            string text = error.GetType().Name + " HRESULT=0x" + error.HResult.ToString("X8") + " · " + error.Message;
            if (error.InnerException != null) text += " -> " + Describe(error.InnerException);
            return text;
        }
    }

    internal sealed class GattStageException : Exception {
        /// <summary>
        /// The message puts the stage name in front of the full description, and the inner
        /// exception is kept for callers that unwrap it.
        /// </summary>
        public GattStageException(string stage, Exception inner) : base(stage + " · " + GattExceptionDiagnostics.Describe(inner), inner) {}
    }

    /// <summary>
    /// Buffers outgoing lines for one TCP client so callers never block on the socket; a single
    /// background thread does all writes.
    /// </summary>
    internal sealed class TcpClientSession : IDisposable {
        /// <summary>
        /// Limit on queued non-telemetry lines; when it is reached, the connection is closed
        /// instead of the queue growing.
        /// </summary>
        private const int MaxReliableReplies = 512;
        private readonly TcpClient client; private readonly StreamWriter writer; private readonly Thread writeThread;
        /// <summary>
        /// latestFast and latestStatus each hold only the newest unsent line of their kind, so a
        /// newer telemetry line replaces an older unsent one. All of this state is guarded by
        /// sendSync.
        /// </summary>
        private readonly object sendSync = new object(); private readonly Queue<string> reliableReplies = new Queue<string>(); private string latestFast; private string latestStatus;
        private bool closed;
        public TcpClientSession(TcpClient client) {
            // A SendTimeout of 0 means no timeout, replacing the 1000 ms set at accept. Only the
            // writer thread can then block on a slow client, never Send callers.
            this.client = client; client.SendTimeout = 0;
            NetworkStream stream = client.GetStream();
            // UTF-8 without a BOM, LF line ends, and AutoFlush so each reply leaves as soon as it
            // is written.
            writer = new StreamWriter(stream, new UTF8Encoding(false)); writer.NewLine = "\n"; writer.AutoFlush = true;
            writeThread = new Thread(WriteLoop); writeThread.IsBackground = true; writeThread.Name = "RALVOVAN IPC bounded readback writer"; writeThread.Start();
        }
        public TcpClient Client { get { return client; } }
        /// <summary>
        /// Sorts the line into a telemetry slot or the reply queue. It returns false when the
        /// session is closed or the queue overflows; on overflow the socket is closed. A null line
        /// is sent as an empty line.
        /// </summary>
        public bool Send(string line) {
            line = line ?? string.Empty;
            int kind = TelemetryKind(line);
            bool disconnect = false;
            lock (sendSync) {
                if (closed) return false;
                if (kind == 1) latestFast = line;
                else if (kind == 2) latestStatus = line;
                else if (reliableReplies.Count < MaxReliableReplies) reliableReplies.Enqueue(line);
                else disconnect = true;
                // Wakes the writer thread waiting in WriteLoop.
                Monitor.PulseAll(sendSync);
            }
            // CloseSocket takes sendSync itself, so it is called only after the lock above is
            // released.
            if (disconnect) { CloseSocket(); return false; }
            return true;
        }
        private static int TelemetryKind(string line) {
            if (!line.StartsWith("LINE|", StringComparison.Ordinal)) return 0;
            try {
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(5)));
                if (payload.StartsWith("@FAST ", StringComparison.Ordinal)) return 1;
                if (payload.StartsWith("@STATUS ", StringComparison.Ordinal)) return 2;
            } catch (FormatException) {}
            return 0;
        }
        /// <summary>
        /// Writes by priority: queued replies first, then the newest status, then the newest fast
        /// line. For example, if three FAST lines and one ACK arrive before the writer wakes, it
        /// writes the ACK and then only the last FAST.
        /// </summary>
        private void WriteLoop() {
            try {
                while (true) {
                    string line;
                    lock (sendSync) {
                        while (!closed && reliableReplies.Count == 0 && latestStatus == null && latestFast == null) Monitor.Wait(sendSync);
                        // Once closed, lines still pending are dropped rather than written.
                        if (closed) return;
                        if (reliableReplies.Count > 0) line = reliableReplies.Dequeue();
                        else if (latestStatus != null) { line = latestStatus; latestStatus = null; }
                        else { line = latestFast; latestFast = null; }
                    }
                    // The write runs outside the lock so a slow socket never holds up Send.
                    writer.WriteLine(line);
                }
            } catch { CloseSocket(); } finally { try { writer.Dispose(); } catch {} }
        }
        /// <summary>
        /// Runs at most once. It clears every buffer and wakes the writer so WriteLoop can return,
        /// then closes the client outside the lock.
        /// </summary>
        private void CloseSocket() {
            lock (sendSync) {
                if (closed) return; closed = true; reliableReplies.Clear(); latestFast = null; latestStatus = null; Monitor.PulseAll(sendSync);
            }
            try { client.Close(); } catch {}
        }
        /// <summary>
        /// Waits up to 1500 ms for the writer, but skips the join when called from the writer
        /// itself, which could not wait for its own exit.
        /// </summary>
        public void Dispose() { CloseSocket(); if (!Object.ReferenceEquals(Thread.CurrentThread, writeThread)) writeThread.Join(1500); }
    }

    /// <summary>
    /// Accepts TCP connections on loopback and serves each on its own thread with its own engine
    /// and protocol.
    /// </summary>
    internal sealed class TcpIpcServer : IDisposable {
        private readonly int port;
        private readonly Func<BridgeEngine> engineFactory;
        private readonly Action shutdown;
        private TcpListener listener;
        private Thread acceptThread;
        private volatile bool stopping;
        private readonly object clientsSync = new object();
        /// <summary>
        /// Live sessions, tracked so Dispose can close the connections that are still open; guarded
        /// by clientsSync.
        /// </summary>
        private readonly List<TcpClientSession> clients = new List<TcpClientSession>();
        public TcpIpcServer(int port, Func<BridgeEngine> engineFactory, Action shutdown) {
            if (engineFactory == null) throw new ArgumentNullException("engineFactory");
            this.port = port; this.engineFactory = engineFactory; this.shutdown = shutdown;
        }
        public void Start() {
            // Bound to loopback only, with a listen backlog of 8.
            listener = new TcpListener(IPAddress.Loopback, port); listener.Start(8);
            acceptThread = new Thread(AcceptLoop); acceptThread.IsBackground = true; acceptThread.Name = "RALVOVAN BLE TCP accept"; acceptThread.Start();
        }
        public void Dispose() {
            // Setting stopping and then stopping the listener makes the blocked AcceptTcpClient
            // fail, so the accept loop can exit.
            stopping = true;
            try { if (listener != null) listener.Stop(); } catch {}
            if (acceptThread != null && !Object.ReferenceEquals(Thread.CurrentThread, acceptThread)) acceptThread.Join(1500);
            List<TcpClientSession> snapshot;
            // Takes a copy under the lock and disposes the sessions outside it, because each
            // ClientLoop also takes clientsSync to remove its own session.
            lock (clientsSync) { snapshot = new List<TcpClientSession>(clients); clients.Clear(); }
            for (int index = 0; index < snapshot.Count; index++) snapshot[index].Dispose();
        }
        /// <summary>
        /// A SocketException gets a 50 ms pause and a retry unless stopping;
        /// ObjectDisposedException ends the loop.
        /// </summary>
        private void AcceptLoop() {
            while (!stopping) {
                try {
                    // NoDelay sends small reply lines at once. The 1000 ms SendTimeout is later
                    // replaced by TcpClientSession.
                    TcpClient client = listener.AcceptTcpClient(); client.NoDelay = true; client.SendTimeout = 1000;
                    new Thread(delegate() { ClientLoop(client); }) { IsBackground = true, Name = "RALVOVAN BLE TCP client" }.Start();
                } catch (SocketException) {
                    if (!stopping) Thread.Sleep(50);
                } catch (ObjectDisposedException) { break; }
            }
        }
        /// <summary>
        /// Registers the session, creates the engine, sends engine events to this client and sends
        /// READY before reading any request. Requests are then read until end of stream. The
        /// finally block undoes this in reverse: unsubscribe, remove and dispose the session,
        /// dispose the engine. If session creation fails, only the raw client is closed.
        /// </summary>
        private void ClientLoop(TcpClient client) {
            TcpClientSession session = null; BridgeEngine engine = null; Action<string> listener = null;
            try {
                session = new TcpClientSession(client);
                lock (clientsSync) clients.Add(session);
                engine = engineFactory();
                if (engine == null) throw new InvalidOperationException("BLE engine factory returned null");
                BridgeProtocol protocol = new BridgeProtocol(engine, shutdown);
                listener = delegate(string line) { session.Send(line); };
                engine.ProtocolEvent += listener;
                session.Send(BridgeProtocol.HandshakeLine("READY"));
                // leaveOpen is true, so disposing the reader leaves the stream open; the session
                // closes the socket.
                using (StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false), false, 4096, true)) {
                    // CONTROL and STOP are answered asynchronously and everything else on this
                    // thread, all through the session's buffered Send. Server Dispose closes the
                    // session socket, which ends a blocked ReadLine with an exception that the
                    // catch below swallows.
                    while (!stopping) { string request = reader.ReadLine(); if (request == null) break; Action<string> reply = delegate(string response) { session.Send(response); }; if (!protocol.TryBeginReliableAsync(request, reply)) protocol.Execute(request, reply); }
                }
            } catch {}
            finally {
                if (engine != null && listener != null) { try { engine.ProtocolEvent -= listener; } catch {} }
                if (session != null) { lock (clientsSync) clients.Remove(session); session.Dispose(); }
                else { try { client.Close(); } catch {} }
                if (engine != null) { try { engine.Dispose(); } catch {} }
            }
        }
    }
    /// <summary>
    /// Serves the same protocol over loopback UDP with one shared BridgeProtocol; each datagram is
    /// one request.
    /// </summary>
    internal sealed class UdpIpcServer : IDisposable {
        private readonly int port; private readonly BridgeProtocol protocol;
        private UdpClient socket; private Thread receiveThread; private bool stopping;
        private readonly object sendSync = new object();
        /// <summary>
        /// Anyone who has sent a datagram, keyed by endpoint text; entries are refreshed on each
        /// datagram and dropped after 60 s without one.
        /// </summary>
        private readonly object subscriberSync = new object(); private readonly Dictionary<string, Subscriber> subscribers = new Dictionary<string, Subscriber>();
        /// <summary>
        /// Final CONTROL/STOP replies keyed by sender, command and id, kept for 30 s.
        /// </summary>
        private readonly object cacheSync = new object(); private readonly Dictionary<string, CachedReply> replyCache = new Dictionary<string, CachedReply>();
        public UdpIpcServer(int port, BridgeProtocol protocol) { this.port = port; this.protocol = protocol; }
        public void Start() { socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)); receiveThread = new Thread(ReceiveLoop); receiveThread.IsBackground = true; receiveThread.Name = "RALVOVAN BLE UDP receive"; receiveThread.Start(); }
        /// <summary>
        /// Removes subscribers not heard from in 60 s and copies the remaining endpoints under the
        /// lock, then sends outside it so slow sends never hold subscriberSync.
        /// </summary>
        public void Broadcast(string line) {
            List<IPEndPoint> currentSubscribers = new List<IPEndPoint>();
            DateTime expiredBefore = DateTime.UtcNow.AddSeconds(-60d);
            lock (subscriberSync) {
                List<string> expired = new List<string>();
                foreach (KeyValuePair<string, Subscriber> pair in subscribers) { if (pair.Value.SeenUtc < expiredBefore) expired.Add(pair.Key); else currentSubscribers.Add(pair.Value.Endpoint); }
                for (int index = 0; index < expired.Count; index++) subscribers.Remove(expired[index]);
            }
            for (int index = 0; index < currentSubscribers.Count; index++) SendTo(line, currentSubscribers[index]);
        }
        public void Dispose() { stopping = true; try { if (socket != null) socket.Close(); } catch {} if (receiveThread != null && !Object.ReferenceEquals(Thread.CurrentThread, receiveThread)) receiveThread.Join(1500); }
        /// <summary>
        /// Records the sender, then hands the request to the thread pool, so a CONTROL waiting up
        /// to 2400 ms does not stop new datagrams from being read.
        /// </summary>
        private void ReceiveLoop() {
            while (!stopping) {
                try {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Loopback, 0);
                    byte[] payload = socket.Receive(ref remote);
                    // CR and LF are trimmed from the ends of the datagram, as they are for TCP
                    // lines.
                    string request = Encoding.UTF8.GetString(payload).Trim(new char[] { '\r', '\n' });
                    Remember(remote);
                    IPEndPoint capturedRemote = new IPEndPoint(remote.Address, remote.Port);
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate { ProcessDatagram(request, capturedRemote); });
                } catch (SocketException) { if (!stopping) Thread.Sleep(25); }
                catch (ObjectDisposedException) { break; }
            }
        }
        /// <summary>
        /// Replies to a retried CONTROL or STOP with the same id from the same endpoint from the
        /// cache, without queueing it to the engine again. Only the final ACK or ERR is cached, so
        /// an entry always holds the outcome, not an interim line.
        /// </summary>
        private void ProcessDatagram(string request, IPEndPoint remote) {
            string cacheKey = GetReplayKey(request, remote);
            string cached;
            if (cacheKey != null && TryGetCached(cacheKey, out cached)) { SendTo(cached, remote); return; }
            protocol.Execute(request, delegate(string response) {
                if (cacheKey != null && (response.StartsWith("ACK|", StringComparison.Ordinal) || response.StartsWith("ERR|", StringComparison.Ordinal))) Cache(cacheKey, response);
                SendTo(response, remote);
            });
        }
        /// <summary>
        /// Each datagram replaces the entry for its endpoint with a fresh timestamp, so any request
        /// keeps a sender subscribed, not just SUBSCRIBE.
        /// </summary>
        private void Remember(IPEndPoint endpoint) { string key = endpoint.ToString(); lock (subscriberSync) subscribers[key] = new Subscriber { Endpoint = new IPEndPoint(endpoint.Address, endpoint.Port), SeenUtc = DateTime.UtcNow }; }
        /// <summary>
        /// Appends LF so UDP clients can use the same line parser. Sends are serialized on
        /// sendSync, failures are ignored, and nothing is sent after stopping is set.
        /// </summary>
        private void SendTo(string line, IPEndPoint endpoint) { byte[] payload = Encoding.UTF8.GetBytes((line ?? string.Empty) + "\n"); lock (sendSync) { try { if (!stopping) socket.Send(payload, payload.Length, endpoint); } catch {} } }
        private static string GetReplayKey(string request, IPEndPoint remote) {
            string[] fields = (request ?? string.Empty).Split('|');
            if (fields.Length != 3) return null;
            string command = fields[0].Trim().ToUpperInvariant();
            if (command != "CONTROL" && command != "STOP") return null;
            return remote + "|" + command + "|" + WireText.CleanId(fields[1]);
        }
        /// <summary>
        /// An entry older than 30 s is removed when it is looked up and counts as missing.
        /// </summary>
        private bool TryGetCached(string key, out string line) {
            line = string.Empty; DateTime expiredBefore = DateTime.UtcNow.AddSeconds(-30d);
            lock (cacheSync) { CachedReply entry; if (!replyCache.TryGetValue(key, out entry)) return false; if (entry.CreatedUtc < expiredBefore) { replyCache.Remove(key); return false; } line = entry.Line; return true; }
        }
        /// <summary>
        /// Overwrites any earlier entry for the key. Expired entries are swept only when the cache
        /// holds more than 512 keys, and the sweep removes only expired ones, so the count can stay
        /// above 512.
        /// </summary>
        private void Cache(string key, string line) {
            lock (cacheSync) {
                replyCache[key] = new CachedReply { Line = line, CreatedUtc = DateTime.UtcNow };
                if (replyCache.Count > 512) {
                    DateTime expiredBefore = DateTime.UtcNow.AddSeconds(-30d);
                    List<string> expired = new List<string>();
                    foreach (KeyValuePair<string, CachedReply> pair in replyCache) if (pair.Value.CreatedUtc < expiredBefore) expired.Add(pair.Key);
                    for (int index = 0; index < expired.Count; index++) replyCache.Remove(expired[index]);
                }
            }
        }
        /// <summary>
        /// SeenUtc is compared against a 60 s cutoff in Broadcast.
        /// </summary>
        private sealed class Subscriber { public IPEndPoint Endpoint; public DateTime SeenUtc; }
        /// <summary>
        /// CreatedUtc is compared against a 30 s cutoff in TryGetCached and Cache.
        /// </summary>
        private sealed class CachedReply { public string Line; public DateTime CreatedUtc; }
    }

    /// <summary>
    /// Owns the TCP server and, optionally, the UDP server with its single engine; TCP and UDP use
    /// separate port spaces, so both can bind the same number.
    /// </summary>
    internal sealed class IpcHost : IDisposable {
        private readonly TcpIpcServer tcp; private readonly UdpIpcServer udp;
        private readonly BridgeEngine udpEngine;
        private readonly Action<string> forwardUdpEvent;
        /// <summary>
        /// TCP engines are created per connection later, but the UDP engine is created here once,
        /// so every UDP client shares its state. Its events are broadcast to all current UDP
        /// subscribers.
        /// </summary>
        public IpcHost(int port, Func<BridgeEngine> engineFactory, Action shutdown, bool enableUdp) {
            if (engineFactory == null) throw new ArgumentNullException("engineFactory");
            tcp = new TcpIpcServer(port, engineFactory, shutdown);
            if (enableUdp) {
                udpEngine = engineFactory();
                if (udpEngine == null) throw new InvalidOperationException("BLE engine factory returned null");
                BridgeProtocol protocol = new BridgeProtocol(udpEngine, shutdown);
                udp = new UdpIpcServer(port, protocol);
                forwardUdpEvent = delegate(string line) { udp.Broadcast(line); };
                udpEngine.ProtocolEvent += forwardUdpEvent;
            }
        }
        /// <summary>
        /// If the UDP bind fails, the started TCP server is stopped before the exception is
        /// rethrown, so no listener is left running.
        /// </summary>
        public void Start() {
            tcp.Start();
            try {
                if (udp != null) udp.Start();
            } catch {
                tcp.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Unsubscribes the broadcast first, then stops UDP and TCP, and disposes the shared UDP
        /// engine last, when no server can call it any more.
        /// </summary>
        public void Dispose() {
            if (udpEngine != null && forwardUdpEvent != null) udpEngine.ProtocolEvent -= forwardUdpEvent;
            if (udp != null) udp.Dispose();
            tcp.Dispose();
            if (udpEngine != null) udpEngine.Dispose();
        }
    }
}
