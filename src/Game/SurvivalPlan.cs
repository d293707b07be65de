/*
 * Record of a center, ring, lift, bearings and three texts; its generated equality compares the
 * Bearings array by reference, not by contents.
 */
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

public sealed record SurvivalPlan(Vector2 Center, float Ring, float Lift,
    float[] Bearings, string Label, string Hint, string LostReason);
