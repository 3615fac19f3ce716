/*
 * Provides the MIDI output side plus small shared helpers. WinMmMidiOut opens an existing winmm
 * output port whose name contains a given text and sends short messages of one to three bytes.
 * WmsVirtualMidiPort creates a new virtual device through Windows MIDI Services, so the port
 * itself appears on the system, and wraps each channel message as a Universal MIDI Packet. L
 * chooses between a Japanese and an English string at call time, and StatusSnapshot bundles the
 * per-transport status shown elsewhere.
 */
using Microsoft.Windows.Devices.Midi2;
using Microsoft.Windows.Devices.Midi2.Endpoints.Virtual;
using Microsoft.Windows.Devices.Midi2.Initialization;
using System.Runtime.InteropServices;

namespace DawControllerBleReceiver;

internal enum DualChoice
{
    UseBle,
    UseNet,
    UseBoth
}

internal enum UiLanguage
{
    Auto,
    Japanese,
    English
}

internal static class L
{
    public static UiLanguage Setting { get; set; }
    /// <summary>
    /// Auto follows the current UI culture, so "ja-JP" gives Japanese and "de-DE" gives English,
    /// while an explicit setting ignores the culture.
    /// </summary>
    public static bool IsEnglish => Setting == UiLanguage.English ||
        (Setting == UiLanguage.Auto && !System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("ja", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The choice is made on every call, so changing Setting affects the next string fetched
    /// without any reload.
    /// </summary>
    public static string T(string ja, string en) => IsEnglish ? en : ja;
}

/// <summary>MMSystem(winmm)直接。WinFormsのUIスレッドから呼ばれても破綻しない(WindowsMidiServicesはTask.Delayが必要でUIスレッド不可)。</summary>
internal sealed class WinMmMidiOut : IDisposable
{
    public string PortName { get; private set; } = "";
    private nint _handle;

    /// <summary>
    /// The layout must match the native MIDIOUTCAPSW structure, since its marshalled size is passed
    /// as cbCaps and szPname is a fixed 32-character UTF-16 buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIDIOUTCAPSW
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public ushort wTechnology, wVoices, wNotes, wChannelMask;
        public uint dwSupport;
    }

    [DllImport("winmm.dll")] private static extern int midiOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int midiOutGetDevCapsW(nuint deviceId, out MIDIOUTCAPSW caps, int cbCaps);
    [DllImport("winmm.dll")] private static extern int midiOutOpen(out nint handle, uint deviceId, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern int midiOutShortMsg(nint handle, uint msg);
    [DllImport("winmm.dll")] private static extern int midiOutClose(nint handle);

    /// <summary>
    /// Walks device ids 0 to n-1 and opens the first port whose name contains partialName, ignoring
    /// case. If opening a matching port fails, the search moves on to later matches, and it returns
    /// null when nothing opens.
    /// </summary>
    public static WinMmMidiOut? OpenByName(string partialName)
    {
        int n = midiOutGetNumDevs();
        for (uint i = 0; i < n; i++)
        {
            // A nonzero result is an error code, so that device is skipped instead of reading an
            // unfilled caps struct.
            if (midiOutGetDevCapsW(i, out var caps, Marshal.SizeOf<MIDIOUTCAPSW>()) != 0) continue;
            if (caps.szPname.Contains(partialName, StringComparison.OrdinalIgnoreCase) &&
                midiOutOpen(out var h, i, 0, 0, 0) == 0)
            {
                return new WinMmMidiOut { _handle = h, PortName = caps.szPname };
            }
        }
        return null;
    }

    public static IEnumerable<string> ListPorts()
    {
        int n = midiOutGetNumDevs();
        for (uint i = 0; i < n; i++)
            if (midiOutGetDevCapsW(i, out var caps, Marshal.SizeOf<MIDIOUTCAPSW>()) == 0)
                yield return caps.szPname;
    }

    /// <summary>
    /// Packs status into bits 0-7, data1 into bits 8-15 and data2 into bits 16-23, so 90 3C 64
    /// becomes 0x00643C90. Bytes past the third are ignored.
    /// </summary>
    public void Send(ReadOnlySpan<byte> msg)
    {
        if (_handle == 0 || msg.Length == 0) return;
        uint packed = msg[0];
        if (msg.Length > 1) packed |= (uint)msg[1] << 8;
        if (msg.Length > 2) packed |= (uint)msg[2] << 16;
        midiOutShortMsg(_handle, packed);
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose harmless and turns later Send calls into
        // no-ops.
        if (_handle != 0) { midiOutClose(_handle); _handle = 0; }
    }
}

/// <summary>Windows MIDI Services: Function Block Name「MIDI」で可視登録。</summary>
internal sealed class WmsVirtualMidiPort : IDisposable
{
    public string PortName { get; private set; } = "";
    public Action<string>? Log { get; set; }
    private MidiDesktopAppSdkInitializer? _init;
    private MidiSession? _session;
    private MidiVirtualDevice? _device;
    private MidiEndpointConnection? _connection;
    /// <summary>
    /// Starting at MinValue lets the first send error be logged at once, after which at most one is
    /// logged per 60 seconds.
    /// </summary>
    private DateTime _lastSendErrorLog = DateTime.MinValue;

    /// <summary>
    /// Builds the port in a fixed order: SDK runtime, service, virtual transport, session, device,
    /// then connection. Any failed step or exception fills error, disposes the partly built
    /// instance and returns null. Success returns the port with error set to "".
    /// </summary>
    public static WmsVirtualMidiPort? TryCreate(string portName, out string error,
        string productInstanceId = "DAWCBLE01")
    {
        var p = new WmsVirtualMidiPort();
        try
        {
            p._init = MidiDesktopAppSdkInitializer.Create();
            if (p._init == null) { error = "SDK initializer 生成失敗"; return null; }
            if (!p._init.InitializeSdkRuntime()) { error = "WMS SDKランタイム初期化失敗 (WMS未導入?)"; p.Dispose(); return null; }
            if (!p._init.EnsureServiceAvailable()) { error = "midisrv サービス未稼働"; p.Dispose(); return null; }
            if (!MidiVirtualDeviceManager.IsTransportAvailable)
            { error = "仮想デバイストランスポート(APP)が利用不可"; p.Dispose(); return null; }

            p._session = MidiSession.Create("DAW Controller Receiver");
            if (p._session == null) { error = "MidiSession生成失敗"; p.Dispose(); return null; }

            var endpointInfo = new MidiDeclaredEndpointInfo(
                portName, productInstanceId,
                true, false,
                false, false,
                true, 1,
                1, 1);
            var config = new MidiVirtualDeviceCreationConfig(
                portName, "DAW Controller Receiver", "solbedex", endpointInfo);
            // Declares one bidirectional block named "MIDI" on group 0 only, marked as carrying a
            // MIDI 1.0 connection.
            var fb = new MidiFunctionBlock
            {
                Number = 0, Name = "MIDI", IsActive = true,
                Direction = MidiFunctionBlockDirection.Bidirectional,
                FirstGroup = new MidiGroup(0), GroupCount = 1,
                UIHint = MidiFunctionBlockUIHint.Sender,
                RepresentsMidi10Connection = MidiFunctionBlockRepresentsMidi10Connection.YesBandwidthUnrestricted,
                MaxSystemExclusive8Streams = 0, MidiCIMessageVersionFormat = 0
            };
            config.FunctionBlocks.Add(fb);

            p._device = MidiVirtualDeviceManager.CreateVirtualDevice(config);
            if (p._device == null) { error = "CreateVirtualDevice失敗"; p.Dispose(); return null; }

            p._connection = p._session.CreateEndpointConnection(p._device.DeviceEndpointDeviceId);
            if (p._connection == null) { error = "EndpointConnection生成失敗"; p.Dispose(); return null; }
            p._connection.AddMessageProcessingPlugin(p._device);
            if (!p._connection.Open()) { error = "EndpointConnection.Open失敗"; p.Dispose(); return null; }

            p.PortName = portName;
            error = "";
            return p;
        }
        catch (Exception ex)
        {
            error = "WMS仮想ポート生成例外: " + ex.Message;
            p.Dispose();
            return null;
        }
    }

    public void Send(ReadOnlySpan<byte> midi)
    {
        if (_connection == null || midi.Length == 0) return;
        // Status bytes 0xF0 and above are system messages and never reach the packet encoding
        // below.
        if (midi[0] >= 0xF0) return; // SysEx等は送らない
        // Message type 2 with group 0 puts status in bits 16-23, data1 in bits 8-15 and data2 in
        // bits 0-7. For example, 90 3C 64 becomes 0x20903C64.
        uint word = 0x20000000u | ((uint)midi[0] << 16);
        if (midi.Length > 1) word |= (uint)midi[1] << 8;
        if (midi.Length > 2) word |= midi[2];
        try
        {
            _connection.SendSingleMessageWords(0UL, word);
        }
        catch (Exception ex)
        {
            // 上流(ドライバ)への送出エラーを明示(無音で握りつぶすと「アプリ側検知止まる」と見分けつかない)
            if ((DateTime.Now - _lastSendErrorLog).TotalSeconds > 60)
            {
                _lastSendErrorLog = DateTime.Now;
                Log?.Invoke("MIDI送出エラー (" + PortName + "): " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Also serves as cleanup for a failed TryCreate, so every step tolerates null fields.
    /// Exceptions are swallowed so that the fields are always cleared afterwards, which makes Send
    /// a no-op.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_session != null && _connection != null) _session.DisconnectEndpointConnection(_connection.ConnectionId);
            _session?.Dispose();
            _init?.ShutdownSdkRuntime();
            _init?.Dispose();
        }
        catch { }
        _connection = null; _device = null; _session = null; _init = null;
    }
}

public enum EngineState { Stopped, Scanning, Connecting, Connected }

/// <summary>
/// The BLE and network sides carry the same set of fields in the same order, followed by the recent
/// log lines.
/// </summary>
internal sealed record StatusSnapshot(
    bool BleEnabled, EngineState BleState, string BleDevice, string BlePort, long BleCount, DateTime? BleLastMidiAt, double? BleRttMs, double? BleJitterMs, double? BleScore,
    bool NetEnabled, EngineState NetState, string NetPeer, string NetPort, long NetCount, DateTime? NetLastMidiAt, double? NetRttMs, double? NetJitterMs, double? NetScore,
    IReadOnlyList<string> RecentLog);
