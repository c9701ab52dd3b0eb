/*
 * Opens a serial port at 115200 baud, 8 data bits, no parity, one stop bit and no handshaking, and
 * presents it through the connection contract as a newline-delimited UTF-8 line channel. A
 * background thread started in the constructor reads bytes, decodes them across chunk boundaries,
 * splits on newline and raises LineReceived for each non-empty line. Sends are serialized by a
 * write lock, and after any write fails only lines on a fixed allow-list may still be sent. Close
 * sets a flag that stops the reader, closes the port under the write lock and waits briefly for
 * the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace RALVOVAN.BleBridge
{
    internal sealed class SerialConnection : IBleConnection, IWriteRetryPolicy
    {
        private readonly SerialPort port;
        private readonly Thread reader;
        private readonly object writeSync = new object();
        private readonly object receiveSync = new object();
        private readonly StringBuilder partial = new StringBuilder();
        private volatile bool closing;
        private volatile bool readFailed;
        private volatile bool writeFailed;
        private long receivedBytes;
        private int receivedFragments;
        private int receivedLines;
        public event Action<string> LineReceived;
        public event Action<string> TransportError;
        public event Action<bool> ConnectionChanged;
        /// <summary>
        /// Accepts only COMn with n from 1 to 9999, ignoring case and surrounding whitespace and
        /// stripping an optional \\.\ prefix; the round-trip comparison rejects leading zeros, so "
        /// com7 " becomes COM7 while COM07, COM0 and null all throw.
        /// </summary>
        internal static string NormalizePort(string value)
        {
            string port = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (port.StartsWith(@"\\.\", StringComparison.Ordinal)) port = port.Substring(4);
            int number;
            if (!port.StartsWith("COM", StringComparison.Ordinal) ||
                !int.TryParse(port.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out number) ||
                number < 1 || number > 9999 ||
                port != "COM" + number.ToString(CultureInfo.InvariantCulture)) throw new ArgumentException("USB port must be COM1 through COM9999");
            return port;
        }
        /// <summary>
        /// If opening the port or starting the reader throws, the port is disposed before
        /// rethrowing so the handle is not left open.
        /// </summary>
        public SerialConnection(string name)
        {
            port = new SerialPort(NormalizePort(name), 115200, Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
            port.DtrEnable = false;
            port.RtsEnable = false;
            // The 100 ms read timeout makes the reader wake regularly to recheck the closing flag.
            port.ReadTimeout = 100;
            port.WriteTimeout = 1000;
            port.Encoding = new UTF8Encoding(false);
            port.NewLine = "\n";
            try
            {
                port.Open();
                reader = new Thread(ReadLoop);
                reader.IsBackground = true;
                reader.Name = "Mechanical Era USB reader";
                reader.Start();
            }
            catch
            {
                port.Dispose();
                throw;
            }
        }
        public bool RetryFailedWrites { get { return false; } }
        public bool IsOpen { get { return !closing && port.IsOpen; } }
        public string DisplayName { get { return "USB " + port.PortName; } }
        public string ProfileName { get { return "USB_SERIAL_NET48"; } }
        public bool CanReceiveLines { get { return !readFailed; } }
        public long NotificationByteCount { get { return Interlocked.Read(ref receivedBytes); } }
        /// <summary>
        /// CompareExchange with equal values acts as an atomic read of a counter written by the
        /// reader thread.
        /// </summary>
        public int NotificationFragmentCount { get { return Interlocked.CompareExchange(ref receivedFragments, 0, 0); } }
        public int NotificationLineCount { get { return Interlocked.CompareExchange(ref receivedLines, 0, 0); } }
        public int PendingReceiveCharacterCount { get { lock (receiveSync) return partial.Length; } }
        internal static bool AllowedAfterWriteFailure(string line)
        {
            return line == "@ESTOP" || line == "@PAUSE" || line == "@GET STATUS" || line == "@SESSION END" ||
                line == "@DIY PWM=0" || line == "A20000I1" || line == "@OUT AIR=0 VAC=0 OIL=0 VALVE=0 VALVE2=0 P_MIN_RAW=0" ||
                (line.StartsWith("@HEAT B_EN=0 ", StringComparison.Ordinal) && line.IndexOf(" T_EN=0 ", StringComparison.Ordinal) >= 0);
        }
        public void SendLine(string line)
        {
            // Trailing CR and LF are stripped so each line ends with exactly one \n; null is sent
            // as an empty line.
            line = (line ?? string.Empty).TrimEnd('\r', '\n');
            lock (writeSync)
            {
                if (!IsOpen) throw new IOException("USB connection is closed: " + port.PortName);
                // writeFailed is never cleared, so for the rest of the connection only
                // allow-listed lines are written.
                if (writeFailed && !AllowedAfterWriteFailure(line)) throw new IOException("USB previous write failed; ordinary output blocked: " + port.PortName);
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                Stopwatch stopwatch = Stopwatch.StartNew();
                try { port.Write(bytes, 0, bytes.Length); }
                catch (Exception ex)
                {
                    writeFailed = true;
                    // The error text carries at most the first 96 characters of the line, together
                    // with the byte count, elapsed time and total bytes received.
                    string preview = line.Length <= 96 ? line : line.Substring(0, 96);
                    throw new IOException("USB desktop write failed: " + port.PortName + " / " + preview +
                        " / requested=" + bytes.Length + " bytes / elapsed=" + stopwatch.ElapsedMilliseconds +
                        " ms / rx=" + NotificationByteCount + " bytes / " + ex.ToString(), ex);
                }
            }
        }
        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            // Sized for the worst-case character count of a full buffer, so GetChars cannot
            // overrun it.
            char[] decoded = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            // A single stateful decoder keeps incomplete UTF-8 sequences between reads, so a
            // character split across two reads is still decoded intact.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            while (!closing)
            {
                try
                {
                    int count;
                    try { count = port.Read(buffer, 0, buffer.Length); }
                    catch (TimeoutException) { continue; }
                    if (count <= 0) continue;
                    Interlocked.Add(ref receivedBytes, count);
                    Interlocked.Increment(ref receivedFragments);
                    int chars = decoder.GetChars(buffer, 0, count, decoded, 0);
                    List<string> lines = new List<string>();
                    lock (receiveSync)
                    {
                        for (int index = 0; index < chars; index++)
                        {
                            if (decoded[index] == '\n')
                            {
                                // A CR before LF is dropped and empty lines are skipped, so
                                // "ok\r\n\r\n" yields the single line "ok".
                                string line = partial.ToString().TrimEnd('\r');
                                partial.Length = 0;
                                if (line.Length > 0) lines.Add(line);
                            }
                            else
                            {
                                // Throwing here ends the reader through the outer catch, which
                                // marks receiving as failed.
                                if (partial.Length >= 32768) throw new IOException("USB receive line exceeds 32768 characters");
                                partial.Append(decoded[index]);
                            }
                        }
                    }
                    // Handlers run after the lock is released, so a slow handler does not block
                    // PendingReceiveCharacterCount; a handler exception falls to the outer catch
                    // and stops reading.
                    foreach (string line in lines)
                    {
                        Interlocked.Increment(ref receivedLines);
                        Action<string> lineHandler = LineReceived;
                        if (lineHandler != null && !closing) lineHandler(line);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions raised while Close is tearing down the port end the loop without
                    // reporting an error.
                    if (closing) break;
                    // From here CanReceiveLines is false even though IsOpen may still be true;
                    // handler exceptions are swallowed so the thread still exits.
                    readFailed = true;
                    Action<string> transport = TransportError;
                    try { if (transport != null) transport("USB receive failed: " + port.PortName + " / " + ex.Message); } catch { }
                    Action<bool> connection = ConnectionChanged;
                    try { if (connection != null) connection(false); } catch { }
                    break;
                }
            }
        }
        public void Close()
        {
            closing = true;
            // Taking the write lock makes Close wait for any write in progress before closing the
            // port.
            lock (writeSync) { try { port.Close(); } catch { } }
            // The join is skipped when Close runs on the reader thread itself, for example from a
            // handler, because a thread cannot wait for itself; otherwise Close waits up to 1200
            // ms.
            if (reader != null && Thread.CurrentThread != reader) reader.Join(1200);
        }
        public void Dispose()
        {
            Close();
            port.Dispose();
        }
    }
}
