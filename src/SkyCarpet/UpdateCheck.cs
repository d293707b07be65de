using System.Net.Http.Headers;
using System.Text.Json;

namespace SkyCarpet;

/// <summary>Did SkyCarpet ship a newer version than this one? A few seconds after start, and then
/// every six hours, the game asks for a tiny file the studio publishes at the site. When the file
/// names a newer version than the game, it says so.
///
/// <para>It never downloads the new version and never runs it. The update button opens the
/// product page in the browser and leaves the rest to the player.</para>
///
/// <para>Only https to the studio's own host is opened, and nothing of what the file holds is
/// used except a version and a link. A failed check leaves the game playing as before.</para></summary>
internal sealed class UpdateCheck
{
    /// <summary>Where the version file lives on the studio's site.</summary>
    public const string VersionUrl = "https://mivira.com/skycarpet/downloads/version.json";

    /// <summary>The product page, and what a file without a "page" line opens.</summary>
    public const string DownloadUrl = "https://mivira.com/skycarpet/";

    // ═════════════════════ THE FILE, THE WHOLE TRUST BOUNDARY ═════════════════════
    //
    // version.json is read as text anyone could have produced. A version that won't read is no
    // version; an address that isn't https to the studio's own host, under the product's path,
    // is not opened and the default page is used instead.

    /// <summary>The site the game opens when told to by a newer file: its own and secure, and no
    /// other.</summary>
    public const string SiteHost = "mivira.com";

    /// <summary>
    /// The trailing slash means "/skycarpetx" does not match; the case is ignored.
    /// </summary>
    private const string PagePath = "/skycarpet/";

    private const double FirstLookSeconds = 10d;

    private const double RepeatHours = 6d;

    /// <param name="json">The whole version file, as the site sent it.</param>
    /// <exception cref="FormatException">The file names no version the game can read.</exception>
    /// <exception cref="InvalidOperationException">The file is not an object at all.</exception>
    public static (Version Newest, string Page) Read(string json)
    {
        using (var document = JsonDocument.Parse(json))
        {
            var root = document.RootElement;
            // A root that isn't an object, or a missing or non-string "version", gives null and
            // ends at the FormatException below. So the page lookup only ever sees an object.
            var versionText = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("version", out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            // "1.0" and "v1.0.0" both name 1.0.0: a leading 'v' is dropped, and the parts past the
            // build number are ignored when the version is compared.
            if (string.IsNullOrWhiteSpace(versionText) || !Version.TryParse(versionText.Trim().TrimStart('v', 'V'), out var newest))
                throw new FormatException("the version file names no version the game can read");

            var page = DownloadUrl;
            if (root.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.String
                && p.GetString() is { } raw && Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && (uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                    || uri.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase))
                && uri.AbsolutePath.StartsWith(PagePath, StringComparison.OrdinalIgnoreCase))
                page = uri.ToString();

            return (Trim(newest), page);
        }
    }

    /// <summary>Is what the site published past what this build is?</summary>
    public static bool IsNewer(Version published, Version running) => Trim(published) > Trim(running);

    /// <summary>The first three parts of a version, a missing build number read as zero; no version
    /// at all reads as 0.0.0.</summary>
    private static Version Trim(Version? version) => version is null
        ? new(0, 0, 0)
        : new(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));

    /// <summary>Does the check apply to this build? Not to a packaged (Store) build, which updates
    /// itself.</summary>
    public static bool Applies(bool asked) => !Packaged();

    private static bool Packaged()
    {
        // Package.Current throws when the process has no package identity, which reads as not
        // packaged.
        try { return Windows.ApplicationModel.Package.Current.Id.FamilyName is not null; }
        catch (Exception) { return false; }
    }

    /// <summary>Where the checks are at.</summary>
    public enum Status { Off, NotYet, Checking, Latest, Available, Unknown }

    /// <summary>One shared client for every check.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string versionUrl;

    /// <summary>The checks, and whether the player asked for them.</summary>
    public UpdateCheck(bool enabled, string? versionUrl = null)
    {
        this.enabled = enabled;
        // Whatever file is read, Read still limits the page it may name.
        this.versionUrl = versionUrl ?? VersionUrl;
        State = enabled ? Status.NotYet : Status.Off;
    }
    /// <summary>What this build is: the entry assembly's version, computed once. A build with no
    /// version reads as 0.0.0.</summary>
    public static Version Running { get; } = Trim(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version);

    /// <summary>The running build as the game words it, in three parts.</summary>
    public static string RunningText => Running.ToString(3);

    /// <summary>What the checks have found so far.</summary>
    public Status State { get; private set; }

    /// <summary>The newest version the site has published; only while one is.</summary>
    public Version? Newest { get; private set; }

    /// <summary>The product page the banner and its button open; until one is known, the default one.</summary>
    public string PageUrl { get; private set; } = DownloadUrl;

    /// <summary>Why the last check failed, in a sentence a grandparent can read; only while the
    /// check is <see cref="Status.Unknown"/>.</summary>
    public string Problem { get; private set; } = "";
    private bool enabled;

    /// <summary>Is there something to show — the band on the splash, the line in the menu?</summary>
    public bool Available => State == Status.Available;
    private Task<Answer>? pending;

    /// <summary>
    /// TickCount64 counts milliseconds since the system started, so changing the clock doesn't move
    /// the check. 10 × 1000 = 10,000 ms after this object is made.
    /// </summary>
    private long dueAt = Environment.TickCount64 + (long)(FirstLookSeconds * 1000); // the first look a few seconds in

    /// <summary>Look for a finished check, and start the next one when it is due. Never waits and
    /// never throws.</summary>
    public void Update()
    {
        if (pending is { IsCompleted: true } done)
        {
            // Cleared first, so a finished task is read only once and the next Look may start.
            pending = null;
            // Turned off while a question was out: the answer is dropped and the state stays Off.
            // Pending was already cleared above, so turning the checks on again can ask afresh.
            if (!enabled && State == Status.Off) return; // turned off while it was asking: the answer isn't wanted
            // A task that faulted or was cancelled has no Result to read, so it counts as a failed
            // check. This keeps Update from throwing.
            var (newest, page, problem) = done.IsCompletedSuccessfully ? done.Result : new Answer(null, DownloadUrl, "the check failed");
            if (newest is not null)
            {
                Newest = newest;
                PageUrl = page;
                Problem = "";
                // An equal version reads as Latest; only a strictly greater one shows the banner.
                State = IsNewer(newest, Running) ? Status.Available : Status.Latest;
            }
            else
            {
                Problem = problem;
                State = Status.Unknown;
                BravoTra.Diagnostics.AppLog.Warn($"Update check failed: {problem}");
            }
        }
        if (Environment.TickCount64 >= dueAt)
        {
            // The next look is timed from when this one starts, not when it answers: 6 × 3,600,000
            // = 21,600,000 ms. The timer moves on even while the checks are off.
            dueAt = Environment.TickCount64 + (long)(RepeatHours * 3_600_000);
            if (enabled) Look();
        }
    }

    /// <summary>After the question is asked — or asked again in Settings.</summary>
    public void SetEnabled(bool on)
    {
        enabled = on;
        if (on) Look();
        else State = Status.Off;
    }

    /// <summary>The player asked for the button: an answer, if the site is reachable.</summary>
    public void CheckNow() => Look();

    private void Look()
    {
        if (pending is not null) return;                 // a click mid-question is one answer asked for twice
        // While asking, Available is false, so the banner hides until the answer arrives. Newest
        // keeps the last value found.
        State = Status.Checking;
        // The request runs off the calling thread; only Update collects its answer.
        pending = Task.Run(() => Fetch(versionUrl));
    }

    /// <summary>Open how to get the new version: the product page, in the browser. This
    /// deliberately does not install it; the player gets the installer there.</summary>
    public void OpenPage()
    {
        // Opening an address needs the shell. Without it the address would be started as a
        // program. With no browser to open it, nothing happens.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PageUrl) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    // ─────────────────── ONE ANSWER, WORD BY WORD ───────────────────

    /// <summary>null where a version was not read; <paramref name="Page"/> is always a place
    /// the game may send the player, and <paramref name="Problem"/> its sentence of why not.</summary>
    private sealed record Answer(Version? Newest, string Page, string Problem);

    private static async Task<Answer> Fetch(string url)
    {
        try
        {
            // No cache: a stale copy of the file would hide a new release.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("SkyCarpet/" + RunningText);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return new(null, DownloadUrl, $"the site answered {(int)response.StatusCode}");
            // A bad file's message comes back through the filter below, made ASCII.
            var (newest, page) = Read(await response.Content.ReadAsStringAsync());
            return new(newest, page, "");
        }
        catch (TaskCanceledException) { return new(null, DownloadUrl, $"{SiteHost} didn't answer in time"); }
        catch (HttpRequestException) { return new(null, DownloadUrl, $"couldn't reach {SiteHost}"); }
        catch (Exception x) when (x is JsonException or FormatException or InvalidOperationException)
        { return new(null, DownloadUrl, Ascii(x.Message.TrimEnd('.'))); }
    }

    /// <summary>Printable ASCII stays; everything else becomes '?', so the sentence fits the font.</summary>
    private static string Ascii(string text) => new(text.Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray());
}
