using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

// The San Francisco bay. Land is defined up front as one field of
// half-planes and islands with SIGNED distance, so every question about it (is
// this waterline, is it built on, how high is the shore) reads the same
// function.
public sealed class BayWorld : World
{
    /// <summary>
    /// Compared against the unclamped Raw, so ground just above sea level still counts as water and
    /// barren.
    /// </summary>
    const float WaterLine = 0.3f;
    const float ShoreRise = 45f;

    public BayWorld(int seed) : base(seed)
    {
        // Lazy builds the cloud list once, on the first read of Clouds.
        clouds = new Lazy<Cloud[]>(() => MakeClouds(seed));
    }

    public override Region Region => Region.Bay;

    // Each use of the terrain (Fbm) noise is offset by its own salt, or they
    // would all share one macro shape.
    float N(int salt, float x, float z, float scale) =>
        Noise.Fbm(seed + salt, x / scale, z / scale, 2) - 0.5f;

    // Signed distance in metres to the shore (negative = in the water).
    float Land(float x, float z)
    {
        float noise = N(1, x, z, 300f) * 90f;
        float coast = MathHelper.Lerp(-885f, -830f, Noise.Smooth(-1900f, -1500f, x)) + noise;
        float south = 1380f + N(2, x, z, 400f) * 160f;
        float west = -3750f + N(3, x, z, 500f) * 100f;
        // Min is an intersection: a point is land only if it lies on the land side of all three
        // edges.
        float land = MathF.Min(MathF.Min(z - coast, south - x), x - west);

        // The strait: bounded by the -1150 line at a 0.35 slope.
        float y0 = -1600f + N(4, x, z, 300f) * 70f;
        // Positive only where z < y0 and x lies west of an edge that moves 0.35 m east for each
        // metre z falls below y0. At 200 m below y0 that edge is at x = -1150 + 70 = -1080.
        float delta = MathF.Min(y0 - z, (-1150f + 0.35f * (y0 - z)) - x);

        // islands, `max'ed in
        float alcatraz = BaySites.AlcatrazRadius - Vector2.Distance(new Vector2(x, z), BaySites.Alcatraz);
        float angel = BaySites.AngelIslandRadius * (1f + N(5, x, z, 300f) * 0.4f) - Vector2.Distance(new Vector2(x, z), BaySites.AngelIsland);
        // The land beyond the crossing, far to the east.
        float crossing = x - (5400f + N(6, x, z, 900f) * 500f);
        // Max is a union: a point is land if the mainland, the strait shore, either island or the
        // far crossing claims it, and the sign stays right at every boundary.
        return MathF.Max(MathF.Max(MathF.Max(land, delta), MathF.Max(alcatraz, angel)), crossing);
    }

    // Terrain height before clamping. It fades to -3 m on the way into the
    // water, so the `height > 0 = land' rule of the flat worlds keeps holding.
    float Raw(float x, float z)
    {
        float above = Land(x, z);
        // The blend at the end of Raw already gives -3 for anything past -8, so this shortcut
        // changes no result. It must stay below -8 to keep that true.
        if (above < -40f) return -3f; // open water, well out of reach

        var p = new Vector2(x, z);
        float h = 4f + MathF.Max(0f, N(7, x, z, 600f) + 0.15f) * 40f + N(8, x, z, 60f) * 3f;
        foreach (var (at, height, reach) in BaySites.Hills)
        {
            // Full height within a quarter of reach, fading to nothing at reach.
            h += height * Noise.Smooth(reach, reach * 0.25f, Vector2.Distance(p, at));
        }
        float southTowards = Noise.Smooth(-1450f, -1700f, z) * Noise.Smooth(-900f, -1200f, x);
        h += southTowards * (30f + MathF.Max(0f, N(9, x, z, 450f) + 0.3f) * 200f);
        h += 110f * Noise.Smooth(BaySites.AngelIslandRadius, 84f, Vector2.Distance(p, BaySites.AngelIsland));
        h += 20f * Noise.Smooth(BaySites.AlcatrazRadius, 48f, Vector2.Distance(p, BaySites.Alcatraz));
        // The shore of the crossing.
        h += Noise.Smooth(5300f, 6500f, x) * MathF.Max(0f, N(10, x, z, 700f) + 0.35f) * 260f;
        // The weight is 0 at 8 m out to sea and 1 at ShoreRise inland, so the first 45 m of shore
        // is pulled toward -3 and the height crosses WaterLine near the coastline.
        return Noise.Lerp(-3f, h, Noise.Smooth(-8f, ShoreRise, above));
    }

    /// <summary>
    /// Clamping keeps the water surface flat at 0. Barren and GroundAt read the unclamped Raw, so
    /// they still see the seabed under WaterLine.
    /// </summary>
    public override float Height(float x, float z) => MathF.Max(Raw(x, z), 0f);

    public override bool Barren(float x, float z) => Raw(x, z) < WaterLine;

    /// <summary>
    /// The tuple is (minX, minZ, maxX, maxZ), and its edges are exclusive.
    /// </summary>
    static bool Inside((float, float, float, float) r, float x, float z) =>
        x > r.Item1 && x < r.Item3 && z > r.Item2 && z < r.Item4;

    static bool InWoods(float x, float z) => BaySites.Woods.Any(w => Inside(w, x, z));

    public override float CityMask(float x, float z)
    {
        // Nothing is built in the woods, north of z = -1300 or near Alcatraz.
        if (InWoods(x, z) || z < -1300f || Vector2.Distance(new Vector2(x, z), BaySites.Alcatraz) < 300f) return 0f;
        // The city fades in between 25 and 70 m inland, stays 70 m clear of Coit Tower, and leaves
        // 300 m clear around the seventh entry of BaySites.Hills. Reordering that list moves the
        // clearing.
        var p = new Vector2(x, z);
        // A city cannot START at the waterline, and it does not run to the top
        // of a peak either.
        return Noise.Smooth(25f, 70f, Land(x, z))
             * Noise.Smooth(70f, 110f, Vector2.Distance(p, BaySites.CoitTower))
             * Noise.Smooth(300f, 420f, Vector2.Distance(p, BaySites.Hills[6].Item1));
    }

    public override float Forest(float x, float z)
    {
        float n = Noise.Fbm(seed + 31, x / 160f, z / 160f, 2) * 0.3f;
        if (InWoods(x, z)) return 0.48f + n;
        if (Vector2.Distance(new Vector2(x, z), BaySites.AngelIsland) < BaySites.AngelIslandRadius) return 0.42f + n;
        // Same box as the Ocean Beach ground in GroundAt, so change both together.
        if (z < -1500f && x < -900f) return 0.3f + n;
        return 0.2f + n;
    }

    public override float Downtown(float x, float z) =>
        1f - Noise.Smooth(150f, 650f, Vector2.Distance(new Vector2(x, z), BaySites.Downtown));

    // Heights are built from the MEASURED downtown mask.
    public override float FarBlockHeight(float x, float z, float hash)
    {
        float d = Downtown(x, z);
        // With hash 0.5, full downtown (d = 1) gives 2.5 + 23 × 0.5 = 14 floor heights, and d = 0
        // gives 3.
        return FloorHeight * (2.5f + (1f + 22f * d * d) * hash);
    }

    public override Surface GroundAt(float x, float z, float normalY)
    {
        float h = Raw(x, z);
        // The Bay, and the low shore the city meets it on.
        if (h < WaterLine) return Surface.Water;
        if (Land(x, z) < 18f && h < 4f) return Surface.Sand;

        // Checked before the city so the precinct is never cut by streets.
        if (Inside(BaySites.Precinct, x, z))
        {
            return Inside(BaySites.Park, x, z) ? Surface.Grass : Surface.Courtyard;
        }
        if (CityMask(x, z) > 0.5f)
        {
            return IsStreet(x, z) ? Surface.Asphalt : Surface.Grass;
        }

        if (normalY < 0.8f) return Surface.Rock;

        float soil = Noise.Value(seed + 9, x / 40f, z / 40f);
        // Ocean Beach: sea grass over a roll of dirt.
        if (z < -1500f && x < -900f) return soil > 0.45f ? Surface.Dirt : Surface.Meadow;
        return soil > 0.55f ? Surface.Grass : Surface.GrassDark;
    }

    protected override Landmark[] PlaceLandmarks()
    {
        var list = new List<Landmark>();

        // The Golden Gate: two towers, a deck in sixteen short spans, and an
        // anchorage at each landfall.
        foreach (float z in new[] { BaySites.SouthTowerZ, BaySites.NorthTowerZ })
        {
            list.Add(new Landmark(LandmarkKind.BridgeTower, BaySites.BridgeX, z, -4f, 24f, 8f, 119f));
        }
        const float SpanLen = 1050f;
        // 1050 m in 16 spans of 65.625 m. Each span starts where the last one ended, so the deck
        // has no gaps.
        for (int i = 0; i < 16; i++)
        {
            float z0 = BaySites.NorthAnchorZ + SpanLen * i / 16;
            float z1 = BaySites.NorthAnchorZ + SpanLen * (i + 1) / 16;
            list.Add(new Landmark(LandmarkKind.BridgeSpan, BaySites.BridgeX, (z0 + z1) / 2f, BaySites.DeckTop - BaySites.DeckDepth, BaySites.DeckHalfWidth * 2, z1 - z0, BaySites.DeckDepth));
        }
        foreach (float z in new[] { -650f, -1760f })
        {
            // The ground itself, with the anchorage buried a little into it.
            float ground = GroundRange(-2712f, z - 30f, -2688f, z + 30f).Item1;
            // Base and height are chosen so the top lands at 36 whatever the ground. Ground 10
            // gives base 8 and height 28.
            list.Add(new Landmark(LandmarkKind.BridgeAnchorage, BaySites.BridgeX, z, ground - 2f, 24f, 60f, 36f - (ground - 2f)));
        }

        Place(list, LandmarkKind.Cathedral, BaySites.Cathedral, BaySites.CathedralLength, BaySites.CathedralWidth, 62f, 1.5f);
        Place(list, LandmarkKind.CoitTower, BaySites.CoitTower, 20f, 20f, 34f, 1.5f);
        Place(list, LandmarkKind.Transamerica, BaySites.Transamerica, BaySites.TransamericaBase, BaySites.TransamericaBase, BaySites.TransamericaHeight, 1.5f);
        Place(list, LandmarkKind.Alcatraz, BaySites.Alcatraz, 70f, 24f, 30f, 1.5f);

        return list.ToArray();
    }

    // Heights of the struts between a bridge tower's two beams.
    public static readonly float[] TowerStruts = { 56f, 82f, 112f };

    static readonly Surface[] Pastels =
    {
        Surface.PastelMint, Surface.PastelLavender, Surface.PastelPeach, Surface.PastelYellow,
        Surface.PastelSky, Surface.PastelPink, Surface.Trim,
    };

    static readonly Surface[] OfficeWalls = { Surface.Concrete, Surface.OfficeTan, Surface.Trim, Surface.Concrete };

    protected override IEnumerable<Building> Solids(Landmark l)
    {
        float x0 = l.X - l.Width / 2f, x1 = l.X + l.Width / 2f;
        float z0 = l.Z - l.Depth / 2f, z1 = l.Z + l.Depth / 2f;
        switch (l.Kind)
        {
            case LandmarkKind.BridgeTower:
                // Two tall beams, one each side of the road.
                foreach (float s in new[] { -1f, 1f })
                {
                    float ux = l.X + s * BaySites.TowerLegX;
                    yield return Building.Solid(ux - 2.5f, l.Z - 2.5f, ux + 2.5f, l.Z + 2.5f, l.Base, l.Top);
                }
                // Three struts across the tower, between the two beams.
                foreach (float y in TowerStruts)
                {
                    // Strut heights are absolute and not offset by the tower's base.
                    yield return Building.Solid(l.X - BaySites.TowerLegX, l.Z - 1.5f, l.X + BaySites.TowerLegX, l.Z + 1.5f, y - 2f, y + 2f);
                }
                break;
            case LandmarkKind.BridgeSpan:
            case LandmarkKind.BridgeAnchorage:
                yield return Building.Solid(x0, z0, x1, z1, l.Base, l.Top);
                break;
            case LandmarkKind.Cathedral:
                // A hall with a grand front, and a central tower.
                float front = BaySites.CathedralFront;
                yield return Building.Solid(front + 10f, l.Z - 10f, x1, l.Z + 10f, l.Base, l.Base + 34f);
                yield return Building.Solid(front + 10f, z0, x1 - 4f, z1, l.Base, l.Base + 15f);
                yield return Building.Solid(l.X + 6f, l.Z - 20f, l.X + 18f, l.Z + 20f, l.Base, l.Base + 32f);
                yield return Building.Solid(front, z0, front + 10f, z1, l.Base, l.Base + 50f);
                break;
            case LandmarkKind.CoitTower:
                yield return Building.Solid(x0, z0, x1, z1, l.Base, l.Base + 6f);
                yield return new Building(BuildingKind.Tower, l.X - 5f, l.Z - 5f, l.X + 5f, l.Z + 5f, l.Base, l.Top,
                    0, RoofKind.Flat, 0f, Surface.Concrete, Surface.Concrete, BuildingStyle.Classic);
                break;
            case LandmarkKind.Transamerica:
                // Four tapering stages of the pyramid.
                for (int i = 0; i < 4; i++)
                {
                    // Each stage is narrower than the last and steps up. The half-width runs from
                    // full down to a quarter, and the tops run from 1/4.6 to 4/4.6 of Height, so
                    // the top stage stops at about 87% of it.
                    float h = l.Width / 2f * (1f - i / 4f);
                    yield return Building.Solid(l.X - h, l.Z - h, l.X + h, l.Z + h, l.Base, l.Base + l.Height * (i + 1) / 4.6f);
                }
                break;
            case LandmarkKind.Alcatraz:
                yield return Building.Solid(x0 + 5, z0 + 4, x1 - 5, z1 - 4, l.Base, l.Base + 13f);
                yield return new Building(BuildingKind.Tower, l.X + 28f - 2.5f, l.Z - 2.5f, l.X + 28f + 2.5f, l.Z + 2.5f, l.Base, l.Top,
                    0, RoofKind.Flat, 0f, Surface.Concrete, Surface.Concrete, BuildingStyle.Classic);
                break;
        }
    }

    protected override void Populate(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        for (int a = 0; a < 2; a++)
        for (int b = 0; b < 2; b++)
        {
            int gx = cx * 2 + a, gz = cz * 2 + b;
            float x0 = gx * BlockPitch + StreetWidth, z0 = gz * BlockPitch + StreetWidth;
            // Seeded from the global block index, so a block comes out the same whichever chunk
            // loads first and however often it is rebuilt.
            var rng = new System.Random((int)Noise.Hash(seed + 77, gx, gz));

            var (px0, pz0, px1, pz1) = BaySites.Precinct;
            // Any overlap between the 32 m lot and the precinct turns the whole lot into park.
            if (x0 + 32f > px0 && x0 < px1 && z0 + 32f > pz0 && z0 < pz1)
            {
                ParkTrees(rng, x0, z0, trees);
            }
            else if (!Kept(x0 + 16f, z0 + 16f) && CityMask(x0 + 16f, z0 + 16f) >= 0.5f)
            {
                if (Downtown(x0 + 16f, z0 + 16f) > 0.4f)
                {
                    OfficeBlock(rng, x0, z0, buildings);
                }
                else
                {
                    VictorianBlock(rng, x0, z0, buildings, trees);
                }
            }
        }

        // Runs after the blocks so Blocked sees the buildings just placed in this chunk.
        CountryTrees(cx, cz, buildings, trees);

        var fountain = BaySites.ParkFountain;
        var (fcx, fcz) = ChunkOf(fountain.X, fountain.Y);
        // Only the chunk holding the fountain adds it, so it exists once.
        if (fcx == cx && fcz == cz)
        {
            // A fountain in the park, standing on the ground it covers.
            var (g, top) = GroundRange(fountain.X - 3f, fountain.Y - 3f, fountain.X + 3f, fountain.Y + 3f);
            // The footprint is 0.1 m wider than the sampled square. It sits 0.5 m below the ground
            // and rises 0.8 m above the top sample, so sloping ground shows no gap.
            buildings.Add(new Building(BuildingKind.Fountain,
                fountain.X - 3.1f, fountain.Y - 3.1f, fountain.X + 3.1f, fountain.Y + 3.1f,
                g - 0.5f, top + 0.8f, 0, RoofKind.Flat, 0f, Surface.Stone, Surface.Water));
        }
    }

    // Cells kept clear of blocks: around the Transamerica and along the bridge
    // approach.
    static bool Kept(float x, float z) =>
        Vector2.Distance(new Vector2(x, z), BaySites.Transamerica) < 34f ||
        (MathF.Abs(x - BaySites.BridgeX) < 70f && z < -560f);

    void ParkTrees(System.Random rng, float x0, float z0, List<Tree> trees)
    {
        // An 11 m grid from 2 m outside the lot to 4 m past its far edge, with each point
        // jittered.
        for (float x = x0 - 2f; x < x0 + 32f + 4f; x += 11f)
        for (float z = z0 - 2f; z < z0 + 32f + 4f; z += 11f)
        {
            float tx = x + Jitter(rng, 3f), tz = z + Jitter(rng, 3f);
            if (Inside(BaySites.Park, tx, tz) &&
                Vector2.Distance(new Vector2(tx, tz), BaySites.ParkFountain) >= 9f &&
                // never on the street along z = 0
                MathF.Abs(tz) >= 4f)
            {
                trees.Add(MakeTree(rng, rng.NextDouble() < 0.3 ? TreeKind.Round : TreeKind.Cypress, tx, tz));
            }
        }
    }

    // Two rows of bay-windowed Victorians, along the north and south sides of
    // the block.
    void VictorianBlock(System.Random rng, float x0, float z0, List<Building> buildings, List<Tree> trees)
    {
        foreach (bool northRow in new[] { true, false })
        {
            // The north row fills z0+0.5 to z0+13 and the south row z0+19 to z0+31.5, leaving a 6
            // m strip for the trees at z0+16.
            float z = northRow ? z0 + 0.5f : z0 + 32f - 0.5f - 12.5f;
            float x = x0 + 0.3f;
            // Stops once under 6 m remains. The last house takes what is left up to 0.3 m from the
            // edge, or is dropped if that is under 5.5 m.
            while (x < x0 + 32f - 6f)
            {
                float w = MathF.Min(6.8f + rng.NextSingle() * 1.6f, x0 + 32f - 0.3f - x);
                if (w < 5.5f) break;
                // Sunk 1.5 m below the ground so a sloping lot shows no gap under the house.
                var (ground, ceiling) = GroundRange(x, z, x + w, z + 12.5f);
                int floors = 2 + (rng.NextDouble() < 0.6 ? 1 : 0);
                buildings.Add(new Building(
                    BuildingKind.House,
                    x, z, x + w, z + 12.5f,
                    ground - 1.5f, ceiling + floors * FloorHeight, floors,
                    RoofKind.Gable,
                    w * (0.5f + rng.NextSingle() * 0.2f),
                    Pastels[rng.Next(Pastels.Length)],
                    rng.NextDouble() < 0.7 ? Surface.RoofSlate : Surface.RoofTerracotta,
                    BuildingStyle.Victorian));
                x += w + 0.15f;
            }
        }
        // a couple of trees down the middle of the block
        for (int i = 0; i < 2; i++)
        {
            if (rng.NextDouble() >= 0.6) continue;
            trees.Add(MakeTree(rng, rng.NextDouble() < 0.4 ? TreeKind.Round : TreeKind.Cypress, x0 + 4f + rng.NextSingle() * 24, z0 + 16f + Jitter(rng, 1.5f)));
        }
    }

    // Downtown blocks: one or two tall office towers, glass and concrete.
    void OfficeBlock(System.Random rng, float x0, float z0, List<Building> buildings)
    {
        float downtown = Downtown(x0 + 16f, z0 + 16f);
        bool pair = rng.NextDouble() < 0.4;
        int towers = pair ? 2 : 1;
        for (int i = 0; i < towers; i++)
        {
            float sx = pair ? 14f : 29f - rng.NextSingle() * 4f;
            float sz = 29f - rng.NextSingle() * 4f;
            // Paired towers are centred at x0+8 and x0+24 and are 14 m wide, leaving 2 m between
            // them.
            float cxw = pair ? x0 + 32f * (i + 0.5f) / 2f : x0 + 16f;
            float czw = z0 + 16f;
            var (ground, ceiling) = GroundRange(cxw - sx / 2f, czw - sz / 2f, cxw + sx / 2f, czw + sz / 2f);
            // Taller toward the centre of downtown.
            int floors = 4 + (int)(downtown * downtown * 22f * (0.4f + 0.6f * rng.NextSingle()));
            buildings.Add(new Building(
                BuildingKind.House,
                cxw - sx / 2f, czw - sz / 2f, cxw + sx / 2f, czw + sz / 2f,
                ground - 1.5f, ceiling + floors * FloorHeight, floors,
                RoofKind.Flat, 0.45f,
                OfficeWalls[rng.Next(OfficeWalls.Length)],
                Surface.Concrete,
                BuildingStyle.Office));
        }
    }

    // Scattered groves outside the city, on dry and gentle ground.
    void CountryTrees(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        var rng = new System.Random((int)Noise.Hash(seed + 5, cx, cz));
        for (int i = 0; i < 70; i++)
        {
            float x = cx * ChunkSize + rng.NextSingle() * ChunkSize;
            float z = cz * ChunkSize + rng.NextSingle() * ChunkSize;
            // Trees need Forest above 0.42, and the chance grows by 4 per unit. Forest 0.58 passes
            // 64% of draws, and 0.67 or more always passes.
            float forest = (Forest(x, z) - 0.42f) * 4f;
            var kind = rng.NextDouble() < 0.5 ? TreeKind.Round : TreeKind.Cypress;
            if (rng.NextSingle() > forest) continue;
            // A small margin above zero keeps groves off the faint fringe of the city mask.
            if (CityMask(x, z) > 0.12f) continue;
            // Keeps trees off the water and the lowest shore.
            if (Raw(x, z) < 2f) continue;
            if (Inside(BaySites.Precinct, x, z)) continue;
            if (Blocked(buildings, x, z, 3f)) continue;
            if (Normal(x, z).Y < 0.8f) continue;

            trees.Add(MakeTree(rng, kind, x, z));
        }
    }

    // San Francisco fog: decks around the bridge, over the ocean and high over
    // the forest.
    public override IReadOnlyList<Cloud> Clouds => clouds.Value;

    readonly Lazy<Cloud[]> clouds;

    static Cloud[] MakeClouds(int seed)
    {
        // Its own seeded generator, so the clouds depend only on the seed and not on terrain
        // generation order.
        var rng = new System.Random(seed + 404);
        var list = new List<Cloud>();
        var spawn3 = new Vector3(BaySites.Arrival.X, 70, BaySites.Arrival.Y);

        // the tower decks: small puffs strung along each of the Golden Gate's
        // towers (~60-110 m high)
        foreach (float z in new[] { BaySites.SouthTowerZ, BaySites.NorthTowerZ })
        for (int i = 0; i < 3; i++)
        {
            // Offsets of -130, 0 and +130 m across the bridge line, rising 18 m per puff from 62
            // m.
            list.Add(new Cloud(
                new Vector3(BaySites.BridgeX + (i - 1) * 130f + rng.NextSingle() * 40f, 62 + i * 18f + rng.NextSingle() * 10, z + (rng.NextSingle() - 0.5f) * 140f),
                55f + rng.NextSingle() * 30f, rng.Next()));
        }

        // Ocean fog: a scatter over roughly X -5200..-1700, Z -2400..-200,
        // Y 60..170. Choose position FIRST, then reject spawn anchor and the
        // bridge hole around -2700.
        while (list.Count < 34)
        {
            var pos = new Vector3(
                -5200f + rng.NextSingle() * 3500f,
                60f + rng.NextSingle() * 110f,
                -2400f + rng.NextSingle() * 2200f
            );

            // Spawn anchor
            if (Vector3.Distance(pos, spawn3) < 220f) continue;

            // Bridge hole
            if (MathF.Abs(pos.X - BaySites.BridgeX) < 150f && pos.Z < -1050f && pos.Z > -1420f) continue;

            list.Add(new Cloud(pos, 40f + rng.NextSingle() * 60f, rng.Next()));
        }

        // Forest fog: 14 clouds over X -1800..3000, Z -3000..1500,
        // Y 150..240 (above the ordinary fog).
        for (int i = 0; i < 14; i++)
        {
            list.Add(new Cloud(
                new Vector3(-1800f + rng.NextSingle() * 4800f, 150f + rng.NextSingle() * 90f, -3000f + rng.NextSingle() * 4500f),
                60f + rng.NextSingle() * 60f, rng.Next()));
        }
        return list.ToArray();
    }
}
