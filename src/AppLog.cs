/*
 * Appends timestamped lines to receiver.log under the user's local application data folder, and
 * moves the file to a single .old.log backup once it exceeds 1,000,000 bytes. The size is checked
 * when the log is constructed and then once every 200 writes, so the file can grow past the cap
 * between checks. Write serializes callers with a lock and swallows all I/O errors, so logging
 * never throws.
 */
using System;
using System.IO;

namespace DawControllerBleReceiver;

internal sealed class AppLog
{
    private readonly string _path;
    /// <summary>
    /// Counts writes since the last size check; it is only read and changed under _lock.
    /// </summary>
    private int _writesSinceCheck;
    private readonly object _lock = new();
    public AppLog()
    {
        var dir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "DAWControllerReceiver");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "receiver.log");
        try
        {
            // The move overwrites any existing backup. A failure here is ignored, so construction
            // still succeeds.
            if (File.Exists(_path) && new FileInfo(_path).Length > 1_000_000)
                File.Move(_path, Path.ChangeExtension(_path, ".old.log"), true);
        }
        catch { }
    }

    public void Write(string msg)
    {
        lock (_lock)
        {
            try
            {
                // Check the size cap only every 200 writes instead of on every write.
                if (++_writesSinceCheck >= 200)
                {
                    _writesSinceCheck = 0;
                    if (File.Exists(_path) && new FileInfo(_path).Length > 1_000_000)
                        File.Move(_path, Path.ChangeExtension(_path, ".old.log"), true);
                }
                File.AppendAllText(_path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {msg}\r\n");
            }
            catch { }
        }
    }

    public void OpenInNotepad()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + _path + "\"") { UseShellExecute = true });
        }
        catch { }
    }
}
