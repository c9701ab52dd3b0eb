/*
 * Runs the bridge as a console program: it reads command-line switches, starts an IpcHost on the
 * loopback port and blocks until Ctrl+C or the host's shutdown callback sets a shared quit event,
 * after which disposing the host stops it. The host gets a factory that builds a BridgeEngine over
 * a new WindowsBleAdapter for each call, so no engine shares an adapter. FakeBleAdapter and
 * FakeBleConnection stand in for real Bluetooth, recording connections and sent lines and letting
 * a caller inject scan failures, write failures, stalled writes, received lines and disconnects.
 */
using System;
using System.Globalization;

namespace RALVOVAN.BleBridge
{
    internal static class Program
    {
        private const int DefaultPort = 31545;

        /// <summary>
        /// Exit codes are 0 for a normal run or an informational switch, 2 for a bad --port, and 3
        /// when building or starting the host throws. Switches are checked in a fixed order, so
        /// --version wins over --self-test, and both win over --help.
        /// </summary>
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // Setting the title can throw, for example when there is no console window, and a
            // failure here is ignored so startup continues.
            try { Console.Title = "机械纪元设备助手（USB / BLE） v35"; }
            catch { }
            if (HasArgument(args, "--version"))
            {
                Console.WriteLine("机械纪元设备助手（USB / BLE） v35 · IPC 4 · ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE");
                return 0;
            }
            if (HasArgument(args, "--self-test")) return SelfTests.Run();
            if (HasArgument(args, "--help") || HasArgument(args, "-h"))
            {
                PrintHelp();
                return 0;
            }

            string error;
            int port;
            if (!TryReadPort(args, out port, out error))
            {
                Console.Error.WriteLine(error);
                return 2;
            }

            // --tcp-only overrides --with-udp, so passing both leaves UDP off.
            bool udp = HasArgument(args, "--with-udp") && !HasArgument(args, "--tcp-only");
            using (var quit = new System.Threading.ManualResetEvent(false))
            {
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs eventArgs)
                {
                    // Cancelling the event keeps the process alive so the using blocks below can
                    // dispose the host before Main returns 0.
                    eventArgs.Cancel = true;
                    quit.Set();
                };
                try
                {
                    // The second delegate lets the host end the program by setting the same quit
                    // event that Ctrl+C sets.
                    using (var host = new IpcHost(port, delegate { return new BridgeEngine(new WindowsBleAdapter()); }, delegate { quit.Set(); }, udp))
                    {
                        host.Start();
                        Console.WriteLine("机械纪元设备助手（USB / BLE） v35");
                        Console.WriteLine("IPC 4 · 能力 ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE");
                        Console.WriteLine("TCP 127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
                        if (udp) Console.WriteLine("UDP 127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
                        Console.WriteLine("TCP sessions: isolated BLE connections");
                        // READY is printed only after Start returns, so a process watching
                        // standard output can treat it as the signal that the ports are listening.
                        Console.WriteLine("READY");
                        quit.WaitOne();
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("STARTUP ERROR: " + ex.Message);
                    return 3;
                }
            }
        }

        /// <summary>
        /// Scans every argument, so when --port appears more than once the last valid value wins;
        /// it fails on the first --port whose next argument is missing, not an integer, or outside
        /// 1024 to 65535 (for example "--port 80"). With no --port it returns true with 31545.
        /// </summary>
        private static bool TryReadPort(string[] args, out int port, out string error)
        {
            port = DefaultPort;
            error = string.Empty;
            for (int index = 0; index < args.Length; index++)
            {
                if (!string.Equals(args[index], "--port", StringComparison.OrdinalIgnoreCase)) continue;
                int value;
                if (index + 1 >= args.Length || !int.TryParse(args[index + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    error = "--port requires a number";
                    return false;
                }
                if (value < 1024 || value > 65535)
                {
                    error = "--port must be between 1024 and 65535";
                    return false;
                }
                port = value;
                // Skips the value just consumed so a number is never read as a switch.
                index++;
            }
            return true;
        }

        /// <summary>
        /// Matches whole arguments without regard to case, so "--VERSION" counts but "--version=1"
        /// does not.
        /// </summary>
        private static bool HasArgument(string[] args, string expected)
        {
            for (int index = 0; index < args.Length; index++)
                if (string.Equals(args[index], expected, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void PrintHelp()
        {
            Console.WriteLine("RALVOVAN.BleBridge.exe [--port N] [--with-udp] [--tcp-only] [--self-test] [--version]");
            Console.WriteLine("Default: TCP on 127.0.0.1:31545; --with-udp also enables legacy UDP");
            Console.WriteLine("Each TCP connection owns an isolated BLE session.");
        }
    }

    internal sealed class FakeBleAdapter : IBleAdapter
    {
        private readonly object sync = new object();
        private readonly System.Collections.Generic.Dictionary<ulong, FakeBleConnection> connections = new System.Collections.Generic.Dictionary<ulong, FakeBleConnection>();

        public FakeBleAdapter()
        {
            Devices = new System.Collections.Generic.List<BleDeviceInfo>
            {
                new BleDeviceInfo { Address = 0xAABBCCDDEEFFUL, Name = "Mechanical Era Test", Rssi = -42 }
            };
        }

        public System.Collections.Generic.IList<BleDeviceInfo> Devices { get; private set; }
        public FakeBleConnection LastConnection { get; private set; }
        public Exception ScanFailure { get; set; }

        /// <summary>
        /// Returns a copy of Devices, so a caller changing the result does not change the list
        /// later scans return.
        /// </summary>
        public System.Collections.Generic.IList<BleDeviceInfo> Scan(int durationMilliseconds)
        {
            if (ScanFailure != null) throw ScanFailure;
            return new System.Collections.Generic.List<BleDeviceInfo>(Devices);
        }

        /// <summary>
        /// Each call makes a new connection and replaces any earlier one stored under the same
        /// address, while also recording it and the receive preference as the latest for test
        /// checks.
        /// </summary>
        public IBleConnection Connect(BleDeviceInfo device, BleReceivePreference receivePreference)
        {
            var connection = new FakeBleConnection(device);
            lock (sync)
            {
                LastConnection = connection;
                LastReceivePreference = receivePreference;
                connections[device.Address] = connection;
            }
            return connection;
        }

        public BleReceivePreference LastReceivePreference { get; private set; }

        public FakeBleConnection GetConnection(ulong address)
        {
            FakeBleConnection connection;
            // Returns null for an address that was never connected.
            lock (sync) return connections.TryGetValue(address, out connection) ? connection : null;
        }
    }

    internal sealed class FakeBleConnection : IBleConnection, IWriteRetryPolicy
    {
        private readonly object sync = new object();
        private bool open = true;

        public FakeBleConnection(BleDeviceInfo device)
        {
            DisplayName = (string.IsNullOrWhiteSpace(device.Name) ? device.AddressText : device.Name) + " · BLE · Fake UART";
            // Failed writes are marked retryable by default; a test can set this to false to see
            // how a caller handles writes that must not be retried.
            RetryFailedWrites = true;
            SentLines = new System.Collections.Generic.List<string>();
            WriteGate = new System.Threading.ManualResetEvent(true);
            WriteStarted = new System.Threading.AutoResetEvent(false);
        }

        public event Action<string> LineReceived;
        public event Action<string> TransportError;
        public event Action<bool> ConnectionChanged;

        public bool IsOpen { get { lock (sync) return open; } }
        public string DisplayName { get; private set; }
        public bool RetryFailedWrites { get; set; }
        public bool UsbProfile { get; set; }
        public string ProfileName { get { return UsbProfile ? "USB_SERIAL_NET48" : "Fake UART"; } }
        public bool CanReceiveLines { get { return true; } }
        public long NotificationByteCount { get { return 0; } }
        public int NotificationFragmentCount { get { return 0; } }
        public int NotificationLineCount { get { return 0; } }
        public int PendingReceiveCharacterCount { get { return 0; } }
        public System.Collections.Generic.List<string> SentLines { get; private set; }
        public int FailuresRemaining { get; set; }
        public string FailureLine { get; set; }
        public int SendAttempts { get; private set; }
        public System.Threading.ManualResetEvent WriteGate { get; private set; }
        public System.Threading.AutoResetEvent WriteStarted { get; private set; }

        /// <summary>
        /// WriteStarted is signalled before waiting on WriteGate, so a test can reset the gate,
        /// learn that a write is in flight and hold it for up to five seconds. A failing or closed
        /// attempt adds nothing to SentLines, and an injected failure still counts in SendAttempts.
        /// </summary>
        public void SendLine(string line)
        {
            WriteStarted.Set();
            WriteGate.WaitOne(5000);
            lock (sync)
            {
                if (!open) throw new InvalidOperationException("fake disconnected");
                SendAttempts++;
                // An empty FailureLine makes the next FailuresRemaining writes fail whatever their
                // text; otherwise only writes of exactly that line fail, for example
                // FailuresRemaining 2 fails the first two matching sends.
                if (FailuresRemaining > 0 && (string.IsNullOrEmpty(FailureLine) || string.Equals(FailureLine, line, StringComparison.Ordinal)))
                {
                    FailuresRemaining--;
                    throw new System.IO.IOException("injected write failure");
                }
                lock (SentLines) SentLines.Add(line);
            }
        }

        public void EmitLine(string line)
        {
            // The handler is copied to a local so a subscriber leaving between the null check and
            // the call cannot cause a null reference.
            Action<string> handler = LineReceived;
            if (handler != null) handler(line);
        }

        public void EmitError(string message)
        {
            Action<string> handler = TransportError;
            if (handler != null) handler(message);
        }

        /// <summary>
        /// ConnectionChanged(false) is raised only on the first close. The gate is then opened so a
        /// writer blocked in SendLine wakes, finds the connection closed and throws instead of
        /// waiting out its timeout.
        /// </summary>
        public void Close()
        {
            bool wasOpen;
            lock (sync) { wasOpen = open; open = false; }
            if (wasOpen)
            {
                Action<bool> handler = ConnectionChanged;
                if (handler != null) handler(false);
            }
            WriteGate.Set();
        }

        public void Dispose() { Close(); }
    }
}
