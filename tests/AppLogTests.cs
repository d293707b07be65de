using System;
using System.IO;
using System.Linq;
using BravoTra.Diagnostics;
using Xunit;

namespace SkyCarpet.Tests;

/// <summary>The log the crash reporter sends: files under the app's folder, and a tail of the newest of them.</summary>
public sealed class AppLogTests
{
    /// <summary>AppLog is started once per process (in the tests' own data folder), unless another test has started it already.</summary>
    static readonly string Folder = Start();

    static string Start()
    {
        // An empty Folder is taken to mean Init hasn't run yet in this process.
        if (AppLog.Folder.Length == 0) AppLog.Init("SkyCarpet");
        return AppLog.Folder;
    }

    [Fact]
    public void WritesTodaysFileInTheLogsFolder()
    {
        var marker = "written " + Guid.NewGuid();
        AppLog.Info(marker);

        Assert.Equal(Path.Combine(AppLog.BaseFolder, "Logs"), Folder);
        // The pattern takes any file named for today's local date, whatever follows the date in
        // its name.
        Assert.Contains(Directory.GetFiles(Folder, $"log-{DateTime.Now:yyyyMMdd}*.txt"), f => File.ReadAllText(f).Contains(marker));
    }

    [Fact]
    public void TailHoldsTheLastLinesOfTheNewestThreeFiles()
    {
        string[] older = [.. Enumerable.Range(1, 3).Select(d => Path.Combine(Folder, $"log-1999010{d}.txt"))];
        void Write(int file, int count, Func<int, string> line)
        {
            File.WriteAllLines(older[file], Enumerable.Range(0, count).Select(line));
            // File 0 is dated three days back, file 1 two and file 2 one, so file 0 is always the
            // oldest of the four.
            File.SetLastWriteTimeUtc(older[file], DateTime.UtcNow.AddDays(file - 3)); // before today's file, in this order
        }
        try
        {
            Write(0, 50, i => "oldest " + i);
            Write(1, 50, i => "second " + i);
            Write(2, 50, i => "third " + i);
            var marker = "newest " + Guid.NewGuid();
            AppLog.Info(marker);
            var lines = AppLog.Tail().Split(Environment.NewLine);
            Assert.DoesNotContain(lines, l => l.StartsWith("oldest"));
            // At 50 lines each, the second file, the third and today's file together stay under
            // 300 lines, so the second file's first line is still in the tail.
            Assert.Contains("second 0", lines);
            Assert.Contains(lines, l => l.EndsWith(marker));

            Write(1, 200, i => "second " + i);
            Write(2, 200, i => "third " + i);
            lines = AppLog.Tail().Split(Environment.NewLine);
            // At 200 lines each the tail is cut to exactly 300 lines. Today's file and the third
            // file's 200 lines come last, so only the second file's last lines fit.
            Assert.Equal(300, lines.Length);
            Assert.DoesNotContain("second 0", lines);
            Assert.Contains("third 199", lines);
            Assert.Contains(lines, l => l.EndsWith(marker));

            Write(2, 200, i => "third " + i + new string('x', 1000)); // the last 300 lines now run past 150,000 characters
            var tail = AppLog.Tail();
            // Each third-file line is now over 1,000 characters, about 200,000 in all, so the tail
            // is cut to its last 150,000 characters. That leaves out the second file and keeps
            // today's marker at the end.
            Assert.Equal(150_000, tail.Length);
            Assert.DoesNotContain("second", tail);
            Assert.Contains("third 199x", tail);
            Assert.Contains(marker, tail);
        }
        finally
        {
            // These files sit in the shared log folder, so they are removed even when an assertion
            // fails.
            foreach (var f in older) File.Delete(f);
        }
    }
}
