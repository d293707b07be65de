/*
 * Positional record grouping thief timing and caps with the vulture count, nest position and
 * range.
 */
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

public sealed record EnemyPlan(float ThiefFirstDelay, float ThiefInterval,
    int MaxThievesStart, int MaxThievesEnd, int Vultures, Vector2 VultureNest, float VultureRange);
