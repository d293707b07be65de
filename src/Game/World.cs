using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// Everything the flight and the renderer need to know about a place: the ground, the
/// monuments on it, and the buildings, which come back per 80 m chunk so only what is
/// nearby exists as geometry. Heights are computed rather than stored.
/// </summary>
public abstract class World
{
    // Square tiles with a street between them.
    public const float ChunkSize = 80;
    public const int CellsPerChunk = 10;
    /// <summary>
    /// The street strip is one cell wide, and the plot is 40 − 8 = 32 m.
    /// </summary>
    public const float CellSize = ChunkSize / CellsPerChunk;   // 8 m
    public const float BlockPitch = 40;          // core cell to core cell, street between
    public const float StreetWidth = CellSize;
    public const float FloorHeight = 3.2f;
    protected const float Plot = 32;             // a block's footprint: the pitch less the street
    private const float SolidMargin = 20;        // slack around a landmark's footprint when finding the chunks its solids touch

    protected readonly int seed;

    /// <summary>
    /// Every region not listed builds an EgyptWorld.
    /// </summary>
    public static World Create(Region region, int seed) => region switch
    {
        Region.Bay => new BayWorld(seed),
        Region.Harbor => new HarborWorld(seed),
        Region.Moor => new MoorWorld(seed),
        Region.Paris => new ParisWorld(seed),
        Region.Venice => new VeniceWorld(seed),
        _ => new EgyptWorld(seed),
    };

    public abstract Region Region { get; }
    public int Seed => seed;

    /// <summary>Ground level in metres at a point. Pyramid flanks are added by SurfaceHeight.</summary>
    public abstract float Height(float x, float z);

    /// <summary>0 in open country, 1 in the densest part: blocks are planted where this allows.</summary>
    public abstract float CityMask(float x, float z);

    /// <summary>How wooded a point is.</summary>
    public abstract float Forest(float x, float z);

    /// <summary>How central a point is; far blocks grow taller with it.</summary>
    public abstract float Downtown(float x, float z);

    /// <summary>The surface to draw at a point, given the Y of the ground's normal there.</summary>
    public abstract Surface GroundAt(float x, float z, float normalY);

    /// <summary>True where nothing is built or grown.</summary>
    public abstract bool Barren(float x, float z);

    protected abstract Landmark[] PlaceLandmarks();

    /// <remarks>The solid pieces of one landmark; each chunk keeps those that fall inside it.</remarks>
    protected abstract IEnumerable<Building> Solids(Landmark l);

    /// <remarks>Adds a chunk's houses and trees.</remarks>
    protected abstract void Populate(int cx, int cz, List<Building> buildings, List<Tree> trees);

    /// <summary>
    /// With Lazy, if two threads race GetOrAdd for one key, only the stored instance's Value runs
    /// Generate.
    /// </summary>
    private readonly ConcurrentDictionary<(int, int), Lazy<WorldChunk>> chunks = new();
    private readonly Lazy<Landmark[]> landmarks;

    protected World(int seed)
    {
        this.seed = seed;
        // Deferred because PlaceLandmarks is overridden and samples the ground, which it can only
        // do once the derived constructor has run.
        landmarks = new Lazy<Landmark[]>(PlaceLandmarks);
    }

    public IReadOnlyList<Landmark> Landmarks => landmarks.Value;

    /// <summary>Clouds in the sky; none unless a region has them.</summary>
    public virtual IReadOnlyList<Cloud> Clouds => [];

    /// <summary>Everything that glows after dark.</summary>
    public virtual IReadOnlyList<Vector3> Lights => [];

    public virtual bool LightsSparkle => true;

    /// <summary>
    /// Floor rather than truncation, so x = −1 falls in chunk −1, not 0.
    /// </summary>
    public static (int cx, int cz) ChunkOf(float x, float z) =>
        ((int)MathF.Floor(x / ChunkSize), (int)MathF.Floor(z / ChunkSize));

    /// <summary>How tall a distant block is drawn, growing with Downtown.</summary>
    public virtual float FarBlockHeight(float x, float z, float hash) =>
        FloorHeight * (1.2f + (1 + 4 * Downtown(x, z)) * hash);

    /// <summary>Ground height at a point including the flanks of any pyramid.</summary>
    public float SurfaceHeight(float x, float z)
    {
        float h = Height(x, z);
        foreach (var m in Landmarks) if (m.Kind == LandmarkKind.Pyramid)
            {
                // A square footprint, using the larger axis offset. Width 100 and height 50 give
                // Base + 25 at 25 m from the centre.
                float half = m.Width / 2, d = MathF.Max(MathF.Abs(x - m.X), MathF.Abs(z - m.Z));
                if (d < half) h = MathF.Max(h, m.Base + m.Height * (1 - d / half));
            }

        return h;
    }

    /// <summary>Unit surface normal by central differences over the heightfield.</summary>
    public Vector3 Normal(float x, float z)
    {
        // Each height difference spans 3 m, matching the 3 in y. Flat ground gives (0, 1, 0), and
        // a 45° rise in x gives about (−0.71, 0.71, 0).
        Vector3 n = new(Height(x - 1.5f, z) - Height(x + 1.5f, z), 3, Height(x, z - 1.5f) - Height(x, z + 1.5f));
        n.Normalize();
        return n;
    }

    /// <summary>True on streets: the first 8 m of each 40 m block pitch, both ways.</summary>
    public static bool IsStreet(float x, float z) =>
        Mod(x, BlockPitch) < StreetWidth || Mod(z, BlockPitch) < StreetWidth;

    /// <summary>
    /// A chunk removed by Forget is regenerated here on the next request.
    /// </summary>
    public WorldChunk GetChunk(int cx, int cz) =>
        chunks.GetOrAdd((cx, cz), k => new Lazy<WorldChunk>(() => Generate(k.Item1, k.Item2))).Value;

    /// <summary>The buildings of the chunk under a point and of the eight around it.</summary>
    public IEnumerable<Building> BuildingsNear(float x, float z)
    {
        var (cx, cz) = ChunkOf(x, z);
        for (int i = -1; i <= 1; i++)
        {
            for (int j = -1; j <= 1; j++)
            {
                // A landmark solid that overlaps several chunks is stored in each of them, so it
                // can be yielded more than once. The Max in the callers is unaffected.
                foreach (var b in GetChunk(cx + i, cz + j).Buildings)
                {
                    yield return b;
                }
            }
        }
    }

    /// <summary>The highest thing under a point: the ground or any building within pad of it.</summary>
    public float ObstacleTop(float x, float z, float pad)
    {
        float top = SurfaceHeight(x, z);
        foreach (var b in BuildingsNear(x, z))
        {
            if (x > b.X0 - pad && x < b.X1 + pad && z > b.Z0 - pad && z < b.Z1 + pad)
            {
                top = MathF.Max(top, b.CollisionTop);
            }
        }

        return top;
    }

    /// <summary>Like ObstacleTop, but only counting buildings that start below y.</summary>
    public float FloorUnder(float x, float z, float pad, float y)
    {
        float top = SurfaceHeight(x, z);
        foreach (var b in BuildingsNear(x, z))
        {
            if (b.Base < y && x > b.X0 - pad && x < b.X1 + pad && z > b.Z0 - pad && z < b.Z1 + pad)
            {
                top = MathF.Max(top, b.CollisionTop);
            }
        }

        return top;
    }

    /// <summary>Drops every cached chunk farther than keepRadius from the given one.</summary>
    public void Forget(int cx, int cz, int keepRadius)
    {
        // Keys is a snapshot, so removing entries during the loop is allowed. Keep distances are
        // measured per axis, which keeps a square of chunks.
        foreach (var key in chunks.Keys)
        {
            if (Math.Abs(key.Item1 - cx) > keepRadius || Math.Abs(key.Item2 - cz) > keepRadius)
            {
                chunks.TryRemove(key, out _);
            }
        }
    }

    /// <summary>Sets a landmark into the ground below its lowest corner and tops it above its highest.</summary>
    protected Landmark Place(List<Landmark> list, LandmarkKind kind, Vector2 c, float w, float d, float aboveHighGround, float sink = 1.5f)
    {
        var (lo, hi) = GroundRange(c.X - w / 2, c.Y - d / 2, c.X + w / 2, c.Y + d / 2);
        // Base is lo − sink, and Base + Height comes to hi + aboveHighGround. With lo 1.4, hi 1.9,
        // aboveHighGround 50 and the default sink, Base is −0.1 and Height is 52.
        var landmark = new Landmark(kind, c.X, c.Y, lo - sink, w, d, hi + aboveHighGround - (lo - sink));
        list.Add(landmark);
        return landmark;
    }

    private WorldChunk Generate(int cx, int cz)
    {
        var buildings = new List<Building>();
        var trees = new List<Tree>();
        // A landmark is owned only by the chunk holding its centre, but its solids go to every
        // chunk they overlap.
        var own = Landmarks.Where(l => ChunkOf(l.X, l.Z) == (cx, cz)).ToArray();
        float x0 = cx * ChunkSize, z0 = cz * ChunkSize;
        float x1 = x0 + ChunkSize, z1 = z0 + ChunkSize;
        foreach (var l in Landmarks)
        {
            // The 20 m margin lets solids that stick out past the footprint still reach
            // neighbouring chunks.
            if (l.X + l.Width / 2 + SolidMargin < x0 || l.X - l.Width / 2 - SolidMargin > x1
                || l.Z + l.Depth / 2 + SolidMargin < z0 || l.Z - l.Depth / 2 - SolidMargin > z1) continue;
            foreach (var b in Solids(l))
            {
                if (b.X1 > x0 && b.X0 < x1 && b.Z1 > z0 && b.Z0 < z1) buildings.Add(b);
            }
        }

        // Solids are added first so that Populate's Blocked checks already see them.
        Populate(cx, cz, buildings, trees);
        return new WorldChunk(cx, cz, buildings.ToArray(), trees.ToArray(), own);
    }

    protected void Bushes(Random rng, float x0, float z0, float size, int count, List<Building> buildings, List<Tree> trees, (float cx, float cz, float reach)? keepClear = null)
    {
        for (var i = 0; i < count; i++)
        {
            float x = x0 + rng.NextSingle() * size, z = z0 + rng.NextSingle() * size;
            if (Blocked(buildings, x, z, 1.5f)
                || keepClear is {} p && MathF.Abs(x - p.cx) < p.reach && MathF.Abs(z - p.cz) < p.reach) continue;
            trees.Add(MakeTree(rng, TreeKind.Bush, x, z));
        }
    }

    /// <summary>A square dome-roofed tower of half-width r standing on the ground under it.</summary>
    protected Building Tower(float cx, float cz, float r, float height, Surface wall, Surface dome)
    {
        var (gLo, gHi) = GroundRange(cx - r, cz - r, cx + r, cz + r);
        return new(BuildingKind.Tower, cx - r, cz - r, cx + r, cz + r, gLo - 1.5f, gHi + height,
            0, RoofKind.Dome, r * 2.6f, wall, dome, BuildingStyle.Classic);
    }

    /// <summary>
    /// For example, a 10 m side gives a 5.89 m dome.
    /// </summary>
    public static float DomeHeight(float minSide) => minSide * 0.38f * 1.55f;
    protected static Surface DomeColor(Random rng) => rng.Next(4) switch
    {
        0 => Surface.DomeGold, 1 => Surface.DomeTurquoise, 2 => Surface.DomeWhite, _ => Surface.DomeBlue,
    };

    protected Tree MakeTree(Random rng, TreeKind kind, float x, float z)
    {
        float height = kind switch
        {
            TreeKind.Round or TreeKind.Bare => 6 + rng.NextSingle() * 4,
            TreeKind.Cypress => 8 + rng.NextSingle() * 5,
            TreeKind.Bush => 1 + rng.NextSingle() * 0.8f,
            _ => 7 + rng.NextSingle() * 4,
        };
        float radius = kind switch
        {
            TreeKind.Round or TreeKind.Bare => 2.4f + rng.NextSingle() * 1.6f,
            TreeKind.Cypress => 1.2f + rng.NextSingle() * 0.6f,
            TreeKind.Bush => 0.9f + rng.NextSingle() * 0.7f,
            _ => 3 + rng.NextSingle(),
        };
        // The tree base is set 0.3 m below the ground at its point.
        return new(kind, x, z, Height(x, z) - 0.3f, height, radius, rng.NextDouble() < 0.5, rng.NextSingle() * MathHelper.TwoPi);
    }

    /// <remarks>Lowest and highest ground over a rectangle, sampled at its corners and centre.</remarks>
    protected (float min, float max) GroundRange(float x0, float z0, float x1, float z1)
    {
        Span<float> s = [Height(x0, z0), Height(x1, z0), Height(x0, z1), Height(x1, z1), Height((x0 + x1) / 2, (z0 + z1) / 2)];
        var lo = s[0];
        var hi = s[0];
        foreach (var v in s)
        {
            lo = MathF.Min(lo, v);
            hi = MathF.Max(hi, v);
        }

        return (lo, hi);
    }

    protected static bool Blocked(List<Building> buildings, float x, float z, float pad) =>
        buildings.Any(b => x > b.X0 - pad && x < b.X1 + pad && z > b.Z0 - pad && z < b.Z1 + pad);

    /// <summary>
    /// The result is uniform in ±amount, and a negative amount yields 0.
    /// </summary>
    protected static float Jitter(Random rng, float amount) => (rng.NextSingle() * 2 - 1) * MathF.Max(0, amount);

    /// <summary>
    /// For positive m the result lies in [0, m). For example, Mod(−5, 40) is 35, which keeps
    /// streets and rios regular across negative coordinates.
    /// </summary>
    protected static float Mod(float a, float m) => a - m * MathF.Floor(a / m);
}
