using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>PLACEHOLDER: where Egypt's sites stand.</summary>
public static class Sites
{
    public static readonly Vector2 Museum = new(24, 24);
    public static readonly Vector2 TombDoor = new(1900, -1900);
    public static readonly Vector2 Giza = new(1900, -1900);
    public static readonly (Vector2 At, float Base, float Height)[] Pyramids = [(new(1900, -2000), 120, 80)];
    public static readonly Vector2 Sphinx = new(1900, -1800);
    public static readonly Vector2 Tomb = new(1900, -1900);
    public static readonly Vector2[] Mastabas = [];
    public static readonly Vector2 Oasis = new(1700, -1700);
    public static readonly Vector2[] OasisPalms = [];
}
