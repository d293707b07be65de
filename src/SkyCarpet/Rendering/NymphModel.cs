using Microsoft.Xna.Framework;

namespace SkyCarpet.Rendering;

internal static class NymphModel
{
    // ------------------------------------------------------------- figure --

    /// <summary>Everything in a colour. Both worlds wear the same body; only
    /// the palette changes.</summary>
    public sealed record Look(
        Color Gown, Color Bodice, Color Skin, Color Hair, Color Gold,
        Color Glove, Color Membrane, Color Vein);

    // Night: dark gown and bodice, blue-grey gauze with navy veins.
    public static readonly Look Night = new(
        new Color(22, 30, 40), new Color(18, 42, 52), new Color(196, 148, 120),
        new Color(14, 12, 18), new Color(204, 158, 70), new Color(16, 18, 24),
        new Color(120, 146, 168, 84), new Color(18, 24, 36, 220));

    // Dawn: cream gown over a pale blue bodice, brown hair. Membrane is
    // a near-white wash and the veins are gold rather than navy — on a
    // light background a dark vein pattern reads as cracks in the gauze.
    public static readonly Look Dawn = new(
        new Color(232, 224, 210), new Color(150, 188, 222), new Color(206, 160, 130),
        new Color(104, 62, 36), new Color(222, 178, 86), new Color(236, 230, 218),
        new Color(232, 236, 250, 96), new Color(214, 180, 112, 200));

    public const float ChestHeight = 1.30f;

    // Where each wing pair meets the back.
    public static readonly Vector3 UpperWingRoot = new(0.06f, 1.40f, 0.10f);
    /// <summary>
    /// Both roots sit at +z, the back. The front faces -z, where the lacing, pendant and hands are
    /// placed.
    /// </summary>
    public static readonly Vector3 LowerWingRoot = new(0.06f, 1.28f, 0.10f);

    /// <summary>
    /// Lathed rather than primitive-soup because the profile silhouette is
    /// what reads at a glance.
    /// </summary>
    public static MeshBuilder Figure(Look look)
    {
        var m = new MeshBuilder();
        var o = Vector3.Zero;

        // Gown: a long skirt flaring out to a gold hem band.
        m.Lathe(o, [(0.00f, -0.55f), (0.44f, -0.55f), (0.43f, -0.50f)], 16, look.Gown);
        m.Lathe(o, [(0.43f, -0.50f), (0.415f, -0.44f)], 16, look.Gold);
        m.Lathe(o, [(0.415f, -0.44f), (0.34f, -0.05f), (0.26f, 0.45f), (0.19f, 0.80f), (0.16f, 0.98f)], 16, look.Gown);

        // Bodice: narrow at the waist, full at the bust, with a thin gold
        // band along the top edge.
        m.Lathe(o, [(0.16f, 0.98f), (0.145f, 1.06f), (0.20f, 1.25f), (0.185f, 1.32f)], 14, look.Bodice);
        m.Lathe(o, [(0.185f, 1.32f), (0.187f, 1.34f)], 14, look.Gold);

        // Shoulders, closing the top of the bodice.
        m.Lathe(o, [(0.187f, 1.34f), (0.165f, 1.42f), (0.08f, 1.47f), (0.00f, 1.48f)], 14, look.Skin);
        // Bodice lacing: six small gold crosses down the front.
        for (int s = 0; s < 6; s++)
        {
            float sep = 1.00f + s * 0.055f;
            // Follows the bodice front, which faces -z. The sine eases from 0.15 towards the 0.19
            // bust depth, and 0.006 lifts the crosses off the surface. At s = 0, sep is 1.00 and z
            // ≈ 0.161. At s = 5, sep is 1.275, the ratio clamps to 1 and z = 0.196.
            float z = 0.15f + 0.04f * MathF.Sin(MathF.Min(1f, (sep - 0.98f) / 0.27f) * MathF.PI / 2f) + 0.006f;
            Limb(m, new Vector3(-0.03f, sep, -z), new Vector3(0.03f, sep + 0.03f, -z), 0.005f, 0.005f, look.Gold);
            Limb(m, new Vector3(0.03f, sep, -z), new Vector3(-0.03f, sep + 0.03f, -z), 0.005f, 0.005f, look.Gold);
        }

        // Shoulders: a small lathed cap on each side.
        foreach (float s in new[] { -1f, 1f })
            m.Lathe(new Vector3(s * 0.20f, 1.33f, 0.01f),
                [(0f, 0f), (0.07f, 0.03f), (0.08f, 0.08f), (0.06f, 0.12f), (0f, 0.13f)],
                9, look.Bodice);

        // Neck with a gold choker and a small pendant at the front.
        m.Lathe(new Vector3(0, 1.46f, 0), [(0.052f, 0), (0.048f, 0.12f)], 8, look.Skin);
        m.Lathe(new Vector3(0, 1.50f, 0), [(0.056f, 0), (0.056f, 0.022f)], 10, look.Gold);
        m.Lathe(new Vector3(0, 1.465f, -0.058f), [(0, 0), (0.014f, 0.018f), (0, 0.036f)], 4, look.Gold);

        // Head, hair cap and a bun at the back.
        m.Lathe(new Vector3(0, 1.57f, 0), [(0, 0), (0.088f, 0.03f), (0.10f, 0.12f), (0.087f, 0.22f), (0.00f, 0.26f)], 10, look.Skin);
        m.Lathe(new Vector3(0, 1.69f, 0.015f), [(0.11f, 0), (0.115f, 0.08f), (0.08f, 0.15f), (0.00f, 0.165f)], 12, look.Hair);
        m.Lathe(new Vector3(0, 1.74f, 0.12f), [(0, 0), (0.065f, 0.03f), (0.07f, 0.08f), (0f, 0.13f)], 9, look.Hair);

        // side locks past the cheeks
        foreach (float side in new[] { -0.10f, 0.085f })
            m.Box(new Vector3(side, 1.55f, -0.04f), new Vector3(side + 0.015f, 1.72f, 0.0f), look.Hair);

        // hair ornament: a thin gold band with a small plume at the front
        m.Lathe(new Vector3(0, 1.73f, 0.015f), [(0.117f, 0), (0.117f, 0.022f)], 14, look.Gold);
        Limb(m, new Vector3(0, 1.74f, -0.10f), new Vector3(0, 1.84f, -0.125f), 0.013f, 0.011f, look.Gold);
        m.DoubleTri(new Vector3(0, 1.80f, -0.130f), new Vector3(0.032f, 1.820f, -0.120f), new Vector3(0, 1.86f, -0.125f), look.Gold);
        m.DoubleTri(new Vector3(0, 1.80f, -0.130f), new Vector3(-0.032f, 1.820f, -0.120f), new Vector3(0, 1.86f, -0.125f), look.Gold);
        Limb(m, new Vector3(0, 1.84f, -0.125f), new Vector3(0, 1.85f, -0.160f), 0.013f, 0.006f, look.Gold);

        // Arms: bare upper arm with a spiral armlet, gloved from the elbow down.
        foreach (var s in new[] { -1f, 1f })
        {
            var shoulder = new Vector3(s * 0.20f, 1.39f, 0f);
            var elbow = new Vector3(s * 0.30f, 1.18f, -0.22f);
            var wrist = new Vector3(s * 0.34f, 1.12f, -0.50f);

            Limb(m, shoulder, elbow, 0.044f, 0.039f, look.Skin);
            // The glove starts at 92% of the upper arm so it overlaps the skin and no gap shows at
            // the elbow.
            Limb(m, Vector3.Lerp(shoulder, elbow, 0.92f), wrist, 0.042f, 0.034f, look.Glove);
            Armlet(m, Vector3.Lerp(shoulder, elbow, 0.4f), Vector3.Lerp(shoulder, elbow, 0.68f), 0.047f, look);

            // the hand, a flat box at the wrist
            m.Box(wrist + new Vector3(-0.038f, -0.02f, -0.12f), wrist + new Vector3(0.038f, 0.01f, 0f), look.Glove);
        }

        return m;
    }

    private static void Armlet(MeshBuilder mb, Vector3 a, Vector3 b, float radius, Look look)
    {
        var d = Vector3.Normalize(b - a);
        // The segment must not be parallel to Up, or this cross product cannot be normalised.
        var u = Vector3.Normalize(Vector3.Cross(d, Vector3.Up));
        var v = Vector3.Cross(u, d);
        Vector3 At(float t)
        {
            // Two full turns over the band, since t runs from 0 to 1.
            float ang = t * 4 * MathF.PI;
            return Vector3.Lerp(a, b, t) + (u * MathF.Cos(ang) + v * MathF.Sin(ang)) * radius;
        }
        for (int i = 0; i < 16; i++)
        {
            // Each piece reaches a quarter step past the next one's start, so the joints overlap
            // without gaps. The last piece is clamped to end at t = 1.
            float t0 = i / 16f, t1 = MathF.Min(1f, (i + 1.25f) / 16f);
            Limb(mb, At(t0), At(t1), 0.01f, 0.01f, look.Gold);
        }
        // finish the spiral with a short finial
        Limb(mb, At(1f), At(1f) + d * 0.03f + v * 0.015f, 0.011f, 0.005f, look.Gold);
    }

    private static void Limb(MeshBuilder mb, Vector3 a, Vector3 b, float ra, float rb, Color color)
    {
        var axis = b - a;
        float len = axis.Length();
        // Index of this limb's first vertex, so the transform below moves only this limb and
        // leaves earlier geometry in place.
        int first = mb.Count;
        // Built upright along +y from the origin with height len, then aimed. a and b must differ,
        // or the divide below has no length.
        mb.Lathe(Vector3.Zero, [(ra, 0), (rb, len)], 7, color);
        var n = axis / len;
        var side = Vector3.Cross(Vector3.Up, n);
        // A segment along the y axis gives a near-zero cross product and no rotation axis, so the
        // rotation is skipped.
        var rot = side.LengthSquared() < 1e-6f
            ? Matrix.Identity
            : Matrix.CreateFromAxisAngle(Vector3.Normalize(side), MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Up, n), -1, 1)));
        // XNA matrices apply left to right, so the piece is turned first and then moved to a;
        // reversing them would swing it about the origin instead.
        mb.Transform(first, rot * Matrix.CreateTranslation(a));
    }

    // ------------------------------------------------------------ wings --

    // Local coordinates, +x towards the wing tip, +y up the wing.
    static readonly Vector2[] UpperOutline =
    [
        new(0.00f, 0.00f), new(0.30f, 0.32f), new(0.75f, 0.70f),
        new(1.20f, 0.98f), new(1.48f, 1.02f), new(1.55f, 0.85f),
        new(1.38f, 0.56f), new(0.95f, 0.26f), new(0.45f, 0.04f),
    ];
    static readonly Vector2[] LowerOutline =
    [
        new(0.00f, 0.00f), new(0.35f, -0.08f), new(0.72f, -0.32f),
        new(0.95f, -0.62f), new(0.90f, -0.82f), new(0.70f, -0.80f),
        new(0.42f, -0.55f), new(0.16f, -0.22f),
    ];

    /// <summary>The closed membrane: fan-triangulated from its centroid so the
    /// wing has a filled outline rather than a rim of quads.</summary>
    public static MeshBuilder WingMembrane(bool upper, Look look)
    {
        var m = new MeshBuilder();
        var outline = upper ? UpperOutline : LowerOutline;
        // The fan centre is the vertex average. The fan covers the outline only while every edge
        // is visible from that point, so reshaping the outline can fold triangles over.
        var c = new Vector3(outline.Aggregate(Vector2.Zero, (s, p) => s + p) / outline.Length, 0);
        for (int i = 0; i < outline.Length; i++)
        {
            var a = new Vector3(outline[i], 0);
            var b = new Vector3(outline[(i + 1) % outline.Length], 0);
            m.DoubleTri(c, a, b, look.Membrane);
        }
        return m;
    }

    /// <summary>The vein pattern: boundary ribs plus spokes from the root
    /// through a fork to each inner outline point, drawn as thin
    /// double-sided strips on top.</summary>
    public static MeshBuilder WingVeins(bool upper, Look look)
    {
        var m = new MeshBuilder();
        void Line(Vector2 a, Vector2 b, float width)
        {
            var n = Vector2.Normalize(b - a);
            // width is a half-width, so the strip spans twice it; the boundary ribs are 0.024
            // wide.
            var side = new Vector3(-n.Y, n.X, 0) * width;
            // Raised 0.002 above the membrane so the veins do not z-fight with it.
            var p = new Vector3(a, 0.002f);
            var q = new Vector3(b, 0.002f);
            m.DoubleTri(p - side, q - side, q + side, look.Vein);
            m.DoubleTri(p - side, q + side, p + side, look.Vein);
        }
        var outline = upper ? UpperOutline : LowerOutline;
        for (int i = 0; i < outline.Length; i++)
            Line(outline[i], outline[(i + 1) % outline.Length], 0.012f);
        // Skips the root, the first point and the last point, whose spokes would nearly duplicate
        // the boundary ribs. The upper wing gets six spokes (2–7) and the lower five (2–6).
        for (int i = 2; i < outline.Length - 1; i++)
        {
            var tip = outline[i];
            // The offset nudges each fork towards y = 0: down on the upper wing, up on the lower.
            var fork = tip * 0.55f + new Vector2(0f, upper ? -0.06f : 0.06f);
            Line(Vector2.Zero, fork, 0.008f);
            Line(fork, tip, 0.006f);
        }
        return m;
    }

    /// <summary>A faceted unit sphere, lathed from a half-circle profile.</summary>
    public static MeshBuilder Orb(Color color)
    {
        var m = new MeshBuilder();
        var p = new (float, float)[9];
        for (int i = 0; i <= 8; i++)
        {
            float a = -MathF.PI / 2 + MathF.PI * i / 8;
            // The poles are forced to radius 0 because cos(±π/2) is not exactly zero in float,
            // which would leave a pinhole at each end.
            p[i] = (i is 0 or 8 ? 0 : MathF.Cos(a), MathF.Sin(a));
        }
        m.Lathe(Vector3.Zero, p, 12, color);
        return m;
    }

    /// <summary>A small four-sided double pyramid used for sparks.</summary>
    public static MeshBuilder Spark()
    {
        var m = new MeshBuilder();
        m.Lathe(Vector3.Zero, [(0, -1), (0.35f, 0), (0, 1)], 4, new Color(255, 240, 210));
        return m;
    }

    /// <summary>The portal's gold hoop: a thin lathed torus, turned into the
    /// disc's plane.</summary>
    public static MeshBuilder PortalRim()
    {
        var m = new MeshBuilder();
        var p = new (float, float)[11];
        for (int i = 0; i <= 10; i++)
        {
            float a = -MathF.PI / 2 + MathF.PI * 2 * i / 10;
            // A circle of radius 0.06 centred at radius 1. i = 0 and 10 give the same point, which
            // closes the tube.
            p[i] = (1 + 0.06f * MathF.Cos(a), 0.06f * MathF.Sin(a));
        }
        m.Lathe(Vector3.Zero, p, 48, new Color(250, 214, 120));
        // Lathing spins around y, so the hoop is turned into the xy plane, where the disc and
        // swirl are built. Starting at index 0 moves every vertex.
        m.Transform(0, Matrix.CreateRotationX(MathF.PI / 2));
        return m;
    }

    /// <summary>
    /// The hoop's fill: three concentric rings, wine for the dark portal and
    /// violet otherwise.
    /// </summary>
    public static MeshBuilder PortalDisc(bool dark)
    {
        var m = new MeshBuilder();
        var rings = dark
            ? new (float, float, Color)[] { (0f, 0.3f, new(120, 18, 30)), (0.3f, 0.65f, new(52, 8, 22)), (0.65f, 1f, new(14, 6, 14)) }
            : new (float, float, Color)[] { (0f, 0.3f, new(150, 110, 230)), (0.3f, 0.65f, new(92, 54, 170)), (0.65f, 1f, new(48, 24, 104)) };
        const int spokes = 40;
        for (int s = 0; s < spokes; s++)
        {
            float a0 = s * MathF.PI * 2 / spokes, a1 = (s + 1) * MathF.PI * 2 / spokes;
            var d0 = new Vector3(MathF.Cos(a0), MathF.Sin(a0), 0);
            var d1 = new Vector3(MathF.Cos(a1), MathF.Sin(a1), 0);
            foreach (var (i0, i1, col) in rings)
            {
                // For the innermost ring both inner corners are the centre, so this triangle would
                // be degenerate. The outer triangle alone forms the centre fan.
                if (i0 > 0) m.DoubleTri(d0 * i0, d0 * i1, d1 * i0, col);
                m.DoubleTri(d0 * i1, d1 * i1, d1 * i0, col);
            }
        }
        return m;
    }

    /// <summary>The swirl lines are what make it legible as a spiral rather
    /// than a pie chart. Five strands, each bent by its own phase.</summary>
    public static MeshBuilder PortalSwirl()
    {
        var m = new MeshBuilder();
        const int strands = 5, steps = 14;
        for (int s = 0; s < strands; s++)
        {
            for (int i = 0; i < steps; i++)
            {
                float u0 = 0.08f + 0.9f * i / steps, u1 = 0.08f + 0.9f * (i + 1) / steps;
                // The angle grows 3 rad per unit of radius, which bends each strand into a spiral.
                // The strands start 2π/5 apart.
                float a0 = s * MathF.PI * 2 / strands + u0 * 3, a1 = s * MathF.PI * 2 / strands + u1 * 3;
                // The angular width narrows outward, from 0.151 rad at u = 0.08 to about 0.050 at
                // u = 0.98.
                float w0 = 0.16f * (1 - u0 * 0.7f), w1 = 0.16f * (1 - u1 * 0.7f);
                var col = Color.Lerp(new Color(255, 236, 200), new Color(80, 200, 220), u0);
                var p = new Vector3(MathF.Cos(a0), MathF.Sin(a0), 0) * u0;
                var q = new Vector3(MathF.Cos(a1), MathF.Sin(a1), 0) * u1;
                var p2 = new Vector3(MathF.Cos(a0 + w0), MathF.Sin(a0 + w0), 0) * u0;
                var q2 = new Vector3(MathF.Cos(a1 + w1), MathF.Sin(a1 + w1), 0) * u1;
                m.DoubleTri(p, q, q2, col);
                m.DoubleTri(p, q2, p2, col);
            }
        }
        return m;
    }
}
