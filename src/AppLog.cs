using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravoTra.Diagnostics;

/// <summary>
/// Log lines go to daily files under Folder and the last KeepLines lines stay in memory; every
/// write and read takes Gate.
/// </summary>
public static class AppLog
{
    const long MostFileBytes = 5_000_000;   // A new file is started once the current one has grown past this size.
    const int KeepFiles = 10;               // Only the newest files are kept; the rest are deleted at start-up.
    const int KeepLines = 300;              // The number of lines a tail holds.
    const int MostTailChars = 150_000;      // A tail is cut down from the start, so its end is kept.
    static readonly object Gate = new();
    static readonly Queue<string> Recent = new();

    public static string BaseFolder { get; private set; } = "";

    public static string Folder { get; private set; } = "";

    static string _file;

    public static void Init(string appFolderName)
    {
        BaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName);
        Folder = Path.Combine(BaseFolder, "Logs");
        try
        {
            Directory.CreateDirectory(Folder);
            // Files are ranked by last write time, not by name. With 13 files, the 3 written
            // longest ago are deleted.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("log-*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
            {
                // A file that can't be deleted is left in place, and the others are still tried.
                try { old.Delete(); } catch { }
            }
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

    static void Write(string level, string message, Exception ex)
    {
        // Any failure to log is swallowed, so logging never throws into the caller.
        try
        {
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({Environment.CurrentManagedThreadId}) {message}";
            if (ex != null) text += Environment.NewLine + ex;
            lock (Gate)
            {
                // Each line of the message and exception counts on its own towards KeepLines.
                // Splitting on '\n' leaves a '\r' from a Windows newline, so it is trimmed.
                foreach (var l in text.Split('\n'))
                {
                    Recent.Enqueue(l.TrimEnd('\r'));
                    if (Recent.Count > KeepLines) Recent.Dequeue();
                }
                // The lines are already held in memory, so Tail has something to return even
                // without Init.
                if (Folder.Length == 0) return;   // Init wasn't run.
                // This runs inside the lock so lines from different threads don't interleave. The
                // size is checked before appending, so a file can pass MostFileBytes by the last
                // entry.
                File.AppendAllText(CurrentFile(), text + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }
        catch { }
    }

    // Reads the last lines from the newest log files on disk, so that earlier runs are covered as well.
    // Falls back to the lines held in memory if the folder can't be used (no Init, or it can't be read).
    public static string Tail()
    {
        lock (Gate)
        {
            try
            {
                if (Folder.Length > 0 && Directory.Exists(Folder))
                {
                    // The newest three are read oldest first, so the queue ends with the latest
                    // lines in time order.
                    var files = new DirectoryInfo(Folder).GetFiles("log-*.txt").OrderBy(f => f.LastWriteTimeUtc).TakeLast(3).ToList();
                    var lines = new Queue<string>();
                    foreach (var f in files)
                    {
                        // Sharing allows Write to keep appending to the file while it is read.
                        using var stream = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                        string line;
                        while ((line = reader.ReadLine()) != null) { lines.Enqueue(line); if (lines.Count > KeepLines) lines.Dequeue(); }
                    }
                    if (lines.Count > 0)
                    {
                        var text = string.Join(Environment.NewLine, lines);
                        // For example, a 200,000-character text keeps its last 150,000 characters.
                        return text.Length <= MostTailChars ? text : text[(text.Length - MostTailChars)..];
                    }
                }
            }
            catch { }
            // This is also used when the log files hold no lines.
            return string.Join(Environment.NewLine, Recent);
        }
    }

    // There is one file per day, plus a further numbered file each time a file grows past MostFileBytes.
    static string CurrentFile()
    {
        var stamp = $"log-{DateTime.Now:yyyyMMdd}";
        // The cached file is reused while it still carries today's stamp and has room. A file that
        // doesn't exist yet counts as having room. A new day gives a new stamp.
        if (_file != null && Path.GetFileName(_file).StartsWith(stamp) && (!File.Exists(_file) || new FileInfo(_file).Length < MostFileBytes))
            return _file;

        // The first of today's files that still has room, so today's existing files are continued.
        for (var n = 1; ; n++)
        {
            // Files are named stamp.txt, then stamp-2.txt, stamp-3.txt. The loop ends at the first
            // file that is missing or below the limit.
            var path = Path.Combine(Folder, n == 1 ? stamp + ".txt" : $"{stamp}-{n}.txt");
            if (!File.Exists(path) || new FileInfo(path).Length < MostFileBytes) return _file = path;
        }
    }
}
