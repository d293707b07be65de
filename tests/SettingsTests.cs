using Microsoft.Xna.Framework.Input;

namespace SkyCarpet.Tests;

public class SettingsTests
{
    [Fact]
    public void BindingATakenKeyGivesItsActionTheOldKey()
    {
        var s = new GameSettings().Bind(BindAction.Faster, Keys.S);
        Assert.Equal(Keys.S, s.KeyFor(BindAction.Faster));
        Assert.Equal(Keys.W, s.KeyFor(BindAction.Slower));
    }
}
