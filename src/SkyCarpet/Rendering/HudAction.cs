/*
 * Actions a HUD control can trigger, and surface materials stored compactly as single bytes.
 */
namespace SkyCarpet.Rendering;

enum HudAction
{
    Begin,
    Missions,
    GoOn,
    Replay,
    Title,
    Quit,
    Fullscreen,
    Mute,
    Resume,
    Fly,
    Buy,
    Back,
    Settings,
    Update,
    EnterKey,
    Activate,
    Paste,
    FindKey,
}

/// <summary>
/// Numbering starts at 1, so default(Material), which is zero, matches no named member.
/// </summary>
enum Material : byte
{
    Plaster = 1,
    Tiles,
    Sand,
    Grass,
    Paving,
    Water,
    Foliage,
    Metal,
    Glaze,
    Rock,
    Glass,
    Bark,
    Masonry,
    Earth,
    Generic,
}
