// PLACEHOLDER for BravoTra.Diagnostics.CrashReporter.
namespace BravoTra.Diagnostics;

public static class CrashReporter
{
    public static void Start(string appId, string appName, string runtime) { }
    public static Func<CrashPrompt, CrashAnswer?>? Ask { get; set; }
    public static void Fatal(Exception ex, string where, bool ask) { }
    public static bool? AutoSend { get; set; }
    public static Task<(SendLogsOutcome Outcome, int Number)> SendLogsAsync() => Task.FromResult((SendLogsOutcome.Canceled, 0));
    public static Task SendPendingAsync() => Task.CompletedTask;
    public static bool TestCrashRequested => false;
    public static void ThrowTestCrash() => throw new InvalidOperationException("test crash");
}
