/*
 * Runs one background loop that finds AppleMIDI peers over mDNS, picks one, and opens an
 * AppleMidiSession to it. Received MIDI is counted and forwarded to MidiSink. While connected, the
 * loop polls every three seconds. It drops the session on silence, on a switch request or when the
 * peer's approval is removed, then goes back to scanning. ConnectNow and SetApproved only set
 * volatile fields and the _switchRequested flag; the loop thread acts on them. Discovery results
 * build up in a cache shared with callers through the _discovered snapshot array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Zeroconf;

namespace DawControllerBleReceiver;

/// <summary>
/// BLE MIDI 経路が使えない環境の代替トランスポート。
/// mDNS で AppleMIDI (RTP-MIDI) 機器を探索して接続する。
/// </summary>
public sealed class NetworkMidiEngine : IDisposable
{
    /// <summary>
    /// First of the three local control ports tried in turn when opening a session (5008, then
    /// 5010, then 5012).
    /// </summary>
    private const int LocalControlPort = 5008;

    private readonly CancellationTokenSource _cts = new();
    // ポーリングパネルが使う列挙済み AppleMIDI 機器 (Name, IP, Port) — 最近見えた機器を表示する
    private volatile (string Name, string Ip, int Port)[] _discovered = Array.Empty<(string, string, int)>();
    /// <summary>
    /// Replaced as a whole array by SetApproved, so readers always see one complete list without
    /// taking a lock. When it is empty, IsApproved is false for every name and auto-connect never
    /// picks a device.
    /// </summary>
    private volatile string[] _approved = Array.Empty<string>();
    private readonly object _discLock = new();
    /// <summary>
    /// Keyed by device name, ignoring case. Each entry carries the time it was last seen, and
    /// MergeDiscovered prunes entries after 90 seconds.
    /// </summary>
    private readonly Dictionary<string, (string Name, string Ip, int Port, DateTime At)> _discCache =
        new(StringComparer.OrdinalIgnoreCase);
    private AppleMidiSession? _session;
    private long _totalMessages;
    private DateTime _lastRateLimitedAt = DateTime.MinValue;
    private bool _disposed;
    private Task? _loop;             // Start で起動する単一ループタスク (二重起動防止)

    /// <summary>受信したMIDIのバイト列 (1メッセージ分)</summary>
    public Action<byte[]>? MidiSink { get; set; }
    public EngineState State { get; private set; } = EngineState.Stopped;
    public string? ConnectedPeerName { get; private set; }
    public long TotalMessages => Interlocked.Read(ref _totalMessages);
    public DateTime? LastMidiAt { get; private set; }
    public event Action<string>? Log;
    public event Action<EngineState, string?>? StateChanged;

    /// <summary>現在の接続のセッション応答時間 (RTT) [ms] (未接続では null)</summary>
    public double? LastRttMs => _session?.LastRttMs;
    /// <summary>現在の接続のジッタ [ms] (未接続では null)</summary>
    public double? JitterMs => _session?.JitterMs;

    /// <summary>遅延スコア [ms] = RTT + ジッタ×2 (小さいほど良い)</summary>
    public double? LatencyScore => LastRttMs is double r ? r + (JitterMs ?? 0) * 2.0 : null;

    /// <summary>ポーリングパネル用の列挙済み AppleMIDI 機器一覧 (名前, IP, ポート)</summary>
    public (string Name, string Ip, int Port)[] Discovered => _discovered;

    /// <summary>許可リスト (設定から渡す — 名前一致に大小文字は区別しない)。空 = 全て拒否</summary>
    public void SetApproved(IEnumerable<string> names)
    {
        // ToArray copies the sequence, so later changes to the caller's collection do not affect
        // approval.
        _approved = names.ToArray();
        _switchRequested = true;   // 許可リスト変更も必ず再評価 (外した機器の即時切断に使う)
    }

    /// <summary>
    /// A null name, for example while not connected, is never approved.
    /// </summary>
    private bool IsApproved(string? name)
        => name is not null && _approved.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Set by ConnectNow. The loop clears it when the request succeeds or after 20 seconds without
    /// the device being found.
    /// </summary>
    private volatile string? _connectRequest;
    private DateTime _connectRequestAt;
    private volatile bool _switchRequested;
    /// <summary>
    /// Counts three-second polls while connected. Every fifth one runs a short mDNS refresh.
    /// </summary>
    private int _connectedTicks;

    /// <summary>
    /// 指定機器へ今すぐ接続する (現行接続は解放して付け替え)。自動接続の許可リストは触らない。
    /// </summary>
    public void ConnectNow(string name)
    {
        _connectRequest = name;                     // nullで明示解除 (自動接続へ戻す)
        _connectRequestAt = DateTime.Now;           // 要求から一定時間だけ見つからなければ諦めて許可リストに戻す
        _switchRequested = true;                    // 次の検出ポーリングですぐ効かせる
    }

    public void Start()
    {
        if (_disposed || _loop is not null) return;   // Stop後の再Startで別ループを積まない
        // The loop runs on the thread pool and ends when Dispose cancels _cts.
        _loop = Task.Run(() => MainLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Raises StateChanged on the thread that calls it, which is the background loop except when
    /// Dispose calls it.
    /// </summary>
    private void SetState(EngineState s, string? peer = null)
    {
        State = s; ConnectedPeerName = peer;
        StateChanged?.Invoke(s, peer);
    }

    private async Task MainLoopAsync(CancellationToken ct)
    {
        SetState(EngineState.Scanning);
        Log?.Invoke(L.T("機器を探しています… (ネットワーク)", "Looking for device… (network)"));
        // Counts scans in a row that found no device; it sets the back-off at 245 and resets when
        // a device is picked.
        int missCount = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // ---------- 接続中 ----------
                if (_session is { IsConnected: true } current)
                {
                    if (_switchRequested)
                    {
                        _switchRequested = false;
                        var req = _connectRequest;
                        // Disconnects if the current peer is no longer approved, or if a specific
                        // device with a different name has been requested.
                        if (!IsApproved(ConnectedPeerName)
                            || (req is not null && !string.Equals(ConnectedPeerName, req, StringComparison.OrdinalIgnoreCase)))
                        {
                            Log?.Invoke(req is not null
                                ? L.T($"接続先を切り替えます → 「{req}」", $"Switching device → \"{req}\"")
                                : L.T("自動接続の解除により切断します", "Disconnecting (auto-connect approval removed)"));
                            DisposeSession();
                            SetState(EngineState.Scanning);
                            // Skips the 3 s delay so scanning and reconnecting start at once.
                            continue;
                        }
                    }
                    // 35 秒以上応答が無ければ途絶えたとみなして切断し、探索からやり直して再接続する
                    if (DateTime.Now - current.LastActivityAt > TimeSpan.FromSeconds(35))
                    {
                        Log?.Invoke(L.T("応答が途絶えました (ネットワーク) → 自動再接続します",
                                        "Device stopped responding (network) → reconnecting"));
                        DisposeSession();
                        SetState(EngineState.Scanning);
                    }
                    else
                    {
                        // 接続中もディスカバリを低頻度に続け、名前変更などを拾う
                        if (++_connectedTicks % 5 == 0)
                        {
                            try { MergeDiscovered(await ZeroconfResolver.ResolveAsync(
                                      "_apple-midi._udp.local.", TimeSpan.FromSeconds(2), retries: 2,
                                      cancellationToken: ct)); }
                            catch { /* 接続中の探索失敗は無害 */ }
                        }
                    }
                    // Also sets how quickly a switch request or a lost response is noticed: within
                    // about three seconds.
                    await Task.Delay(3000, ct);
                    continue;
                }

                // A session that exists but is no longer connected is closed here before a fresh
                // scan.
                if (_session is not null)
                {
                    Log?.Invoke(L.T("切断されました (ネットワーク) → 自動再接続します",
                                    "Disconnected (network) → reconnecting automatically"));
                    DisposeSession();
                    SetState(EngineState.Scanning);
                }

                // ---------- 探索 (mDNS) ----------
                var hosts = await ZeroconfResolver.ResolveAsync("_apple-midi._udp.local.", TimeSpan.FromSeconds(3),
                                                                 retries: 2, cancellationToken: ct);
                MergeDiscovered(hosts);
                // Reads the volatile field once, so the selection below uses a single consistent
                // list.
                var discovered = _discovered;
                _switchRequested = false;         // 未接続での選択が再評価そのもの (残すと接続直後に切断してしまう)
                var target = _connectRequest;
                // For example, ConnectNow at t=0 for a device that never appears: scans after t=20
                // s clear the request and fall back to the approval list.
                if (target is not null && DateTime.Now - _connectRequestAt > TimeSpan.FromSeconds(20))
                {
                    _connectRequest = null;       // 要求機器が長時間見つからない → 自動接続へ戻す
                    target = null;
                }
                (string Name, string Ip, int Port)? pick = null;
                if (target is not null)
                {
                    // While a request is pending, only that device may be chosen. If it is absent,
                    // the loop rescans after 1 s instead of auto-connecting to something else.
                    foreach (var d in discovered)
                        if (string.Equals(d.Name, target, StringComparison.OrdinalIgnoreCase))
                        { pick = d; break; }
                    if (pick is null)
                    {
                        await Task.Delay(1000, ct);
                        continue;
                    }
                }
                else
                {
                    // Auto mode takes the first approved device in the order of the cache's
                    // values.
                    foreach (var d in discovered)
                        if (IsApproved(d.Name)) { pick = d; break; }
                }
                if (pick is null)
                {
                    // 見つからない → 待ってから再探索 (長く続けば間隔を延ばす)
                    missCount++;
                    await Task.Delay(missCount > 60 ? 5000 : 2000, ct);
                    continue;
                }
                missCount = 0;
                // From here on, the chosen device's name, IP and port are used to open a session
                // and report progress.
                var (foundName, foundIp, foundPort) = pick.Value;
                Log?.Invoke(L.T($"機器を検出 (ネットワーク): 「{foundName}」 {foundIp}:{foundPort} → 接続します",
                                $"Device found (network): \"{foundName}\" {foundIp}:{foundPort} → connecting"));

                SetState(EngineState.Connecting, foundName);
                AppleMidiSession? sess = null;
                // Tries the next local port only when the constructor throws a SocketException.
                // Any other exception reaches the outer catch.
                foreach (var ctrlPort in new[] { LocalControlPort, 5010, 5012 })
                {
                    try
                    {
                        sess = new AppleMidiSession(IPAddress.Parse(foundIp), foundPort,
                                                     "DAW Controller Receiver", ctrlPort);
                        break;
                    }
                    catch (SocketException) { /* ポート使用中 → 次を試す */ }
                }
                if (sess is null)
                {
                    Log?.Invoke(L.T("受信ポート(UDP 5008-5013)が全て使用中です", "All local UDP ports (5008-5013) are in use"));
                    await Task.Delay(5000, ct);
                    continue;
                }
                // Handlers are attached before ConnectAsync, so events raised during the handshake
                // are not lost.
                sess.Log += m => Log?.Invoke(m);
                sess.MidiReceived += OnMidi;

                if (await sess.ConnectAsync(TimeSpan.FromSeconds(5)))
                {
                    if (ct.IsCancellationRequested) { sess.Dispose(); break; }   // 停止要求 — 状態通知せずループを抜ける
                    if (string.Equals(foundName, _connectRequest, StringComparison.OrdinalIgnoreCase)) _connectRequest = null;   // 要求が叶った → 自動接続へ戻す
                    _session = sess;
                    Log?.Invoke(L.T("接続しました (ネットワーク: " + sess.PeerName + ")", "Connected (network: " + sess.PeerName + ")"));
                    SetState(EngineState.Connected, sess.PeerName);
                }
                else
                {
                    // A failed handshake closes the socket at once; the loop scans again after 2
                    // s.
                    sess.Dispose();
                    SetState(EngineState.Scanning);
                    await Task.Delay(2000, ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // The session is dropped on any unexpected error, and identical messages are
                // logged at most once a minute.
                LogRateLimited(L.T("ネットワーク探索エラー: " + ex.Message + " → 再試行", "Network discovery error: " + ex.Message + " → retrying"));
                DisposeSession();
                SetState(EngineState.Scanning);
                // Cancellation during this back-off also ends the loop.
                try { await Task.Delay(3000, ct); } catch { break; }
            }
        }
        DisposeSession();   // 停止と接続確立が重なると Dispose の後にセッションが保存される — ループを抜けたら必ず閉じる
    }

    /// <summary>同じログ行は60秒に1回だけ出す</summary>
    private void LogRateLimited(string msg)
    {
        // For example, the same error at 0 s, 30 s and 61 s is logged at 0 s and 61 s. A different
        // message is logged at once and restarts the 60-second window.
        bool same = msg == _lastRateLimitedMsg;
        if (same && (DateTime.Now - _lastRateLimitedAt).TotalSeconds < 60) return;
        _lastRateLimitedMsg = msg; _lastRateLimitedAt = DateTime.Now;
        Log?.Invoke(msg);
    }
    private string? _lastRateLimitedMsg;

    /// <summary>
    /// Called by the session for each received message. The Interlocked increment lets
    /// TotalMessages be read from other threads. Exceptions from the sink are swallowed so that a
    /// failing consumer does not reach the session.
    /// </summary>
    private void OnMidi(byte[] m)
    {
        Interlocked.Increment(ref _totalMessages);
        LastMidiAt = DateTime.Now;
        try { MidiSink?.Invoke(m); } catch { }
    }

    /// <summary>探索結果をキャッシュへ統合し、最近見えた機器の一覧を作る</summary>
    private void MergeDiscovered(IReadOnlyList<IZeroconfHost> results)
    {
        lock (_discLock)
        {
            foreach (var host in results)
            {
                // Prefers an address without a colon (IPv4). Otherwise it takes the first address;
                // hosts with no address are skipped.
                var ip = host.IPAddresses.FirstOrDefault(a => !a.Contains(':')) ?? host.IPAddresses.FirstOrDefault();
                if (ip is null) continue;
                foreach (var svc in host.Services.Values)
                {
                    // Only AppleMIDI services are kept. Two hosts with the same display name share
                    // one cache entry, and the later one wins.
                    if (!svc.Name.Contains("_apple-midi", StringComparison.OrdinalIgnoreCase)) continue;
                    var name = string.IsNullOrWhiteSpace(host.DisplayName) ? svc.Name : host.DisplayName;
                    _discCache[name] = (name, ip, svc.Port, DateTime.Now);
                }
            }
            // 90秒以上見ていない機器は一覧から消す
            foreach (var k in _discCache.Where(kv => (DateTime.Now - kv.Value.At).TotalSeconds > 90)
                                        .Select(kv => kv.Key).ToList()) _discCache.Remove(k);
            // Publishes a new array rather than changing the old one, so Discovered callers never
            // see a list that is only partly updated.
            _discovered = _discCache.Values.Select(v => (v.Name, v.Ip, v.Port)).ToArray();
        }
    }

    private void DisposeSession()
    {
        // Exceptions from Dispose are ignored so that the field is always cleared.
        try { _session?.Dispose(); } catch { }
        _session = null;
    }

    public void Dispose()
    {
        _disposed = true;
        // Cancelling first stops the loop from storing a new session after this one is closed.
        _cts.Cancel();     // 最優先 — ループを先に止める
        DisposeSession();
        SetState(EngineState.Stopped);
    }
}
