/*
 * Immutable records hold settings for three challenge kinds and a showcase area, giving positions
 * as 2D spots plus a separate lift; array members make value equality compare those arrays by
 * reference.
 */
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

#region Challenges

public sealed record ChasePlan(
    (Vector2 Spot, float Lift)[] Route, float Speed, int Hits,
    string Label, string Hint, string LostReason, string EscapedReason);

public sealed record DuelPlan(
    Vector2 Center, float Lift, float Radius, float Speed, float BoltInterval,
    int Hits, int[] Calls, string Name, string Label, string Hint, string LostReason);

/// <summary>
/// Kind and Flame are optional, defaulting to Guarded.Glass and null.
/// </summary>
public sealed record DefensePlan(
    Vector2 Site, float Lift, float Radius, Wave[] Waves,
    float FirstLull, float Lull, float SpawnDistance,
    string Label, string Hint, string LostReason, string Guarding,
    Guarded Kind = Guarded.Glass, Vector3? Flame = null);

public sealed record Showcase(Vector2 Center, float Radius, float Height);

#endregion
