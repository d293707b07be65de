/*
 * Builds the mesh for one Venetian landmark into a shared MeshBuilder. Build switches on the
 * landmark's Kind and calls one builder per kind. Each builder reads the footprint (X, Z, Width,
 * Depth) and vertical span (Base, Top) and emits boxes, lathed solids, flat quads and triangles.
 * The Arch and Dome helpers are shared between builders. The detailed flag adds ornament in the
 * four builders that take it.
 */
using System;
using Microsoft.Xna.Framework;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

internal static class VeniceLandmarks
{
    /// <summary>
    /// Builders place their ornament from Base + Sink, while their main blocks still start at Base,
    /// so the bottom 1.5 m of each block lies below the ground-floor features.
    /// </summary>
    private const float Sink = 1.5f;

    public static void Build(MeshBuilder mb, Landmark l, bool detailed)
    {
        // The switch has no default, so a kind with no case here adds no geometry.
        switch (l.Kind)
        {
            case LandmarkKind.Basilica:
                Basilica(mb, l, detailed);
                break;
            case LandmarkKind.Campanile:
                Campanile(mb, l, detailed);
                break;
            case LandmarkKind.DogesPalace:
                DogesPalace(mb, l, detailed);
                break;
            case LandmarkKind.Rialto:
                Rialto(mb, l, detailed);
                break;
            case LandmarkKind.Salute:
                Salute(mb, l);
                break;
            case LandmarkKind.SanGiorgio:
                SanGiorgio(mb, l);
                break;
        }
    }

    /// <summary>
    /// Both colours are recomputed on every access: slate lightened by 1.25 for lead roofs and
    /// domes, marble darkened to 0.94 for cream.
    /// </summary>
    private static Color Lead => Palette.Shade(Palette.Of(Surface.RoofSlate), 1.25f);
    private static Color Cream => Palette.Shade(Palette.Of(Surface.Marble), 0.94f);

    // A flat quad from `foot` up to `spring` metres, topped by a semicircular
    // fan at the spring line. `along` runs parallel to the foot, `normal`
    // outward. Flat doors and voussoirs read exactly this way at a glance.
    private static void Arch(MeshBuilder mb, Vector3 foot, Vector3 along, Vector3 normal,
                             float width, float spring, Color color)
    {
        // The fan's rim runs at angle 0 from c - along*half, through the apex c + up*half at π/2,
        // to c + along*half at π. The arch therefore tops out at spring + width/2; for example,
        // width 5 and spring 4.5 reach 7 m above the foot.
        float half = width / 2f;
        Vector3 l = foot - along * half, r = foot + along * half;
        mb.FlatQuad(l, r, r + Vector3.UnitY * spring, l + Vector3.UnitY * spring, normal, color);
        const int Segs = 6;
        Vector3 c = foot + Vector3.UnitY * spring;
        for (int i = 0; i < Segs; i++)
        {
            float a0 = MathF.PI * i / Segs, a1 = MathF.PI * (i + 1) / Segs;
            Vector3 p0 = c - along * MathF.Cos(a0) * half + Vector3.UnitY * MathF.Sin(a0) * half;
            Vector3 p1 = c - along * MathF.Cos(a1) * half + Vector3.UnitY * MathF.Sin(a1) * half;
            mb.FlatTri(c, p0, p1, normal, color);
        }
    }

    private static void Dome(MeshBuilder mb, Vector3 at, float r, float drum, Color shell)
    {
        // The drum is a straight cylinder of radius r and height drum, and it is always cream
        // whatever shell colour is passed.
        mb.Lathe(at, stackalloc[] { (r, 0f), (r, drum) }, 16, Cream);
        // The shell starts 5% wider than the drum to form a lip, and closes at 1.40r above the
        // drum top; r = 6.2 gives a shell 8.68 m high.
        mb.Lathe(at + Vector3.UnitY * drum,
                 stackalloc[] { (r * 1.05f, 0f), (r * 1.02f, r * 0.45f), (r * 0.78f, r * 0.95f),
                                (r * 0.40f, r * 1.25f), (0.25f, r * 1.38f), (0f, r * 1.40f) },
                 16, shell);
        // The lantern stands at drum + 1.38r, where the shell profile has narrowed to 0.25 m, so
        // the gold finial rises 2.6 m from the nearly closed tip.
        Vector3 lantern = at + Vector3.UnitY * (drum + r * 1.38f);
        mb.Lathe(lantern, stackalloc[] { (0.5f, 0f), (0.5f, 1f), (0.15f, 2f), (0f, 2.6f) },
                 6, Palette.Of(Surface.Gold));
    }

    // A cream block 15 m high, with the portals on its west front and five domes on top.
    private static void Basilica(MeshBuilder mb, Landmark l, bool detailed)
    {
        float baseY = l.Base + Sink;
        float hw = l.Width / 2f, hd = l.Depth / 2f;
        // Portals go on the -X face, because every Arch call below uses -UnitX as its outward
        // normal.
        float front = l.X - hw;
        mb.Box(new Vector3(l.X - hw, l.Base, l.Z - hd), new Vector3(l.X + hw, baseY + 15f, l.Z + hd), Cream);

        // Five portal bays, the middle one wider and taller: a dark recess with a
        // gold lunette inside it and a gold arch on the upper storey; pinnacles
        // along the roofline when detailed.
        Color dark = Palette.Of(Surface.Shadow), gold = Palette.Of(Surface.Gold);
        Vector3 outward = -Vector3.UnitX;
        for (int i = 0; i < 5; i++)
        {
            // Each bay centre sits in the middle of one fifth of the depth; with Depth 50 the
            // centres fall 5, 15, 25, 35 and 45 m from the back edge.
            float z = l.Z - hd + l.Depth * (i + 0.5f) / 5f;
            float w = i == 2 ? 6.5f : 5f;
            // Offsetting each layer slightly further out, 0.05 for the recess and 0.08 for the
            // lunette, keeps it in front of the one behind rather than coplanar with it.
            Arch(mb, new Vector3(front - 0.05f, baseY, z), Vector3.UnitZ, outward, w, i == 2 ? 6f : 4.5f, dark);
            Arch(mb, new Vector3(front - 0.08f, baseY + 0.4f, z), Vector3.UnitZ, outward, w - 1.6f, i == 2 ? 5f : 3.6f, gold);
            Arch(mb, new Vector3(front - 0.05f, baseY + 9.5f, z), Vector3.UnitZ, outward, w * 0.9f, 1.5f, gold);
            // The pinnacle sits one tenth of the depth before the bay centre, which is the bay's
            // own boundary; the first pinnacle lands on the corner and none lands on the far
            // corner.
            if (detailed)
                mb.Lathe(new Vector3(front + 0.6f, baseY + 15f, z - l.Depth / 10f),
                         stackalloc[] { (0.7f, 0f), (0.5f, 1.2f), (0f, 3f) }, 6, Cream);
        }

        // One dome over the crossing and four smaller ones 11 m out on each axis.
        Vector3 crossing = new(l.X, baseY + 15f, l.Z);
        Dome(mb, crossing, 6.2f, 2.2f, Lead);
        (float, float)[] outer = { (-11f, 0f), (11f, 0f), (0f, -11f), (0f, 11f) };
        // Each outer dome is centred 11 m from the crossing along ±X or ±Z, at the same roof
        // height as the crossing dome.
        foreach ((float ox, float oz) in outer)
            Dome(mb, crossing + new Vector3(ox, 0f, oz), 4.6f, 1.6f, Lead);
    }

    // Brick shaft to 72 % of the height, a cream belt and belfry with arched
    // openings on every face, a brick attic and a four-sided verdigris spire.
    // Detail adds the gold angel and the pilasters along the shaft.
    private static void Campanile(MeshBuilder mb, Landmark l, bool detailed)
    {
        float baseY = l.Base + Sink;
        float half = l.Width / 2f;
        // Heights are fractions of the span from baseY to Top. With baseY 0 and Top 100, the shaft
        // ends at 72, the belfry at 84 and the attic at 88, leaving 12 m for the spire.
        float span = l.Top - baseY;
        float shaft = baseY + span * 0.72f, belfry = shaft + span * 0.12f,
              spire = belfry + span * 0.04f;
        Color brick = Palette.Of(Surface.Brick);

        mb.Box(new Vector3(l.X - half, l.Base, l.Z - half), new Vector3(l.X + half, shaft, l.Z + half), brick);
        // The belt course overhangs the shaft by 0.3 m on every side and is 0.6 m deep; the belfry
        // box starts above it.
        mb.Box(new Vector3(l.X - half - 0.3f, shaft, l.Z - half - 0.3f), new Vector3(l.X + half + 0.3f, shaft + 0.6f, l.Z + half + 0.3f), Cream);
        mb.Box(new Vector3(l.X - half, shaft + 0.6f, l.Z - half), new Vector3(l.X + half, belfry, l.Z + half), Cream);

        // Three belfry openings per face.
        Color dark = Palette.Of(Surface.Shadow);
        // The opening height is 55% of the belt-plus-belfry height. The arch top adds a further
        // quarter of the shaft's half-width, because each opening is 0.42·half wide.
        float lw = (belfry - shaft) * 0.55f;
        foreach ((Vector3 outward, Vector3 along) in new[] { (-Vector3.UnitX, Vector3.UnitZ), (Vector3.UnitX, Vector3.UnitZ),
                                                             (-Vector3.UnitZ, Vector3.UnitX), (Vector3.UnitZ, Vector3.UnitX) })
            for (int f = -1; f <= 1; f++)
            {
                // Openings sit at -0.62, 0 and +0.62 half-widths along each face. At 0.42·half
                // wide, this leaves a 0.2·half pier between neighbours.
                Vector3 p = new Vector3(l.X, shaft + 1.2f, l.Z) + outward * (half + 0.05f) + along * (f * half * 0.62f);
                Arch(mb, p, along, outward, half * 0.42f, lw, dark);
            }

        mb.Box(new Vector3(l.X - half, belfry, l.Z - half), new Vector3(l.X + half, spire, l.Z + half), brick);
        // The spire tip closes at Top - 1.4 in absolute height. Its base radius half·1.414 is
        // about √2·half, the distance from the centre to the attic's corners.
        mb.Lathe(new Vector3(l.X, spire, l.Z),
                 stackalloc[] { (half * 1.414f, 0f), (0.2f, l.Top - spire - 1.5f), (0f, l.Top - spire - 1.4f) },
                 4, Palette.Of(Surface.Verdigris), MathF.PI / 4f);
        // The gold figure runs from Top - 1.6 to Top, so it overlaps the spire tip by 0.2 m.
        if (detailed)
            mb.Lathe(new Vector3(l.X, l.Top - 1.6f, l.Z),
                     stackalloc[] { (0.35f, 0f), (0.30f, 1.2f), (0f, 1.6f) }, 5, Palette.Of(Surface.Gold));
        if (detailed)
            foreach ((Vector3 outward, Vector3 along) in new[] { (-Vector3.UnitX, Vector3.UnitZ), (Vector3.UnitX, Vector3.UnitZ),
                                                                 (-Vector3.UnitZ, Vector3.UnitX), (Vector3.UnitZ, Vector3.UnitX) })
                foreach (float o in new[] { -0.55f, 0f, 0.55f })
                {
                    // Points a and b are opposite corners of a pilaster 0.6 m wide and 0.12 m
                    // proud of the shaft. Their order flips with the face's signs, hence the Min
                    // and Max below.
                    Vector3 a = new Vector3(l.X, baseY, l.Z) + outward * (half + 0.12f) + along * (o * half - 0.3f);
                    Vector3 b = new Vector3(l.X, shaft, l.Z) + outward * half + along * (o * half + 0.3f);
                    mb.Box(Vector3.Min(a, b), Vector3.Max(a, b), Palette.Shade(brick, 1.10f));
                }
    }

    // A cream arcaded ground floor, a rose upper block and a low lead roof.
    private static void DogesPalace(MeshBuilder mb, Landmark l, bool detailed)
    {
        float baseY = l.Base + Sink;
        float hw = l.Width / 2f, hd = l.Depth / 2f;
        float left = l.X - hw, right = l.X + hw, back = l.Z - hd, front = l.Z + hd;
        Color pink = Palette.Of(Surface.WallRose), dark = Palette.Of(Surface.Shadow),
              marble = Cream;

        // The stack runs as marble to 8 m above baseY, rose to Top - 1.2, then a lead roof inset
        // 0.5 m that ends at Top - 0.4.
        mb.Box(new Vector3(left, l.Base, back), new Vector3(right, baseY + 8f, front), marble);
        mb.Box(new Vector3(left, baseY + 8f, back), new Vector3(right, l.Top - 1.2f, front), pink);
        mb.Box(new Vector3(left + 0.5f, l.Top - 1.2f, back + 0.5f), new Vector3(right - 0.5f, l.Top - 0.4f, front - 0.5f), Lead);

        // Arcades on the west and the +Z faces: wide arches below, a slimmer
        // row above them.
        foreach ((Vector3 origin, Vector3 along, Vector3 normal, float depth) in new[]
        {
            (new Vector3(left - 0.05f, baseY, back), Vector3.UnitZ, -Vector3.UnitX, l.Depth),
            (new Vector3(left, baseY, front + 0.05f), Vector3.UnitX, Vector3.UnitZ, l.Width),
        })
        {
            // The bay count is the face length over 4.2, truncated; a 70 m face gives 16 bays on
            // 4.375 m centres. A face shorter than 4.2 m gets no arches.
            int arches = (int)(depth / 4.2f);
            for (int i = 0; i < arches; i++)
            {
                Vector3 foot = origin + along * (depth * (i + 0.5f) / arches);
                Arch(mb, foot, along, normal, 2.8f, 2.4f, dark);
                Arch(mb, foot + Vector3.UnitY * 4.6f, along, normal, 1.4f, 1.6f, dark);
                // The window is pulled 1 cm back along the normal, so it sits just behind the
                // plane of the arcade arches.
                if (detailed && i % 3 == 1)   // a lit window in every third bay
                    Arch(mb, foot + Vector3.UnitY * 9.6f - normal * 0.01f, along, normal, 2.0f, 2.6f, Palette.Of(Surface.WindowLit));
            }
            if (!detailed) continue;
            // and the crenellations along the roofline.
            int merlons = (int)(depth / 2.4f);
            for (int i = 0; i < merlons; i++)
            {
                // The origin is at baseY, so adding Top - 0.4 - baseY puts each merlon's base on
                // the lead roof's top at Top - 0.4.
                Vector3 c = origin + along * (depth * (i + 0.5f) / merlons) + Vector3.UnitY * (l.Top - 0.4f - baseY);
                // The ±0.2 on both X and Z plus ±0.4 along the face give 1.2 m along the face and
                // 0.4 m across it, because along is one of those axes.
                mb.Box(c - along * 0.4f - Vector3.UnitX * 0.2f - Vector3.UnitZ * 0.2f,
                       c + along * 0.4f + Vector3.UnitY * 0.9f + Vector3.UnitX * 0.2f + Vector3.UnitZ * 0.2f, marble);
            }
        }
    }

    // A stone bridge in 2 m slabs: the deck climbs to a crest, the underside
    // arches over the middle 32 m. Shops with terracotta roofs line both ramps
    // and a gabled house sits on the crest; detail adds its arched openings.
    private static void Rialto(MeshBuilder mb, Landmark l, bool detailed)
    {
        Color stone = Cream;
        float left = l.X - l.Width / 2f, right = l.X + l.Width / 2f;
        float bank = 16f, half = l.Depth / 2f;
        float crest = l.Top - 5f;
        // Within 16 m of the centre the underside is a half-ellipse, 9 m high at dz = 0 and 1.5 m
        // at ±16. Beyond that it drops to Base, so the ramps are solid.
        float Underside(float dz) => MathF.Abs(dz) >= bank
            ? l.Base : 1.5f + 7.5f * MathF.Sqrt(1f - dz * dz / (bank * bank));
        // The deck falls linearly from crest at the centre to 3.4 at ±half.
        float Deck(float dz) => MathHelper.Lerp(crest, 3.4f, MathF.Abs(dz) / half);

        // Each 2 m slab is sampled at its midpoint. The slab from dz = -1 uses a = 0, spanning
        // from 9 m up to the crest.
        for (float dz = -half; dz < half - 0.01f; dz += 2f)
        {
            float a = dz + 1f;
            mb.Box(new Vector3(left, Underside(a), l.Z + dz), new Vector3(right, Deck(a), l.Z + dz + 2f), stone);
        }

        Color terracotta = Palette.Of(Surface.RoofTerracotta);
        foreach ((float x0, float x1) in new[] { (left, left + 3.2f), (right - 3.2f, right) })
        {
            foreach (float sign in new[] { -1f, 1f })
            {
                // For half = 24, dz takes 6, 9, 12, 15 and 18, giving five shops per ramp per side
                // and 20 shops in all.
                for (float dz = 6f; dz < half - 3f; dz += 3f)
                {
                    // With sign -1, z1 is less than z0, which is why the boxes use Min and Max.
                    float z0 = l.Z + sign * dz, z1 = z0 + sign * 3f;
                    // The shop floor takes the deck height at its inner end, so each shop is level
                    // and the row steps down the ramp.
                    float d = Deck(dz);
                    mb.Box(new Vector3(x0, d, MathF.Min(z0, z1)), new Vector3(x1, d + 2.6f, MathF.Max(z0, z1)), Palette.Of(Surface.WallSandstone));
                    mb.Box(new Vector3(x0 - 0.2f, d + 2.6f, MathF.Min(z0, z1)), new Vector3(x1 + 0.2f, d + 3f, MathF.Max(z0, z1)), terracotta);
                }
            }
        }

        // The centre house: terracotta roof slopes and stone gables.
        float crown = crest + 5.8f;
        // The house spans 10 m around the crest; the roof overhangs it 0.3 m at each end and its
        // ridge is 1.6 m above the walls.
        mb.Box(new Vector3(left + 0.5f, crest, l.Z - 5f), new Vector3(right - 0.5f, crest + 4.2f, l.Z + 5f), stone);
        mb.FlatQuad(new Vector3(left + 0.3f, crest + 4.2f, l.Z - 5.3f), new Vector3(left + 0.3f, crest + 4.2f, l.Z + 5.3f), new Vector3(l.X, crown, l.Z + 5.3f), new Vector3(l.X, crown, l.Z - 5.3f), new Vector3(-1, 1, 0), terracotta);
        mb.FlatQuad(new Vector3(right - 0.3f, crest + 4.2f, l.Z - 5.3f), new Vector3(l.X, crown, l.Z - 5.3f), new Vector3(l.X, crown, l.Z + 5.3f), new Vector3(right - 0.3f, crest + 4.2f, l.Z + 5.3f), new Vector3(1, 1, 0), terracotta);
        foreach (float s in new[] { -1f, 1f })
            mb.FlatTri(new Vector3(left + 0.3f, crest + 4.2f, l.Z + s * 5.3f), new Vector3(right - 0.3f, crest + 4.2f, l.Z + s * 5.3f), new Vector3(l.X, crown, l.Z + s * 5.3f), new Vector3(0, 0, s), stone);

        if (detailed)
            foreach ((Vector3 outward, float x) in new[] { (-Vector3.UnitX, left + 0.45f), (Vector3.UnitX, right - 0.45f) })
                Arch(mb, new Vector3(x, crest, l.Z), Vector3.UnitZ, outward, 4f, 2f, Palette.Of(Surface.Shadow));
    }

    // An octagonal church: eight-sided body, eight buttresses round the great
    // dome and a smaller dome behind it.
    private static void Salute(MeshBuilder mb, Landmark l)
    {
        float baseY = l.Base + Sink;
        float r = l.Width / 2f;
        Color marble = Palette.Of(Surface.Marble);

        // Profile heights are relative to Base, so the walls reach baseY + 17 and step 1 m inward
        // to a flat top at baseY + 18. The π/8 turn is the same offset the buttresses use.
        mb.Lathe(new Vector3(l.X, l.Base, l.Z),
                 stackalloc[] { (r, 0f), (r, baseY + 17f - l.Base), (r - 1f, baseY + 18f - l.Base), (0f, baseY + 18f - l.Base) },
                 8, marble, MathF.PI / 8f);
        for (int i = 0; i < 8; i++)
        {
            // Buttresses sit on the roof 3.5 m in from the wall radius.
            float a = i * MathF.Tau / 8f + MathF.PI / 8f;
            Vector3 p = new Vector3(l.X + MathF.Cos(a) * (r - 3.5f), baseY + 18f, l.Z + MathF.Sin(a) * (r - 3.5f));
            mb.Lathe(p, stackalloc[] { (1.6f, 0f), (1.4f, 1.6f), (0.6f, 2.6f), (0f, 2.9f) }, 6, marble);
        }
        Dome(mb, new Vector3(l.X, baseY + 18f, l.Z), 9.5f, 4f, Lead);
        // The small dome stands 4 m inside the +Z edge, and its drum starts 4 m below the main
        // roof.
        Dome(mb, new Vector3(l.X, baseY + 14f, l.Z + r - 4f), 4f, 2f, Lead);
    }

    // A temple front: four columns, an entablature and a pediment, a pitched
    // lead roof and a dome behind.
    private static void SanGiorgio(MeshBuilder mb, Landmark l)
    {
        float baseY = l.Base + Sink;
        float hw = l.Width / 2f;
        float front = l.Z - l.Depth / 2f;
        Color marble = Palette.Of(Surface.Marble);

        mb.Box(new Vector3(l.X - hw, l.Base, front), new Vector3(l.X + hw, baseY + 17f, l.Z + l.Depth / 2f), marble);
        // Columns stand 0.6 m in front of the -Z face. Each flares from 0.8 to 1.1 m between 15
        // and 15.6 m, where the entablature begins.
        foreach (float dx in new[] { -9f, -3f, 3f, 9f })
            mb.Lathe(new Vector3(l.X + dx, baseY, front - 0.6f),
                     stackalloc[] { (0.9f, 0f), (0.8f, 15f), (1.1f, 15.6f) }, 8, marble);
        mb.Box(new Vector3(l.X - hw, baseY + 15.6f, front - 1.2f), new Vector3(l.X + hw, baseY + 17f, front), marble);
        // Both gables peak 6 m above the cornice. The front one is flush with the 1.2 m-deep
        // entablature and the back one with the rear wall.
        mb.FlatTri(new Vector3(l.X - hw, baseY + 17f, front - 1.2f), new Vector3(l.X + hw, baseY + 17f, front - 1.2f), new Vector3(l.X, baseY + 23f, front - 1.2f), -Vector3.UnitZ, marble);
        mb.FlatTri(new Vector3(l.X - hw, baseY + 17f, l.Z + l.Depth / 2f), new Vector3(l.X + hw, baseY + 17f, l.Z + l.Depth / 2f), new Vector3(l.X, baseY + 23f, l.Z + l.Depth / 2f), Vector3.UnitZ, marble);
        mb.FlatQuad(new Vector3(l.X - hw, baseY + 17f, front - 1.2f), new Vector3(l.X, baseY + 23f, front - 1.2f), new Vector3(l.X, baseY + 23f, l.Z + l.Depth / 2f), new Vector3(l.X - hw, baseY + 17f, l.Z + l.Depth / 2f), new Vector3(-1, 1, 0), Lead);
        mb.FlatQuad(new Vector3(l.X + hw, baseY + 17f, front - 1.2f), new Vector3(l.X + hw, baseY + 17f, l.Z + l.Depth / 2f), new Vector3(l.X, baseY + 23f, l.Z + l.Depth / 2f), new Vector3(l.X, baseY + 23f, front - 1.2f), new Vector3(1, 1, 0), Lead);

        // The dome is centred 4 m behind the body's centre, with its drum starting 1 m above the
        // cornice.
        Dome(mb, new Vector3(l.X, baseY + 18f, l.Z + 4f), 6f, 2.5f, Lead);
    }
}
