/*
 * Builds the desert region's terrain and contents from two masks: a desert mask centred on Giza
 * and a city mask. Height blends plateau and lowland by the city mask, then pulls the result
 * toward a low dune floor by the desert mask. GroundAt, Populate and CountryTrees test the same
 * masks, so surfaces, houses and trees agree with the terrain. Landmarks sit at fixed EgyptSites
 * positions, and Solids gives collision boxes to some of them. Populate fills each chunk's 2x2
 * lots of about 32 across, drawing from Random instances seeded by hashing the world seed with
 * block or chunk coordinates, so one seed always rebuilds the same content.
 */
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// The desert region. A town with a museum lies away from Giza. Around Giza the land
/// turns to desert with the pyramids, the sphinx, tombs and a small oasis.
/// </summary>
public sealed class EgyptWorld : World
{
    public EgyptWorld(int seed) : base(seed) { }

    public override Region Region => Region.Egypt;

    /// <summary>Full desert within about 900 of Giza, fading out by 1300.</summary>
    public static float DesertMask(float x, float z)
    {
        // Barren cuts this mask at .5, GroundAt at .55 and .2, and tree placement rejects anything
        // above .1, so these thresholds form bands stepping outward from Giza.
        var fade = Noise.Smooth(900f, 1300f, Vector2.Distance(new Vector2(x, z), EgyptSites.Giza));
        return 1f - fade;
    }

    /// <summary>Desert ground is barren.</summary>
    public override bool Barren(float x, float z) => DesertMask(x, z) > .5f;

    public override float CityMask(float x, float z)
    {
        var patch = Noise.Fbm(seed + 11, x / 700f, z / 700f, 3);
        // Adds a bump of .35 at the origin that falls off with distance: 450 from the origin it is
        // .35·e⁻¹, about .13. This raises the chance that the noise passes the city threshold near
        // the centre.
        var centre = .35f * MathF.Exp(-(x * x + z * z) / (450f * 450f));
        // Takes the larger of the noise-and-bump city and a disc around the museum, which is full
        // within 80 and gone by 160. This keeps the museum in town even where the noise is low.
        var core = MathF.Max(Noise.Smooth(.53f, .6f, patch + centre),
                             1f - Noise.Smooth(80f, 160f, Vector2.Distance(new Vector2(x, z), EgyptSites.Museum)));
        // Fades out before the first pyramid.
        return core * Noise.Smooth(1300f, 1700f, Vector2.Distance(new Vector2(x, z), EgyptSites.Giza));
    }

    public override float Height(float x, float z)
    {
        // Plateau and lowland, blended by how much of a city the land holds.
        float plateau = MathF.Pow(Noise.Smooth(.3f, .75f, Noise.Fbm(seed, x / 420f, z / 420f, 4)), 1.5f)
                      * 95f + (Noise.Fbm(seed + 3, x / 55f, z / 55f, 2) - .5f) * 5f;
        // City land follows this gentle lowland, scaled to 30, while open country follows the
        // plateau, which reaches about 95 plus or minus 2.5 of fine detail.
        float lowland = Noise.Fbm(seed + 5, x / 900f, z / 900f, 2) * 30f;
        float h = Noise.Lerp(plateau, lowland, CityMask(x, z));

        var d = DesertMask(x, z);
        if (d > 0f)
        {
            // The desert settles to a low floor with ridges that flatten out near Giza,
            // so the pyramids stand on level ground.
            var gizaD = Vector2.Distance(new Vector2(x, z), EgyptSites.Giza);
            // The ridges span ±8, and the Giza factor scales them to nothing within 420 of Giza.
            var ridges = (Noise.Fbm(seed + 41, x / 120f, z / 75f, 3) - .5f) * 16f * Noise.Smooth(420f, 700f, gizaD);
            // The dune floor sits at 7, plus the ridges, plus a ±.4 ripple from the finer noise.
            var dune = 7f + ridges + (Noise.Fbm(seed + 43, x / 25f, z / 25f, 2) - .5f) * .8f;
            h = Noise.Lerp(h, dune, d);
        }
        return h;
    }

    public override float Forest(float x, float z) => Noise.Fbm(seed + 31, x / 160f, z / 160f, 2);
    public override float Downtown(float x, float z) =>
        Noise.Smooth(.45f, .7f, Noise.Fbm(seed + 21, x / 350f, z / 350f, 2));

    public override Surface GroundAt(float x, float z, float normalY)
    {
        var desert = DesertMask(x, z);
        // The oasis test comes before every desert case, so grass holds within 19 of the oasis
        // even in full desert.
        if (Vector2.Distance(new Vector2(x, z), EgyptSites.Oasis) < 19f) return Surface.Grass;
        if (desert > .55f)
            return Noise.Value(seed + 45, x / 60f, z / 60f) > .5f ? Surface.Sand : Surface.SandDark;
        // In the band between sand and ordinary ground, slopes with a normal Y under .82 show rock
        // and flatter ground shows dirt.
        if (desert > .2f) return normalY < .82f ? Surface.Rock : Surface.Dirt;

        float city = CityMask(x, z);
        if (city > .5f) return IsStreet(x, z) ? Surface.Street : Surface.Courtyard;
        if (normalY < .82f) return Surface.Rock;
        float patch = Noise.Value(seed + 9, x / 30f, z / 30f);
        // Land that is partly town, with a city mask between .15 and .5, mixes meadow into the
        // grass. Open country mixes in dark grass instead.
        return city > .15f ? (patch > .5f ? Surface.Meadow : Surface.Grass)
                           : (patch > .55f ? Surface.GrassDark : Surface.Grass);
    }

    protected override Landmark[] PlaceLandmarks()
    {
        var list = new List<Landmark>();
        Place(list, LandmarkKind.Museum, EgyptSites.Museum, 26, 26, 14);
        // Pyramids skip Place. Each base is sunk 2 below the ground at its centre, and 2 is added
        // to its height.
        foreach (var (pos, width, h) in EgyptSites.Pyramids)
            list.Add(new Landmark(LandmarkKind.Pyramid, pos.X, pos.Y, Height(pos.X, pos.Y) - 2f, width, width, h + 2f));
        Place(list, LandmarkKind.Sphinx, EgyptSites.Sphinx, 12, 36, 15);
        Place(list, LandmarkKind.Tomb, EgyptSites.Tomb, 26, 16, 7);
        foreach (var m in EgyptSites.Mastabas) Place(list, LandmarkKind.Mastaba, m, 14, 10, 4.5f);
        Place(list, LandmarkKind.Pool, EgyptSites.Oasis, 20, 20, .4f, .3f);
        return list.ToArray();
    }

    protected override IEnumerable<Building> Solids(Landmark l)
    {
        // The footprint is centred on the landmark: Width spans X and Depth spans Z.
        float x0 = l.X - l.Width / 2, x1 = l.X + l.Width / 2, z0 = l.Z - l.Depth / 2, z1 = l.Z + l.Depth / 2;
        switch (l.Kind)
        {
            case LandmarkKind.Museum:
            case LandmarkKind.Tomb:
            case LandmarkKind.Mastaba:
                // Kinds not listed here, such as pyramids and the pool, yield no solids from this
                // method.
                yield return Building.Solid(x0, z0, x1, z1, l.Base, l.Top);
                break;

            case LandmarkKind.Sphinx:
                // The sphinx collides as two boxes. The first is a body 10 wide over the full
                // depth, rising 8.
                yield return Building.Solid(l.X - 5, z0, l.X + 5, z1, l.Base, l.Base + 8);
                // The second is a narrower block from Z+4 to Z+10.5 that reaches the landmark's
                // full top.
                yield return Building.Solid(l.X - 4.2f, l.Z + 4f, l.X + 4.2f, l.Z + 10.5f, l.Base, l.Top);
                break;
        }
    }

    protected override void Populate(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        // Each chunk holds a 2x2 group of blocks, indexed cx*2+ox and cz*2+oz.
        for (int ox = 0; ox < 2; ox++)
        for (int oz = 0; oz < 2; oz++)
        {
            int bx = cx * 2 + ox, bz = cz * 2 + oz;
            float x0 = bx * BlockPitch + StreetWidth, z0 = bz * BlockPitch + StreetWidth;
            // The lot holding the museum gets nothing, so no house overlaps that landmark.
            if (EgyptSites.Museum.X > x0 && EgyptSites.Museum.X < x0 + 32 && EgyptSites.Museum.Y > z0 && EgyptSites.Museum.Y < z0 + 32)
                continue;
            float city = CityMask(x0 + 16, z0 + 16);
            float desert = DesertMask(x0 + 16, z0 + 16);
            // Each block gets its own seeded generator, so its contents do not depend on which
            // chunks were built before it.
            var rng = new Random((int)Noise.Hash(seed + 77, bx, bz));
            // Blocks with a city mask above .5 become city blocks, and those above .12 become
            // suburb. Open country gets a lone house on 4% of the lots, and only off the desert.
            if (city > .5f) CityBlock(rng, x0, z0, buildings, trees);
            else if (city > .12f) SuburbBlock(rng, x0, z0, buildings, trees);
            else if (desert < .1f && rng.NextDouble() < .04)
                buildings.Add(House(rng, x0 + 16 + Jitter(rng, 6), z0 + 16 + Jitter(rng, 6),
                                    7 + rng.NextSingle() * 3, 6 + rng.NextSingle() * 3, 1, false));
        }
        CountryTrees(cx, cz, buildings, trees);

        // Each oasis palm is planted by the chunk that holds it.
        var r = new Random((int)Noise.Hash(seed + 91, cx, cz));
        foreach (var p in EgyptSites.OasisPalms)
        {
            var (pcx, pcz) = ChunkOf(p.X, p.Y);
            // A palm is planted only by the chunk that holds it, so each oasis palm appears once
            // however many chunks load.
            if (pcx == cx && pcz == cz)
                trees.Add(MakeTree(r, TreeKind.Palm, p.X, p.Y));
        }
    }

    private void CityBlock(Random rng, float x0, float z0, List<Building> buildings, List<Tree> trees)
    {
        float d = Downtown(x0, z0);
        // The floor cap rises with downtown strength. For d = .6, the cap is 2 + 3 = 5, and the
        // floor count 1 + Next(5) ranges from 1 to 5.
        int maxFloors = 2 + (int)(d * 5);

        // One draw picks the block type: below .035 a palace (3.5%), from .035 to .12 a park
        // (8.5%), and otherwise houses.
        var pick = rng.NextDouble();
        if (pick < .035) { Palace(x0, z0, buildings); return; }            // the palace of the governor
        if (pick < .12) { Park(rng, x0, z0, buildings, trees); return; }   // a courtyard garden

        // Each axis holds one house with chance 1/3, or two otherwise, giving between 1 and 4
        // houses.
        int nx = rng.Next(3) == 0 ? 1 : 2, nz = rng.Next(3) == 0 ? 1 : 2;
        float cw = 32f / nx, cd = 32f / nz;
        for (int i = 0; i < nx; i++)
        for (int j = 0; j < nz; j++)
        {
            float lane = .6f + rng.NextSingle() * 1.6f;
            // Width is the cell less a lane on each side and up to 2.5 more, with a floor of 6.
            // For example, cw = 16 and lane = 1 give a width between 11.5 and 14.
            float w = MathF.Max(6, cw - lane * 2 - rng.NextSingle() * 2.5f);
            float dd = MathF.Max(6, cd - lane * 2 - rng.NextSingle() * 2.5f);
            float cx = x0 + cw * (i + .5f) + Jitter(rng, (cw - lane * 2 - w) / 2);
            float cz = z0 + cd * (j + .5f) + Jitter(rng, (cd - lane * 2 - dd) / 2);
            int floors = 1 + rng.Next(maxFloors);
            var b = House(rng, cx, cz, w, dd, floors, true);
            buildings.Add(b);

            // Houses of two or more floors have a 6% chance of a slim tower. It sits 1.4 in from a
            // random corner and rises 8 to 14 above the house's floors.
            if (floors >= 2 && rng.NextDouble() < .06)
            {
                float tx = rng.Next(2) == 0 ? b.X0 + 1.4f : b.X1 - 1.4f;
                float tz = rng.Next(2) == 0 ? b.Z0 + 1.4f : b.Z1 - 1.4f;
                buildings.Add(Tower(tx, tz, 1.5f, floors * FloorHeight + 8 + rng.NextSingle() * 6, b.Wall, DomeColor(rng)));
            }
        }
    }

    /// <summary>The governor's palace: one wide gold dome over white walls, with a tower at each corner.</summary>
    private void Palace(float x0, float z0, List<Building> buildings)
    {
        float cx = x0 + 16, cz = z0 + 16;
        // The base sits 1.5 below the lowest ground under the footprint, so no gap shows on a
        // slope. The top is measured from the highest ground.
        var (lo, hi) = GroundRange(cx - 10, cz - 10, cx + 10, cz + 10);
        buildings.Add(new Building(BuildingKind.House, cx - 10, cz - 10, cx + 10, cz + 10, lo - 1.5f,
                                   hi + 9.6f, 3, RoofKind.Dome, DomeHeight(20),
                                   Surface.WallWhite, Surface.DomeGold));
        // The four towers stand 2.5 in from the corners of the 32-wide lot.
        foreach (var (tx, tz) in new[] { (x0 + 2.5f, z0 + 2.5f), (x0 + 32 - 2.5f, z0 + 2.5f),
                                         (x0 + 2.5f, z0 + 32 - 2.5f), (x0 + 32 - 2.5f, z0 + 32 - 2.5f) })
            buildings.Add(Tower(tx, tz, 1.8f, 24, Surface.WallWhite, Surface.DomeGold));
    }

    /// <summary>A garden: trees and shrubs planted around a fountain.</summary>
    private void Park(Random rng, float x0, float z0, List<Building> buildings, List<Tree> trees)
    {
        float cx = x0 + 16, cz = z0 + 16;
        var (lo, hi) = GroundRange(cx - 3, cz - 3, cx + 3, cz + 3);
        buildings.Add(new Building(BuildingKind.Fountain, cx - 3.1f, cz - 3.1f, cx + 3.1f, cz + 3.1f, lo - .5f,
                                   hi + .8f, 0, RoofKind.Flat, 0, Surface.Stone, Surface.Water));
        int flora = 6 + rng.Next(5);
        for (int i = 0; i < flora; i++)
        {
            float tx = x0 + 3 + rng.NextSingle() * 26, tz = z0 + 3 + rng.NextSingle() * 26;
            // Plants landing within 6 of the fountain on both axes are dropped, so fewer than the
            // drawn count may appear.
            if (MathF.Abs(tx - cx) < 6 && MathF.Abs(tz - cz) < 6) continue;
            trees.Add(MakeTree(rng, rng.NextDouble() < .55 ? TreeKind.Bush : TreeKind.Round, tx, tz));
        }
        Bushes(rng, x0 + 2, z0 + 2, 28, 3 + rng.Next(3), buildings, trees, (cx, cz, 5));
    }

    private void SuburbBlock(Random rng, float x0, float z0, List<Building> buildings, List<Tree> trees)
    {
        if (rng.NextDouble() < .7)
        {
            float w = 8 + rng.NextSingle() * 4, d = 7 + rng.NextSingle() * 3;
            // These bounds keep the house between x0+6 and x0+26. Because w is at most 12, the
            // random span 20 - w is never negative.
            float cx = x0 + 6 + w / 2 + rng.NextSingle() * (20 - w);
            float cz = z0 + 6 + d / 2 + rng.NextSingle() * (20 - d);
            buildings.Add(House(rng, cx, cz, w, d, 1 + rng.Next(2), false));
        }
        int flora = 2 + rng.Next(4);
        for (int i = 0; i < flora; i++)
        {
            float tx = x0 + 2 + rng.NextSingle() * 28, tz = z0 + 2 + rng.NextSingle() * 28;
            if (Blocked(buildings, tx, tz, 2.5f)) continue;
            double r = rng.NextDouble();
            trees.Add(MakeTree(rng, r < .3 ? TreeKind.Bush : (r < .55 ? TreeKind.Palm : TreeKind.Round), tx, tz));
        }
        Bushes(rng, x0 + 2, z0 + 2, 28, 2 + rng.Next(3), buildings, trees);
    }

    private void CountryTrees(int cx, int cz, List<Building> buildings, List<Tree> trees)
    {
        // Trees and ground cover use separate seeds, so changing one loop's draws leaves the
        // other's placements unchanged.
        var rng = new Random((int)Noise.Hash(seed + 5, cx, cz));
        for (int i = 0; i < 70; i++)
        {
            float x = cx * ChunkSize + rng.NextSingle() * ChunkSize;
            float z = cz * ChunkSize + rng.NextSingle() * ChunkSize;
            // Density is linear in the forest value: at .42 or below no tree survives, and at .67
            // or above every candidate passes.
            float density = (Forest(x, z) - .42f) * 4f;
            // The kind is drawn before the density test, so every iteration takes the same number
            // of draws whether or not a tree is planted.
            var kind = rng.NextDouble() < .3 ? TreeKind.Palm : TreeKind.Round;
            if (rng.NextSingle() > density) continue;
            // No country trees grow in town, on the desert edge, or on high ground above 80.
            if (CityMask(x, z) > .12f || DesertMask(x, z) > .1f || Height(x, z) > 80f) continue;
            if (Blocked(buildings, x, z, 3f)) continue;
            trees.Add(MakeTree(rng, kind, x, z));
        }
        var cover = new Random((int)Noise.Hash(seed + 6, cx, cz));
        for (int i = 0; i < 30; i++)
        {
            float x = cx * ChunkSize + cover.NextSingle() * ChunkSize;
            float z = cz * ChunkSize + cover.NextSingle() * ChunkSize;
            float density = (Forest(x, z) - .35f) * 3f;
            if (cover.NextSingle() > density) continue;
            if (CityMask(x, z) > .12f || DesertMask(x, z) > .1f || Height(x, z) > 80f) continue;
            if (Blocked(buildings, x, z, 2f)) continue;
            trees.Add(MakeTree(cover, TreeKind.Bush, x, z));
        }
    }

    /// <summary>A little house; city and country houses draw from different roofs and wall colours.</summary>
    private Building House(Random rng, float cx, float cz, float w, float d, int floors, bool city)
    {
        float x0 = cx - w / 2, x1 = cx + w / 2, z0 = cz - d / 2, z1 = cz + d / 2;
        // Like the palace, the house base sits 1.5 below the lowest ground, and its floors stack
        // from the highest ground under the footprint.
        var (lo, hi) = GroundRange(x0, z0, x1, z1);
        double r = rng.NextDouble();
        // City roofs are flat 45%, gable 20%, hip 20% and dome 15%. Country roofs are hip 40%,
        // dome 45% and flat 15%.
        var roof = city
            ? (r < .45 ? RoofKind.Flat : (r < .65 ? RoofKind.Gable : (r < .85 ? RoofKind.Hip : RoofKind.Dome)))
            : (r < .4 ? RoofKind.Hip : (r < .85 ? RoofKind.Dome : RoofKind.Flat));
        float roofH = roof switch
        {
            RoofKind.Flat => .45f,
            RoofKind.Dome => DomeHeight(MathF.Min(w, d)),
            _ => MathF.Min(w, d) * (.3f + rng.NextSingle() * .15f),
        };
        // Repeated entries weight the draw. In the city, white walls come up 3 times in 9 and
        // sandstone 2 in 9.
        var walls = city
            ? new[] { Surface.WallSandstone, Surface.WallSandstone, Surface.WallWhite, Surface.WallWhite, Surface.WallWhite, Surface.WallOchre, Surface.WallTerracotta, Surface.WallBlue, Surface.WallRose }
            : new[] { Surface.WallWhite, Surface.WallSandstone, Surface.WallOchre, Surface.WallRose };
        var roofColor = roof switch
        {
            RoofKind.Flat => Surface.Cornice,
            RoofKind.Dome => DomeColor(rng),
            _ => (rng.NextDouble() < .75 ? Surface.RoofTerracotta : Surface.RoofTerracotta),
        };
        return new Building(BuildingKind.House, x0, z0, x1, z1, lo - 1.5f, hi + floors * FloorHeight,
                            floors, roof, roofH, walls[rng.Next(walls.Length)], roofColor);
    }
}
