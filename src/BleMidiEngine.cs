using System.Diagnostics;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace DawControllerBleReceiver;

/// <summary>
/// Scans for BLE-MIDI advertisements and connects only to an approved name, or to any MIDI device
/// while armed. It subscribes to the MIDI characteristic on every MIDI service the device exposes.
/// A 2 s watchdog restarts scanning, resets stalled connects and probes quiet links.
/// </summary>
public sealed class BleMidiEngine : IDisposable
{
    public event Action<string>? Log;
    public event Action<EngineState, string?>? StateChanged;
    /// <summary>
    /// Injectable MIDI output. Every parsed message is handed to it.
    /// </summary>
    public Action<byte[]>? MidiSink { get; set; }
    public EngineState State { get; private set; }
    public string? ConnectedDeviceName { get; private set; }
    public long TotalMessages => Interlocked.Read(ref _totalMessages);
    public DateTime? LastMidiAt { get; private set; }
    /// <summary>The receiver has no outbound link, so there is no round trip to measure.</summary>
    public double? LastRttMs => null;
    /// <summary>Jitter of the link (ms), measured from the incoming time-stamps.</summary>
    public double? JitterMs => _arrival.Jitter;
    /// <summary>A latency score derived from the jitter (three times it); null until measured.</summary>
    public double? LatencyScore => _arrival.Jitter is double j ? j * 3 : null;

    private readonly LatencyStats _arrival = new();

    /// <summary>
    /// Phase of the last time-stamp against our own monotonic clock. NaN until the first
    /// message arrives, and again after a silence of more than 3 seconds.
    /// </summary>
    private double _lastOffset = double.NaN;
    private readonly Stopwatch _rxClock = Stopwatch.StartNew();

    private long _totalMessages;

    private BluetoothLEAdvertisementWatcher? _watcher;
    private BluetoothLEDevice? _device;
    /// <summary>
    /// Every MIDI characteristic subscribed to, across every MIDI service the device exposes.
    /// </summary>
    private readonly List<GattCharacteristic> _midiChars = [];
    private readonly List<GattDeviceService> _midiServices = [];
    private int _connecting; // 0/1, guarded by Interlocked
    private DateTime _lastProbeAt = DateTime.MinValue;
    /// <summary>When the current connect attempt started; MinValue = not connecting (watchdog resets a stall).</summary>
    private DateTime _connectingSince = DateTime.MinValue;
    private int _probing;    // 0/1 -- guards the link probe against re-entrant awaits
    private bool _disposed;
    private readonly System.Threading.Timer _watchdog;
    private const double JoinSeconds = 60d;

    /// <summary>
    /// The array is replaced whole and never changed in place, so readers always iterate a complete
    /// snapshot.
    /// </summary>
    private volatile string[] _approved = [];
    private DateTime _armedUntil = DateTime.MinValue;
    private DateTime _rejectCooldownUntil = DateTime.MinValue;
    private readonly object _candLock = new();
    private readonly object _linkLock = new();   // the disconnect event and the watchdog may restart or clean up at once
    /// <summary>
    /// Keyed by name, ignoring case. Every unnamed device shares the "(unnamed)" key.
    /// </summary>
    private readonly Dictionary<string, (string label, int rssi, DateTime seenAt)> _cands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Merges name and service flag per address, because they may arrive in separate
    /// advertisements.
    /// </summary>
    private readonly Dictionary<ulong, (bool hasService, string? name, DateTime seenAt)> _addrInfo = new();

    private static readonly Guid MidiServiceUuid = Guid.Parse("03B80E5A-EDE8-4B33-A751-6CE34EC4C700");
    private static readonly Guid MidiCharUuid = Guid.Parse("7772E5DB-3868-4112-A1A9-F2669D106BF3");

    /// <summary>
    /// Builds the engine but does not start it.
    /// </summary>
    public BleMidiEngine()
    {
        // The timer is created stopped and only ticks after Start.
        _watchdog = new System.Threading.Timer(
            _ => Watchdog(),
            null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    public void Start()
    {
        if (_disposed) return;
        StartScanning();
        _watchdog.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    private void SetState(EngineState s, string? deviceName = null)
    {
        State = s;
        ConnectedDeviceName = deviceName;
        StateChanged?.Invoke(s, deviceName);
    }

    private void StartScanning()
    {
        if (_disposed) return;
        lock (_linkLock)
        {
            try
            {
                try { _watcher?.Stop(); } catch { }
                var w = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
                w.Received += OnAdvertisementReceived;
                // Only ever set _watcher AFTER a successful Start.
                w.Start();
                // _watcher stays null when Start throws, and the watchdog treats null as dead and
                // restarts it.
                _watcher = w;
                SetState(EngineState.Scanning); Log?.Invoke(L.T("機器を探しています…", "Looking for device…"));
            }
            catch (Exception ex)
            {
                LogRateLimited(L.T("機器の探索を開始できません: " + ex.Message + " (PCのBluetoothがオフ?)",
                                   "Cannot start scanning: " + ex.Message + " (Is Bluetooth off?)"));
                // State stays Scanning even on failure, so the watchdog retries every 2 s. The
                // rate limit keeps the repeated error to one line a minute.
                SetState(EngineState.Scanning);
                _watcher = null;
            }
        }
    }

    private string? _lastRateLimitedMsg;
    private DateTime _lastRateLimitedAt = DateTime.MinValue;
    private void LogRateLimited(string msg)
    {
        // An identical message is dropped for 60 s. A different message is logged at once.
        if (msg == _lastRateLimitedMsg && (DateTime.Now - _lastRateLimitedAt).TotalSeconds < 60) return;
        _lastRateLimitedMsg = msg;
        _lastRateLimitedAt = DateTime.Now;
        Log?.Invoke(msg);
    }

    private async void Watchdog()
    {
        if (_disposed) return;

        // Scanning: the watcher is gone or died (e.g. Bluetooth toggled off/on) -- restart it.
        if (State == EngineState.Scanning && (_watcher is null ||
            _watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started))
        {
            try { _watcher?.Stop(); } catch { }
            _watcher = null;
            StartScanning();
            return;
        }

        // Connecting: an attempt that hangs for too long is reset.
        if (State == EngineState.Connecting && _connectingSince != DateTime.MinValue
            && DateTime.Now - _connectingSince > TimeSpan.FromSeconds(90))
        {
            Log?.Invoke(L.T("接続処理が進まないためリセット → 探索を再開します", "Connection attempt stalled → resetting and resuming search"));
            CleanupDevice();
            Volatile.Write(ref _connecting, 0);
            StartScanning();
            return;
        }

        // Connected: probe a link that has been quiet for a while.
        bool idle = !LastMidiAt.HasValue || (DateTime.Now - LastMidiAt.Value).TotalSeconds > 10;
        bool due = (DateTime.Now - _lastProbeAt).TotalSeconds >= 10;             // throttle attempts
        if (!(State == EngineState.Connected && _midiChars.Count > 0 && idle && due)) return;
        // The probe can await up to 8 s while the timer keeps firing every 2 s. This flag stops
        // overlapping probes.
        if (Interlocked.CompareExchange(ref _probing, 1, 0) != 0) return;        // don't re-enter
        _lastProbeAt = DateTime.Now;

        try
        {
            try
            {
                // An uncached read forces a real round trip to the device. A failed status or a
                // timeout means the link is treated as dead.
                var r = await _midiChars[0].ReadValueAsync(BluetoothCacheMode.Uncached)
                    .AsTask().WaitAsync(TimeSpan.FromSeconds(8));
                if (r.Status != GattCommunicationStatus.Success)
                {
                    Log?.Invoke(L.T($"応答が途絶えました ({r.Status}) → 自動再接続します", $"Device stopped responding ({r.Status}) → reconnecting"));
                    CleanupDevice();
                    Volatile.Write(ref _connecting, 0);
                    StartScanning();
                }
            }
            catch
            {
                Log?.Invoke(L.T("応答が途絶えました → 自動再接続します", "Device stopped responding → reconnecting"));
                CleanupDevice();
                Volatile.Write(ref _connecting, 0);
                StartScanning();
            }
        }
        finally { Volatile.Write(ref _probing, 0); }
    }

    public event Action<string>? DeviceApproved;
    /// <summary>
    /// This only replaces the list. A connection that is already open is kept until
    /// DisconnectIfNotApproved is called.
    /// </summary>
    public void SetApproved(IEnumerable<string> names) => _approved = names.ToArray();

    /// <summary>
    /// Matching ignores case, and a null name is never approved.
    /// </summary>
    private bool IsApproved(string? name) =>
        name is not null && _approved.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>For the next 60 seconds, connect to any MIDI device found and remember its name.</summary>
    public void ArmConnect() => _armedUntil = DateTime.Now.AddSeconds(JoinSeconds);

    private bool Armed => DateTime.Now < _armedUntil;

    public void DisconnectIfNotApproved()
    {
        if (State == EngineState.Connected && !IsApproved(ConnectedDeviceName))
        {
            Log?.Invoke(L.T("自動接続の解除により切断します", "Disconnecting (auto-connect approval removed)"));
            CleanupDevice();
            Volatile.Write(ref _connecting, 0);
            StartScanning();
        }
    }

    /// <summary>MIDI devices seen in the last 30 seconds, with their signal strength.</summary>
    public (string, int)[] Candidates
    {
        get
        {
            lock (_candLock)
                return _cands.Values.Where(c => (DateTime.Now - c.seenAt).TotalSeconds < 30)
                                    .Select(c => (c.label, c.rssi)).ToArray();
        }
    }

    private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        if (_disposed) return;
        var name = string.IsNullOrWhiteSpace(args.Advertisement.LocalName) ? null : args.Advertisement.LocalName;
        bool hasService = args.Advertisement.ServiceUuids.Contains(MidiServiceUuid);

        // name and service may arrive in separate advertisements; merge them per address
        string? advName;
        lock (_candLock)
        {
            // A new address starts with no service flag and no name.
            if (!_addrInfo.TryGetValue(args.BluetoothAddress, out var info)) info = default;
            // |= means that once the MIDI service has been seen, the address keeps it.
            info.hasService |= hasService;
            if (name is not null) info.name = name;
            info.seenAt = DateTime.Now;
            _addrInfo[args.BluetoothAddress] = info;
            // Pruning runs only above 64 entries and removes only entries older than 60 s. The map
            // can exceed 64 while all entries are recent.
            if (_addrInfo.Count > 64)
                foreach (var k in _addrInfo.Where(kv => (DateTime.Now - kv.Value.seenAt).TotalSeconds > 60)
                                           .Select(kv => kv.Key).ToList())
                    _addrInfo.Remove(k);
            // Addresses that never advertised the MIDI service never become candidates or connect
            // targets.
            if (!info.hasService) return;
            advName = info.name;
        }

        lock (_candLock)
        {
            string key = advName ?? "(unnamed)";
            string label = advName ?? L.T("DAW Controller対応機器", "DAW Controller-compatible device");
            _cands[key] = (label, (int)args.RawSignalStrengthInDBm, DateTime.Now);
            if (_cands.Count > 20)
                foreach (var k in _cands.Where(kv => (DateTime.Now - kv.Value.seenAt).TotalSeconds > 30)
                                        .Select(kv => kv.Key).ToList())
                    _cands.Remove(k);
        }

        // an unnamed advertisement is tried only when something is approved and no recent rejection
        if (!(Armed || IsApproved(advName) ||
              (advName is null && _approved.Length != 0 && DateTime.Now >= _rejectCooldownUntil))) return;

        // Only one connect runs at a time. The flag stays 1 while connected and is cleared by
        // every path back to scanning.
        if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0) return;

        Log?.Invoke(L.T($"機器を検出: {advName ?? "(名前なし)"} (RSSI {args.RawSignalStrengthInDBm}dBm) → 接続します",
                        $"Device found: {advName ?? "(no name)"} (RSSI {args.RawSignalStrengthInDBm}dBm) → connecting"));
        _connectingSince = DateTime.Now;   // the watchdog's stall guard
        SetState(EngineState.Connecting, advName);

        // Scanning stops during the connect. StartScanning later builds a new watcher.
        try { sender.Stop(); } catch { }

        try
        {
            var result = await ConnectAndSubscribeAsync(args.BluetoothAddress, advName);
            if (result == ConnectResult.Failed) { FailBackToScan(L.T("接続できませんでした", "Could not connect")); return; }
            // A rejection goes straight back to scanning, without the "could not connect" message.
            if (result == ConnectResult.Rejected)
            {
                Volatile.Write(ref _connecting, 0);
                StartScanning();
            }
        }
        catch (Exception ex) { FailBackToScan(L.T("接続エラー: " + Fmt(ex), "Connection error: " + Fmt(ex))); }
    }

    /// <summary>Readable error for Log -- HResult alone is undiagnosable without a name.</summary>
    private static string Fmt(Exception ex)
    {
        // One level of AggregateException is unwrapped, so the real error is shown.
        var e = ex is AggregateException a && a.InnerException is { } inner ? inner : ex;
        string msg = string.IsNullOrWhiteSpace(e.Message) ? "(メッセージなし)" : e.Message;
        string s = $"{e.GetType().Name}: {msg} [HR=0x{e.HResult:X8}]";
        if (e.InnerException is { } x) s += " ← " + x.GetType().Name + ": " + x.Message;
        return s;
    }

    private void FailBackToScan(string reason)
    {
        Log?.Invoke(reason + L.T(" → 探索を再開します", " → resuming search"));
        CleanupDevice();
        Volatile.Write(ref _connecting, 0);
        StartScanning();
    }

    private async Task<ConnectResult> ConnectAndSubscribeAsync(ulong address, string? advName)
    {
        var t0 = DateTime.Now;   // time the whole connect; tells us what's slow
        bool armed = Armed;      // the Connect window as it stood when the device was found; it may lapse while connecting
        _device = await BluetoothLEDevice.FromBluetoothAddressAsync(address)
            .AsTask().WaitAsync(TimeSpan.FromSeconds(15));
        if (_device is null) { Log?.Invoke(L.T("接続できませんでした (機器が応答しません)", "Could not connect (device not responding)")); return ConnectResult.Failed; }

        var devName = string.IsNullOrWhiteSpace(_device.Name) ? null : _device.Name;
        // Approval is checked against the name the device reports after connecting, which may
        // differ from the advertised one.
        if (!armed && !IsApproved(devName))
        {
            // The unapproved device is still listed as a candidate, so it can be approved by name.
            if (devName is not null) lock (_candLock) _cands[devName] = (devName, -127, DateTime.Now);
            Log?.Invoke(devName is null
                ? L.T("未承認の機器を検出 (接続はしません)", "Unapproved device seen (not connecting)")
                : L.T("未承認の機器を検出: " + devName + " (接続はしません)",
                      "Unapproved device seen: " + devName + " (not connecting)"));
            // This cooldown only gates unnamed advertisements. Named unapproved ones are already
            // refused before any connect.
            _rejectCooldownUntil = DateTime.Now.AddSeconds(60);
            CleanupDevice();
            return ConnectResult.Rejected;
        }

        var svc = await _device.GetGattServicesForUuidAsync(MidiServiceUuid, BluetoothCacheMode.Uncached)
            .AsTask().WaitAsync(TimeSpan.FromSeconds(15));
        if (svc.Status != GattCommunicationStatus.Success || svc.Services.Count == 0)
        {
            Log?.Invoke(L.T($"接続できませんでした (機器が応答しません: {svc.Status})",
                            $"Could not connect (device not responding: {svc.Status})"));
            return ConnectResult.Failed;
        }

        if (svc.Services.Count > 1)
            Log?.Invoke(L.T($"注意: MIDIサービスが{svc.Services.Count}個見つかりました (アプリ側の多重登録の可能性)",
                            $"Note: {svc.Services.Count} MIDI services found (possible duplicate registration)"));

        // Both lists are refilled from scratch for this device.
        _midiChars.Clear(); _midiServices.Clear();
        int subscribed = 0;
        foreach (var service in svc.Services)
        {
            _midiServices.Add(service);
            // A service whose lookup or subscription throws is skipped. One working characteristic
            // is enough to connect.
            try
            {
                var cr = await service.GetCharacteristicsForUuidAsync(MidiCharUuid, BluetoothCacheMode.Uncached)
                    .AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                if (cr.Status != GattCommunicationStatus.Success)
                {
                    Log?.Invoke(L.T($"キャラクタリスティック取得失敗: {cr.Status}",
                                    $"Get characteristics failed: {cr.Status}"));
                    continue;
                }
                foreach (var ch in cr.Characteristics)
                {
                    var writeStatus = await ch.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify)
                        .AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                    if (writeStatus == GattCommunicationStatus.Success)
                    {
                        ch.ValueChanged += OnMidiNotify;
                        _midiChars.Add(ch); // subscribed ok
                        subscribed++;
                    }
                    else Log?.Invoke(L.T($"受信登録に失敗した系統あり: {writeStatus}",
                                         $"A subscription failed: {writeStatus}"));
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke(L.T("購読で例外(この系統をスキップ): " + Fmt(ex),
                                "Subscription exception (skipping this endpoint): " + Fmt(ex)));
            }
        }
        if (subscribed == 0)
        {
            Log?.Invoke(L.T("接続できませんでした (どの系統も受信登録に失敗)", "Could not connect (all subscriptions failed)"));
            return ConnectResult.Failed;
        }
        if (svc.Services.Count > 1 || subscribed > 1)
            Log?.Invoke(L.T($"受信登録: {subscribed}系統に登録しました",
                            $"Subscribed to {subscribed} endpoint(s)"));

        // The disconnect handler is hooked only after at least one subscription succeeded.
        _device.ConnectionStatusChanged += OnConnectionStatusChanged;

        // quit arrived while we were suspended -- end early.
        if (_disposed) { CleanupDevice(); return ConnectResult.Rejected; }

        // an armed connect remembers the device so it is approved from now on
        if (armed)
        {
            // Arming is single-use and ends with the first successful connect.
            _armedUntil = DateTime.MinValue;
            string? learned = string.IsNullOrWhiteSpace(_device.Name) ? null : _device.Name;
            if (learned is not null && !IsApproved(learned))
            {
                _approved = _approved.Append(learned).ToArray();
                Log?.Invoke(L.T("「" + learned + "」を記憶しました (今後自動接続します)",
                                "Remembered \"" + learned + "\" (will auto-connect from now on)"));
                DeviceApproved?.Invoke(learned);
            }
            else if (learned is null)
                Log?.Invoke(L.T("機器名を取得できず記憶できません (今回の接続は維持します)",
                                "Could not learn device name (keeping this session)"));
        }

        // Name fallback order: the device name, then the advertised name, then a fixed label.
        string name = !string.IsNullOrWhiteSpace(_device.Name) ? _device.Name : advName ?? "BLE MIDI機器";
        Log?.Invoke(L.T($"接続しました ({name}, {(DateTime.Now - t0).TotalMilliseconds:F0}ms)",
                        $"Connected ({name}, {(DateTime.Now - t0).TotalMilliseconds:F0}ms)"));
        SetState(EngineState.Connected, name);
        return ConnectResult.Connected;
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (_disposed) return;
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            Log?.Invoke(L.T("切断されました → 自動再接続します", "Disconnected → reconnecting automatically"));
            CleanupDevice();
            Volatile.Write(ref _connecting, 0);
            StartScanning(); // resume scanning, and reconnect the moment it returns to range
        }
    }

    private void OnMidiNotify(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // Exceptions are swallowed here so that a bad packet never escapes into the notification
        // callback.
        try { OnMidiNotifyCore(args); } catch { }
    }

    private void OnMidiNotifyCore(GattValueChangedEventArgs args)
    {
        var reader = DataReader.FromBuffer(args.CharacteristicValue);
        var bytes = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(bytes);

        // header and timestamp-low bytes carry a 13-bit millisecond time-stamp; its phase against
        // our own clock feeds the jitter measurement
        if (bytes.Length >= 2 && (bytes[0] & 0x80) != 0 && (bytes[1] & 0x80) != 0)
        {
            // 6 bits from the header and 7 from the low byte give 0–8191 ms. For 0x81 0x85, t = (1
            // << 7) | 5 = 133.
            var t = ((bytes[0] & 0x3F) << 7) | (bytes[1] & 0x7F);
            double phase = _rxClock.Elapsed.TotalMilliseconds % 8192.0;
            // d is our clock minus theirs, modulo 8192. With phase 100 and t 8100, d = -8000 +
            // 8192 = 192.
            double d = phase - t;
            if (d < 0) d += 8192.0;
            // a long silence restarts the phase comparison
            if (LastMidiAt.HasValue && (DateTime.Now - LastMidiAt.Value).TotalSeconds > 3) _lastOffset = double.NaN;
            if (!double.IsNaN(_lastOffset))
            {
                // unwrap across the 8192 ms time-stamp rollover
                if (d - _lastOffset > 4096.0) d -= 8192.0;
                else if (d - _lastOffset < -4096.0) d += 8192.0;
            }
            _lastOffset = d;
            _arrival.Add(d);
        }

        var events = ParseBleMidiPacket(bytes);
        // LastMidiAt moves only when a message was parsed. Packets that parse to nothing do not
        // keep the link counted as active.
        if (events.Count > 0) LastMidiAt = DateTime.Now;
        foreach (var evt in events)
        {
            Interlocked.Increment(ref _totalMessages);
            try { MidiSink?.Invoke(evt); } catch { }
        }
    }

    /// <summary>
    /// Parses a BLE-MIDI notification packet into standard 3-byte (or 2-byte) MIDI messages.
    /// Byte 0 is the header; a timestamp-low byte may precede each event, and running status applies.
    /// </summary>
    internal static List<byte[]> ParseBleMidiPacket(byte[] p)
    {
        var msgs = new List<byte[]>();
        // Fewer than 3 bytes yields no messages.
        if (p.Length < 3) return msgs;

        int i = 1; // skip header
        byte runningStatus = 0;
        while (i < p.Length)
        {
            // Any top-bit byte in this position is taken as a timestamp. The status, if any, is
            // the next top-bit byte.
            if ((p[i] & 0x80) != 0)
            {
                // timestamp-low byte
                i++;
                if (i >= p.Length) break;
            }

            byte status;
            if ((p[i] & 0x80) != 0)
            {
                status = p[i++];
                if (status < 0xF0) runningStatus = status;
                else if (status < 0xF8) runningStatus = 0; // System Common clears running status
                // Real-Time (0xF8-0xFF): does not affect running status, no data bytes
            }
            else
            {
                if (runningStatus == 0)
                {
                    // data byte without any status to go with it -- malformed; skip it
                    i++;
                    continue;
                }
                status = runningStatus;
            }

            switch (status & 0xF0)
            {
                case 0x80:case 0x90:case 0xA0:case 0xB0:case 0xE0: // 3-byte: note on/off, poly AT, CC, pitch bend
                    if (i + 1 < p.Length) { msgs.Add(new byte[] { status, p[i], p[i + 1] }); i += 2; }
                    else return msgs;
                    break;
                case 0xC0: case 0xD0: // 2-byte: program change, channel pressure
                    if (i < p.Length) { msgs.Add(new byte[] { status, p[i] }); i += 1; }
                    else return msgs;
                    break;
                case 0xF0: // System Exclusive / System Common (0xF0..0xF7) or System Real-Time (0xF8-0xFF)
                    if (status >= 0xF8) break; // Real-Time: 1 byte, nothing more to skip
                    // not used by this link; step over its data bytes
                    while (i < p.Length && (p[i] & 0x80) == 0) i++;
                    break;
            }
        }
        return msgs;
    }

    private void CleanupDevice()
    {
        // Shares the lock with StartScanning, so a teardown and a restart from different threads
        // do not interleave.
        lock (_linkLock)
        {
            try
            {
                foreach (var ch in _midiChars) ch.ValueChanged -= OnMidiNotify;
                foreach (var s in _midiServices) try { s.Dispose(); } catch { }
                // Handlers are detached before Dispose, so late events cannot reach a device that
                // is being released.
                if (_device is not null) { _device.ConnectionStatusChanged -= OnConnectionStatusChanged; _device.Dispose(); }
            }
            catch { }
            _midiChars.Clear(); _midiServices.Clear();
            _device = null;
        }
    }

    public void Dispose()
    {
        // Set first, so pending callbacks and the connect continuation return early.
        _disposed = true;
        _watchdog.Dispose();
        try { _watcher?.Stop(); } catch { }
        _watcher = null;
        CleanupDevice();
        SetState(EngineState.Stopped);
    }

    private enum ConnectResult { Connected, Rejected, Failed }
}
