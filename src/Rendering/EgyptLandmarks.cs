using Microsoft.Xna.Framework;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>
/// Egypt's landmarks: the museum, the pyramids, the Sphinx, the tomb, the mastabas and the oasis pool,
/// built from boxes, battered blocks and four-sided lathes. Windows, casing and the Sphinx's face are
/// only added when <c>detailed</c> is set.
/// </summary>
internal static class EgyptLandmarks
{
    /// <summary>
    /// As with the bay's landmarks, visible heights are set from Base + Sink while solids start at
    /// Base.
    /// </summary>
    private const float Sink = 1.5f;

    public static void Build(MeshBuilder mb, Landmark l, bool detailed)
    {
        switch (l.Kind)
        {
            case LandmarkKind.Museum: Museum(mb, l, detailed); break;
            case LandmarkKind.Pyramid: Pyramid(mb, l, detailed); break;
            case LandmarkKind.Sphinx: Sphinx(mb, l, detailed); break;
            case LandmarkKind.Tomb: Tomb(mb, l, detailed); break;
            case LandmarkKind.Mastaba:
                // Mastabas lean in by 1 on every side.
                Battered(mb, l.X - l.Width / 2, l.Z - l.Depth / 2, l.X + l.Width / 2, l.Z + l.Depth / 2, l.Base, l.Top, 1f,
                         Palette.Shade(Palette.Of(Surface.Limestone), .9f));
                break;
            case LandmarkKind.Pool: Pool(mb, l); break;
        }
    }

    private static Color Stone => Palette.Of(Surface.Limestone);

    /// <summary>A block whose sides lean in by `inset` from foot to top, under a flat top.</summary>
    private static void Battered(MeshBuilder mb, float x0, float z0, float x1, float z1, float y0, float y1, float inset, Color color)
    {
        // The top is inset on all sides, so inset must stay under half of each side or the top
        // turns inside out.
        Vector3[] b = [new(x0, y0, z0), new(x1, y0, z0), new(x1, y0, z1), new(x0, y0, z1)];
        Vector3[] t = [new(x0 + inset, y1, z0 + inset), new(x1 - inset, y1, z0 + inset),
                       new(x1 - inset, y1, z1 - inset), new(x0 + inset, y1, z1 - inset)];
        var c = new Vector3((x0 + x1) / 2, y0, (z0 + z1) / 2);
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            // Side normals are horizontal, from the base centre through the middle of the bottom
            // edge, and do not tilt with the lean.
            mb.FlatQuad(b[i], b[j], t[j], t[i], (b[i] + b[j]) / 2 - c, color);
        }
        mb.FlatQuad(t[0], t[1], t[2], t[3], Vector3.Up, color);
    }

    /// <summary>A flat panel on a wall: `at` is the foot of its centre line on the wall, `normal` faces out.</summary>
    private static void Panel(MeshBuilder mb, Vector3 at, Vector3 normal, float width, float y0, float y1, Color color)
    {
        // along swaps the normal's axes, so this holds only for normals along X or Z; a +Z normal
        // gives an along of X. The Y of `at` is ignored; y0 and y1 set the heights.
        var along = new Vector3(MathF.Abs(normal.Z), 0, MathF.Abs(normal.X)) * width / 2;
        // Set 0.03 off the wall so the panel does not share its plane.
        var p = at + normal * .03f;
        mb.FlatQuad(new(p.X - along.X, y0, p.Z - along.Z), new(p.X + along.X, y0, p.Z + along.Z),
                    new(p.X + along.X, y1, p.Z + along.Z), new(p.X - along.X, y1, p.Z - along.Z), normal, color);
    }

    private static readonly Vector3[] Faces = [Vector3.UnitX, -Vector3.UnitX, Vector3.UnitZ, -Vector3.UnitZ];

    /// <summary>The museum: a rose block with a flat roof at its top, its portal on the south (+Z) face.</summary>
    private static void Museum(MeshBuilder mb, Landmark l, bool detailed)
    {
        var wall = Palette.Of(Surface.WallRose);
        float hw = l.Width / 2, hd = l.Depth / 2, bottom = l.Base + Sink;
        // When detailed, the wall stops 1.2 short and the cornice forms the top; otherwise the
        // wall reaches Top.
        mb.Box(new Vector3(l.X - hw, l.Base, l.Z - hd), new Vector3(l.X + hw, detailed ? l.Top - 1.2f : l.Top, l.Z + hd), wall);
        if (!detailed) return;

        var trim = Palette.Of(Surface.Cornice);
        var window = Palette.Of(Surface.Window);
        // The cornice and the plinth stand a little proud; the cornice's top is the roof.
        mb.Box(new Vector3(l.X - hw - .3f, l.Top - 1.2f, l.Z - hd - .3f), new Vector3(l.X + hw + .3f, l.Top, l.Z + hd + .3f), trim);
        mb.Box(new Vector3(l.X - hw - .3f, l.Base, l.Z - hd - .3f), new Vector3(l.X + hw + .3f, bottom + .8f, l.Z + hd + .3f), trim);
        foreach (var n in Faces)
        {
            var mid = new Vector3(l.X + n.X * hw, 0, l.Z + n.Z * hd);
            var along = new Vector3(MathF.Abs(n.Z), 0, MathF.Abs(n.X));
            // Windows 1.6 wide at 5.5 and 9 from the centre reach 9.8 out, so each face must be
            // about 19.6 long. The frontispiece reaches only 3.5, so they never overlap.
            foreach (float o in new[] { -9f, -5.5f, 5.5f, 9f })
            {
                Panel(mb, mid + along * o, n, 1.6f, bottom + 3, bottom + 5.5f, window);
                Panel(mb, mid + along * o, n, 1.6f, bottom + 7.5f, bottom + 10.5f, window);
            }
            // The portal in the middle of each face: a pale frontispiece round a dark door.
            Panel(mb, mid, n, 7, bottom + .8f, l.Top - 1.2f, trim);
            // The extra 0.03 puts the door in front of the frontispiece. Doors on +Z faces rise to
            // 6, the rest to 3.5.
            Panel(mb, mid + n * .03f, n, 3, bottom + .8f, bottom + (n.Z > 0 ? 6 : 3.5f), Palette.Of(Surface.Shadow));
        }
    }

    /// <summary>A square pyramid whose flanks are World.SurfaceHeight's: base Width at l.Base, apex at l.Top.</summary>
    private static void Pyramid(MeshBuilder mb, Landmark l, bool detailed)
    {
        var c = new Vector3(l.X, l.Base, l.Z);
        // Corner radius for a four-sided lathe turned 45°: a Width of 100 gives r ≈ 70.7, with
        // faces 50 from the centre.
        float r = l.Width / 2 * MathF.Sqrt(2);
        if (!detailed)
        {
            mb.Lathe(c, [(r, 0), (0, l.Height)], 4, Stone, MathF.PI / 4);
            return;
        }
        // The bare courses below, and the smooth casing still left on the top.
        const float Cap = .8f;
        mb.Lathe(c, [(r, 0), (r * (1 - Cap), l.Height * Cap)], 4, Palette.Shade(Stone, .94f), MathF.PI / 4);
        // The upper part starts at the exact radius and height where the lower one ends, so the
        // flank stays one straight line and only the shade changes.
        mb.Lathe(c, [(r * (1 - Cap), l.Height * Cap), (0, l.Height)], 4, Palette.Shade(Stone, 1.08f), MathF.PI / 4);
    }

    /// <summary>The Sphinx lying along Z and facing +Z: haunch, body, forepaws out to the front, and the head in its headdress.</summary>
    private static void Sphinx(MeshBuilder mb, Landmark l, bool detailed)
    {
        var stone = Palette.Shade(Stone, .96f);
        float bottom = l.Base + Sink, x = l.X, z = l.Z, back = l.Z - l.Depth / 2, front = l.Z + l.Depth / 2;
        // Along Z from the back: haunch to back + 7, body to z + 4, then paws to the front. Chest
        // and head lie between z + 4 and z + 10.5.
        mb.Box(new Vector3(x - 4.6f, l.Base, back), new Vector3(x + 4.6f, bottom + 5.2f, back + 7), stone);
        mb.Box(new Vector3(x - 5, l.Base, back + 7), new Vector3(x + 5, bottom + 6.5f, z + 4), stone);
        foreach (float s in new[] { -1f, 1f })
            mb.Box(new Vector3(x + s * 3.05f - 1.75f, l.Base, z + 4), new Vector3(x + s * 3.05f + 1.75f, bottom + 1.8f, front), stone);
        mb.Box(new Vector3(x - 4, l.Base, z + 4), new Vector3(x + 4, bottom + 7.2f, z + 9.6f), stone);
        // The headdress narrows to the crown; the face stands forward of it.
        var head = Palette.Shade(Stone, 1.02f);
        Battered(mb, x - 4.2f, z + 4, x + 4.2f, z + 10, bottom + 7, l.Top, 1.2f, head);
        mb.Box(new Vector3(x - 2.4f, l.Top - 6.5f, z + 8.5f), new Vector3(x + 2.4f, l.Top - 1.6f, z + 10.5f), head);
        if (!detailed) return;

        var dark = Palette.Of(Surface.Shadow);
        var face = new Vector3(x, 0, z + 10.5f);
        foreach (float s in new[] { -1f, 1f })
            Panel(mb, face + Vector3.UnitX * s * 1.1f, Vector3.UnitZ, .9f, l.Top - 3.7f, l.Top - 3.2f, dark);
        Panel(mb, face, Vector3.UnitZ, 1.4f, l.Top - 5.5f, l.Top - 5.2f, dark);
        // The face front is at z + 10.5. Eyes and mouth lie 0.03 out, and the nose stands 0.4
        // proud.
        mb.Box(new Vector3(x - .35f, l.Top - 4.9f, z + 10.5f), new Vector3(x + .35f, l.Top - 3.6f, z + 10.9f), head);
    }

    /// <summary>The tomb: a stone block under a cornice, with a dark door on the face toward <see cref="EgyptSites.TombDoor"/>.</summary>
    private static void Tomb(MeshBuilder mb, Landmark l, bool detailed)
    {
        float hw = l.Width / 2, hd = l.Depth / 2, bottom = l.Base + Sink;
        mb.Box(new Vector3(l.X - hw, l.Base, l.Z - hd), new Vector3(l.X + hw, detailed ? l.Top - .8f : l.Top, l.Z + hd), Stone);

        var to = EgyptSites.TombDoor - new Vector2(l.X, l.Z);
        // Picks the face crossed by the line toward TombDoor, measuring each offset against its
        // half-size. With hw 10, hd 8 and an offset of (30, 5), 3 beats 0.625, so the door goes on
        // +X.
        var n = MathF.Abs(to.X) / hw > MathF.Abs(to.Y) / hd ? new Vector3(MathF.Sign(to.X), 0, 0) : new Vector3(0, 0, MathF.Sign(to.Y));
        // The door centre is kept 2.5 from the corners, room for the 4.4-wide surround. Math.Clamp
        // throws if a half-size is under 2.5.
        var at = new Vector3(l.X + n.X * hw + MathF.Abs(n.Z) * Math.Clamp(to.X, 2.5f - hw, hw - 2.5f), 0,
                             l.Z + n.Z * hd + MathF.Abs(n.X) * Math.Clamp(to.Y, 2.5f - hd, hd - 2.5f));
        if (detailed)
        {
            mb.Box(new Vector3(l.X - hw - .3f, l.Top - .8f, l.Z - hd - .3f), new Vector3(l.X + hw + .3f, l.Top, l.Z + hd + .3f), Palette.Shade(Stone, 1.08f));
            Panel(mb, at, n, 4.4f, bottom, bottom + 4.9f, Palette.Of(Surface.Granite));
        }
        // The dark door is drawn even without detail, 0.03 in front of the surround.
        Panel(mb, at + n * .03f, n, 2.6f, bottom, bottom + 3.8f, Palette.Of(Surface.Shadow));
    }

    /// <summary>The oasis pool: water just below the top of a low stone rim.</summary>
    private static void Pool(MeshBuilder mb, Landmark l)
    {
        var rim = Palette.Of(Surface.Stone);
        float x0 = l.X - l.Width / 2, x1 = l.X + l.Width / 2, z0 = l.Z - l.Depth / 2, z1 = l.Z + l.Depth / 2;
        // The two Z walls run the full width; the side walls fill only between them, so the
        // corners are not doubled.
        mb.Box(new Vector3(x0, l.Base, z0), new Vector3(x1, l.Top, z0 + 1), rim);
        mb.Box(new Vector3(x0, l.Base, z1 - 1), new Vector3(x1, l.Top, z1), rim);
        mb.Box(new Vector3(x0, l.Base, z0 + 1), new Vector3(x0 + 1, l.Top, z1 - 1), rim);
        mb.Box(new Vector3(x1 - 1, l.Base, z0 + 1), new Vector3(x1, l.Top, z1 - 1), rim);
        // Water lies 0.15 below the rim top, inside the 1-thick walls.
        float w = l.Top - .15f;
        mb.FlatQuad(new(x0 + 1, w, z0 + 1), new(x1 - 1, w, z0 + 1), new(x1 - 1, w, z1 - 1), new(x0 + 1, w, z1 - 1), Vector3.Up, Palette.Of(Surface.Water));
    }
}
