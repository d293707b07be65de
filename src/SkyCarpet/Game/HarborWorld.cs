/*
 * Builds a harbor world from a signed land-distance field: straight and noise-bent shorelines plus
 * disc islands are merged with max into one distance, which Raw turns into ground height. That
 * height drives Height, Barren, GroundAt and tree placement, while Land also sets where the city
 * may grow. HarborSites supplies the fixed coordinates and sizes that landmark layout, solids and
 * clear zones all read. PlaceLandmarks lays out the statue, Ellis Island, One WTC, two bridge
 * towers and nine deck spans, and Solids expands each into collision boxes. Populate fills each
 * chunk with four seeded city blocks, then scatters trees around them, and clouds are made once
 * per world from the seed.
 */
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// Fixed sites of the New York Harbor world: the islands, the Battery, One WTC and the Brooklyn
/// Bridge spanning the East River.
/// </summary>
public static class HarborSites
{
    public const float LibertyIslandRadius = 80;
    public const float FortRadius = 24;
    public const float FortHeight = 7;
    public const float PedestalBase = 16;
    public const float PedestalTop = 11;
    public const float PedestalHeight = 24;
    public const float StatueHeight = 24;
    public const float EllisIslandRadius = 85;
    public const float GovernorsIslandRadius = 180;
    public const float OneWtcBase = 24;
    public const float OneWtcHeight = 190;
    public const float BrooklynZ = -1350;
    public const float ManhattanTowerX = 1450, BrooklynTowerX = 1693;
    public const float BrooklynWestEnd = 1300, BrooklynEastEnd = 1850;
    public const float BrooklynDeckTop = 22, BrooklynDeckDepth = 3, BrooklynHalfWidth = 9, BrooklynTowerTop = 46;
    public const float BrooklynCableZ = 7;

    /// <summary>Height of the main cables above the water: from the towers' tops (43) sagging to 26 at midspan, and falling toward 24 at the bridge's ends.</summary>
    public static float BrooklynCable(float x)
    {
        // Between the towers the cable is a parabola: the midpoint 1571.5 gives f = 0 and height
        // 26, and either tower gives f = ±1 and height 43.
        if (x >= ManhattanTowerX && x <= BrooklynTowerX)
        {
            float m = (ManhattanTowerX + BrooklynTowerX) / 2, span = (BrooklynTowerX - ManhattanTowerX) / 2;
            float f = (x - m) / span;
            return 26 + 17 * f * f;
        }
        // Outside the towers, f2 runs from 0 at the nearer tower to 1 at that side's bridge end
        // and is clamped beyond it. For x = 1375, f2 = (1375 − 1450) / (1300 − 1450) = 0.5, so the
        // lerp gives 33.5, the sine dip subtracts its full 5, and the cable sits at 28.5.
        var a = x < ManhattanTowerX ? ManhattanTowerX : BrooklynTowerX;
        var e = x < ManhattanTowerX ? BrooklynWestEnd : BrooklynEastEnd;
        var f2 = System.Math.Clamp((x - a) / (e - a), 0, 1);
        return MathHelper.Lerp(43, 24, f2) - System.MathF.Sin(f2 * System.MathF.PI) * 5;
    }

    public static readonly Vector2 Statue = new(0, 0);
    /// <summary>The torch above the statue's raised arm.</summary>
    public static readonly Vector3 Torch = new(-3.2f, 54.5f, 0.6f);
    public static readonly Vector2 EllisIsland = new(-150, -330);
    public static readonly Vector2 GovernorsIsland = new(1150, -450);
    public static readonly Vector2 Battery = new(1000, -1050);
    /// <summary>The green at Battery Park's center.</summary>
    public static readonly Vector2 BatteryLawn = new(985, -1010);
    public static readonly Vector2 OneWtc = new(1080, -1480);
    public static readonly Vector2 Downtown = new(1180, -1500);
    public static readonly Vector2 Arrival = new(120, 1100);
}

public sealed class HarborWorld : World
{
    /// <summary>
    /// Raw heights below this count as water, for Barren and for GroundAt alike.
    /// </summary>
    private const float WaterLine = 0.30f;

    public HarborWorld(int seed) : base(seed)
    {
        // Cloud generation waits until Clouds is first read, then runs once with the constructor's
        // seed.
        clouds = new System.Lazy<Cloud[]>(() => MakeClouds(seed));
    }
    private const float ShoreRise = 35;
    public const float BrooklynArchTop = 33;

    public override Region Region => Region.Harbor;

    /// <summary>
    /// Each salt shifts the noise seed, so every use samples an independent field; the 0.5 shift
    /// centers the result around zero.
    /// </summary>
    private float N(int salt, float x, float z, float scale) => Noise.Fbm(seed + salt, x / scale, z / scale, 2) - 0.5f;

    /// <summary>The island's shorelines, tilted so the island widens as z falls.</summary>
    private static float ManhattanWest(float z) => 850 + 0.3f * (-1000 - z);
    /// <summary>
    /// Both shores slant east as z falls: at z = −2000 the west shore is at 1150 and the east shore
    /// at 1700, so the strip is 550 wide there against 400 at z = −1000.
    /// </summary>
    private static float ManhattanEast(float z) => 1250 + 0.45f * (-1000 - z);

    /// <summary>Signed distance into land: negative is sea.</summary>
    private float Land(float x, float z)
    {
        var p = new Vector2(x, z);
        // Min intersects the strip between the shores with the region past z ≈ −950, whose edge
        // noise bends by up to about ±20; max then unions in a 260-radius disc around a point
        // offset from the Battery.
        float mainland = MathF.Max(MathF.Min(MathF.Min(x - ManhattanWest(z), ManhattanEast(z) - x), -950 - z + N(1, x, z, 200) * 40), 260 - Vector2.Distance(p, HarborSites.Battery + new Vector2(80, -120)));
        float queens = -700 + N(2, x, z, 500) * 120 - x;
        // Land east of a line that passes x = 1730 at z = −1500 and moves 0.2 east per unit of z,
        // with noise wobble.
        float brooklyn = x - (1730 + 0.20f * (z + 1500) + N(3, x, z, 400) * 60);
        float manhattanS = z - (2700 + N(4, x, z, 800) * 200);
        float libIsland = HarborSites.LibertyIslandRadius - Vector2.Distance(p, HarborSites.Statue);
        float ellisIsland = HarborSites.EllisIslandRadius - Vector2.Distance(p, HarborSites.EllisIsland);
        // The island's radius swells or shrinks by up to about 15% with noise, so its shore is
        // irregular.
        float govsIsland = HarborSites.GovernorsIslandRadius * (1 + N(5, x, z, 200) * 0.3f) - Vector2.Distance(p, HarborSites.GovernorsIsland);
        // Max over all parts means a point is land if any part claims it, and the distance is the
        // deepest such claim.
        return MathF.Max(MathF.Max(MathF.Max(mainland, queens), MathF.Max(brooklyn, manhattanS)), MathF.Max(MathF.Max(libIsland, ellisIsland), govsIsland));
    }

    /// <summary>Unclamped ground: dips below the water where the harbor and the rivers lie.</summary>
    private float Raw(float x, float z)
    {
        float land = Land(x, z);
        // More than 40 into the sea, the noise is skipped and a flat seabed is returned.
        if (land < -40) return -3; // open sea
        float ground = 3 + MathF.Max(0, N(7, x, z, 500) + 0.2f) * 10 + N(8, x, z, 60) * 1.5f;
        // A rise of land in the far corner of the mainland.
        ground += Noise.Smooth(-1500, -2600, z) * Noise.Smooth(-800, -1400, x) * 15f * 3f;
        // The blend weight rises from 0 at 8 into the sea to 1 at ShoreRise inland, so terrain
        // slopes from the seabed up to full ground height.
        ground = Noise.Lerp(-3, ground, Noise.Smooth(-8, ShoreRise, land));
        return ground;
    }

    /// <summary>Ground height, clamped at zero.</summary>
    public override float Height(float x, float z) => MathF.Max(Raw(x, z), 0);

    /// <summary>Nothing stands on the water.</summary>
    public override bool Barren(float x, float z) => Raw(x, z) < WaterLine;

    /// <summary>
    /// The 30 margin widens each island test past its land radius, so the shore and nearby water
    /// are included.
    /// </summary>
    private static bool OnIsland(float x, float z, Vector2 c, float r) => Vector2.Distance(new Vector2(x, z), c) < r + 30;

    public override float CityMask(float x, float z)
    {
        // Islands and the area near the Battery get no city; elsewhere density rises with distance
        // inland, from nothing at 20 to full at 60.
        if (OnIsland(x, z, HarborSites.Statue, HarborSites.LibertyIslandRadius) || OnIsland(x, z, HarborSites.EllisIsland, HarborSites.EllisIslandRadius) || OnIsland(x, z, HarborSites.GovernorsIsland, HarborSites.GovernorsIslandRadius)) return 0;
        if (Vector2.Distance(new Vector2(x, z), HarborSites.Battery) < 150) return 0;
        return Noise.Smooth(20, 60, Land(x, z));
    }

    public override float Forest(float x, float z)
    {
        float n = Noise.Fbm(seed + 31, x / 160, z / 160, 2) * 0.3f;
        // Governors Island starts at 0.45 against 0.2 elsewhere; Trees needs values above 0.42
        // before any chance is positive.
        return OnIsland(x, z, HarborSites.GovernorsIsland, HarborSites.GovernorsIslandRadius) ? 0.45f + n : 0.2f + n;
    }

    /// <summary>Closeness to the downtown core: 1 at its center, fading to 0 past 900m.</summary>
    public override float Downtown(float x, float z) => 1 - Noise.Smooth(200, 900, Vector2.Distance(new Vector2(x, z), HarborSites.Downtown));

    /// <summary>Far-field block heights, rising toward downtown.</summary>
    public override float FarBlockHeight(float x, float z, float hash)
    {
        float d = Downtown(x, z);
        // At the core (d = 1) with hash 0.5 this gives FloorHeight × 23.5; far out (d = 0) it
        // stays between 3 and 4 floor heights.
        return FloorHeight * (3 + (1 + 40 * d * d) * hash);
    }

    public override Surface GroundAt(float x, float z, float normalY)
    {
        float r = Raw(x, z);
        if (r < WaterLine) return Surface.Water;
        // A stony strip along the shore.
        if (Land(x, z) < 12 && r < 3) return Surface.Stone;
        if (OnIsland(x, z, HarborSites.Statue, HarborSites.LibertyIslandRadius) || OnIsland(x, z, HarborSites.EllisIsland, HarborSites.EllisIslandRadius))
            return Noise.Value(seed + 9, x / 12, z / 12) > 0.35f ? Surface.Grass : Surface.Courtyard;
        if (CityMask(x, z) > 0.5f)
            return IsStreet(x, z) ? Surface.Asphalt : Surface.Courtyard;
        return Noise.Value(seed + 9, x / 40, z / 40) > 0.55f ? Surface.GrassDark : Surface.Grass;
    }

    protected override Landmark[] PlaceLandmarks()
    {
        var list = new System.Collections.Generic.List<Landmark>();
        // The statue stands on the lowest ground under its footprint.
        float feet = GroundRange(-24, -24, 24, 24).min, pedestal = HarborSites.PedestalHeight + HarborSites.FortHeight;
        list.Add(new Landmark(LandmarkKind.Liberty, HarborSites.Statue.X, HarborSites.Statue.Y, feet - 1.5f, 48, 48, pedestal + HarborSites.StatueHeight + 1.5f));
        Place(list, LandmarkKind.EllisIsland, HarborSites.EllisIsland, 70, 10 * 2.6f, 22, 1.5f);
        Place(list, LandmarkKind.OneWtc, HarborSites.OneWtc, HarborSites.OneWtcBase, HarborSites.OneWtcBase, HarborSites.OneWtcHeight, 1.5f);
        // Both tower landmarks start at −4, below the waterline.
        foreach (float tx in new[] { HarborSites.ManhattanTowerX, HarborSites.BrooklynTowerX })
            list.Add(new Landmark(LandmarkKind.BrooklynTower, tx, HarborSites.BrooklynZ, -4, 10, 24, HarborSites.BrooklynTowerTop + 4));
        // The deck, in nine spans from end to end.
        const int spans = 9;
        // 550 of deck split nine ways gives spans of about 61.1; each x0 and x1 comes from i
        // directly, so neighbours share exact edges.
        float span = HarborSites.BrooklynEastEnd - HarborSites.BrooklynWestEnd;
        for (int i = 0; i < spans; i++)
        {
            float x0 = HarborSites.BrooklynWestEnd + span * i / spans, x1 = HarborSites.BrooklynWestEnd + span * (i + 1) / spans;
            list.Add(new Landmark(LandmarkKind.BrooklynSpan, (x0 + x1) / 2, HarborSites.BrooklynZ, HarborSites.BrooklynDeckTop - HarborSites.BrooklynDeckDepth, x1 - x0, HarborSites.BrooklynHalfWidth * 2, HarborSites.BrooklynDeckDepth));
        }
        return list.ToArray();
    }

    protected override System.Collections.Generic.IEnumerable<Building> Solids(Landmark l)
    {
        // Bounds come from the landmark's center and full width and depth.
        float x0 = l.X - l.Width / 2, x1 = l.X + l.Width / 2, z0 = l.Z - l.Depth / 2, z1 = l.Z + l.Depth / 2;
        switch (l.Kind)
        {
            case LandmarkKind.Liberty:
                // Adding back the 1.5 sunk in PlaceLandmarks recovers the ground height, and the
                // fort rises 7 above it.
                float ground = l.Base + 1.5f + HarborSites.FortHeight;
                float pedestal = ground + HarborSites.PedestalHeight;
                // The fort the pedestal stands on.
                yield return Building.Solid(l.X - 16.8f, l.Z - 16.8f, l.X + 16.8f, l.Z + 16.8f, l.Base, ground);
                // The pedestal, from the ground up to its top.
                float h = HarborSites.PedestalBase / 2;
                // The pedestal starts at the landmark base, so it overlaps the fort box rather
                // than resting on it.
                yield return Building.Solid(l.X - h, l.Z - h, l.X + h, l.Z + h, l.Base, pedestal);
                // The statue's core above the pedestal.
                float b = 3.5f;
                // The solid core stops 7 short of the statue's full height.
                yield return Building.Solid(l.X - b, l.Z - b, l.X + b, l.Z + b, pedestal, pedestal + HarborSites.StatueHeight - 7);
                break;
            case LandmarkKind.EllisIsland:
                yield return Building.Solid(x0 + 3, z0 + 3, x1 - 3, z1 - 3, l.Base, l.Base + 16);
                break;
            case LandmarkKind.OneWtc:
                yield return Building.Solid(x0, z0, x1, z1, l.Base, l.Base + 161.5f);
                break;
            case LandmarkKind.BrooklynTower:
                // Three piers per tower, leaving the two roadways open.
                float hw = HarborSites.BrooklynHalfWidth;
                // Outer piers sit just beyond each roadway edge and the middle pier is 3 wide,
                // which leaves the gaps from −hw−0.5 to −1.5 and from 1.5 to hw+0.5 open for the
                // roadways.
                foreach (var (w0, w1) in new[] { (-hw - 5, -hw - 0.5f), (-1.5f, 1.5f), (hw + 0.5f, hw + 5) })
                    yield return Building.Solid(x0, l.Z + w0, x1, l.Z + w1, l.Base, l.Top);
                // Above the arches the tower closes over the roadways.
                yield return Building.Solid(x0, l.Z - hw, x1, l.Z + hw, BrooklynArchTop, l.Top);
                break;
            case LandmarkKind.BrooklynSpan:
                yield return Building.Solid(x0, z0, x1, z1, l.Base, l.Top);
                break;
        }
    }

    protected override void Populate(int cx, int cz, System.Collections.Generic.List<Building> buildings, System.Collections.Generic.List<Tree> trees)
    {
        // Each chunk holds two by two city blocks.
        for (int a = 0; a < 2; a++)
            for (int b = 0; b < 2; b++)
            {
                // Block indices run two per chunk on each axis; the origin skips the street, and
                // adding 16 reaches the center of a 32-wide block.
                int bx = cx * 2 + a, bz = cz * 2 + b;
                float originX = bx * BlockPitch + StreetWidth, originZ = bz * BlockPitch + StreetWidth;
                float blockX = originX + 16, blockZ = originZ + 16;
                // Seeding from the block hash rebuilds the same block every time the chunk is
                // populated.
                var rng = new System.Random((int)Noise.Hash(seed + 77, bx, bz));
                // Keep One WTC's surroundings and the bridge's approach clear.
                if (Kept(blockX, blockZ) || CityMask(blockX, blockZ) < 0.5f) continue;
                // Blocks whose centers score above 0.30 on Downtown get offices; the rest get row
                // houses.
                if (Downtown(blockX, blockZ) > 0.30f) OfficeBlock(rng, originX, originZ, buildings);
                else RowBlock(rng, originX, originZ, buildings, trees);
            }
        Trees(cx, cz, buildings, trees);
    }

    private static bool Kept(float x, float z) =>
        Vector2.Distance(new Vector2(x, z), HarborSites.OneWtc) < 40 || (MathF.Abs(z - HarborSites.BrooklynZ) < 30 && x > 1260 && x < 1890);

    /// <summary>Outside downtown: two rows of row houses facing across the block, plus the odd tree between them.</summary>
    private void RowBlock(System.Random rng, float x0, float z0, System.Collections.Generic.List<Building> buildings, System.Collections.Generic.List<Tree> trees)
    {
        // Row houses are three to five floors.
        foreach (bool north in new[] { true, false })
        {
            // The north row sits on the block's near edge; the south row is 13 deep and ends 0.5
            // short of the far edge.
            float sz = north ? z0 + 0.5f : z0 + 32 - 0.5f - 13f;
            for (float x = x0 + 0.30f; x < x0 + 32 - 6;)
            {
                // Widths are 6.5 to 8, cut to the space left; a leftover under 5.5 ends the row
                // instead of making a sliver house.
                float w = MathF.Min(6.5f + rng.NextSingle() * 1.5f, x0 + 32 - 0.30f - x);
                if (w < 5.5f) break;
                // The lowest ground under the footprint sets the sunk base, and the highest sets
                // where the floors are stacked from, so no side floats.
                var (floor, cornice) = GroundRange(x, sz, x + w, sz + 13);
                int f = 3 + rng.Next(3);
                buildings.Add(new Building(BuildingKind.House, x, sz, x + w, sz + 13, floor - 1.5f, cornice + f * FloorHeight, f, RoofKind.Flat, 0.45f, Brownstones[rng.Next(Brownstones.Length)], Surface.Cornice, BuildingStyle.Victorian));
                // A 0.15 gap separates neighbouring houses.
                x += w + 0.15f;
            }
        }
        if (rng.NextDouble() < 0.5) trees.Add(MakeTree(rng, TreeKind.Round, x0 + 4 + rng.NextSingle() * 24, z0 + 16));
    }

    /// <summary>Downtown: one or two office buildings per block, taller toward the core.</summary>
    private void OfficeBlock(System.Random rng, float x0, float z0, System.Collections.Generic.List<Building> buildings)
    {
        float dense = Downtown(x0 + 16, z0 + 16);
        // A 35% chance splits the block into two 14-wide buildings centred at x0 + 8 and x0 + 24.
        bool split = rng.NextDouble() < 0.35;
        for (int p = 0; p < (split ? 2 : 1); p++)
        {
            float wide = split ? 14 : 29 - rng.NextSingle() * 4, dep = 29 - rng.NextSingle() * 4;
            float cx = split ? x0 + 32 * (p + 0.5f) / 2 : x0 + 16, cz = z0 + 16;
            var (floor, top) = GroundRange(cx - wide / 2, cz - dep / 2, cx + wide / 2, cz + dep / 2);
            // At dense = 1 this gives 18 to 43 floors; at dense = 0.3 only 6 to 8.
            int floors = 5 + (int)(dense * dense * 38 * (0.35f + 0.65f * rng.NextSingle()));
            buildings.Add(new Building(BuildingKind.House, cx - wide / 2, cz - dep / 2, cx + wide / 2, cz + dep / 2, floor - 1.5f, top + floors * FloorHeight, floors, RoofKind.Flat, 0.45f, OfficeWalls[rng.Next(OfficeWalls.Length)], Surface.Concrete, BuildingStyle.Office));
        }
    }

    private void Trees(int cx, int cz, System.Collections.Generic.List<Building> buildings, System.Collections.Generic.List<Tree> trees)
    {
        var rng = new System.Random((int)Noise.Hash(seed + 5, cx, cz));
        for (int i = 0; i < 50; i++)
        {
            float x = cx * ChunkSize + rng.NextSingle() * ChunkSize, z = cz * ChunkSize + rng.NextSingle() * ChunkSize;
            // Chance turns positive only where Forest exceeds 0.42 and reaches 1 at 0.67.
            float chance = (Forest(x, z) - 0.42f) * 4;
            // On Liberty Island, the ring from 30 to 80 around the statue gets a flat 15% chance
            // whatever Forest says.
            if (OnIsland(x, z, HarborSites.Statue, 50) && Vector2.Distance(new Vector2(x, z), HarborSites.Statue) > 30) chance = 0.15f;
            // Points in the city, on ground below 2, or within 3 of a building are skipped.
            if (rng.NextSingle() > chance || CityMask(x, z) > 0.12f || Raw(x, z) < 2 || Blocked(buildings, x, z, 3)) continue;
            trees.Add(MakeTree(rng, rng.NextDouble() < 0.3 ? TreeKind.Cypress : TreeKind.Round, x, z));
        }
    }

    private static readonly Surface[] Brownstones = [Surface.Brownstone, Surface.Brownstone, Surface.Brick, Surface.Brick, Surface.WallSandstone, Surface.Trim];
    private static readonly Surface[] OfficeWalls = [Surface.Concrete, Surface.OfficeTan, Surface.Trim, Surface.Concrete, Surface.GlassBlue];

    public override System.Collections.Generic.IReadOnlyList<Cloud> Clouds => clouds.Value;
    private readonly System.Lazy<Cloud[]> clouds;
    private static Cloud[] MakeClouds(int seed)
    {
        var rng = new System.Random(seed + 505);
        var list = new System.Collections.Generic.List<Cloud>();
        // Keeps drawing until 18 clouds pass; a candidate within 300 of the origin on the ground
        // plane is discarded.
        while (list.Count < 18)
        {
            // Centers span x −2500 to 3000, height 120 to 230, and z −3500 to 2000.
            var c = new Vector3(-2500 + rng.NextSingle() * 5500, 120 + rng.NextSingle() * 110, -3500 + rng.NextSingle() * 5500);
            if (new Vector2(c.X, c.Z).Length() >= 300) list.Add(new Cloud(c, 45 + rng.NextSingle() * 50, rng.Next()));
        }
        return list.ToArray();
    }
}
