// Stand-in for the Windows Bluetooth LE API (WinRT): the PC's Bluetooth radio and one BLE-MIDI
// peripheral in range (the phone app with its BLE-MIDI service on).
//
// How it is driven:
// - The peripheral exists when the environment variable BLE_STANDIN_DEVICE holds its name; without
//   it the radio finds nothing. While a watcher is started, the peripheral advertises about once a
//   second: a fixed address, that name, and the BLE-MIDI service.
// - Once the MIDI characteristic's notifications are switched on, every UDP datagram that arrives on
//   127.0.0.1 (port from BLE_STANDIN_PORT, default 5950) is raised as one notification carrying the
//   datagram's bytes, i.e. one BLE-MIDI packet (header, timestamp, MIDI bytes).
// - Disposing the service (or the device that owns it) closes the listener and frees the port.
// Only the members the receiver uses are here.

using System.Net;
using System.Net.Sockets;

namespace Windows.Foundation
{
    /// <summary>A pending result; the receiver only ever turns it into a Task.</summary>
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class TaskOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public Task<TResult> AsTask() => task;

        public static IAsyncOperation<TResult> Done(TResult result) =>
            new TaskOperation<TResult>(Task.FromResult(result));
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes, as delivered with a notification.</summary>
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;
    }

    public sealed class DataReader
    {
        private readonly byte[] _bytes;
        private int _pos;

        private DataReader(byte[] bytes) => _bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

        public uint UnconsumedBufferLength => (uint)(_bytes.Length - _pos);

        public void ReadBytes(byte[] value)
        {
            if (value.Length > _bytes.Length - _pos) throw new InvalidOperationException("Not enough data in the buffer.");
            Array.Copy(_bytes, _pos, value, 0, value.Length);
            _pos += value.Length;
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Foundation;

    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    /// <summary>The one peripheral in range, if any.</summary>
    internal static class StandInPeripheral
    {
        public const ulong Address = 0x5A3C7E1102B4UL;
        public static readonly Guid MidiService = new("03B80E5A-EDE8-4B33-A751-6CE34EC4C700");
        public static readonly Guid MidiCharacteristic = new("7772E5DB-3868-4112-A1A9-F2669D106BF3");

        /// <summary>The peripheral's name, or null when there is no peripheral.</summary>
        public static string? Name =>
            Environment.GetEnvironmentVariable("BLE_STANDIN_DEVICE") is { Length: > 0 } n ? n : null;

        public static int Port =>
            int.TryParse(Environment.GetEnvironmentVariable("BLE_STANDIN_PORT"), out var p) ? p : 5950;
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly List<GattDeviceService> _services = [];

        private BluetoothLEDevice(string name) => Name = name;

        public string Name { get; }

        /// <summary>The stand-in link never drops.</summary>
        public BluetoothConnectionStatus ConnectionStatus => BluetoothConnectionStatus.Connected;

        /// <summary>Never raised: the stand-in link never drops.</summary>
        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged { add { } remove { } }

        /// <summary>The peripheral's device for its address; null for any other address.</summary>
        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var name = StandInPeripheral.Name;
            return TaskOperation<BluetoothLEDevice?>.Done(
                bluetoothAddress == StandInPeripheral.Address && name is not null ? new BluetoothLEDevice(name) : null);
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            var found = new List<GattDeviceService>();
            if (serviceUuid == StandInPeripheral.MidiService)
            {
                var service = new GattDeviceService();
                lock (_services) _services.Add(service);
                found.Add(service);
            }
            return TaskOperation<GattDeviceServicesResult>.Done(new GattDeviceServicesResult(GattCommunicationStatus.Success, found));
        }

        public void Dispose()
        {
            GattDeviceService[] services;
            lock (_services) { services = [.. _services]; _services.Clear(); }
            foreach (var s in services) s.Dispose();
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    using Windows.Foundation;

    public enum BluetoothLEScanningMode { Passive, Active }

    public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopping, Stopped, Aborted }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; } = "";
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; } = new();
    }

    /// <summary>The radio scanning: while started, the peripheral (if any) is heard about once a second.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private readonly object _lock = new();
        private Timer? _timer;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        public void Start()
        {
            lock (_lock)
            {
                if (Status == BluetoothLEAdvertisementWatcherStatus.Started) return;
                Status = BluetoothLEAdvertisementWatcherStatus.Started;
                _timer = new Timer(_ => Advertise(), null, TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1));
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
                Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            }
        }

        private void Advertise()
        {
            if (Status != BluetoothLEAdvertisementWatcherStatus.Started) return;
            var name = StandInPeripheral.Name;
            if (name is null) return;
            var args = new BluetoothLEAdvertisementReceivedEventArgs
            {
                BluetoothAddress = StandInPeripheral.Address,
                RawSignalStrengthInDBm = -55,
            };
            args.Advertisement.LocalName = name;
            args.Advertisement.ServiceUuids.Add(StandInPeripheral.MidiService);
            try { Received?.Invoke(this, args); } catch { }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status) => Status = status;

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;

        public IBuffer CharacteristicValue { get; }
    }

    /// <summary>The BLE-MIDI service; disposing it closes its characteristic's listener.</summary>
    public sealed class GattDeviceService : IDisposable
    {
        private readonly List<GattCharacteristic> _characteristics = [];

        internal GattDeviceService() { }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            var found = new List<GattCharacteristic>();
            if (characteristicUuid == StandInPeripheral.MidiCharacteristic)
            {
                var ch = new GattCharacteristic();
                lock (_characteristics) _characteristics.Add(ch);
                found.Add(ch);
            }
            return TaskOperation<GattCharacteristicsResult>.Done(new GattCharacteristicsResult(GattCommunicationStatus.Success, found));
        }

        public void Dispose()
        {
            GattCharacteristic[] chars;
            lock (_characteristics) { chars = [.. _characteristics]; _characteristics.Clear(); }
            foreach (var ch in chars) ch.StopNotifying();
        }
    }

    /// <summary>
    /// The BLE-MIDI I/O characteristic. With notifications on, each UDP datagram arriving on the
    /// loopback port is raised as ValueChanged with the datagram's bytes.
    /// </summary>
    public sealed class GattCharacteristic
    {
        private readonly object _lock = new();
        private UdpClient? _udp;

        internal GattCharacteristic() { }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                StopNotifying();
                return TaskOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.Success);
            }
            lock (_lock)
            {
                if (_udp is null)
                {
                    try { _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, StandInPeripheral.Port)); }
                    catch (SocketException) { return TaskOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.Unreachable); }
                    var udp = _udp;
                    new Thread(() => ReceiveLoop(udp)) { IsBackground = true, Name = "BLE-MIDI notifications" }.Start();
                }
            }
            return TaskOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
            TaskOperation<GattReadResult>.Done(new GattReadResult(GattCommunicationStatus.Success));

        private void ReceiveLoop(UdpClient udp)
        {
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    var bytes = udp.Receive(ref from);
                    try { ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(bytes))); } catch { }
                }
            }
            catch { } // the listener was closed
        }

        internal void StopNotifying()
        {
            lock (_lock)
            {
                try { _udp?.Close(); } catch { }
                _udp = null;
            }
        }
    }
}
