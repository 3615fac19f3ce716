/*
 * Runs end-to-end tests that start the real tray receiver from a settings file written for each
 * test, then drive it through its status window, tray menu and menu bar. App.Run writes
 * settings.ini, builds a TrayAppContext and runs the test delegate, then exits the context and
 * runs cleanup even when an assertion throws. App.Wait polls a condition while pumping the
 * WinForms queue, so work posted to the UI thread can finish. The tests share files, the registry,
 * fixed UDP ports and Console.Out, so assembly-level parallel runs are turned off.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DawControllerBleReceiver.Tests;

/// <summary>
/// Helpers shared by every test, here and in RuleTests, for files, windows, menus and waiting.
/// </summary>
static class App
{
    /// <summary>
    /// Folder under local application data that holds settings.ini and receiver.log.
    /// </summary>
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DAWControllerReceiver");
    /// <summary>
    /// Read from disk on each access, so an assertion sees what the receiver last saved.
    /// </summary>
    public static string[] Ini => File.ReadAllLines(Path.Combine(Dir, "settings.ini"));
    /// <summary>
    /// Single() throws when no StatusForm or more than one is open, so each use also checks there
    /// is exactly one window.
    /// </summary>
    public static StatusForm Form => Application.OpenForms.OfType<StatusForm>().Single();

    // writes settings.ini ("ble=0 net=0 ..."), starts the receiver, runs the test, exits
    public static void Run(string settings, Action<TrayAppContext> test, Action? cleanUp = null)
    {
        Directory.CreateDirectory(Dir);
        // Each space-separated "key=value" becomes its own ini line, so no value passed here can
        // contain a space.
        File.WriteAllLines(Path.Combine(Dir, "settings.ini"), settings.Split(' '));
        TrayAppContext? ctx = null;
        // ctx is assigned inside the call so the finally block can exit it; if the constructor
        // throws, ctx stays null and only cleanUp runs.
        try { test(ctx = new TrayAppContext(new AppLog())); }
        finally { ctx?.ExitThread(); cleanUp?.Invoke(); }
    }

    // pumps the WinForms queue until done(); fails after the time-out
    public static void Wait(Func<bool> done, double seconds = 10)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            // The check comes before each pump, so a condition that is already true returns at
            // once.
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
            // Without DoEvents, anything queued on the UI thread would never run and the condition
            // could not change.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Depth-first pre-order: each child comes before its own descendants, and the root c itself is
    /// left out.
    /// </summary>
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// top indexes the main menu strip; the tests use 0 for Settings and 1 for Help.
    /// </summary>
    public static ToolStripItemCollection Menu(int top) => ((ToolStripMenuItem)Form.MainMenuStrip.Items[top]).DropDownItems;

    /// <summary>
    /// Reads the private _tray field by reflection, so renaming that field breaks these lookups.
    /// </summary>
    public static ToolStripItemCollection TrayMenu(TrayAppContext ctx) => ((NotifyIcon)typeof(TrayAppContext)
        .GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ctx)!).ContextMenuStrip.Items;

    // clicks a button of the status window's device row that starts with name
    public static void ClickRow(string name, string button)
    {
        Button? b = null;
        // The lambda stores the match in b as it tests it; a sibling label starting with name ties
        // the button to that device row.
        Wait(() => (b = All(Form).OfType<Button>().FirstOrDefault(x => x.Text == button
            && x.Parent.Controls.OfType<Label>().Any(l => l.Text.StartsWith(name)))) != null);
        // b is non-null here because Wait returns only after the lambda has found a button.
        b!.PerformClick();
    }
}

/// <summary>
/// Each test starts and exits its own receiver through App.Run.
/// </summary>
public class JobTests
{
    [Fact]
    public void Start_ShowsWindowTrayMenuPortsAndLog_RotatingABigLog()
    {
        Directory.CreateDirectory(App.Dir);
        string log = Path.Combine(App.Dir, "receiver.log"), old = Path.Combine(App.Dir, "receiver.old.log");
        // 1,100,000 characters puts the log past 1,000,000, which the check inside Run shows makes
        // startup move it to receiver.old.log.
        File.WriteAllText(log, new string('x', 1_100_000));
        File.WriteAllText(old, "an older one");
        Form? form = null;
        App.Run("ble=0 net=0 lang=en", ctx =>
        {
            // The old log now holds the big file instead of its 12-character text, so the rotation
            // replaced it.
            Assert.True(new FileInfo(old).Length > 1_000_000);
            form = App.Form;
            Assert.True(form.Visible);
            Assert.Equal(new[] { "Show status", "Open log", "Exit" },
                App.TrayMenu(ctx).OfType<ToolStripMenuItem>().Select(i => i.Text));
            App.Wait(() => ctx.Snapshot() is { BlePort: "DAW Controller BLE", NetPort: "DAW Controller Network" });
            Assert.Contains("MIDI port created: DAW Controller Network", File.ReadAllText(log));
            var box = App.All(form).OfType<TextBox>().Single();
            // The log line reaches the window's text box later than the file, so this waits
            // instead of asserting.
            App.Wait(() => box.Text.Contains("MIDI port created: DAW Controller Network"));
        });
        // ExitThread in App.Run has disposed the window by the time Run returns.
        Assert.True(form!.IsDisposed);
    }

    [Fact]
    public void Bluetooth_ConnectRememberReceiveAndForget()
    {
        // Set before App.Run so they are in place when the receiver starts, and cleared in the
        // cleanup delegate.
        Environment.SetEnvironmentVariable("BLE_STANDIN_DEVICE", "Test Phone");
        Environment.SetEnvironmentVariable("BLE_STANDIN_PORT", "5951");
        // The real Console.Out is kept so cleanup can restore it after the output is captured.
        var (stdout, output) = (Console.Out, new StringWriter());
        App.Run("ble=1 net=0 lang=en", ctx =>
        {
            App.Wait(() => ctx.BleCandidates.Any(c => c.Item1 == "Test Phone"));
            App.ClickRow("Test Phone", "Connect");   // arms for 60 s
            App.Wait(() => ctx.BleConnectedName == "Test Phone" && ctx.Snapshot().BlePort != "");
            App.Wait(() => App.Ini.Contains("bleapproved=Test Phone"));

            Console.SetOut(output);
            using var udp = new UdpClient();
            // Header and time-stamp bytes, then note-on 90 3C 64, the same layout the
            // BleMidiPacket tests parse.
            udp.Send(new byte[] { 0x80, 0x80, 0x90, 0x3C, 0x64 }, 5, "127.0.0.1", 5951);
            App.Wait(() => output.ToString().Contains("DAW Controller BLE: 20903C64"));
            Assert.Equal(1, ctx.Snapshot().BleCount);
            // A second arrival is needed because LatencyStats gives a null jitter after only one
            // sample.
            udp.Send(new byte[] { 0x80, 0x80, 0x90, 0x3C, 0x00 }, 5, "127.0.0.1", 5951);
            App.Wait(() => ctx.Snapshot().BleJitterMs != null);

            App.ClickRow("Test Phone", "Forget");
            App.Wait(() => ctx.BleConnectedName == null);
        }, () =>
        {
            Console.SetOut(stdout);
            Environment.SetEnvironmentVariable("BLE_STANDIN_DEVICE", null);
            Environment.SetEnvironmentVariable("BLE_STANDIN_PORT", null);
        });
    }

    [Fact]
    public void Network_DiscoverConnectReceiveAndForget()
    {
        // The helper runs under mono with a session name and the port it listens on, 5104, which
        // the discovered entry below must match.
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhoneSession.exe");
        var phone = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"Test Session\" 5104")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // Reading the redirected output in the background keeps the child from stalling on a full
        // pipe.
        phone.BeginOutputReadLine();
        var (stdout, output) = (Console.Out, new StringWriter());
        App.Run("ble=0 net=1 lang=en", ctx =>
        {
            App.Wait(() => ctx.NetDiscovered.Contains(("Test Session", "127.0.0.1:5104")), 15);
            App.ClickRow("Test Session", "Connect");
            App.Wait(() => ctx.NetConnectedName == "Test Session", 20);

            Console.SetOut(output);
            // Three hex bytes sent as one line on the helper's standard input, which it forwards
            // to the receiver.
            phone.StandardInput.WriteLine("90 3C 64");
            App.Wait(() => output.ToString().Contains("DAW Controller Network: 20903C64"));
            Assert.Equal(1, ctx.Snapshot().NetCount);
            App.Wait(() => ctx.Snapshot().NetRttMs != null);   // clock sync answered

            App.ClickRow("Test Session", "Forget");
            App.Wait(() => ctx.NetConnectedName == null);

            // ConnectNow for a device that is not approved: the session stays
            ((NetworkMidiEngine)typeof(TrayAppContext).GetField("_net", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(ctx)!).ConnectNow("Test Session");
            // The sleep and second assertion show the session is not dropped a moment later for
            // being unapproved.
            App.Wait(() => ctx.NetConnectedName == "Test Session", 20);
            Thread.Sleep(1000);
            Assert.Equal("Test Session", ctx.NetConnectedName);
        }, () =>
        {
            Console.SetOut(stdout);
            phone.Kill();
            phone.WaitForExit();
        });
    }

    [Fact]
    public void ActiveBox_TurnsTransportOffAndOnAndRemembers() => App.Run("ble=1 net=0 lang=en", ctx =>
    {
        var active = App.All(App.Form).OfType<CheckBox>().First(c => c.Text == "Active");   // Bluetooth card
        // The Checked handler runs synchronously, so the ini and engine state are asserted without
        // waiting.
        active.Checked = false;
        Assert.Contains("ble=0", App.Ini);
        Assert.Equal(EngineState.Stopped, ctx.Snapshot().BleState);
        active.Checked = true;
        Assert.Contains("ble=1", App.Ini);
        Assert.Equal(EngineState.Scanning, ctx.Snapshot().BleState);
    });

    [Theory]
    [InlineData(0, EngineState.Connected, true)]
    [InlineData(1, EngineState.Connected, false)]    // allowboth: no warning
    [InlineData(0, EngineState.Connecting, false)]   // only one side connected
    public void BothConnected_WarnsAndChoosingOneTurnsTheOtherOff(int allowBoth, EngineState netState, bool warned) =>
        App.Run("ble=1 net=1 lang=en allowboth=" + allowBoth, ctx =>
        {
            // The form reads this fixed snapshot through its lambda, so only netState from the
            // test data decides whether both sides count as connected.
            var snap = new StatusSnapshot(true, EngineState.Connected, "Phone", "", 1, null, null, 1.0, 5.0,
                true, netState, "Session", "", 1, null, 3.0, 1.0, 9.0, new string[0]);
            // A second StatusForm beside the app's own, with a callback that does nothing.
            using var form = new StatusForm(() => snap, (_, _) => { }, ctx, SystemIcons.Application);
            form.Show();
            // Lets the new form lay itself out so the buttons' Visible values are current.
            Application.DoEvents();
            var useBle = App.All(form).OfType<Button>().Single(b => b.Text == "Use Bluetooth");
            var useNet = App.All(form).OfType<Button>().Single(b => b.Text == "Use Network");
            Assert.Equal(warned, useBle.Visible);
            if (!warned) return;
            Assert.True(useBle.Font.Bold && !useNet.Font.Bold);   // the faster one (lower score)
            useBle.PerformClick();
            Assert.Contains("net=0", App.Ini);
            // The snapshot never changes, so the bar stays up and the other button can still be
            // clicked.
            useNet.PerformClick();   // the fake snapshot keeps the bar up
            Assert.Contains("ble=0", App.Ini);
        });

    [Fact]
    public void Language_EnglishFromTheMenuRebuildsWindowAndTrayMenu() => App.Run("ble=0 net=0 lang=ja", ctx =>
    {
        Assert.Equal("設定", App.Form.MainMenuStrip.Items[0].Text);
        ((ToolStripMenuItem)App.Menu(0)[0]).DropDownItems[2].PerformClick();   // Settings → Language → English
        Assert.Contains("lang=en", App.Ini);
        // Changing the language rebuilds the window; this waits until exactly one StatusForm is
        // open again.
        App.Wait(() => Application.OpenForms.OfType<StatusForm>().Count() == 1);
        Assert.True(App.Form.Visible);
        Assert.Equal("Settings", App.Form.MainMenuStrip.Items[0].Text);
        Assert.Equal("Show status", App.TrayMenu(ctx)[0].Text);
    });

    // a handle per call: Mono's registry writes a key out when its handle is closed
    static object? RunValue(bool set = false, object? value = null)
    {
        // Opens the key, creating it if absent; disposing the handle at the end of each call
        // writes the change out.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // With false, DeleteValue does not throw when the value is already absent.
        if (set && value is null) key.DeleteValue("DAW Controller Receiver", false);
        else if (set) key.SetValue("DAW Controller Receiver", value);
        return key.GetValue("DAW Controller Receiver");
    }

    [Fact]
    public void LaunchAtStartup_FromTheMenuSetsAndClearsTheRunKey()
    {
        // Saved first, then deleted, so the test starts with no entry and cleanup writes back the
        // saved value, or deletes it if it was null.
        var before = RunValue();   // a person's own setting is put back afterwards
        RunValue(set: true);
        App.Run("ble=0 net=0 lang=en", ctx =>
        {
            var item = App.Menu(0).OfType<ToolStripMenuItem>().Single(i => i.Text == "Launch at startup");
            item.PerformClick();
            Assert.True(ctx.AutoStartEnabled);
            Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
            item.PerformClick();
            Assert.False(ctx.AutoStartEnabled);
            Assert.Null(RunValue());
        }, () => RunValue(set: true, before));
    }

    [Fact]
    public void About_ShowsNameAndVersion() => App.Run("ble=0 net=0 lang=en", ctx =>
    {
        string? text = null;
        // A WinForms timer, because PerformClick blocks in the modal box while the box's message
        // loop still delivers ticks.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // The first open form that is not a StatusForm is taken as the message box; until one
            // appears the tick does nothing.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not StatusForm) is not { } box) return;
            timer.Stop();
            // Mono's message box keeps its text in a private field
            text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string;
            box.Close();
        };
        timer.Start();
        App.Menu(1)[0].PerformClick();   // Help → About; returns when the box is closed
        Assert.StartsWith("DAW Controller Receiver  v", text);
    });
}
