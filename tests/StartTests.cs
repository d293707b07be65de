/*
 * The built game is started under Xvfb with --demo on beyond-the-portal. Its data folder is
 * pointed at a temporary folder through XDG_DATA_HOME. The test reads the game's log files for up
 * to three minutes until the mission has begun, then checks the game is still running five seconds
 * later. Both processes are killed at the end.
 */
using System.Diagnostics;

namespace SkyCarpet.Tests;

/// The real game, started as a player would under a virtual screen (Xvfb), on autopilot.
public class StartTests
{
    [Fact]
    public void TheGameStartsAndBeginsAMission()
    {
        // 100 plus the process id modulo 400 gives a display from :100 to :499, so test processes
        // running at once seldom pick the same one.
        var display = ":" + (100 + Environment.ProcessId % 400);
        var data = Directory.CreateTempSubdirectory("skycarpet-start-").FullName;
        // The Logs folder is made in advance, because Directory.GetFiles in Log throws if the
        // folder does not exist yet.
        var logs = Directory.CreateDirectory(Path.Combine(data, "SkyCarpet", "Logs")).FullName;
        using var screen = Process.Start("Xvfb", [display, "-screen", "0", "1280x720x24", "-nolisten", "tcp"]);
        Process? game = null;
        try
        {
            // Xvfb is given a second to open its display before the game connects to it.
            Thread.Sleep(1000);
            var output = new DirectoryInfo(AppContext.BaseDirectory); // tests/bin/<configuration>/net10.0: the game's own output holds its effects
            // From tests/bin/Debug/net10.0, four Parents up is the folder that holds tests, and
            // the game's DLL is in bin/Debug/net10.0 there.
            var dll = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.FullName, "bin", output.Parent.Name, output.Name, "SkyCarpet.dll");
            var start = new ProcessStartInfo("dotnet", [dll, "--demo", "--mission", "beyond-the-portal"]);
            start.Environment["DISPLAY"] = display;
            start.Environment["XDG_DATA_HOME"] = data;
            game = Process.Start(start)!;
            var deadline = DateTime.UtcNow.AddMinutes(3);
            string Log() => string.Concat(Directory.GetFiles(logs, "log-*.txt").Select(File.ReadAllText));
            while (!Log().Contains("Mission beyond-the-portal begun (autopilot)") && !game.HasExited && DateTime.UtcNow < deadline) Thread.Sleep(500);
            Assert.Contains("Mission beyond-the-portal begun (autopilot)", Log());
            Thread.Sleep(5000); // a few frames drawn with the world's effects
            // The log is the failure message, so a crash after the mission begins shows its cause.
            Assert.False(game.HasExited, Log());
        }
        finally
        {
            // The game is killed only if it is still running; the screen is killed either way.
            if (game is { HasExited: false }) game.Kill();
            screen.Kill();
        }
    }
}
