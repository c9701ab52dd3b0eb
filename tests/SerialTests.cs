/*
 * Runs the bridge against a simulated USB serial device and checks the CONNECT_SERIAL and CONTROL
 * paths. xUnit builds a fresh instance for each test. Every test therefore starts with its own
 * temp directory, socat device, bridge process and a client already connected to COM4. Lines the
 * bridge writes to the port are read from socat's standard output, and lines written to socat's
 * standard input reach the client as LINE replies. Dispose tears everything down, client first and
 * directory last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using static RALVOVAN.BleBridge.Tests.Bridge;

namespace RALVOVAN.BleBridge.Tests
{
    /// <summary>
    /// The USB serial jobs: a socat pty linked as ./COM4 in the bridge's working directory is the
    /// port, socat's standard input and output are the device, and stubs/ptymodem.so is preloaded.
    /// </summary>
    public sealed class SerialTests : IDisposable
    {
        /// <summary>
        /// A unique directory per instance keeps each test's COM4 link apart from every other run.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "blebridge-usb-" + Guid.NewGuid().ToString("N"));
        private readonly Process device;
        private readonly Bridge bridge;
        private readonly Client client;

        public SerialTests()
        {
            Directory.CreateDirectory(directory);
            device = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM4 -")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = directory
            });
            // socat creates the COM4 link asynchronously; this polls up to 100 times at 50 ms,
            // about 5 seconds, and carries on even if the link never appears.
            for (int wait = 0; wait < 100 && !File.Exists(Path.Combine(directory, "COM4")); wait++) Thread.Sleep(50);
            // The device side writes LF-terminated lines whatever the host's default newline is.
            device.StandardInput.NewLine = "\n";
            bridge = Start(workDir: directory, preload: true);
            client = bridge.Connect();
            // Every test begins already connected, so a failure here fails the test before its
            // body runs.
            client.Request("CONNECT_SERIAL|COM4", "CONNECTED|");
        }

        [Fact]
        public void ConnectSerialOpensOnlyValidPresentPorts()
        {
            // The lowercase request reopens the already connected port and still succeeds,
            // reporting COM4 in upper case.
            Assert.StartsWith("CONNECTED|" + B64("USB COM4") + "|rx=1|profile=" + B64("USB_SERIAL_NET48") + "|notifyBytes=0",
                              client.Request("connect_serial|com4", "CONNECTED|"));
            // COM0 is outside COM1 to COM9999 and fails validation, while COM9 is valid but
            // absent, so only its failure prefix is fixed; Substring(12) drops the ERR|CONNECT|
            // prefix.
            Assert.Equal("USB connection failed: USB port must be COM1 through COM9999", Text(client.Request("CONNECT_SERIAL|COM0", "ERR|CONNECT|").Substring(12)));
            Assert.StartsWith("USB connection failed: ", Text(client.Request("CONNECT_SERIAL|COM9", "ERR|CONNECT|").Substring(12)));
            Assert.Equal("ERR|CONNECT|" + B64("Usage: CONNECT_SERIAL|COMn"), client.Request("CONNECT_SERIAL", "ERR|CONNECT|"));
        }

        [Fact]
        public void ControlLinesReachTheDeviceAndItsLinesComeBack()
        {
            Assert.Equal("ACK|c1", client.Request("CONTROL|c1|" + B64("@GET STATUS"), "ACK|c1"));
            // The device sees the control text exactly as sent, one line per request.
            Assert.Equal("@GET STATUS", device.StandardOutput.ReadLine());
            device.StandardInput.WriteLine("@SESSION active=1 epoch=7");
            client.Expect("LINE|" + B64("@SESSION active=1 epoch=7"));
        }

        [Fact]
        public void GuardedFramesGoOutOnlyInTheEpochTheDeviceReported()
        {
            string current = "@DO EPOCH=7 SEQ=1 CMD=@GET STATUS";
            // Before the device has reported any epoch, a frame carrying EPOCH=7 is refused and
            // never written.
            Assert.Equal("ERR|t0|" + B64("Cleared by device epoch change"), client.Request("CONTROL|t0|" + B64(current), "ERR|t0|"));
            device.StandardInput.WriteLine("@SESSION active=1 epoch=7");
            // Waiting for the relayed line ensures the bridge has taken in epoch 7 before the next
            // request.
            client.Expect("LINE|");
            Assert.Equal("ACK|t1", client.Request("CONTROL|t1|" + B64(current), "ACK|t1"));
            // Once epoch 7 is known, only EPOCH=7 frames go out: t1 is accepted, while t2 with
            // EPOCH=6 is refused.
            Assert.Equal("ERR|t2|" + B64("Cleared by device epoch change"), client.Request("CONTROL|t2|" + B64("@DO EPOCH=6 SEQ=2 CMD=@GET STATUS"), "ERR|t2|"));
            // An older epoch reported late moves nothing back.
            device.StandardInput.WriteLine("@STATUS epoch=6");
            client.Expect("LINE|");
            Assert.Equal("ACK|t3", client.Request("CONTROL|t3|" + B64("@DO EPOCH=7 SEQ=3 CMD=@GET STATUS"), "ACK|t3"));
            // The device receives exactly t1 then t3; the refused t0 and t2 never reach it.
            Assert.Equal(current, device.StandardOutput.ReadLine());
            Assert.Equal("@DO EPOCH=7 SEQ=3 CMD=@GET STATUS", device.StandardOutput.ReadLine());
        }

        [Fact]
        public void UnpluggedDeviceIsReportedAsLinkLoss()
        {
            // Killing socat closes the pty under the open port, which the bridge must surface as a
            // receive error and then a DISCONNECTED state with rx=0.
            device.Kill();
            device.WaitForExit();
            // Substring(6) drops the ERROR| prefix.
            Assert.Contains("USB receive failed: COM4", Text(client.Expect("ERROR|").Substring(6)));
            client.Expect("STATE|DISCONNECTED|" + B64("USB COM4") + "|rx=0");
        }

        public void Dispose()
        {
            client.Dispose();
            bridge.Dispose();
            // The device may already be gone, as after the unplug test; an
            // InvalidOperationException from that is ignored so the directory is still removed.
            try { if (!device.HasExited) device.Kill(); } catch (InvalidOperationException) { }
            Directory.Delete(directory, true);
        }
    }
}
