using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// The canal city: islands in the lagoon, cut by the Grand Canal and its rii, with the Piazza,
/// the Basilica, the Rialto, the Salute and San Giorgio. The ground stands 1.6 m above the water.
/// </summary>
public sealed class VeniceWorld : World
{
    /// <summary>
    /// Raw keeps water below zero, at -3 off the islands and -2 in the canals, so every test
    /// against 0.3 or 0.5 below tells land from water, even though Height clamps the water to 0.
    /// </summary>
    private const float CityLevel = 1.6f;

    /// <summary>
    /// WallRose is listed twice, so on average it comes up in two of every six draws.
    /// </summary>
    private static readonly Surface[] Walls =
    [
        Surface.WallOchre, Surface.WallTerracotta, Surface.WallRose, Surface.WallWhite, Surface.WallSandstone,
        Surface.WallRose,
    ];

    public VeniceWorld(int seed) : base(seed)
    {
        _lights = new Lazy<Vector3[]>(Lanterns);
        // Built once, on the first read of Clouds. The same seed always gives the same ten clouds.
        _clouds = new Lazy<Cloud[]>(() => MakeClouds(seed));
    }

    public override Region Region => Region.Venice;

    /// <summary>
    /// Each island is an ellipse with its own half-axes, and the second component of the centre is
    /// z. A point exactly on the rim counts as water.
    /// </summary>
    private static bool OnIsland(float x, float z)
    {
        foreach (var (c, r) in VeniceSites.Islands)
        {
            float dx = (x - c.X) / r.X;
            float dy = (z - c.Y) / r.Y;
            if (dx * dx + dy * dy < 1f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Distance to the nearest point on the Grand Canal polyline. The parameter is clamped so the
    /// nearest point stays within its segment. With fewer than two points the result stays
    /// float.MaxValue and no point counts as canal.
    /// </summary>
    private static float CanalDistance(float x, float z)
    {
        var p = new Vector2(x, z);
        float best = float.MaxValue;
        for (int i = 0; i + 1 < VeniceSites.GrandCanal.Length; i++)
        {
            var a = VeniceSites.GrandCanal[i];
            var d = VeniceSites.GrandCanal[i + 1] - a;
            float t = Math.Clamp(Vector2.Dot(p - a, d) / d.LengthSquared(), 0f, 1f);
            best = MathF.Min(best, Vector2.Distance(p, a + d * t));
        }

        return best;
    }

    // Narrower than the Grand Canal: an 8 m rio in every third 40 m column, kept out of the squares.
    private static bool OnRio(float x, float z)
    {
        // The rio takes the whole 8 m street strip of a column. x = 125 gives Mod 5 and column 3,
        // so it is a rio. x = 45 is in column 1, so it is not. Negative columns work too, because
        // C# gives a remainder of 0 for -3 % 3.
        return Mod(x, 40f) < 8f && (int)MathF.Floor(x / 40f) % 3 == 0 && !Clear(x, z);
    }

    private static bool Inside((float X0, float Z0, float X1, float Z1) r, float x, float z, float pad = 0f) =>
        x > r.X0 - pad && x < r.X1 + pad && z > r.Z0 - pad && z < r.Z1 + pad;

    /// <summary>
    /// Open ground around the squares and the great churches, where no house may be built.
    /// </summary>
    private static bool Clear(float x, float z)
    {
        var p = new Vector2(x, z);
        // The 4 m pad widens each rectangle on all sides.
        return Inside(VeniceSites.Piazza, x, z, 4f)
            || Inside(VeniceSites.Piazzetta, x, z, 4f)
            || Inside(VeniceSites.DogesPalace, x, z, 4f)
            || Vector2.Distance(p, VeniceSites.Basilica) < 32f
            || Vector2.Distance(p, VeniceSites.Salute) < 30f
            || Vector2.Distance(p, VeniceSites.SanGiorgio) < 40f;
    }

    private float Raw(float x, float z) =>
        !OnIsland(x, z) ? -3f
        : CanalDistance(x, z) < 16f || OnRio(x, z) ? -2f
        : CityLevel + (Noise.Fbm(seed, x / 300f, z / 300f, 2) - 0.5f) * 0.6f;

    /// <summary>
    /// Every kind of water reads as height 0.
    /// </summary>
    public override float Height(float x, float z) => MathF.Max(Raw(x, z), 0f);

    public override bool Barren(float x, float z) => Raw(x, z) < 0.3f;

    public override float CityMask(float x, float z) =>
        Raw(x, z) < 0.3f || Clear(x, z) || CanalDistance(x, z) < 22f ? 0f : 1f;

    public override float Forest(float x, float z) => 0.2f;

    public override float Downtown(float x, float z) => 0.2f;

    /// <summary>
    /// hash 0 gives 3.2 × 3.2 = 10.24 m and hash 1 gives 3.2 × 4.7 = 15.04 m.
    /// </summary>
    public override float FarBlockHeight(float x, float z, float hash) => FloorHeight * (3.2f + 1.5f * hash);

    /// <summary>
    /// normalY is not used. Water, open ground and stone are told apart by position alone.
    /// </summary>
    public override Surface GroundAt(float x, float z, float normalY)
    {
        if (Raw(x, z) < 0.3f)
        {
            return Surface.Water;
        }

        if (Clear(x, z))
        {
            return Surface.Courtyard;
        }

        return Surface.Stone;
    }

    protected override Landmark[] PlaceLandmarks()
    {
        var list = new List<Landmark>();
        Place(list, LandmarkKind.Basilica, VeniceSites.Basilica, 40f, 38f, 30f);
        Place(list, LandmarkKind.Campanile, VeniceSites.Campanile, 9f, 9f, 50f);
        var (dx0, dz0, dx1, dz1) = VeniceSites.DogesPalace;
        Place(list, LandmarkKind.DogesPalace, new Vector2((dx0 + dx1) / 2, (dz0 + dz1) / 2), dx1 - dx0, dz1 - dz0, 17f);
        // The Rialto sinks 3 m below its lowest sampled ground instead of the default 1.5 m.
        Place(list, LandmarkKind.Rialto, VeniceSites.Rialto, 14f, 44f, 16f, 3f);
        Place(list, LandmarkKind.Salute, VeniceSites.Salute, 34f, 34f, 36f);
        Place(list, LandmarkKind.SanGiorgio, VeniceSites.SanGiorgio, 30f, 44f, 30f);
        Place(list, LandmarkKind.Campanile, VeniceSites.SanGiorgioTower, 7f, 7f, 34f);
        return [.. list];
    }

    /// <summary>
    /// The solid pieces of a landmark: a base block and, for the domed and towered ones, a
    /// narrower piece on top of it.
    /// </summary>
    protected override IEnumerable<Building> Solids(Landmark l)
    {
        float x0 = l.X - l.Width / 2, x1 = l.X + l.Width / 2;
        float z0 = l.Z - l.Depth / 2, z1 = l.Z + l.Depth / 2;
        // With the default sink of 1.5 m this equals the lowest sampled ground. For the Rialto it
        // is 1.5 m below it.
        float ground = l.Base + 1.5f;
        switch (l.Kind)
        {
            case LandmarkKind.Basilica:
                // The body of the church, then the central dome above it.
                yield return Building.Solid(x0, z0, x1, z1, l.Base, ground + 16);
                // The dome piece is a 14 m square that runs from 16 m above ground up to the
                // landmark's top.
                yield return Building.Solid(l.X - 7, l.Z - 7, l.X + 7, l.Z + 7, ground + 16, l.Top);
                break;
            case LandmarkKind.Campanile:
                // The shaft, then the spire.
                yield return Building.Solid(x0, z0, x1, z1, l.Base, l.Top - 6);
                yield return Building.Solid(l.X - 1.5f, l.Z - 1.5f, l.X + 1.5f, l.Z + 1.5f, l.Top - 6, l.Top);
                break;
            case LandmarkKind.Rialto:
                // Each ramp from its bank up, and the span over the canal from 9 m.
                float bank = 16f;
                yield return Building.Solid(x0, z0, x1, l.Z - bank, l.Base, ground + 6);
                yield return Building.Solid(x0, l.Z + bank, x1, z1, l.Base, ground + 6);
                // This span starts at a fixed 9 m rather than relative to the ground. The two
                // ramps fill the outer 6 m of the 44 m depth at each end, and the span covers the
                // 32 m between them.
                yield return Building.Solid(x0, l.Z - bank, x1, l.Z + bank, 9, l.Top);
                break;
            case LandmarkKind.Salute:
                yield return Building.Solid(x0, z0, x1, z1, l.Base, ground + 18);
                yield return Building.Solid(l.X - 10, l.Z - 10, l.X + 10, l.Z + 10, ground + 18, l.Top);
                break;
            case LandmarkKind.SanGiorgio:
                yield return Building.Solid(x0, z0, x1, z1, l.Base, ground + 18);
                // This piece is 14 m square but offset 4 m toward +z from the centre.
                yield return Building.Solid(l.X - 7, l.Z - 3, l.X + 7, l.Z + 11, ground + 18, l.Top);
                break;
            default:
                yield return Building.Solid(x0, z0, x1, z1, l.Base, l.Top);
                break;
        }
    }

    protected override void Populate(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        // Two by two blocks per chunk, each seeded from its own position.
        for (int ci = 0; ci < 2; ci++)
        {
            for (int cj = 0; cj < 2; cj++)
            {
                // A chunk is 80 m, which is two 40 m block pitches. Each block is seeded from its
                // own position, so a chunk dropped by Forget gets the same houses when it is
                // rebuilt.
                int bx = cx * 2 + ci;
                int bz = cz * 2 + cj;
                float x0 = bx * BlockPitch + StreetWidth;
                float z0 = bz * BlockPitch + StreetWidth;
                // seed + 91 keeps this stream apart from the cypress stream, which uses seed + 13.
                var rng = new Random((int)Noise.Hash(seed + 91, bx, bz));
                VenetianBlock(rng, x0, z0, buildings);
            }
        }

        Cypresses(cx, cz, trees);
    }

    /// <summary>
    /// Each block is two strips of row houses, one along each side, with a campo between them.
    /// </summary>
    private void VenetianBlock(Random rng, float x0, float z0, List<Building> buildings)
    {
        foreach (bool northRow in new[] { true, false })
        {
            // The near strip, then the far one, six metres of campo between them.
            float near = northRow ? z0 + 0.3f : z0 + 32 - 13;
            float far = northRow ? z0 + 13 : z0 + 32 - 0.3f;
            float a = x0 + 0.3f;
            // Houses stop once less than 3 m of frontage is left. The width is capped so the last
            // house ends 0.3 m short of the plot edge.
            while (a < x0 + 32 - 3)
            {
                // Widths run from 6 to 12 m, and floors from 3 to 5.
                float width = MathF.Min(6 + rng.NextSingle() * 6, x0 + 32 - 0.3f - a);
                int floors = 3 + rng.Next(3);
                var wall = Walls[rng.Next(Walls.Length)];
                // The roof draw happens only for a lot that can be built, so an unbuildable lot
                // shifts the draws for the houses after it.
                if (Buildable(a, near, a + width, far))
                {
                    var (bot, top) = GroundRange(a, near, a + width, far);
                    // The house is sunk 1.5 m below its lowest ground and topped 3.2 m per floor
                    // above its highest.
                    buildings.Add(new Building(BuildingKind.House, a, near, a + width, far, bot - 1.5f,
                        top + floors * FloorHeight, floors, rng.NextDouble() < 0.7 ? RoofKind.Gable : RoofKind.Flat,
                        2.2f, wall, Surface.RoofTerracotta, BuildingStyle.Venetian));
                }

                a += width;
            }
        }
    }

    /// <summary>
    /// A lot may be built on when its corners and its centre all lie inside the city mask.
    /// </summary>
    private bool Buildable(float x0, float z0, float x1, float z1)
    {
        // Only five points are sampled, so a narrow rio or mask edge that falls between them goes
        // undetected.
        foreach (var (x, z) in new[]
        {
            (x0, z0), (x1, z0), (x0, z1), (x1, z1), ((x0 + x1) / 2, (z0 + z1) / 2),
        })
        {
            if (CityMask(x, z) < 0.5f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A few cypresses on dry ground along the northern fringe.
    /// </summary>
    private void Cypresses(int cx, int cz, List<Tree> trees)
    {
        var rng = new Random((int)Noise.Hash(seed + 13, cx, cz));
        for (int k = 0; k < 6; k++)
        {
            float x = cx * ChunkSize + rng.NextSingle() * ChunkSize;
            float z = cz * ChunkSize + rng.NextSingle() * ChunkSize;
            // The coin toss comes last, so it is drawn only for spots that pass the other tests.
            // Reordering the condition would move every later cypress.
            if (z > 400f && Raw(x, z) > 0.5f && !Clear(x, z) && rng.NextDouble() < 0.5)
            {
                trees.Add(MakeTree(rng, TreeKind.Cypress, x, z));
            }
        }
    }

    // Lanterns around the Piazza and the Piazzetta, along the path across the islands, and on the Rialto.
    public override IReadOnlyList<Vector3> Lights => _lights.Value;

    public override bool LightsSparkle => false;

    private readonly Lazy<Vector3[]> _lights;

    private static Vector3[] Lanterns()
    {
        var l = new List<Vector3>();
        var (x0, z0, x1, z1) = VeniceSites.Piazza;
        for (float x = x0 + 6; x < x1 - 10; x += 12)
        {
            l.Add(new Vector3(x, 5.2f, z0 + 3));
            l.Add(new Vector3(x, 5.2f, z1 - 3));
        }

        for (float z = z0 + 9; z < z1 - 6; z += 12)
        {
            l.Add(new Vector3(x0 + 3, 5.2f, z));
        }

        var s = VeniceSites.Piazzetta;
        for (float z = s.Z0 + 12; z < s.Z1; z += 12)
        {
            l.Add(new Vector3(s.X0 + 2, 5.2f, z));
        }

        // Along the path across the islands, just to one side of it.
        for (float x = 300; x < 720; x += 14)
        {
            // At x = 300 the curve gives about 296.3, so that lantern stands near z = 292.3. There
            // are 30 lanterns, at x = 300 to 706.
            l.Add(new Vector3(x, 5.2f, PathZ(x) - 4));
        }

        var (xc, zc) = VeniceSites.Rialto;
        for (int i = -2; i <= 2; i++)
        {
            foreach (float s2 in new[] { -1f, 1f })
            {
                // Five pairs 8 m apart cover z −16 to +16, which matches the span. They sit 0.4 m
                // outside the 14 m deck and drop 1.1 m per step from the middle, from 13.5 m to
                // 11.3 m.
                l.Add(new Vector3(xc + s2 * 7.4f, 13.5f - MathF.Abs(i) * 1.1f, zc + i * 8));
            }
        }

        return [.. l];

        // The path's curve.
        static float PathZ(float x) =>
            -60f + 380f * MathF.Sqrt(MathF.Max(0f, 1 - MathF.Pow((x + 100) / 1150f, 2)));
    }

    public override IReadOnlyList<Cloud> Clouds => _clouds.Value;

    private readonly Lazy<Cloud[]> _clouds;

    private static Cloud[] MakeClouds(int seed)
    {
        var rng = new Random(seed + 909);
        // C# evaluates arguments left to right, so the draws go x, altitude, z, radius, seed.
        // Reordering them changes every cloud.
        return Enumerable.Range(0, 10)
            .Select(_ => new Cloud(
                new Vector3(-3500 + rng.NextSingle() * 7000, 260 + rng.NextSingle() * 90,
                    -3500 + rng.NextSingle() * 7000),
                70 + rng.NextSingle() * 60,
                rng.Next()))
            .ToArray();
    }
}
