/*
 * Guard types, reasons for a zone status, and the world regions.
 */
namespace SkyCarpet.Game;

public enum Guarded
{
    Glass,
    Flame,
}

public enum ZoneStatus
{
    Away,
    TooFast,
    TooHigh,
    TooLow,
    Hovering,
}

public enum Region
{
    Egypt,
    Bay,
    Harbor,
    Moor,
    Paris,
    Venice,
}
