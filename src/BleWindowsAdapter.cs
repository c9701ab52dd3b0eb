/*
 * Implements BLE device discovery and connection on Windows. Scan runs an active advertisement
 * watcher for a bounded time, keeps only advertisers that list a known UART service UUID or whose
 * name matches a fixed set of fragments, and records up to nine recent signal readings per
 * address. After the watcher is stopped, the scan either throws with a Chinese user-facing message
 * from BleScanDiagnostics or returns the devices ranked by median signal strength. Connect opens a
 * WindowsBleConnection and disposes it if opening fails. BleProfileSelector holds the order in
 * which firmware profiles are tried against a device and when a write-only profile is acceptable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace RALVOVAN.BleBridge
{
    internal static class BleScanDiagnostics
    {
        /// <summary>
        /// Maps the error reported when the watcher stopped by itself to a user-facing message;
        /// Success still yields a message because Scan calls this only for a stop it did not
        /// request, and unlisted codes are shown by their numeric value.
        /// </summary>
        public static string DescribeWatcherStop(BluetoothError error)
        {
            switch (error)
            {
                case BluetoothError.RadioNotAvailable:
                    return "蓝牙扫描已中止：蓝牙开关处于关闭状态，或电脑没有可用的 BLE 适配器。";
                case BluetoothError.NotSupported:
                    return "蓝牙扫描已中止：当前蓝牙适配器或驱动不支持 BLE GATT。";
                case BluetoothError.DeviceNotConnected:
                    return "蓝牙扫描已中止：蓝牙适配器未就绪，请重新插拔适配器并检查驱动。";
                case BluetoothError.ResourceInUse:
                    return "蓝牙扫描已中止：蓝牙资源正被其他程序占用，请关闭其他蓝牙控制程序后重试。";
                case BluetoothError.DisabledByPolicy:
                    return "蓝牙扫描已中止：蓝牙已被 Windows 或企业策略禁用，请检查系统策略。";
                case BluetoothError.TransportNotSupported:
                    return "蓝牙扫描已中止：当前适配器不支持 Bluetooth Low Energy 传输。";
                case BluetoothError.DisabledByUser:
                    return "蓝牙扫描已中止：蓝牙已在 Windows 设置中关闭，请先开启蓝牙。";
                case BluetoothError.ConsentRequired:
                    return "蓝牙扫描已中止：Windows 要求蓝牙访问授权，请在系统隐私与蓝牙设置中允许桌面应用访问。";
                case BluetoothError.Success:
                    return "蓝牙扫描被系统提前停止，请重启蓝牙开关并检查适配器驱动。";
                case BluetoothError.OtherError:
                    return "蓝牙扫描已中止：Windows 蓝牙服务返回未知错误，请重启蓝牙开关或电脑后重试。";
                default:
                    return "蓝牙扫描已中止：Windows 返回蓝牙错误代码 " + ((int)error).ToString() +
                        "，请检查蓝牙开关、适配器驱动和系统策略。";
            }
        }
        /// <summary>
        /// The exception detail is appended after a fixed message only when it is not blank.
        /// </summary>
        public static string DescribeStartException(string detail)
        {
            string suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " 详情：" + detail.Trim();
            return "蓝牙扫描启动失败，请检查蓝牙开关、BLE 适配器、驱动和 Windows 蓝牙服务。" + suffix;
        }
    }

    internal sealed class WindowsBleAdapter : IBleAdapter
    {
        /// <summary>
        /// Per-address accumulator filled by the Received handler under the scan's lock; Samples
        /// holds at most the nine latest readings.
        /// </summary>
        private sealed class ScanRecord
        {
            public ulong Address;
            public string Name;
            public readonly List<short> Samples = new List<short>();
        }
        /// <summary>
        /// The handlers and the code after the wait share records, unexpectedStop and stopError, so
        /// every access to them takes the same sync lock.
        /// </summary>
        public IList<BleDeviceInfo> Scan(int durationMilliseconds)
        {
            object sync = new object();
            Dictionary<ulong, ScanRecord> records = new Dictionary<ulong, ScanRecord>();
            BluetoothLEAdvertisementWatcher watcher = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            ManualResetEvent watcherStopped = new ManualResetEvent(false);
            // Stays 0 until the finally block sets it to 1 just before Stop, letting the Stopped
            // handler tell a requested stop from one the system caused.
            int stopRequested = 0;
            bool unexpectedStop = false;
            BluetoothError stopError = BluetoothError.Success;
            Exception startException = null;
            Windows.Foundation.TypedEventHandler<BluetoothLEAdvertisementWatcher,
                Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementReceivedEventArgs>
                receivedHandler =
                new Windows.Foundation.TypedEventHandler<BluetoothLEAdvertisementWatcher,
                    Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementReceivedEventArgs>(
                        (BluetoothLEAdvertisementWatcher sender, Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementReceivedEventArgs args) =>
                {
                    try
                    {
                        string name = args.Advertisement == null ? string.Empty : args.Advertisement.LocalName;
                        bool knownService = false;
                        if (args.Advertisement != null)
                        {
                            foreach (Guid service in args.Advertisement.ServiceUuids)
                                if (BleUartProfiles.IsKnownService(service)) { knownService = true; break; }
                        }
                        // Advertisements that list no known service and have no matching name are
                        // ignored, so unrelated devices never get a record.
                        if (!knownService && !LooksLikeTargetName(name)) return;
                        short rssi = args.RawSignalStrengthInDBm;
                        // Drops readings of 0 dBm or more and below -127 dBm, so only values from
                        // -127 through -1 enter the median.
                        if (rssi >= 0 || rssi < -127) return;
                        lock (sync)
                        {
                            ScanRecord record;
                            if (!records.TryGetValue(args.BluetoothAddress, out record))
                            {
                                record = new ScanRecord { Address = args.BluetoothAddress, Name = name };
                                records.Add(args.BluetoothAddress, record);
                            }
                            // A later advertisement with a non-blank name replaces the stored
                            // name, while a blank one keeps the earlier name.
                            if (!string.IsNullOrWhiteSpace(name)) record.Name = name;
                            record.Samples.Add(rssi);
                            // Removing the oldest entry keeps a sliding window of the nine most
                            // recent readings.
                            if (record.Samples.Count > 9) record.Samples.RemoveAt(0);
                        }
                    }
                    catch {}
                });
            Windows.Foundation.TypedEventHandler<BluetoothLEAdvertisementWatcher,
                Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcherStoppedEventArgs>
                stoppedHandler =
                new Windows.Foundation.TypedEventHandler<BluetoothLEAdvertisementWatcher,
                    Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcherStoppedEventArgs>(
                        (BluetoothLEAdvertisementWatcher sender, Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcherStoppedEventArgs args) =>
                {
                    // CompareExchange with equal values is an atomic read; a stop seen before the
                    // finally block runs is recorded as unexpected, with a null argument treated
                    // as OtherError.
                    if (Interlocked.CompareExchange(ref stopRequested, 0, 0) == 0)
                    {
                        lock (sync)
                        {
                            unexpectedStop = true;
                            stopError = args == null ? BluetoothError.OtherError : args.Error;
                        }
                    }
                    // The event may already be closed when a late Stopped callback arrives after
                    // cleanup, hence the ignored ObjectDisposedException.
                    try { watcherStopped.Set(); }
                    catch (ObjectDisposedException) { }
                });
            watcher.Received += receivedHandler;
            watcher.Stopped += stoppedHandler;
            try
            {
                watcher.Start();
                // The wait is clamped to 1200..8000 ms: 500 gives 1200, 20000 gives 8000, and 3000
                // stays 3000.
                int wait = Math.Max(1200, Math.Min(8000, durationMilliseconds));
                // The event is only set by the Stopped handler, so being signalled before the wait
                // ends means the watcher stopped early, which always fails the scan.
                if (watcherStopped.WaitOne(wait))
                {
                    lock (sync) { if (!unexpectedStop) unexpectedStop = true; }
                }
                else if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
                {
                    // A watcher that reports Aborted without a Stopped callback is also a failure;
                    // a still-Success error is replaced with OtherError so the message reports an
                    // error.
                    lock (sync)
                    {
                        unexpectedStop = true;
                        if (stopError == BluetoothError.Success) stopError = BluetoothError.OtherError;
                    }
                }
            }
            catch (Exception ex) { startException = ex; }
            finally
            {
                // Setting the flag before Stop makes the Stopped callback caused by this call
                // count as expected.
                Interlocked.Exchange(ref stopRequested, 1);
                try { watcher.Stop(); } catch {}
                try { watcher.Received -= receivedHandler; } catch {}
                try { watcher.Stopped -= stoppedHandler; } catch {}
                // Close disposes the wait handle, which is why the Stopped handler guards its Set
                // call.
                watcherStopped.Close();
            }
            // Any exception from the try block is reported as a start failure, keeping the
            // original exception as the inner one.
            if (startException != null)
                throw new InvalidOperationException(
                    BleScanDiagnostics.DescribeStartException(startException.Message),
                    startException);
            lock (sync)
            {
                if (unexpectedStop)
                    throw new InvalidOperationException(
                        BleScanDiagnostics.DescribeWatcherStop(stopError));
            }
            lock (sync)
            {
                // Each record has at least one sample because it is created only when a reading is
                // added; blank names become "BLE UART", and devices are sorted by strongest median
                // first, then by name ignoring case.
                return records.Values.Select(record => new BleDeviceInfo
                {
                    Address = record.Address,
                    Name = string.IsNullOrWhiteSpace(record.Name) ? "BLE UART" : record.Name.Trim(),
                    Rssi = Median(record.Samples)
                }).OrderByDescending(device => device.Rssi)
                  .ThenBy(device => device.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
        /// <summary>
        /// The caller receives only a connection whose Open succeeded; on failure the partly opened
        /// connection is disposed before the exception is rethrown.
        /// </summary>
        public IBleConnection Connect(BleDeviceInfo device, BleReceivePreference receivePreference)
        {
            if (device == null) throw new ArgumentNullException("device");
            WindowsBleConnection connection = new WindowsBleConnection(device, receivePreference);
            try { connection.Open(); return connection; }
            catch { connection.Dispose(); throw; }
        }
        /// <summary>
        /// Substring match ignoring case; the Chinese fragment is searched in the untrimmed name
        /// with OrdinalIgnoreCase and the others in the trimmed lower-case name, and a blank name
        /// never matches.
        /// </summary>
        private static bool LooksLikeTargetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string lower = name.Trim().ToLowerInvariant();
            return name.IndexOf("机械纪元", StringComparison.OrdinalIgnoreCase) >= 0
                   || lower.Contains("mechanical")
                   || lower.Contains("enhancer")
                   || lower.Contains("tcode")
                   || lower.Contains("osr")
                   || lower.Contains("sr6")
                   || lower.Contains("esp32")
                   || lower.Contains("uart")
                   || lower.Contains("hm-10")
                   || lower.Contains("bt05")
                   || lower.Contains("bt-05")
                   || lower.Contains("at-09")
                   || lower.Contains("jdy")
                   || lower.Contains("cc41");
        }
        /// <summary>
        /// Returns -127 for no samples. For an even count the two middle values are averaged with
        /// integer division, which truncates toward zero: sorted [-80, -70, -65, -60] gives (-70 +
        /// -65) / 2 = -67.
        /// </summary>
        private static short Median(IList<short> values)
        {
            if (values == null || values.Count == 0) return -127;
            short[] sorted = values.OrderBy(value => value).ToArray();
            int mid = sorted.Length / 2;
            return sorted.Length % 2 == 1 ? sorted[mid] : (short)((sorted[mid - 1] + sorted[mid]) / 2);
        }
    }
    /// <summary>
    /// Names one firmware profile by its service and the characteristics used for writing and
    /// notifications; Write and Notify may be the same UUID, and Guid.Empty as Notify marks a
    /// profile with no notify characteristic.
    /// </summary>
    internal sealed class BleProfileDefinition
    {
        public string Name;
        public Guid Service;
        public Guid Write;
        public Guid Notify;
    }

    /// <summary>
    /// Backend-independent firmware-profile preference policy.
    /// </summary>
    internal static class BleProfileSelector
    {
        /// <summary>
        /// Passes no verifier, so a FullDuplex result is accepted without proof under every
        /// preference.
        /// </summary>
        public static BleProfileDefinition OpenBest(
            IList<BleProfileDefinition> profiles,
            BleReceivePreference receivePreference,
            Func<BleProfileDefinition, BleProfileOpenResult> openProfile,
            Action clearProfile)
        {
            return OpenBest(profiles, receivePreference, openProfile, clearProfile, null);
        }

        /// <summary>
        /// Profiles are tried in list order. clearProfile runs after every candidate that is not
        /// returned, including failed ones. Require never returns a write-only profile.
        /// AllowWriteOnly returns the first profile that opens in either mode. Prefer prefers any
        /// FullDuplex profile and falls back to write-only ones only after all have been tried.
        /// Returns null when nothing qualifies.
        /// </summary>
        public static BleProfileDefinition OpenBest(
            IList<BleProfileDefinition> profiles,
            BleReceivePreference receivePreference,
            Func<BleProfileDefinition, BleProfileOpenResult> openProfile,
            Action clearProfile,
            Func<BleProfileDefinition, bool> verifyFullDuplex)
        {
            if (profiles == null) throw new ArgumentNullException("profiles");
            if (openProfile == null) throw new ArgumentNullException("openProfile");
            if (clearProfile == null) throw new ArgumentNullException("clearProfile");
            // Filled only under Prefer; it keeps candidates that opened write-only so they can be
            // retried after all profiles have been checked for full duplex.
            List<BleProfileDefinition> writeOnlyCandidates = new List<BleProfileDefinition>();
            for (int index = 0; index < profiles.Count; index++)
            {
                BleProfileDefinition candidate = profiles[index];
                BleProfileOpenResult result = openProfile(candidate);
                if (result == BleProfileOpenResult.FullDuplex)
                {
                    // verifyFullDuplex is consulted only under Require; under Prefer and
                    // AllowWriteOnly the first FullDuplex result is returned at once.
                    if (receivePreference != BleReceivePreference.Require ||
                        verifyFullDuplex == null || verifyFullDuplex.Invoke(candidate))
                        return candidate;
                    // A notify setup that reports success but receives no proof
                    // is still not usable when receive was explicitly requested.
                    // Clear it and try the next profile.
                }
                if (result == BleProfileOpenResult.WriteOnly)
                {
                    if (receivePreference == BleReceivePreference.AllowWriteOnly) return candidate;
                    // Prefer only records the write-only profile here. It has been cleared below, so
                    // the fallback pass must open it again.
                    if (receivePreference == BleReceivePreference.Prefer) writeOnlyCandidates.Add(candidate);
                }
                // Under Require, write-only and unverified profiles reach this point and are
                // cleared, so Require returns only a verified or unverified-by-default FullDuplex
                // profile or null.
                clearProfile();
            }
            // Fallback pass for Prefer. Write-only candidates are reopened in their original order.
            if (receivePreference == BleReceivePreference.Prefer)
            {
                // With profiles [A write-only, C unavailable] under Prefer, the first pass records
                // and clears A, clears C, and this pass reopens A and returns it.
                for (int index = 0; index < writeOnlyCandidates.Count; index++)
                {
                    BleProfileDefinition candidate = writeOnlyCandidates[index];
                    BleProfileOpenResult result = openProfile(candidate);
                    // On reopening any result other than Unavailable is accepted, including
                    // FullDuplex, since the candidate is already known to be usable for writing.
                    if (result != BleProfileOpenResult.Unavailable) return candidate;
                    clearProfile();
                }
            }
            // Reached when no profile opened in an acceptable mode; each opened candidate has
            // already been cleared, so no profile stays open.
            return null;
        }
    }
}
