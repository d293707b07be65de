/*
 * Holds the small mutable game entities (pickups, gusts, hexes, impacts, nymphs, portals, enemies)
 * as plain data whose public fields such as Age, Timer and Position other code advances, plus the
 * mission result records. MoorWorld builds the moor from Noise: Height layers value noise, pulls
 * it toward a fixed level near the origin, and carves the ditch, bank and barrows, while Stones
 * gives the stone layout that Solids turns into collision boxes. Noise is a seeded integer hash,
 * smoothed value noise and fractal sums, so a given seed yields the same terrain, trees and
 * clouds. MoorSites and ParisSites are fixed coordinate tables for the two regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

public sealed class Pickup
{
    public Pickup(PickupKind kind, Vector3 position) { Kind = kind; Position = position; }

    public PickupKind Kind { get; }
    public Vector3 Position { get; }
    /// <summary>
    /// Taken is the only settable member; kind and position are fixed at construction.
    /// </summary>
    public bool Taken { get; set; }
}

public sealed class Gust
{
    public Vector3 Position, Velocity;
    public float Age;

    public Gust(Vector3 position, Vector3 velocity) { Position = position; Velocity = velocity; }
}

/// <summary>
/// When not supplied, Ending is Delivered and Defense is null.
/// </summary>
public sealed record MissionResult(int Score, int Stars, float Seconds, float Condition, int Gems, int GemsTotal, int Downed,
    Ending Ending = SkyCarpet.Game.Ending.Delivered, DefenseOutcome Defense = null);

public sealed record DefenseOutcome(float Health);

public sealed class Impact
{
    public float Age;

    public Impact(Vector3 position) { Position = position; }

    public Vector3 Position { get; }
}

public sealed class Hex
{
    public Vector3 Position, Velocity;
    public float Age;

    public Hex(Vector3 position, Vector3 velocity) { Position = position; Velocity = velocity; }
}

public sealed class Nymph
{
    public NymphPhase Phase;
    public Vector3 Position, From, Spot;
    public float Yaw, Timer, Form, Anim;

    public Nymph(Vector3 from, Vector3 spot, float yaw)
    {
        // Position starts at From.
        Position = from; From = from; Spot = spot; Yaw = yaw;
    }

    /// <summary>The world holds still through the first three phases.</summary>
    public bool StopsTime => Phase <= NymphPhase.Offering;
}

public sealed class Portal
{
    public float Age;

    public Portal(Vector3 position, float yaw, Ending ending)
    {
        Position = position; Yaw = yaw; Ending = ending;
    }

    public Vector3 Position { get; }
    public float Yaw { get; }
    public Ending Ending { get; }
    /// <summary>
    /// Closing is init-only, so a closing portal is its own instance whose Age starts at zero,
    /// making Open begin at 1 and fall toward 0.
    /// </summary>
    public bool Closing { get; init; }
    public bool True { get; init; }

    /// <summary>0 shut, 1 fully open: opens over 1.4 s, closes over 3 s.</summary>
    public float Open => !Closing ? MathF.Min(1f, Age / MissionSession.PortalOpenSeconds) : MathF.Max(0f, 1f - Age / MissionSession.PortalCloseSeconds);
}

public sealed class Enemy
{
    public EnemyState State;
    public Vector3 Position, Velocity;
    public float Yaw, Timer;
    public float Cooldown;
    public Vector3 Home;
    public float Orbit, OrbitRadius;
    public float Anim;
    public bool Gone;
    public bool Raider;
    public int Hits;
    public bool HasCargo;

    public Enemy(EnemyKind kind, Vector3 position)
    {
        Kind = kind;
        // Vultures start in Circle; every other kind starts in Approach.
        State = kind == EnemyKind.Vulture ? EnemyState.Circle : EnemyState.Approach;
        Position = position;
    }

    public EnemyKind Kind { get; }
    /// <summary>
    /// True only for Sorceress and Fugitive, and only while Cooldown is above zero.
    /// </summary>
    public bool Shaken => (Kind == EnemyKind.Sorceress || Kind == EnemyKind.Fugitive) && Cooldown > 0;
}

public static class MoorSites
{
    /// <summary>The outer ring of sarsens.</summary>
    public const float SarsenRadius = 16.5f;
    public const float SarsenHeight = 4.1f;
    public const int SarsenCount = 30;
    public const float BluestoneRadius = 12f;
    public const float BankRadius = 55f;
    public const float PortalRing = 140f;
    public const float PortalLift = 16f;
    public static readonly Vector2 Stonehenge = Vector2.Zero;
    /// <summary>
    /// Unit length; HeelStone lies 77 units from the circle centre along it.
    /// </summary>
    public static readonly Vector2 Axis = Vector2.Normalize(new Vector2(0.62f, -0.78f));
    public static readonly Vector2 HeelStone = Axis * 77f;

    /// <summary>
    /// Each entry is a centre and radius that Height raises into a mound.
    /// </summary>
    public static readonly (Vector2 at, float radius)[] Barrows =
    {
        (new Vector2(780, -120), 14), (new Vector2(820, -40), 12), (new Vector2(860, 50), 15), (new Vector2(890, 140), 11),
        (new Vector2(-620, 300), 13), (new Vector2(-420, -720), 16), (new Vector2(300, 820), 12),
        (new Vector2(-980, -260), 14), (new Vector2(1250, 900), 13), (new Vector2(-650, 1250), 12),
    };

    public static readonly float[] PortalBearings = { 3.6f, 5f, 2.2f };
    public static readonly Vector2 Arrival = new(-2300, 2600);
}

/// <summary>The hills, a heath, Stonehenge with its sarsen ring, trilithons and bluestones, and barrows.</summary>
public sealed class MoorWorld : World
{
    /// <summary>
    /// Built once, on the first read of Clouds.
    /// </summary>
    private readonly Lazy<Cloud[]> clouds;

    public MoorWorld(int seed) : base(seed)
    {
        clouds = new Lazy<Cloud[]>(() => MakeClouds(seed));
    }

    public override Region Region => Region.Moor;

    public override float Height(float x, float z)
    {
        var p = new Vector2(x, z);
        // A base of 30 plus broad three-octave noise at a 700-unit scale spanning -20 to 20, and
        // fine two-octave noise at a 90-unit scale spanning -1.5 to 1.5.
        float h = 30 + (Noise.Fbm(seed, x / 700f, z / 700f, 3) - 0.5f) * 40 + (Noise.Fbm(seed + 3, x / 90f, z / 90f, 2) - 0.5f) * 3;
        // flat is 1 within 55 units of the centre, 0 beyond 115, and eased between; at 85 units it
        // is 0.5, so the height lands halfway between the noise and 30.
        float flat = 1 - Noise.Smooth(55, 115, p.Length());
        h = Noise.Lerp(h, 30, flat);
        float r = p.Length();
        // Smooth with reversed edges gives 1 at distance 0 and 0 at distance 4, so the ditch dips
        // 0.8 at radius 55 and the bank peaks 0.6 at radius 60.
        h += -0.8f * Noise.Smooth(4, 0, MathF.Abs(r - MoorSites.BankRadius)) + 0.6f * Noise.Smooth(4, 0, MathF.Abs(r - MoorSites.BankRadius - 5));   // ditch and bank
        // Each barrow adds the full 3.5 within 20% of its radius, easing to nothing at its radius;
        // overlapping barrows add together.
        foreach (var (at, rad) in MoorSites.Barrows) h += 3.5f * Noise.Smooth(rad, rad * 0.2f, Vector2.Distance(p, at));
        return h;
    }

    public override bool Barren(float x, float z) => true;
    public override float CityMask(float x, float z) => 0;
    /// <summary>
    /// Fbm lies in [0, 1), so forest density stays below 0.7.
    /// </summary>
    public override float Forest(float x, float z) => Noise.Fbm(seed + 31, x / 200f, z / 200f, 2) * 0.7f;
    public override float Downtown(float x, float z) => 0;
    public override Surface GroundAt(float x, float z, float normalY)
    {
        // Everything within 22.5 units of the centre is meadow whatever its slope.
        if (new Vector2(x, z).Length() < 22.5f) return Surface.Meadow;
        float patch = Noise.Value(seed + 9, x / 50f, z / 50f);
        // Slopes whose normal Y is under 0.85 are dirt; flatter ground turns dark where the
        // 50-unit noise patch exceeds 0.55.
        return normalY < 0.85f ? Surface.Dirt : (patch > 0.55f ? Surface.GrassDark : Surface.Grass);
    }

    protected override Landmark[] PlaceLandmarks()
    {
        var list = new List<Landmark>();
        Place(list, LandmarkKind.Stonehenge, MoorSites.Stonehenge, 37, 37, 8, 0.5f);
        Place(list, LandmarkKind.HeelStone, MoorSites.HeelStone, 3, 3, 5, 0.5f);
        return list.ToArray();
    }

    /// <summary>
    /// Every stone of the circle relative to its centre: position, facing, half width,
    /// half depth and height. The sarsen ring (two gaps), the five trilithons of the
    /// horseshoe opening along the axis, and the bluestone ring.
    /// </summary>
    public static IEnumerable<(Vector2 At, float Angle, float HalfWidth, float HalfDepth, float TopH)> Stones()
    {
        // Every stone maps an angle a to the direction (sin a, -cos a); solving that for Axis
        // gives Atan2(Axis.X, -Axis.Y), so axisAngle points along Axis.
        float axisAngle = MathF.Atan2(MoorSites.Axis.X, -MoorSites.Axis.Y);
        // Thirty slots 12 degrees apart; with the two skipped, 28 sarsens are yielded.
        for (int i = 0; i < MoorSites.SarsenCount; i++)
        {
            if (i == 8 || i == 21) continue;   // fallen
            float a = i * MathF.Tau / MoorSites.SarsenCount;
            yield return (new Vector2(MathF.Sin(a), -MathF.Cos(a)) * MoorSites.SarsenRadius, a, 1.05f, 0.55f, MoorSites.SarsenHeight);
        }

        float[] spots = { -2.2f, -1.4f, 0f, 1.4f, 2.2f };
        float[] heights = { 6f, 6.6f, 7.3f, 6.6f, 6f };
        for (int i = 0; i < 5; i++)
        {
            // The horseshoe is centred opposite the axis; spots scaled by 0.62 spread it, so the
            // outer pair sits 1.364 radians to either side of that bearing.
            float a = axisAngle + MathF.PI + spots[i] * 0.62f;
            // The middle trilithon sits at 6.5 units, the other four at 8.5.
            float radius = i == 2 ? 6.5f : 8.5f;
            var centre = new Vector2(MathF.Sin(a), -MathF.Cos(a)) * radius;
            // along is perpendicular to the radial direction, so each trilithon's two uprights sit
            // 1.35 units to either side of its centre, ten uprights in all.
            var along = new Vector2(MathF.Cos(a), MathF.Sin(a));
            yield return (centre - along * 1.35f, a, 0.95f, 0.6f, heights[i]);
            yield return (centre + along * 1.35f, a, 0.95f, 0.6f, heights[i]);
        }

        for (int i = 0; i < 24; i++)
        {
            // Twenty-four bluestones, rotated 0.06 radians from the sarsen bearings.
            float a = i * MathF.Tau / 24 + 0.06f;
            yield return (new Vector2(MathF.Sin(a), -MathF.Cos(a)) * MoorSites.BluestoneRadius, a, 0.45f, 0.35f, 2f);
        }
    }

    protected override IEnumerable<Building> Solids(Landmark l)
    {
        if (l.Kind == LandmarkKind.HeelStone)
            yield return Building.Solid(l.X - 1.2f, l.Z - 1.2f, l.X + 1.2f, l.Z + 1.2f, l.Base, l.Top);
        else if (l.Kind == LandmarkKind.Stonehenge)
        {
            float ground = l.Base + 0.5f;   // plinth top
            foreach (var (at, _, w, d, h) in Stones())
            {
                // The stone's angle is ignored: each stone becomes an axis-aligned square with
                // half size equal to the larger of its half width and half depth.
                float rr = MathF.Max(w, d);
                // Tops sit on the plinth plus the stone height, with 1.0 more for stones over 5
                // (the uprights), 0.8 for stones over 3 (the sarsens), and nothing for bluestones.
                yield return Building.Solid(l.X + at.X - rr, l.Z + at.Y - rr, l.X + at.X + rr, l.Z + at.Y + rr, l.Base, ground + h + (h > 5 ? 1.0f : h > 3 ? 0.8f : 0));
            }
        }
    }

    protected override void Populate(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        // Seeding from the cell hash gives each 80-unit cell the same trees on every build.
        var rng = new Random((int)Noise.Hash(seed + 5, cx, cz));
        for (int i = 0; i < 40; i++)
        {
            float x = cx * 80f + rng.NextSingle() * 80f, z = cz * 80f + rng.NextSingle() * 80f;
            // The chance of keeping a point is (Forest - 0.42) * 3: zero at or below 0.42, 0.54 at
            // 0.6, and under 0.84 at the maximum density.
            if (rng.NextSingle() > (Forest(x, z) - 0.42f) * 3) continue;
            // No trees within 95 units of the centre, outside the bank.
            if (new Vector2(x, z).Length() < MoorSites.BankRadius + 40) continue;
            if (World.Blocked(buildings, x, z, 3)) continue;
            // About 35% round trees, the rest cypresses.
            trees.Add(MakeTree(rng, rng.NextDouble() < 0.35 ? TreeKind.Round : TreeKind.Cypress, x, z));
        }
    }

    public override IReadOnlyList<Cloud> Clouds => clouds.Value;

    private static Cloud[] MakeClouds(int seed)
    {
        var rng = new Random(seed + 606);
        var list = new List<Cloud>();
        for (int i = 0; i < 40; i++)
            list.Add(new Cloud(
                new Vector3(-3000 + rng.NextSingle() * 6000, 150 + rng.NextSingle() * 60, -3000 + rng.NextSingle() * 6000),
                90 + rng.NextSingle() * 80, rng.Next()));
        return list.ToArray();
    }
}

public static class Noise
{
    public static uint Hash(int seed, int x, int z)
    {
        // Products and shifts wrap in 32 bits inside unchecked; the seed and both coordinates all
        // feed the mix.
        unchecked
        {
            uint h = (uint)(seed * (int)0x9E3779B1);
            h ^= (uint)(x * (int)0x85EBCA6B); h = (h << 13) | (h >> 19);
            h ^= (uint)(z * (int)0xC2B2AE35);
            h *= 0x27D4EB2F; h ^= h >> 15; h *= 0x85EBCA6B; h ^= h >> 13; h *= 0xC2B2AE35; h ^= h >> 16;
            return h;
        }
    }

    /// <summary>
    /// The low 24 bits over 2^24 give a value in [0, 1).
    /// </summary>
    public static float Hash01(int seed, int x, int z) => (Hash(seed, x, z) & 0xFFFFFF) / (float)0x1000000;

    public static float Value(int seed, float x, float z)
    {
        // Floor rather than truncation sends negatives to the lower cell: -0.3 gives cell -1 with
        // fraction 0.7.
        int xi = (int)MathF.Floor(x), zi = (int)MathF.Floor(z);
        float fx = x - xi, fz = z - zi;
        // Smoothstep weights keep the noise continuous and flat-sloped at cell corners.
        float u = fx * fx * (3 - 2 * fx), v = fz * fz * (3 - 2 * fz);
        float a = Hash01(seed, xi, zi), b = Hash01(seed, xi + 1, zi), c = Hash01(seed, xi, zi + 1), d = Hash01(seed, xi + 1, zi + 1);
        // An expanded bilinear blend of the four corners: u = v = 0 returns a, and u = v = 1
        // returns d.
        return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
    }

    public static float Fbm(int seed, float x, float z, int octaves)
    {
        float sum = 0, amp = 0.5f, norm = 0, freq = 1;
        // Each octave halves the amplitude, multiplies the frequency by 2.03 and offsets the seed
        // by 101; dividing by norm (0.875 for three octaves) keeps the result in [0, 1).
        for (int o = 0; o < octaves; o++) { sum += amp * Value(seed + o * 101, x * freq, z * freq); norm += amp; amp *= 0.5f; freq *= 2.03f; }
        return sum / norm;
    }

    /// <summary>
    /// Edges may be reversed for a falling ramp; x is clamped into the 0 to 1 range before easing.
    /// </summary>
    public static float Smooth(float edge0, float edge1, float x) { float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1); return t * t * (3 - 2 * t); }
    /// <summary>
    /// t is not clamped, so values outside 0 to 1 extrapolate.
    /// </summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}

public static class ParisSites
{
    public const float SeineHalfWidth = 45f;
    public const float CiteRadius = 70f;
    public const float EiffelHalfBase = 31f;
    public const float EiffelHeight = 165f;
    public const float EiffelFirstPlatform = 29f;
    public const float ArcWidth = 23f;
    public const float ArcDepth = 12f;
    public const float ArcHeight = 25f;
    public const float MontmartreHeight = 55f;
    public const float MontmartreRadius = 420f;

    /// <summary>
    /// Points ordered with x falling from 2400 to -2600.
    /// </summary>
    public static readonly Vector2[] Seine =
    {
        new(2400, 500), new(1500, 300), new(900, 120), new(400, 40), new(-200, -60),
        new(-700, -120), new(-1200, 0), new(-1600, 150), new(-2000, 380), new(-2600, 600),
    };

    public static readonly Vector2 Cite = new(620, 95);
    /// <summary>
    /// 40 units along x from the Cite centre, well inside CiteRadius.
    /// </summary>
    public static readonly Vector2 NotreDame = new(660, 95);
    public static readonly Vector2 EiffelTower = new(-1600, 330);
    public static readonly (float, float, float, float) ChampDeMars = (-1640, 380, -1240, 560);
    public static readonly Vector2 ArcDeTriomphe = new(-1500, -900);
    public static readonly Vector2 Louvre = new(-60, -180);
    public static readonly Vector2 LouvrePyramid = new(-60, -165);
    public static readonly (float, float, float, float) Tuileries = (-620, -230, -160, -150);
    public static readonly Vector2 Montmartre = new(200, -1800);
    public static readonly Vector2 SacreCoeur = new(200, -1830);

    /// <summary>
    /// The ninth point equals EiffelTower and carries the smallest number, 14.
    /// </summary>
    public static readonly (Vector2, float)[] ChaseRoute =
    {
        (new Vector2(150, -20), 22), (new Vector2(-400, -110), 24), (new Vector2(-900, -300), 30),
        (new Vector2(-1380, -840), 36), (new Vector2(-1540, -1000), 36), (new Vector2(-1650, -880), 36),
        (new Vector2(-1560, -650), 30), (new Vector2(-1620, 0), 22), (new Vector2(-1600, 330), 14),
        (new Vector2(-1590, 700), 24), (new Vector2(-1100, 750), 30), (new Vector2(-500, 300), 34),
        (new Vector2(-100, -600), 40), (new Vector2(150, -1350), 50), (new Vector2(200, -1750), 30),
    };

    public static readonly Vector2 Arrival = new(860, 140);
}
