using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// One leg of a mission's route.
/// </summary>
public sealed record Objective(ObjectiveKind Kind, string Label, string Hint, Vector2 Site,
    float Radius = 20, float MaxAltitude = 30, float HoverSeconds = 2, float MinAltitude = 0);
