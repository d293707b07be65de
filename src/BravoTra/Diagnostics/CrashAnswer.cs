namespace BravoTra.Diagnostics;

/// <summary>What the player chose in the crash dialog: whether to send, the note and contact they wrote, and whether to send by themselves from now on.</summary>
public sealed record CrashAnswer(bool Send, string Note, string Contact, bool Always);
