using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// Where Venice's sites stand. The main island carries San Marco, with the Riva along its south shore; Dorsoduro
/// holds the Salute across the canal mouth, and San Giorgio has its own island across the basin.
/// </summary>
public static class VeniceSites
{
    public static readonly (Vector2 Center, Vector2 Radii)[] Islands =
    [
        (new(-100, -60), new(1150, 380)), (new(-330, 330), new(480, 110)), (new(460, 530), new(120, 75)),
    ];

    /// <summary>From the lagoon in the west, along X under the Rialto, then south-east into the basin by the Salute.</summary>
    public static readonly Vector2[] GrandCanal =
    [
        new(-1400, -100), new(-900, -130), new(-520, -210), new(-280, -210), new(-120, -100), new(-60, 120),
        new(40, 250), new(200, 330),
    ];

    public static readonly (float X0, float Z0, float X1, float Z1) Piazza = (170, 203, 280, 241);
    public static readonly (float X0, float Z0, float X1, float Z1) Piazzetta = (236, 241, 268, 298);
    public static readonly (float X0, float Z0, float X1, float Z1) DogesPalace = (272, 246, 310, 290);
    public static readonly Vector2 Basilica = new(300, 222), Campanile = new(254, 248), Rialto = new(-400, -210),
        Salute = new(80, 320), SanGiorgio = new(440, 520), SanGiorgioTower = new(466, 540), Arrival = new(-1150, -115),
        Altar = new(270, 222), DuelCenter = new(225, 222);
}
