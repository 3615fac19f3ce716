// Stand-in for the DAW Controller phone app's network MIDI session: it advertises an AppleMIDI
// (RTP-MIDI) session over mDNS, accepts an initiator's invitation, answers clock sync and sends
// the MIDI typed on standard input. Multicast stays on the loopback interface (the mDNS group
// is joined on 127.0.0.1 only and answers go by unicast), so nothing leaves the machine.
//
// Usage: PhoneSession [session name = "DAW Controller"] [control port = 5004; data port = next]
// Standard input: one MIDI command per line in hex (e.g. "90 3C 64"), or "bye" to end.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PhoneSession;

internal static class Program
{
    private static readonly string[] ServiceLabels = { "_apple-midi", "_udp", "local" };
    private static readonly string[] HostLabels = { "phone-session", "local" };
    private static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private static readonly object Gate = new();

    private static string _name = "DAW Controller";
    private static int _controlPort = 5004;
    private static readonly uint Ssrc = (uint)new Random().Next() ^ 0x5A5A0000;
    private static Socket _mdns = null!, _control = null!, _data = null!;

    // The connected initiator (guarded by Gate).
    private static IPEndPoint? _peerControl, _peerData;
    private static uint _peerSsrc, _peerToken;
    private static string? _peerName;
    private static ushort _sequence;
    private static bool _synced;

    private static int Main(string[] args)
    {
        if (args.Length > 0) _name = args[0];
        if (args.Length > 1 && (!int.TryParse(args[1], out _controlPort) || _controlPort < 1 || _controlPort > 65534))
        {
            Console.Error.WriteLine("usage: PhoneSession [session name] [control port]");
            return 2;
        }
        if (_name.Length == 0 || Encoding.UTF8.GetByteCount(_name) > 63)
        {
            Console.Error.WriteLine("the session name must be 1 to 63 bytes of UTF-8");
            return 2;
        }

        try
        {
            _control = BindLoopback(_controlPort);
            _data = BindLoopback(_controlPort + 1);
            _mdns = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _mdns.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _mdns.Bind(new IPEndPoint(IPAddress.Any, 5353));
            _mdns.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                                  new MulticastOption(MdnsGroup, IPAddress.Loopback));
        }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"cannot open UDP ports {_controlPort}, {_controlPort + 1} and 5353: {e.Message}");
            return 1;
        }

        StartReceiver(_mdns, OnMdns);
        StartReceiver(_control, (b, n, from) => OnSession(b, n, from, isData: false));
        StartReceiver(_data, (b, n, from) => OnSession(b, n, from, isData: true));
        Console.WriteLine($"\"{_name}\" advertised as {string.Join(".", ServiceLabels)}. on 127.0.0.1, "
                          + $"control port {_controlPort}, data port {_controlPort + 1}");

        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line.Equals("bye", StringComparison.OrdinalIgnoreCase))
            {
                SendBye();
                return 0;
            }
            SendMidi(line);
        }
        // Standard input closed (e.g. started in the background): keep serving until killed.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static Socket BindLoopback(int port)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Some runtimes turn address reuse on by default; off, a port already taken fails here.
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        s.Bind(new IPEndPoint(IPAddress.Loopback, port));
        return s;
    }

    private static void StartReceiver(Socket socket, Action<byte[], int, IPEndPoint> handle)
    {
        var thread = new Thread(() =>
        {
            var buffer = new byte[4096];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = socket.ReceiveFrom(buffer, ref from); }
                catch (SocketException) { continue; }
                try { handle(buffer, n, (IPEndPoint)from); }
                catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or FormatException) { }
            }
        }) { IsBackground = true };
        thread.Start();
    }

    // ---------- mDNS ----------

    private static void OnMdns(byte[] b, int n, IPEndPoint from)
    {
        // Only queries (QR bit clear), and only from this machine.
        if (n < 12 || (b[2] & 0x80) != 0 || !IPAddress.IsLoopback(from.Address)) return;
        int questions = U16(b, 4), pos = 12;
        bool wanted = false;
        for (int i = 0; i < questions; i++)
        {
            var name = ReadName(b, n, ref pos);
            int type = U16(b, pos);
            pos += 4;
            if (string.Equals(name, string.Join(".", ServiceLabels), StringComparison.OrdinalIgnoreCase)
                && (type == 12 || type == 255)) wanted = true;   // PTR or ANY
        }
        if (!wanted) return;
        var response = BuildMdnsResponse(U16(b, 0));
        _mdns.SendTo(response, from);   // unicast straight back to the asker
        Console.WriteLine($"answered mDNS query from {from}");
    }

    private static byte[] BuildMdnsResponse(int id)
    {
        var instance = new[] { _name }.Concat(ServiceLabels).ToArray();
        var w = new DnsWriter();
        w.U16(id); w.U16(0x8400);           // response, authoritative
        w.U16(1); w.U16(1); w.U16(0); w.U16(2);   // 1 question, 1 answer, 0 authority, 2 additional
        w.Name(ServiceLabels); w.U16(12); w.U16(1);   // the question, echoed
        w.Record(ServiceLabels, 12, () => w.Name(instance));   // PTR
        w.Record(instance, 33, () =>                            // SRV
        {
            w.U16(0); w.U16(0); w.U16(_controlPort);
            w.Name(HostLabels);
        });
        // The answer has PTR, SRV and A records but no TXT record, although DNS-SD expects one for
        // every service instance.
        w.Record(HostLabels, 1, () => w.Bytes(127, 0, 0, 1));   // A
        return w.ToArray();
    }

    /// <summary>Reads a possibly compressed name as "a.b.c" (no trailing dot).</summary>
    private static string ReadName(byte[] b, int n, ref int pos)
    {
        var labels = new List<string>();
        int p = pos, jumps = 0;
        bool jumped = false;
        while (true)
        {
            if (p >= n) throw new IndexOutOfRangeException();
            int len = b[p];
            if (len == 0) { p++; break; }
            if ((len & 0xC0) == 0xC0)
            {
                if (++jumps > 32 || p + 1 >= n) throw new FormatException();
                if (!jumped) pos = p + 2;
                jumped = true;
                p = ((len & 0x3F) << 8) | b[p + 1];
                continue;
            }
            if ((len & 0xC0) != 0 || p + 1 + len > n) throw new FormatException();
            labels.Add(Encoding.UTF8.GetString(b, p + 1, len));
            p += 1 + len;
        }
        if (!jumped) pos = p;
        return string.Join(".", labels);
    }

    /// <summary>Builds a DNS message; repeated name suffixes are written as pointers.</summary>
    private sealed class DnsWriter
    {
        private readonly List<byte> _buf = new();
        private readonly Dictionary<string, int> _suffixes = new(StringComparer.OrdinalIgnoreCase);

        public void U16(int v) { _buf.Add((byte)(v >> 8)); _buf.Add((byte)v); }
        public void Bytes(params byte[] b) => _buf.AddRange(b);
        public byte[] ToArray() => _buf.ToArray();

        public void Name(string[] labels)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                var suffix = string.Join(".", labels, i, labels.Length - i);
                if (_suffixes.TryGetValue(suffix, out int at)) { U16(0xC000 | at); return; }
                _suffixes[suffix] = _buf.Count;
                var bytes = Encoding.UTF8.GetBytes(labels[i]);
                _buf.Add((byte)bytes.Length);
                _buf.AddRange(bytes);
            }
            _buf.Add(0);
        }

        public void Record(string[] owner, int type, Action writeData)
        {
            Name(owner);
            U16(type); U16(1);        // class IN
            Bytes(0, 0, 0, 120);      // TTL 120 s
            int lengthAt = _buf.Count;
            U16(0);
            writeData();
            int length = _buf.Count - lengthAt - 2;
            _buf[lengthAt] = (byte)(length >> 8);
            _buf[lengthAt + 1] = (byte)length;
        }
    }

    // ---------- AppleMIDI session ----------

    private static void OnSession(byte[] b, int n, IPEndPoint from, bool isData)
    {
        if (n < 4 || b[0] != 0xFF || b[1] != 0xFF) return;   // MIDI from the initiator: not used here
        var socket = isData ? _data : _control;
        string command = Encoding.ASCII.GetString(b, 2, 2);
        switch (command)
        {
            case "IN" when n >= 16:
            {
                uint token = U32(b, 8), ssrc = U32(b, 12);
                int end = Array.IndexOf(b, (byte)0, 16, n - 16);
                string name = Encoding.UTF8.GetString(b, 16, (end < 0 ? n : end) - 16);
                lock (Gate)
                {
                    if (isData) _peerData = from;
                    else { _peerControl = from; _synced = false; }
                    _peerSsrc = ssrc; _peerToken = token; _peerName = name;
                }
                socket.SendTo(Exchange("OK", token, _name), from);
                Console.WriteLine($"invited by {name} on the {(isData ? "data" : "control")} port ({from})");
                break;
            }
            case "CK" when n >= 36:
                if (b[8] == 0)
                {
                    var reply = new byte[36];
                    Array.Copy(b, reply, 36);
                    PutU32(reply, 4, Ssrc);
                    reply[8] = 1;
                    PutU64(reply, 20, Now());   // timestamp 2 = this side's clock
                    socket.SendTo(reply, from);
                }
                else if (b[8] == 2)
                {
                    bool first;
                    lock (Gate) { first = !_synced; _synced = true; }
                    if (first) Console.WriteLine("clock sync complete");
                }
                break;
            case "BY":   // may come on both ports; report the end once
                string? who;
                lock (Gate)
                {
                    if (_peerControl is null && _peerData is null) return;
                    who = _peerName;
                    _peerControl = _peerData = null; _peerName = null;
                }
                Console.WriteLine($"session ended by {who ?? "the initiator"} (BY)");
                break;
        }
    }

    private static void SendMidi(string line)
    {
        byte[] midi;
        try
        {
            midi = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(t => Convert.ToByte(t, 16)).ToArray();
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            Console.WriteLine($"not MIDI hex: {line}");
            return;
        }
        if (midi.Length > 0x0FFF) { Console.WriteLine("too long for one packet"); return; }

        IPEndPoint? to;
        var packet = new List<byte> { 0x80, 0x61 };   // RTP version 2; marker + payload type 97
        lock (Gate)
        {
            to = _peerData;
            if (to is null) { Console.WriteLine("no initiator connected yet; not sent"); return; }
            AddU16(packet, _sequence++);
        }
        AddU32(packet, (uint)Now());
        AddU32(packet, Ssrc);
        if (midi.Length <= 15) packet.Add((byte)midi.Length);              // short header, no J/Z/P
        else { packet.Add((byte)(0x80 | (midi.Length >> 8))); packet.Add((byte)midi.Length); }   // B: 12-bit length
        packet.AddRange(midi);
        _data.SendTo(packet.ToArray(), to);
        Console.WriteLine("sent " + BitConverter.ToString(midi).Replace('-', ' '));
    }

    private static void SendBye()
    {
        IPEndPoint? to;
        uint token;
        lock (Gate)
        {
            to = _peerControl; token = _peerToken;
            _peerControl = _peerData = null; _peerName = null;
        }
        if (to is null) { Console.WriteLine("no initiator connected; nothing to end"); return; }
        _control.SendTo(Exchange("BY", token, null), to);
        Console.WriteLine($"sent BY to {to}; session ended");
    }

    /// <summary>IN/OK/NO/BY: FF FF, command, version 2, token, SSRC[, name NUL].</summary>
    private static byte[] Exchange(string command, uint token, string? name)
    {
        var p = new List<byte> { 0xFF, 0xFF, (byte)command[0], (byte)command[1] };
        AddU32(p, 2);
        AddU32(p, token);
        AddU32(p, Ssrc);
        if (name is not null) { p.AddRange(Encoding.UTF8.GetBytes(name)); p.Add(0); }
        return p.ToArray();
    }

    /// <summary>This side's clock in units of 100 microseconds.</summary>
    private static ulong Now() => (ulong)(Clock.Elapsed.Ticks / 1000);

    private static int U16(byte[] b, int i) => (b[i] << 8) | b[i + 1];
    private static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
    private static void AddU16(List<byte> p, int v) { p.Add((byte)(v >> 8)); p.Add((byte)v); }
    private static void AddU32(List<byte> p, uint v) { AddU16(p, (int)(v >> 16)); AddU16(p, (int)v); }
    private static void PutU32(byte[] b, int i, uint v)
    {
        b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
    }
    private static void PutU64(byte[] b, int i, ulong v) { PutU32(b, i, (uint)(v >> 32)); PutU32(b, i + 4, (uint)v); }
}
