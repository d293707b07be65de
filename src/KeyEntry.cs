using System.Runtime.InteropServices;

using SkyCarpet.Licensing;

namespace SkyCarpet;

/// The licence entry box and its asking-the-shop round trip; what is done with a key that works is not ours to decide, so it is handed back.
internal sealed class KeyEntry(string notice)
{
    /// If the library is missing, the box still works and simply has nothing to paste with.
    private const string Lib = "SDL2";
    /// <summary>
    /// SDL hands back a string the caller owns, which must be released with SDL_free.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SDL_GetClipboardText();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_free(IntPtr memory);

    private string typed = "";
    private Task<ActivationResult>? pending;

    /// Twenty letters in fives, which is how the key is written on the email and easier for the pilot to check against it than one long run.
    public const int KeyLength = 20;
    private const int GroupLength = 5;
    /// <summary>
    /// Twelve typed letters show as "ABCDE-FGHIJ-KL".
    /// </summary>
    public string Shown => string.Join("-", typed.Chunk(GroupLength).Select(c => new string(c)));

    public string Message { get; private set; } = notice;
    public bool Failed { get; private set; }
    public bool Busy => pending is not null;

    public void Type(char c)
    {
        // Input is frozen while the shop is asked, so the key being checked cannot change. Dashes
        // and spaces are dropped, which lets a key copied with its dashes fit.
        if (Busy || typed.Length >= KeyLength || !char.IsAsciiLetterOrDigit(c)) return;
        typed += char.ToUpperInvariant(c);
    }

    public void Backspace()
    {
        if (!Busy && typed.Length > 0) typed = typed[..^1];
    }

    public void Paste()
    {
        if (Busy || Clipboard() is not { } copied) return;
        // Paste replaces what was typed. Going through Type filters the text and cuts it at 20
        // characters.
        typed = "";
        foreach (var c in copied) Type(c);
    }

    /// Asks the shop once; a slow internet is a wait, not a refusal, so Busy holds until it is properly sure either way.
    public void Submit(Licence licence)
    {
        if (Busy) return;
        if (typed.Length < KeyLength)
        {
            (Message, Failed) = ("A key is 20 letters and numbers, from the email you got when you bought the game.", true);
            return;
        }

        (Message, Failed) = ("Asking the shop...", false);
        pending = licence.Activate(typed);
    }

    /// True once it has heard back AND the shop said yes, because that is the one case where the screen should close itself; everything else keeps the box open with its answer on it.
    public bool Poll()
    {
        // pending is cleared before the result is read, so another Submit is accepted afterwards.
        if (pending is not { IsCompleted: true } p) return false;
        pending = null;
        var r = p.Result;
        (Message, Failed) = (r.Message, !r.Ok);
        return r.Ok;
    }

    /// The clipboard is the one thing this game does not own, so a refusal is an answer rather than a crash. SDL2 is already there for it but MonoGame does not expose it.
    private static string? Clipboard()
    {
        try
        {
            var p = SDL_GetClipboardText();
            if (p == IntPtr.Zero) return null;
            // The finally frees the string even if converting it throws.
            try { return Marshal.PtrToStringUTF8(p); }
            finally { SDL_free(p); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }
}
