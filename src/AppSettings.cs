/*
 * Holds the receiver's preferences and reads and writes them as key=value lines in settings.ini
 * under the local application data folder. Load starts from the defaults and overlays each
 * recognized line. Unknown keys, lines without '=', and any read failure leave those defaults in
 * place. Save rewrites the whole file from the current values, so a legacy netsel key disappears
 * after its id has been merged into NetApproved.
 */
using System.Collections.Generic;
using System.IO;

namespace DawControllerBleReceiver;

internal sealed class AppSettings
{
    public bool BleEnabled { get; set; } = true;
    public bool NetEnabled { get; set; } = true;
    public UiLanguage Language { get; set; }
    public bool AllowBothTransports { get; set; }
    public List<string> NetApproved { get; } = new();
    public List<string> BleApproved { get; } = new();

    private static string SettingsPath()
    {
        var dir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "DAWControllerReceiver");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "settings.ini");
    }

    public static AppSettings Load()
    {
        var s = new AppSettings();
        try
        {
            foreach (var line in File.ReadAllLines(SettingsPath()))
            {
                // Split at the FIRST '=' only.
                var kv = line.Split('=', 2);
                if (kv.Length != 2) continue;
                // A flag is true only when its trimmed text is exactly "1", so both "ble=0" and
                // "ble=yes" give false.
                var value = kv[1].Trim() == "1";
                switch (kv[0].Trim())
                {
                    case "ble":    s.BleEnabled = value; break;
                    case "net":    s.NetEnabled = value; break;
                    case "lang":
                        // The language is parsed from the raw text. "auto" or any unrecognized
                        // value falls back to Auto, which matches what Save writes.
                        s.Language = kv[1].Trim() switch
                        {
                            "ja" => UiLanguage.Japanese,
                            "en" => UiLanguage.English,
                            _    => UiLanguage.Auto,
                        };
                        break;
                    case "allowboth": s.AllowBothTransports = value; break;
                    case "netapproved":
                        // Ids are separated by '|', trimmed, and empty ones are skipped.
                        // Duplicates are ignored, so "a| b||a" yields [a, b]. A repeated
                        // netapproved line adds to the list instead of replacing it.
                        foreach (var id in kv[1].Split('|').Select(x => x.Trim()).Where(x => x.Length > 0))
                            if (!s.NetApproved.Contains(id)) s.NetApproved.Add(id);
                        break;
                    case "bleapproved":
                        foreach (var id in kv[1].Split('|').Select(x => x.Trim()).Where(x => x.Length > 0))
                            if (!s.BleApproved.Contains(id)) s.BleApproved.Add(id);
                        break;
                    case "netsel":
                        {
                            // Last saved selection — migrated into NetApproved.
                            var id = kv[1].Trim();
                            if (id.Length > 0 && !s.NetApproved.Contains(id)) s.NetApproved.Add(id);
                            break;
                        }
                }
            }
        }
        catch { }
        return s;
    }

    public void Save()
    {
        // Any I/O error is swallowed, so the caller gets no signal about whether the save
        // happened.
        try
        {
            var lang = Language switch
            {
                UiLanguage.Japanese => "ja",
                UiLanguage.English  => "en",
                _                   => "auto",
            };
            File.WriteAllLines(SettingsPath(), new[]
            {
                $"ble={(BleEnabled ? 1 : 0)}",
                $"net={(NetEnabled ? 1 : 0)}",
                $"lang={lang}",
                $"allowboth={(AllowBothTransports ? 1 : 0)}",
                "netapproved=" + string.Join('|', NetApproved),
                "bleapproved=" + string.Join('|', BleApproved),
            });
        }
        catch { }
    }
}
