/*
 * Runs the tray-resident app. It loads settings, opens two MIDI output ports for the DAW on a
 * background task, and creates the Bluetooth and network engines that the settings enable, wiring
 * each engine's MidiSink to its own port. The status window reads state through Snapshot and calls
 * back into the public members to toggle engines, approve or forget devices, and change language
 * and auto-start. Each change is saved to settings and pushed to the running engine. A disabled
 * engine is disposed and a new one is created when it is enabled again. ExitThreadCore tears down
 * the engines, ports, tray icon and window.
 */
using Microsoft.Win32;

namespace DawControllerBleReceiver;

/// <summary>
/// タスクトレイ常駐の本体。
///
/// 設定・ログ・2つのエンジン（Bluetooth / ネットワーク）・DAW向けMIDIポート・ステータスウインドウをつなぐ。
/// </summary>
sealed class TrayAppContext : ApplicationContext
{
    /// <summary>
    /// Per-user Run key. Windows starts each program listed there at logon, so a value named after
    /// the app turns auto-start on.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>DAWが読むMIDIポート（WMS仮想ポート か WinMM/loopMIDI のどちらか）。</summary>
    private sealed record MidiPort(string Name, Action<byte[]> Send, IDisposable Owner);

    private readonly AppLog _log;
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly Queue<string> _recent = new();   // ウインドウの動作ログ（直近200行）
    private readonly Icon _icon = SystemIcons.Application;
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Created on the constructing thread. Post then runs code on that thread's message loop, which
    /// is how engine events reach the settings safely.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private StatusForm _form;
    private BleMidiEngine? _ble;
    private NetworkMidiEngine? _net;
    /// <summary>
    /// Volatile because the background task sets the ports after the constructor has returned.
    /// Until then they are null, and the sinks' `?.` drops any MIDI.
    /// </summary>
    private volatile MidiPort? _blePort;
    private volatile MidiPort? _netPort;

    public TrayAppContext(AppLog log)
    {
        _log = log;
        L.Setting = _settings.Language;
        _ui = new WindowsFormsSynchronizationContext();

        // WMS はUIスレッドでは作れない（WinMmMidiOut のコメント参照）ので別スレッドで作る
        Task.Run(() =>
        {
            // The Bluetooth port passes no product instance id, while the network port passes a
            // fixed one.
            _blePort = OpenPort("DAW Controller BLE", null);
            _netPort = OpenPort("DAW Controller Network", "DAWCNET01");
        });
        // The engines may start before their ports exist, which is why the sinks read the port
        // fields on every message.
        if (_settings.BleEnabled) _ble = CreateBle();
        if (_settings.NetEnabled) _net = CreateNet();

        _tray = new NotifyIcon { Text = Program.AppName, Icon = _icon, ContextMenuStrip = BuildMenu(), Visible = true };
        _tray.DoubleClick += (_, _) => ShowStatus();
        _form = CreateForm();
        _form.Show();
    }

    // ---- ログ ----

    private void AddLog(string msg)
    {
        // May be called from engine threads. The lock guards the queue, and only the newest 200
        // lines are kept.
        _log.Write(msg);
        lock (_recent)
        {
            _recent.Enqueue($"{DateTime.Now:HH:mm:ss} {msg}");
            while (_recent.Count > 200) _recent.Dequeue();
        }
    }

    // ---- MIDIポート ----

    private MidiPort? OpenPort(string name, string? productInstanceId)
    {
        // Tries a Windows MIDI Services virtual port first, then an existing WinMM port with the
        // same name. Returns null if both fail.
        var wms = productInstanceId is null
            ? WmsVirtualMidiPort.TryCreate(name, out var error)
            : WmsVirtualMidiPort.TryCreate(name, out error, productInstanceId);
        if (wms is not null)
        {
            wms.Log = AddLog;
            AddLog(L.T("MIDIポートを作成しました: " + wms.PortName, "MIDI port created: " + wms.PortName));
            return new MidiPort(wms.PortName, m => wms.Send(m), wms);
        }
        AddLog(L.T($"Windows MIDI Services のポートを作れません: {error} → loopMIDI のポート「{name}」を探します",
                   $"Cannot create a Windows MIDI Services port: {error} → looking for the loopMIDI port \"{name}\""));
        try
        {
            var mm = WinMmMidiOut.OpenByName(name);
            if (mm is not null)
            {
                AddLog(L.T("MIDIポートを開きました: " + mm.PortName, "MIDI port opened: " + mm.PortName));
                return new MidiPort(mm.PortName, m => mm.Send(m), mm);
            }
            // Lists the WinMM ports that do exist, so the log shows which name to create.
            var ports = string.Join(", ", WinMmMidiOut.ListPorts());
            AddLog(L.T($"「{name}」が見つかりません (あるポート: {ports})", $"\"{name}\" not found (ports: {ports})"));
        }
        catch (Exception ex)
        {
            AddLog(L.T("MIDIポートを開けません: " + ex.Message, "Cannot open a MIDI port: " + ex.Message));
        }
        return null;
    }

    // ---- エンジン ----

    private BleMidiEngine CreateBle()
    {
        var e = new BleMidiEngine();
        e.SetApproved(_settings.BleApproved);
        e.Log += AddLog;
        // The sink reads `_blePort` on every message, so a port opened later is used without
        // rewiring.
        e.MidiSink = m => _blePort?.Send(m);
        // 接続で覚えた機器名（UIスレッド外から来る）
        e.DeviceApproved += name => _ui.Post(_ =>
        {
            // Runs on the UI thread. The case-insensitive check keeps a name already in the
            // approved list from being added or saved twice.
            if (_settings.BleApproved.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
            _settings.BleApproved.Add(name);
            _settings.Save();
        }, null);
        e.Start();
        return e;
    }

    private NetworkMidiEngine CreateNet()
    {
        var e = new NetworkMidiEngine();
        e.SetApproved(_settings.NetApproved);
        e.Log += AddLog;
        e.MidiSink = m => _netPort?.Send(m);
        e.Start();
        return e;
    }

    /// <summary>カードの「Active」。無効で破棄、有効で作り直して開始（破棄したエンジンは再開できない）。</summary>
    private void OnToggle(bool isBle, bool enabled)
    {
        // The old engine is disposed and a fresh one built, because a disposed engine cannot be
        // started again. Enabling twice also yields a new engine.
        if (isBle)
        {
            _settings.BleEnabled = enabled;
            _ble?.Dispose();
            _ble = enabled ? CreateBle() : null;
        }
        else
        {
            _settings.NetEnabled = enabled;
            _net?.Dispose();
            _net = enabled ? CreateNet() : null;
        }
        _settings.Save();
        string name = isBle ? "Bluetooth" : L.T("ネットワーク", "Network");
        AddLog(enabled ? L.T(name + "を有効にしました", name + " enabled") : L.T(name + "を無効にしました", name + " disabled"));
    }

    public StatusSnapshot Snapshot()
    {
        // Each engine field is read once, so all values for one transport come from the same
        // instance even if it is swapped meanwhile.
        var b = _ble;
        var n = _net;
        string[] recent;
        // Copied under the lock, because AddLog may enqueue from another thread.
        lock (_recent) recent = _recent.ToArray();
        return new StatusSnapshot(
            _settings.BleEnabled, b?.State ?? EngineState.Stopped, b?.ConnectedDeviceName ?? "", _blePort?.Name ?? "",
            b?.TotalMessages ?? 0, b?.LastMidiAt, b?.LastRttMs, b?.JitterMs, b?.LatencyScore,
            _settings.NetEnabled, n?.State ?? EngineState.Stopped, n?.ConnectedPeerName ?? "", _netPort?.Name ?? "",
            n?.TotalMessages ?? 0, n?.LastMidiAt, n?.LastRttMs, n?.JitterMs, n?.LatencyScore,
            recent);
    }

    // ---- ステータスウインドウから呼ばれるもの ----

    public UiLanguage CurrentLanguage => _settings.Language;

    /// <summary>言語を保存し、ウインドウ（同じ位置、表示中なら表示）とトレイメニューを作り直す。</summary>
    public void SetLanguage(UiLanguage lang)
    {
        _settings.Language = lang;
        _settings.Save();
        // Set before CreateForm, so the new window and menu are built in the new language.
        L.Setting = lang;

        var old = _form;
        _form = CreateForm();
        // The new window takes the old one's bounds and is shown only if the old one was visible.
        _form.StartPosition = FormStartPosition.Manual;
        _form.Bounds = old.Bounds;
        if (old.Visible) _form.Show();
        old.Hide();
        _ui.Post(_ => old.Dispose(), null);   // 古いウインドウのメニュー処理が終わってから破棄

        var oldMenu = _tray.ContextMenuStrip;
        // The new menu is attached before the old one is disposed.
        _tray.ContextMenuStrip = BuildMenu();
        oldMenu?.Dispose();
    }

    public bool AutoStartEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any value under the app's name counts as enabled, whatever path it holds.
            return key?.GetValue(Program.AppName) is not null;
        }
    }

    public void SetAutoStart(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The executable path is quoted, so a path with spaces runs as one command.
            if (enabled) key.SetValue(Program.AppName, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(Program.AppName, false);
        }
        catch (Exception ex)
        {
            // Registry errors are logged, not thrown, so the window's toggle call always returns.
            AddLog(L.T("自動起動を設定できません: " + ex.Message, "Cannot set launch at startup: " + ex.Message));
        }
    }

    public bool AllowBothTransports => _settings.AllowBothTransports;

    /// <summary>両方接続の競合バー: 選ばなかった方は「Active」を外したのと同じく無効にする。</summary>
    public void ResolveDualConflict(DualChoice choice)
    {
        // OnToggle's first argument is "is Bluetooth". Choosing Bluetooth therefore disables the
        // network engine, and choosing network disables Bluetooth. Any other choice keeps both and
        // remembers that.
        switch (choice)
        {
            case DualChoice.UseBle: OnToggle(false, false); break;
            case DualChoice.UseNet: OnToggle(true, false); break;
            default:
                _settings.AllowBothTransports = true;
                _settings.Save();
                break;
        }
    }

    public IReadOnlyList<string> BleApprovedNames => _settings.BleApproved;
    public IReadOnlyList<string> NetApprovedNames => _settings.NetApproved;
    /// <summary>
    /// Gives a name only while the engine reports Connected, and null otherwise or when the engine
    /// is off.
    /// </summary>
    public string? BleConnectedName => _ble is { State: EngineState.Connected } b ? b.ConnectedDeviceName : null;
    public string? NetConnectedName => _net is { State: EngineState.Connected } n ? n.ConnectedPeerName : null;
    public (string, int)[] BleCandidates => _ble?.Candidates ?? [];

    public (string Name, string Source)[] NetDiscovered =>
        (_net?.Discovered ?? []).Select(d => (d.Name, $"{d.Ip}:{d.Port}")).ToArray();

    public void ArmBleConnect()
    {
        _ble?.ArmConnect();
        // The log line is written even when the Bluetooth engine is off and nothing was armed.
        AddLog(L.T("60秒間、見つかったMIDI機器に接続して記憶します", "For 60 seconds, connecting to any MIDI device found and remembering it"));
    }

    public void UnapproveBle(string name)
    {
        // Removes every case-insensitive match. The engine gets the new list and drops a current
        // connection that is no longer approved.
        _settings.BleApproved.RemoveAll(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        _settings.Save();
        _ble?.SetApproved(_settings.BleApproved);
        _ble?.DisconnectIfNotApproved();
    }

    public void ApproveNet(string name)
    {
        // Adds the name only if it is absent (case-insensitive), then has the running engine
        // connect to it right away.
        if (!_settings.NetApproved.Contains(name, StringComparer.OrdinalIgnoreCase)) _settings.NetApproved.Add(name);
        _settings.Save();
        _net?.SetApproved(_settings.NetApproved);
        _net?.ConnectNow(name);
    }

    public void UnapproveNet(string name)
    {
        _settings.NetApproved.RemoveAll(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        _settings.Save();
        _net?.SetApproved(_settings.NetApproved);   // エンジンが外した機器を切断する
    }

    // ---- ウインドウとトレイ ----

    private StatusForm CreateForm() => new(Snapshot, OnToggle, this, _icon);

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(L.T("状態を表示", "Show status"), null, (_, _) => ShowStatus());
        menu.Items.Add(L.T("ログを開く", "Open log"), null, (_, _) => _log.OpenInNotepad());
        menu.Items.Add(new ToolStripSeparator());
        // ExitThread leads to ExitThreadCore below.
        menu.Items.Add(L.T("終了", "Exit"), null, (_, _) => ExitThread());
        return menu;
    }

    private void ShowStatus()
    {
        _form.Show();
        // Restores a minimized window before activating it, so it actually comes to the front.
        if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
        _form.Activate();
    }

    /// <summary>終了: エンジン・ポート・アイコンを片付けてからメッセージループを終える。</summary>
    protected override void ExitThreadCore()
    {
        // The icon is hidden first so it does not linger in the tray. Engines are disposed before
        // the ports their sinks write to.
        _tray.Visible = false;
        _ble?.Dispose();
        _net?.Dispose();
        _blePort?.Owner.Dispose();
        _netPort?.Owner.Dispose();
        _tray.Dispose();
        _form.Dispose();
        base.ExitThreadCore();
    }
}
