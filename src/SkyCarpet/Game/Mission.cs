using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

public enum ObjectiveKind
{
    /// <summary>Arrive at a location and allow time for a critical family moment.</summary>
    Deliver,
    /// <summary>Arrive and save the family from an attacker.</summary>
    Defend,
    /// <summary>Fight the sorceress.</summary>
    Duel,
    /// <summary>Locate the fugitive, slow him with a shake, then spin his flyer down.</summary>
    Catch,
    Shake,
}

/// <summary>
/// One leg of a mission's route.
/// </summary>
public sealed record Objective(ObjectiveKind Kind, string Label, string Hint, Vector2 Site,
    float Radius = 20, float MaxAltitude = 30, float HoverSeconds = 2, float MinAltitude = 0);
