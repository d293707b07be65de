/*
 * Key bindings and options in GameSettings: Bind returns settings that KeyFor reads, and Save and
 * Load carry them through a round trip.
 */
using Microsoft.Xna.Framework.Input;

namespace SkyCarpet.Tests;

public class SettingsTests
{
    [Fact]
    public void BindingATakenKeyGivesItsActionTheOldKey()
    {
        // S was Slower's key, so binding it to Faster gives Slower the key Faster had before, W.
        var s = new GameSettings().Bind(BindAction.Faster, Keys.S);
        Assert.Equal(Keys.S, s.KeyFor(BindAction.Faster));
        Assert.Equal(Keys.W, s.KeyFor(BindAction.Slower));
    }

    [Fact]
    public void AReservedKeyFallsBackToTheDefault()
    {
        // Escape is the first entry in Bindings, which is Faster's, and a reserved key is not
        // used, so KeyFor returns Faster's default, W.
        var s = new GameSettings(Bindings: [Keys.Escape]);
        Assert.Equal(Keys.W, s.KeyFor(BindAction.Faster));
    }

    [Fact]
    public void SettingsSurviveASaveAndALoad()
    {
        // Both flags are set away from true and Gust is rebound, so a value that Load lost would
        // show up.
        new GameSettings(CheckForUpdates: false, Vibration: false).Bind(BindAction.Gust, Keys.G).Save();
        var loaded = GameSettings.Load();
        Assert.False(loaded.CheckForUpdates);
        Assert.False(loaded.Vibration);
        Assert.Equal(Keys.G, loaded.KeyFor(BindAction.Gust));
    }
}
