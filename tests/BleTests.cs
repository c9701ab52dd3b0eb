using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static RALVOVAN.BleBridge.Tests.Bridge;

namespace RALVOVAN.BleBridge.Tests
{
    /// <summary>
    /// The BLE jobs over the Bluetooth stand-in's simulated radio.
    /// </summary>
    public class BleTests
    {
        [Fact]
        public void ScanListsUartPeripheralsStrongestFirst()
        {
            using (var bridge = Start(devices: DeviceFile()))
            using (var client = bridge.Connect())
            {
                // The file lists four peripherals, but the count is 3: the one with the unknown
                // service is left out even though it is the strongest at -30. The rest come
                // strongest first, in the order -50, -60, -70, which differs from their order in
                // the file (2, 1, 3).
                Assert.Equal("SCAN_DONE|3", client.Request("SCAN|1200", "SCAN_DONE"));
                var devices = client.Seen.Where(line => line.StartsWith("DEVICE|")).Select(line => line.Split('|')).ToList();
                Assert.Equal(new[] { "A00000000001", "A00000000002", "A00000000003" }, devices.Select(fields => fields[1]));
                Assert.Equal(new[] { "-50", "-60", "-70" }, devices.Select(fields => fields[2]));
                // The third entry has an empty name field in the device file, yet its DEVICE line
                // still carries a name.
                Assert.Equal(new[] { "Nordic Test", "TCodeESP32", "BLE UART" }, devices.Select(fields => Text(fields[3])));
            }
        }

        [Fact]
        public void ScanWithTheRadioOffGivesTheDiagnostic()
        {
            // With no devices argument, BLE_STANDIN_DEVICES stays unset, so the watcher aborts
            // with RadioNotAvailable. Substring(9) drops the "ERR|SCAN|" prefix before the message
            // is decoded.
            using (var bridge = Start())
            using (var client = bridge.Connect())
                Assert.Equal("蓝牙扫描已中止：蓝牙开关处于关闭状态，或电脑没有可用的 BLE 适配器。", Text(client.Request("SCAN|1200", "ERR|SCAN|").Substring(9)));
        }

        [Fact]
        public void ConnectChoosesProfilesByReceivePreference()
        {
            using (var bridge = Start(devices: DeviceFile()))
            using (var client = bridge.Connect())
            {
                // Peripheral 1 has separate write and notify characteristics, so the default
                // preference connects with a receive path (rx=1). The next request shows that a
                // lowercase, colon-separated address is accepted as well.
                Assert.Contains("|rx=1|profile=" + B64("Nordic UART") + "|", client.Request("CONNECT|A00000000001", "CONNECTED|"));
                // REQUIRE proves the receive path with the @PING/@PONG probe.
                Assert.Contains("|rx=1|", client.Request("CONNECT|a0:00:00:00:00:01|RX=REQUIRE", "CONNECTED|"));
                // Peripheral 2 has no notify characteristic, so REQUIRE fails. Only ALLOW or the
                // default PREFER connect it, and both report rx=0.
                Assert.Contains("未找到可双向通信的 UART Profile", Text(client.Request("CONNECT|A00000000002|RX=REQUIRE", "ERR|CONNECT|").Substring(12)));
                Assert.Contains("|rx=0|profile=" + B64("TCodeESP32") + "|", client.Request("CONNECT|A00000000002|RX=ALLOW", "CONNECTED|"));
                // PREFER, the default, falls back to the write-only profile after trying them all.
                Assert.Contains("|rx=0|profile=" + B64("TCodeESP32") + "|", client.Request("CONNECT|A00000000002", "CONNECTED|"));
                // Peripheral 3 has a single characteristic that both writes and notifies, and that
                // counts as a receive path.
                Assert.Contains("|rx=1|profile=" + B64("FFE0 / FFE1") + "|", client.Request("CONNECT|A00000000003|RX=PREFER", "CONNECTED|"));
                // Eleven hex digits are rejected. Substring(12) strips "ERR|CONNECT|".
                Assert.Equal("BLE address must contain 12 hexadecimal digits", Text(client.Request("CONNECT|A0000000000", "ERR|CONNECT|").Substring(12)));
                Assert.Equal("Receive preference must be RX=PREFER, RX=REQUIRE, or RX=ALLOW", Text(client.Request("CONNECT|A00000000001|RX=MAYBE", "ERR|CONNECT|").Substring(12)));
                // A9 is not in the device file, so FromBluetoothAddressAsync yields no device.
                Assert.Equal("Windows did not open the selected BLE device", Text(client.Request("CONNECT|A00000000009", "ERR|CONNECT|").Substring(12)));
            }
        }

        [Fact]
        public void DeviceLinesGoOutAndComeBackPerSession()
        {
            using (var bridge = Start(devices: DeviceFile()))
            using (var client = bridge.Connect())
            using (var other = bridge.Connect())
            {
                client.Request("CONNECT|A00000000001", "CONNECTED|");
                // SEND answers QUEUED at once. The echoed line arrives later as a LINE event,
                // which Expect may find already read past in Seen.
                Assert.Equal("QUEUED", client.Request("SEND|" + B64("L09999"), "QUEUED"));
                client.Expect("LINE|" + B64("L09999"));
                Assert.Equal("ACK|c1", client.Request("CONTROL|c1|" + B64("@GET STATUS"), "ACK|c1"));
                client.Expect("LINE|" + B64("@GET STATUS"));
                Assert.Equal("ACK|s1", client.Request("STOP|s1|" + B64("@ESTOP"), "ACK|s1"));
                client.Expect("LINE|" + B64("@ESTOP"));
                // "*" is not Base64, so the error reply carries the request id c2 rather than a
                // fixed job name.
                Assert.Equal("ERR|c2|" + B64("Invalid Base64 device line"), client.Request("CONTROL|c2|*", "ERR|c2|"));
                // One SEND gives motionQueued=1 and motionSent=1. CONTROL c1 and STOP s1 give
                // controlSent=2, and the failed c2 is not counted.
                Assert.EndsWith("|motionDepth=0|controlDepth=0|motionQueued=1|motionReplaced=0|motionSent=1|controlSent=2", client.Request("STATUS", "STATE|CONNECTED|"));
                // Each TCP connection has its own engine and device link.
                other.Request("STATUS", "STATE|DISCONNECTED|");
                Assert.Equal("DISCONNECTED", client.Request("DISCONNECT", "DISCONNECTED"));
                // Substring(9) strips "ERR|SEND|". After DISCONNECT, the same session can no
                // longer write.
                Assert.Equal("BLE device is not connected", Text(client.Request("SEND|" + B64("L09999"), "ERR|SEND|").Substring(9)));
            }
        }

        [Fact]
        public void LegacyUdpSharesOneEngineAndAnswersRepeatsFromTheCache()
        {
            using (var bridge = Start("--with-udp", DeviceFile()))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Receive gives up after 10 s with a SocketException, so a missing reply fails the
                // test instead of hanging it.
                udp.Client.ReceiveTimeout = 10000;
                var target = new IPEndPoint(IPAddress.Loopback, bridge.Port);
                Func<string, string> receive = prefix =>
                {
                    while (true)
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        string line = Encoding.UTF8.GetString(udp.Receive(ref remote)).TrimEnd('\n');
                        if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
                        // A LINE other than the awaited one means a device write happened that the
                        // test did not expect.
                        if (line.StartsWith("LINE|")) throw new Xunit.Sdk.XunitException("unexpected " + line);
                    }
                };
                Action<string> send = line => { byte[] data = Encoding.UTF8.GetBytes(line); udp.Send(data, data.Length, target); };
                send("PING");
                Assert.StartsWith("PONG|4|35|", receive("PONG"));
                send("CONNECT|A00000000001");
                receive("CONNECTED|");
                send("CONTROL|u1|" + B64("@GET STATUS"));
                receive("LINE|" + B64("@GET STATUS"));
                receive("ACK|u1");
                send("CONTROL|u1|" + B64("@GET STATUS"));
                receive("ACK|u1");
                // A second write would bring a second LINE event before this STATUS answer.
                send("STATUS");
                // controlSent=1 after two CONTROL u1 requests shows that the repeat was answered
                // without reaching the device.
                Assert.EndsWith("|controlSent=1", receive("STATE|CONNECTED|"));
            }
            // With --tcp-only added to --with-udp, no UDP reply comes within 1.5 s, so Receive
            // throws.
            using (var bridge = Start("--with-udp --tcp-only"))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 1500;
                udp.Send(Encoding.UTF8.GetBytes("PING"), 4, new IPEndPoint(IPAddress.Loopback, bridge.Port));
                var remote = new IPEndPoint(IPAddress.Any, 0);
                Assert.Throws<SocketException>(() => udp.Receive(ref remote));
            }
        }
    }
}
