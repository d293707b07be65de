using System;
using System.Linq;
using SkyCarpet;
using SkyCarpet.Game;
using BravoTra.Diagnostics;

class Program
{
    static void Main(string[] args)
    {
        // Returns the argument after the flag, or null when the flag is absent or last.
        string Option(string flag) => args.SkipWhile(a => a != flag).Skip(1).FirstOrDefault();
        var mission = Option("--mission");
        // The log comes first, then the crash-catcher, so that a crash is recorded on this machine.
        // The name given to Init names the app's folder under the local application data.
        AppLog.Init("SkyCarpet");
        CrashReporter.Start("skycarpet", "Sky Carpet", "dotnet");
        CrashReporter.Ask = CrashDialog.Show;

        // An unknown or missing mission id gives FindIndex -1, which is clamped to the first
        // mission.
        var game = new SkyCarpetGame
        {
            Demo = args.Contains("--demo"),
            DemoMission = Math.Max(0, Missions.All.ToList().FindIndex(m => m.Id == mission)),
            SimulatedTrial = args.Contains("--trial"), UpdateService = Option("--update-service"),
            LicenceService = Option("--licence-service"), LicenceFolder = Option("--licence-folder"),
        };

        // In a released build, anything that escapes the game loop is caught here and handed to the crash reporter.
        // When a debugger is attached, the exception goes through as before.
        try
        {
            game.Run();
        }
        catch (Exception ex) when (!System.Diagnostics.Debugger.IsAttached)
        {
            // A failure to close is only logged, so the crash report is still made.
            try { game.Dispose(); } catch (Exception se) { AppLog.Warn("Closing the window after the error failed", se); }
            CrashReporter.Fatal(ex, "game loop", true);
            // The process exits with code 1, skipping the Dispose below.
            Environment.Exit(1);
        }
        game.Dispose();
    }
}
