/*
 * Builds one chunk's mesh in a fixed order: terrain first, then each building, tree and landmark.
 * Before each piece it notes the MeshBuilder vertex count, so the shading pass that follows
 * (Occlude, and Sway for trees) starts at that piece's first vertex. Terrain is sampled from World
 * on a grid and coloured by surface. Buildings pick a body by kind, a facade by style and extras
 * by roof, varied by random streams seeded from their footprint; trees pick a shape by kind. The
 * detailed flag sets segment counts and turns ornament on or off, and the openness and sway
 * functions turn each vertex into the multipliers those passes apply.
 */
using System;
using System.Linq;
using SkyCarpet.Game;
using Microsoft.Xna.Framework;
namespace SkyCarpet.Rendering;

/// Turns a chunk of the world into one triangle mesh: terrain, buildings, trees and landmarks,
/// each shaded with ambient occlusion, and trees weighted for sway.
internal static class ChunkMesher
{
    /// With `detailed` false the ornament is left out: same silhouette, no facades. Used for far chunks.
    public static ChunkMesh Build(World world, int cx, int cz, bool detailed)
    {
        // One builder collects every piece; its running vertex Count is what lets each section
        // below mark where its own vertices start.
        var mb = new MeshBuilder();
        var chunk = world.GetChunk(cx, cz);

        // — terrain —
        Terrain(mb, world, cx, cz);

        // — buildings (each one's vertex range is shaded on its own) —
        var around = world.BuildingsNear((cx + 0.5f) * World.ChunkSize, (cz + 0.5f) * World.ChunkSize).ToArray();
        // The ground darkens next to the buildings around it and under the trees.
        mb.Occlude(0, (p, _) => GroundOpenness(p, around, chunk.Trees));
        // The terrain's occlusion above runs before this loop adds anything, so the range from 0
        // takes in terrain only. `around` holds buildings near the chunk centre, not just the
        // chunk's own, so walls just past a border still darken this ground; it is made an array
        // once because the callback reads it for every terrain vertex.
        foreach (var b in chunk.Buildings)
        {
            // Count is taken before the building is added, so the Occlude call after it starts at
            // this building's first vertex and its own walls set the shading.
            int from = mb.Count;
            Building(mb, b, detailed);
            mb.Occlude(from, (p, n) => BuildingOpenness(p, n, b));
        }

        // — trees —
        foreach (var t in chunk.Trees)
        {
            // Same bracketing as buildings, with two passes over the tree's range: occlusion from
            // TreeOpenness, then a sway weight per vertex from TreeSway.
            int from = mb.Count;
            Tree(mb, t, detailed);
            mb.Occlude(from, (p, n) => TreeOpenness(p, n, t));
            mb.Sway(from, p => TreeSway(p, t));
        }

        // — landmarks —
        foreach (var lm in chunk.Landmarks)
        {
            // LandmarkMesher appends to the same builder, so `from` again marks where the
            // landmark's vertices begin.
            int from = mb.Count;
            LandmarkMesher.Build(mb, lm, detailed);
            // podiums and spires meet the ground like everything else; a pyramid IS the ground
            if (lm.Kind != LandmarkKind.Pyramid)
            {
                // Contact is measured from 0.3 above a pool's base and from 1.5 above any other
                // landmark's, the same 1.5 lift BuildingOpenness uses; faces pointing down (normal
                // Y below −0.5) keep 70 percent.
                float ground = lm.Base + (lm.Kind == LandmarkKind.Pool ? 0.3f : 1.5f);
                mb.Occlude(from, (p, n) => Contact(p.Y - ground) * (n.Y < -0.5f ? 0.7f : 1f));
            }
        }

        // Runs once, after every section has been added and shaded.
        return mb.ToMesh();
    }

    /// Ambient-occlusion reach off the ground, in world units.
    const float ContactReach = 3.5f;

    /// Boughs on a detailed bare tree, and twigs on each bough.
    const int BareBoughs = 6;
    const int BareTwigs = 3;

    /// Radius of the snow lying along a bare tree's boughs.
    const float BareSnowRidge = 0.13f;

    /// Contact shading for a surface `height` above the nearest ground: dark at the meeting line,
    /// back toward full light within a few units (walls catch the skylight too).
    static float Contact(float height) => MathHelper.Lerp(0.45f, 1f, Noise.Smooth(0f, ContactReach, height));

    /// How open the ground at p is: shadowed where it meets walls and under tree crowns.
    /// Sky and open ground are 1.
    /// Shadow falls off with distance and height AND a feet-to-knees skylight is always blended
    /// in, so the shading is soft rather than carving big dark patches out of open ground: the
    /// point is to ground the streets, not to drop hard-shadow blobs under every wall.
    static float GroundOpenness(Vector3 p, Building[] around, Tree[] trees)
    {
        // Shadow keeps the strongest single caster rather than a sum, so a crowded street gets no
        // darker than its worst wall.
        var shadow = 0f;
        foreach (var b in around)
        {
            // A building whose top is less than half a unit above the point casts nothing, which
            // also skips any building below it.
            float rise = b.CollisionTop - p.Y;
            if (rise < 0.5f) continue;
            // Round buildings use distance to the centre minus half the width, clamped at zero;
            // others use distance to the nearest point of the footprint rectangle, which is zero
            // inside it.
            float dist = b.IsRound ? MathF.Max(0f, Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(b.CenterX, b.CenterZ)) - b.Width / 2)
                                   : Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(Math.Clamp(p.X, b.X0, b.X1), Math.Clamp(p.Z, b.Z0, b.Z1)));
            if (dist >= 25f) continue;
            // Taller and closer walls shadow more: rise 10 at distance 2 gives 10 / (10 + 5 + 1.5)
            // ≈ 0.61, and a final openness of 1 − 0.6 × 0.61 ≈ 0.64. The ratio stays under 1, so
            // ground openness stays above 0.4.
            shadow = MathF.Max(shadow, rise / (rise + dist * 2.5f + 1.5f));
        }
        // Within 1.3 crown radii a tree adds up to 0.45 shadow, fading linearly to nothing at that
        // edge; at the trunk, that alone gives 1 − 0.6 × 0.45 = 0.73.
        foreach (var t in trees)
        {
            float dist = Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(t.X, t.Z));
            float foliage = t.Radius * 1.3f;
            if (dist < foliage) shadow = MathF.Max(shadow, 0.45f * (1f - dist / foliage));
        }
        return 1f - 0.6f * shadow;
    }

    /// How open a building's faces are: shadowed where the ground meets them, a dome's
    /// drum onto its roof, and anything facing down.
    static float BuildingOpenness(Vector3 p, Vector3 n, Building b)
    {
        // Contact is measured from 1.5 above the base. The plinth split in Building puts a row of
        // vertices at base + 1.5 + ContactReach, so the fade ends on real vertices rather than
        // stretching up the wall.
        float o = Contact(p.Y - (b.Base + 1.5f));
        float top = b.WallTop + 0.45f;   // top of the cornice
        // Applies only to a house with a dome: faces that are not mostly upward (normal Y under
        // 0.7) at or above the cornice top, with 0.05 of slack, which is the drum. They darken to
        // 0.6 where they meet the roof and recover over 1.5 units of height.
        if (b.Kind == BuildingKind.House && b.Roof == RoofKind.Dome && n.Y < 0.7f && p.Y >= top - 0.05f)
            o *= MathHelper.Lerp(0.6f, 1f, Noise.Smooth(0f, 1.5f, p.Y - top));   // onto the roof
        if (n.Y < -0.5f) o *= 0.7f;   // under the cornice
        return o;
    }

    /// Trees darken toward the foot of the trunk and on faces turned to the ground.
    static float TreeOpenness(Vector3 p, Vector3 n, Tree t)
    {
        // Height counts from 0.3 above the foot and is stretched by 1.2, so full light comes at
        // 0.3 + Height / 1.2. For a 10-unit tree on base 0 that is 8.63; below 0.3 the value holds
        // at 0.55.
        float o = MathHelper.Lerp(0.55f, 1f, Math.Clamp((p.Y - t.Base - 0.3f) / t.Height * 1.2f, 0f, 1f));
        // Faces with normal Y below −0.3, such as crown undersides, keep 80 percent.
        return n.Y < -0.3f ? o * 0.8f : o;
    }

    // ===================================================================== terrain
    static void Terrain(MeshBuilder mb, World world, int cx, int cz)
    {
        // The chunk is n by n cells. Cell corners are shared, so per-corner data sits on an
        // (n+1)-square grid and each cell reads its four corners from it.
        const int n = World.CellsPerChunk;
        float ox = cx * World.ChunkSize, oz = cz * World.ChunkSize;

        // vertices over an (n+1)² grid, shaded by surface type
        var pos = new Vector3[n + 1, n + 1];
        var nrm = new Vector3[n + 1, n + 1];
        var col = new Color[n + 1, n + 1];
        for (int i = 0; i <= n; i++)
            for (int k = 0; k <= n; k++)
            {
                float x = ox + i * World.CellSize, z = oz + k * World.CellSize;
                pos[i, k] = new(x, world.Height(x, z), z);
                nrm[i, k] = world.Normal(x, z);
                // The corner's surface is picked with the corner normal's Y passed alongside the
                // position.
                var s = world.GroundAt(x, z, nrm[i, k].Y);
                // Corner colours get 0.97 plus 0.05 times a hash of seed + 2 and the cell index; a
                // hash of 0.5 gives 0.995. Cells below hash with seed + 1, so the two draws come
                // from different streams.
                float wobble = 0.97f + 0.05f * Noise.Hash01(world.Seed + 2, cx * 10 + i, cz * 10 + k);
                col[i, k] = Palette.Shade(Palette.Of(s), wobble);
            }

        for (int i = 0; i < n; i++)
            for (int k = 0; k < n; k++)
            {
                float x = ox + (i + .5f) * World.CellSize, z = oz + (k + .5f) * World.CellSize;
                // A cell's surface is sampled at its centre, with the average of its four corner
                // normals' Y standing in for the centre normal.
                float sy = (nrm[i, k].Y + nrm[i + 1, k].Y + nrm[i + 1, k + 1].Y + nrm[i, k + 1].Y) / 4;
                var surface = world.GroundAt(x, z, sy);
                // Water barely mottles, tiles a little, everything else the most.
                float jitter = surface == Surface.Water ? 0.008f
                             : surface is Surface.RoofTerracotta or Surface.RoofSlate ? 0.025f : 0.08f;
                // The factor is 1 − 0.6j + j·h for jitter j and hash h. With j = 0.08 it runs from
                // 0.952 at h = 0 to 1.032 at h = 1, so the spread leans slightly dark.
                var v = Palette.Shade(Palette.Of(surface), 1f - jitter * 0.6f + jitter * Noise.Hash01(world.Seed + 1, cx * 10 + i, cz * 10 + k));
                // Corners go in the order (i,k), (i+1,k), (i+1,k+1), (i,k+1), and the normals and
                // corner colours passed with them follow the same order.
                var p = (pos[i, k], pos[i + 1, k], pos[i + 1, k + 1], pos[i, k + 1]);
                var nn = (nrm[i, k], nrm[i + 1, k], nrm[i + 1, k + 1], nrm[i, k + 1]);
                // Paved and watery tiles take one colour; the rest blend their corner colours.
                if (surface is Surface.Marble or Surface.Street or Surface.Water or Surface.Asphalt)
                    mb.SmoothQuad(p.Item1, p.Item2, p.Item3, p.Item4, nn.Item1, nn.Item2, nn.Item3, nn.Item4, v, v, v, v);
                else mb.SmoothQuad(p.Item1, p.Item2, p.Item3, p.Item4, nn.Item1, nn.Item2, nn.Item3, nn.Item4, col[i, k], col[i + 1, k], col[i + 1, k + 1], col[i, k + 1]);
            }
    }

    // ===================================================================== buildings
    static void Building(MeshBuilder mb, Building b, bool detailed)
    {
        // Tint is 0.93 + 0.12 × a hash of the footprint corner scaled by 10 and truncated. It
        // depends on position only, so it comes out the same each time the chunk is rebuilt, at
        // either detail level.
        float tint = 0.93f + 0.12f * Noise.Hash01(17, (int)(b.X0 * 10), (int)(b.Z0 * 10));
        var wall = Palette.Shade(Palette.Of(b.Wall), tint);
        var roof = Palette.Of(b.RoofColor);
        // Every lathed part of the building uses this segment count; the fountain's spout and the
        // chimney pots keep a fixed 6.
        int segs = detailed ? 12 : 7;

        switch (b.Kind)
        {
            // Solid buildings add no geometry; the Occlude call in Build then has no vertices to
            // shade.
            case BuildingKind.Solid:
                return;
            case BuildingKind.Tower:
                Tower(mb, b, wall, roof, segs);
                return;
            case BuildingKind.Fountain:
            {
                // Profiles are (radius, height) pairs from the basin centre. An outer wall flares
                // from 3 to 3.1 at rim height, a lip turns in and drops 0.3, a disc at that depth
                // in the roof colour forms the water, and a narrow spout rises 1.7 above the rim.
                var basin = new Vector3(b.CenterX, b.Base, b.CenterZ);
                float rim = b.WallTop - b.Base;
                mb.Lathe(basin, [(3f, 0f), (3.1f, rim), (2.6f, rim), (2.6f, rim - 0.3f)], segs, wall, 0f);
                mb.Lathe(basin, [(2.6f, rim - 0.3f), (0f, rim - 0.3f)], segs, roof, 0f);
                mb.Lathe(basin, [(0.35f, 0f), (0.3f, rim + 1.4f), (0.8f, rim + 1.6f), (0f, rim + 1.7f)], 6, wall, 0f);
                return;
            }
            default:
            {
                // The walls below the contact-shading reach are built as a block of their own.
                float plinth = b.Base + 1.5f + ContactReach;
                // The plinth line sits at base + 1.5 + ContactReach, where Contact reaches full
                // light. Occlusion is worked out per vertex, so one tall box would spread its
                // foot's darkness over the whole wall; splitting puts vertices at that line. Walls
                // rising 1 unit or less above it stay whole.
                if (b.WallTop - plinth > 1f)
                {
                    mb.Box(new Vector3(b.X0, b.Base, b.Z0), new Vector3(b.X1, plinth, b.Z1), wall, false);
                    mb.Box(new Vector3(b.X0, plinth, b.Z0), new Vector3(b.X1, b.WallTop, b.Z1), wall, true);
                }
                else mb.Box(new Vector3(b.X0, b.Base, b.Z0), new Vector3(b.X1, b.WallTop, b.Z1), wall, true);

                // Seeded from the same footprint corner with hash seed 23, so a building's facade
                // and roof choices repeat across rebuilds. Facade draws from it before
                // RoofDetails, so what RoofDetails gets depends on how many draws Facade made.
                var rng = new Random((int)Noise.Hash(23, (int)(b.X0 * 10), (int)(b.Z0 * 10)));
                if (detailed) Facade(mb, b, rng);

                switch (b.Roof)
                {
                    case RoofKind.Flat:
                        Cornice(mb, b, roof);
                        break;
                    case RoofKind.Dome:
                    {
                        // A domed building's cornice takes the cornice colour, because the roof
                        // colour goes to the onion.
                        Cornice(mb, b, Palette.Of(Surface.Cornice));
                        // The dome's radius is 38% of the narrower side. A 10 by 8 footprint gives
                        // r = 3.04, a drum 1.06 tall just wider than r, and an onion 3.65 tall on
                        // top of it.
                        float r = MathF.Min(b.Width, b.Depth) * 0.38f;
                        // WallTop + 0.45 is the top of the cornice, the same height
                        // BuildingOpenness and RoofDetails use.
                        var drum = new Vector3(b.CenterX, b.WallTop + 0.45f, b.CenterZ);
                        mb.Lathe(drum, [(r * 1.02f, 0f), (r * 1.02f, r * 0.35f), (0f, r * 0.35f)], segs, wall, 0f);
                        Onion(mb, drum + new Vector3(0f, r * 0.35f, 0f), r, r * 1.2f, roof, segs);
                        if (detailed) DrumWindows(mb, drum, r);
                        break;
                    }
                    case RoofKind.Hip:
                    case RoofKind.Gable:
                        Pitched(mb, b, roof, wall);
                        break;
                }
                // Roof details follow the roof itself. For a non-office building with a dome roof,
                // RoofDetails adds nothing.
                if (detailed) RoofDetails(mb, b, rng);
                return;
            }
        }
    }

    /// <summary>
    /// A slab 0.45 thick on the wall top, overhanging 0.3 on every side.
    /// </summary>
    static void Cornice(MeshBuilder mb, Building b, Color color) =>
        mb.Box(new Vector3(b.X0 - 0.3f, b.WallTop, b.Z0 - 0.3f), new Vector3(b.X1 + 0.3f, b.WallTop + 0.45f, b.Z1 + 0.3f), color, true);

    /// An onion dome standing on `baseCenter`, topped by a gilt finial.
    internal static void Onion(MeshBuilder mb, Vector3 baseCenter, float r, float height, Color color, int segs)
    {
        // The profile bulges to 1.1 r a fifth of the way up, then narrows to a point at full
        // height.
        mb.Lathe(baseCenter,
            [(r, 0f), (r * 1.1f, height * 0.2f), (r * 1.05f, height * 0.42f), (r * 0.8f, height * 0.62f),
             (r * 0.45f, height * 0.8f), (r * 0.15f, height * 0.93f), (0f, height)],
            segs, color, 0f);
        // The finial is at least 0.6 tall and starts at 97% of the dome height, so it overlaps the
        // tip instead of floating above it.
        float spike = MathF.Max(0.6f, r * 0.35f);
        mb.Lathe(baseCenter + new Vector3(0f, height * 0.97f, 0f), [(spike * 0.12f, 0f), (0f, spike)], 5, Palette.Of(Surface.DomeGold), 0f);
    }

    static void Tower(MeshBuilder mb, Building b, Color wall, Color dome, int segs)
    {
        // Profile: a slight taper to 0.98 r at 5 units and to 0.9 r at 3.2 below the top, a ledge
        // flaring to r + 0.6 for 0.4 units, then a step in to 0.75 r up to the top and a flat cap.
        float r = b.Width / 2;
        float h = b.WallTop - b.Base;
        var foot = new Vector3(b.CenterX, b.Base, b.CenterZ);
        mb.Lathe(foot,
            [(r, 0f), (r * 0.98f, 5f), (r * 0.9f, h - 3.2f), (r + 0.6f, h - 2.8f), (r + 0.6f, h - 2.4f),
             (r * 0.75f, h - 2.4f), (r * 0.75f, h), (0f, h)],
            segs, wall, 0f);
        // The onion's base radius of 0.8 r is wider than the 0.75 r top it stands on, so its rim
        // overhangs slightly; its height is 70% of RoofHeight.
        Onion(mb, foot + new Vector3(0f, h, 0f), r * 0.8f, b.RoofHeight * 0.7f, dome, segs);
    }

    /// Hip or gable roof over the footprint plus an overhang, its ridge along the longer side.
    static void Pitched(MeshBuilder mb, Building b, Color roof, Color wall)
    {
        // Every roof edge reaches 0.5 beyond the walls.
        float x0 = b.X0 - 0.5f, x1 = b.X1 + 0.5f;
        float z0 = b.Z0 - 0.5f, z1 = b.Z1 + 0.5f;
        float eave = b.WallTop;
        float ridge = eave + b.RoofHeight;
        bool gable = b.Roof == RoofKind.Gable;
        var center = new Vector3((x0 + x1) / 2, eave, (z0 + z1) / 2);
        // Ties go to X. A 10 by 6 footprint grows to 11 by 7, giving length 11 and span 7. A hip
        // roof then gets hip = min(3.5, 5.45) = 3.5, putting the ridge from 3.5 to 7.5 along its
        // length at mid-span.
        bool alongX = x1 - x0 >= z1 - z0;
        float length = alongX ? x1 - x0 : z1 - z0;
        float span = alongX ? z1 - z0 : x1 - x0;
        // Gables have no hip, so the ridge runs the full length and the end triangles stand
        // upright. Capping at length/2 − 0.05 leaves at least 0.1 of ridge, so r0 stays before r1.
        float hip = gable ? 0f : MathF.Min(span / 2, length / 2 - 0.05f);

        // roof-local → world, where u runs along the ridge, v across it, h is the height
        Vector3 Point(float u, float v, float h) => alongX
            ? new Vector3(x0 + u, h, z0 + v)
            : new Vector3(x0 + v, h, z0 + u);

        // Face direction: from the roof centre at eave height to the face's centroid, lifted by
        // 0.01 on Y; it is not normalised here.
        Vector3 Outward(Vector3[] pts) =>
            pts.Aggregate(Vector3.Zero, (s, p) => s + p) / pts.Length - center + Vector3.UnitY * 0.01f;

        var a = Point(0f, 0f, eave);
        var c = Point(length, 0f, eave);
        var d = Point(length, span, eave);
        var e = Point(0f, span, eave);
        var r0 = Point(hip, span / 2, ridge);
        var r1 = Point(length - hip, span / 2, ridge);
        // The two long slopes come first, then the two ends: wall-coloured on a gable,
        // roof-coloured on a hip.
        mb.FlatQuad(a, c, r1, r0, Outward(new[] { a, c, r1, r0 }), roof);
        mb.FlatQuad(e, d, r1, r0, Outward(new[] { e, d, r1, r0 }), roof);
        mb.FlatTri(c, d, r1, Outward(new[] { c, d, r1 }), gable ? wall : roof);
        mb.FlatTri(a, e, r0, Outward(new[] { a, e, r0 }), gable ? wall : roof);
        // The footprint-plus-overhang rectangle at eave height, facing down in a darkened wall
        // colour, closes the underside of the overhang.
        mb.FlatQuad(a, c, d, e, -Vector3.UnitY, Palette.Shade(wall, 0.8f));
    }

    // ===================================================================== facades
    static void Facade(MeshBuilder mb, Building b, Random rng)
    {
        // Styled buildings return after their own facade; any other style falls through to the
        // generic facade below.
        switch (b.Style)
        {
            case BuildingStyle.Victorian:
                VictorianFacade(mb, b, rng);
                return;
            case BuildingStyle.Office:
                OfficeFacade(mb, b);
                return;
            case BuildingStyle.Haussmann:
                HaussmannFacade(mb, b, rng);
                return;
            case BuildingStyle.Venetian:
                VenetianFacade(mb, b, rng);
                return;
        }

        // Flat and domed roofs get pointed openings and may get an awning and a balcony; pitched
        // roofs get square windows with shutters.
        bool arched = b.Roof is RoofKind.Flat or RoofKind.Dome;
        var glass = Palette.Of(Surface.Window);
        var door = Palette.Of(Surface.Door);
        var trim = Palette.Shade(Palette.Of(Surface.Cornice), 0.96f);
        // The shutter shade is drawn whether or not shutters are built, so the rng always advances
        // at least once here.
        var shutter = Palette.Shade(Palette.Of(Surface.Shutter), 0.85f + 0.3f * rng.NextSingle());
        // Floors are stacked down from the wall top, so any wall below Floors × FloorHeight is
        // left plain.
        float ground = b.WallTop - b.Floors * World.FloorHeight;

        // Index 0 is the +Z wall from Sides, which gets the door.
        foreach (var (index, side) in Sides(b).Select((s, idx) => (idx, s)))
        {
            // About one bay per 4.2 units, at least one: a 10-unit wall gets 2 bays of 5, centred
            // at 2.5 and 7.5.
            int bays = Math.Max(1, (int)(side.Len / 4.2f));
            float bay = side.Len / bays;
            for (int floor = 0; floor < b.Floors; floor++)
                for (int k = 0; k < bays; k++)
                {
                    float c = bay * (k + 0.5f);
                    // The door takes bay index bays / 2 on the ground floor of side 0 (the second
                    // of two bays). It is 1.7 wide, 2.8 tall from the ground line and pointed when
                    // arched.
                    if (floor == 0 && index == 0 && k == bays / 2)
                    {
                        Opening(mb, side, c, 1.7f, ground, ground + 2.8f, arched ? 0.7f : 0f, 0.2f, trim, door);
                        continue;
                    }
                    // Windows sit 0.95 above each floor line and are 1.55 tall; pointed ones are
                    // narrower, 0.9 against 1.
                    float y0 = ground + floor * World.FloorHeight + 0.95f;
                    float y1 = y0 + 1.55f;
                    Opening(mb, side, c, arched ? 0.9f : 1f, y0, y1, arched ? 0.45f : 0f, 0.14f, trim, glass);
                    // sill
                    float half = 0.6f;
                    // The sill is a ledge 1.2 wide: a top face 0.16 deep just under the window,
                    // then a front face 0.12 tall at that depth.
                    mb.FlatQuad(side.At(c - half, y0 - 0.02f, 0f), side.At(c + half, y0 - 0.02f, 0f),
                                side.At(c + half, y0 - 0.02f, 0.16f), side.At(c - half, y0 - 0.02f, 0.16f), Vector3.UnitY, trim);
                    mb.FlatQuad(side.At(c - half, y0 - 0.14f, 0.16f), side.At(c + half, y0 - 0.14f, 0.16f),
                                side.At(c + half, y0 - 0.02f, 0.16f), side.At(c - half, y0 - 0.02f, 0.16f), side.Normal, trim);
                    // Square windows only: two shutters 0.56 wide, centred 0.82 either side.
                    if (!arched)
                        foreach (float dx in new[] { -0.82f, 0.82f })
                            mb.FlatQuad(side.At(c + dx - 0.28f, y0, 0.05f), side.At(c + dx + 0.28f, y0, 0.05f),
                                        side.At(c + dx + 0.28f, y1, 0.05f), side.At(c + dx - 0.28f, y1, 0.05f), side.Normal, shutter);
                }
        }
        // Because && stops early, the awning and balcony checks draw from rng only when arched,
        // and the balcony check only with at least two floors. The balcony goes on side 2, the +X
        // wall, at first-floor height.
        if (arched && rng.NextDouble() < 0.35) Awning(mb, Sides(b)[0], ground, rng);
        if (arched && b.Floors >= 2 && rng.NextDouble() < 0.3) Balcony(mb, Sides(b)[2], ground + World.FloorHeight);
    }

    /// Tall narrow sash windows with hoods, a stoop at the door and a bay window running up the front.
    static void VictorianFacade(MeshBuilder mb, Building b, Random rng)
    {
        var glass = Palette.Of(Surface.Window);
        var trim = Palette.Of(Surface.Trim);

        // A sash 0.85 wide and 1.9 tall, with a hood box projecting from 2.05 to 2.3 above its
        // bottom.
        void Window(Side side, float c, float y0)
        {
            Opening(mb, side, c, 0.85f, y0, y0 + 1.9f, 0f, 0.16f, trim, glass);
            // At turns wall-local offsets into world points. On walls whose normal points along a
            // negative axis the corners swap, so Min and Max hand Box a proper low and high
            // corner.
            var lo = side.At(c - 0.7f, y0 + 2.05f, 0f);
            var hi = side.At(c + 0.7f, y0 + 2.3f, 0.18f);
            mb.Box(Vector3.Min(lo, hi), Vector3.Max(lo, hi), trim, true);
        }

        var wall = Palette.Of(b.Wall);
        float ground = b.WallTop - b.Floors * World.FloorHeight;
        // The front is side 1 (−Z) when CenterZ lies less than 20 past a multiple of 40, and side
        // 0 (+Z) otherwise. CenterZ = 5 leaves 5, 40 − 5 = 35 > 20, so side 1; CenterZ = −5 leaves
        // 35, so side 0.
        var sides = Sides(b);
        // the front faces whichever street is nearer
        int front = 40f - (b.CenterZ % 40f + 40f) % 40f > 20f ? 1 : 0;

        for (int s = 0; s < 4; s++)
        {
            var side = sides[s];
            // Side walls (+X and −X) shorter than 10 get no windows.
            if (s >= 2 && side.Len < 10f) continue;
            // Bays of about 2.6 units, narrower than the generic facade's 4.2.
            int bays = Math.Max(1, (int)(side.Len / 2.6f));
            float bay = side.Len / bays;
            for (int floor = 0; floor < b.Floors; floor++)
                for (int k = 0; k < bays; k++)
                {
                    float c = bay * (k + 0.5f);
                    float y0 = ground + floor * World.FloorHeight + 0.7f;
                    // The door takes the front's first ground-floor bay, starting 0.6 above the
                    // ground line. Its stone stoop reaches from 1.5 below that line and 1.4 out
                    // from the wall.
                    if (s == front && floor == 0 && k == 0)
                    {
                        Opening(mb, side, c, 1.1f, ground + 0.6f, ground + 3f, 0f, 0.18f, trim, Palette.Of(Surface.Door));
                        var lo = side.At(c - 0.9f, ground - 1.5f, 0f);
                        var hi = side.At(c + 0.9f, ground + 0.6f, 1.4f);
                        mb.Box(Vector3.Min(lo, hi), Vector3.Max(lo, hi), Palette.Of(Surface.Stone), true);
                    }
                    else if (s != front || floor <= 0 || !(side.Len > 6f) || k != bays - 1)
                        Window(side, c, y0);   // the bay window takes the last bay upstairs
                }
        }

        // Needs two floors and a front longer than 6, the same test that left its bay bare above.
        // The box spans Len − 3.5 to Len − 0.7 and stands 0.9 out: on an 11-unit front with four
        // 2.75 bays, the last bay's centre at 9.625 falls inside it.
        var face = sides[front];
        if (b.Floors >= 2 && face.Len > 6f)
        {
            float at = face.Len - 2.1f;
            float half = 1.4f;
            float bottom = ground + 2.72f;
            float top = b.WallTop - 0.3f;
            var lo = face.At(at - half, bottom, 0f);
            var hi = face.At(at + half, top, 0.9f);
            mb.Box(Vector3.Min(lo, hi), Vector3.Max(lo, hi), wall, true);
            var capLo = face.At(at - half - 0.15f, top, 0f);
            var capHi = face.At(at + half + 0.15f, top + 0.3f, 1.05f);
            mb.Box(Vector3.Min(capLo, capHi), Vector3.Max(capLo, capHi), trim, true);
            // A copy of the front wall starting at the bay's outer face and 2.8 long, so Window
            // centres glass on it (along = half) on each upper floor.
            var bayFront = face with { Start = face.At(at - half, 0f, 0.9f), Len = half * 2 };
            for (int floor = 1; floor < b.Floors; floor++)
                Window(bayFront, half, ground + floor * World.FloorHeight + 0.7f);
        }

        // A band 0.35 tall just under the wall top, overhanging 0.15, in trim or in darkened wall
        // at even odds.
        mb.Box(new Vector3(b.X0 - 0.15f, b.WallTop - 0.35f, b.Z0 - 0.15f), new Vector3(b.X1 + 0.15f, b.WallTop, b.Z1 + 0.15f),
               rng.NextDouble() < 0.5 ? trim : Palette.Shade(wall, 0.8f), true);
    }

    /// Shopfronts on the ground floor, French windows above, iron balconies on the first and top floors.
    static void HaussmannFacade(MeshBuilder mb, Building b, Random rng)
    {
        var glass = Palette.Of(Surface.Window);
        var lit = Palette.Of(Surface.WindowLit);
        // Stone trim is the wall colour brightened by 8%; the iron colour is fixed.
        var stone = Palette.Shade(Palette.Of(b.Wall), 1.08f);
        var iron = new Color(32, 34, 38);
        float ground = b.WallTop - b.Floors * World.FloorHeight;
        foreach (var side in Sides(b))
        {
            // Shopfront bays of about 3.2 units, each glazed across 76% of its width from 0.3 to
            // 2.7 above the ground line, lit with a 60% chance.
            int bays = Math.Max(1, (int)(side.Len / 3.2f));
            float bay = side.Len / bays;
            for (int k = 0; k < bays; k++)
            {
                float c = bay * (k + 0.5f);
                mb.FlatQuad(side.At(c - bay * 0.38f, ground + 0.3f, 0.04f), side.At(c + bay * 0.38f, ground + 0.3f, 0.04f),
                            side.At(c + bay * 0.38f, ground + 2.7f, 0.04f), side.At(c - bay * 0.38f, ground + 2.7f, 0.04f),
                            side.Normal, rng.NextDouble() < 0.6 ? lit : glass);
            }
            // A stone band 0.12 deep runs the whole wall just below the first floor line.
            var bandLo = side.At(0f, ground + World.FloorHeight - 0.35f, 0f);
            var bandHi = side.At(side.Len, ground + World.FloorHeight - 0.1f, 0.12f);
            mb.Box(Vector3.Min(bandLo, bandHi), Vector3.Max(bandLo, bandHi), stone, true);
            for (int floor = 1; floor < b.Floors; floor++)
            {
                float y0 = ground + floor * World.FloorHeight + 0.55f;
                for (int k = 0; k < bays; k++)
                    Opening(mb, side, bay * (k + 0.5f), 1f, y0, y0 + 2.05f, 0f, 0.13f, stone, rng.NextDouble() < 0.45 ? lit : glass);
                // Floors 1 and Floors − 1 get a slab 0.55 deep and an iron rail 0.8 above the
                // window bottom; with two floors both tests pick the same floor, which is built
                // once.
                if (floor == 1 || floor == b.Floors - 1)
                {
                    var slabLo = side.At(0.2f, y0 - 0.25f, 0f);
                    var slabHi = side.At(side.Len - 0.2f, y0 - 0.1f, 0.55f);
                    mb.Box(Vector3.Min(slabLo, slabHi), Vector3.Max(slabLo, slabHi), stone, true);
                    var railLo = side.At(0.2f, y0 + 0.75f, 0.5f);
                    var railHi = side.At(side.Len - 0.2f, y0 + 0.85f, 0.56f);
                    mb.Box(Vector3.Min(railLo, railHi), Vector3.Max(railLo, railHi), iron, true);
                }
            }
        }
    }

    /// Pointed marble-framed windows, a water door in every side, now and then a loggia and a chimney pot.
    static void VenetianFacade(MeshBuilder mb, Building b, Random rng)
    {
        var glass = Palette.Of(Surface.Window);
        var lit = Palette.Of(Surface.WindowLit);
        var marble = Palette.Of(Surface.Marble);
        var door = Palette.Of(Surface.Door);
        float ground = b.WallTop - b.Floors * World.FloorHeight;
        foreach (var side in Sides(b))
        {
            int bays = Math.Max(1, (int)(side.Len / 2.6f));
            float bay = side.Len / bays;
            // Each of the four walls gets a pointed door 1.3 wide at its midpoint.
            Opening(mb, side, side.Len / 2, 1.3f, ground + 0.2f, ground + 2.6f, 0.65f, 0.15f, marble, door);
            for (int floor = 1; floor < b.Floors; floor++)
            {
                float y0 = ground + floor * World.FloorHeight + 0.6f;
                for (int k = 0; k < bays; k++)
                    Opening(mb, side, bay * (k + 0.5f), 0.8f, y0, y0 + 1.9f, 0.45f, 0.12f, marble, rng.NextDouble() < 0.3 ? lit : glass);
                if (floor == 1 && rng.NextDouble() < 0.4)
                {
                    float c = side.Len / 2;
                    // The loggia's half-width is capped at 1.6 and kept 0.3 inside each end on
                    // shorter walls.
                    float half = MathF.Min(1.6f, side.Len / 2 - 0.3f);
                    var slabLo = side.At(c - half, y0 - 0.2f, 0f);
                    var slabHi = side.At(c + half, y0 - 0.05f, 0.7f);
                    mb.Box(Vector3.Min(slabLo, slabHi), Vector3.Max(slabLo, slabHi), marble, true);
                    var railLo = side.At(c - half, y0 + 0.8f, 0.62f);
                    var railHi = side.At(c + half, y0 + 0.9f, 0.7f);
                    mb.Box(Vector3.Min(railLo, railHi), Vector3.Max(railLo, railHi), marble, true);
                }
            }
        }
        if (rng.NextDouble() < 0.7)
        {
            // The chimney pot stands at a random point on the wall top, 1.2 in from each edge,
            // with a flared head.
            var at = new Vector3(b.X0 + 1.2f + rng.NextSingle() * (b.Width - 2.4f), b.WallTop, b.Z0 + 1.2f + rng.NextSingle() * (b.Depth - 2.4f));
            var brick = Palette.Of(Surface.Brick);
            mb.Lathe(at, [(0.3f, 0f), (0.3f, 2.4f), (0.75f, 3.2f), (0.75f, 3.45f), (0f, 3.5f)], 6, brick, 0f);
        }
    }

    /// Curtain wall: a glass band per floor, mullions running the full height.
    static void OfficeFacade(MeshBuilder mb, Building b)
    {
        var glass = Palette.Of(Surface.GlassBlue);
        var frame = Palette.Shade(Palette.Of(b.Wall), 0.85f);
        float ground = b.WallTop - b.Floors * World.FloorHeight;
        foreach (var side in Sides(b))
        {
            // Glass runs from 0.5 to Len − 0.5 along each wall.
            float from = 0.5f;
            float to = side.Len - 0.5f;
            for (int floor = 0; floor < b.Floors; floor++)
            {
                // Each floor's band starts 0.9 above its floor line (0.3 on the ground floor) and
                // stops 0.4 below the next one.
                float y0 = ground + floor * World.FloorHeight + (floor == 0 ? 0.3f : 0.9f);
                float y1 = ground + (floor + 1) * World.FloorHeight - 0.4f;
                mb.FlatQuad(side.At(from, y0, 0.04f), side.At(to, y0, 0.04f), side.At(to, y1, 0.04f), side.At(from, y1, 0.04f), side.Normal, glass);
            }
            // Only inner mullions are drawn, since k starts at 1. A 10-unit wall has 9 units of
            // glass, 5 panes and 4 mullions, 1.8 apart starting at 2.3.
            int panes = Math.Max(1, (int)((to - from) / 1.8f));
            for (int k = 1; k < panes; k++)
            {
                float c = from + (to - from) * k / panes;
                mb.FlatQuad(side.At(c - 0.1f, ground, 0.08f), side.At(c + 0.1f, ground, 0.08f),
                            side.At(c + 0.1f, b.WallTop, 0.08f), side.At(c - 0.1f, b.WallTop, 0.08f), side.Normal, frame);
            }
        }
    }

    /// The four walls of a building: front (+Z), back (−Z), east (+X), west (−X).
    static Side[] Sides(Building b) => new[]
    {
        new Side(new Vector3(b.X0, 0f, b.Z1), Vector3.UnitX, Vector3.UnitZ, b.Width),
        new Side(new Vector3(b.X0, 0f, b.Z0), Vector3.UnitX, -Vector3.UnitZ, b.Width),
        new Side(new Vector3(b.X1, 0f, b.Z0), Vector3.UnitZ, Vector3.UnitX, b.Depth),
        new Side(new Vector3(b.X0, 0f, b.Z0), Vector3.UnitZ, -Vector3.UnitX, b.Depth),
    };

    /// A framed window or door centred at `c` along the wall, optionally with a pointed top.
    static void Opening(MeshBuilder mb, Side side, float c, float w, float y0, float y1, float arch, float frameWidth, Color frame, Color fill)
    {
        // Draws one flat shape at offset `off` from the wall: a rectangle up to the springing line
        // top − arch, then, if arch is positive, a triangle up to the apex at `top`.
        void Shape(float off, float hw, float bottom, float top, Color color)
        {
            float spring = top - arch;
            mb.FlatQuad(side.At(c - hw, bottom, off), side.At(c + hw, bottom, off), side.At(c + hw, spring, off), side.At(c - hw, spring, off), side.Normal, color);
            if (arch > 0f)
                mb.FlatTri(side.At(c - hw, spring, off), side.At(c + hw, spring, off), side.At(c, top, off), side.Normal, color);
        }

        // The frame sits 0.03 out, larger by frameWidth at the sides and top and by half that at
        // the bottom. The fill sits 0.06 out, in front of it, covering all but the frame's border.
        Shape(0.03f, w / 2 + frameWidth, y0 - frameWidth * 0.5f, y1 + frameWidth, frame);
        Shape(0.06f, w / 2, y0, y1, fill);
    }

    /// A striped shop awning over the ground floor.
    static void Awning(MeshBuilder mb, Side side, float ground, Random rng)
    {
        // The stripe colour is one of three, picked from the building's rng.
        var stripe = Palette.Of(new[] { Surface.AwningRed, Surface.AwningBlue, Surface.AwningGreen }[rng.Next(3)]);
        var canvas = Palette.Of(Surface.Canvas);
        float top = ground + 3f;
        float drop = 0.6f;
        float reach = 1.4f;
        float from = 0.6f;
        float to = side.Len - 0.6f;
        // At least two strips of about 0.7 each, alternating stripe colour and canvas.
        int strips = Math.Max(2, (int)((to - from) / 0.7f));
        // The canvas slopes 1.4 out and 0.6 down; Normal·0.6 + Y·1.4 is perpendicular to that
        // slope, so it is the canvas's upward face direction.
        var up = Vector3.Normalize(side.Normal * drop + Vector3.UnitY * reach);
        for (int k = 0; k < strips; k++)
        {
            float u0 = from + (to - from) * k / strips;
            float u1 = from + (to - from) * (k + 1) / strips;
            var color = k % 2 == 0 ? stripe : canvas;
            var a = side.At(u0, top, 0.02f);
            var c = side.At(u1, top, 0.02f);
            var d = side.At(u1, top - drop, reach);
            var e = side.At(u0, top - drop, reach);
            mb.FlatQuad(a, c, d, e, up, color);
            // Each strip is drawn twice with opposite normals, the underside darkened to 80%, plus
            // a valance 0.25 deep hanging from its outer edge.
            mb.FlatQuad(a, c, d, e, -up, Palette.Shade(color, 0.8f));
            mb.FlatQuad(e, d, d - Vector3.UnitY * 0.25f, e - Vector3.UnitY * 0.25f, side.Normal, color);
        }
    }

    /// A wooden balcony in the middle of a wall.
    static void Balcony(MeshBuilder mb, Side side, float floor)
    {
        var wood = Palette.Of(Surface.Wood);
        // A closed box 2.6 wide, 2 tall and 0.9 deep centred on the wall, with a wider cap; the
        // dark quad on its front stands for the open inside.
        float c = side.Len / 2;
        float bottom = floor + 0.25f;
        float top = bottom + 2f;
        var lo = side.At(c - 1.3f, bottom, 0f);
        var hi = side.At(c + 1.3f, top, 0.9f);
        mb.Box(Vector3.Min(lo, hi), Vector3.Max(lo, hi), wood, true);
        var capLo = side.At(c - 1.45f, top, 0f);
        var capHi = side.At(c + 1.45f, top + 0.15f, 1.05f);
        mb.Box(Vector3.Min(capLo, capHi), Vector3.Max(capLo, capHi), Palette.Shade(wood, 1.15f), true);
        var shadow = Palette.Of(Surface.Shadow);
        mb.FlatQuad(side.At(c - 1.1f, bottom + 0.3f, 0.92f), side.At(c + 1.1f, bottom + 0.3f, 0.92f),
                    side.At(c + 1.1f, top - 0.25f, 0.92f), side.At(c - 1.1f, top - 0.25f, 0.92f), side.Normal, shadow);
    }

    /// Plant rooms, battlements, stair huts, pergolas and chimneys.
    static void RoofDetails(MeshBuilder mb, Building b, Random rng)
    {
        // The cornice top, the same height the dome drum stands on.
        float roofY = b.WallTop + 0.45f;
        var cornice = Palette.Of(Surface.Cornice);
        // Office buildings get only a central plant room, whatever their roof: at most 6 by 5 or
        // 40% of the footprint, and 3 tall.
        if (b.Style == BuildingStyle.Office)
        {
            var concrete = Palette.Of(Surface.Concrete);
            float w = MathF.Min(6f, b.Width * 0.4f);
            float d = MathF.Min(5f, b.Depth * 0.4f);
            mb.Box(new Vector3(b.CenterX - w / 2, roofY, b.CenterZ - d / 2), new Vector3(b.CenterX + w / 2, roofY + 3f, b.CenterZ + d / 2), concrete, true);
            return;
        }

        if (b.Roof == RoofKind.Flat)
        {
            // With a 40% chance, battlements run along all four edges: about one merlon per 1.3
            // units, 0.44 wide and 0.55 tall, set 0.3 in from the edge.
            if (rng.NextDouble() < 0.4)
                foreach (var side in Sides(b))
                {
                    int count = (int)(side.Len / 1.3f);
                    for (int k = 0; k < count; k++)
                    {
                        float c = side.Len * (k + 0.5f) / count;
                        var lo = side.At(c - 0.22f, roofY, 0.3f);
                        var hi = side.At(c + 0.22f, roofY + 0.55f, 0f);
                        mb.Box(Vector3.Min(lo, hi), Vector3.Max(lo, hi), cornice, true);
                    }
                }

            // A stair hut in the X1, Z0 corner, only on roofs over 7 each way. When it is built,
            // the return skips the pergola check and its draw.
            if (rng.NextDouble() < 0.45 && b.Width > 7f && b.Depth > 7f)
            {
                // stair hut
                var wall = Palette.Of(b.Wall);
                var lo = new Vector3(b.X1 - 3.4f, roofY, b.Z0 + 1f);
                var hi = new Vector3(b.X1 - 1f, roofY + 2.3f, b.Z0 + 3.4f);
                mb.Box(lo, hi, wall, true);
                mb.Box(lo + new Vector3(-0.15f, 2.3f, -0.15f), hi + new Vector3(0.15f, 0.2f, 0.15f), cornice, true);
                mb.FlatQuad(new Vector3(lo.X + 0.7f, roofY, hi.Z + 0.02f), new Vector3(lo.X + 1.6f, roofY, hi.Z + 0.02f),
                            new Vector3(lo.X + 1.6f, roofY + 1.9f, hi.Z + 0.02f), new Vector3(lo.X + 0.7f, roofY + 1.9f, hi.Z + 0.02f),
                            Vector3.UnitZ, Palette.Of(Surface.Door));
                return;
            }

            // Pergola: four posts 1.6 from the centre and five canvas strips over 3.6 units of Z,
            // sloping from 2.25 to 2.05 above the roof.
            if (rng.NextDouble() < 0.3 && b.Width > 6f && b.Depth > 6f)
            {
                // pergola
                var wood = Palette.Of(Surface.Wood);
                float x = b.CenterX;
                float z = b.CenterZ;
                foreach (var (dx, dz) in new[] { (-1.6f, -1.6f), (1.6f, -1.6f), (-1.6f, 1.6f), (1.6f, 1.6f) })
                    mb.Box(new Vector3(x + dx - 0.08f, roofY, z + dz - 0.08f), new Vector3(x + dx + 0.08f, roofY + 2.2f, z + dz + 0.08f), wood, true);
                var stripe = Palette.Of(new[] { Surface.AwningRed, Surface.AwningBlue, Surface.AwningGreen }[rng.Next(3)]);
                for (int k = 0; k < 5; k++)
                {
                    float x0 = x - 1.8f + 3.6f * k / 5f;
                    float x1 = x - 1.8f + 3.6f * (k + 1) / 5f;
                    var color = k % 2 == 0 ? stripe : Palette.Of(Surface.Canvas);
                    var a = new Vector3(x0, roofY + 2.25f, z - 1.8f);
                    var c = new Vector3(x1, roofY + 2.25f, z - 1.8f);
                    var d = new Vector3(x1, roofY + 2.05f, z + 1.8f);
                    var e = new Vector3(x0, roofY + 2.05f, z + 1.8f);
                    mb.FlatQuad(a, c, d, e, Vector3.UnitY, color);
                    mb.FlatQuad(a, c, d, e, -Vector3.UnitY, Palette.Shade(color, 0.75f));
                }
            }
        }
        else if (b.Roof is RoofKind.Hip or RoofKind.Gable && rng.NextDouble() < 0.5)
        {
            // Hip and gable roofs get a stone chimney with a 50% chance, offset from the centre
            // and rising 0.7 past ridge height.
            float x = b.CenterX + b.Width * 0.22f;
            float z = b.CenterZ - b.Depth * 0.12f;
            mb.Box(new Vector3(x - 0.35f, b.WallTop, z - 0.35f), new Vector3(x + 0.35f, b.WallTop + b.RoofHeight + 0.7f, z + 0.35f), Palette.Of(Surface.Stone), true);
        }
    }

    /// Eight pointed windows round a dome's drum.
    static void DrumWindows(MeshBuilder mb, Vector3 baseCenter, float r)
    {
        var glass = Palette.Of(Surface.Window);
        // Eight windows, one per 45 degrees. `across` is the horizontal tangent, so each window
        // lies flat against the drum.
        for (int k = 0; k < 8; k++)
        {
            float angle = k * MathHelper.TwoPi / 8;
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            var across = new Vector3(-outward.Z, 0f, outward.X);
            // Set just outside the drum's 1.02 r radius; bottom, springing and apex at 0.07 r,
            // 0.22 r and 0.3 r stay below the 0.35 r drum top.
            var at = baseCenter + outward * (r * 1.02f + 0.03f);
            float half = r * 0.07f;
            float sill = r * 0.07f;
            float spring = r * 0.22f;
            float apex = r * 0.3f;
            mb.FlatQuad(at - across * half + Vector3.UnitY * sill, at + across * half + Vector3.UnitY * sill,
                        at + across * half + Vector3.UnitY * spring, at - across * half + Vector3.UnitY * spring, outward, glass);
            mb.FlatTri(at - across * half + Vector3.UnitY * spring, at + across * half + Vector3.UnitY * spring, at + Vector3.UnitY * apex, outward, glass);
        }
    }

    // ===================================================================== trees
    static void Tree(MeshBuilder mb, Tree t, bool detailed)
    {
        var foot = new Vector3(t.X, t.Base, t.Z);
        float h = t.Height;
        float r = t.Radius;
        var leaf = Palette.Of(t.Dark ? Surface.LeafDark : Surface.Leaf);
        var bark = Palette.Of(Surface.Trunk);

        switch (t.Kind)
        {
            case TreeKind.Round:
            {
                // Detailed: a trunk up to 0.52 of the height and three foliage clumps. One is
                // central at two thirds of the height; two smaller ones are offset by Spin and
                // shaded differently.
                if (detailed)
                {
                    mb.Lathe(foot, [(0.32f, 0f), (0.22f, h * 0.5f), (0f, h * 0.52f)], 5, bark, t.Spin);
                    var clumps = new (Vector3 At, float Radius, float Shade)[]
                    {
                        (foot + new Vector3(0f, h * 0.66f, 0f), r, 1f),
                        (foot + Offset(t.Spin, r * 0.6f) + new Vector3(0f, h * 0.55f, 0f), r * 0.68f, 0.9f),
                        (foot + Offset(t.Spin + 2.3f, r * 0.55f) + new Vector3(0f, h * 0.78f, 0f), r * 0.6f, 1.08f),
                    };
                    // Branches run from 0.42 of the height to the two offset clumps only; the
                    // first, central clump is skipped, since the trunk already reaches into it.
                    foreach (var clump in clumps.Skip(1))
                        Branch(mb, foot + new Vector3(0f, h * 0.42f, 0f), clump.At, 0.12f, bark);
                    foreach (var (at, radius, shade) in clumps)
                        Blob(mb, at, radius, radius * 0.85f, Palette.Shade(leaf, shade), 6, t.Spin);
                    return;
                }
                // Far: a four-sided trunk and one lathed crown from 0.3 of the height to the top.
                mb.Lathe(foot, [(0.35f, 0f), (0.25f, h * 0.45f), (0f, h * 0.45f)], 4, bark, t.Spin);
                float y = h * 0.3f;
                float crown = h - y;
                mb.Lathe(foot + Vector3.UnitY * y,
                    [(0f, 0f), (r * 0.75f, crown * 0.12f), (r, crown * 0.42f), (r * 0.85f, crown * 0.72f), (r * 0.4f, crown * 0.93f), (0f, crown)],
                    4, leaf, t.Spin);
                return;
            }
            case TreeKind.Bare:
            {
                if (detailed)
                {
                    BareTree(mb, t);
                    return;
                }
                // Far bare tree: a crown-shaped lathe in a bark-and-snow mix instead of boughs.
                mb.Lathe(foot, [(0.3f, 0f), (0.22f, h * 0.45f), (0f, h * 0.45f)], 4, bark, t.Spin);
                float y = h * 0.35f;
                float crown = h - y;
                mb.Lathe(foot + Vector3.UnitY * y,
                    [(0f, 0f), (r * 0.6f, crown * 0.15f), (r * 0.9f, crown * 0.5f), (r * 0.6f, crown * 0.85f), (0f, crown)],
                    4, SnowyTwigs(bark), t.Spin);
                return;
            }
            case TreeKind.Cypress:
            {
                var green = Palette.Shade(Palette.Of(Surface.Cypress), t.Dark ? 0.9f : 1.05f);
                // A stub trunk 1.2 tall; the foliage profile starts at 0.8, below its top, so the
                // two overlap.
                mb.Lathe(foot, [(0.25f, 0f), (0.2f, 1.2f), (0f, 1.2f)], 4, bark, t.Spin);
                if (detailed)
                {
                    mb.Lathe(foot,
                        [(0f, 0.8f), (r * 0.85f, h * 0.12f), (r, h * 0.3f), (r * 0.92f, h * 0.48f), (r * 0.68f, h * 0.7f), (r * 0.32f, h * 0.9f), (0f, h)],
                        7, green, t.Spin);
                    return;
                }
                mb.Lathe(foot, [(0f, 0.8f), (r, h * 0.25f), (r * 0.75f, h * 0.6f), (0f, h)], 4, green, t.Spin);
                return;
            }
            case TreeKind.Palm:
                Palm(mb, t, detailed);
                return;
            // Bushes have no far version: with detailed false they add nothing.
            case TreeKind.Bush:
                if (detailed)
                    Blob(mb, foot + new Vector3(0f, h * 0.45f, 0f), r, h * 0.55f, Palette.Shade(leaf, 0.92f), 6, t.Spin);
                return;
            default:
                return;
        }
    }

    /// A leafless winter tree: trunk, boughs and twigs, each with a line of snow along its top.
    static void BareTree(MeshBuilder mb, Tree t)
    {
        var foot = new Vector3(t.X, t.Base, t.Z);
        float h = t.Height;
        float r = t.Radius;
        var bark = Palette.Of(Surface.Trunk);
        var snow = Palette.Of(Surface.Snow);
        // Boughs start at the fork, 45% of the way up, where a small snow cap sits on the trunk.
        var fork = foot + new Vector3(0f, h * 0.45f, 0f);
        mb.Lathe(foot, [(0.3f, 0f), (0.24f, h * 0.45f), (0.16f, h * 0.6f), (0f, h * 0.62f)], 5, bark, t.Spin);
        mb.Lathe(fork, [(0.4f, 0f), (0.34f, 0.18f), (0.18f, 0.3f), (0f, 0.34f)], 6, snow, t.Spin);
        for (int i = 0; i < BareBoughs; i++)
        {
            // Boughs are spread evenly by angle from Spin, each nudged by up to 0.3 radians by a
            // sine of its index.
            float angle = t.Spin + i * MathHelper.TwoPi / BareBoughs + 0.3f * MathF.Sin(i * 2.7f);
            // Tips rise to 0.52–0.92 of the height and reach 0.4 to 0.9 of the radius out. Starts
            // climb 0, 0.05 or 0.1 of the height, by i % 3.
            float rise = 0.72f + 0.2f * MathF.Sin(i * 1.9f + t.Spin);
            var from = fork + new Vector3(0f, i % 3 * h * 0.05f, 0f);
            var tip = foot + Offset(angle, r * (0.65f + 0.25f * MathF.Cos(i * 1.3f))) + new Vector3(0f, h * rise, 0f);
            Branch(mb, from, tip, 0.1f, bark);
            // Each bough and twig gets a thinner snow-coloured twin raised slightly above it,
            // lying along its top.
            Branch(mb, from + Vector3.UnitY * 0.12f, tip + Vector3.UnitY * 0.1f, BareSnowRidge, snow);
            Blob(mb, tip + Vector3.UnitY * 0.12f, 0.26f, 0.12f, snow, 6, t.Spin + i);
            for (int k = 0; k < BareTwigs; k++)
            {
                // Three twigs at −0.55, 0 and +0.55 radians around the bough's direction, rising
                // 0.08, 0.13 and 0.18 of the height above its tip; their snow covers the first 75%
                // only.
                float twigAngle = angle + (k - 1) * 0.55f;
                var twig = tip + Offset(twigAngle, r * 0.35f) + new Vector3(0f, h * (0.08f + 0.05f * k), 0f);
                Branch(mb, tip, twig, 0.04f, bark);
                Branch(mb, tip + Vector3.UnitY * 0.05f, Vector3.Lerp(tip, twig, 0.75f) + Vector3.UnitY * 0.05f, 0.035f, snow);
            }
        }
    }

    /// Bark lightened and mixed with snow, for a far bare tree's crown.
    static Color SnowyTwigs(Color bark)
    {
        // Colours become 0–1 vectors; the bark is brightened 25% and moved 45% toward snow.
        var light = Palette.Shade(bark, 1.25f).ToVector3();
        var mixed = Vector3.Lerp(light, Palette.Of(Surface.Snow).ToVector3(), 0.45f);
        var color = new Color(mixed);
        // A Color built from a Vector3 gets full alpha, so the bark's alpha is copied back.
        color.A = bark.A;
        return color;
    }

    /// <summary>
    /// Horizontal offset at `angle` radians, measured from +X toward +Z.
    /// </summary>
    static Vector3 Offset(float angle, float distance) =>
        new Vector3(MathF.Cos(angle) * distance, 0f, MathF.Sin(angle) * distance);

    /// A rounded lump of foliage (or snow) centred on `center`, `half` high either way.
    static void Blob(MeshBuilder mb, Vector3 center, float r, float half, Color color, int segs, float spin) =>
        mb.Lathe(center - Vector3.UnitY * half,
            [(0f, 0f), (r * 0.7f, half * 0.3f), (r, half), (r * 0.8f, half * 1.55f), (r * 0.35f, half * 1.92f), (0f, half * 2f)],
            segs, color, spin);

    /// <summary>
    /// A four-sided tube tapering to 60% of its radius at `to`.
    /// </summary>
    static void Branch(MeshBuilder mb, Vector3 from, Vector3 to, float radius, Color color) =>
        Tube(mb, new[] { from, to }, new[] { radius, radius * 0.6f }, 4, new[] { color });

    /// A tube along `path`, its radius per point, colours cycling per segment.
    static void Tube(MeshBuilder mb, Vector3[] path, float[] radius, int segs, Color[] colors)
    {
        for (int i = 0; i < path.Length - 1; i++)
        {
            // Each segment gets its own frame. `side` is perpendicular to the direction, using X
            // instead of Y as the helper axis within about 26 degrees of vertical, where the cross
            // product with Y would nearly vanish. Consecutive points must differ for the
            // normalise.
            var dir = Vector3.Normalize(path[i + 1] - path[i]);
            var side = Vector3.Normalize(Vector3.Cross(dir, MathF.Abs(dir.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY));
            var up = Vector3.Cross(side, dir);
            for (int k = 0; k < segs; k++)
            {
                float a0 = k * MathHelper.TwoPi / segs;
                float a1 = (k + 1) * MathHelper.TwoPi / segs;
                var n0 = side * MathF.Cos(a0) + up * MathF.Sin(a0);
                var n1 = side * MathF.Cos(a1) + up * MathF.Sin(a1);
                // Each face's normal is the mean of its two edge directions, of length cos(π/segs)
                // rather than 1. Colours cycle by segment, so two colours give ring bands.
                mb.FlatQuad(path[i] + n0 * radius[i], path[i] + n1 * radius[i], path[i + 1] + n1 * radius[i + 1], path[i + 1] + n0 * radius[i + 1],
                            (n0 + n1) / 2, colors[i % colors.Length]);
            }
        }
    }

    /// Where a palm's leaning trunk ends.
    static Vector3 PalmTop(Tree t) =>
        new Vector3(t.X, t.Base + t.Height, t.Z) + Offset(t.Spin, t.Height * 0.09f);

    static void Palm(MeshBuilder mb, Tree t, bool detailed)
    {
        var foot = new Vector3(t.X, t.Base, t.Z);
        float h = t.Height;
        float r = t.Radius;
        var leaf = Palette.Shade(Palette.Of(Surface.PalmLeaf), t.Dark ? 0.88f : 1f);
        var bark = Palette.Of(Surface.PalmTrunk);
        // The top leans out 9% of the height along Spin, the same end point the detailed trunk
        // path reaches at f = 1.
        var top = PalmTop(t);

        if (!detailed)
        {
            // Far palm: a trunk of full height and five two-triangle fronds from the leaning top;
            // each rises 0.5 at mid-length and ends 1.1 below the top, a full radius out.
            mb.Lathe(foot, [(0.32f, 0f), (0.2f, h), (0f, h)], 5, bark, t.Spin);
            for (int k = 0; k < 5; k++)
            {
                var dir = Offset(t.Spin + k * MathHelper.TwoPi / 5, 1f);
                var across = new Vector3(-dir.Z, 0f, dir.X) * 0.45f;
                var mid = top + dir * (r * 0.5f) + Vector3.UnitY * 0.5f;
                var tip = top + dir * r - Vector3.UnitY * 1.1f;
                mb.DoubleTri(top, mid + across, mid - across, leaf);
                mb.DoubleTri(mid + across, tip, mid - across, leaf);
            }
            return;
        }

        // the trunk leans toward the crown
        var path = new Vector3[8];
        var radii = new float[8];
        for (int k = 0; k <= 7; k++)
        {
            float f = k / 7f;
            // The lean grows with f², so the foot stands upright and the bend gathers toward the
            // crown; at f = 1 it meets PalmTop.
            path[k] = foot + Vector3.UnitY * (h * f) + Offset(t.Spin, h * 0.09f * f * f);
            radii[k] = MathHelper.Lerp(0.34f, 0.2f, f);
        }
        // Two colours cycle per segment, banding the seven segments.
        Tube(mb, path, radii, 6, new[] { bark, Palette.Shade(bark, 0.82f) });

        // coconuts
        for (int k = 0; k < 3; k++)
            mb.Lathe(top + Offset(t.Spin + k * 2.1f, 0.3f) - Vector3.UnitY * 0.45f, [(0f, 0f), (0.17f, 0.17f), (0f, 0.34f)], 5, Palette.Of(Surface.Wood), 0f);

        // fronds, alternately raised and drooping
        for (int k = 0; k < 10; k++)
        {
            // Ten fronds; odd ones turn 0.15 radians further and rise less, 0.2 against 0.55.
            var dir = Offset(t.Spin + k * MathHelper.TwoPi / 10 + k % 2 * 0.15f, 1f);
            var across = new Vector3(-dir.Z, 0f, dir.X);
            float lift = k % 2 == 0 ? 0.55f : 0.2f;
            var spine = new[]
            {
                top,
                top + dir * (r * 0.35f) + Vector3.UnitY * (0.25f + lift),
                top + dir * (r * 0.7f) + Vector3.UnitY * lift * 0.4f,
                top + dir * r - Vector3.UnitY * (1f - lift * 0.5f),
            };
            // Half-widths at the four spine points: narrow at the top, widest at 0.5 near the
            // frond's base, then tapering to a tip.
            var widths = new[] { 0.05f, 0.5f, 0.42f, 0.02f };
            // k % 3 gives shades of 0.92, 0.98 and 1.04.
            var color = Palette.Shade(leaf, 0.92f + 0.12f * (k % 3) / 2f);
            for (int s = 0; s < spine.Length - 1; s++)
            {
                var a = spine[s] + across * widths[s];
                var c = spine[s] - across * widths[s];
                var d = spine[s + 1] + across * widths[s + 1];
                var e = spine[s + 1] - across * widths[s + 1];
                // Each spine segment becomes two double-sided triangles between the frond's left
                // and right edges.
                mb.DoubleTri(a, d, e, color);
                mb.DoubleTri(a, e, c, color);
            }
        }
    }

    /// How far a tree's vertex moves in the wind: nothing at the foot, most in the crown.
    static float TreeSway(Vector3 p, Tree t)
    {
        // Height as a fraction of the tree, clamped to 0..1.2 so vertices above the nominal top
        // still get a bounded value.
        float up = Math.Clamp((p.Y - t.Base) / t.Height, 0f, 1.2f);
        switch (t.Kind)
        {
            case TreeKind.Round:
                // Round: no sway below 40% of the height, then linear up to 0.7 at the top; at up
                // = 0.7, (0.3 / 0.6) × 0.7 = 0.35.
                return up < 0.4f ? 0f : (up - 0.4f) / 0.6f * 0.7f;
            case TreeKind.Bare:
                // Bare: nothing below 45%, rising to 0.35 at the top.
                return up < 0.45f ? 0f : (up - 0.45f) / 0.55f * 0.35f;
            case TreeKind.Cypress:
                // Cypress bends quadratically from the ground up: 0.1125 at half height.
                return up * up * 0.45f;
            case TreeKind.Bush:
                return up * 0.3f;
            // Only palms reach here with vertices, since Tree builds none for kinds outside the
            // cases above. Above 95% of the height, sway grows with horizontal distance from the
            // palm top in radii: 0.25 at the top, 1.1 one radius out. Below that, the trunk sways
            // up × 0.25.
            default:
            {
                var top = PalmTop(t);
                float outward = Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(top.X, top.Z)) / t.Radius;
                return up > 0.95f ? 0.25f + outward * 0.85f : up * 0.25f;
            }
        }
    }

    /// One wall of a building: its start corner, the direction along it, its outward normal and its length.
    readonly record struct Side(Vector3 Start, Vector3 Dir, Vector3 Normal, float Len)
    {
        /// <summary>
        /// Start has Y = 0, so `y` is an absolute world height; `along` runs along the wall and
        /// `off` steps out along its normal.
        /// </summary>
        public Vector3 At(float along, float y, float off) => Start + Dir * along + Normal * off + Vector3.UnitY * y;
    }
}
