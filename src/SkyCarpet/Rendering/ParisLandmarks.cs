using System;
using Microsoft.Xna.Framework;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>
/// The built Parisian landmarks: the Eiffel lattice, the triumphal arch, the
/// twin-tower cathedral front, the Louvre wings with the glass pyramid and the
/// domed Sacré-Cœur. Fine lattice and buttresses are only added when
/// <c>detailed</c> is set.
/// </summary>
internal static class ParisLandmarks
{
    /// <summary>
    /// Heights are measured from l.Base + Sink, while walls and feet start at l.Base, so every
    /// landmark reaches Sink below its measured floor.
    /// </summary>
    private const float Sink = 1.5f;

    public static void Build(MeshBuilder mb, Landmark l, bool detailed)
    {
        // Kinds not listed here add nothing to the mesh.
        switch (l.Kind)
        {
            case LandmarkKind.EiffelTower: Eiffel(mb, l, detailed); break;
            case LandmarkKind.ArcDeTriomphe: Arc(mb, l); break;
            case LandmarkKind.NotreDame: NotreDame(mb, l, detailed); break;
            case LandmarkKind.Louvre: Louvre(mb, l); break;
            case LandmarkKind.SacreCoeur: SacreCoeur(mb, l); break;
        }
    }

    private static void Beam(MeshBuilder mb, Vector3 a, Vector3 b, float half, Color color)
        => BayLandmarks.Beam(mb, a, b, half, color);

    private static void Eiffel(MeshBuilder mb, Landmark l, bool detailed)
    {
        var bronze = Palette.Of(Surface.EiffelBronze);
        var dark = Palette.Shade(bronze, 0.75f);
        float bottom = l.Base + Sink;
        var c = new Vector3(l.X, bottom, l.Z);
        var legs = new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) };
        const float h1 = 29, h2 = 58, h3 = 138, tip = 165;

        Vector3 Corner(float sx, float sz, float hi)
        {
            // The profile value is used as a half-width, so every point built through Corner
            // follows the same taper as the legs.
            float hw = ParisWorld.EiffelProfile(hi);
            return c + new Vector3(sx * hw, hi, sz * hw);
        }

        // Legs: from the splayed foot up to the first platform...
        foreach (var (sx, sz) in legs)
        {
            // The foot starts Sink lower, at l.Base, where the other landmarks' walls start.
            Beam(mb, Corner(sx, sz, 0) - Vector3.UnitY * Sink, Corner(sx, sz, h1 * 0.5f), 4.2f, bronze);
            Beam(mb, Corner(sx, sz, h1 * 0.5f), Corner(sx, sz, h1), 3.2f, bronze);
        }
        // ...then the rounded arch between each pair of neighbouring legs.
        for (int face = 0; face < 4; face++)
        {
            var (ax, az) = legs[face];
            var (bx, bz) = legs[(face + 1) % 4];
            Vector3 At(float t)
            {
                // The arch rises from h1 * 0.42 ≈ 12.2 at both legs to h1 * 0.87 ≈ 25.2 at
                // mid-span (t = 0.5).
                float hi = h1 * 0.42f + MathF.Sin(t * MathF.PI) * (h1 * 0.45f);
                var a = Corner(ax, az, hi);
                var b = Corner(bx, bz, hi);
                // Both ends are taken at the same height, so each point lies on the line between
                // the two legs' taper at that height.
                return Vector3.Lerp(a, b, t);
            }
            for (int k = 0; k < 10; k++)
            {
                float t0 = k / 10f, t1 = (k + 1f) / 10f;
                Beam(mb, At(t0), At(t1), 0.5f, dark);
            }
        }
        // The three platforms, each with a rim on top.
        foreach (var (w, s) in new[] { (h1, 4f), (h2, 3f), (h3, 2.5f) })
        {
            // Platforms overhang the legs by 2, and each rim by a further 0.4.
            float hw = ParisWorld.EiffelProfile(w) + 2f;
            mb.Box(c + new Vector3(-hw, w, -hw), c + new Vector3(hw, w + s, hw), dark, true);
            mb.Box(c + new Vector3(-hw - 0.4f, w + s, -hw - 0.4f), c + new Vector3(hw + 0.4f, w + s + 0.5f, hw + 0.4f), bronze, true);
        }
        // The legs above the first platform, up to the base of the pinnacle.
        float[] stops = { h1 + 4, 42, h2, h2 + 3, 80, 100, 120, h3, h3 + 2.5f, 152 };
        foreach (var (sx, sz) in legs)
        {
            // Each pair of neighbouring stops forms one segment, so stops must ascend. The first
            // stop (h1 + 4) and the ones after h2 and h3 equal each platform's top, and the last
            // one (152) is where the pinnacle starts. The half-width tapers with height: at 80 it
            // is Lerp(1.6, 0.5, 80 / 165) ≈ 1.07.
            for (int k = 0; k + 1 < stops.Length; k++)
            {
                Beam(mb, Corner(sx, sz, stops[k]), Corner(sx, sz, stops[k + 1]), MathHelper.Lerp(1.6f, 0.5f, stops[k] / tip), bronze);
            }
        }
        // The open lattice between those legs — the tower's see-through cage.
        if (detailed)
        {
            for (int face = 0; face < 4; face++)
            {
                var (ax, az) = legs[face];
                var (bx, bz) = legs[(face + 1) % 4];
                for (int k = 0; k + 1 < stops.Length; k++)
                {
                    float hi0 = stops[k], hi1 = stops[k + 1];
                    // The two beams cross as an X, each running from one leg at the lower stop to
                    // the neighbouring leg at the upper stop.
                    Beam(mb, Corner(ax, az, hi0), Corner(bx, bz, hi1), 0.22f, dark);
                    Beam(mb, Corner(bx, bz, hi0), Corner(ax, az, hi1), 0.22f, dark);
                }
            }
        }
        // The pinnacle.
        mb.Lathe(c + Vector3.UnitY * 152f, new (float, float)[]
        {
            (1.6f, 0), (1.2f, 4), (0.5f, 6), (0.15f, tip - 152f), (0f, tip - 152f + 0.5f),
        }, 6, bronze);
    }

    private static void Arc(MeshBuilder mb, Landmark l)
    {
        var stone = Palette.Of(Surface.Limestone);
        var moulding = Palette.Shade(stone, 0.85f);
        float bottom = l.Base + Sink;
        float hw = l.Width / 2f, hd = l.Depth / 2f;
        const float legW = 7.2f;          // width of the central opening
        float springing = bottom + 15;    // arch springing height
        float crown = bottom + 21;        // arch crown
        // Side piers up to the springing...
        mb.Box(new Vector3(l.X - hw, l.Base, l.Z - hd), new Vector3(l.X - legW / 2, crown, l.Z + hd), stone);
        mb.Box(new Vector3(l.X + legW / 2, l.Base, l.Z - hd), new Vector3(l.X + hw, crown, l.Z + hd), stone);
        // ...the masonry between the two arch faces (opening is legW wide)...
        mb.Box(new Vector3(l.X - legW / 2, springing, l.Z - hd), new Vector3(l.X + legW / 2, crown, l.Z + hd), stone);
        // ...the imposts, then the arch surmounted by its attic block.
        mb.Box(new Vector3(l.X - hw - 0.4f, crown, l.Z - hd - 0.4f), new Vector3(l.X + hw + 0.4f, crown + 0.8f, l.Z + hd + 0.4f), moulding);
        mb.Box(new Vector3(l.X - hw, crown + 0.8f, l.Z - hd), new Vector3(l.X + hw, l.Top, l.Z + hd), stone);
        // On both faces: the rounded top of the opening, then twin bas-relief bands.
        foreach (float z in new[] { l.Z - hd - 0.02f, l.Z + hd + 0.02f })
        {
            // The face panels sit 0.02 outside the box faces so they draw in front of them. The
            // normal points away from the arch's centre.
            var n = new Vector3(0, 0, z < l.Z ? -1 : 1);
            const int SoffitSegs = 8;
            for (int s = 0; s < SoffitSegs; s++)
            {
                float a0 = MathF.PI * s / SoffitSegs, a1 = MathF.PI * (s + 1) / SoffitSegs;
                // A half circle of radius legW / 2 = 3.6. Its apex touches the springing and its
                // ends meet the jambs at springing − 3.6. The fills run from the curve up to the
                // springing.
                var p0 = new Vector3(l.X - MathF.Cos(a0) * legW / 2, springing - legW / 2 + MathF.Sin(a0) * legW / 2, z);
                var p1 = new Vector3(l.X - MathF.Cos(a1) * legW / 2, springing - legW / 2 + MathF.Sin(a1) * legW / 2, z);
                mb.FlatTri(p0, p1, new Vector3((p0.X + p1.X) / 2, springing, z), n, stone);
                mb.FlatQuad(p0, p1, new Vector3(p1.X, springing, z), new Vector3(p0.X, springing, z), n, stone);
            }
            foreach (float ox in new[] { l.X - 7.5f, l.X + 7.5f })
            {
                mb.FlatQuad(new Vector3(ox - 2.5f, bottom + 6, z), new Vector3(ox + 2.5f, bottom + 6, z),
                    new Vector3(ox + 2.5f, bottom + 13, z), new Vector3(ox - 2.5f, bottom + 13, z), n, moulding);
            }
        }
    }

    private static void NotreDame(MeshBuilder mb, Landmark l, bool detailed)
    {
        var stone = Palette.Shade(Palette.Of(Surface.Limestone), 0.92f);
        var slate = Palette.Of(Surface.RoofSlate);
        var glass = Palette.Of(Surface.StainedBlue);
        float bottom = l.Base + Sink;
        float west = l.X - l.Width / 2, east = l.X + l.Width / 2;
        float z = l.Z;

        // Nave walls under a slate gabled roof, closed by a stone gable at the east end.
        mb.Box(new Vector3(west + 10, l.Base, z - 9), new Vector3(east, bottom + 22, z + 9), stone);
        // The eaves sit at ±9.5, overhanging the ±9 walls by 0.5.
        mb.FlatQuad(new Vector3(west + 10, bottom + 22, z - 9.5f), new Vector3(east, bottom + 22, z - 9.5f),
            new Vector3(east, bottom + 30, z), new Vector3(west + 10, bottom + 30, z), new Vector3(0, 1, -1), slate);
        mb.FlatQuad(new Vector3(west + 10, bottom + 22, z + 9.5f), new Vector3(west + 10, bottom + 30, z),
            new Vector3(east, bottom + 30, z), new Vector3(east, bottom + 22, z + 9.5f), new Vector3(0, 1, 1), slate);
        mb.FlatTri(new Vector3(east, bottom + 22, z - 9.5f), new Vector3(east, bottom + 22, z + 9.5f),
            new Vector3(east, bottom + 30, z), Vector3.UnitX, stone);

        // Twin west towers and the lower front between them.
        mb.Box(new Vector3(west, l.Base, z - 12), new Vector3(west + 10, bottom + 34, z - 3), stone);
        mb.Box(new Vector3(west, l.Base, z + 3), new Vector3(west + 10, bottom + 34, z + 12), stone);
        mb.Box(new Vector3(west, l.Base, z - 3), new Vector3(west + 10, bottom + 26, z + 3), stone);
        // The rose window, turned to face west on the front.
        int start = mb.Count;
        mb.Lathe(Vector3.Zero, new (float, float)[]
        {
            (3f, 0), (0f, 0.01f),
        }, 16, glass);
        // The disc is built about the origin with its axis along Y. The rotation turns that axis
        // to −X, and the translation then places it 0.05 outside the west front.
        mb.Transform(start, Matrix.CreateRotationZ(MathF.PI / 2) * Matrix.CreateTranslation(west - 0.05f, bottom + 17, z));

        // Flying buttresses: rows of diagonal rods between wall and lower roof.
        if (detailed)
        {
            // One pair every 7 units, beginning 4 past the towers' east side and stopping short of
            // east − 3. Each rod runs from the wall at height 20 down and out to height 6 at 14
            // from the centreline.
            for (float x = west + 14; x < east - 3; x += 7)
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    BayLandmarks.Beam(mb,
                        new Vector3(x, bottom + 20, z + s * 9),
                        new Vector3(x, bottom + 6, z + s * 14), 0.4f, stone);
                }
            }
        }
        // Spire.
        mb.Lathe(new Vector3(l.X + 8, bottom + 30, z), new (float, float)[]
        {
            (1.4f, 0), (1.1f, 4), (0.1f, 16), (0f, 16.3f),
        }, 8, slate);
    }

    private static void Louvre(MeshBuilder mb, Landmark l)
    {
        var stone = Palette.Of(Surface.Limestone);
        var slate = Palette.Of(Surface.RoofSlate);
        float bottom = l.Base + Sink;
        float wall = bottom + 12;

        // A wing: stone walls up to the cornice, then a slightly inset slate roof block.
        void Wing(float ax, float az, float bx, float bz)
        {
            mb.Box(new Vector3(ax, l.Base, az), new Vector3(bx, wall, bz), stone);
            mb.Box(new Vector3(ax + 1, wall, az + 1), new Vector3(bx - 1, l.Top, bz - 1), slate);
        }

        float x0 = l.X - l.Width / 2, x1 = l.X + l.Width / 2;
        float z0 = l.Z - l.Depth / 2, z1 = l.Z + l.Depth / 2;
        // The side wings end at x1 − 20, where the cross wing starts, so the three do not overlap.
        // Each side wing is 18 deep, and a court remains between them only when Depth exceeds 36.
        Wing(x1 - 20, z0, x1, z1);             // cross wing at the far end
        Wing(x0, z0, x1 - 20, z0 + 18);         // wing along the near edge
        Wing(x0, z1 - 18, x1 - 20, z1);         // wing along the far edge
        // Glass pyramid over the Cour Napoléon.
        var py = ParisSites.LouvrePyramid;
        // A four-segment lathe makes a square pyramid. 12.726 is its corner radius, giving a
        // half-side of 12.726 / √2 ≈ 9, so it is about 18 across and 10 high. py.Y is used as the
        // z coordinate.
        mb.Lathe(new Vector3(py.X, bottom, py.Y), new (float, float)[] { (12.726f, 0), (0, 10) }, 4, Palette.Of(Surface.GlassBlue), MathF.PI / 4);
    }

    private static void SacreCoeur(MeshBuilder mb, Landmark l)
    {
        var m = Palette.Of(Surface.Marble);
        float bottom = l.Base + Sink;
        float hw = l.Width / 2, hd = l.Depth / 2;
        mb.Box(new Vector3(l.X - hw, l.Base, l.Z - hd), new Vector3(l.X + hw, bottom + 22, l.Z + hd), m);
        mb.Lathe(new Vector3(l.X, bottom + 22, l.Z), new (float, float)[]
        {
            (8f, 0), (8f, 6), (8.6f, 6.5f), (8.6f, 7.2f),     // drum
        }, 16, m);
        // This starts at 22 + 7.2, the drum's top, and with the drum's radius of 8.6, so dome and
        // drum join without a step. The apex is at 43.2.
        mb.Lathe(new Vector3(l.X, bottom + 29.2f, l.Z), new (float, float)[]
        {
            (8.6f, 0), (8.4f, 3), (7.2f, 6.5f), (4.5f, 9.5f), (1.6f, 11), (1.6f, 12.5f), (0.6f, 13.5f), (0f, 14f),
        }, 16, m);
        foreach (var (sx, sz) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
        {
            // The small corner domes are inset 4 from each edge of the base block.
            var e = new Vector3(l.X + sx * (hw - 4), bottom + 22, l.Z + sz * (hd - 4));
            mb.Lathe(e, new (float, float)[] { (3, 0), (3, 3), (2.4f, 4.8f), (1.0f, 6), (0f, 6.5f) }, 10, m);
        }
        // The front tower block and its small dome.
        mb.Box(new Vector3(l.X - 4, bottom + 22, l.Z - hd - 6), new Vector3(l.X + 4, bottom + 34, l.Z - hd + 2), m);
        // The dome is centred on the block, which spans −hd − 6 to −hd + 2. Its radius of 4
        // matches the block's half-width.
        mb.Lathe(new Vector3(l.X, bottom + 34, l.Z - hd - 2), new (float, float)[] { (4, 0), (3, 3), (0f, 5) }, 10, m);
    }
}
