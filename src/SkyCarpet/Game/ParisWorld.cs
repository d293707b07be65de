using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// Paris at dusk: the Seine winding through low Haussmann blocks and parting round the Île de la
/// Cité, Montmartre to the north, and the Eiffel Tower, the Arc de Triomphe, Notre-Dame, the
/// Louvre and the Sacré-Cœur.
/// </summary>
public sealed class ParisWorld : World
{
    private const float WaterLine = 0.3f;
    private const float CityLevel = 5;      // the quays stand this high over the river
    private const float ArmWidth = 30;      // each arm of the river beside the Cité
    private const float QuayWidth = 20;
    private const float LowRoute = 34;      // a leg of the thief's route lower than this over the ground keeps blocks away

    private static readonly Surface[] Walls = [Surface.Limestone, Surface.Limestone, Surface.WallSandstone];

    private readonly Lazy<Cloud[]> clouds;
    private readonly Lazy<Vector3[]> lights;

    public ParisWorld(int seed) : base(seed)
    {
        clouds = new Lazy<Cloud[]>(() => MakeClouds(seed));
        // Deferred, because lamp placement samples the terrain through Barren and Height.
        lights = new Lazy<Vector3[]>(QuayLamps);
    }

    public override Region Region => Region.Paris;

    /// <summary>Half-width of the tower's square section a height above its foot: 31 m at the foot, curving in to about 1 m at the pinnacle.</summary>
    public static float EiffelProfile(float height) => ParisSites.EiffelHalfBase * MathF.Exp(-height / 45.5f);

    private float N(int salt, float x, float z, float scale) => Noise.Fbm(seed + salt, x / scale, z / scale, 2) - 0.5f;

    /// <summary>Distance to the Seine's line; its first and last reaches run on off the map.</summary>
    private static float SeineDistance(Vector2 p)
    {
        var s = ParisSites.Seine;
        float best = float.MaxValue;
        for (int i = 0; i + 1 < s.Length; i++)
        {
            var d = s[i + 1] - s[i];
            // The first segment runs on backward without limit and the last runs on forward.
            // Middle segments clamp to their ends.
            float t = Math.Clamp(Vector2.Dot(p - s[i], d) / d.LengthSquared(), i == 0 ? float.NegativeInfinity : 0, i + 2 == s.Length ? float.PositiveInfinity : 1);
            best = MathF.Min(best, Vector2.Distance(p, s[i] + d * t));
        }

        return best;
    }

    /// <summary>Metres inside the Cité's shore: an oval stretched along the river.</summary>
    private static float Cite(Vector2 p) => ParisSites.CiteRadius - ((p - ParisSites.Cite) * new Vector2(1 / 1.6f, 1)).Length();

    /// <summary>Signed metres from the river's edge, negative in the water. The river parts round the Cité.</summary>
    private static float Shore(float x, float z)
    {
        var p = new Vector2(x, z);
        float cite = Cite(p);
        // Within ArmWidth of the Cité's shore it is always water, and Max then makes the Cité
        // itself land. For example, 10 m off the Cité gives at most -10.
        return MathF.Max(MathF.Min(SeineDistance(p) - ParisSites.SeineHalfWidth, -cite - ArmWidth), cite);
    }

    /// <summary>Unclamped ground: low city ground and Montmartre, falling at the quay walls to the river bed.</summary>
    private float Raw(float x, float z)
    {
        float shore = Shore(x, z);
        // More than 10 m into the river, the bed is a flat -3.
        if (shore < -10) return -3;
        float hill = Vector2.Distance(new Vector2(x, z), ParisSites.Montmartre);
        float ground = CityLevel + N(7, x, z, 300) * 3
            + ParisSites.MontmartreHeight * Noise.Smooth(ParisSites.MontmartreRadius, ParisSites.MontmartreRadius * 0.2f, hill);
        // The ground climbs from -3 at 6 m out to full height at 2 m in, which makes a steep quay
        // wall.
        return Noise.Lerp(-3, ground, Noise.Smooth(-6, 2, shore));
    }

    public override float Height(float x, float z) => MathF.Max(Raw(x, z), 0);

    public override bool Barren(float x, float z) => Raw(x, z) < WaterLine;

    /// <summary>
    /// The rectangle is ordered as (minX, minZ, maxX, maxZ), with strict bounds.
    /// </summary>
    private static bool Inside((float, float, float, float) r, float x, float z) =>
        x > r.Item1 && x < r.Item3 && z > r.Item2 && z < r.Item4;

    /// <summary>The Champ de Mars, the Tuileries and the gardens on the top of Montmartre.</summary>
    private static bool Park(float x, float z) =>
        Inside(ParisSites.ChampDeMars, x, z) || Inside(ParisSites.Tuileries, x, z)
        || Vector2.Distance(new Vector2(x, z), ParisSites.SacreCoeur) < 110;

    /// <summary>True within 20 m of a leg of the thief's route that flies low enough to clip the roofs.</summary>
    private bool UnderRoute(float x, float z)
    {
        var p = new Vector2(x, z);
        var r = ParisSites.ChaseRoute;
        for (int i = 0; i + 1 < r.Length; i++)
        {
            // Each route point pairs a map position with an altitude above the ground beneath it.
            var ((a, la), (b, lb)) = (r[i], r[i + 1]);
            float t = Math.Clamp(Vector2.Dot(p - a, b - a) / (b - a).LengthSquared(), 0, 1);
            var q = Vector2.Lerp(a, b, t);
            // The flight height is interpolated between the legs' ends and measured against the
            // ground under the nearest point on the leg.
            if (Vector2.Distance(p, q) < 20
                && MathHelper.Lerp(Height(a.X, a.Y) + la, Height(b.X, b.Y) + lb, t) - Height(q.X, q.Y) < LowRoute) return true;
        }

        return false;
    }

    /// <summary>Blocks stand off the quays, the parks, the squares round the monuments and the thief's low route.</summary>
    public override float CityMask(float x, float z) =>
        Shore(x, z) < QuayWidth || Park(x, z) || UnderRoute(x, z)
        || Landmarks.Any(l => MathF.Abs(x - l.X) < l.Width / 2 + 30 && MathF.Abs(z - l.Z) < l.Depth / 2 + 30) ? 0 : 1;

    public override float Forest(float x, float z) => Park(x, z) ? 0.45f : 0.2f;

    public override float Downtown(float x, float z) => 0.2f;

    /// <summary>Haussmann blocks are all much of a height: five to seven floors.</summary>
    public override float FarBlockHeight(float x, float z, float hash) => FloorHeight * (5 + 2 * hash);

    public override Surface GroundAt(float x, float z, float normalY)
    {
        if (Raw(x, z) < WaterLine) return Surface.Water;
        if (Shore(x, z) < QuayWidth) return Surface.Stone;
        // Most of the park ground is snow, with grass only where the noise passes 0.7.
        if (Park(x, z)) return Noise.Value(seed + 9, x / 30, z / 30) > 0.7f ? Surface.Grass : Surface.Snow;
        if (CityMask(x, z) > 0.5f) return IsStreet(x, z) ? Surface.Street : Surface.Courtyard;
        return Surface.Marble;
    }

    protected override Landmark[] PlaceLandmarks()
    {
        var list = new List<Landmark>();
        float eiffel = 2 * ParisSites.EiffelHalfBase;
        Place(list, LandmarkKind.EiffelTower, ParisSites.EiffelTower, eiffel, eiffel, ParisSites.EiffelHeight);
        Place(list, LandmarkKind.ArcDeTriomphe, ParisSites.ArcDeTriomphe, ParisSites.ArcWidth, ParisSites.ArcDepth, ParisSites.ArcHeight);
        Place(list, LandmarkKind.NotreDame, ParisSites.NotreDame, 60, 24, 46);
        Place(list, LandmarkKind.Louvre, ParisSites.Louvre, 140, 110, 18);
        Place(list, LandmarkKind.SacreCoeur, ParisSites.SacreCoeur, 30, 36, 43);
        return [.. list];
    }

    protected override IEnumerable<Building> Solids(Landmark l)
    {
        float x0 = l.X - l.Width / 2, x1 = l.X + l.Width / 2;
        float z0 = l.Z - l.Depth / 2, z1 = l.Z + l.Depth / 2;
        float foot = l.Base + 1.5f;
        switch (l.Kind)
        {
            case LandmarkKind.EiffelTower:
                // Each leg in four pieces up to the first platform, the arch between them left open...
                float first = ParisSites.EiffelFirstPlatform;
                // These are the leg pieces of each quarter up to the first platform. The lower two
                // are padded 4.2 m and the upper two 3.2 m.
                foreach (var (f, r) in new[] { (0f, 4.2f), (0.25f, 4.2f), (0.5f, 3.2f), (0.75f, 3.2f) })
                    foreach (var (sx, sz) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                    {
                        // a is the leg's inner edge at the piece's top and b its outer edge at its
                        // bottom. The space inside a between the legs stays open.
                        float lo = f * first, hi = lo + first / 4, a = EiffelProfile(hi) - r, b = EiffelProfile(lo) + r;
                        // Min and Max order the edges whichever quadrant the signs select.
                        yield return Building.Solid(l.X + MathF.Min(sx * a, sx * b), l.Z + MathF.Min(sz * a, sz * b),
                            l.X + MathF.Max(sx * a, sx * b), l.Z + MathF.Max(sz * a, sz * b), lo == 0 ? l.Base : foot + lo, foot + hi);
                    }
                // ...then the platforms and the cage above them, narrowing with the legs.
                float[] stops = [first, 42, 58, 80, 100, 120, 138, 152, ParisSites.EiffelHeight];
                for (int k = 0; k + 1 < stops.Length; k++)
                {
                    // Each band uses the profile at its lower stop plus 2 m, the widest point of
                    // that band.
                    float hw = EiffelProfile(stops[k]) + 2;
                    yield return Building.Solid(l.X - hw, l.Z - hw, l.X + hw, l.Z + hw, foot + stops[k], foot + stops[k + 1]);
                }
                break;
            case LandmarkKind.ArcDeTriomphe:
                // Two piers beside the opening, and the vault and attic over it.
                float springing = foot + 15;
                // The piers leave a 7.2 m opening, and the vault springs 15 m above the foot.
                yield return Building.Solid(x0, z0, l.X - 3.6f, z1, l.Base, springing);
                yield return Building.Solid(l.X + 3.6f, z0, x1, z1, l.Base, springing);
                yield return Building.Solid(x0, z0, x1, z1, springing, l.Top);
                break;
            case LandmarkKind.NotreDame:
                // The west front and its towers, the nave under its roof, and the spire.
                yield return Building.Solid(x0, z0, x0 + 10, z1, l.Base, foot + 34);
                yield return Building.Solid(x0 + 10, l.Z - 9.5f, x1, l.Z + 9.5f, l.Base, foot + 26);
                yield return Building.Solid(l.X + 6.6f, l.Z - 1.4f, l.X + 9.4f, l.Z + 1.4f, foot + 26, foot + 46);
                break;
            case LandmarkKind.Louvre:
                // The cross wing at the east end, the two long wings, and the pyramid in the court.
                yield return Building.Solid(x1 - 20, z0, x1, z1, l.Base, l.Top);
                yield return Building.Solid(x0, z0, x1 - 20, z0 + 18, l.Base, l.Top);
                yield return Building.Solid(x0, z1 - 18, x1 - 20, z1, l.Base, l.Top);
                var py = ParisSites.LouvrePyramid;
                yield return Building.Solid(py.X - 6, py.Y - 6, py.X + 6, py.Y + 6, l.Base, foot + 5);
                break;
            case LandmarkKind.SacreCoeur:
                // The body, the drum and dome over it, and the front tower.
                yield return Building.Solid(x0, z0, x1, z1, l.Base, foot + 22);
                yield return Building.Solid(l.X - 8.6f, l.Z - 8.6f, l.X + 8.6f, l.Z + 8.6f, foot + 22, foot + 36);
                yield return Building.Solid(l.X - 3, l.Z - 3, l.X + 3, l.Z + 3, foot + 36, l.Top);
                yield return Building.Solid(l.X - 4, z0 - 6, l.X + 4, z0 + 2, foot + 22, foot + 38);
                break;
        }
    }

    protected override void Populate(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        // Two by two blocks a chunk, each built only where all of it lies in the city.
        for (int a = 0; a < 2; a++)
            for (int b = 0; b < 2; b++)
            {
                int bx = cx * 2 + a, bz = cz * 2 + b;
                float x0 = bx * BlockPitch + StreetWidth, z0 = bz * BlockPitch + StreetWidth;
                // Because the mask is 0 or 1, all four corners and the centre are sampled, so a
                // block is not built half onto a quay or park.
                if (new[] { (x0, z0), (x0 + Plot, z0), (x0, z0 + Plot), (x0 + Plot, z0 + Plot), (x0 + Plot / 2, z0 + Plot / 2) }
                    .All(c => CityMask(c.Item1, c.Item2) > 0.5f))
                    HaussmannBlock(new Random((int)Noise.Hash(seed + 77, bx, bz)), x0, z0, buildings);
            }

        Trees(cx, cz, buildings, trees);
    }

    /// <summary>A row of stone buildings along each street side of the block, a courtyard between them.</summary>
    private void HaussmannBlock(Random rng, float x0, float z0, List<Building> buildings)
    {
        // Two rows 12 m deep, at the block's front and back edges.
        foreach (float z in new[] { z0, z0 + Plot - 12 })
        {
            for (float x = x0, w; x < x0 + Plot - 1; x += w)
            {
                w = 8 + rng.NextSingle() * 6;
                // When less than 6 m would be left, this building stretches to the block's end, so
                // no sliver is left over.
                if (x + w > x0 + Plot - 6) w = x0 + Plot - x;
                var (ground, top) = GroundRange(x, z, x + w, z + 12);
                int floors = 5 + rng.Next(3);
                bool hip = rng.NextDouble() < 0.6;
                buildings.Add(new Building(BuildingKind.House, x, z, x + w, z + 12, ground - 1.5f, top + floors * FloorHeight, floors,
                    hip ? RoofKind.Hip : RoofKind.Flat, hip ? 3.5f : 0.45f, Walls[rng.Next(Walls.Length)], Surface.RoofSlate, BuildingStyle.Haussmann));
            }
        }
    }

    /// <summary>Bare winter trees in the parks and along the quays.</summary>
    private void Trees(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        var rng = new Random((int)Noise.Hash(seed + 5, cx, cz));
        for (int i = 0; i < 40; i++)
        {
            float x = cx * ChunkSize + rng.NextSingle() * ChunkSize, z = cz * ChunkSize + rng.NextSingle() * ChunkSize;
            // Trees grow in a band 8 to 14 m from the river's edge with chance 0.6, or in parks
            // with chance 0.3.
            float shore = Shore(x, z), chance = shore > 8 && shore < 14 ? 0.6f : Park(x, z) ? 0.3f : 0;
            if (rng.NextSingle() >= chance || Blocked(buildings, x, z, 3)) continue;
            trees.Add(MakeTree(rng, TreeKind.Bare, x, z));
        }
    }

    /// <summary>Lamps along both quays of the Seine.</summary>
    public override IReadOnlyList<Vector3> Lights => lights.Value;

    private Vector3[] QuayLamps()
    {
        var list = new List<Vector3>();
        var s = ParisSites.Seine;
        for (int i = 0; i + 1 < s.Length; i++)
        {
            var d = s[i + 1] - s[i];
            var side = Vector2.Normalize(new Vector2(-d.Y, d.X)) * (ParisSites.SeineHalfWidth + 4);
            // There is a lamp every 40 m per segment on both banks, so a 200 m segment gets five
            // each side. Points over water are dropped.
            for (float t = 0; t < 1; t += 40 / d.Length())
                foreach (var p in new[] { s[i] + d * t + side, s[i] + d * t - side })
                    if (!Barren(p.X, p.Y)) list.Add(new Vector3(p.X, Height(p.X, p.Y) + 4.5f, p.Y));
        }

        return [.. list];
    }

    /// <summary>Snow clouds, well above the tower's tip.</summary>
    public override IReadOnlyList<Cloud> Clouds => clouds.Value;

    private static Cloud[] MakeClouds(int seed)
    {
        var rng = new Random(seed + 707);
        var list = new List<Cloud>();
        for (int i = 0; i < 30; i++)
            list.Add(new Cloud(
                new Vector3(-3000 + rng.NextSingle() * 6000, 220 + rng.NextSingle() * 60, -3000 + rng.NextSingle() * 6000),
                80 + rng.NextSingle() * 70, rng.Next()));
        return [.. list];
    }
}
