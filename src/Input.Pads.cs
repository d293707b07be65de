using System.Text;

using Microsoft.Xna.Framework.Input;

namespace SkyCarpet;

/// The controller slot the game listens to; when that pad is gone, the first connected one takes its place.
internal static class Pads
{
    public static int Slot { get; private set; }

    public static GamePadState Read()
    {
        // The current slot is tried first, so a connected pad is never swapped for another one.
        var state = GamePad.GetState(Slot);
        if (state.IsConnected) return state;
        for (var i = 0; i < GamePad.MaximumGamePadCount; i++)
        {
            var other = GamePad.GetState(i);
            if (other.IsConnected)
            {
                Slot = i;
                return other;
            }
        }

        // With no pad connected, Slot stays where it was and the disconnected state is returned.
        return state;
    }
}

/// Names for the rebindable acts, their default keys and pad controls, and the keys no act may take.
internal static class KeyBindings
{
    /// Every named act, in the order they are drawn and rebound.
    public static readonly BindAction[] Actions = Enum.GetValues<BindAction>();

    /// The keys the acts have had since before they could be moved, so a first run behaves exactly as it always has.
    public static readonly Keys[] Defaults = [Keys.W, Keys.S, Keys.A, Keys.D, Keys.Space, Keys.LeftShift, Keys.F];

    public static string Label(BindAction a) => a switch
    {
        BindAction.Faster => "Faster",
        BindAction.Slower => "Slower",
        BindAction.TurnLeft => "Turn left",
        BindAction.TurnRight => "Turn right",
        BindAction.Rise => "Rise",
        BindAction.Descend => "Descend",
        _ => "Wind gust",
    };

    public static string Pad(BindAction a) => a switch
    {
        BindAction.Faster => "Left stick up",
        BindAction.Slower => "Left stick down",
        BindAction.TurnLeft => "Left stick left",
        BindAction.TurnRight => "Left stick right",
        BindAction.Rise => "RT",
        BindAction.Descend => "LT",
        _ => "A or RB",
    };

    /// Keys the game itself uses whatever you bind, so binding an act to one of them would never work.
    public static bool Reserved(Keys k) => k is Keys.None or Keys.Enter or Keys.Escape or Keys.Left or Keys.Up or Keys.Right or Keys.Down or Keys.D1 or Keys.D2 or Keys.H or Keys.M or Keys.LeftWindows or Keys.RightWindows or Keys.Apps or Keys.NumPad1 or Keys.NumPad2 or Keys.F3 or Keys.F4 or Keys.F11 or Keys.Add or Keys.Subtract or Keys.OemPlus or Keys.OemMinus;

    /// Names as a player would write them, rather than MonoGame's enum names such as OemSemicolon.
    public static string Name(Keys k) => k switch
    {
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (k - Keys.D0))).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => $"Num {k - Keys.NumPad0}",
        Keys.LeftShift => "Shift",
        Keys.RightShift => "Right Shift",
        Keys.LeftControl => "Ctrl",
        Keys.RightControl => "Right Ctrl",
        Keys.LeftAlt => "Alt",
        Keys.RightAlt => "Right Alt",
        Keys.Space => "Space",
        Keys.Back => "Backspace",
        Keys.CapsLock => "Caps Lock",
        Keys.PageUp => "Page Up",
        Keys.PageDown => "Page Down",
        Keys.OemComma => ",",
        Keys.OemPeriod => ".",
        Keys.OemQuestion => "/",
        Keys.OemSemicolon => ";",
        Keys.OemQuotes => "'",
        Keys.OemOpenBrackets => "[",
        Keys.OemCloseBrackets => "]",
        Keys.OemPipe or Keys.OemBackslash => @"\",
        Keys.OemTilde => "`",
        Keys.Multiply => "Num *",
        Keys.Divide => "Num /",
        Keys.Decimal => "Num .",
        _ => Spaced(k.ToString()),
    };

    /// Puts a space before each capital that follows a lower-case letter, so names like PrintScreen read as two words.
    private static string Spaced(string name)
    {
        var sb = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            // "PrintScreen" becomes "Print Screen". A capital after a capital, or a digit as in
            // "F11", gets no space, so runs of capitals stay together.
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
            sb.Append(name[i]);
        }

        return sb.ToString();
    }

    /// "Controller connected" when the pad has not reported a name rather than when it is missing, because a name MonoGame cannot read is cosmetics to report, not a reason to say nothing.
    public static string PadStatus(out bool connected)
    {
        // This reads the slot Read last settled on, so the status names the pad the game is
        // listening to.
        var caps = GamePad.GetCapabilities(Pads.Slot);
        connected = caps.IsConnected;
        if (!connected) return "No controller detected";
        // Only printable ASCII is kept. A name made entirely of other characters ends up empty and
        // reads as "Controller connected".
        var name = new string((caps.DisplayName ?? "").Where(c => c is >= ' ' and <= '~').ToArray()).Trim();
        return name.Length > 0 ? name + " connected" : "Controller connected";
    }

    /// The acts a key cannot change: what each is called, its key or mouse control, and its pad control.
    public static readonly (string Act, string Keys, string Pad)[] Fixed = [("Look around", "Right-drag", "Right stick"), ("Fine speed", "Wheel", "-"), ("Pause", "Esc", "Start"), ("Help card", "H", "Back")];
}
