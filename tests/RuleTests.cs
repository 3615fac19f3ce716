using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DawControllerBleReceiver.Tests;

public class RuleTests
{
    /// <summary>
    /// Repeated spaces are ignored.
    /// </summary>
    static byte[] Hex(string s) =>
        s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToByte(x, 16)).ToArray();

    /// <summary>
    /// Messages are separated by "|" and bytes by spaces, matching the expected strings.
    /// </summary>
    static string Show(IEnumerable<byte[]> msgs) =>
        string.Join("|", msgs.Select(m => BitConverter.ToString(m).Replace('-', ' ')));

    /// <summary>
    /// Only fields listed here are compared by the round-trip test.
    /// </summary>
    static string Show(AppSettings s) =>
        $"ble={s.BleEnabled} net={s.NetEnabled} lang={s.Language} both={s.AllowBothTransports} " +
        $"net:[{string.Join(",", s.NetApproved)}] ble:[{string.Join(",", s.BleApproved)}]";

    [Fact]
    public void Settings_SaveThenLoadKeepsEveryField()
    {
        var s = new AppSettings { BleEnabled = false, NetEnabled = true, Language = UiLanguage.Japanese, AllowBothTransports = true };
        s.NetApproved.AddRange(new[] { "Studio", "DAW Controller" });
        s.BleApproved.Add("Test Phone");
        // Overwrites the shared settings.ini, which Load reads back.
        s.Save();
        Assert.Equal(Show(s), Show(AppSettings.Load()));
    }

    [Theory]
    [InlineData("netapproved=A\nnetsel=B", "net:[A,B]")]               // old netsel migrated
    [InlineData("netsel=A\nnetapproved=A", "net:[A]")]
    [InlineData("bleapproved= A | |B|A ", "ble:[A,B]")]                // trimmed, empty dropped, no repeats
    [InlineData("netapproved=x=y", "net:[x=y]")]                       // split at the first '=' only
    [InlineData("ble\nnet=0", "net=False")]                            // line without '=' ignored
    [InlineData("lang=ja\nlang=fr", "lang=Auto")]                      // unknown language
    public void Settings_LoadRules(string ini, string expected)
    {
        Directory.CreateDirectory(App.Dir);
        File.WriteAllText(Path.Combine(App.Dir, "settings.ini"), ini);
        // Contains checks only the part of the summary under test.
        Assert.Contains(expected, Show(AppSettings.Load()));
    }

    [Theory]
    [InlineData("80 80 90 3C 64 81 3E 64", "90 3C 64|90 3E 64")]      // running status after a time-stamp byte
    [InlineData("80 80 90 3C 64 3E 64", "90 3C 64|90 3E 64")]         // running status without one
    [InlineData("80 80 C0 05 06 81 D0 20", "C0 05|C0 06|D0 20")]      // 2-byte messages
    [InlineData("80 80 90 3C 64 81 F8 3E 64", "90 3C 64|90 3E 64")]   // real-time keeps running status
    [InlineData("80 80 F0 01 02 81 F7 82 F2 10 20 83 90 3C 64", "90 3C 64")]   // SysEx, system common skipped
    [InlineData("80 80 90 3C 64 81 90 3E", "90 3C 64")]               // truncated message dropped
    [InlineData("80 80 3C 81 90 3E 64", "90 3E 64")]                  // data byte with no status skipped
    public void BleMidiPacket(string packet, string expected) =>
        Assert.Equal(expected, Show(BleMidiEngine.ParseBleMidiPacket(Hex(packet))));

    [Theory]
    [InlineData("03 90 3C 64", "90 3C 64")]
    [InlineData("06 90 3C 64 00 3E 64", "90 3C 64|90 3E 64")]           // delta time, running status
    [InlineData("24 00 90 3C 64", "90 3C 64")]                          // Z: delta before the first
    [InlineData("08 90 3C 64 81 80 00 3E 64", "90 3C 64|90 3E 64")]     // multi-byte delta
    [InlineData("80 06 90 3C 64 00 C0 05", "90 3C 64|C0 05")]           // B: 12-bit length
    [InlineData("43 90 3C 64 00 3E 64", "90 3C 64")]                    // J: journal past the length
    [InlineData("08 90 3C 64 00 F8 00 3E 64", "90 3C 64|90 3E 64")]     // real-time keeps running status
    [InlineData("0A F8 00 F0 7E 01 F7 00 90 3C 64", "90 3C 64")]        // real-time, SysEx skipped
    [InlineData("05 90 3C 64 00 C0", "90 3C 64")]                       // truncated command dropped
    public void RtpMidiList(string list, string expected) =>
        Assert.Equal(expected, Show(AppleMidiSession.ParseMidiList(Hex(list))));

    [Theory]
    [InlineData(true)]    // the peer says NO: false at once
    [InlineData(false)]   // nobody answers: false at the time-out
    public async Task Session_ConnectFails(bool declines)
    {
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5122));
        if (declines)
            _ = Task.Run(async () =>
            {
                var r = await peer.ReceiveAsync();   // IN: FF FF 'I' 'N', version, token, SSRC, name
                // 16 bytes = signature 2 + command 2 + version 4 + token 4 + SSRC 4; the name is
                // dropped.
                var no = r.Buffer.Take(16).ToArray();
                no[2] = (byte)'N'; no[3] = (byte)'O';
                await peer.SendAsync(no, no.Length, r.RemoteEndPoint);
            });
        using var session = new AppleMidiSession(IPAddress.Loopback, 5122, "Test", 5120);
        var sw = Stopwatch.StartNew();
        // The decline case gets 10 s but must end in under 5, so NO has to end the wait; the
        // silent case must last close to its 1.5 s.
        Assert.False(await session.ConnectAsync(TimeSpan.FromSeconds(declines ? 10 : 1.5)));
        if (declines) Assert.True(sw.Elapsed.TotalSeconds < 5);
        else Assert.True(sw.Elapsed.TotalSeconds > 1.3);
    }

    [Theory]
    [InlineData(5120)]
    [InlineData(5121)]   // data port taken: the control port is given back too
    public void Session_PortTakenThrows(int taken)
    {
        // The session binds 5120 and 5121, so taking either must make the constructor throw.
        using (new UdpClient(new IPEndPoint(IPAddress.Any, taken)))
            Assert.Throws<SocketException>(() => new AppleMidiSession(IPAddress.Loopback, 5122, "Test", 5120));
        // Succeeds only if the failed attempt released every port it had bound.
        new AppleMidiSession(IPAddress.Loopback, 5122, "Test", 5120).Dispose();   // both ports free again
    }

    [Fact]
    public void LatencyStats_JitterIsPopulationSdOfTheLastEight()
    {
        var s = new LatencyStats();
        s.Add(1000);
        // One sample: no jitter yet, and the score equals that sample.
        Assert.Null(s.Jitter);
        Assert.Equal(1000, s.Score);
        // The ninth sample pushes 1000 out of the window of eight. Mean is 5, squared deviations
        // sum to 32, 32 / 8 = 4, so SD is 2 and score = 5 + 2·2 = 9.
        foreach (var x in new double[] { 2, 4, 4, 4, 5, 5, 7, 9 }) s.Add(x);   // 1000 drops out
        Assert.Equal(2, s.Jitter!.Value, 6);
        Assert.Equal(5 + 2 * 2, s.Score!.Value, 6);
    }
}
