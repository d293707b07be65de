/*
 * Holds a fixed table of surface colours plus constant sky and lighting values. Each colour's
 * alpha byte stores a material code instead of opacity. The table is filled once, when the class
 * is first initialised, by Build, which asks MaterialOf for each surface's material as it writes
 * that surface's colour. Of reads a colour back by the surface's integer value, and Shade darkens
 * or brightens the RGB channels while keeping the alpha byte, so the material code survives
 * shading.
 */
using System;
using Microsoft.Xna.Framework;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>Per-surface colour grades, keyed off Surface's fragment byte.</summary>
internal static class Palette
{
    public static readonly Color Horizon = new(206, 222, 236);
    public static readonly Color Zenith = new(62, 118, 196);

    /// <summary>Directional light for the overworld: a constant world-fixed bearing.</summary>
    public static readonly Vector3 SunDirection
        = Vector3.Normalize(new Vector3(-0.75f, 0.55f, 0.15f));

    /// <summary>Warm, dimmed sun.</summary>
    public static readonly Vector3 SunColor = new(0.78f, 0.72f, 0.62f);
    public static readonly Vector3 Ambient = new(0.42f, 0.44f, 0.50f);

    /// <summary>Sun colour in linear space.</summary>
    public static readonly Vector3 LinearSun = new(1f, 0.92f, 0.78f);

    /// <summary>Hemispheric ambient: cool sky overhead, warm ground underfoot.</summary>
    public static readonly Vector3 SkyAmbient = new(0.24f, 0.30f, 0.42f);
    public static readonly Vector3 GroundAmbient = new(0.20f, 0.17f, 0.13f);

    /// <summary>The sky a reflective surface mirrors.</summary>
    public static readonly Vector3 SkyReflection = new(0.55f, 0.68f, 0.85f);

    /// <summary>
    /// The scale makes this a faint tint rather than a full light: each channel is multiplied by
    /// 0.18, giving about (0.18, 0.166, 0.135).
    /// </summary>
    public static readonly Vector3 SunGlow = new Vector3(1f, 0.92f, 0.75f) * 0.18f;

    // Material rides in the alpha byte: material * 16 + 8.
    private static readonly Color[] surfaces = Build();

    /// <summary>
    /// Several surfaces share one material, and some materials are reached by separate arms, such
    /// as Street and Asphalt both giving Paving. Any surface not named here falls through to
    /// Generic, including Door, Shadow, the awnings, Canvas, Wood, Shutter, the stained glass,
    /// BridgeOrange, Snow and WindowLit.
    /// </summary>
    private static Material MaterialOf(Surface s) => s switch
    {
        Surface.Grass or Surface.GrassDark or Surface.Meadow => Material.Grass,
        Surface.Rock => Material.Rock,
        Surface.Dirt => Material.Earth,
        Surface.Street or Surface.Courtyard => Material.Paving,
        Surface.WallSandstone or Surface.WallWhite or Surface.WallOchre
            or Surface.WallTerracotta or Surface.WallBlue or Surface.WallRose
            or Surface.Cornice or Surface.Marble => Material.Plaster,
        Surface.PastelMint or Surface.PastelLavender or Surface.PastelPeach
            or Surface.PastelYellow or Surface.PastelSky or Surface.PastelPink
            or Surface.Trim or Surface.Concrete or Surface.OfficeTan => Material.Plaster,
        Surface.GlassBlue             => Material.Glass,
        Surface.Asphalt               => Material.Paving,
        Surface.Brownstone or Surface.Brick => Material.Masonry,
        Surface.Granite               => Material.Masonry,
        Surface.Verdigris             => Material.Metal,
        Surface.EiffelBronze          => Material.Metal,
        Surface.RoofTerracotta or Surface.RoofSlate => Material.Tiles,
        Surface.DomeGold or Surface.Copper or Surface.Gold => Material.Metal,
        Surface.DomeTurquoise or Surface.DomeWhite or Surface.DomeBlue => Material.Glaze,
        Surface.Trunk or Surface.PalmTrunk => Material.Bark,
        Surface.Leaf or Surface.LeafDark or Surface.PalmLeaf
            or Surface.Cypress => Material.Foliage,
        Surface.Window => Material.Glass,
        Surface.Water => Material.Water,
        Surface.Stone or Surface.Limestone => Material.Masonry,
        Surface.Sand or Surface.SandDark => Material.Sand,
        _ => Material.Generic,
    };

    private static Color[] Build()
    {
        // The array has one slot for each Surface value and is indexed by that value cast to int,
        // the same index Of uses later.
        var c = new Color[Enum.GetValues<Surface>().Length];
        // The alpha byte is material * 16 + 8. A material code of 3 gives 56, and codes 0 to 15
        // give 8 to 248. Each value sits in the middle of its 16-wide band, so floor(alpha / 16)
        // returns the material. Because the material comes from MaterialOf on every write,
        // changing a surface's material there also changes its alpha here.
        void Set(Surface s, int r, int g, int b)
            => c[(int)s] = new Color(r, g, b, (byte)((byte)MaterialOf(s) * 16 + 8));

        // The order of these calls does not matter, because each one writes only its own surface's
        // slot. Setting the same surface twice would keep the later colour.
        Set(Surface.Grass, 112, 156, 74);
        Set(Surface.GrassDark, 82, 128, 60);
        Set(Surface.Meadow, 150, 170, 86);
        Set(Surface.Rock, 142, 132, 116);
        Set(Surface.Dirt, 172, 148, 106);
        Set(Surface.Street, 198, 178, 142);
        Set(Surface.Courtyard, 218, 200, 164);
        Set(Surface.WallSandstone, 224, 196, 150);
        Set(Surface.WallWhite, 242, 238, 228);
        Set(Surface.WallOchre, 228, 172, 98);
        Set(Surface.WallTerracotta, 204, 124, 92);
        Set(Surface.WallBlue, 152, 192, 218);
        Set(Surface.WallRose, 228, 168, 162);
        Set(Surface.Cornice, 246, 236, 216);
        Set(Surface.RoofTerracotta, 180, 84, 54);
        Set(Surface.RoofSlate, 98, 108, 128);
        Set(Surface.DomeGold, 236, 184, 62);
        Set(Surface.DomeTurquoise, 62, 176, 172);
        Set(Surface.DomeWhite, 248, 248, 242);
        Set(Surface.DomeBlue, 58, 98, 186);
        Set(Surface.Trunk, 112, 82, 56);
        Set(Surface.PalmTrunk, 152, 122, 82);
        Set(Surface.Leaf, 84, 146, 62);
        Set(Surface.LeafDark, 52, 108, 56);
        Set(Surface.PalmLeaf, 98, 164, 72);
        Set(Surface.Cypress, 46, 92, 52);
        Set(Surface.Window, 46, 52, 72);
        Set(Surface.Door, 104, 66, 40);
        Set(Surface.Water, 72, 152, 204);
        Set(Surface.Stone, 194, 188, 176);
        Set(Surface.Sand, 224, 198, 142);
        Set(Surface.SandDark, 216, 190, 134);
        Set(Surface.Limestone, 216, 196, 152);
        Set(Surface.Marble, 238, 234, 224);
        Set(Surface.Copper, 96, 170, 142);
        Set(Surface.Shadow, 32, 26, 24);
        Set(Surface.Gold, 242, 194, 72);
        Set(Surface.AwningRed, 178, 46, 42);
        Set(Surface.AwningBlue, 44, 84, 150);
        Set(Surface.AwningGreen, 46, 120, 78);
        Set(Surface.Canvas, 236, 228, 206);
        Set(Surface.Wood, 120, 78, 46);
        Set(Surface.Shutter, 62, 128, 120);
        // Faces of the new block kinds: pastels between the existing walls,
        // white trim, pavement concrete and a blue-grey glass.
        Set(Surface.PastelMint, 170, 214, 190);
        Set(Surface.PastelLavender, 196, 178, 214);
        Set(Surface.PastelPeach, 238, 190, 160);
        Set(Surface.PastelYellow, 240, 218, 150);
        Set(Surface.PastelSky, 166, 200, 226);
        Set(Surface.PastelPink, 232, 176, 186);
        Set(Surface.Trim, 246, 244, 238);
        Set(Surface.Concrete, 196, 192, 184);
        Set(Surface.OfficeTan, 206, 186, 156);
        Set(Surface.GlassBlue, 70, 98, 130);
        Set(Surface.BridgeOrange, 192, 64, 38);   // the Golden Gate's colour
        Set(Surface.Asphalt, 104, 104, 108);
        // Stained glass — jewel colours.
        Set(Surface.StainedBlue, 40, 70, 190);
        Set(Surface.StainedRed, 190, 34, 40);
        Set(Surface.StainedGold, 230, 170, 40);
        Set(Surface.StainedViolet, 120, 50, 160);
        Set(Surface.Brownstone, 132, 86, 66);
        Set(Surface.Brick, 160, 82, 62);
        Set(Surface.Verdigris, 112, 176, 156);
        Set(Surface.Granite, 176, 170, 160);
        Set(Surface.Snow, 232, 236, 244);
        // WindowLit is the only entry at full red (255). MaterialOf has no arm for it, so it is
        // encoded as Generic, unlike Window, which is encoded as Glass.
        Set(Surface.WindowLit, 255, 196, 112);
        Set(Surface.EiffelBronze, 120, 92, 60);

        // Any Surface with no Set call above keeps the default Color value, alpha included, so it
        // carries no material code.
        return c;
    }

    /// <summary>
    /// A lookup costs one array index. Callers that need the material must read it from the
    /// returned colour's alpha byte, and Shade keeps that byte unchanged.
    /// </summary>
    public static Color Of(Surface s) => surfaces[(int)s];

    /// <summary>Scales a grade's RGB by k, keeping its alpha.</summary>
    public static Color Shade(Color c, float k) => new(
        (byte)Math.Clamp(c.R * k, 0f, 255f),
        (byte)Math.Clamp(c.G * k, 0f, 255f),
        (byte)Math.Clamp(c.B * k, 0f, 255f),
        c.A);
}
