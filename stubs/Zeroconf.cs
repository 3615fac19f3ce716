// Stand-in for the Zeroconf NuGet package: a small mDNS (DNS-SD) browser with just the
// surface NetworkMidiEngine uses. Queries go to the mDNS group 224.0.0.251:5353 with the
// multicast interface pinned to 127.0.0.1, so multicast stays on the loopback interface
// and nothing leaves the machine.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zeroconf;

/// <summary>One advertised service of a host.</summary>
public interface IService
{
    /// <summary>The service type asked for, e.g. "_apple-midi._udp.local.".</summary>
    string Name { get; }
    int Port { get; }
}

/// <summary>One discovered service instance and where it lives.</summary>
public interface IZeroconfHost
{
    /// <summary>The instance label, e.g. "DAW Controller".</summary>
    string DisplayName { get; }
    IReadOnlyList<string> IPAddresses { get; }
    /// <summary>Services keyed by the instance's full name.</summary>
    IReadOnlyDictionary<string, IService> Services { get; }
}

public static class ZeroconfResolver
{
    private static readonly IPEndPoint MdnsGroup = new(IPAddress.Parse("224.0.0.251"), 5353);
    private const byte TypeA = 1, TypePtr = 12, TypeSrv = 33;

    /// <summary>
    /// Browses for instances of <paramref name="protocol"/>: sends one PTR query per try and
    /// collects answers for <paramref name="scanTime"/>; results of all tries are merged.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(
        string protocol, TimeSpan scanTime, int retries, CancellationToken cancellationToken)
    {
        string service = WithDot(protocol);
        var found = new Records();
        for (int attempt = 0; attempt < Math.Max(1, retries); attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await ScanOnceAsync(service, scanTime, found, cancellationToken).ConfigureAwait(false);
        }
        return found.ToHosts(service);
    }

    private static async Task ScanOnceAsync(string service, TimeSpan scanTime, Records found, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                                   IPAddress.Loopback.GetAddressBytes());
        udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
        byte[] query = BuildQuery(service);
        await udp.SendAsync(query, query.Length, MdnsGroup).ConfigureAwait(false);

        var deadline = DateTime.UtcNow + scanTime;
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return;
            var receive = udp.ReceiveAsync();
            var done = await Task.WhenAny(receive, Task.Delay(left, ct)).ConfigureAwait(false);
            if (done != receive)
            {
                // Time is up or cancelled; the pending receive fails once the socket is closed.
                _ = receive.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                ct.ThrowIfCancellationRequested();
                return;
            }
            UdpReceiveResult result;
            try { result = await receive.ConfigureAwait(false); }
            catch (SocketException) { continue; }   // e.g. ICMP port unreachable: nothing to read
            try { found.Add(result.Buffer); }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or FormatException) { }
        }
    }

    private static byte[] BuildQuery(string name)
    {
        var q = new List<byte>
        {
            0, 0, 0, 0,   // id 0, flags 0 (standard query)
            0, 1, 0, 0,   // one question, no answers
            0, 0, 0, 0,   // no authority / additional records
        };
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            q.Add((byte)bytes.Length);
            q.AddRange(bytes);
        }
        q.Add(0);
        q.AddRange(new byte[] { 0, TypePtr, 0, 1 });   // PTR, class IN
        return q.ToArray();
    }

    private static string WithDot(string name) => name.EndsWith(".") ? name : name + ".";

    /// <summary>Records gathered from all responses of one resolve call.</summary>
    private sealed class Records
    {
        private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
        // service type -> (instance full name -> instance label)
        private readonly Dictionary<string, Dictionary<string, string>> _ptr = new(Cmp);
        private readonly Dictionary<string, (int Port, string Target)> _srv = new(Cmp);
        private readonly Dictionary<string, List<string>> _a = new(Cmp);

        /// <summary>Decodes one DNS message; throws on malformed input, keeping nothing of it.</summary>
        public void Add(byte[] msg)
        {
            var apply = new List<Action>();   // applied only once the whole message decoded
            if (msg.Length < 12 || (msg[2] & 0x80) == 0) return;   // not a response
            int qd = U16(msg, 4), rrCount = U16(msg, 6) + U16(msg, 8) + U16(msg, 10);
            int pos = 12;
            for (int i = 0; i < qd; i++)
            {
                ReadName(msg, ref pos);
                pos += 4;   // type, class
            }
            for (int i = 0; i < rrCount; i++)
            {
                var owner = Join(ReadName(msg, ref pos));
                int type = U16(msg, pos);
                int rdLen = U16(msg, pos + 8);
                int rd = pos + 10;
                pos = rd + rdLen;
                if (pos > msg.Length) throw new IndexOutOfRangeException();
                switch (type)
                {
                    case TypePtr:
                        int p = rd;
                        var labels = ReadName(msg, ref p);
                        if (labels.Count == 0) break;
                        apply.Add(() =>
                        {
                            if (!_ptr.TryGetValue(owner, out var instances)) _ptr[owner] = instances = new(Cmp);
                            instances[Join(labels)] = labels[0];
                        });
                        break;
                    case TypeSrv:
                        int s = rd + 6;
                        var srv = (U16(msg, rd + 4), Join(ReadName(msg, ref s)));
                        apply.Add(() => _srv[owner] = srv);
                        break;
                    case TypeA when rdLen == 4:
                        var ip = new IPAddress(new[] { msg[rd], msg[rd + 1], msg[rd + 2], msg[rd + 3] }).ToString();
                        apply.Add(() =>
                        {
                            if (!_a.TryGetValue(owner, out var list)) _a[owner] = list = new();
                            if (!list.Contains(ip)) list.Add(ip);
                        });
                        break;
                }
            }
            foreach (var step in apply) step();
        }

        public IReadOnlyList<IZeroconfHost> ToHosts(string service)
        {
            var hosts = new List<IZeroconfHost>();
            if (!_ptr.TryGetValue(service, out var instances)) return hosts;
            foreach (var instance in instances)
            {
                string fullName = instance.Key, label = instance.Value;
                if (!_srv.TryGetValue(fullName, out var srv)) continue;   // no port known
                var ips = _a.TryGetValue(srv.Target, out var list) ? list.ToArray() : Array.Empty<string>();
                var services = new Dictionary<string, IService> { [fullName] = new Service(service, srv.Port) };
                hosts.Add(new Host(label, ips, services));
            }
            return hosts;
        }

        private static int U16(byte[] b, int i) => (b[i] << 8) | b[i + 1];

        private static string Join(List<string> labels) => string.Join(".", labels) + ".";

        /// <summary>Reads a possibly compressed name; <paramref name="pos"/> ends after it.</summary>
        private static List<string> ReadName(byte[] msg, ref int pos)
        {
            var labels = new List<string>();
            int p = pos, jumps = 0;
            bool jumped = false;
            while (true)
            {
                int len = msg[p];
                if (len == 0) { p++; break; }
                if ((len & 0xC0) == 0xC0)
                {
                    if (++jumps > 32) throw new FormatException("name pointer loop");
                    int target = ((len & 0x3F) << 8) | msg[p + 1];
                    if (!jumped) pos = p + 2;
                    jumped = true;
                    p = target;
                    continue;
                }
                if ((len & 0xC0) != 0) throw new FormatException("bad label");
                if (p + 1 + len > msg.Length) throw new IndexOutOfRangeException();
                labels.Add(Encoding.UTF8.GetString(msg, p + 1, len));
                p += 1 + len;
            }
            if (!jumped) pos = p;
            return labels;
        }
    }

    private sealed record Service(string Name, int Port) : IService;

    private sealed record Host(string DisplayName, IReadOnlyList<string> IPAddresses,
                               IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;
}
