using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>PLACEHOLDER: where Venice's sites stand.</summary>
public static class VeniceSites
{
    public static readonly (Vector2 Center, Vector2 Radii)[] Islands = [(new(-100, -60), new(1150, 380))];
    public static readonly Vector2[] GrandCanal = [new(-800, 0), new(0, 0)];
    public static readonly (float X0, float Z0, float X1, float Z1) Piazza = (100, 100, 200, 150);
    public static readonly (float X0, float Z0, float X1, float Z1) Piazzetta = (200, 150, 230, 250);
    public static readonly (float X0, float Z0, float X1, float Z1) DogesPalace = (230, 150, 280, 250);
    public static readonly Vector2 Basilica = new(220, 125), Campanile = new(200, 150), Rialto = new(-400, 0), Salute = new(100, 300),
        SanGiorgio = new(300, 600), SanGiorgioTower = new(330, 620), Arrival = new(-800, 0), Altar = new(190, 125), DuelCenter = new(150, 125);
}
