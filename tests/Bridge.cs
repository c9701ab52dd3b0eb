/*
 * Launches the built bridge under mono and talks to it. Start picks a free loopback port and
 * passes it on the command line, along with the device file through the environment. It queues
 * each stdout line for WaitFor and returns once READY appears. Run is for invocations that exit on
 * their own. Client wraps one TCP connection to the bridge's port, and Dispose kills the process
 * and waits for it, so no test leaves a bridge running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace RALVOVAN.BleBridge.Tests
{
    /// <summary>
    /// The built RALVOVAN.BleBridge.exe under mono as a child process, on its own loopback port.
    /// </summary>
    internal sealed class Bridge : IDisposable
    {
        /// <summary>
        /// The nearest ancestor of the test output folder that contains a stubs folder; Start takes
        /// ptymodem.so from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();
        public Process Process { get; private set; }
        public int Port { get; private set; }
        /// <summary>
        /// The error reader thread appends to this under a lock on the builder itself, and WaitFor
        /// puts the text into its failure message.
        /// </summary>
        public StringBuilder Error = new StringBuilder();

        public static Bridge Start(string arguments = "", string devices = null, string workDir = null, bool preload = false)
        {
            var bridge = new Bridge { Port = FreePort() };
            var info = Info("--port " + bridge.Port + " " + arguments, workDir);
            // Info has already removed any inherited value, so a test that passes no devices
            // always gets a radio that is off.
            if (devices != null) info.EnvironmentVariables["BLE_STANDIN_DEVICES"] = devices;
            if (preload) info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "stubs", "ptymodem.so");
            bridge.Process = new Process { StartInfo = info };
            // A null Data marks the end of the stream and is not queued.
            bridge.Process.OutputDataReceived += (s, e) => { if (e.Data != null) bridge.output.Add(e.Data); };
            bridge.Process.ErrorDataReceived += (s, e) => { lock (bridge.Error) bridge.Error.AppendLine(e.Data); };
            bridge.Process.Start();
            bridge.Process.BeginOutputReadLine();
            bridge.Process.BeginErrorReadLine();
            // Blocks until a READY line appears, so callers can connect right away; it throws if
            // 10 s pass with no further output line.
            bridge.WaitFor("READY");
            return bridge;
        }

        /// <summary>
        /// Runs the bridge to its end and gives its exit code and both outputs.
        /// </summary>
        public static int Run(string arguments, out string stdout, out string stderr)
        {
            using (var process = Process.Start(Info(arguments, null)))
            {
                // stderr is drained on a task while stdout is read here, so neither full pipe can
                // block the child while the other is being read.
                var errorTask = process.StandardError.ReadToEndAsync();
                stdout = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(20000), "bridge did not exit");
                stderr = errorTask.Result;
                return process.ExitCode;
            }
        }

        public string WaitFor(string prefix)
        {
            string line;
            // Each wait for a line lasts up to 10 s. Lines without the prefix are taken off the
            // queue and lost, so a later WaitFor never sees them.
            while (output.TryTake(out line, 10000))
                if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
            throw new Xunit.Sdk.XunitException("no output line " + prefix + "; stderr: " + Error);
        }

        public Client Connect() { return new Client(Port); }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener releases it for the
            // bridge to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A device list for the Bluetooth stand-in: three UART peripherals and one with an unknown
        /// service, the strongest of all.
        /// </summary>
        public static string DeviceFile()
        {
            // Each call writes a new temporary file. The # line exercises comment skipping, the
            // first entry has an empty notify field, and the third has an empty name and one
            // shared characteristic.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                "# test peripherals",
                "A00000000002|-60|TCodeESP32|ff1b451d-3070-4276-9c81-5dc5ea1043bc|c5f1543e-338d-47a0-8525-01e3c621359d|",
                "A00000000001|-50|Nordic Test|6e400001-b5a3-f393-e0a9-e50e24dcca9e|6e400002-b5a3-f393-e0a9-e50e24dcca9e|6e400003-b5a3-f393-e0a9-e50e24dcca9e",
                "A00000000003|-70||0000ffe0-0000-1000-8000-00805f9b34fb|0000ffe1-0000-1000-8000-00805f9b34fb|0000ffe1-0000-1000-8000-00805f9b34fb",
                "A00000000004|-30|Thermometer|00001809-0000-1000-8000-00805f9b34fb|00002a1c-0000-1000-8000-00805f9b34fb|00002a1c-0000-1000-8000-00805f9b34fb"
            });
            return path;
        }

        public static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }
        public static string Text(string b64) { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }

        public void Dispose()
        {
            // Kill can meet a process that has already exited, and the InvalidOperationException
            // from that case is ignored.
            try { if (!Process.HasExited) Process.Kill(); } catch (InvalidOperationException) { }
            // Waits for the output readers to end, so none reads a closed descriptor that a later
            // pipe reuses.
            Process.WaitForExit();
            Process.Dispose();
        }

        private static ProcessStartInfo Info(string arguments, string workDir)
        {
            // The executable path is quoted so that spaces in the base directory survive.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RALVOVAN.BleBridge.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = workDir ?? Path.GetTempPath()
            };
            // Removing any inherited variable leaves Start's devices argument as the only source
            // of a device list.
            info.EnvironmentVariables.Remove("BLE_STANDIN_DEVICES");
            return info;
        }

        private static string FindRoot()
        {
            // The loop follows Parent upward until a folder containing stubs is found.
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent;
            return directory.FullName;
        }
    }

    /// <summary>
    /// A client app on the bridge's TCP port. Lines read past while waiting are kept in Seen. A
    /// request's reply is read fresh; Expect takes an event from Seen first, as events and replies
    /// may come in either order.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        public readonly List<string> Seen = new List<string>();

        public Client(int port)
        {
            client.Connect(IPAddress.Loopback, port);
            // A 10 s ReceiveTimeout makes ReadLine throw rather than wait forever for a reply.
            client.ReceiveTimeout = 10000;
            // UTF8Encoding(false) writes no byte order mark, so nothing precedes the first
            // command.
            reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            // The "\n" newline and AutoFlush send each request at once as a single LF-terminated
            // line.
            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        }

        public string Request(string line, string prefix)
        {
            writer.WriteLine(line);
            return Read(prefix);
        }

        public string Expect(string prefix)
        {
            // An event may already have been read past by an earlier Request, so Seen is searched
            // before the socket is read.
            string seen = Seen.Find(line => line.StartsWith(prefix, StringComparison.Ordinal));
            if (seen == null) return Read(prefix);
            Seen.Remove(seen);
            return seen;
        }

        private string Read(string prefix)
        {
            while (true)
            {
                string line = reader.ReadLine();
                // A null line means the bridge closed the connection.
                if (line == null) throw new Xunit.Sdk.XunitException("connection closed before " + prefix);
                if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
                // Every non-matching line is kept, including replies to other requests, so a later
                // Expect can find it.
                Seen.Add(line);
            }
        }

        public void Dispose() { client.Close(); }
    }
}
