/*
 * Exercises the bridge executable end to end through the Bridge helpers. Run launches it with a
 * command line and yields its exit code and captured output. Start launches a long-lived instance
 * whose Connect gives a client for request and reply lines. The tests pin the command-line
 * contract: exit 0 for self-test, version and help, 2 for bad arguments, and 3 when the port
 * cannot be bound. They also pin the session protocol from READY through QUIT.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;
using static RALVOVAN.BleBridge.Tests.Bridge;

namespace RALVOVAN.BleBridge.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesEveryTest()
        {
            string stdout, stderr;
            Assert.Equal(0, Run("--self-test", out stdout, out stderr));
            Assert.Contains("SELFTEST PASS 16/16", stdout);
        }

        [Fact]
        public void VersionAndHelpPrintAndExitZero()
        {
            string stdout, stderr;
            Assert.Equal(0, Run("--version", out stdout, out stderr));
            // The version line carries v35 and IPC 4 plus the feature list; the READY and PONG
            // replies below repeat the same numbers and flags.
            Assert.Contains("v35 · IPC 4 · ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE", stdout);
            Assert.Equal(0, Run("-h", out stdout, out stderr));
            Assert.StartsWith("RALVOVAN.BleBridge.exe [--port N] [--with-udp] [--tcp-only]", stdout);
        }

        [Fact]
        public void StartServesItsPortAndRefusesBadOrTakenPorts()
        {
            using (var bridge = Start())
            using (var client = bridge.Connect())
                Assert.StartsWith("READY|4|35|", client.Expect("READY"));

            string stdout, stderr;
            // Port 80 is below the allowed 1024 to 65535 range, and a bare --port lacks its value;
            // both are argument errors with exit code 2.
            Assert.Equal(2, Run("--port 80", out stdout, out stderr));
            Assert.Contains("--port must be between 1024 and 65535", stderr);
            Assert.Equal(2, Run("--port", out stdout, out stderr));
            Assert.Contains("--port requires a number", stderr);
            // Binding port 0 lets the OS pick a free port; holding it open makes the bridge's own
            // bind fail, which must give exit 3 and no READY.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                Assert.Equal(3, Run("--port " + ((IPEndPoint)taken.LocalEndpoint).Port, out stdout, out stderr));
                Assert.Contains("STARTUP ERROR: ", stderr);
                Assert.DoesNotContain("READY", stdout);
            }
            finally { taken.Stop(); }
        }

        [Fact]
        public void TcpSessionAnswersRequestsAndQuitEndsTheProcess()
        {
            using (var bridge = Start())
            using (var client = bridge.Connect())
            {
                client.Expect("READY|4|35|ESTOP_PURGE");
                Assert.Equal("PONG|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE", client.Request("PING", "PONG"));
                Assert.Equal("ACK|SUBSCRIBE", client.Request("subscribe", "ACK"));
                // Substring(12) skips the 12-character ERR|REQUEST| prefix; the |1 argument does
                // not stop FOO being reported as unknown.
                Assert.Equal("Unknown request: FOO", Text(client.Request("FOO|1", "ERR|REQUEST|").Substring(12)));
                // With no device connected, STATUS reports DISCONNECTED and both sent counters at
                // zero.
                Assert.Contains("|motionSent=0|controlSent=0", client.Request("STATUS", "STATE|DISCONNECTED|"));
                client.Request("QUIT", "BYE");
                // QUIT must end the whole process, not just the session, within 10 seconds and
                // with exit code 0.
                Assert.True(bridge.Process.WaitForExit(10000));
                Assert.Equal(0, bridge.Process.ExitCode);
            }
        }
    }
}
