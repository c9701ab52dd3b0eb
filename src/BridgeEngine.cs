/*
 * Serializes every write to a single device connection, either BLE through the adapter or serial
 * through the factory, on one background worker thread. Callers enqueue through QueueMotion, which
 * keeps one pending motion slot where a newer frame replaces an older one, and through
 * QueueReliable, which uses a bounded control list where stop commands jump ahead and can clear
 * queued work. Each request is a SendTicket that the worker, a replacement or a flush completes,
 * and callers may Wait on it. Device replies advance a guard epoch that decides whether queued
 * "@DO EPOCH=" frames are still current. All outward reporting goes through ProtocolEvent as
 * pipe-delimited text with base64 fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace RALVOVAN.BleBridge
{
    /// <summary>
    /// Carries one line to write and its outcome. Only the first Complete call takes effect, so a
    /// replacement, a flush and the worker can all try to finish the same ticket without
    /// overwriting its result. Target holds the connection captured at queue time, which lets the
    /// worker refuse to write to a different connection.
    /// </summary>
    internal sealed class SendTicket
    {
        private readonly object sync = new object();
        private bool completed;
        /// <summary>
        /// Volatile and set outside the lock because queueing threads set it while the worker reads
        /// it just before writing.
        /// </summary>
        private volatile bool cancelled;
        internal IBleConnection Target;

        public SendTicket(string id, string line, SendKind kind)
        {
            Id = id;
            Line = line;
            Kind = kind;
            Error = string.Empty;
        }

        internal bool Cancelled { get { return cancelled; } }
        internal void Cancel() { cancelled = true; }

        public string Id { get; private set; }
        public string Line { get; private set; }
        public SendKind Kind { get; private set; }
        public bool Success { get; private set; }
        public string Error { get; private set; }
        public int Attempts { get; private set; }

        public void Complete(bool success, string error, int attempts)
        {
            lock (sync)
            {
                if (completed)
                {
                    return;
                }
                completed = true;
                Success = success;
                Error = error ?? string.Empty;
                Attempts = attempts;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Returns true once the ticket is completed, whether it succeeded or failed, and false
        /// when the deadline passes first. The remaining time is recomputed from a fixed deadline
        /// on every loop, so early wakeups do not stretch the total wait. For example, with 100 ms
        /// and a wakeup at 40 ms without completion, the next wait is about 60 ms. A negative
        /// timeout is treated as zero.
        /// </summary>
        public bool Wait(int timeoutMilliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMilliseconds));
            lock (sync)
            {
                while (!completed)
                {
                    // Ceiling turns a fractional remainder such as 0.3 ms into 1, so the method
                    // keeps waiting until the deadline has actually passed.
                    var remaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (remaining <= 0)
                    {
                        return false;
                    }
                    // Complete's PulseAll wakes this wait; the loop re-checks completed because a
                    // wakeup alone proves nothing.
                    Monitor.Wait(sync, remaining);
                }
                return true;
            }
        }
    }

    internal sealed class BridgeEngine : IDisposable
    {
        /// <summary>
        /// Caps queued non-stop controls at 256; stop commands bypass this cap.
        /// </summary>
        private const int MaxControlQueue = 256;
        /// <summary>
        /// Per-kind write attempt counts; the worker lowers any of them to 1 for guard frames and
        /// for connections whose retry policy disables retries.
        /// </summary>
        private const int StopWriteAttempts = 4;
        private const int ControlWriteAttempts = 3;
        private const int MotionWriteAttempts = 1;

        private readonly IBleAdapter adapter;
        private readonly object lifecycleSync = new object();
        private readonly object connectionSync = new object();
        private readonly object queueSync = new object();
        private readonly Func<string, IBleConnection> serialFactory;
        /// <summary>
        /// Ordered control requests. The worker always takes from here before looking at the motion
        /// slot.
        /// </summary>
        private readonly LinkedList<SendTicket> controls = new LinkedList<SendTicket>();
        /// <summary>
        /// Auto-reset wake signal for the worker. The worker also polls every 500 ms, so a signal
        /// that gets lost only delays work.
        /// </summary>
        private readonly AutoResetEvent queueWake = new AutoResetEvent(false);
        private readonly Thread worker;
        /// <summary>
        /// Devices from the most recent Scan, keyed by address, so Connect can pass the scanned
        /// name and RSSI to the adapter.
        /// </summary>
        private readonly Dictionary<ulong, BleDeviceInfo> scannedDevices = new Dictionary<ulong, BleDeviceInfo>();
        private IBleConnection connection;
        private Action<string> lineHandler;
        private Action<string> errorHandler;
        private Action<bool> stateHandler;
        /// <summary>
        /// Single motion slot: at most one motion frame waits at a time.
        /// </summary>
        private SendTicket pendingMotion;
        private bool stopping;
        private long guardEpoch;
        /// <summary>
        /// Counters guarded by queueSync and reported by StatusWireLine.
        /// </summary>
        private long motionQueued;
        private long motionReplaced;
        private long motionSent;
        private long controlSent;

        public event Action<string> ProtocolEvent;

        public BridgeEngine(IBleAdapter adapter)
            : this(adapter, port => new SerialConnection(port))
        {
        }

        /// <summary>
        /// The worker thread starts here and runs until Dispose sets stopping. As a background
        /// thread it does not keep the process alive.
        /// </summary>
        internal BridgeEngine(IBleAdapter adapter, Func<string, IBleConnection> serialFactory)
        {
            this.serialFactory = serialFactory;
            if (adapter == null) throw new ArgumentNullException("adapter");
            this.adapter = adapter;
            worker = new Thread(WorkerLoop);
            worker.IsBackground = true;
            worker.Name = "RALVOVAN BLE write scheduler";
            worker.Start();
        }

        /// <summary>
        /// The adapter scan runs outside the lock, so a long scan does not block readers of
        /// connection state. The cache is then replaced wholesale, and duplicate addresses keep the
        /// last entry.
        /// </summary>
        public IList<BleDeviceInfo> Scan(int durationMilliseconds)
        {
            var devices = adapter.Scan(durationMilliseconds);
            lock (connectionSync)
            {
                scannedDevices.Clear();
                for (var i = 0; i < devices.Count; i++) scannedDevices[devices[i].Address] = devices[i];
            }
            return devices;
        }

        public string Connect(ulong address)
        {
            return Connect(address, BleReceivePreference.Prefer);
        }

        /// <summary>
        /// Tears down any existing connection first, which fails its queued tickets without a
        /// DISCONNECTED event. An address missing from the last scan gets a placeholder device with
        /// an empty name and RSSI -127. If adapter.Connect throws, the old connection is already
        /// gone and no event is raised.
        /// </summary>
        public string Connect(ulong address, BleReceivePreference receivePreference)
        {
            lock (lifecycleSync)
            {
                DisconnectInternal(false);
                BleDeviceInfo device;
                lock (connectionSync)
                {
                    if (!scannedDevices.TryGetValue(address, out device))
                    {
                        device = new BleDeviceInfo { Address = address, Name = string.Empty, Rssi = -127 };
                    }
                }
                var next = adapter.Connect(device, receivePreference);
                BindConnection(next);
                var name = next.DisplayName;
                RaiseProtocolEvent("STATE|CONNECTED|" + WireText.ToBase64(name)
                                   + "|rx=" + (next.CanReceiveLines ? "1" : "0") + ReceiveDiagnosticsWireFields(next));
                return name;
            }
        }

        /// <summary>
        /// Same teardown, bind and CONNECTED event sequence as Connect, but the connection comes
        /// from the serial factory for the normalized port name.
        /// </summary>
        public string ConnectSerial(string portName)
        {
            var port = SerialConnection.NormalizePort(portName);
            lock (lifecycleSync)
            {
                DisconnectInternal(false);
                var next = serialFactory(port);
                BindConnection(next);
                RaiseProtocolEvent("STATE|CONNECTED|" + WireText.ToBase64(next.DisplayName)
                                   + "|rx=" + (next.CanReceiveLines ? "1" : "0") + ReceiveDiagnosticsWireFields(next));
                return next.DisplayName;
            }
        }

        /// <summary>
        /// Unlike the teardown inside Connect, this path emits a DISCONNECTED event.
        /// </summary>
        public void Disconnect()
        {
            lock (lifecycleSync) DisconnectInternal(true);
        }

        public bool IsConnected
        {
            get
            {
                lock (connectionSync) return connection != null && connection.IsOpen;
            }
        }

        public string DisplayName
        {
            get { lock (connectionSync) return connection == null ? string.Empty : connection.DisplayName; }
        }

        public bool CanReceiveLines
        {
            get
            {
                lock (connectionSync)
                    return connection != null && connection.IsOpen && connection.CanReceiveLines;
            }
        }

        public string ReceiveDiagnosticsWireFields()
        {
            lock (connectionSync) return ReceiveDiagnosticsWireFields(connection);
        }

        /// <summary>
        /// Returns true when the frame is accepted into the slot, not when it is written, and gives
        /// the caller no ticket to wait on. An unsent older frame is completed as failed with 0
        /// attempts. IsConnected takes connectionSync while queueSync is held; keep that nesting
        /// order.
        /// </summary>
        public bool QueueMotion(string line, out string error)
        {
            error = string.Empty;
            var validated = ValidateDeviceLine(line, out error);
            if (error.Length > 0) return false;
            var ticket = new SendTicket(string.Empty, validated, SendKind.Motion);
            SendTicket replaced = null;
            lock (queueSync)
            {
                if (stopping) { error = "Bridge is stopping"; return false; }
                if (!IsConnected) { error = "BLE device is not connected"; return false; }
                // Capturing Target under the same lock means a later connection switch makes the
                // worker reject this frame as belonging to an old connection.
                ticket.Target = GetConnection();
                if (ticket.Target == null) { error = "Device connection changed"; return false; }
                replaced = pendingMotion;
                pendingMotion = ticket;
                motionQueued++;
                if (replaced != null) motionReplaced++;
            }
            // Completed outside the lock so woken waiters do not contend for queueSync.
            if (replaced != null) replaced.Complete(false, "Replaced by newer motion frame", 0);
            queueWake.Set();
            return true;
        }

        public SendTicket QueueReliable(string id, string line, bool isStop, out string error)
        {
            error = string.Empty;
            var validated = ValidateDeviceLine(line, out error);
            if (error.Length > 0) return null;
            var ticket = new SendTicket(WireText.CleanId(id), validated, isStop ? SendKind.Stop : SendKind.Control);
            SendTicket replaced = null;
            List<SendTicket> clearedControls = null;
            // Exact ordinal match on the validated line, where only CR and LF were trimmed, so
            // trailing spaces or lowercase text are not treated as these stops.
            var emergencyStop = isStop && string.Equals(validated, "@ESTOP", StringComparison.Ordinal);
            var pauseStop = isStop && string.Equals(validated, "@PAUSE", StringComparison.Ordinal);
            lock (queueSync)
            {
                if (stopping) { error = "Bridge is stopping"; return null; }
                if (!IsConnected) { error = "BLE device is not connected"; return null; }
                ticket.Target = GetConnection();
                if (ticket.Target == null) { error = "Device connection changed"; return null; }
                var retryPolicy = ticket.Target as IWriteRetryPolicy;
                // When the connection disables retries, a "@GET STATUS" already queued for the
                // same connection is returned instead of adding another. The caller then shares
                // that earlier ticket, and the new id is dropped.
                if (validated == "@GET STATUS" && retryPolicy != null && !retryPolicy.RetryFailedWrites)
                {
                    foreach (var queued in controls)
                    {
                        if (queued.Line == validated && ReferenceEquals(queued.Target, ticket.Target))
                        {
                            return queued;
                        }
                    }
                }
                if (!isStop && controls.Count >= MaxControlQueue)
                {
                    error = "Control queue is full"; return null;
                }
                // A newer sequenced command is user intent and may raise RC on the
                // device before the already-open continuous-use window expires.
                // Do not let stale heading/speed frames interleave with that
                // control transaction. The frame already selected for a physical
                // write is allowed to finish normally.
                if (validated.StartsWith("@DO EPOCH=", StringComparison.Ordinal)
                    && pendingMotion != null)
                {
                    pendingMotion.Cancel();
                    pendingMotion.Complete(false, "Cleared by newer sequenced control", 0);
                    pendingMotion = null;
                    motionReplaced++;
                }
                if (isStop)
                {
                    replaced = pendingMotion;
                    pendingMotion = null;
                    if (emergencyStop || pauseStop)
                    {
                        if (controls.Count > 0)
                        {
                            clearedControls = new List<SendTicket>(controls.Count);
                            // Next is saved before Remove because a removed node is detached from
                            // the list.
                            for (var node = controls.First; node != null; )
                            {
                                var following = node.Next;
                                if (emergencyStop || node.Value.Line != "@ESTOP")
                                {
                                    clearedControls.Add(node.Value);
                                    controls.Remove(node);
                                }
                                node = following;
                            }
                        }
                    }
                    if (pauseStop && controls.Count > 0)
                        controls.AddLast(ticket);
                    else
                        controls.AddFirst(ticket);
                }
                else
                {
                    controls.AddLast(ticket);
                }
            }
            // The motion frame cleared by a stop is counted and completed outside the first lock,
            // alongside the cleared controls.
            if (replaced != null)
            {
                lock (queueSync) motionReplaced++;
                replaced.Complete(false, "Cleared by stop command", 0);
            }
            if (clearedControls != null)
            {
                for (var i = 0; i < clearedControls.Count; i++)
                {
                    clearedControls[i].Complete(
                        false,
                        emergencyStop ? "Cleared by emergency stop command" : "Cleared by pause command",
                        0);
                }
            }
            queueWake.Set();
            return ticket;
        }

        /// <summary>
        /// The counters and depths are snapshotted together under queueSync. State, name and
        /// receive fields are read separately, so fields can reflect slightly different moments.
        /// depth counts queued controls only; motionDepth is 0 or 1 for the single slot.
        /// </summary>
        public string StatusWireLine()
        {
            var state = IsConnected ? "CONNECTED" : "DISCONNECTED";
            var name = DisplayName;
            long mq, mr, ms, cs;
            int depth;
            int motionDepth;
            lock (queueSync)
            {
                mq = motionQueued; mr = motionReplaced; ms = motionSent; cs = controlSent;
                depth = controls.Count; motionDepth = pendingMotion == null ? 0 : 1;
            }
            return "STATE|" + state + "|" + WireText.ToBase64(name)
                   + "|rx=" + (CanReceiveLines ? "1" : "0") + ReceiveDiagnosticsWireFields()
                   + "|motionDepth=" + motionDepth
                   + "|controlDepth=" + depth + "|motionQueued=" + mq + "|motionReplaced=" + mr
                   + "|motionSent=" + ms + "|controlSent=" + cs;
        }

        /// <summary>
        /// Setting stopping makes both queue methods reject new work and makes the worker exit and
        /// flush. Join waits up to 3 s and is skipped on the worker thread so the worker never
        /// waits on itself. The final disconnect emits no event.
        /// </summary>
        public void Dispose()
        {
            lock (queueSync) stopping = true;
            queueWake.Set();
            if (!ReferenceEquals(Thread.CurrentThread, worker)) worker.Join(3000);
            lock (lifecycleSync) DisconnectInternal(false);
            queueWake.Dispose();
        }

        /// <summary>
        /// Each pass takes the first control, or else the motion slot, and waits up to 500 ms when
        /// both are empty. Every kind of failure inside an attempt is retried up to the attempt
        /// limit, including cancellation, an old connection and a closed connection. The pause is
        /// 25 ms times the attempt number, so a stop with 4 attempts sleeps 25, 50 and 75 ms.
        /// </summary>
        private void WorkerLoop()
        {
            while (true)
            {
                SendTicket ticket = null;
                lock (queueSync)
                {
                    if (stopping) break;
                    if (controls.Count > 0)
                    {
                        ticket = controls.First.Value;
                        controls.RemoveFirst();
                    }
                    else if (pendingMotion != null)
                    {
                        ticket = pendingMotion;
                        pendingMotion = null;
                    }
                }
                if (ticket == null)
                {
                    queueWake.WaitOne(500);
                    continue;
                }

                var attemptLimit = ticket.Kind == SendKind.Stop ? StopWriteAttempts
                                   : ticket.Kind == SendKind.Control ? ControlWriteAttempts
                                   : MotionWriteAttempts;
                // BLE writes are unacknowledged at the transport layer. Repeating
                // an older epoch guard can therefore raise RC long after a
                // subsequent epoch has been Go-guarded. Guard frames are sent once;
                // idempotent state/stop controls retain their pre-guard safety
                // repetition behavior.
                var ticketRetryPolicy = ticket.Target as IWriteRetryPolicy;
                var guardedTransaction = ticket.Line.StartsWith("@DO EPOCH=", StringComparison.Ordinal);
                var retryFailedWrites =
                    ticketRetryPolicy == null || ticketRetryPolicy.RetryFailedWrites;
                if (guardedTransaction || !retryFailedWrites)
                    attemptLimit = 1;
                var attempts = 0;
                string error = string.Empty;
                var success = false;
                for (var attempt = 1; attempt <= attemptLimit; attempt++)
                {
                    attempts = attempt;
                    try
                    {
                        // The epoch check runs on each attempt because device replies can advance
                        // guardEpoch between attempts. Cancelling the ticket also suppresses the
                        // ERROR event below.
                        if (IsOldGuardFrame(ticket.Line))
                        {
                            ticket.Cancel();
                            throw new OperationCanceledException("Cleared by device epoch change");
                        }
                        if (ticket.Cancelled)
                            throw new OperationCanceledException(
                                "Expired command was cancelled before device write");
                        var current = ticket.Target;
                        if (!ReferenceEquals(current, GetConnection()))
                            throw new InvalidOperationException("Request belongs to an old connection");
                        if (current == null || !current.IsOpen)
                            throw new InvalidOperationException("BLE device is not connected");
                        current.SendLine(ticket.Line);
                        success = true;
                        error = string.Empty;
                        break;
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        if (attempt < attemptLimit)
                        {
                            Thread.Sleep(25 * attempt);
                        }
                    }
                }
                // Only successful writes are counted; failures and cancellations leave the
                // counters unchanged.
                lock (queueSync)
                {
                    if (success)
                    {
                        if (ticket.Kind == SendKind.Motion) motionSent++; else controlSent++;
                    }
                }
                // The ticket completes before any ERROR event, so waiters are released even if an
                // event handler blocks.
                ticket.Complete(success, error, attempts);
                lock (connectionSync)
                {
                    // Failures that were cancelled, or that belong to a connection no longer
                    // current, stay silent. The wording says USB when the connection opts out of
                    // retries and BLE otherwise.
                    if (!success && !ticket.Cancelled && ReferenceEquals(ticket.Target, connection))
                    {
                        RaiseProtocolEvent("ERROR|" + WireText.ToBase64(
                            (ticket.Kind == SendKind.Motion ? "Motion" : "Control")
                            + (!retryFailedWrites ? " USB write failed: " : " BLE write failed: ") + error));
                    }
                }
            }
            // Runs only after stopping breaks the loop, so anything queued meanwhile fails with
            // "Bridge stopped".
            FlushQueued("Bridge stopped");
        }

        private IBleConnection GetConnection()
        {
            lock (connectionSync) return connection;
        }

        /// <summary>
        /// Each handler checks that `next` is still the current connection, so late events from a
        /// replaced connection are dropped. The delegates are kept in fields so DisconnectInternal
        /// can unsubscribe the same instances. guardEpoch is reset so the new device's first
        /// reported epoch is accepted unconditionally.
        /// </summary>
        private void BindConnection(IBleConnection next)
        {
            lock (connectionSync)
            {
                connection = next;
                Interlocked.Exchange(ref guardEpoch, 0);
                lineHandler = line => { lock (connectionSync) { if (ReferenceEquals(connection, next)) ConnectionLineReceived(line); } };
                errorHandler = message => { lock (connectionSync) { if (ReferenceEquals(connection, next)) ConnectionTransportError(message); } };
                stateHandler = connected => { lock (connectionSync) { if (ReferenceEquals(connection, next)) ConnectionStateChanged(connected); } };
                next.LineReceived += lineHandler;
                next.TransportError += errorHandler;
                next.ConnectionChanged += stateHandler;
            }
        }

        /// <summary>
        /// The connection is detached and unsubscribed under the lock, then closed and disposed
        /// outside it. Errors there are swallowed so teardown always goes on to fail the queued
        /// tickets.
        /// </summary>
        private void DisconnectInternal(bool emitState)
        {
            IBleConnection current;
            lock (connectionSync)
            {
                current = connection;
                connection = null;
                if (current != null)
                {
                    current.LineReceived -= lineHandler;
                    current.TransportError -= errorHandler;
                    current.ConnectionChanged -= stateHandler;
                }
                lineHandler = null; errorHandler = null; stateHandler = null;
            }
            if (current != null)
            {
                try { current.Close(); } catch { }
                try { current.Dispose(); } catch { }
            }
            FlushQueued("BLE device disconnected");
            if (emitState) RaiseProtocolEvent("STATE|DISCONNECTED|" + WireText.ToBase64(string.Empty) + "|rx=0");
        }

        /// <summary>
        /// Tickets are collected under the lock and completed outside it, each failing with the
        /// given reason and 0 attempts.
        /// </summary>
        private void FlushQueued(string reason)
        {
            var drained = new List<SendTicket>();
            lock (queueSync)
            {
                while (controls.Count > 0) { drained.Add(controls.First.Value); controls.RemoveFirst(); }
                if (pendingMotion != null) { drained.Add(pendingMotion); pendingMotion = null; }
            }
            for (var i = 0; i < drained.Count; i++) drained[i].Complete(false, reason, 0);
        }

        /// <summary>
        /// Only the listed reply prefixes may move guardEpoch, and every line is still forwarded as
        /// a LINE event. An epoch is accepted when it is ahead in wrap-around order: (epoch - cur)
        /// mod 2^32 must be between 1 and int.MaxValue. From cur 4294967290, epoch 5 gives 11 and
        /// is accepted. From cur 10, epoch 7 gives 4294967293 and is rejected.
        /// </summary>
        private void ConnectionLineReceived(string line)
        {
            if (line.StartsWith("@SESSION ", StringComparison.Ordinal)
                || line.StartsWith("@ACK ", StringComparison.Ordinal)
                || line.StartsWith("@FAST ", StringComparison.Ordinal)
                || line.StartsWith("@STATUS ", StringComparison.Ordinal)
                || line.StartsWith("@READY ", StringComparison.Ordinal)
                || line.StartsWith("@STARTED ", StringComparison.Ordinal)
                || line.StartsWith("@SWITCHED ", StringComparison.Ordinal)
                || line.StartsWith("@TUNED ", StringComparison.Ordinal)
                || line.StartsWith("@TX_FAILED ", StringComparison.Ordinal)
                || line.StartsWith("@ERR code=FRAME_REJECTED ", StringComparison.Ordinal))
            {
                uint epoch;
                if (TryGuardEpoch(line, out epoch))
                {
                    // The read and the exchange are separate steps. They do not race because every
                    // writer of guardEpoch runs under connectionSync, both here through the
                    // handler wrapper and in BindConnection.
                    var cur = (uint)Interlocked.Read(ref guardEpoch);
                    var forward = unchecked(epoch - cur);
                    if (cur == 0 || (forward > 0 && forward <= int.MaxValue))
                        Interlocked.Exchange(ref guardEpoch, epoch);
                }
            }
            RaiseProtocolEvent("LINE|" + WireText.ToBase64(line));
        }

        private static bool TryGuardEpoch(string line, out uint epoch)
        {
            epoch = 0;
            foreach (var token in line.Split(' '))
                if (token.StartsWith("epoch=", StringComparison.OrdinalIgnoreCase))
                    return uint.TryParse(token.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture,
                                         out epoch) && epoch != 0;
            return false;
        }

        private bool IsOldGuardFrame(string line)
        {
            if (!line.StartsWith("@DO EPOCH=", StringComparison.Ordinal)) return false;
            uint epoch;
            return !(TryGuardEpoch(line, out epoch)
                     && epoch == (uint)Interlocked.Read(ref guardEpoch));
        }

        /// <summary>
        /// The transport message is extended with the current receive counters to help diagnose
        /// notification problems.
        /// </summary>
        private void ConnectionTransportError(string message)
        {
            RaiseProtocolEvent("ERROR|" + WireText.ToBase64(message + " · " + ReceiveDiagnosticsText()));
        }

        /// <summary>
        /// Reached only for the current connection through the wrapper, and it only reports the
        /// change; the connection is not torn down here.
        /// </summary>
        private void ConnectionStateChanged(bool connected)
        {
            RaiseProtocolEvent(connected
                ? "STATE|CONNECTED|" + WireText.ToBase64(DisplayName) + "|rx="
                      + (CanReceiveLines ? "1" : "0") + ReceiveDiagnosticsWireFields()
                : "STATE|DISCONNECTED|" + WireText.ToBase64(DisplayName) + "|rx=0");
        }

        /// <summary>
        /// Human-readable form of the same counters used in transport error text, with fixed zero
        /// text when there is no connection.
        /// </summary>
        private string ReceiveDiagnosticsText()
        {
            IBleConnection current;
            lock (connectionSync) current = connection;
            if (current == null) return "Profile=（空） · 通知 0 字节/0 片段/0 行 · 未换行 0 字符";
            return "Profile=" + current.ProfileName
                   + " · 通知 " + current.NotificationByteCount.ToString(CultureInfo.InvariantCulture)
                   + " 字节/" + current.NotificationFragmentCount.ToString(CultureInfo.InvariantCulture)
                   + " 片段/" + current.NotificationLineCount.ToString(CultureInfo.InvariantCulture)
                   + " 行 · 未换行 " + current.PendingReceiveCharacterCount.ToString(CultureInfo.InvariantCulture)
                   + " 字符";
        }

        /// <summary>
        /// When there is no connection the fields are zero placeholders, so the same field names
        /// always appear in the same order.
        /// </summary>
        private static string ReceiveDiagnosticsWireFields(IBleConnection current)
        {
            if (current == null)
            {
                return "|profile=" + WireText.ToBase64(string.Empty) + "|notifyBytes=0"
                       + "|notifyFragments=0|notifyLines=0|partialChars=0";
            }
            return "|profile=" + WireText.ToBase64(current.ProfileName)
                   + "|notifyBytes=" + current.NotificationByteCount.ToString(CultureInfo.InvariantCulture)
                   + "|notifyFragments=" + current.NotificationFragmentCount.ToString(CultureInfo.InvariantCulture)
                   + "|notifyLines=" + current.NotificationLineCount.ToString(CultureInfo.InvariantCulture)
                   + "|partialChars=" + current.PendingReceiveCharacterCount.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copying the delegate first prevents a concurrent unsubscribe from causing a null call.
        /// Handlers run on the raising thread, and several callers raise while holding
        /// connectionSync or lifecycleSync.
        /// </summary>
        private void RaiseProtocolEvent(string line)
        {
            var handler = ProtocolEvent;
            if (handler != null) handler(line);
        }

        /// <summary>
        /// Only leading and trailing CR and LF are trimmed; other whitespace stays. The
        /// 8192-character limit applies after trimming. Any failure returns an empty string and
        /// sets error.
        /// </summary>
        private static string ValidateDeviceLine(string line, out string error)
        {
            error = string.Empty;
            var normalized = WireText.NormalizeDeviceLine(line);
            if (normalized.Length == 0) { error = "Device line is empty"; return string.Empty; }
            if (normalized.Length > 8192) { error = "Device line exceeds 8192 characters"; return string.Empty; }
            if (normalized.IndexOf('\0') >= 0) { error = "Device line contains a null character"; return string.Empty; }
            return normalized;
        }
    }
}
