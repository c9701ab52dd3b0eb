// STAND-IN, not the real API: the Windows Runtime Bluetooth LE API (the Windows Bluetooth stack, its
// radio and the BLE devices around it) for builds off Windows, where src/RALVOVAN.BleBridge.csproj
// compiles this file instead of referencing Microsoft.Windows.SDK.Contracts. It declares only the
// types and members that src/ uses, over a simulated radio. The radio's peripherals are read from
// the text file that the environment variable BLE_STANDIN_DEVICES names, one a line:
//   ADDRESS12|rssi|name|service uuid|write characteristic uuid|notify characteristic uuid
// An empty notify uuid means the peripheral has none; a write uuid equal to the notify uuid is one
// characteristic that does both. No file named, or none there: the radio is off. Each peripheral is
// a UART that answers @PING with @PONG and sends every other line back as it came.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// Every operation here is complete before it is returned, and every status comes from the
    /// device list file, unlike Windows, where these calls run against the radio asynchronously. A
    /// write reaches the owning BluetoothLEDevice, which answers whole lines through the
    /// characteristic whose notifications were enabled last, on a chain of thread-pool
    /// continuations.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        void Cancel();
    }

    /// <summary>
    /// The simulated radio answers at once, so every operation is already complete.
    /// </summary>
    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        public CompletedOperation(TResult result) { Task = System.Threading.Tasks.Task.FromResult(result); }
        public Task<TResult> Task { get; private set; }
        public void Cancel() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            // Only a CompletedOperation can become a task here; any other IAsyncOperation throws
            // InvalidCastException, unlike the Windows extension, which wraps any operation.
            return ((CompletedOperation<TResult>)source).Task;
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public byte[] Bytes { get; private set; }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream data = new MemoryStream();
        public void WriteBytes(byte[] value) { data.Write(value, 0, value.Length); }
        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(data.ToArray());
            data.SetLength(0);
            return buffer;
        }
        public void Dispose() { data.Dispose(); }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] data;
        private int position;
        private DataReader(byte[] data) { this.data = data; }
        /// <summary>
        /// Only buffers made by this file's DataWriter or notifications can be read; any other
        /// IBuffer throws InvalidCastException, unlike Windows, which reads any buffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) { return new DataReader(((ByteBuffer)buffer).Bytes); }
        public uint UnconsumedBufferLength { get { return (uint)(data.Length - position); } }
        public void ReadBytes(byte[] value)
        {
            Buffer.BlockCopy(data, position, value, 0, value.Length);
            position += value.Length;
        }
        public void Dispose() { }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError,
        DisabledByPolicy, NotSupported, DisabledByUser, ConsentRequired, TransportNotSupported
    }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Uncached }

    /// <summary>
    /// One line of the device list file.
    /// </summary>
    internal sealed class StandInPeripheral
    {
        public ulong Address;
        public short Rssi;
        public string Name;
        public Guid Service;
        public Guid Write;
        public Guid Notify;

        /// <summary>
        /// Null when the radio is off: BLE_STANDIN_DEVICES is unset or names no file.
        /// </summary>
        public static IList<StandInPeripheral> Load()
        {
            string path = Environment.GetEnvironmentVariable("BLE_STANDIN_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            List<StandInPeripheral> peripherals = new List<StandInPeripheral>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] fields = line.Split('|');
                if (fields.Length != 6) throw new FormatException("BLE_STANDIN_DEVICES line needs 6 fields: " + line);
                peripherals.Add(new StandInPeripheral
                {
                    Address = ulong.Parse(fields[0].Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture),
                    Rssi = short.Parse(fields[1].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
                    Name = fields[2].Trim(),
                    Service = new Guid(fields[3].Trim()),
                    Write = new Guid(fields[4].Trim()),
                    Notify = fields[5].Trim().Length == 0 ? Guid.Empty : new Guid(fields[5].Trim())
                });
            }
            return peripherals;
        }
    }

    /// <summary>
    /// A connected peripheral. Its UART puts written bytes together into lines and answers each
    /// one through the characteristic whose notifications were enabled last.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly StandInPeripheral peripheral;
        private readonly object uartSync = new object();
        private readonly MemoryStream pending = new MemoryStream();
        private GattCharacteristic notifying;
        private Task outgoing = Task.FromResult(0);

        private BluetoothLEDevice(StandInPeripheral peripheral)
        {
            this.peripheral = peripheral;
            ConnectionStatus = BluetoothConnectionStatus.Connected;
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            IList<StandInPeripheral> peripherals = StandInPeripheral.Load() ?? new StandInPeripheral[0];
            foreach (StandInPeripheral peripheral in peripherals)
                if (peripheral.Address == bluetoothAddress)
                    return new CompletedOperation<BluetoothLEDevice>(new BluetoothLEDevice(peripheral));
            return new CompletedOperation<BluetoothLEDevice>(null);
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        /// <summary>
        /// The simulated link never drops, so the event is never raised.
        /// </summary>
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged { add { } remove { } }

        /// <summary>
        /// The cache mode is ignored and the services always come from the device list, unlike
        /// Windows, where Uncached makes the query go to the peripheral itself.
        /// GetCharacteristicsAsync ignores it the same way.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            List<GattDeviceService> services = new List<GattDeviceService>();
            if (serviceUuid == peripheral.Service) services.Add(new GattDeviceService(CreateCharacteristics()));
            return new CompletedOperation<GattDeviceServicesResult>(new GattDeviceServicesResult(services));
        }

        private List<GattCharacteristic> CreateCharacteristics()
        {
            const GattCharacteristicProperties writable = GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse;
            List<GattCharacteristic> characteristics = new List<GattCharacteristic>();
            if (peripheral.Write == peripheral.Notify)
                characteristics.Add(new GattCharacteristic(this, peripheral.Write, writable | GattCharacteristicProperties.Notify));
            else
            {
                characteristics.Add(new GattCharacteristic(this, peripheral.Write, writable));
                if (peripheral.Notify != Guid.Empty)
                    characteristics.Add(new GattCharacteristic(this, peripheral.Notify, GattCharacteristicProperties.Notify));
            }
            return characteristics;
        }

        internal void EnableNotifications(GattCharacteristic characteristic)
        {
            lock (uartSync) notifying = characteristic;
        }

        internal void Receive(byte[] bytes)
        {
            lock (uartSync)
            {
                foreach (byte value in bytes)
                {
                    if (value != (byte)'\n') { pending.WriteByte(value); continue; }
                    byte[] line = pending.ToArray();
                    pending.SetLength(0);
                    string text = Encoding.UTF8.GetString(line).TrimEnd('\r');
                    byte[] answer = text == "@PING" ? Encoding.UTF8.GetBytes("@PONG") : line;
                    if (notifying != null) Answer(notifying, answer);
                }
            }
        }

        /// <summary>
        /// Notifications carry at most 20 bytes and go out in order, off the writer's thread.
        /// </summary>
        private void Answer(GattCharacteristic characteristic, byte[] line)
        {
            byte[] data = new byte[line.Length + 1];
            Buffer.BlockCopy(line, 0, data, 0, line.Length);
            data[line.Length] = (byte)'\n';
            for (int offset = 0; offset < data.Length; offset += 20)
            {
                byte[] piece = new byte[Math.Min(20, data.Length - offset)];
                Buffer.BlockCopy(data, offset, piece, 0, piece.Length);
                outgoing = outgoing.ContinueWith(delegate { characteristic.RaiseValueChanged(piece); }, TaskScheduler.Default);
            }
        }

        public void Dispose()
        {
            lock (uartSync)
            {
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                notifying = null;
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Active }

    public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopped, Aborted }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
        public IList<Guid> ServiceUuids { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        public BluetoothError Error { get; internal set; }
    }

    /// <summary>
    /// Once started, raises Received for every listed peripheral every 100 ms until Stop. With
    /// the radio off it stops by itself with RadioNotAvailable.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private readonly object sync = new object();
        private Timer timer;

        /// <summary>
        /// ScanningMode is stored and never read here; in Windows, Active also asks advertisers for
        /// their scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            IList<StandInPeripheral> peripherals = StandInPeripheral.Load();
            lock (sync)
            {
                Status = BluetoothLEAdvertisementWatcherStatus.Started;
                if (peripherals != null) timer = new Timer(delegate { Advertise(peripherals); }, null, 0, 100);
            }
            if (peripherals == null)
                ThreadPool.QueueUserWorkItem(delegate { Finish(BluetoothLEAdvertisementWatcherStatus.Aborted, BluetoothError.RadioNotAvailable); });
        }

        public void Stop() { Finish(BluetoothLEAdvertisementWatcherStatus.Stopped, BluetoothError.Success); }

        private void Advertise(IList<StandInPeripheral> peripherals)
        {
            foreach (StandInPeripheral peripheral in peripherals)
            {
                TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> handler = Received;
                if (Status != BluetoothLEAdvertisementWatcherStatus.Started || handler == null) return;
                handler(this, new BluetoothLEAdvertisementReceivedEventArgs
                {
                    BluetoothAddress = peripheral.Address,
                    RawSignalStrengthInDBm = peripheral.Rssi,
                    Advertisement = new BluetoothLEAdvertisement { LocalName = peripheral.Name, ServiceUuids = new[] { peripheral.Service } }
                });
            }
        }

        private void Finish(BluetoothLEAdvertisementWatcherStatus status, BluetoothError error)
        {
            lock (sync)
            {
                if (Status != BluetoothLEAdvertisementWatcherStatus.Started) return;
                Status = status;
                if (timer != null) timer.Dispose();
            }
            TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> handler = Stopped;
            if (handler != null) handler(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs { Error = error });
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    public enum GattOpenStatus { Success, AlreadyOpened, SharingViolation }

    public enum GattSharingMode { SharedReadAndWrite }

    [Flags]
    public enum GattCharacteristicProperties : uint { WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32 }

    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public enum GattClientCharacteristicConfigurationDescriptorValue { Notify = 1, Indicate = 2 }

    public sealed class GattReadResult { }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) { Services = services; }
        /// <summary>
        /// Status is always Success and ProtocolError is always null, unlike Windows, where they
        /// report how the GATT request ended.
        /// </summary>
        public GattCommunicationStatus Status { get { return GattCommunicationStatus.Success; } }
        public byte? ProtocolError { get { return null; } }
        public IReadOnlyList<GattDeviceService> Services { get; private set; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) { Characteristics = characteristics; }
        public GattCommunicationStatus Status { get { return GattCommunicationStatus.Success; } }
        public byte? ProtocolError { get { return null; } }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    /// <summary>
    /// Access and the shared open are always granted.
    /// </summary>
    public sealed class GattDeviceService : IDisposable
    {
        private readonly IReadOnlyList<GattCharacteristic> characteristics;
        internal GattDeviceService(IReadOnlyList<GattCharacteristic> characteristics) { this.characteristics = characteristics; }
        public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync() { return new CompletedOperation<DeviceAccessStatus>(DeviceAccessStatus.Allowed); }
        public IAsyncOperation<GattOpenStatus> OpenAsync(GattSharingMode sharingMode) { return new CompletedOperation<GattOpenStatus>(GattOpenStatus.Success); }
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return new CompletedOperation<GattCharacteristicsResult>(new GattCharacteristicsResult(characteristics));
        }
        public void Dispose() { }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties)
        {
            this.device = device;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                return new CompletedOperation<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
            // The write option is ignored and the bytes are handed over at once. In Windows,
            // WriteWithResponse waits for the peripheral to confirm the write, and
            // WriteWithoutResponse does not.
            device.Receive(((ByteBuffer)value).Bytes);
            return new CompletedOperation<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // The descriptor value is ignored, and the write always succeeds by making this
            // characteristic the one that carries answers. Windows instead writes the value to the
            // peripheral's configuration descriptor and returns the status that comes back.
            device.EnableNotifications(this);
            return new CompletedOperation<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }

        internal void RaiseValueChanged(byte[] bytes)
        {
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler = ValueChanged;
            if (handler != null) handler(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(bytes) });
        }
    }
}
