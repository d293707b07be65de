namespace SkyCarpet.Rendering;

/// <summary>
/// What the scene draws as a card that waits for a decision.
/// </summary>
internal sealed record BuyPrompt(string Heading, string[] Lines, bool TakesKey = false);

/// <summary>
/// The product key typed so far, what the last attempt said, and whether a
/// request is in flight right now.
/// </summary>
internal sealed record KeyPanel(string Typed, string Message, bool Failed, bool Busy);

/// <summary>
/// The settings menu: what every row reads, which row has the cursor, and
/// what the keys do on the current row.
/// </summary>
internal sealed record SettingsPanel(string[] Rows, int Choice, string Hint);

/// <summary>
/// The controls screen: the row with the cursor, the action that is listening
/// for a key, and the gamepad's state.
/// </summary>
internal sealed record ControlsPanel(
    int Choice, BindAction? Waiting, string PadStatus, bool PadConnected, string Hint);
