using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>Where Egypt's sites stand. The town and its museum lie by the start; Giza is about 2 km to the north-east (−Z is north).</summary>
public static class EgyptSites
{
    /// <summary>At the centre of a block, so the block is left to it.</summary>
    public static readonly Vector2 Museum = new(24, 24);
    /// <summary>
    /// X is world x and Y is world z. This offset is about 1985 m from the origin.
    /// </summary>
    public static readonly Vector2 Giza = new(1300, -1500);

    /// <summary>Khufu, Khafre and Menkaure on a line to the south-west, on the level ground round Giza.</summary>
    public static readonly (Vector2 At, float Base, float Height)[] Pyramids =
    [
        (Giza + new Vector2(-40, -200), 150, 95),
        (Giza + new Vector2(-190, -40), 140, 92),
        (Giza + new Vector2(-300, 130), 70, 44),
    ];

    /// <summary>East of Khafre, looking south (+Z).</summary>
    public static readonly Vector2 Sphinx = Giza + new Vector2(-40, 60);

    /// <summary>East of the Sphinx; its door is on the east face, with open sand beyond.</summary>
    public static readonly Vector2 Tomb = Giza + new Vector2(0, 70);
    /// <summary>
    /// The tomb is 26 m wide, so its east wall is 13 m from its centre and this point lies 6 m
    /// beyond that wall.
    /// </summary>
    public static readonly Vector2 TombDoor = Tomb + new Vector2(19, 0);

    /// <summary>Two rows east of Khufu.</summary>
    public static readonly Vector2[] Mastabas =
    [
        .. new[] { 70f, 92f, 114f, 136f }.SelectMany(x => new[] { Giza + new Vector2(x, -200), Giza + new Vector2(x, -175) }),
    ];

    /// <summary>On the way in from the town, on the level ground.</summary>
    public static readonly Vector2 Oasis = Giza + new Vector2(-200, 300);

    /// <summary>Round the pool on its grass ring (grass within 19 m).</summary>
    public static readonly Vector2[] OasisPalms =
    [
        .. new[] { .3f, 1.2f, 2.1f, 2.9f, 3.8f, 4.6f, 5.5f }.Select(a => Oasis + new Vector2(MathF.Cos(a), MathF.Sin(a)) * 16f),
    ];
}
