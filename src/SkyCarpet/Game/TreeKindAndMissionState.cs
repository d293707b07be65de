/*
 * Tree shapes, the mission lifecycle, and a named strength key string.
 */
namespace SkyCarpet.Game;

public enum TreeKind
{
    Round,
    Cypress,
    Palm,
    Bush,
    Bare,
}

public enum MissionState
{
    Briefing,
    Active,
    Complete,
    Failed,
}

public static class Strength
{
    public const string LifeForce = "LifeForce";
}
