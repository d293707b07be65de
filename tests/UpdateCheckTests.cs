/*
 * The tests share the StandIn fixture, whose server serves the fixture's version.json file or
 * answers 404 when that file does not exist. Each test writes that file, runs CheckNow, and calls
 * Update every 20 ms until the state settles. Published builds the version string from the running
 * version's major and minor numbers and a chosen build number, so only the build decides newer or
 * same.
 */
using Xunit;

namespace SkyCarpet.Tests;

/// <summary>The update check against the stand-in site, which serves whatever version file it is given.</summary>
public sealed class UpdateCheckTests(StandIn standIn) : IClassFixture<StandIn>
{
    private UpdateCheck.Status Check(string? versionFile)
    {
        // With no file, File.Exists is false on the server, and the request gets the 404 reply.
        if (versionFile is null) File.Delete(standIn.VersionFile);
        else File.WriteAllText(standIn.VersionFile, versionFile);
        var check = new UpdateCheck(true, standIn.Url + "skycarpet/downloads/version.json");
        check.CheckNow();
        while (check.State == UpdateCheck.Status.Checking) { Thread.Sleep(20); check.Update(); }
        return check.State;
    }

    /// <summary>
    /// If the running version is 1.2.3, Published(4) gives {"version":"1.2.4"}.
    /// </summary>
    private static string Published(int build) =>
        $$"""{"version":"{{UpdateCheck.Running.Major}}.{{UpdateCheck.Running.Minor}}.{{build}}"}""";

    [Fact]
    public void TheRunningVersionIsTheNewest() => Assert.Equal(UpdateCheck.Status.Latest, Check(Published(UpdateCheck.Running.Build)));

    [Fact]
    public void ANewerVersionIsAvailable() => Assert.Equal(UpdateCheck.Status.Available, Check(Published(UpdateCheck.Running.Build + 1)));

    /// Checks turned off in Settings while one is still asking: its answer shows nothing.
    [Fact]
    public void AnAnswerAfterTheChecksAreTurnedOffIsDropped()
    {
        File.WriteAllText(standIn.VersionFile, Published(UpdateCheck.Running.Build + 1));
        var check = new UpdateCheck(true, standIn.Url + "skycarpet/downloads/version.json");
        check.CheckNow();
        // Checks are turned off before the reply can arrive; about two seconds of Update calls
        // leave the reply time to come back, yet the state must stay Off.
        check.SetEnabled(false);
        for (int i = 0; i < 100; i++) { Thread.Sleep(20); check.Update(); }
        Assert.Equal(UpdateCheck.Status.Off, check.State);
    }

    [Fact]
    public void NoFileOrAnUnreadableOneIsUnknown()
    {
        // Both the 404 reply and a body that is not a version JSON must end as Unknown, not
        // Latest.
        Assert.Equal(UpdateCheck.Status.Unknown, Check(null));
        Assert.Equal(UpdateCheck.Status.Unknown, Check("<html>not a version</html>"));
    }
}
