/*
 * Runs the bridge's self-test suite inside the process and reports one pass or fail result with an
 * exit code. Run calls each test in a fixed order through RunTest. Any failed Require or WaitUntil
 * throws InvalidOperationException, which ends the run at that test. Most tests build a
 * BridgeEngine over a FakeBleAdapter and hold one write in flight by resetting the connection's
 * WriteGate and waiting on WriteStarted. They then queue more work, set the gate and inspect
 * SentLines and the SendTicket results. The IPC tests start an IpcHost on a free loopback port and
 * exchange newline-terminated text with it over TCP and UDP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace RALVOVAN.BleBridge
{
    /// <summary>
    /// Holds no fields; every test that needs an adapter, engine, host or socket creates its own
    /// locally and disposes it through using blocks.
    /// </summary>
    internal static class SelfTests
    {
        /// <summary>
        /// Returns 0 when every test returns normally and 1 at the first exception. Because a
        /// failing test throws before RunTest records its name, the summary line is only reached
        /// when all sixteen names are in passed, so both numbers it prints are the same count.
        /// </summary>
        public static int Run()
        {
            var passed = new List<string>();
            try
            {
                // Tests run in this listed order, and the first one that throws skips every test
                // after it; the PASS lines already printed show how far the run got.
                RunTest("USB 串口桥接与禁止重发", TestUsbBridge, passed);
                RunTest("R36 代次隔离与禁止重发", TestEpochFence, passed);
                RunTest("GATT 有界重试及原始错误", TestGattRetryDiagnostics, passed);
                RunTest("GATT 原始异常与超时取消", TestGattAsyncWait, passed);
                RunTest("GATT 访问检查与共享打开", TestGattServiceAccess, passed);
                RunTest("BLE 分帧", TestFraming, passed);
                RunTest("地址与 UUID", TestAddressAndProfiles, passed);
                RunTest("扫描错误中文诊断", TestScanDiagnostics, passed);
                RunTest("优先双向 GATT Profile", TestReceiveProfilePreference, passed);
                RunTest("最新运动帧邮箱", TestLatestMotionWins, passed);
                RunTest("停机优先级与 ACK", TestStopPriorityAndRetry, passed);
                RunTest("紧急停机清空旧控制队列", TestEmergencyStopPurgesQueuedControls, passed);
                RunTest("暂停清空旧队列并保留紧急停止", TestPausePriorityPurgesQueuedControls, passed);
                RunTest("通知转发", TestNotificationForwarding, passed);
                RunTest("TCP/UDP IPC", TestIpcRoundTrip, passed);
                RunTest("双 TCP 会话隔离", TestTcpSessionIsolation, passed);
                Console.WriteLine("SELFTEST PASS " + passed.Count + "/" + passed.Count);
                return 0;
            }
            catch (Exception error)
            {
                // Printing the whole exception gives the Require message and the stack trace,
                // which together identify the check that failed.
                Console.Error.WriteLine("SELFTEST FAIL " + error);
                return 1;
            }
        }

        /// <summary>
        /// Calls the test first and records its name only after it returns normally, so a throwing
        /// test reaches Run's catch without a PASS line.
        /// </summary>
        private static void RunTest(string name, Action test, IList<string> passed)
        {
            test();
            passed.Add(name);
            Console.WriteLine("PASS " + name);
        }

        private static void TestEpochFence()
        {
            var adapter = new FakeBleAdapter();
            using (var engine = new BridgeEngine(adapter))
            {
                // Connects with BleReceivePreference.Require; the device's @SESSION line then
                // makes epoch 73 active, and the first @DO frame carrying EPOCH=73 must be
                // accepted and succeed.
                engine.Connect(0xAABBCCDDEEFFUL, BleReceivePreference.Require);
                var connection = adapter.LastConnection;
                connection.EmitLine("@SESSION active=1 guard_rev=2 epoch=73");
                string failure;
                SendTicket current = engine.QueueReliable(
                    "r1", "@DO EPOCH=73 SEQ=1 CMD=@CONFIG AIR_MAX=1",
                    false, out failure);
                Require(current.Wait(1500) && current.Success,
                        "current epoch rejected");
                // Resetting the gate keeps the @PING write in flight, so the EPOCH=73 frame queued
                // next is still waiting in the queue when the epoch changes.
                connection.WriteGate.Reset();
                SendTicket block = engine.QueueReliable(
                    "block", "@PING", false, out failure);
                Require(connection.WriteStarted.WaitOne(1500), "write worker not ready");
                // Short pause after the @PING write has started and before the old-epoch frame is
                // queued behind it.
                Thread.Sleep(20);
                SendTicket queuedOld = engine.QueueReliable(
                    "r2", "@DO EPOCH=73 SEQ=2 CMD=L09999",
                    false, out failure);
                // The @FAST line moves the epoch from 73 to 74 while r2 is still queued. Once the
                // gate opens, r2 must finish as cancelled rather than as a failed send, and its
                // text must never appear in SentLines.
                connection.EmitLine("@FAST guard_rev=2 epoch=74");
                connection.WriteGate.Set();
                Require(block.Wait(1500) && queuedOld.Wait(1500)
                        && !queuedOld.Success && queuedOld.Cancelled,
                        "old epoch survived queue fence");
                Require(!connection.SentLines.Contains("@DO EPOCH=73 SEQ=2 CMD=L09999"),
                        "stale frame reached transport");

                // Each pass raises the epoch by one before its receipt is emitted, so the five
                // receipts carry epochs 75, 76, 77, 78 and 79 in turn.
                ulong activeEpoch = 74;
                foreach (string receipt in new[] {
                    "@READY", "@STARTED", "@SWITCHED", "@TUNED",
                    "@TX_FAILED" })
                {
                    activeEpoch++;
                    SendTicket receiptTicket;
                    SendTicket freshTicket;
                    // A receipt line with rid, cv and epoch fields must make its epoch the active
                    // one, shown by the following SEQ=1 frame at that epoch succeeding.
                    connection.EmitLine(receipt
                        + " rid=1 cv=1 epoch=" + activeEpoch);
                    receiptTicket = engine.QueueReliable(
                        "txn" + activeEpoch,
                        "@DO EPOCH=" + activeEpoch + " SEQ=1 CMD=@GET STATUS",
                        false, out failure);
                    Require(receiptTicket.Wait(1500) && receiptTicket.Success,
                            "dedicated transaction epoch not adopted: " + receipt);
                    // A late @STARTED receipt still naming epoch 73 arrives after a newer epoch
                    // was adopted. The SEQ=2 frame at the current epoch must still succeed, so an
                    // older receipt must not lower the active epoch.
                    connection.EmitLine("@STARTED rid=1 cv=1 epoch=73");
                    freshTicket = engine.QueueReliable(
                        "fresh" + activeEpoch,
                        "@DO EPOCH=" + activeEpoch + " SEQ=2 CMD=@GET STATUS",
                        false, out failure);
                    Require(freshTicket.Wait(1500) && freshTicket.Success,
                            "late transaction receipt regressed epoch");
                }
                // A sequenced BLE frame is never resent after a failed write.
                connection.FailuresRemaining = 3;
                // Three write failures are armed, enough for several retries, yet the ticket must
                // fail after exactly one attempt. The frame uses epoch 79, the value left by the
                // final pass of the loop.
                SendTicket retry = engine.QueueReliable(
                    "r3", "@DO EPOCH=" + activeEpoch
                          + " SEQ=3 CMD=@CONFIG AIR_MAX=1",
                    false, out failure);
                Require(retry.Wait(1500) && !retry.Success && retry.Attempts == 1,
                        "sequenced BLE frame retried");
            }
        }

        private static void TestUsbBridge()
        {
            // NormalizePort upper-cases the name and strips the device-path prefix: "com4" becomes
            // "COM4", and the C# literal for \\.\COM14 becomes "COM14".
            Require(SerialConnection.NormalizePort("com4") == "COM4",
                    "COM normalization");
            Require(SerialConnection.NormalizePort("\\\\.\\COM14") == "COM14",
                    "extended COM path");
            // Each entry must throw ArgumentException: port number zero, a leading zero, a minus
            // sign, and names carrying a pipe, a newline followed by a second command, or a file
            // path. The pipe and the newline are the field and line separators of the IPC text
            // protocol used later in this test.
            string[] invalidPorts =
            {
                "COM0", "COM01", "COM-1",
                "COM4|QUIT", "COM4\n@RESUME", "C:\\file"
            };
            foreach (string port in invalidPorts)
            {
                bool rejected = false;
                try
                {
                    SerialConnection.NormalizePort(port);
                }
                catch (ArgumentException)
                {
                    rejected = true;
                }
                Require(rejected, "invalid USB port accepted: " + port);
            }
            // After a failed USB write only some lines may still be sent: @RESUME, @STOP and a
            // motion line are refused, while @PAUSE, @ESTOP and @GET STATUS stay allowed. The
            // later steps rely on this, since @ESTOP and @GET STATUS are sent after a write has
            // failed.
            Require(!SerialConnection.AllowedAfterWriteFailure("@RESUME")
                    && !SerialConnection.AllowedAfterWriteFailure("@STOP")
                    && !SerialConnection.AllowedAfterWriteFailure("A29999I1"),
                    "failed USB allowed renewed output");
            Require(SerialConnection.AllowedAfterWriteFailure("@PAUSE")
                    && SerialConnection.AllowedAfterWriteFailure("@ESTOP")
                    && SerialConnection.AllowedAfterWriteFailure("@GET STATUS"),
                    "failed USB lost stop/status lane");

            FakeBleConnection latest = null;
            var events = new List<string>();
            var firstAdapter = new FakeBleAdapter();
            // The factory runs on every serial connect and replaces latest. After
            // ConnectSerial("COM5") below, latest therefore points at the COM5 connection while
            // oldConnection keeps the COM4 one. The Require inside the factory asserts that the
            // port was normalized before the factory was called.
            using (var engine = new BridgeEngine(firstAdapter, port =>
            {
                Require(port.StartsWith("COM"), "factory received unvalidated port");
                latest = new FakeBleConnection(new BleDeviceInfo
                {
                    Name = "USB " + port
                })
                {
                    RetryFailedWrites = false,
                    UsbProfile = true
                };
                return latest;
            }))
            {
                var protocol = new BridgeProtocol(engine);
                // CONNECT_SERIAL|COM4 goes through BridgeProtocol, the same text command path the
                // IPC host uses, and every event it raises is collected. One event must contain
                // the Base64 form of the USB profile marker.
                protocol.Execute("CONNECT_SERIAL|COM4", events.Add);
                Require(events.Any(x => x.StartsWith("CONNECTED|")) && engine.IsConnected
                        && engine.CanReceiveLines,
                        "USB IPC connect failed");
                Require(events.Any(x => x.Contains(
                            WireText.ToBase64("USB_SERIAL_NET48"))),
                        "USB profile evidence missing");
                // With three failures armed, the multi-field @CONFIG write fails on its first
                // attempt and must not be written again. Both the ticket's Attempts and the
                // connection's SendAttempts must be exactly 1.
                latest.FailuresRemaining = 3;
                string failure;
                SendTicket partial = engine.QueueReliable(
                    "usb1", "@CONFIG AIR_MAX=255 VAC_MAX=255 OIL_MAX=89",
                    false, out failure);
                Require(partial != null && partial.Wait(1500)
                        && !partial.Success && partial.Attempts == 1
                        && latest.SendAttempts == 1,
                        "USB partial write was retried");
                // Failures are disarmed, so @ESTOP, which is still allowed after the failed write,
                // succeeds on a single attempt.
                latest.FailuresRemaining = 0;
                SendTicket stop = engine.QueueReliable(
                    "usb2", "@ESTOP", true, out failure);
                Require(stop != null && stop.Wait(1500) && stop.Success
                        && stop.Attempts == 1,
                        "USB stop lane unavailable");
                // Holds @GET STATUS in flight, then queues @RESUME behind it, followed by @ESTOP
                // and @PAUSE with the priority flag set.
                latest.WriteGate.Reset();
                SendTicket active = engine.QueueReliable(
                    "block", "@GET STATUS", false, out failure);
                Require(latest.WriteStarted.WaitOne(1000),
                        "USB worker did not start");
                Thread.Sleep(30);
                SendTicket staleControl = engine.QueueReliable(
                    "old", "@RESUME", false, out failure);
                SendTicket estop = engine.QueueReliable(
                    "estop", "@ESTOP", true, out failure);
                SendTicket pause = engine.QueueReliable(
                    "pause", "@PAUSE", true, out failure);
                // staleControl is checked before the gate is set. The priority stops must
                // therefore finish its ticket as failed while the in-flight write is still
                // blocked, rather than when the worker would later reach it.
                Require(staleControl.Wait(1000) && !staleControl.Success,
                        "USB PAUSE left old control queued");
                latest.WriteGate.Set();
                Require(active.Wait(1500) && estop.Wait(1500)
                        && pause.Wait(1500) && estop.Success && pause.Success,
                        "USB stop purge lost emergency");
                // Checked after all tickets have finished: the purged @RESUME must never have been
                // written to this connection.
                Require(!latest.SentLines.Contains("@RESUME"),
                        "old USB RESUME reached device");

                var oldConnection = latest;
                // Loops until WaitOne(0) finds no pending signal, so a signal left by an earlier
                // write cannot satisfy the WaitOne below; only the oldPort write can.
                while (oldConnection.WriteStarted.WaitOne(0))
                {
                }
                oldConnection.WriteGate.Reset();
                SendTicket oldPort = engine.QueueReliable(
                    "oldPort", "@GET STATUS", false, out failure);
                Require(oldConnection.WriteStarted.WaitOne(1000),
                        "old connection write did not start");
                // The engine switches to COM5 while the COM4 write is still blocked. After
                // release, that request must fail and nothing may be replayed on the COM5
                // connection, whose SentLines must stay empty.
                engine.ConnectSerial("COM5");
                oldConnection.WriteGate.Set();
                Require(oldPort.Wait(1500) && !oldPort.Success
                        && latest.SentLines.Count == 0,
                        "old connection request replayed on replacement port");
                var receiveEvents = new List<string>();
                // The handler is attached after the switch, so only later events are recorded. A
                // line and an error from the COM4 connection must add nothing, and the COM5 line
                // must produce exactly one LINE event with Base64 text.
                engine.ProtocolEvent += line => receiveEvents.Add(line);
                oldConnection.EmitLine("OLD_PORT_STATUS");
                oldConnection.EmitError("OLD_PORT_ERROR");
                Require(receiveEvents.Count == 0,
                        "old USB receive/error leaked into replacement connection");
                latest.EmitLine("NEW_PORT_STATUS");
                Require(receiveEvents.Count == 1
                        && receiveEvents[0] == "LINE|"
                            + WireText.ToBase64("NEW_PORT_STATUS"),
                        "replacement USB receive event missing");
            }
        }

        private static void TestGattRetryDiagnostics()
        {
            // Unreachable is retried at attempt 0 but refused at attempt 2, which bounds the
            // number of retries. AccessDenied and ProtocolError are refused even at attempt 0.
            Require(GattOpenRetryPolicy.ShouldRetry(
                        GattCommunicationStatus.Unreachable, false, 0),
                    "transient GATT not retried");
            Require(!GattOpenRetryPolicy.ShouldRetry(
                        GattCommunicationStatus.Unreachable, false, 2),
                    "GATT retry unbounded");
            Require(!GattOpenRetryPolicy.ShouldRetry(
                        GattCommunicationStatus.AccessDenied, false, 0),
                    "access-denied must not be retried");
            Require(!GattOpenRetryPolicy.ShouldRetry(
                        GattCommunicationStatus.ProtocolError, false, 0),
                    "protocol fault must not be retried");
            // With Success the answer is false whether the second argument is true or false.
            Require(!GattOpenRetryPolicy.ShouldRetry(GattCommunicationStatus.Success, true, 0),
                    "absent profile repeatedly queried");
            Require(!GattOpenRetryPolicy.ShouldRetry(GattCommunicationStatus.Success, false, 0),
                    "successful discovery retried");
            // Diagnostic must keep the raw inputs. For stage "service", ProtocolError, byte 0x05
            // and count 0 the text must contain "ProtocolError", "0x05" and "count=0".
            string diagnostic = GattOpenRetryPolicy.Diagnostic(
                "service", GattCommunicationStatus.ProtocolError,
                (byte)0x05, 0);
            Require(diagnostic.Contains("ProtocolError")
                    && diagnostic.Contains("0x05") && diagnostic.Contains("count=0"),
                    "raw GATT diagnostics lost");
            // RemainingBudget(budget, elapsed): 24000 minus 23000 leaves 1000. An elapsed time of
            // 25000 gives 0 rather than a negative or wrapped value, and long.MaxValue also gives
            // 0, so a very large elapsed time cannot overflow into a large remaining budget.
            Require(GattOpenRetryPolicy.RemainingBudget(
                        24000, 23000L) == 1000,
                    "opening deadline extended");
            Require(GattOpenRetryPolicy.RemainingBudget(
                        24000, 25000L) == 0,
                    "expired opening deadline wrapped");
            Require(GattOpenRetryPolicy.RemainingBudget(
                        24000, long.MaxValue) == 0,
                    "large elapsed time wrapped");
        }

        private static void TestGattAsyncWait()
        {
            // The literal 0x80070005 is a uint above int.MaxValue, so the cast to the int HRESULT
            // parameter needs unchecked in this constant context.
            var access = new System.Runtime.InteropServices.COMException(
                "test access denied", unchecked((int)0x80070005));
            var faulted = new TaskCompletionSource<int>();
            faulted.SetException(access);
            Exception rethrown = null;
            try
            {
                // The faulted task's exception must come back as the same object, not wrapped in
                // an AggregateException, so a caller can still read its HRESULT.
                GattAsyncWait.Complete(faulted.Task, 50);
            }
            catch (Exception error)
            {
                rethrown = error;
            }
            Require(ReferenceEquals(rethrown, access),
                    "original HRESULT hidden by aggregate exception");
            // The GattStageException message must name the stage, the inner exception type and the
            // HRESULT in hex, even when the COMException sits two AggregateException layers deep.
            string staged = new GattStageException(
                    "characteristics=FFE0",
                    new AggregateException(new AggregateException(access)))
                .Message;
            Require(staged.Contains("characteristics=FFE0")
                    && staged.Contains("COMException")
                    && staged.Contains("0x80070005"),
                    "stage/HRESULT not retained");

            bool cancelled = false;
            var pending = new TaskCompletionSource<int>();
            rethrown = null;
            try
            {
                // The pending task never completes. With a 10 ms timeout, Complete must invoke the
                // cancel callback and throw TimeoutException.
                GattAsyncWait.Complete(pending.Task, 10, () => cancelled = true);
            }
            catch (Exception error)
            {
                rethrown = error;
            }
            Require(cancelled && rethrown is TimeoutException,
                    "timeout does not cancel pending operation");

            var completed = new TaskCompletionSource<int>();
            completed.SetResult(7);
            // A task that has already completed returns its result, 7, even with a zero timeout,
            // so completion wins over an expired deadline.
            Require(GattAsyncWait.Complete(completed.Task, 0, null) == 7,
                    "completed operation lost at deadline");
            var canceled = new TaskCompletionSource<int>();
            canceled.SetCanceled();
            rethrown = null;
            try
            {
                // A cancelled task must surface as OperationCanceledException itself, not inside
                // an AggregateException.
                GattAsyncWait.Complete(canceled.Task, 10, null);
            }
            catch (Exception error)
            {
                rethrown = error;
            }
            Require(rethrown is OperationCanceledException
                    && !(rethrown is AggregateException),
                    "cancelled operation hidden");
        }

        private static void TestGattServiceAccess()
        {
            var calls = new List<string>();
            string detail;
            // The access delegate must run before the shared-open delegate, recorded as
            // "access,shared", and detail must name both results, Allowed and Success.
            Require(GattServicePreparation.Prepare(
                        () =>
                        {
                            calls.Add("access");
                            return DeviceAccessStatus.Allowed;
                        },
                        () =>
                        {
                            calls.Add("shared");
                            return GattOpenStatus.Success;
                        },
                        out detail),
                    "allowed shared service not prepared");
            Require(string.Join(",", calls.ToArray()) == "access,shared",
                    "GATT access/open order changed");
            Require(detail.Contains("Allowed") && detail.Contains("Success"),
                    "successful access evidence lost");

            // For each denied status Prepare returns false without calling the open delegate, so
            // opened stays false, and detail names the status that blocked it.
            foreach (var denied in new[] {
                DeviceAccessStatus.DeniedByUser,
                DeviceAccessStatus.DeniedBySystem,
                DeviceAccessStatus.Unspecified })
            {
                bool opened = false;
                Require(!GattServicePreparation.Prepare(
                            () => denied,
                            () =>
                            {
                                opened = true;
                                return GattOpenStatus.Success;
                            },
                            out detail),
                        "denied access treated as success");
                Require(!opened && detail.Contains(denied.ToString()),
                        "permission denial proceeded to service open");
            }

            // AlreadyOpened is accepted as a usable shared open, while SharingViolation fails and
            // is named in detail.
            Require(GattServicePreparation.Prepare(
                        () => DeviceAccessStatus.Allowed,
                        () => GattOpenStatus.AlreadyOpened,
                        out detail),
                    "shared already-open service rejected");
            Require(!GattServicePreparation.Prepare(
                        () => DeviceAccessStatus.Allowed,
                        () => GattOpenStatus.SharingViolation,
                        out detail)
                    && detail.Contains("SharingViolation"),
                    "sharing violation hidden");
        }

        private static void TestFraming()
        {
            // In UTF-8 this line is 13 ASCII bytes, 6 bytes for the two CJK characters and 2
            // digits, 21 bytes in all, so with its line ending it cannot fit in one 20-byte chunk.
            const string line = "L012345 I250 温度42";
            var chunks = BleGattFraming.SplitLine(line + "\r\n");
            Require(chunks.Count >= 2, "expected multiple BLE chunks");
            var payload = new List<byte>();
            for (int index = 0; index < chunks.Count; index++)
            {
                Require(chunks[index].Length <= 20, "chunk exceeds 20 bytes");
                payload.AddRange(chunks[index]);
            }
            // The joined chunks must equal the line plus "\n" alone, so SplitLine drops the
            // carriage return from the "\r\n" it was given.
            Require(Encoding.UTF8.GetString(payload.ToArray()) == line + "\n",
                    "framing payload mismatch");

            var lines = new BleLineAssembler();
            // "@STAT" has no newline, so nothing is returned. The next chunk completes "@STATUS
            // ok" and also carries the whole line "NEXT", so one call yields two lines in arrival
            // order.
            Require(lines.Append(Encoding.UTF8.GetBytes("@STAT")).Count == 0,
                    "partial line emitted");
            var complete = lines.Append(Encoding.UTF8.GetBytes("US ok\nNEXT\n"));
            Require(complete.Count == 2 && complete[0] == "@STATUS ok"
                    && complete[1] == "NEXT", "notification assembly mismatch");
            // Reset clears the buffered text. The 13-byte UTF-8 form of four CJK characters and a
            // newline is then split after its first byte, inside a character. The first part must
            // yield nothing, and the rest must yield the whole decoded line.
            lines.Reset();
            byte[] encoded = Encoding.UTF8.GetBytes("温度正常\n");
            Require(lines.Append(encoded.Take(1).ToArray()).Count == 0,
                    "split UTF-8 prefix emitted");
            var utf8 = lines.Append(encoded.Skip(1).ToArray());
            Require(utf8.Count == 1 && utf8[0] == "温度正常",
                    "split UTF-8 notification mismatch");
        }

        private static void TestAddressAndProfiles()
        {
            ulong address;
            // Colon-separated and plain 12-digit hex forms are both accepted: "AA:BB:CC:DD:EE:FF"
            // gives 0xAABBCCDDEEFF, while the four-digit "AABB" is rejected.
            Require(WireText.TryParseAddress("AA:BB:CC:DD:EE:FF", out address),
                    "colon address rejected");
            Require(address == 0xAABBCCDDEEFFUL, "address parsed incorrectly");
            Require(WireText.TryParseAddress("aabbccddeeff", out address),
                    "plain address rejected");
            Require(!WireText.TryParseAddress("AABB", out address),
                    "short address accepted");
            // The service and characteristic UUIDs are pinned as literals here, so any edit to the
            // profile constants fails this test.
            Require(BleUartProfiles.TCodeEsp32Service
                        == new Guid("ff1b451d-3070-4276-9c81-5dc5ea1043bc"),
                    "TCodeESP32 service UUID mismatch");
            Require(BleUartProfiles.TCodeEsp32Write
                        == new Guid("c5f1543e-338d-47a0-8525-01e3c621359d"),
                    "TCodeESP32 write UUID mismatch");
            Require(BleUartProfiles.MicrochipTransparentService
                        == new Guid("49535343-fe7d-4ae5-8fa9-9fafd205e455"),
                    "Microchip transparent service UUID mismatch");
            Require(BleUartProfiles.MicrochipTransparentWrite
                        == new Guid("49535343-8841-43f4-a8d4-ecbe34729bb3"),
                    "Microchip transparent RX UUID mismatch");
            Require(BleUartProfiles.MicrochipTransparentNotify
                        == new Guid("49535343-1e4d-4bd9-ba61-23c647249616"),
                    "Microchip transparent TX UUID mismatch");
            Require(BleUartProfiles.IsKnownService(BleUartProfiles.NordicService),
                    "Nordic service missing");
            Require(BleUartProfiles.IsKnownService(
                        BleUartProfiles.MicrochipTransparentService),
                    "Microchip transparent service missing");
            // CreateConnectionProfiles must return exactly five profiles in this priority order.
            // The last one has Guid.Empty as its Notify UUID, so it has no notify characteristic
            // and stays the final fallback.
            BleProfileDefinition[] profiles =
                BleUartProfiles.CreateConnectionProfiles();
            Require(profiles.Length == 5,
                    "production BLE profile count changed");
            Require(profiles[0].Name == "Nordic UART"
                    && profiles[1].Name == "FFE0 / FFE1"
                    && profiles[2].Name == "Custom UART"
                    && profiles[3].Name == "Microchip 透明串口"
                    && profiles[4].Name == "TCodeESP32",
                    "production BLE profile priority changed");
            Require(profiles[4].Notify == Guid.Empty,
                    "TCodeESP32 must remain the write-only fallback");
        }

        private static void TestScanDiagnostics()
        {
            // Each error value must map to a non-blank description containing the listed
            // substring, matched with ordinal IndexOf, so the exact characters must be present.
            var expected = new Dictionary<BluetoothError, string>
            {
                { BluetoothError.Success, "提前停止" },
                { BluetoothError.RadioNotAvailable, "蓝牙开关" },
                { BluetoothError.ResourceInUse, "其他程序占用" },
                { BluetoothError.DeviceNotConnected, "适配器未就绪" },
                { BluetoothError.OtherError, "未知错误" },
                { BluetoothError.DisabledByPolicy, "策略禁用" },
                { BluetoothError.NotSupported, "BLE GATT" },
                { BluetoothError.DisabledByUser, "Windows 设置" },
                { BluetoothError.ConsentRequired, "访问授权" },
                { BluetoothError.TransportNotSupported, "Low Energy" }
            };

            foreach (var item in expected)
            {
                string result = BleScanDiagnostics.DescribeWatcherStop(item.Key);
                Require(!string.IsNullOrWhiteSpace(result),
                        "empty scan diagnostic for " + item.Key);
                Require(result.IndexOf(item.Value, StringComparison.Ordinal) >= 0,
                        "scan diagnostic lost actionable token for "
                        + item.Key + ": " + result);
            }
            // A value outside the enum, 1234, must still appear as its number in the description.
            Require(BleScanDiagnostics.DescribeWatcherStop(
                        (BluetoothError)1234)
                    .IndexOf("1234", StringComparison.Ordinal) >= 0,
                    "unknown Bluetooth error code was lost");
            // The start-failure text must keep both its own fixed prefix and the original
            // exception message it was given.
            string startError = BleScanDiagnostics.DescribeStartException("访问被拒绝");
            Require(startError.IndexOf("蓝牙扫描启动失败",
                    StringComparison.Ordinal) >= 0
                    && startError.IndexOf("访问被拒绝",
                    StringComparison.Ordinal) >= 0,
                    "scan start exception translation lost context");

            var adapter = new FakeBleAdapter();
            string watcherError = BleScanDiagnostics.DescribeWatcherStop(
                BluetoothError.DisabledByPolicy);
            // The adapter's ScanFailure carries the watcher-stop description as its message. Sent
            // through BridgeProtocol, SCAN|1200 must answer with exactly one ERR|SCAN|<base64>
            // line whose decoded text equals that description.
            adapter.ScanFailure = new InvalidOperationException(watcherError);
            using (var engine = new BridgeEngine(adapter))
            {
                var protocol = new BridgeProtocol(engine);
                var responses = new List<string>();
                protocol.Execute("SCAN|1200", responses.Add);
                Require(responses.Count == 1,
                        "failed scan must return one IPC error");
                string[] fields = responses[0].Split('|');
                Require(fields.Length == 3 && fields[0] == "ERR" && fields[1] == "SCAN",
                        "failed scan did not return ERR|SCAN");
                string decoded;
                Require(WireText.TryFromBase64(fields[2], out decoded)
                        && decoded == watcherError,
                        "IPC scan error did not preserve the Chinese diagnostic");
            }
        }

        private static void TestReceiveProfilePreference()
        {
            // A write-only service may come before a full-duplex service. The
            // supervisor must probe both, then reopen and retain the later
            // profile that owns notifications.
            var writeOnly = new BleProfileDefinition
            {
                Name = "first write-only"
            };
            var fullDuplex = new BleProfileDefinition
            {
                Name = "later full-duplex"
            };
            var attempts = new List<BleProfileDefinition>();
            BleProfileDefinition active = null;
            // The open delegate records every probe and marks the profile it opened as active.
            // close clears active, so afterwards active shows which profile the selector left
            // open.
            Func<BleProfileDefinition, BleProfileOpenResult> open = profile =>
            {
                attempts.Add(profile);
                active = profile;
                return object.ReferenceEquals(profile, writeOnly)
                        ? BleProfileOpenResult.WriteOnly
                        : BleProfileOpenResult.FullDuplex;
            };
            Action close = () => active = null;

            // Trace with Prefer over [write-only, full-duplex]: the write-only profile is probed
            // and closed, then the full-duplex one opens as FullDuplex and stays open, giving two
            // opens in probe order.
            BleProfileDefinition selected = BleProfileSelector.OpenBest(
                new BleProfileDefinition[] { writeOnly, fullDuplex },
                BleReceivePreference.Prefer, open, close);
            Require(object.ReferenceEquals(selected, fullDuplex),
                    "later full-duplex profile was not preferred");
            Require(object.ReferenceEquals(active, fullDuplex),
                    "selected full-duplex profile was not left open");
            Require(attempts.Count == 2
                    && object.ReferenceEquals(attempts[0], writeOnly)
                    && object.ReferenceEquals(attempts[1], fullDuplex),
                    "profile probe order changed");

            attempts.Clear();
            active = null;
            // With a single write-only profile under Prefer, the probe finds no duplex profile, so
            // the selector opens the write-only profile a second time as the fallback and leaves
            // it open.
            selected = BleProfileSelector.OpenBest(
                new BleProfileDefinition[] { writeOnly },
                BleReceivePreference.Prefer,
                profile =>
                {
                    attempts.Add(profile);
                    active = profile;
                    return BleProfileOpenResult.WriteOnly;
                },
                () => active = null);
            Require(object.ReferenceEquals(selected, writeOnly),
                    "write-only fallback was not retained for motion devices");
            Require(object.ReferenceEquals(active, writeOnly),
                    "write-only fallback was not reopened");
            Require(attempts.Count == 2,
                    "preferred write-only fallback must be reopened after duplex probing");

            var secondWriteOnly = new BleProfileDefinition
            {
                Name = "second write-only"
            };
            var probeCounts = new Dictionary<BleProfileDefinition, int>();
            active = null;
            // Trace: probe first (count 1, WriteOnly), probe second (count 1, WriteOnly), reopen
            // first (count 2, Unavailable), reopen second (count 2, WriteOnly). The second profile
            // is selected and both counts end at 2.
            selected = BleProfileSelector.OpenBest(
                new BleProfileDefinition[] { writeOnly, secondWriteOnly },
                BleReceivePreference.Prefer,
                profile =>
                {
                    int count;
                    probeCounts.TryGetValue(profile, out count);
                    probeCounts[profile] = ++count;
                    active = profile;
                    // Model Windows unsubscribing a CCCD while closing a
                    // duplex profile: that service's second visit is no
                    // longer usable, but the next write-only service is.
                    if (object.ReferenceEquals(profile, writeOnly) && count > 1)
                    {
                        return BleProfileOpenResult.Unavailable;
                    }
                    return BleProfileOpenResult.WriteOnly;
                },
                () => active = null);
            Require(object.ReferenceEquals(selected, secondWriteOnly),
                    "second write-only fallback was not tried after the first disappeared");
            Require(object.ReferenceEquals(active, secondWriteOnly),
                    "second write-only fallback was not left open");
            Require(probeCounts[writeOnly] == 2 && probeCounts[secondWriteOnly] == 2,
                    "write-only fallback candidates were not reopened in probe order");

            active = null;
            // Under Require a write-only result is not acceptable, so OpenBest returns null and
            // closes the profile again, leaving active null.
            selected = BleProfileSelector.OpenBest(
                new BleProfileDefinition[] { writeOnly },
                BleReceivePreference.Require,
                profile =>
                {
                    active = profile;
                    return BleProfileOpenResult.WriteOnly;
                },
                () => active = null);
            Require(selected == null && active == null,
                    "RX=REQUIRE accepted a write-only profile");

            var silentDuplex = new BleProfileDefinition
            {
                Name = "silent duplex"
            };
            var liveDuplex = new BleProfileDefinition
            {
                Name = "live duplex"
            };
            var verified = new List<BleProfileDefinition>();
            int clearedProfiles = 0;
            active = null;
            // Under Require both profiles open as FullDuplex, and the extra callback checks each
            // one in order. The first fails the check and is closed once, and the second passes
            // and stays open.
            selected = BleProfileSelector.OpenBest(
                new BleProfileDefinition[] { silentDuplex, liveDuplex },
                BleReceivePreference.Require,
                profile =>
                {
                    active = profile;
                    return BleProfileOpenResult.FullDuplex;
                },
                () =>
                {
                    clearedProfiles++;
                    active = null;
                },
                profile =>
                {
                    verified.Add(profile);
                    return object.ReferenceEquals(profile, liveDuplex);
                });
            Require(object.ReferenceEquals(selected, liveDuplex),
                    "RX=REQUIRE retained a silent full-duplex profile");
            Require(object.ReferenceEquals(active, liveDuplex),
                    "verified GATT profile was not left open");
            Require(verified.Count == 2
                    && object.ReferenceEquals(verified[0], silentDuplex)
                    && object.ReferenceEquals(verified[1], liveDuplex),
                    "active GATT probes did not follow profile order");
            Require(clearedProfiles == 1,
                    "failed active GATT profile was not cleared exactly once");
        }

        private static void TestLatestMotionWins()
        {
            var adapter = new FakeBleAdapter();
            using (var engine = new BridgeEngine(adapter))
            {
                string failure;
                engine.Scan(1);
                engine.Connect(0xAABBCCDDEEFFUL);
                var connection = adapter.LastConnection;
                // The gate keeps L000001 in flight, and L000002 and L000003 are queued while the
                // worker is still blocked.
                connection.WriteGate.Reset();
                Require(engine.QueueMotion("L000001", out failure), failure);
                Require(connection.WriteStarted.WaitOne(1000),
                        "first motion was not picked up");
                Require(engine.QueueMotion("L000002", out failure), failure);
                Require(engine.QueueMotion("L000003", out failure), failure);
                connection.WriteGate.Set();
                // Polls until two lines have been sent, locking SentLines while reading it, as
                // every SentLines check in this file does.
                WaitUntil(delegate {
                    lock (connection.SentLines) return connection.SentLines.Count >= 2;
                }, 2000, "motion writes did not finish");
                lock (connection.SentLines)
                {
                    Require(connection.SentLines[0] == "L000001",
                            "first in-flight frame changed");
                    // The later pending motion replaced the earlier one before it was sent, so
                    // exactly two lines go out and the status line counts one replacement.
                    Require(connection.SentLines[1] == "L000003",
                            "latest pending frame did not win");
                    Require(!connection.SentLines.Contains("L000002"),
                            "replaced motion frame was sent");
                }
                Require(engine.StatusWireLine().Contains("motionReplaced=1"),
                        "replacement statistic missing");
                // The status line must also carry the profile name in Base64 and all-zero
                // notification counters, since no notification was emitted in this test.
                Require(engine.StatusWireLine().Contains(
                        "profile=" + WireText.ToBase64("Fake UART")),
                        "GATT profile diagnostic missing");
                Require(engine.StatusWireLine().Contains(
                        "notifyBytes=0|notifyFragments=0|notifyLines=0|partialChars=0"),
                        "notification diagnostics missing");
            }
        }

        private static void TestStopPriorityAndRetry()
        {
            var adapter = new FakeBleAdapter();
            using (var engine = new BridgeEngine(adapter))
            {
                string failure;
                engine.Scan(1);
                engine.Connect(0xAABBCCDDEEFFUL);
                var connection = adapter.LastConnection;
                connection.WriteGate.Reset();
                // L000010 is held in flight, then motion L000020, the control @GET STATUS and the
                // priority stop DSTOP are queued behind it.
                Require(engine.QueueMotion("L000010", out failure), failure);
                Require(connection.WriteStarted.WaitOne(1000),
                        "blocking motion was not picked up");
                Require(engine.QueueMotion("L000020", out failure), failure);
                var control = engine.QueueReliable(
                    "C1", "@GET STATUS", false, out failure);
                Require(control != null, failure);
                // Two failures are armed for the line DSTOP, so the stop fails twice and succeeds
                // on its third write, making Attempts exactly 3. Unlike the sequenced frame and
                // the USB write in earlier tests, this stop is written again after a failure.
                connection.FailuresRemaining = 2;
                connection.FailureLine = "DSTOP";
                var stop = engine.QueueReliable("S1", "DSTOP", true, out failure);
                Require(stop != null, failure);
                connection.WriteGate.Set();
                Require(stop.Wait(3000), "stop did not complete");
                Require(stop.Success && stop.Attempts == 3,
                        "stop retry/ack contract failed");
                Require(control.Wait(3000) && control.Success,
                        "control did not finish after stop");
                lock (connection.SentLines)
                {
                    Require(connection.SentLines.Contains("DSTOP"),
                            "stop line missing");
                    Require(connection.SentLines.Contains("@GET STATUS"),
                            "control line missing");
                    // The stop discards the pending motion L000020, but the queued control still
                    // runs, after the stop.
                    Require(!connection.SentLines.Contains("L000020"),
                            "stale motion survived stop");
                    int stopIndex = connection.SentLines.IndexOf("DSTOP");
                    int controlIndex = connection.SentLines.IndexOf("@GET STATUS");
                    Require(stopIndex >= 0 && controlIndex > stopIndex,
                            "stop was not promoted ahead of control");
                }
            }
        }

        private static void TestEmergencyStopPurgesQueuedControls()
        {
            var adapter = new FakeBleAdapter();
            using (var engine = new BridgeEngine(adapter))
            {
                string failure;
                engine.Scan(1);
                engine.Connect(0xAABBCCDDEEFFUL);
                var connection = adapter.LastConnection;
                connection.WriteGate.Reset();
                // An ordinary @GET STATUS is held in flight so that every control queued next
                // stays in the queue.
                var activeControl = engine.QueueReliable(
                    "ACTIVE", "@GET STATUS", false, out failure);
                Require(activeControl != null, failure);
                Require(connection.WriteStarted.WaitOne(1000),
                        "blocking control was not picked up");
                var queuedControls = new List<SendTicket>();
                queuedControls.Add(engine.QueueReliable(
                    "HEAT", "@HEAT B_EN=1 B_SET=40 T_EN=1 T_SET=42",
                    false, out failure));
                Require(queuedControls[queuedControls.Count - 1] != null, failure);
                queuedControls.Add(engine.QueueReliable(
                    "CONFIG", "@CONFIG P_LIMIT_RAW=1500",
                    false, out failure));
                Require(queuedControls[queuedControls.Count - 1] != null, failure);
                queuedControls.Add(engine.QueueReliable(
                    "RESUME", "@RESUME", false, out failure));
                Require(queuedControls[queuedControls.Count - 1] != null, failure);
                // Fills the control queue to 256 entries: the three named controls plus 253 @GET
                // STATUS lines at indices 3 to 255. Every QueueReliable call must still succeed,
                // and the status must then report controlDepth=256.
                for (int index = queuedControls.Count; index < 256; index++)
                {
                    var queued = engine.QueueReliable(
                        "Q" + index, "@GET STATUS", false, out failure);
                    Require(queued != null,
                            "control queue pressure setup failed at " + index
                            + ": " + failure);
                    queuedControls.Add(queued);
                }
                Require(engine.StatusWireLine().Contains("controlDepth=256"),
                        "control queue did not reach pressure limit");
                // The priority @ESTOP replaces the whole queue and leaves controlDepth=1, which is
                // the stop itself.
                var stop = engine.QueueReliable("ESTOP", "@ESTOP", true, out failure);
                Require(stop != null, failure);
                Require(engine.StatusWireLine().Contains("controlDepth=1"),
                        "emergency stop did not replace the queued controls");
                // All 256 purged tickets must finish within a second, unsuccessful and with zero
                // attempts, while the in-flight write is still held, so they were completed
                // without any write.
                for (int index = 0; index < queuedControls.Count; index++)
                {
                    Require(queuedControls[index].Wait(1000),
                            "purged control waiter remained blocked at " + index);
                    Require(!queuedControls[index].Success
                            && queuedControls[index].Attempts == 0,
                            "purged control was not completed as an unsent failure at "
                            + index);
                }
                connection.WriteGate.Set();
                Require(activeControl.Wait(2000) && activeControl.Success,
                        "in-flight control did not finish");
                Require(stop.Wait(3000) && stop.Success,
                        "emergency stop did not finish");
                // Gives any later write time to reach SentLines before the count of exactly two is
                // checked.
                Thread.Sleep(100);
                lock (connection.SentLines)
                {
                    // Line order is the device interlock order. No purged
                    // heat/config/resume command may execute after ESTOP.
                    Require(connection.SentLines.Count == 2,
                            "a purged control executed after emergency stop");
                    Require(connection.SentLines[0] == "@GET STATUS",
                            "in-flight control changed unexpectedly");
                    Require(connection.SentLines[1] == "@ESTOP",
                            "emergency stop did not immediately follow the in-flight control");
                    Require(!connection.SentLines.Contains(
                                "@HEAT B_EN=1 B_SET=40 T_EN=1 T_SET=42"),
                            "stale heat command executed after emergency stop");
                    Require(!connection.SentLines.Contains("@CONFIG P_LIMIT_RAW=1500"),
                            "stale config command executed after emergency stop");
                    Require(!connection.SentLines.Contains("@RESUME"),
                            "stale resume command executed after emergency stop");
                }
            }
        }

        private static void TestPausePriorityPurgesQueuedControls()
        {
            var adapter = new FakeBleAdapter();
            using (var engine = new BridgeEngine(adapter))
            {
                string failure;
                engine.Scan(1);
                engine.Connect(0xAABBCCDDEEFFUL);
                var connection = adapter.LastConnection;
                connection.WriteGate.Reset();
                var activeControl = engine.QueueReliable(
                    "ACTIVE", "@GET STATUS", false, out failure);
                Require(activeControl != null, failure);
                Require(connection.WriteStarted.WaitOne(1000),
                        "blocking control was not picked up");
                var heat = engine.QueueReliable(
                    "HEAT", "@HEAT B_EN=1 B_SET=40 T_EN=1 T_SET=42",
                    false, out failure);
                Require(heat != null, failure);
                var config = engine.QueueReliable(
                    "CONFIG", "@CONFIG P_LIMIT_RAW=1500",
                    false, out failure);
                Require(config != null, failure);
                var resume = engine.QueueReliable(
                    "RESUME", "@RESUME", false, out failure);
                Require(resume != null, failure);
                // A priority @PAUSE purges the queue the same way: controlDepth drops to 1 and the
                // heat, config and resume tickets all finish unsuccessfully, while the in-flight
                // control still succeeds.
                var pause = engine.QueueReliable(
                    "PAUSE", "@PAUSE", true, out failure);
                Require(pause != null, failure);
                Require(engine.StatusWireLine().Contains("controlDepth=1"),
                        "pause did not purge queued controls");
                connection.WriteGate.Set();
                Require(pause.Wait(3000) && pause.Success,
                        "ordinary pause did not finish");
                Require(heat.Wait(3000) && !heat.Success, "queued heat survived pause");
                Require(config.Wait(3000) && !config.Success,
                        "queued config survived pause");
                Require(resume.Wait(3000) && !resume.Success,
                        "queued resume survived pause");
                Require(activeControl.Wait(3000) && activeControl.Success,
                        "in-flight control did not finish");
                lock (connection.SentLines)
                {
                    Require(connection.SentLines.Count == 2,
                            "pause replayed an old command");
                    Require(connection.SentLines[0] == "@GET STATUS",
                            "in-flight control changed unexpectedly");
                    Require(connection.SentLines[1] == "@PAUSE",
                            "ordinary pause was not promoted ahead of queued controls");
                }

                // Second phase: WriteStarted is reset so that its earlier signal cannot satisfy
                // the wait, BLOCK2 is held in flight, and @ESTOP then @PAUSE are queued behind it.
                connection.WriteGate.Reset();
                connection.WriteStarted.Reset();
                engine.QueueReliable("BLOCK2", "@GET STATUS", false, out failure);
                Require(connection.WriteStarted.WaitOne(1000),
                        "second blocker did not start");
                var estop = engine.QueueReliable(
                    "ESTOP2", "@ESTOP", true, out failure);
                var pause2 = engine.QueueReliable(
                    "PAUSE2", "@PAUSE", true, out failure);
                connection.WriteGate.Set();
                Require(estop.Wait(3000) && estop.Success,
                        "pause canceled ESTOP");
                Require(pause2.Wait(3000) && pause2.Success,
                        "second pause failed");
                // SentLines now holds @GET STATUS, @PAUSE, @GET STATUS, @ESTOP and @PAUSE at
                // indices 0 to 4. Index 3 and index 4 show that the later pause kept the queued
                // ESTOP and ran after it.
                lock (connection.SentLines)
                {
                    Require(connection.SentLines[3] == "@ESTOP",
                            "pause overtook ESTOP");
                    Require(connection.SentLines[4] == "@PAUSE",
                            "pause order incorrect");
                }
            }
        }

        private static void TestNotificationForwarding()
        {
            var adapter = new FakeBleAdapter();
            using (var engine = new BridgeEngine(adapter))
            {
                string captured = null;
                // Only LINE events are kept. captured is checked right after EmitLine with no
                // wait, so the event must be raised before EmitLine returns.
                engine.ProtocolEvent += line =>
                {
                    if (line.StartsWith("LINE|", StringComparison.Ordinal))
                    {
                        captured = line;
                    }
                };
                engine.Scan(1);
                engine.Connect(0xAABBCCDDEEFFUL);
                adapter.LastConnection.EmitLine("@STATUS air=7");
                Require(captured == "LINE|" + WireText.ToBase64("@STATUS air=7"),
                        "notification wire event mismatch");
            }
        }

        private static void TestIpcRoundTrip()
        {
            // Each engine the host creates uses the same adapter, so adapter.LastConnection and
            // LastReceivePreference reflect what the IPC commands did.
            int port = FindFreePort();
            var adapter = new FakeBleAdapter();
            var shutdown = new ManualResetEvent(false);
            using (var ipc = new IpcHost(
                       port, () => new BridgeEngine(adapter), () => shutdown.Set(),
                       true))
            {
                ipc.Start();
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    client.NoDelay = true;
                    // Reader and writer share one stream and pass true as their last argument to
                    // leave it open. UTF8Encoding(false) keeps the writer from sending a
                    // byte-order mark in front of the first command.
                    using (var reader = new StreamReader(client.GetStream(),
                        new UTF8Encoding(false), false, 4096, true))
                    using (var writer = new StreamWriter(client.GetStream(),
                        new UTF8Encoding(false), 4096, true)
                    { NewLine = "\n", AutoFlush = true })
                    {
                        // The host sends READY first. Its full text, including the feature list,
                        // must match exactly, and PONG must repeat the same fields.
                        Require(ReadUntil(reader, "READY|", 1000)
                                == "READY|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE",
                                "TCP READY mismatch");
                        writer.WriteLine("PING");
                        Require(ReadUntil(reader, "PONG|", 1000)
                                == "PONG|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE",
                                "TCP PING mismatch");

                        // SCAN|1200 must report a DEVICE line for address AABBCCDDEEFF with RSSI
                        // -42 and finish with SCAN_DONE|1.
                        writer.WriteLine("SCAN|1200");
                        string device = ReadUntil(reader, "DEVICE|", 1000);
                        Require(device.StartsWith("DEVICE|AABBCCDDEEFF|-42|", StringComparison.Ordinal),
                                "TCP DEVICE mismatch");
                        Require(ReadUntil(reader, "SCAN_DONE|", 1000)
                                == "SCAN_DONE|1", "TCP SCAN_DONE mismatch");

                        // Without a third segment CONNECT uses Prefer. RX=REQUIRE maps to Require
                        // and RX=ALLOW to AllowWriteOnly, while an unknown value is answered with
                        // ERR|CONNECT.
                        writer.WriteLine("CONNECT|AABBCCDDEEFF");
                        string connected = ReadUntil(reader, "CONNECTED|", 1000);
                        Require(connected.StartsWith("CONNECTED|", StringComparison.Ordinal),
                                "TCP CONNECT mismatch");
                        Require(adapter.LastReceivePreference
                                == BleReceivePreference.Prefer,
                                "legacy CONNECT did not default to RX=PREFER");
                        // The final segment is optional; without it the
                        // connection defaults to RX=PREFER.
                        writer.WriteLine("CONNECT|AABBCCDDEEFF|RX=REQUIRE");
                        connected = ReadUntil(reader, "CONNECTED|", 1000);
                        Require(connected.StartsWith("CONNECTED|", StringComparison.Ordinal),
                                "TCP RX=REQUIRE CONNECT mismatch");
                        Require(adapter.LastReceivePreference
                                == BleReceivePreference.Require,
                                "RX=REQUIRE was not forwarded to the BLE adapter");
                        writer.WriteLine("CONNECT|AABBCCDDEEFF|RX=ALLOW");
                        connected = ReadUntil(reader, "CONNECTED|", 1000);
                        Require(connected.StartsWith("CONNECTED|", StringComparison.Ordinal),
                                "TCP RX=ALLOW CONNECT mismatch");
                        Require(adapter.LastReceivePreference
                                == BleReceivePreference.AllowWriteOnly,
                                "RX=ALLOW was not forwarded to the BLE adapter");
                        writer.WriteLine("CONNECT|AABBCCDDEEFF|RX=INVALID");
                        string rejectedPreference = ReadUntil(reader, "ERR|CONNECT|", 1000);
                        Require(rejectedPreference.StartsWith("ERR|CONNECT|",
                                StringComparison.Ordinal),
                                "invalid receive preference was accepted");

                        // SEND carries a Base64 motion line and is answered with QUEUED. CONTROL
                        // carries an id plus a Base64 line and is answered with ACK and the same
                        // id.
                        writer.WriteLine("SEND|" + WireText.ToBase64("L05000 I100"));
                        Require(ReadUntil(reader, "QUEUED", 1000) == "QUEUED",
                                "TCP SEND mismatch");

                        writer.WriteLine("CONTROL|C42|" + WireText.ToBase64("@GET STATUS"));
                        Require(ReadUntil(reader, "ACK|C42", 2000) == "ACK|C42",
                                "TCP CONTROL ACK mismatch");

                        // IPC processing is not delayed by a blocked GATT write,
                        // and STOP overtakes already queued control.
                        var connection = adapter.LastConnection;
                        connection.WriteGate.Reset();
                        // @BLOCK is held in flight, then @LATER and the stop DSTOP are queued. The
                        // PING sent after them must be answered while the gate is still closed.
                        writer.WriteLine("CONTROL|B1|" + WireText.ToBase64("@BLOCK"));
                        Require(connection.WriteStarted.WaitOne(1000),
                                "blocking control was not picked up");
                        writer.WriteLine("CONTROL|B2|" + WireText.ToBase64("@LATER"));
                        writer.WriteLine("STOP|S2|" + WireText.ToBase64("DSTOP"));
                        writer.WriteLine("PING");
                        Require(ReadUntil(reader, "PONG|", 1000)
                                == "PONG|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE",
                                "PING was blocked behind CONTROL");
                        connection.WriteGate.Set();
                        // After release, ACK|S2 must arrive and @LATER must be written after
                        // DSTOP, although it was queued first.
                        Require(ReadUntil(reader, "ACK|S2", 2000) == "ACK|S2",
                                "STOP ACK missing");
                        WaitUntil(delegate {
                            lock (connection.SentLines)
                            {
                                return connection.SentLines.Contains("@LATER");
                            }
                        }, 2000, "queued CONTROL write missing");
                        lock (connection.SentLines)
                        {
                            int stopIndex = connection.SentLines.IndexOf("DSTOP");
                            int controlIndex = connection.SentLines.IndexOf("@LATER");
                            Require(stopIndex >= 0 && controlIndex > stopIndex,
                                    "STOP did not bypass queued CONTROL");
                        }

                        // A device line must reach the TCP client as a LINE event with Base64
                        // text.
                        adapter.LastConnection.EmitLine("@STATUS ok=1");
                        Require(ReadUntil(reader, "LINE|", 1000)
                                == "LINE|" + WireText.ToBase64("@STATUS ok=1"),
                                "TCP LINE event mismatch");
                    }
                }

                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // Binding to port 0 gives the client any free local port. ReceiveTimeout makes
                    // Receive throw after 1.5 s instead of blocking.
                    udp.Client.ReceiveTimeout = 1500;
                    byte[] request = Encoding.UTF8.GetBytes("PING\n");
                    udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, port));
                    var endpoint = new IPEndPoint(IPAddress.Loopback, 0);
                    // The same port number also answers UDP. Trim drops any line ending before the
                    // reply is compared with the PONG text.
                    string pong = Encoding.UTF8.GetString(udp.Receive(ref endpoint)).Trim();
                    Require(pong == "PONG|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE",
                            "UDP PING mismatch");
                }
            }
            // Disposed only after the host's using block has ended, so the shutdown callback can
            // no longer reach it.
            shutdown.Dispose();
        }

        // Each accepted TCP socket owns its own IPC protocol, event channel
        // and BLE engine, so one client cannot receive or modify another's link.
        private static void TestTcpSessionIsolation()
        {
            int port = FindFreePort();
            var adapter = new FakeBleAdapter();
            // A second device at 0x112233445566 lets the two sessions connect to different
            // addresses on the one adapter.
            adapter.Devices.Add(new BleDeviceInfo
            {
                Address = 0x112233445566UL,
                Name = "Enhancer Test",
                Rssi = -51
            });
            var shutdown = new ManualResetEvent(false);
            using (var ipc = new IpcHost(
                       port, () => new BridgeEngine(adapter), () => shutdown.Set(),
                       false))
            {
                ipc.Start();
                // Both clients connect before either sends anything, and each must receive its own
                // READY line.
                using (var first = OpenTestClient(port))
                using (var second = OpenTestClient(port))
                using (var firstReader = OpenTestReader(first))
                using (var firstWriter = OpenTestWriter(first))
                using (var secondReader = OpenTestReader(second))
                using (var secondWriter = OpenTestWriter(second))
                {
                    Require(
                        ReadUntil(firstReader, "READY|", 1000)
                        == "READY|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE",
                        "first isolated READY mismatch");
                    Require(
                        ReadUntil(secondReader, "READY|", 1000)
                        == "READY|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE",
                        "second isolated READY mismatch");

                    firstWriter.WriteLine("CONNECT|AABBCCDDEEFF");
                    secondWriter.WriteLine("CONNECT|112233445566");
                    Require(ReadUntil(firstReader, "CONNECTED|", 1500)
                                .StartsWith("CONNECTED|", StringComparison.Ordinal),
                            "first isolated CONNECT failed");
                    Require(ReadUntil(secondReader, "CONNECTED|", 1500)
                                .StartsWith("CONNECTED|", StringComparison.Ordinal),
                            "second isolated CONNECT failed");
                    // GetConnection looks each link up by address; both must be open and must be
                    // distinct objects.
                    FakeBleConnection firstConnection =
                        adapter.GetConnection(0xAABBCCDDEEFFUL);
                    FakeBleConnection secondConnection =
                        adapter.GetConnection(0x112233445566UL);
                    Require(firstConnection != null && firstConnection.IsOpen,
                            "first fake BLE connection missing");
                    Require(secondConnection != null && secondConnection.IsOpen,
                            "second fake BLE connection missing");
                    Require(!ReferenceEquals(firstConnection, secondConnection),
                            "TCP sessions shared one BLE connection");

                    // A notification is an event, not a response owned by whichever
                    // client sent the previous command. Keep it out of the other client.
                    firstConnection.EmitLine("FIRST ONLY");
                    Require(ReadUntil(firstReader, "LINE|", 1000)
                                == "LINE|" + WireText.ToBase64("FIRST ONLY"),
                            "first LINE event missing");
                    secondWriter.WriteLine("PING");
                    // ReadNext is used instead of ReadUntil, so a LINE event leaked into the
                    // second session would be the next line read and would fail the comparison
                    // with PONG.
                    Require(ReadNext(secondReader, 1000)
                                == "PONG|4|35|ESTOP_PURGE,PAUSE_PURGE,USB_SERIAL,EPOCH_FENCE,STARTUP_TXN_EPOCH,READBACK_COALESCE",
                            "first LINE event leaked into second TCP session");

                    // Both sessions reuse the request id "same". Each must get its own ACK, and
                    // each connection must hold only its own line.
                    firstWriter.WriteLine("CONTROL|same|" + WireText.ToBase64("@FIRST"));
                    secondWriter.WriteLine("CONTROL|same|" + WireText.ToBase64("@SECOND"));
                    Require(ReadUntil(firstReader, "ACK|same", 2000) == "ACK|same",
                            "first isolated ACK missing");
                    Require(ReadUntil(secondReader, "ACK|same", 2000) == "ACK|same",
                            "second isolated ACK missing");
                    lock (firstConnection.SentLines)
                    {
                        Require(firstConnection.SentLines.Contains("@FIRST")
                                && !firstConnection.SentLines.Contains("@SECOND"),
                                "first write queue crossed sessions");
                    }
                    lock (secondConnection.SentLines)
                    {
                        Require(secondConnection.SentLines.Contains("@SECOND")
                                && !secondConnection.SentLines.Contains("@FIRST"),
                                "second write queue crossed sessions");
                    }

                    // Closing one socket disposes only its own engine and BLE
                    // link; the independent client remains usable.
                    first.Close();
                    // The first connection's closed state is polled for up to two seconds rather
                    // than checked once right after Close.
                    WaitUntil(delegate {
                        return !firstConnection.IsOpen;
                    }, 2000, "closing first TCP session did not dispose its BLE engine");
                    Require(secondConnection.IsOpen,
                            "closing first TCP session closed second BLE connection");
                    // The remaining session must still accept a CONTROL, acknowledge it and write
                    // it to its own connection.
                    secondWriter.WriteLine("CONTROL|after-close|"
                        + WireText.ToBase64("@STILL OPEN"));
                    Require(ReadUntil(secondReader, "ACK|after-close", 2000)
                            == "ACK|after-close",
                            "second session stopped after first disconnected");
                    lock (secondConnection.SentLines)
                    {
                        Require(secondConnection.SentLines.Contains("@STILL OPEN"),
                                "second session could not write after first disconnected");
                    }
                }
            }
            // Disposed after the host has been disposed, as in TestIpcRoundTrip.
            shutdown.Dispose();
        }

        /// <summary>
        /// NoDelay turns off Nagle batching, so each short command line is sent without waiting to
        /// be coalesced.
        /// </summary>
        private static TcpClient OpenTestClient(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.NoDelay = true;
            return client;
        }

        private static StreamReader OpenTestReader(TcpClient client)
        {
            // Keep the reader alive for multiple reads. Disposing a temporary
            // reader after the first line can discard an already prefetched
            // partial response and make the next read wait forever.
            return new StreamReader(
                client.GetStream(), new UTF8Encoding(false), false, 4096, true);
        }

        /// <summary>
        /// Leaves the stream open, so disposing the writer does not close the socket the reader
        /// still uses. AutoFlush sends each WriteLine at once, terminated by "\n".
        /// </summary>
        private static StreamWriter OpenTestWriter(TcpClient client)
        {
            return new StreamWriter(
                    client.GetStream(), new UTF8Encoding(false), 4096, true)
            { NewLine = "\n", AutoFlush = true };
        }

        /// <summary>
        /// Returns whatever line comes next without skipping any. The stream's ReadTimeout bounds
        /// the wait, and a closed connection, which makes ReadLine return null, becomes an
        /// IOException.
        /// </summary>
        private static string ReadNext(
            StreamReader reader, int timeoutMilliseconds)
        {
            var network = (NetworkStream)reader.BaseStream;
            network.ReadTimeout = timeoutMilliseconds;
            string line = reader.ReadLine();
            if (line == null)
            {
                throw new IOException("IPC connection ended while reading next line");
            }
            return line;
        }

        /// <summary>
        /// Discards lines until one starts with prefix. The deadline is checked only between lines,
        /// and each ReadLine is bounded by ReadTimeout. A silent peer therefore fails with the
        /// IOException NetworkStream raises on a read timeout, while a steady run of non-matching
        /// lines ends in TimeoutException once the deadline passes.
        /// </summary>
        private static string ReadUntil(StreamReader reader, string prefix, int timeoutMilliseconds)
        {
            var network = (NetworkStream)reader.BaseStream;
            network.ReadTimeout = timeoutMilliseconds;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                string line = reader.ReadLine();
                if (line == null)
                {
                    throw new IOException("IPC connection ended while waiting for " + prefix);
                }
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return line;
                }
            }
            throw new TimeoutException("Timed out waiting for " + prefix);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free loopback port. The port is read back and
        /// the listener stopped, so IpcHost can bind to it.
        /// </summary>
        private static int FindFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 5 ms until the condition holds. At the deadline it throws
        /// InvalidOperationException with the given message, the same type Require throws, so Run
        /// reports both the same way.
        /// </summary>
        private static void WaitUntil(Func<bool> condition, int timeoutMilliseconds,
                                      string failure)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                if (condition())
                {
                    return;
                }
                Thread.Sleep(5);
            }
            throw new InvalidOperationException(failure);
        }

        /// <summary>
        /// Throws instead of returning false, so a single failed check ends its test and the whole
        /// run.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
