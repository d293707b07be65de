/*
 * Each test class gets its own Services process from the StandIn fixture, and a website copy's
 * Licence points at that process's /activate address. That server answers every activation with
 * ok:false and a fixed message. A key goes through KeyEntry as a player enters it: typed one
 * character at a time, submitted, then polled until it is no longer busy. The tests check the
 * trial edition, the key-length check made before any request, and the server's refusal.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SkyCarpet.Game;
using SkyCarpet.Licensing;
using Xunit;

namespace SkyCarpet.Tests;

/// <summary>A website copy on Linux, pointed at the stand-in shop, which refuses every key.</summary>
public sealed class LicenceTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// The licence path sits in the fixture's temporary folder, so Dispose deletes it; the server
    /// picks its reply by a path ending in /activate, so any prefix works.
    /// </summary>
    private Licence WebsiteCopy() => new(Path.Combine(standIn.Folder, "licence"), standIn.Url + "skycarpet/api/activate");

    /// <summary>
    /// Starting from empty text and typing each character exercises Type's own handling of letters
    /// and dashes, as the keyboard would.
    /// </summary>
    private static KeyEntry Typed(string key)
    {
        var box = new KeyEntry("");
        foreach (var c in key) box.Type(c);
        return box;
    }

    [Fact]
    public void ATrialAllowsOnlyTheDemoMission()
    {
        foreach (var licence in new[] { WebsiteCopy(), Licence.Simulated() })
        {
            Assert.Equal(Edition.Trial, licence.Edition);
            // The only mission either licence allows, in Missions.All order, is the demo mission;
            // this holds for the simulated licence as well as the website copy.
            Assert.Equal([Missions.PharaohsScarab], Missions.All.Where(licence.Allows));
        }
    }

    [Fact]
    public void AShortKeyIsRefusedWithoutAskingTheShop()
    {
        // This key has only 10 letters and numbers, so Submit fails at once: Busy is already
        // false, and no request is left running.
        var box = Typed("ABCDE-12345");
        box.Submit(WebsiteCopy());
        Assert.False(box.Busy);
        Assert.True(box.Failed);
        Assert.Equal("A key is 20 letters and numbers, from the email you got when you bought the game.", box.Message);
    }

    [Fact]
    public async Task TheShopRefusesAKeyAndTheCopyStaysTrial()
    {
        var licence = WebsiteCopy();
        // This key has 20 letters and numbers, so it passes the length check and reaches the
        // server, whose fixed refusal becomes the box's Message.
        var box = Typed("ABCDE-12345-ABCDE-12345");
        box.Submit(licence);
        bool unlocked = false;
        // The last value Poll returns before Busy ends is the one checked: true would mean the key
        // unlocked the game.
        while (box.Busy) { unlocked = box.Poll(); await Task.Delay(20); }
        Assert.False(unlocked);
        Assert.True(box.Failed);
        Assert.Equal("That key isn't one the shop sold. Check it against your email.", box.Message);
        Assert.Equal(Edition.Trial, licence.Edition);
    }
}

/// <summary>The stand-in servers (stubs/Services) on a free port of 127.0.0.1, with a folder of their own.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process server;

    public string Folder { get; } = Directory.CreateTempSubdirectory("skycarpet-tests-").FullName;
    public string VersionFile => Path.Combine(Folder, "version.json");
    public string Url { get; }

    public StandIn()
    {
        // Binding port 0 has the system choose a free loopback port; stopping the listener frees
        // that port for the server process to bind.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
        free.Stop();
        Url = $"http://127.0.0.1:{port}/";
        server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Services.dll"), port,
                "--version-file", VersionFile, "--reports", Path.Combine(Folder, "reports") },
            RedirectStandardOutput = true,
        })!;
        // The server prints this line only after listener.Start, so the tests send no request
        // before it accepts connections.
        server.StandardOutput.ReadLine();   // "listening on ...": it is ready
    }

    public void Dispose()
    {
        // The process is waited for before its folder is deleted, because the server writes its
        // reports folder inside it.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
