/*
 * Connects to one chosen Bluetooth LE device on Windows and exposes it as a line-based UART link
 * that raises events for received lines, transport errors and connection changes. Open opens the
 * device, then passes BleProfileSelector callbacks that try each candidate profile, clear a failed
 * one and check a full-duplex one with an @PING/@PONG round trip. Every GATT query during Open
 * goes through AwaitGatt, which shares one time budget measured by openClock and stops all later
 * queries once a stage times out. Writes split a line into chunks under writeSync, and
 * notifications are rebuilt into lines by the shared lineAssembler. Close releases the profile and
 * device under the same lock, so it cannot overlap a write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace RALVOVAN.BleBridge
{
    /// <summary>
    /// Open must be called before SendLine; Close and Dispose may be called at any time, and Open
    /// can be called again after a failed or dropped link.
    /// </summary>
    internal sealed class WindowsBleConnection : IBleConnection
    {
        private readonly BleDeviceInfo selectedDevice;
        private readonly BleReceivePreference receivePreference;
        private readonly object writeSync = new object();
        private readonly BleLineAssembler lineAssembler = new BleLineAssembler();
        /// <summary>
        /// Set by the notification handler only while awaitingProbePong is true, so only a reply to
        /// the current probe can complete ProbeProfileRoundTrip.
        /// </summary>
        private readonly ManualResetEvent probePongReceived = new ManualResetEvent(false);
        /// <summary>
        /// Restarted by each Open; every GATT stage and the probe wait measure what is left of the
        /// open budget against this clock.
        /// </summary>
        private readonly Stopwatch openClock = new Stopwatch();
        private BluetoothLEDevice device;
        private GattDeviceService service;
        private GattCharacteristic writeCharacteristic;
        private GattCharacteristic notifyCharacteristic;
        /// <summary>
        /// True from the start of Close until the next Open clears it; while set, disconnect events
        /// and notification errors are not reported.
        /// </summary>
        private bool closing;
        private bool opened;
        private bool disposed;
        private const int ProbeSettleMilliseconds = 150;
        private const int ProbeReplyTimeoutMilliseconds = 1500;
        /// <summary>
        /// Requiring a receive channel doubles the time allowed for the whole open, 24000 ms
        /// instead of 12000 ms.
        /// </summary>
        private int OpenBudgetMilliseconds { get { return receivePreference == BleReceivePreference.Require ? 24000 : 12000; } }
        /// <summary>
        /// Volatile because the probe thread sets it and the notification thread reads it.
        /// </summary>
        private volatile bool awaitingProbePong;
        private string profileName;
        private string lastProfileError;
        private bool retryProfile;
        /// <summary>
        /// Once set by a timed-out or cancelled stage, it makes every later AwaitGatt and
        /// TryOpenProfile call fail at once, until the next Open clears it.
        /// </summary>
        private bool openAborted;
        /// <summary>
        /// These counters are changed on the notification thread and read elsewhere, so all access
        /// uses Interlocked.
        /// </summary>
        private long notificationByteCount;
        private int notificationFragmentCount;
        private int notificationLineCount;

        /// <summary>
        /// Runs one WinRT GATT operation synchronously and wraps any failure in a
        /// GattStageException tagged with stage. The wait is the smaller of the remaining open
        /// budget and 8000 ms. With a 24000 ms budget and 20000 ms gone, the wait is at most 4000
        /// ms. With 2000 ms gone, it is capped at 8000 ms.
        /// </summary>
        private T AwaitGatt<T>(Func<IAsyncOperation<T>> createOperation, string stage)
        {
            int remaining = GattOpenRetryPolicy.RemainingBudget(OpenBudgetMilliseconds, openClock.ElapsedMilliseconds);
            // This check comes before createOperation, so no new query is queued once the budget
            // is spent.
            if (openAborted || remaining <= 0)
                throw new GattStageException(stage, new TimeoutException("GATT 打开已结束，不再排队查询"));
            try
            {
                var operation = createOperation();
                // The cancel callback is given so that GattAsyncWait can cancel the WinRT
                // operation itself when it gives up waiting.
                return GattAsyncWait.Complete(operation.AsTask(), Math.Min(remaining, 8000), () => operation.Cancel());
            }
            catch (Exception ex)
            {
                // Only timeouts and cancellations abort the whole open; other errors fail this
                // stage but still let later profiles be tried.
                if (ex is TimeoutException || ex is OperationCanceledException)
                    openAborted = true;
                throw new GattStageException(stage, ex);
            }
        }

        public WindowsBleConnection(BleDeviceInfo selectedDevice, BleReceivePreference receivePreference)
        {
            if (selectedDevice == null)
                throw new ArgumentNullException("selectedDevice");
            this.selectedDevice = selectedDevice;
            this.receivePreference = receivePreference;
            this.profileName = String.Empty;
        }

        public event Action<String> LineReceived;
        public event Action<String> TransportError;
        public event Action<Boolean> ConnectionChanged;

        public bool IsOpen
        {
            // The opened flag is set only at the end of a successful Open. The live
            // ConnectionStatus check also makes IsOpen false as soon as Windows reports the link
            // down, even before the status event arrives.
            get { return opened && !closing && device != null && device.ConnectionStatus == BluetoothConnectionStatus.Connected; }
        }
        public String DisplayName
        {
            get
            {
                // Falls back to the address when the device has no usable name; the profile suffix
                // appears only after a profile has been chosen.
                String name = String.IsNullOrWhiteSpace(selectedDevice.Name) ? selectedDevice.AddressText : selectedDevice.Name.Trim();
                return name + " · BLE" + (String.IsNullOrWhiteSpace(profileName) ? String.Empty : " · " + profileName);
            }
        }
        public string ProfileName { get { return profileName; } }
        public bool CanReceiveLines { get { return notifyCharacteristic != null; } }
        public long NotificationByteCount { get { return Interlocked.Read(ref notificationByteCount); } }
        /// <summary>
        /// CompareExchange with equal values is used here as an atomic read of an int.
        /// </summary>
        public int NotificationFragmentCount { get { return Interlocked.CompareExchange(ref notificationFragmentCount, 0, 0); } }
        public int NotificationLineCount { get { return Interlocked.CompareExchange(ref notificationLineCount, 0, 0); } }
        public int PendingReceiveCharacterCount { get { return lineAssembler.PendingCharacterCount; } }

        public void Open()
        {
            if (IsOpen)
                return;
            // A device left by a dropped link is released first. Each Open restarts the budget
            // clock and clears the abort flag left by an earlier failed open.
            Close();
            closing = false;
            openAborted = false;
            openClock.Restart();
            // Uses the same budget and abort rules as the later stages, so a slow device lookup
            // uses up the time left for profile discovery.
            BluetoothLEDevice openedDevice = AwaitGatt(() => BluetoothLEDevice.FromBluetoothAddressAsync(selectedDevice.Address), "open_device");
            if (openedDevice == null)
                throw new InvalidOperationException("Windows did not open the selected BLE device");
            device = openedDevice;
            // Subscribed before any profile is tried, so a drop during discovery is already
            // observed.
            device.ConnectionStatusChanged += DeviceConnectionStatusChanged;

            BleProfileDefinition[] profiles = BleUartProfiles.CreateConnectionProfiles();
            Exception lastError = null;
            List<string> profileFailures = new List<string>();
            // The first callback sorts each profile as unavailable, write-only or full-duplex by
            // whether TryOpenProfile succeeded and whether a notify characteristic stayed set.
            // ClearProfile releases a rejected profile, and the last callback runs the live round
            // trip. Each failure adds one reason to profileFailures for the final message.
            BleProfileDefinition best = BleProfileSelector.OpenBest(profiles, receivePreference,
                profile =>
                {
                    try
                    {
                        if (!TryOpenProfile(profile))
                        {
                            profileFailures.Add(profile.Name + ": " + lastProfileError);
                            return BleProfileOpenResult.Unavailable;
                        }
                        if (notifyCharacteristic == null)
                        {
                            profileFailures.Add(profile.Name + ": 缺少 Notify/Indicate 回传特征 · " + lastProfileError);
                            return BleProfileOpenResult.WriteOnly;
                        }
                        return BleProfileOpenResult.FullDuplex;
                    }
                    catch (Exception ex)
                    {
                        // Only the last exception is kept; it is used in the message only when no
                        // per-profile reason was recorded.
                        lastError = ex;
                        profileFailures.Add(profile.Name + ": 打开失败 · " + ex.Message);
                        return BleProfileOpenResult.Unavailable;
                    }
                }, ClearProfile,
                profile =>
                {
                    string error;
                    if (ProbeProfileRoundTrip(out error))
                        return true;
                    profileFailures.Add(profile.Name + ": " + error);
                    return false;
                });
            // The chosen profile's characteristics are still held in the fields from its open, so
            // publishing opened is all that is left to do.
            if (best != null)
            {
                profileName = best.Name;
                opened = true;
                RaiseConnectionChanged(true);
                return;
            }
            // Releases the device and any profile still held, so a failed Open leaves nothing
            // open.
            Close();
            string message = receivePreference == BleReceivePreference.Require
                ? "BLE 增强器未找到可双向通信的 UART Profile" : "未找到兼容的 BLE UART Profile";
            message += " · 设备 " + selectedDevice.AddressText + " · 助手 v35";
            if (profileFailures.Count > 0)
                throw new InvalidOperationException(message + "；逐项检测：" + String.Join("；", profileFailures.ToArray()));
            throw new InvalidOperationException(lastError == null ? message : "BLE UART Profile 打开失败：" + lastError.Message);
        }

        public void SendLine(string line) { WriteLineToCurrentProfile(line, true); }

        /// <summary>
        /// requirePublishedOpen is false only for the probe, which must write before Open has set
        /// opened. Probe writes also go through AwaitGatt, so they count against the open budget.
        /// Normal sends block on each write with no timeout.
        /// </summary>
        private void WriteLineToCurrentProfile(string line, bool requirePublishedOpen)
        {
            // Splitting happens before the lock is taken, so the lock is held only while writing.
            IList<byte[]> chunks = BleGattFraming.SplitLine(line);
            lock (writeSync)
            {
                // Checked inside the lock because Close clears the characteristics under the same
                // lock; a write can never see a half-cleared profile.
                bool deviceConnected = !closing && device != null && device.ConnectionStatus == BluetoothConnectionStatus.Connected;
                if ((requirePublishedOpen && !IsOpen) || !deviceConnected || writeCharacteristic == null)
                    throw new InvalidOperationException("BLE link is disconnected");
                GattCharacteristicProperties properties = writeCharacteristic.CharacteristicProperties;
                if ((properties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) == 0)
                    throw new InvalidOperationException("BLE UART characteristic is not writable");
                // Write-without-response is preferred whenever the characteristic supports it;
                // otherwise every chunk waits for an acknowledgement.
                GattWriteOption option = (properties & GattCharacteristicProperties.WriteWithoutResponse) != 0 ? GattWriteOption.WriteWithoutResponse : GattWriteOption.WriteWithResponse;
                for (int i = 0; i < chunks.Count; i++)
                {
                    IBuffer buffer;
                    using (DataWriter writer = new DataWriter())
                    {
                        writer.WriteBytes(chunks[i]);
                        buffer = writer.DetachBuffer();
                    }
                    GattCommunicationStatus status = requirePublishedOpen
                        ? writeCharacteristic.WriteValueAsync(buffer, option).AsTask().GetAwaiter().GetResult()
                        : AwaitGatt(() => writeCharacteristic.WriteValueAsync(buffer, option), "probe_write");
                    // A failed status on any chunk stops the line; chunks already sent are not
                    // taken back.
                    if (status != GattCommunicationStatus.Success)
                        throw new InvalidOperationException("BLE write status: " + status);
                    // The 1 ms pause falls only between chunks, and the 2 ms pause after the loop
                    // still holds the lock, so the next line cannot start at once.
                    if (i + 1 < chunks.Count)
                        Thread.Sleep(1);
                }
                Thread.Sleep(2);
            }
        }

        public void Close()
        {
            bool wasOpen;
            lock (writeSync)
            {
                // Read before opened is cleared, so ConnectionChanged(false) is raised only when a
                // published connection ends, not after a failed Open.
                wasOpen = opened;
                closing = true;
                opened = false;
                ClearProfile();
                // The field is cleared before the device is disposed, so no other reader sees a
                // disposed device. The try blocks keep one failed release from stopping the rest.
                BluetoothLEDevice device = this.device;
                this.device = null;
                if (device != null)
                {
                    try { device.ConnectionStatusChanged -= DeviceConnectionStatusChanged; }
                    catch { }
                    try { device.Dispose(); }
                    catch { }
                }
                lineAssembler.Reset();
                // Raised while writeSync is still held, so handlers run inside the lock.
                if (wasOpen) RaiseConnectionChanged(false);
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing. Close runs before the event handle is closed, which
            // clears the profile and stops further use of the probe event.
            if (disposed) return;
            Close();
            disposed = true;
            probePongReceived.Close();
        }

        private bool ProbeProfileRoundTrip(out string error)
        {
            error = String.Empty;
            if (writeCharacteristic == null || notifyCharacteristic == null) { error = "缺少可写或回传特征"; return false; }
            // The first reset and the settle pause let any notifications already in flight arrive.
            // The second reset throws away whatever they left, and only then is awaitingProbePong
            // set, so an earlier @PONG cannot count.
            awaitingProbePong = false;
            lineAssembler.Reset();
            probePongReceived.Reset();
            Thread.Sleep(ProbeSettleMilliseconds);
            lineAssembler.Reset();
            probePongReceived.Reset();
            awaitingProbePong = true;
            try
            {
                WriteLineToCurrentProfile("@PING", false);
                int budget = GattOpenRetryPolicy.RemainingBudget(OpenBudgetMilliseconds, openClock.ElapsedMilliseconds);
                // With 1000 ms of budget left the wait is 1000 ms. With 5000 ms left it is capped
                // at 1500 ms. The error text reports the wait that was actually used.
                int wait = Math.Min(ProbeReplyTimeoutMilliseconds, budget);
                if (probePongReceived.WaitOne(wait)) return true;
                error = "@PING 已写入但 " + wait.ToString() + " ms 内未收到 @PONG · " + BuildReceiveDiagnosticText();
                return false;
            }
            catch (Exception ex) { error = "@PING 活性检测失败 · " + ex.Message; return false; }
            finally
            {
                // Cleared on every path, so a late @PONG after the probe no longer sets the event.
                awaitingProbePong = false;
            }
        }

        /// <summary>
        /// Tries a profile up to three times. Each try starts by clearing any partly opened profile
        /// and stops at once when the budget is spent or the open was aborted. A retry happens only
        /// when TryOpenProfileOnce set retryProfile, with pauses of 250 ms after the first try and
        /// 500 ms after the second. The third failure returns without a pause.
        /// </summary>
        private bool TryOpenProfile(BleProfileDefinition profile)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                ClearProfile();
                if (openAborted || openClock.ElapsedMilliseconds >= OpenBudgetMilliseconds)
                {
                    lastProfileError = "GATT 打开时间预算已到；未排队新查询";
                    return false;
                }
                retryProfile = false;
                lastProfileError = String.Empty;
                if (TryOpenProfileOnce(profile))
                    return true;
                // The attempt number is added to the reason of this try, so the final message
                // shows how far retries got.
                lastProfileError += " · attempt=" + (attempt + 1).ToString();
                if (!retryProfile || attempt == 2 || closing)
                    return false;
                Thread.Sleep(250 * (attempt + 1));
            }
            return false;
        }

        /// <summary>
        /// Opens a single profile: it finds the service, prepares access, finds the write and
        /// notify characteristics by UUID and enables notify or indicate. It returns true with
        /// notifyCharacteristic left null in two cases: the profile defines no notify UUID, or the
        /// characteristic can neither notify nor indicate. If the notify characteristic is missing
        /// or its CCCD write fails, it returns true only when receiving is not required. Only the
        /// service, characteristic and CCCD failures can set retryProfile.
        /// </summary>
        private bool TryOpenProfileOnce(BleProfileDefinition profile)
        {
            ResetReceiveDiagnostics();
            // Uncached mode asks the device itself instead of using results that Windows has
            // stored.
            GattDeviceServicesResult servicesResult = AwaitGatt(() => device.GetGattServicesForUuidAsync(profile.Service, BluetoothCacheMode.Uncached), "service=" + profile.Service);
            if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
            {
                lastProfileError = GattOpenRetryPolicy.Diagnostic("service=" + profile.Service, servicesResult.Status, servicesResult.ProtocolError, servicesResult.Services.Count);
                retryProfile = GattOpenRetryPolicy.ShouldRetry(servicesResult.Status, servicesResult.Services.Count == 0, 0);
                // No service from a failed lookup is kept, so each one is disposed here.
                foreach (GattDeviceService candidateService in servicesResult.Services)
                    try { candidateService.Dispose(); } catch { }
                return false;
            }

            // Only the first matching service is used; the rest are disposed at once, since
            // ClearProfile releases only the one in the field.
            service = servicesResult.Services[0];
            for (int serviceIndex = 1; serviceIndex < servicesResult.Services.Count; serviceIndex++)
                try { servicesResult.Services[serviceIndex].Dispose(); } catch { }
            string preparationError;
            // Prepare receives the access request and the shared open as callbacks, so both also
            // run under AwaitGatt's budget and abort rules.
            if (!GattServicePreparation.Prepare(
                () => AwaitGatt(() => service.RequestAccessAsync(), "access=" + profile.Service),
                () => AwaitGatt(() => service.OpenAsync(GattSharingMode.SharedReadAndWrite), "open_shared=" + profile.Service),
                out preparationError))
            {
                lastProfileError = "service=" + profile.Service + " · " + preparationError;
                return false;
            }

            GattCharacteristicsResult characteristicsResult = AwaitGatt(() => service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached), "characteristics=" + profile.Service);
            if (characteristicsResult.Status != GattCommunicationStatus.Success || characteristicsResult.Characteristics.Count == 0)
            {
                lastProfileError = preparationError + " · " + GattOpenRetryPolicy.Diagnostic(
                    "characteristics=" + profile.Service,
                    characteristicsResult.Status,
                    characteristicsResult.ProtocolError,
                    characteristicsResult.Characteristics.Count);
                retryProfile = GattOpenRetryPolicy.ShouldRetry(characteristicsResult.Status, characteristicsResult.Characteristics.Count == 0, 0);
                return false;
            }
            // If several characteristics share a UUID, the last one in the list wins.
            foreach (GattCharacteristic characteristic in characteristicsResult.Characteristics)
            {
                if (characteristic.Uuid == profile.Write) writeCharacteristic = characteristic;
                if (characteristic.Uuid == profile.Notify) notifyCharacteristic = characteristic;
            }
            if (writeCharacteristic == null)
            {
                lastProfileError = preparationError + " · write=" + profile.Write + " · characteristic_not_found · count=" + characteristicsResult.Characteristics.Count.ToString();
                return false;
            }
            GattCharacteristicProperties writeProperties = writeCharacteristic.CharacteristicProperties;
            if ((writeProperties & (GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse)) == 0)
            {
                lastProfileError = "write=" + profile.Write + " properties=" + writeProperties.ToString() + " · characteristic_not_writable";
                return false;
            }
            // A profile with no notify UUID is complete with only a write characteristic.
            if (profile.Notify == Guid.Empty) return true;
            if (notifyCharacteristic == null)
            {
                lastProfileError = preparationError + " · notify=" + profile.Notify + " · characteristic_not_found · count=" + characteristicsResult.Characteristics.Count.ToString();
                return receivePreference != BleReceivePreference.Require;
            }
            GattCharacteristicProperties notifyProperties = notifyCharacteristic.CharacteristicProperties;
            GattClientCharacteristicConfigurationDescriptorValue descriptor;
            if ((notifyProperties & GattCharacteristicProperties.Notify) != 0)
                descriptor = GattClientCharacteristicConfigurationDescriptorValue.Notify;
            else if ((notifyProperties & GattCharacteristicProperties.Indicate) != 0)
                descriptor = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            else
            {
                lastProfileError = "notify=" + profile.Notify + " properties=" + notifyProperties.ToString() + " · missing_notify_indicate";
                // Cleared so the selector sees this profile as write-only and nothing waits for
                // notifications from it.
                notifyCharacteristic = null;
                return true;
            }
            // The handler is attached before the CCCD write, so no notification sent right after
            // enabling is missed.
            notifyCharacteristic.ValueChanged += NotifyCharacteristicValueChanged;
            GattCommunicationStatus notifyResult = AwaitGatt(() => notifyCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(descriptor), "CCCD");
            if (notifyResult != GattCommunicationStatus.Success)
            {
                // Detached and cleared on a failed CCCD write, so the profile counts as write-only
                // when receiving is optional.
                notifyCharacteristic.ValueChanged -= NotifyCharacteristicValueChanged;
                notifyCharacteristic = null;
                lastProfileError = GattOpenRetryPolicy.Diagnostic("CCCD", notifyResult, null, 0);
                retryProfile = GattOpenRetryPolicy.ShouldRetry(notifyResult, false, 0);
                return receivePreference != BleReceivePreference.Require;
            }
            return true;
        }

        /// <summary>
        /// Releases the current profile's characteristics and service and drops partial receive
        /// data. It runs between profile attempts, for rejected profiles and from Close. The fields
        /// are cleared before the service is released, so the notification handler stops accepting
        /// data first.
        /// </summary>
        private void ClearProfile()
        {
            awaitingProbePong = false;
            GattCharacteristic notify = this.notifyCharacteristic;
            this.notifyCharacteristic = null;
            this.writeCharacteristic = null;
            if (notify != null)
            {
                try { notify.ValueChanged -= NotifyCharacteristicValueChanged; }
                catch { }
            }
            GattDeviceService service = this.service;
            this.service = null;
            if (service != null)
            {
                try { service.Dispose(); }
                catch { }
            }
            lineAssembler.Reset();
        }

        private void ResetReceiveDiagnostics()
        {
            Interlocked.Exchange(ref notificationByteCount, 0L);
            Interlocked.Exchange(ref notificationFragmentCount, 0);
            Interlocked.Exchange(ref notificationLineCount, 0);
            lineAssembler.Reset();
        }

        /// <summary>
        /// Reports bytes, fragments, full lines and leftover characters with no line break yet.
        /// This text is added to a failed probe's error.
        /// </summary>
        private string BuildReceiveDiagnosticText()
        {
            return "通知 " + NotificationByteCount.ToString() + " 字节/" +
                NotificationFragmentCount.ToString() + " 片段/" +
                NotificationLineCount.ToString() + " 行 · 未换行 " +
                PendingReceiveCharacterCount.ToString() + " 字符";
        }

        private void NotifyCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                GattCharacteristic currentNotify = notifyCharacteristic;
                if (sender == null || currentNotify == null || sender.Uuid != currentNotify.Uuid) return;
                if (args == null || args.CharacteristicValue == null) return;
                byte[] bytes;
                using (DataReader reader = DataReader.FromBuffer(args.CharacteristicValue))
                {
                    // Reads the whole notification payload; one notification can hold part of a
                    // line or several lines.
                    bytes = new byte[reader.UnconsumedBufferLength];
                    reader.ReadBytes(bytes);
                }
                Interlocked.Add(ref notificationByteCount, bytes.Length);
                Interlocked.Increment(ref notificationFragmentCount);
                IList<string> lines = lineAssembler.Append(bytes);
                if (lines.Count > 0)
                    Interlocked.Add(ref notificationLineCount, lines.Count);
                for (int i = 0; i < lines.Count; i++)
                {
                    if (awaitingProbePong && String.Equals(lines[i], "@PONG", StringComparison.OrdinalIgnoreCase))
                        probePongReceived.Set();
                    Action<string> handler = LineReceived;
                    if (handler != null) handler(lines[i]);
                }
            }
            catch (Exception ex)
            {
                // Errors thrown by a LineReceived handler end up here as well, and they are
                // reported only when no Close is under way.
                if (!closing) RaiseError("BLE notification read failed: " + ex.Message);
            }
        }

        private void DeviceConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Ignored while closing, so the disconnect that Close causes raises no error. An
            // unexpected drop clears opened, and the next Open then reconnects from scratch.
            if (!closing && sender != null && sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                opened = false;
                RaiseConnectionChanged(false);
                RaiseError("BLE link disconnected");
            }
        }

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe on another thread cannot leave
        /// a null delegate between the check and the call.
        /// </summary>
        private void RaiseError(String message) { Action<String> handler = TransportError; if (handler != null) handler(message); }
        private void RaiseConnectionChanged(bool connected) { Action<Boolean> handler = ConnectionChanged; if (handler != null) handler(connected); }
    }
}
