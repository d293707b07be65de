/*
 * Decides whether this copy runs as the full game or the trial, and which missions it may start.
 * The source of the edition is fixed at construction: Store licence checks for packaged copies, a
 * DirectLicence for unpackaged copies given a key folder or service, or a fixed trial for
 * simulated or unkeyed unpackaged copies. Refresh starts the background check for whichever source
 * applies, and each answer replaces the immutable Box in one volatile write. Buy, FindKey and
 * Activate send the player to that source's shop page or key activation.
 */
using System.ComponentModel;
using System.Diagnostics;
using BravoTra.Diagnostics;
using SkyCarpet.Game;
using Windows.ApplicationModel;
using Windows.Services.Store;

namespace SkyCarpet.Licensing;

internal sealed class Licence
{
    /// <summary>
    /// Starts as Full, so a packaged copy plays fully until the Store reports a trial.
    /// </summary>
    private volatile Box edition = new(Edition.Full);
    private string? familyName;
    private StoreContext? store;
    private int checking;
    private bool simulated;

    private const bool ShopOpen = false;

    public Licence()
    {
    }

    public Licence(string? keyFolder, string? keyService)
    {
        bool asked = keyFolder != null || keyService != null;
        // A packaged copy returns here with direct left null, leaving the Store check started by
        // Refresh to decide.
        if (!IsWebsiteCopy(asked)) return;
        if (!asked) { edition = new(Edition.Trial); return; }
        direct = new DirectLicence(keyFolder!, keyService!);
        edition = new(direct.IsOwned ? Edition.Full : Edition.Trial);
    }

    /// <summary>A copy that never talks to the Store or the website.</summary>
    public static Licence Simulated() { var l = new Licence(); l.edition = new(Edition.Trial); l.simulated = true; return l; }

    private static bool IsWebsiteCopy(bool asked)
    {
        // Any failure to read the package identity counts as a copy outside the Store.
        try { return Package.Current.Id.FamilyName == null; }
        catch (Exception) { return true; }
    }

    public Edition Edition => edition.Value;

    private sealed record Box(Edition Value);

    public bool CanBuy => familyName != null || simulated || direct != null;
    public bool TakesKey => direct != null;
    public string? Notice => direct?.Notice;

    /// <summary>May this copy start the mission?</summary>
    public bool Allows(MissionDefinition mission) => Edition == Edition.Full || DemoMissions.Contains(mission);

    public static readonly IReadOnlySet<MissionDefinition> DemoMissions =
        new HashSet<MissionDefinition> { Game.Missions.PharaohsScarab };

    private static readonly string OldClockPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkyCarpet", "trial.txt");

    private static void ForgetOldClock()
    {
        try { File.Delete(OldClockPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Starts at most one new check at a time; the answer,
    /// when it comes, replaces the current one whole.</summary>
    public void Refresh()
    {
        if (simulated) return;
        // checkedIn is never reset, so the key check-in runs once per instance. By contrast,
        // checking below is cleared in finally so that later Store checks can run.
        if (direct != null) { ForgetOldClock(); if (Interlocked.Exchange(ref checkedIn, 1) == 0) _ = Task.Run(direct.CheckInAsync); return; }
        if (Interlocked.Exchange(ref checking, 1) == 1) return;
        _ = Task.Run(async () => { try { await Check(); } finally { Volatile.Write(ref checking, 0); } });
    }

    private int checkedIn;

    private async Task Check()
    {
        ForgetOldClock();
        try { familyName ??= Package.Current.Id.FamilyName; }
        catch (Exception) { return; }    // the package is gone: the last answer stands
        try
        {
            if (store == null)
            {
                store = StoreContext.GetDefault();
                // This is subscribed only when the context is first created, so repeated checks
                // add no extra handlers.
                store.OfflineLicensesChanged += (_, _) => Refresh();
            }
            StoreAppLicense license = await store.GetAppLicenseAsync();
            edition = new(license.IsTrial ? Edition.Trial : Edition.Full);
        }
        catch (Exception e) { AppLog.Warn("The Store's license couldn't be read", e); }   // an unreachable store changes nothing
    }

    private readonly DirectLicence? direct;

    public async Task<ActivationResult> Activate(string key)
    {
        if (direct == null) return new(false, "This copy is unlocked through the Microsoft Store.");
        ActivationResult result = await direct.ActivateAsync(key);
        if (result.Ok) edition = new(Edition.Full);
        return result;
    }

    public void Buy()
    {
        // A copy with neither a key licence nor a package family name does nothing here.
        if (direct != null) Open("https://shop.example/skycarpet/buy/");
        else if (familyName != null) Open("ms-windows-store://pdp/?PFN=" + familyName);
    }

    public void FindKey() { if (direct != null) Open("https://shop.example/skycarpet/key/"); }

    private static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }
}
