// Stand-in for BravoTra.Diagnostics.CrashReporter, the maker's crash-report library (missing): own code, written from its callers.
// Reports go by HTTP POST as JSON {app, appName, runtime, version, kind, where, exception, note, contact, log} (an invented contract)
// to the full URL in SKYCARPET_CRASH_SERVICE, which answers {"number":n}. Without it every send fails and a crash stays pending.
// SKYCARPET_TEST_CRASH=1 is the supporter's hidden test crash.
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BravoTra.Diagnostics;

public static class CrashReporter
{
    const string ServiceVariable = "SKYCARPET_CRASH_SERVICE";
    const string TestVariable = "SKYCARPET_TEST_CRASH";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static string _appId = "", _appName = "", _runtime = "";
    static bool? _autoSend;

    sealed record Report(string App, string AppName, string Runtime, string Version, string Kind, string Where, string Exception, string Note, string Contact, string Log);

    static string PendingFile => Path.Combine(AppLog.BaseFolder, "crash-pending.json");
    static string AutoSendFile => Path.Combine(AppLog.BaseFolder, "crash-autosend.txt");

    /// <summary>Remembers the app, loads the player's choice about sending, and saves any unhandled crash as a pending report.</summary>
    public static void Start(string appId, string appName, string runtime)
    {
        (_appId, _appName, _runtime) = (appId, appName, runtime);
        try { _autoSend = File.Exists(AutoSendFile) && bool.TryParse(File.ReadAllText(AutoSendFile), out var on) ? on : null; }
        catch (Exception ex) { AppLog.Warn("The crash-report choice couldn't be read", ex); }
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Fatal((Exception)e.ExceptionObject, "unhandled", false);
    }

    /// <summary>Shows a prompt and returns the player's answer, or null when none could be had.</summary>
    public static Func<CrashPrompt, CrashAnswer?>? Ask { get; set; }

    /// <summary>Whether reports are sent without asking; null until the player chooses. Kept in the app's folder.</summary>
    public static bool? AutoSend
    {
        get => _autoSend;
        set
        {
            _autoSend = value;
            try { File.WriteAllText(AutoSendFile, value?.ToString() ?? ""); }
            catch (Exception ex) { AppLog.Warn("The crash-report choice couldn't be saved", ex); }
        }
    }

    public static bool TestCrashRequested => Environment.GetEnvironmentVariable(TestVariable) == "1";

    public static void ThrowTestCrash() => throw new InvalidOperationException($"A test crash, asked for by {TestVariable}");

    /// <summary>Records a crash and, when asked to, sends it or asks first; a report that isn't answered or doesn't get through is kept for the next run.</summary>
    public static void Fatal(Exception ex, string where, bool ask)
    {
        AppLog.Error("Crash in " + where, ex);
        var report = NewReport("crash", where, ex.ToString());
        if (!ask) { Keep(report); return; }
        if (AutoSend == true && Send(report) is not null)
        {
            Ask?.Invoke(new CrashPrompt(CrashPromptMode.CrashAlreadySent, _appName, Preview(report), true));
            return;
        }
        var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.Crash, _appName, Preview(report), AutoSend == true));
        if (answer?.Always == true) AutoSend = true;
        if (answer is null) Keep(report);
        else if (answer.Send && Send(report = report with { Note = answer.Note, Contact = answer.Contact }) is null) Keep(report);
    }

    /// <summary>Sends the recent log with the player's note, once they have seen what will be sent.</summary>
    public static async Task<(SendLogsOutcome Outcome, int Number)> SendLogsAsync()
    {
        var report = NewReport("logs", "send logs to support", "");
        var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.SendLogs, _appName, Preview(report), AutoSend == true));
        if (answer is not { Send: true }) return (SendLogsOutcome.Canceled, 0);
        return await SendAsync(report with { Note = answer.Note, Contact = answer.Contact }) is { } n ? (SendLogsOutcome.Sent, n) : (SendLogsOutcome.Failed, 0);
    }

    /// <summary>Sends or discards the crash kept from the last run: silently when AutoSend is on, else as the player answers. Never throws.</summary>
    public static async Task SendPendingAsync()
    {
        try
        {
            if (!File.Exists(PendingFile)) return;
            var report = JsonSerializer.Deserialize<Report>(File.ReadAllText(PendingFile), Json)! with { Kind = "pending" };
            if (AutoSend != true)
            {
                var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.Pending, _appName, Preview(report), false));
                if (answer is null) return; // asked again next time
                if (answer.Always) AutoSend = true;
                if (!answer.Send) { File.Delete(PendingFile); return; }
                report = report with { Note = answer.Note, Contact = answer.Contact };
            }
            if (await SendAsync(report) is not null) File.Delete(PendingFile);
        }
        catch (Exception ex) { AppLog.Warn("The crash report kept from last time couldn't be handled", ex); }
    }

    static Report NewReport(string kind, string where, string exception) => new(_appId, _appName, _runtime,
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "", kind, where, exception, "", "", AppLog.Tail());

    static string Preview(Report r) =>
        $"{r.AppName} {r.Version} ({r.Runtime}), {r.Kind}: {r.Where}\n{r.Exception}\n\nRecent log:\n{r.Log}";

    static void Keep(Report report)
    {
        try { File.WriteAllText(PendingFile, JsonSerializer.Serialize(report, Json)); }
        catch (Exception ex) { AppLog.Warn("The crash report couldn't be kept for next time", ex); }
    }

    static int? Send(Report report) => Task.Run(() => SendAsync(report)).GetAwaiter().GetResult();

    /// <summary>Posts a report and returns the number the server gave it, or null when it didn't get through.</summary>
    static async Task<int?> SendAsync(Report report)
    {
        try
        {
            var url = Environment.GetEnvironmentVariable(ServiceVariable) ?? throw new InvalidOperationException(ServiceVariable + " is not set");
            using var response = await Http.PostAsync(url, new StringContent(JsonSerializer.Serialize(report, Json), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            int n = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("number").GetInt32();
            AppLog.Info($"Report #{n} sent ({report.Kind})");
            return n;
        }
        catch (Exception ex) { AppLog.Warn("The report couldn't be sent", ex); return null; }
    }
}
