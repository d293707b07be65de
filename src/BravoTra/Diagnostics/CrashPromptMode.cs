namespace BravoTra.Diagnostics;

/// <summary>
/// Crash is 0, so a default mode value means Crash.
/// </summary>
public enum CrashPromptMode
{
    Crash,
    Pending,
    SendLogs,
    CrashAlreadySent,
}

public enum SendLogsOutcome
{
    Canceled,
    Sent,
    Failed,
}
