// Stand-in for Windows MIDI Services (the Windows MIDI 2.0 SDK): the MIDI service, a virtual MIDI
// device the app creates, and the DAW that reads the port.
//
// How it is driven: the service always reports itself available. Each message sent into a virtual
// device's connection is written to standard output as one line, "<port name>: <word in hex>",
// e.g. "DAW Controller BLE: 20903C64", so what reaches the DAW port can be read.
// Only the members the receiver uses are here.

namespace Microsoft.Windows.Devices.Midi2.Initialization
{
    public sealed class MidiDesktopAppSdkInitializer : IDisposable
    {
        private MidiDesktopAppSdkInitializer() { }

        public static MidiDesktopAppSdkInitializer Create() => new();

        public bool InitializeSdkRuntime() => true;

        public bool EnsureServiceAvailable() => true;

        public void ShutdownSdkRuntime() { }

        public void Dispose() { }
    }
}

namespace Microsoft.Windows.Devices.Midi2
{
    using Microsoft.Windows.Devices.Midi2.Endpoints.Virtual;

    public enum MidiFunctionBlockDirection { Undefined, BlockInput, BlockOutput, Bidirectional }

    public enum MidiFunctionBlockUIHint { Unknown, Receiver, Sender, Bidirectional }

    public enum MidiFunctionBlockRepresentsMidi10Connection { Not, YesBandwidthRestricted, YesBandwidthUnrestricted }

    public sealed class MidiGroup
    {
        public MidiGroup(byte index) { }
    }

    public sealed class MidiFunctionBlock
    {
        public byte Number { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
        public MidiFunctionBlockDirection Direction { get; set; }
        public MidiGroup FirstGroup { get; set; } = new(0);
        public byte GroupCount { get; set; }
        public MidiFunctionBlockUIHint UIHint { get; set; }
        public MidiFunctionBlockRepresentsMidi10Connection RepresentsMidi10Connection { get; set; }
        public byte MaxSystemExclusive8Streams { get; set; }
        public byte MidiCIMessageVersionFormat { get; set; }
    }

    /// <summary>What the endpoint declares about itself; nothing of it shows here.</summary>
    public sealed class MidiDeclaredEndpointInfo
    {
        public MidiDeclaredEndpointInfo(
            string name, string productInstanceId,
            bool supportsMidi10Protocol, bool supportsMidi20Protocol,
            bool supportsSendingJitterReductionTimestamps, bool supportsReceivingJitterReductionTimestamps,
            bool hasStaticFunctionBlocks, byte declaredFunctionBlockCount,
            byte specificationVersionMajor, byte specificationVersionMinor)
        {
        }
    }

    public sealed class MidiSession : IDisposable
    {
        private readonly List<MidiEndpointConnection> _connections = [];

        private MidiSession() { }

        public static MidiSession Create(string sessionName) => new();

        /// <summary>A connection to the endpoint with this id; null when there is no such endpoint.</summary>
        public MidiEndpointConnection? CreateEndpointConnection(string endpointDeviceId)
        {
            var device = MidiVirtualDeviceManager.Find(endpointDeviceId);
            if (device is null) return null;
            var connection = new MidiEndpointConnection(device.Name);
            lock (_connections) _connections.Add(connection);
            return connection;
        }

        public void DisconnectEndpointConnection(Guid endpointConnectionId)
        {
            lock (_connections)
                foreach (var c in _connections.Where(c => c.ConnectionId == endpointConnectionId).ToList())
                {
                    c.Close();
                    _connections.Remove(c);
                }
        }

        public void Dispose()
        {
            lock (_connections)
            {
                foreach (var c in _connections) c.Close();
                _connections.Clear();
            }
        }
    }

    /// <summary>An open port to an endpoint; what is sent into it is what the DAW reads.</summary>
    public sealed class MidiEndpointConnection
    {
        private static readonly object ConsoleLock = new();
        private readonly string _portName;
        private bool _open;

        internal MidiEndpointConnection(string portName) => _portName = portName;

        public Guid ConnectionId { get; } = Guid.NewGuid();

        public void AddMessageProcessingPlugin(MidiVirtualDevice plugin) { }

        public bool Open() => _open = true;

        internal void Close() => _open = false;

        /// <summary>Sends one single-word Universal MIDI Packet; it appears on standard output.</summary>
        public void SendSingleMessageWords(ulong timestamp, uint word0)
        {
            if (!_open) throw new InvalidOperationException("The endpoint connection is not open.");
            lock (ConsoleLock)
            {
                Console.Out.WriteLine($"{_portName}: {word0:X8}");
                Console.Out.Flush();
            }
        }
    }
}

namespace Microsoft.Windows.Devices.Midi2.Endpoints.Virtual
{
    using Microsoft.Windows.Devices.Midi2;

    /// <summary>How to create a virtual device; its name becomes the port's name.</summary>
    public sealed class MidiVirtualDeviceCreationConfig
    {
        public MidiVirtualDeviceCreationConfig(
            string name, string description, string manufacturer, MidiDeclaredEndpointInfo declaredEndpointInfo)
        {
            Name = name;
        }

        internal string Name { get; }

        public IList<MidiFunctionBlock> FunctionBlocks { get; } = new List<MidiFunctionBlock>();
    }

    /// <summary>A virtual MIDI device the app owns; the DAW sees it as a port with the config's name.</summary>
    public sealed class MidiVirtualDevice
    {
        internal MidiVirtualDevice(string name, string endpointDeviceId)
        {
            Name = name;
            DeviceEndpointDeviceId = endpointDeviceId;
        }

        internal string Name { get; }

        public string DeviceEndpointDeviceId { get; }
    }

    public static class MidiVirtualDeviceManager
    {
        private static readonly Dictionary<string, MidiVirtualDevice> Devices = new(StringComparer.OrdinalIgnoreCase);

        public static bool IsTransportAvailable => true;

        public static MidiVirtualDevice CreateVirtualDevice(MidiVirtualDeviceCreationConfig creationConfig)
        {
            var id = "virtual-midi-endpoint-" + Guid.NewGuid().ToString("N");
            var device = new MidiVirtualDevice(creationConfig.Name, id);
            lock (Devices) Devices[id] = device;
            return device;
        }

        internal static MidiVirtualDevice? Find(string endpointDeviceId)
        {
            lock (Devices) return Devices.TryGetValue(endpointDeviceId, out var d) ? d : null;
        }
    }
}
