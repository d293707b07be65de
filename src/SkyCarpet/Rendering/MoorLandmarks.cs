/*
 * Adds the moor's stone landmarks to a MeshBuilder. Each stone is a tapered four-sided slab
 * modelled at the origin, then rotated and moved into place through MeshBuilder.Transform. For the
 * stone circle, Build places the ring stones from MoorWorld.Stones, adds lintels across close
 * pairs of stones of one height and across pairs of taller frame stones, then adds one more stone
 * outside the ring.
 */
using Microsoft.Xna.Framework;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// Hand-modelled landmark objects built from tapered stone blocks.
internal static class MoorLandmarks
{
    private const float Sink = 0.5f;

    /// The moor's stone circle and its heel stone.
    public static void Build(MeshBuilder mb, Landmark l, bool detailed)
    {
        switch (l.Kind)
        {
            case LandmarkKind.Stonehenge: Stonehenge(mb, l); break;
            case LandmarkKind.HeelStone: Block(mb, new Vector2(l.X, l.Z), 0.3f, 1.1f, 0.9f, l.Base, l.Top - 0.3f, Shade(97), 0.7f); break;
        }
    }

    /// <summary>
    /// The granite colour is varied by a hashed factor, so each salt gives a fixed shade between
    /// 0.78 and 0.94 of it.
    /// </summary>
    private static Color Shade(int salt) => Palette.Shade(Palette.Of(Surface.Granite), 0.78f + 0.16f * Noise.Hash01(salt, 3, 7));

    /// Vertical tapered slab rotated about +Y by `angle` and centred at `at`.
    private static void Block(MeshBuilder mb, Vector2 at, float angle, float halfWidth, float halfThick,
                              float y0, float y1, Color color, float taper = 0.85f)
    {
        // Records the vertex count first, so the final Transform moves only this block's vertices.
        int from = mb.Count;
        float hw = halfWidth, hd = halfThick;
        float tw = halfWidth * taper, td = halfThick * taper;
        var bot = new[] { new Vector3(-hw, y0, -hd), new Vector3(hw, y0, -hd), new Vector3(hw, y0, hd), new Vector3(-hw, y0, hd) };
        var top = new[] { new Vector3(-tw, y1, -td), new Vector3(tw, y1, -td), new Vector3(tw, y1, td), new Vector3(-tw, y1, td) };
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            // The midpoint of the bottom edge, flattened to XZ, points away from the slab's centre
            // and is used as that side's outward direction. No bottom face is emitted.
            var outward = new Vector3(((bot[i] + bot[j]) / 2).X, 0, ((bot[i] + bot[j]) / 2).Z);
            mb.FlatQuad(bot[i], bot[j], top[j], top[i], outward, color);
        }
        mb.FlatQuad(top[0], top[1], top[2], top[3], Vector3.Up, Palette.Shade(color, 1.05f));
        // Rotating by -angle about Y turns local +X to (cos angle, 0, sin angle). Lintel relies on
        // this to lay the block's length along a–b.
        mb.Transform(from, Matrix.CreateRotationY(-angle) * Matrix.CreateTranslation(at.X, 0, at.Y));
    }

    private static void Lintel(MeshBuilder mb, Vector2 a, Vector2 b, float y, float thick, Color color)
    {
        var mid = (a + b) / 2;
        var d = b - a;
        float angle = MathF.Atan2(d.Y, d.X);
        // The half length is half the a–b distance plus 0.6, so the lintel reaches 0.6 past each
        // end point. Taper 1 keeps it a straight beam.
        Block(mb, mid, angle, d.Length() / 2 + 0.6f, 0.5f, y, y + thick, color, 1f);
    }

    // --- Sarsen circle with trilithon horseshoe and heel stone ---

    private static void Stonehenge(MeshBuilder mb, Landmark l)
    {
        // Each stone runs from the base to Sink plus its own height above the base.
        float yt = l.Base + Sink;
        var c = new Vector2(l.X, l.Z);

        var ring = MoorWorld.Stones().ToList();
        int idx = 0;
        foreach (var (at, angle, hw, hd, h) in ring)
            Block(mb, c + at, angle, hw, hd, l.Base, yt + h, Shade(idx++));

        // Only stones whose TopH is exactly 4.1 get ring lintels, and only between list neighbours
        // (the last wraps to the first) that are less than 4.5 apart.
        var tops = ring.Where(s => s.TopH == 4.1f).ToList();
        for (int i = 0; i < tops.Count; i++)
        {
            var a = tops[i]; var b = tops[(i + 1) % tops.Count];
            if (Vector2.Distance(a.At, b.At) < 4.5f)
                Lintel(mb, c + a.At, c + b.At, yt + 4.1f, 0.8f, Shade(200 + i));
        }
        var frames = ring.Where(s => s.TopH > 5).ToList();
        // Frame stones are paired in list order (0 with 1, 2 with 3). An odd stone at the end gets
        // no lintel.
        for (int i = 0; i + 1 < frames.Count; i += 2)
            Lintel(mb, c + frames[i].At, c + frames[i + 1].At, yt + frames[i].TopH, 1f, Shade(300 + i));

        float ha = 1.6755161f;
        // Placed 19 units from the centre in the direction (sin ha, -cos ha), turned a further
        // quarter turn about Y.
        var heel = c + new Vector2(MathF.Sin(ha), -MathF.Cos(ha)) * 19f;
        Block(mb, heel, ha + MathF.PI / 2, 2, 1f, yt - 0.3f, yt + 0.8f, Shade(400), 1f);
    }
}
