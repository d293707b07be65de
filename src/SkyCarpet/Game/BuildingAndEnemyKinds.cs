/*
 * Kinds and styles for buildings, roofs and enemies, and the states an enemy's behaviour can be
 * in.
 */
namespace SkyCarpet.Game;

public enum BuildingKind
{
    House,
    Tower,
    Fountain,
    Solid,
}

public enum RoofKind
{
    Flat,
    Dome,
    Hip,
    Gable,
}

public enum BuildingStyle
{
    Classic,
    Victorian,
    Office,
    Haussmann,
    Venetian,
}

public enum EnemyKind
{
    Thief,
    Vulture,
    Gull,
    Brute,
    Fugitive,
    Sorceress,
}

public enum EnemyState
{
    Approach,
    Retreat,
    Circle,
    Dive,
    Knocked,
    Flee,
    Raid,
}
