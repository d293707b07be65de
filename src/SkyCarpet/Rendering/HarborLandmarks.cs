/*
 * Builds the meshes for five harbour landmark kinds into a shared MeshBuilder. Build picks a
 * builder by the landmark's kind and passes a detail flag that adds small features such as
 * embrasures, gown folds, windows and bridge ropes. Each builder places boxes, lathed profiles and
 * flat quads and triangles in world space from the landmark's X, Z, Base, Width and Depth. Most
 * heights are measured from a ground level Sink above Base, while the bridge pieces use fixed
 * world heights. Limb turns a lathe into a column between any two points for the statue's arms.
 * The span takes its cable heights from HarborSites.BrooklynCable, and its stays fan from the
 * fixed world x positions 1450 and 1693.
 */
#region

using System;
using Microsoft.Xna.Framework;
using SkyCarpet.Game;

#endregion

// The harbour's landmarks: Liberty Island with its statue, Ellis Island, One World Trade Center and the
// Brooklyn Bridge's towers and span.

// ReSharper disable InconsistentNaming, NonReadonlyMemberInGetHashCode
namespace SkyCarpet.Rendering;

internal static class HarborLandmarks
{
    /// <summary>
    /// Gap between a landmark's Base and the ground level most heights count from; walls and boxes
    /// that start at l.Base reach 1.5 below that level, and Ellis's towers start at ground - 1.5,
    /// which is Base itself.
    /// </summary>
    private const float Sink = 1.5f;

    /// <summary>
    /// Kinds with no case add nothing; OneWtc is the only builder that ignores the detail flag.
    /// </summary>
    public static void Build(MeshBuilder mb, Landmark l, bool detailed)
    {
        switch (l.Kind)
        {
            case LandmarkKind.Liberty: Liberty(mb, l, detailed); break;
            case LandmarkKind.EllisIsland: Ellis(mb, l, detailed); break;
            case LandmarkKind.OneWtc: OneWtc(mb, l); break;
            case LandmarkKind.BrooklynTower: BrooklynTower(mb, l, detailed); break;
            case LandmarkKind.BrooklynSpan: BrooklynSpan(mb, l, detailed); break;
        }
    }

    // A straight limb between two points, oriented along them. Built at the origin and rotated, because every
    // part of the builder is written for y-up columns and the foot-bound-to-the-grid contract.
    private static void Limb(MeshBuilder mb, Vector3 a, Vector3 b, float ra, float rb, Color color, int segs = 7)
    {
        var axis = b - a;
        var len = axis.Length();
        // Vertex count before the lathe, passed to Transform as the first index to move.
        var first = mb.Count;
        // Built upright from the origin, radius ra at the foot and rb at height len, so after
        // rotation the foot lands on a and the tip on b.
        mb.Lathe(Vector3.Zero, [(ra, 0), (rb, len)], segs, color);
        var dir = axis / len;
        // The cross product is the rotation axis and its length is the sine of the tilt; near zero
        // the direction is parallel to the y axis and the identity is used.
        var up = Vector3.Cross(Vector3.Up, dir);
        var rot = up.LengthSquared() < 1e-6f
            ? Matrix.Identity
            : Matrix.CreateFromAxisAngle(Vector3.Normalize(up), MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Up, dir), -1f, 1f)));
        // XNA multiplies row vectors, so rot * translation turns the limb about the origin first
        // and then moves its foot to a; the other order would swing it around the world origin.
        mb.Transform(first, rot * Matrix.CreateTranslation(a));
    }

    // Liberty Island ground: a star fort of eleven outer points at 24 alternating with eleven inner ones at
    // 17.28, so it reads as a star.
    private static void Liberty(MeshBuilder mb, Landmark l, bool detailed)
    {
        var stone = Palette.Of(Surface.Granite);
        var bronze = Palette.Of(Surface.Verdigris); // lady is green now
        var bronzeDk = Palette.Shade(bronze, 0.82f);
        var ground = l.Base + Sink;
        var c = new Vector3(l.X, 0, l.Z);
        var peakH = ground + 7;

        // 22 corners at steps of pi/11 make one full turn, even ones at radius 24 and odd ones at
        // 17.28 (0.72 of 24).
        var verts = new Vector3[22];
        for (var i = 0; i < verts.Length; i++)
        {
            var a = i * MathF.PI / 11f; // alternating outer/inner around the full circle
            var radius = i % 2 == 0 ? 24f : 17.28f;
            verts[i] = c + new Vector3(MathF.Sin(a) * radius, 0, MathF.Cos(a) * radius);
        }

        for (var i = 0; i < verts.Length; i++)
        {
            var p0 = verts[i];
            var p1 = verts[(i + 1) % verts.Length];
            // Edge midpoint minus the centre points away from the star and serves as the wall's
            // facing, left unnormalized.
            var outward = (p0 + p1) / 2 - c;
            // Each wall rises from l.Base to peakH, 8.5 above Base; the fan triangle below closes
            // the top.
            mb.FlatQuad(new Vector3(p0.X, l.Base, p0.Z), new Vector3(p1.X, l.Base, p1.Z),
                new Vector3(p1.X, peakH, p1.Z), new Vector3(p0.X, peakH, p0.Z), outward, Palette.Shade(stone, .92f));
            mb.FlatTri(new Vector3(c.X, peakH, c.Z), new Vector3(p0.X, peakH, p0.Z), new Vector3(p1.X, peakH, p1.Z),
                Vector3.Up, Palette.Of(Surface.Courtyard)); // the star-fort's courtyard
        }

        // The square, tapering pedestal at its centre, a second stage up.
        const float baseR = 8f, topR = 5.5f;
        var topY = peakH + 24;
        mb.Box(new Vector3(l.X - baseR - 1, peakH - 0.5f, l.Z - baseR - 1), new Vector3(l.X + baseR + 1, peakH + 1.5f, l.Z + baseR + 1), Palette.Shade(stone, .95f), true);
        // A four-sided lathe turned a quarter of pi puts its corners on the diagonals; radius
        // baseR * 1.414 sets them at ±baseR on x and z, so the shaft tapers from 16 wide to 11
        // wide over 21 units.
        mb.Lathe(new Vector3(l.X, peakH + 1.5f, l.Z), [(baseR * 1.414f, 0), (topR * 1.414f, 21)], 4, stone, MathF.PI / 4);
        // A band 12.6 wide from peakH + 21 to + 22.2, then the 11-wide cap block up to topY (peakH
        // + 24).
        mb.Box(new Vector3(l.X - topR - .8f, topY - 3, l.Z - topR - .8f), new Vector3(l.X + topR + .8f, topY - 1.8f, l.Z + topR + .8f), Palette.Shade(stone, 1.05f), true);
        mb.Box(new Vector3(l.X - topR, topY - 1.8f, l.Z - topR), new Vector3(l.X + topR, topY, l.Z + topR), stone, true);

        if (detailed) // the pedestal's embrasures
            for (var s = 0; s < 4; s++)
            {
                var ang = s * MathF.PI / 2f;
                var face = new Vector3(MathF.Sin(ang), 0, MathF.Cos(ang));
                var side = new Vector3(face.Z, 0, -face.X);
                // 8 - 2.5 * .78 + .05 = 6.1, roughly where the tapering face sits at the
                // embrasures' height, so the dark quads lie just in front of it.
                var wallCenter = MathHelper.Lerp(baseR, topR, .78f) + .05f;
                for (var i = -1; i <= 1; i++)
                {
                    // Three 1-wide openings per face, 2.2 apart and 2.5 tall.
                    var baseP = c + face * wallCenter + side * (i * 2.2f);
                    mb.FlatQuad(baseP - side * .5f + Vector3.UnitY * (peakH + 17.5f),
                                baseP + side * .5f + Vector3.UnitY * (peakH + 17.5f),
                                baseP + side * .5f + Vector3.UnitY * (peakH + 20),
                                baseP - side * .5f + Vector3.UnitY * (peakH + 20), face, Palette.Of(Surface.Shadow)); // same embrasure dark
                }
            }

        // The figure on its pedestal.
        var pedCenter = new Vector3(l.X, topY, l.Z);
        // The body narrows to .5 at 16.3; the head starts at 16.2 so the two overlap.
        mb.Lathe(pedCenter, [(3f, 0), (3.2f, 1.5f), (2.9f, 6), (2.6f, 10), (2.3f, 13), (2.45f, 14.5f), (1.3f, 15.6f), (.55f, 15.9f), (.5f, 16.3f)], 12, bronze);
        mb.Lathe(pedCenter + Vector3.UnitY * 16.2f, [(0, 0), (.9f, .3f), (1.05f, 1f), (.95f, 1.8f), (0, 2.2f)], 10, bronze); // head

        if (detailed) // the gown's folds, five across the front from hem to waist
            for (var i = -2; i <= 2; i++)
            {
                // Five folds at .32-radian steps cover ±.64 radians around the +z front.
                var ang = i * .32f;
                var face = new Vector3(MathF.Sin(ang), 0, MathF.Cos(ang));
                var side = new Vector3(face.Z, 0, -face.X);
                // The hem sits at radius 3.15, outside the body's 3 to 3.2 flare, and each fold
                // narrows to radius 2.35 at height 13.
                var hem = pedCenter + face * 3.15f;
                var tip = pedCenter + face * 2.35f + Vector3.UnitY * 13;
                mb.FlatQuad(hem - side * .18f, hem + side * .18f, tip + side * .12f, tip - side * .12f, face, bronzeDk);
            }

        // A thin ring at 17.4, inside the head's span of 16.2 to 18.4, carries the crown.
        var belt = pedCenter + Vector3.UnitY * 17.4f;
        mb.Lathe(belt, [(1.1f, 0), (1.12f, .4f)], 10, bronze);
        for (var i = -3; i <= 3; i++) // ray spikes poking out of the crown's ring
        {
            // Seven rays at half-radian steps cover ±1.5 radians around the front.
            var a = i * .5f;
            var dir = Vector3.Normalize(new Vector3(MathF.Sin(a), .38f, MathF.Cos(a)));
            // Crossing with Up gives a horizontal offset, so each ray is a triangle .44 wide at
            // its base on the ring, tipped 2.4 along its upward-tilted direction.
            var p = Vector3.Normalize(Vector3.Cross(dir, Vector3.Up)) * .22f;
            var from = belt + new Vector3(MathF.Sin(a), 0, MathF.Cos(a)) * 1.05f + Vector3.UnitY * .2f;
            mb.DoubleTri(from - p, from + p, from + dir * 2.4f, bronze);
        }

        // Raised arm on the -x side; each Limb starts where the previous ended so the joints meet.
        var shoulder = pedCenter + new Vector3(-2.0f, 14.4f, 0);
        var elbow = pedCenter + new Vector3(-2.6f, 18.4f, .25f);
        var wrist = pedCenter + new Vector3(-3.0f, 21.5f, .5f);
        Limb(mb, shoulder, elbow, .75f, .6f, bronze);
        Limb(mb, elbow, wrist, .6f, .45f, bronze);
        var fist = pedCenter + new Vector3(-3.15f, 22.2f, .58f);
        Limb(mb, wrist, fist, .32f, .3f, bronze, 6);
        var gold = Palette.Of(Surface.Gold);
        // Cup flaring from .3 to .85 and closed at .9; the gold flame starts at .85 so it sits
        // inside the rim.
        mb.Lathe(fist, [(.3f, 0), (.8f, .6f), (.85f, .85f), (0, .9f)], 10, bronze);
        mb.Lathe(fist + Vector3.UnitY * .85f, [(.55f, 0), (.35f, .6f), (0, 1.3f)], 8, gold);

        // Lowered arm on +x down to the hand at 11.2, then a forearm toward +z.
        var shoulder2 = pedCenter + new Vector3(2.0f, 14.2f, 0);
        var hand2 = pedCenter + new Vector3(2.5f, 11.2f, .6f);
        Limb(mb, shoulder2, hand2, .7f, .55f, bronze);
        Limb(mb, hand2, pedCenter + new Vector3(2.0f, 11.6f, 1.7f), .55f, .45f, bronze);
        // A box 0.55 by 3.6 by 1.8 beside the lowered hand.
        mb.Box(pedCenter + new Vector3(2.2f, 8.6f, .4f), pedCenter + new Vector3(2.75f, 12.2f, 2.2f), Palette.Shade(bronze, .92f), true);
    }

    // Ellis Island: a brick hall with a limestone cornice and string course, a low hipped slate roof, and four
    // corner towers under copper onion domes.
    private static void Ellis(MeshBuilder mb, Landmark l, bool detailed)
    {
        var brick = Palette.Of(Surface.Brick);
        var stone = Palette.Of(Surface.Limestone);
        var ground = l.Base + Sink;
        // The tower centres sit on these inset corners; the roof ridge is shortened by 4 at each
        // end, so it stays in order only while hw > 4, i.e. Width > 14.
        var hw = l.Width / 2 - 3; // keep the towers inset from the footprint's corners
        var hd = l.Depth / 2 - 3;
        var eaveH = ground + 13;

        mb.Box(new Vector3(l.X - hw, l.Base, l.Z - hd), new Vector3(l.X + hw, eaveH, l.Z + hd), brick, true);
        // Cornice overhangs .4 and is .8 tall; the roof starts on its top.
        mb.Box(new Vector3(l.X - hw - .4f, eaveH, l.Z - hd - .4f), new Vector3(l.X + hw + .4f, eaveH + .8f, l.Z + hd + .4f), stone, true);
        mb.Box(new Vector3(l.X - hw - .2f, ground + 3.5f, l.Z - hd - .2f), new Vector3(l.X + hw + .2f, ground + 4, l.Z + hd + .2f), stone, true);

        var ridge = Palette.Of(Surface.RoofSlate);
        // Both slopes rise from the long eaves at ±hd to a ridge along z = l.Z at eaveH + 4,
        // running from -hw + 4 to hw - 4.
        mb.FlatQuad(new Vector3(l.X - hw, eaveH + .8f, l.Z - hd), new Vector3(l.X + hw, eaveH + .8f, l.Z - hd), new Vector3(l.X + hw - 4, eaveH + 4, l.Z), new Vector3(l.X - hw + 4, eaveH + 4, l.Z), new Vector3(0, 1, -1), ridge);
        mb.FlatQuad(new Vector3(l.X - hw, eaveH + .8f, l.Z + hd), new Vector3(l.X - hw + 4, eaveH + 4, l.Z), new Vector3(l.X + hw - 4, eaveH + 4, l.Z), new Vector3(l.X + hw, eaveH + .8f, l.Z + hd), new Vector3(0, 1, 1), ridge);
        // gable of ±1 mirrors the hip triangle to the -x and +x ends.
        foreach (var gable in new[] { -1f, 1 })
            mb.FlatTri(new Vector3(l.X + gable * hw, eaveH + .8f, l.Z - hd), new Vector3(l.X + gable * hw, eaveH + .8f, l.Z + hd), new Vector3(l.X + gable * (hw - 4), eaveH + 4, l.Z), new Vector3(gable, 1, 0), ridge);

        // four corner towers, each with a stone cap and a copper onion dome
        foreach ((float cx, float cz) in new(float, float)[] { (-hw, -hd), (hw, -hd), (-hw, hd), (hw, hd) })
        {
            var c = new Vector3(l.X + cx, ground, l.Z + cz);
            // Each tower is 4.4 square, from Base to ground + 19, straddling a corner of the hall.
            mb.Box(c + new Vector3(-2.2f, -1.5f, -2.2f), c + new Vector3(2.2f, 19, 2.2f), brick, true);
            mb.Box(c + new Vector3(-2.5f, 19, -2.5f), c + new Vector3(2.5f, 19.6f, 2.5f), stone, true);
            ChunkMesher.Onion(mb, c + Vector3.UnitY * 19.6f, 1.9f, 3.2f, Palette.Of(Surface.Copper), 8);
        }

        if (detailed) // the front's arched windows
            for (var i = -1; i <= 1; i++)
            {
                // Three windows at x offsets of -9, 0 and 9 on the +z face, .03 out from the wall.
                var cx = l.X + i * 9;
                var z = l.Z + hd + .03f;
                mb.FlatQuad(new Vector3(cx - 2.5f, ground + 5, z), new Vector3(cx + 2.5f, ground + 5, z), new Vector3(cx + 2.5f, ground + 10, z), new Vector3(cx - 2.5f, ground + 10, z), Vector3.UnitZ, stone);
                // The triangle gives the stone surround a pointed head up to ground + 12.
                mb.FlatTri(new Vector3(cx - 2.5f, ground + 10, z), new Vector3(cx + 2.5f, ground + 10, z), new Vector3(cx, ground + 12, z), Vector3.UnitZ, stone);
                // Pane lies .03 further out than the surround so the two don't share a plane,
                // leaving a .5 stone border at the sides.
                mb.FlatQuad(new Vector3(cx - 2, ground + 5.3f, z + .03f), new Vector3(cx + 2, ground + 5.3f, z + .03f), new Vector3(cx + 2, ground + 10, z + .03f), new Vector3(cx - 2, ground + 10, z + .03f), Vector3.UnitZ, Palette.Of(Surface.Window));
            }
    }

    // One World Trade Center: a concrete podium, a tapering square glass shaft, a concrete crown and a mast.
    private static void OneWtc(MeshBuilder mb, Landmark l)
    {
        var ground = l.Base + Sink;
        const float rooftop = 190;
        // A four-sided lathe turned a quarter of pi puts corners at radius ir on the diagonals, at
        // ±Width/2 on x and z, matching the podium.
        var ir = l.Width / 2 * 1.414f; // the lathe radius that reaches the square's corners

        // The podium uses Width on both axes; Depth is not read.
        mb.Box(new Vector3(l.X - l.Width / 2, l.Base, l.Z - l.Width / 2), new Vector3(l.X + l.Width / 2, ground + 14, l.Z + l.Width / 2), Palette.Of(Surface.Concrete), true);

        // The shaft is .72 * 190 = 136.8 tall and narrows to .55 of its base size.
        mb.Lathe(new Vector3(l.X, ground + 14, l.Z), [(ir, 0), (ir * .55f, rooftop * .72f)], 4, Palette.Of(Surface.GlassBlue), MathF.PI / 4);
        mb.Lathe(new Vector3(l.X, ground + 14 + rooftop * .72f, l.Z), [(ir * .55f, 0), (ir * .5f, 3), (0, 3)], 4, Palette.Of(Surface.Concrete), MathF.PI / 4);
        // The mast starts at ground + 17 + 136.8 = 153.8, and its length 190 - 153.8 = 36.2 puts
        // the tip at ground + 190.
        mb.Lathe(new Vector3(l.X, ground + 17 + rooftop * .72f, l.Z), [(.6f, 0), (.15f, rooftop - (17 + rooftop * .72f))], 6, Palette.Of(Surface.Trim));
    }

    private static Color BridgeStone => Palette.Of(Surface.Limestone);
    private static Color Cable => new Color(78, 82, 90); // dark steel

    // Brooklyn Bridge's Gothic towers: a granite foundation, three stone piers framing two pointed-arch openings,
    // an upper block and a cornice.
    private static void BrooklynTower(MeshBuilder mb, Landmark l, bool detailed)
    {
        var stone = BridgeStone;
        var dark = Palette.Shade(stone, .85f);
        // Width sets the x extent; the z extent comes from openingsHalf, not Depth.
        var left = l.X - l.Width / 2;
        var right = l.X + l.Width / 2;
        // These heights are world y values, not offsets from Base.
        const float openingsHalf = 9f, topY = 33, uprightTopY = 46;

        mb.Box(new Vector3(left - 3, l.Base, l.Z - openingsHalf - 9), new Vector3(right + 3, 3, l.Z + openingsHalf + 9), Palette.Of(Surface.Granite), true); // its granite foundation
        // Piers span z of -14 to -9.5, -1.5 to 1.5 and 9.5 to 14, leaving two 8-wide openings up
        // to topY.
        foreach ((float z0, float z1) in new[] { (-openingsHalf - 5, -openingsHalf - .5f), (-1.5f, 1.5f), (openingsHalf + .5f, openingsHalf + 5) })
            mb.Box(new Vector3(left, 3, l.Z + z0), new Vector3(right, topY, l.Z + z1), stone, true);
        mb.Box(new Vector3(left, topY, l.Z - openingsHalf - 5), new Vector3(right, uprightTopY, l.Z + openingsHalf + 5), stone, true);
        mb.Box(new Vector3(left - .5f, uprightTopY, l.Z - openingsHalf - 5.5f), new Vector3(right + .5f, uprightTopY + 1.2f, l.Z + openingsHalf + 5.5f), dark, true);

        // the pointed heads of the two openings
        foreach (var zc in new[] { -(openingsHalf + 1) / 2, (openingsHalf + 1) / 2 })
        {
            // halfW = 3.5 + .5 = 4, so each head spans 8 centred on zc = ±5.
            var halfW = (openingsHalf - 2) / 2 + .5f;
            foreach (var xf in new[] { left - .02f, right + .02f })
            {
                var n = new Vector3(xf < l.X ? -1 : 1, 0, 0);
                // Each triangle fills the corner between an opening's side at topY - 5 and its
                // centre at topY, so the gap left closes to a point; drawn .02 out on both x
                // faces.
                mb.FlatTri(new Vector3(xf, topY - 5, l.Z + zc - halfW), new Vector3(xf, topY, l.Z + zc - halfW), new Vector3(xf, topY, l.Z + zc), n, stone);
                mb.FlatTri(new Vector3(xf, topY - 5, l.Z + zc + halfW), new Vector3(xf, topY, l.Z + zc + halfW), new Vector3(xf, topY, l.Z + zc), n, stone);
            }
        }

        if (detailed) // the upper block's implied arcade
            foreach (var xf in new[] { left - .03f, right + .03f })
                foreach (var zc in new[] { -(openingsHalf + 1) / 2, (openingsHalf + 1) / 2 })
                    mb.FlatQuad(new Vector3(xf, uprightTopY - 9, l.Z + zc - 2), new Vector3(xf, uprightTopY - 9, l.Z + zc + 2), new Vector3(xf, uprightTopY - 3, l.Z + zc + 2), new Vector3(xf, uprightTopY - 3, l.Z + zc - 2),
                        new Vector3(xf < l.X ? -1 : 1, 0, 0), dark);
    }

    // Brooklyn Bridge's span: the roadway deck between its side girders, the main cables following the cable
    // curve, and, when detailed, the vertical suspenders and the diagonal stays fanning out from each tower.
    private static void BrooklynSpan(MeshBuilder mb, Landmark l, bool detailed)
    {
        var left = l.X - l.Width / 2;
        var right = l.X + l.Width / 2;
        // Deck height and half-width are world values, independent of Base and Depth.
        const float deckY = 22, half = 9;
        var steel = new Color(70, 72, 78);
        mb.Box(new Vector3(left, deckY - .6f, l.Z - half + 1), new Vector3(right, deckY, l.Z + half - 1), Palette.Of(Surface.Asphalt), true);
        foreach (var z in new[] { -1f, 1f })
        {
            var z0 = l.Z + z * (half - .5f);
            // z0 is ±8.5 and z0 - z is ±7.5; Min and Max order the corners so each girder is 1
            // thick on its own side, from Base to 23.
            mb.Box(new Vector3(left, l.Base, Math.Min(z0, z0 - z)), new Vector3(right, deckY + 1, Math.Max(z0, z0 - z)), steel, true);
        }
        mb.Box(new Vector3(left, l.Base, l.Z - half), new Vector3(right, l.Base + .4f, l.Z + half), Palette.Shade(steel, .8f), true);

        var wire = Cable;
        foreach (var z in new[] { -1f, 1f })
        {
            var side = l.Z + z * 7;
            // Cable in 4-unit pieces, the last clipped to right; the -.01 keeps float rounding
            // from adding a zero-length piece, so a width of 10 gives pieces at left, left + 4 and
            // a 2-long one from left + 8.
            for (var x = left; x < right - .01f; x += 4)
            {
                var x2 = MathF.Min(right, x + 4);
                BayLandmarks.Beam(mb, new Vector3(x, HarborSites.BrooklynCable(x), side), new Vector3(x2, HarborSites.BrooklynCable(x2), side), .35f, wire);
            }

            if (detailed) // suspender ropes
            {
                // Suspenders sit on world x multiples of 8 and are skipped where the cable is at
                // or below 24, two above the deck.
                for (var x = MathF.Ceiling(left / 8) * 8; x < right; x += 8)
                {
                    var cy = HarborSites.BrooklynCable(x);
                    if (cy > deckY + 2)
                        mb.Box(new Vector3(x - .06f, deckY + 1, side - .06f), new Vector3(x + .06f, cy, side + .06f), wire, true);
                }

                // Stays hang from y 38, 5 either side of each fixed tower x, to deck points 12 to
                // 96 away; only those whose deck end falls in [left, right) are drawn by this span
                // piece.
                foreach (var tx in new[] { 1450f, 1693f })
                    foreach (var fx in new[] { -1f, 1f })
                        for (var i = 1; i <= 8; i++)
                        {
                            var x = tx + fx * i * 12;
                            if (x >= left && x < right)
                                BayLandmarks.Beam(mb, new Vector3(tx + fx * 5, 38, side), new Vector3(x, deckY + 1, side), .07f, wire);
                        }
            }
        }
    }
}
