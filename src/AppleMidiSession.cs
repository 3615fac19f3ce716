/*
 * Runs one AppleMIDI (RTP-MIDI) session as the initiator against a single peer address. The
 * constructor binds a control UDP port and the port after it for data, then starts a receive loop
 * on each. ConnectAsync invites the control port and then the data port, one at a time, through
 * the shared `_pending` completion source; HandlePacket resolves it on OK or NO, and a BY or
 * Dispose also ends it. Once both ports accept, a CK0 goes out every two seconds, and each
 * matching CK1 adds a round-trip sample to LatencyStats. RTP packets on the data port are split
 * into channel messages by ParseMidiList and raised through MidiReceived from the receive loop.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DawControllerBleReceiver;

/// <summary>
/// AppleMIDI (RTP-MIDI) のセッション 1 本分。こちらが開始側 (initiator) になり、
/// 相手の制御ポート → データポートへ招待し、クロック同期を続けながら RTP-MIDI を受信する。
/// </summary>
internal sealed class AppleMidiSession : IDisposable
{
    private const uint ProtocolVersion = 2;
    private static readonly TimeSpan InviteInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// If less than this is left before the deadline, no further invitation is sent and the attempt
    /// times out.
    /// </summary>
    private static readonly TimeSpan MinInviteWait = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(2);   // LatencyStats の鮮度 (3 秒) より短く

    private readonly IPAddress _peer;
    private readonly IPEndPoint _peerControl;
    private readonly IPEndPoint _peerData;
    private readonly UdpClient _control;
    private readonly UdpClient _data;
    private readonly byte[] _localName;
    /// <summary>
    /// SSRC and token come fresh for each session. An OK or NO counts only if it echoes `_token`,
    /// so replies meant for another session's invitation are dropped.
    /// </summary>
    private readonly uint _ssrc = RandomUInt32();
    private readonly uint _token = RandomUInt32();
    /// <summary>
    /// One monotonic clock serves both the invitation deadlines and the CK timestamps (through
    /// Now100us), so the timestamps start near zero when the session is constructed.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly LatencyStats _rtt = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Holds the single invitation being awaited. InviteAsync publishes it and clears it in its
    /// finally block. HandlePacket completes it on OK or NO, and BY and Dispose complete it as a
    /// refusal.
    /// </summary>
    private volatile TaskCompletionSource<(bool Ok, string Name)>? _pending;   // 応答待ちの招待
    private volatile bool _pendingOnData;   // 応答待ちの招待がデータポート宛てか
    private volatile bool _invited;         // 招待を送った (Dispose で BY を送る)
    private volatile bool _connected;
    private volatile bool _peerLeft;        // 相手から BY を受けた
    /// <summary>
    /// Taken from the last accepted OK or NO. While it is still 0, a BY from the peer address is
    /// accepted whatever SSRC it carries.
    /// </summary>
    private uint _peerSsrc;
    /// <summary>
    /// A matching CK1 swaps this back to -1, so each CK0 yields at most one RTT sample. A newer CK0
    /// overwrites it, so a late reply to the older one is not counted.
    /// </summary>
    private long _ckPending = -1;           // 応答待ちの CK0 のタイムスタンプ1 (無ければ -1)
    /// <summary>
    /// Stored as ticks in a long so both receive loops and readers of LastActivityAt can use
    /// Interlocked on it. It starts at construction time, in local time.
    /// </summary>
    private long _lastActivityTicks = DateTime.Now.Ticks;
    /// <summary>
    /// Goes from 0 to 1 once, through Interlocked.Exchange in Dispose.
    /// </summary>
    private int _disposed;

    public event Action<string>? Log;
    /// <summary>受信した MIDI メッセージ 1 件 (ステータスバイト込み)</summary>
    public event Action<byte[]>? MidiReceived;

    /// <summary>相手が OK で名乗った名前</summary>
    public string PeerName { get; private set; } = "";
    /// <summary>ConnectAsync の成功から、BY を受けるか Dispose されるまで true</summary>
    public bool IsConnected => _connected;
    /// <summary>相手から最後にパケットを受けた時刻</summary>
    public DateTime LastActivityAt => new(Interlocked.Read(ref _lastActivityTicks));
    /// <summary>クロック同期の往復時間 [ms] — 直近のサンプルの平均 (未接続・期限切れでは null)</summary>
    public double? LastRttMs => _connected ? _rtt.Average : null;
    /// <summary>クロック同期の往復時間のばらつき (標準偏差) [ms]</summary>
    public double? JitterMs => _connected ? _rtt.Jitter : null;

    private bool Disposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// 制御ポート localControlPort とデータポート localControlPort + 1 を開く。
    /// 使用中なら SocketException (呼び出し側が別のポートで再試行する)。
    /// </summary>
    public AppleMidiSession(IPAddress peer, int peerControlPort, string localName, int localControlPort)
    {
        _peer = peer;
        _peerControl = new IPEndPoint(peer, peerControlPort);
        // The data endpoint is always the peer's control port + 1, matching the local pair bound
        // below.
        _peerData = new IPEndPoint(peer, peerControlPort + 1);
        _localName = Encoding.UTF8.GetBytes(localName);
        _control = Bind(localControlPort);
        try { _data = Bind(localControlPort + 1); }
        catch { _control.Dispose(); throw; }   // データ側が取れなければ制御側も返してから投げる
        // The loops start before ConnectAsync, so an OK to the very first invitation is never
        // missed. The tasks are not awaited; they end when Dispose closes the sockets or on a
        // network error.
        _ = ReceiveLoopAsync(_control, isData: false);
        _ = ReceiveLoopAsync(_data, isData: true);
    }

    /// <summary>ポートを開く。実行環境によってはアドレス再利用が既定で有効なので明示的に切り、使用中なら必ず失敗させる</summary>
    private static UdpClient Bind(int port)
    {
        // IPv4 only, bound on every local interface.
        var udp = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            return udp;
        }
        catch { udp.Dispose(); throw; }
    }

    /// <summary>
    /// 制御ポート、続いてデータポートへ招待し、両方 OK なら同期を始めて true。
    /// NO・時間切れ (両ポート合わせて timeout) ではログを出して false。
    /// </summary>
    public async Task<bool> ConnectAsync(TimeSpan timeout)
    {
        // Both invitations share this one deadline. For example, with a 5 s timeout and a control
        // OK after 3.2 s, the data invitation has 1.8 s left.
        var deadline = _clock.Elapsed + timeout;
        var controlName = await InviteAsync(onData: false, deadline).ConfigureAwait(false);
        if (controlName is null) return false;
        var dataName = await InviteAsync(onData: true, deadline).ConfigureAwait(false);
        if (dataName is null) return false;
        // Prefers the name given on the control port and falls back to the data port's name when
        // that one is empty.
        PeerName = controlName.Length > 0 ? controlName : dataName;
        // `_connected` is set before the sync loop starts, because SyncLoopAsync runs only while
        // it is true. The first CK goes out at once, so an RTT appears without waiting a full
        // interval.
        _connected = true;
        SendClockSync();
        _ = SyncLoopAsync(_cts.Token);
        return true;
    }

    /// <summary>招待 (IN) を約 1 秒ごとに再送する。OK なら相手の名前、NO・時間切れ・破棄では null</summary>
    private async Task<string?> InviteAsync(bool onData, TimeSpan deadline)
    {
        var (udp, to) = onData ? (_data, _peerData) : (_control, _peerControl);
        string portJa = onData ? "データ" : "制御", portEn = onData ? "data" : "control";
        var tcs = new TaskCompletionSource<(bool Ok, string Name)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The port flag is written before the completion source is published. A handler that sees
        // the new `_pending` therefore also sees which port it belongs to.
        _pendingOnData = onData;
        _pending = tcs;
        // Set as soon as an invitation goes out, so Dispose sends BY even if no answer ever came.
        _invited = true;
        // Built once and resent unchanged, with the same token on every retry.
        var invitation = BuildSessionPacket("IN");
        try
        {
            while (!Disposed)
            {
                // 残りわずか (タイマーが少し早く満了した場合など) なら招待を重ねず時間切れとする
                var left = deadline - _clock.Elapsed;
                if (left < MinInviteWait)
                {
                    Log?.Invoke(L.T($"招待に応答がありません ({portJa}ポート {to})",
                                    $"No answer to the invitation ({portEn} port {to})"));
                    return null;
                }
                TrySend(udp, invitation, to);
                // Waits the shorter of the time left and 1 s. With 2.4 s left it sends at 2.4, 1.4
                // and 0.4 s remaining. After the last 0.4 s wait, under 50 ms is left and it gives
                // up, so three invitations are sent.
                var wait = Task.Delay(left < InviteInterval ? left : InviteInterval);
                // If the delay finishes first, the loop resends. The completion source only ever
                // completes through TrySetResult, so awaiting it below does not throw.
                if (await Task.WhenAny(tcs.Task, wait).ConfigureAwait(false) != tcs.Task) continue;
                var (ok, name) = await tcs.Task.ConfigureAwait(false);
                // Checked before `ok` so that a refusal caused by Dispose returns quietly, without
                // the "declined" log.
                if (Disposed) return null;
                if (ok) return name;
                Log?.Invoke(L.T($"接続を断られました ({portJa}ポート {to})",
                                $"The device declined the invitation ({portEn} port {to})"));
                return null;
            }
            return null;
        }
        finally { _pending = null; }
    }

    /// <summary>受信ループ (ソケットごと)。閉じた後の例外は黙って終える</summary>
    private async Task ReceiveLoopAsync(UdpClient udp, bool isData)
    {
        while (!Disposed)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync().ConfigureAwait(false); }
            // 以前の送信に対する ICMP 到達不能の通知 (Windows) — 受信は続ける
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception ex)
            {
                if (!Disposed) Log?.Invoke(L.T("受信エラー (ネットワーク): " + ex.Message, "Receive error (network): " + ex.Message));
                return;
            }
            // Packets are matched by address only, so any port on the peer host is accepted.
            if (!r.RemoteEndPoint.Address.Equals(_peer)) continue;   // 相手以外からのパケットは無視
            // Every packet from the peer refreshes the activity time, even one that is later
            // ignored or fails to parse.
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.Now.Ticks);
            // A failure inside the handler is logged and the loop keeps receiving.
            try { HandlePacket(udp, r.Buffer, r.RemoteEndPoint, isData); }
            catch (Exception ex)
            {
                if (!Disposed) Log?.Invoke(L.T("受信パケットの処理エラー: " + ex.Message, "Error handling a packet: " + ex.Message));
            }
        }
    }

    private void HandlePacket(UdpClient udp, byte[] p, IPEndPoint from, bool isData)
    {
        // Session commands start with FF FF. An RTP version-2 packet's first byte is 0x80–0xBF, so
        // the two kinds cannot be confused.
        if (p.Length >= 4 && p[0] == 0xFF && p[1] == 0xFF)
        {
            string cmd = Encoding.ASCII.GetString(p, 2, 2);
            switch (cmd)
            {
                case "OK":
                case "NO":
                    // 招待への応答 — こちらのトークンを繰り返しているもので、待っているポートに来たものだけ
                    if (p.Length < 16 || ReadU32(p, 8) != _token) return;
                    // A reply counts only for the port now being awaited. An OK arriving on the
                    // control socket while the data invitation is pending is ignored.
                    if (_pending is { } tcs && _pendingOnData == isData)
                    {
                        _peerSsrc = ReadU32(p, 12);
                        tcs.TrySetResult((cmd == "OK", ReadName(p)));
                    }
                    return;
                case "BY":
                    // Once an SSRC is known, a BY must carry it. Before any OK or NO has been
                    // accepted, any BY of 16 bytes or more from the peer address counts.
                    if (p.Length < 16 || (_peerSsrc != 0 && ReadU32(p, 12) != _peerSsrc)) return;
                    // Prevents Dispose from sending a BY back to a peer that has already left.
                    _peerLeft = true;
                    if (_connected)
                        Log?.Invoke(L.T($"「{PeerName}」がセッションを終了しました", $"\"{PeerName}\" ended the session"));
                    _connected = false;
                    // A BY during an invitation ends it as a refusal.
                    _pending?.TrySetResult((false, ""));
                    return;
                case "CK": HandleClockSync(udp, p, from); return;
                default: return;   // 相手からの招待 (IN)・受信報告 (RS) などは使わない
            }
        }
        // RTP-MIDI: バージョン 2 の RTP ヘッダ (12 バイト + CSRC) の後に MIDI コマンド部
        if (!isData || p.Length <= 12 || (p[0] & 0xC0) != 0x80) return;
        // The low 4 bits hold the CSRC count, 4 bytes each. For example, 0x82 gives 12 + 8 = 20
        // bytes of header.
        int header = 12 + 4 * (p[0] & 0x0F);
        if (p.Length <= header) return;
        // Each message goes to subscribers as its own array, and a subscriber's exception does not
        // stop the rest.
        foreach (var m in ParseMidiList(p.AsSpan(header)))
            try { MidiReceived?.Invoke(m); } catch { /* 受け手の例外で受信ループを止めない */ }
    }

    /// <summary>クロック同期 (CK)。相手の count 0 には count 1 で答え、こちらの count 0 への応答 (count 1) で往復時間を測る</summary>
    private void HandleClockSync(UdpClient udp, byte[] p, IPEndPoint from)
    {
        // A CK packet is 36 bytes. The count is at byte 8 and the timestamps are at 12, 20 and 28.
        if (p.Length < 36) return;
        ulong ts1 = ReadU64(p, 12), ts2 = ReadU64(p, 20);
        switch (p[8])
        {
            case 0:
                // Answers the peer's CK0 with count 1. It echoes timestamp 1 and puts this side's
                // clock in timestamp 2.
                TrySend(udp, BuildClockSync(1, ts1, Now100us(), 0), from);
                break;
            case 1:
                // 応答待ちの CK0 のタイムスタンプ1 と一致するときだけ (古い応答・偽の応答は数えない)
                long t1 = unchecked((long)ts1);
                // -1 is the "none pending" sentinel, so a timestamp 1 that casts to a negative
                // value is rejected. CompareExchange clears the slot only when it holds exactly
                // this timestamp.
                if (t1 < 0 || Interlocked.CompareExchange(ref _ckPending, -1, t1) != t1) return;
                ulong ts3 = Now100us();
                // The CK2 completes the exchange for the peer. The RTT is timestamp 3 minus
                // timestamp 1, both on this side's clock, so the peer's clock offset does not
                // enter it. For example, ts1 = 5000 and ts3 = 5037 give 3.7 ms.
                TrySend(udp, BuildClockSync(2, ts1, ts2, ts3), from);
                _rtt.Add((ts3 - ts1) / 10.0);   // 100µs 単位 → ms
                break;
        }
    }

    /// <summary>接続中は 2 秒ごとにクロック同期を送る</summary>
    private async Task SyncLoopAsync(CancellationToken ct)
    {
        try
        {
            // Ends after the next wake once `_connected` turns false through a BY. Dispose's
            // cancellation breaks the delay at once.
            while (_connected)
            {
                await Task.Delay(SyncInterval, ct).ConfigureAwait(false);
                if (!_connected) break;
                SendClockSync();
            }
        }
        catch (OperationCanceledException) { /* Dispose */ }
    }

    private void SendClockSync()
    {
        ulong now = Now100us();
        // Records the pending timestamp before sending, so even a very fast CK1 finds it. Each new
        // CK0 replaces the previous one.
        Interlocked.Exchange(ref _ckPending, (long)now);
        TrySend(_data, BuildClockSync(0, now, 0, 0), _peerData);
    }

    /// <summary>
    /// RTP-MIDI の MIDI コマンド部 (RTP ヘッダの直後から) を読み、チャンネルメッセージを 1 件ずつ返す。
    /// 先頭はフラグ B/J/Z/P と長さ。2 件目以降のコマンドの前 (Z なら 1 件目の前にも) にデルタタイムがあり、
    /// ランニングステータスが効く。リアルタイム (F8–FF)・SysEx・システムコモンは読み飛ばし、
    /// リカバリジャーナル (J) は長さの外にあるので見ない。
    /// </summary>
    internal static List<byte[]> ParseMidiList(ReadOnlySpan<byte> p)
    {
        var msgs = new List<byte[]>();
        if (p.Length < 1) return msgs;
        // The low 4 bits are the length when the B flag is clear. With B set, they become the high
        // bits of a 12-bit length, so 0x81 0x20 gives 0x120 = 288.
        int len = p[0] & 0x0F, i = 1;
        if ((p[0] & 0x80) != 0)   // B: 長さは 12 ビット (下位 8 ビットが次のバイト)
        {
            if (p.Length < 2) return msgs;
            len = (len << 8) | p[1];
            i = 2;
        }
        // The declared length is clamped to the bytes actually present.
        int end = Math.Min(p.Length, i + len);
        bool delta = (p[0] & 0x20) != 0;   // Z: 1 件目の前にもデルタタイム
        // 0 means there is no running status yet.
        byte running = 0;
        // Example: 06 90 3C 64 00 3C 00 gives [90 3C 64]. Then a one-byte delta 00 is skipped, and
        // 3C 00 reuses running status 90 to give [90 3C 00].
        while (i < end)
        {
            if (delta)
            {
                // デルタタイム: 1〜4 バイト、最後以外は最上位ビットが立つ
                for (int k = 0; k < 4 && i < end; k++)
                    if ((p[i++] & 0x80) == 0) break;
                // A delta that runs to the end leaves no command, so parsing stops.
                if (i >= end) break;
            }
            // Every command after the first is preceded by a delta time, whatever the Z flag says.
            delta = true;
            byte b = p[i];
            if (b >= 0xF8) { i++; continue; }   // リアルタイム: 1 バイトのコマンド、ランニングステータスは保つ
            if (b >= 0xF0)                        // SysEx・システムコモン: 読み飛ばし、ランニングステータスは解除
            {
                running = 0;
                i++;
                if (b == 0xF0 || b == 0xF7)
                {
                    // SysEx (分割時は F0…F0 / F7…F0 / F7…F7 / 取消し F7…F4) — 終端バイトまで
                    while (i < end && p[i] != 0xF7 && p[i] != 0xF0 && p[i] != 0xF4) i++;
                    // Steps past the terminator. If none was found, this moves past the end and
                    // the loop exits.
                    i++;
                }
                else i += b == 0xF2 ? 2 : b is 0xF1 or 0xF3 ? 1 : 0;   // システムコモンのデータバイト
                continue;
            }
            byte status;
            // A status byte becomes the running status for the data bytes that follow.
            if (b >= 0x80) { status = running = b; i++; }
            else if (running != 0) status = running;   // ランニングステータス
            else break;                                 // ステータスの無いデータバイト — 以降は信用できない
            // The mask matches C0–DF. For example, 0xC5 takes one data byte and 0x90 takes two.
            int n = (status & 0xE0) == 0xC0 ? 1 : 2;    // C0 (プログラムチェンジ)・D0 (チャンネルプレッシャ) はデータ 1 バイト
            // A truncated command or a data byte with its high bit set stops parsing. Messages
            // already collected are kept.
            if (i + n > end || p[i] >= 0x80 || (n == 2 && p[i + 1] >= 0x80)) break;   // 途切れた・壊れたコマンド
            msgs.Add(n == 1 ? new[] { status, p[i] } : new[] { status, p[i], p[i + 1] });
            i += n;
        }
        return msgs;
    }

    // ---------- パケットの組み立て (ビッグエンディアン) ----------

    /// <summary>IN / BY: FF FF, 2 文字, バージョン, トークン, SSRC (IN は名前 + NUL が続く)</summary>
    private byte[] BuildSessionPacket(string cmd)
    {
        // 16 bytes of header. IN adds the local name and one more byte for the terminating NUL.
        var p = NewCommand(cmd, 16 + (cmd == "IN" ? _localName.Length + 1 : 0));
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), ProtocolVersion);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(8), _token);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(12), _ssrc);
        if (cmd == "IN") _localName.CopyTo(p, 16);   // 末尾の NUL は 0 初期化のまま
        return p;
    }

    /// <summary>CK: FF FF 'C' 'K', SSRC, count, 詰め物 3 バイト, タイムスタンプ 1〜3 (計 36 バイト)</summary>
    private byte[] BuildClockSync(byte count, ulong ts1, ulong ts2, ulong ts3)
    {
        var p = NewCommand("CK", 36);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(4), _ssrc);
        // Bytes 9–11 stay zero as padding.
        p[8] = count;
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(12), ts1);
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(20), ts2);
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(28), ts3);
        return p;
    }

    private static byte[] NewCommand(string cmd, int length)
    {
        var p = new byte[length];
        p[0] = p[1] = 0xFF;
        // Only the first two characters of `cmd` are used.
        p[2] = (byte)cmd[0]; p[3] = (byte)cmd[1];
        return p;
    }

    private static uint ReadU32(byte[] p, int at) => BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(at));
    private static ulong ReadU64(byte[] p, int at) => BinaryPrimitives.ReadUInt64BigEndian(p.AsSpan(at));

    /// <summary>OK / IN の名前 (16 バイト目から NUL まで、UTF-8)</summary>
    private static string ReadName(byte[] p)
    {
        // Reads from byte 16 up to the first NUL, or to the end of the packet if there is none.
        if (p.Length <= 16) return "";
        int end = Array.IndexOf(p, (byte)0, 16);
        return Encoding.UTF8.GetString(p, 16, (end < 0 ? p.Length : end) - 16);
    }

    /// <summary>クロック同期の時刻 (100µs 単位、単調増加)</summary>
    private ulong Now100us() => (ulong)(_clock.Elapsed.Ticks / 1000);

    /// <summary>
    /// Takes the first four bytes of a new Guid.
    /// </summary>
    private static uint RandomUInt32() => BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);

    /// <summary>送信する。閉じた後・一時的な送信失敗は無視 (再送と時間切れで扱う)</summary>
    private static void TrySend(UdpClient udp, byte[] p, IPEndPoint to)
    {
        // A synchronous send. Failures are swallowed, and the invitation retries and deadline
        // handle them.
        try { udp.Send(p, p.Length, to); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    /// <summary>接続中 (または招待済み) なら両ポートへ BY を送り、ソケットを閉じる。2 回呼んでもよい</summary>
    public void Dispose()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cleared before cancelling, so the sync loop stops whichever check it reaches first.
        _connected = false;
        _cts.Cancel();
        // Sends a BY only when an invitation went out and the peer has not already ended the
        // session. It carries the same token and SSRC as the invitations.
        if (_invited && !_peerLeft)
        {
            var bye = BuildSessionPacket("BY");
            TrySend(_control, bye, _peerControl);
            TrySend(_data, bye, _peerData);
        }
        // Wakes a pending InviteAsync, which then sees Disposed and returns null.
        _pending?.TrySetResult((false, ""));
        // Closing the sockets makes the pending ReceiveAsync calls throw, which ends both receive
        // loops without logging.
        _control.Dispose();
        _data.Dispose();
    }
}
