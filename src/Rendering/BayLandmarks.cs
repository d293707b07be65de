/*
 * Builds the meshes for each bay landmark into a shared MeshBuilder, choosing a builder by
 * landmark kind and adding every piece in world coordinates taken from the Landmark's position and
 * size. The shapes are axis-aligned boxes, flat quads and triangles, and lathed profiles. Beam
 * combines a lathe with a rotation for cables between arbitrary points. The detailed flag adds
 * panels, windows, braces and other small parts; where it is false those parts are skipped. The
 * cathedral also lays the labyrinth rings at a position read from BaySites instead of from its own
 * Landmark.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>
/// Hand-built meshes for the bay's landmarks, made from boxes, lathed profiles and flat quads.
/// </summary>
internal static class BayLandmarks
{
    /// <summary>
    /// Height added to l.Base to give the ground level of the cathedral, Coit Tower, Transamerica
    /// and Alcatraz; their lowest boxes and lathes still start at l.Base, so their walls extend
    /// this far below that level.
    /// </summary>
    private const float Sink = 1.5f;

    /// <summary>
    /// Kinds that are not listed add nothing. Anchorage and Transamerica ignore the detailed flag.
    /// </summary>
    public static void Build(MeshBuilder mb, Landmark l, bool detailed)
    {
        switch (l.Kind)
        {
            case LandmarkKind.BridgeTower:   BridgeTower(mb, l, detailed); break;
            case LandmarkKind.BridgeSpan:    BridgeSpan(mb, l, detailed); break;
            case LandmarkKind.BridgeAnchorage: Anchorage(mb, l); break;
            case LandmarkKind.Cathedral:     Cathedral(mb, l, detailed); break;
            case LandmarkKind.CoitTower:     CoitTower(mb, l, detailed); break;
            case LandmarkKind.Transamerica:  Transamerica(mb, l); break;
            case LandmarkKind.Alcatraz:      Alcatraz(mb, l, detailed); break;
        }
    }

    /// <summary>
    /// Re-read from the palette on each access; the builders copy it into a local once.
    /// </summary>
    private static Color Orange => Palette.Of(Surface.BridgeOrange);

    /// <summary>A four-sided beam between two points, its section perpendicular to its length.</summary>
    internal static void Beam(MeshBuilder mb, Vector3 a, Vector3 b, float half, Color color)
    {
        var d = b - a;
        float len = d.Length();
        // Shorter than a millimetre, the direction cannot be normalised, so no geometry is added.
        if (len < 0.001f) return;

        // Marks where the beam's vertices begin, so Transform receives the start of the geometry
        // this call just added.
        int first = mb.Count;
        mb.Lathe(Vector3.Zero, [(half * 1.414f, 0f), (half * 1.414f, len)], 4, color,
                 MathF.PI / 4f);

        var axis = d / len;
        var cross = Vector3.Cross(Vector3.Up, axis);
        // When the direction is parallel to Up, the cross product vanishes and gives no rotation
        // axis, so straight up keeps the identity and straight down flips half a turn about X.
        // Otherwise the angle is the arccos of the dot product, clamped so rounding just past ±1
        // cannot make it NaN. Example: a to b along +Z gives axis (0,0,1), cross (1,0,0) and an
        // angle of 90 degrees, which tips Up onto +Z.
        var rot = cross.LengthSquared() < 1e-6f
            ? axis.Y < 0f ? Matrix.CreateRotationX(MathF.PI) : Matrix.Identity
            : Matrix.CreateFromAxisAngle(Vector3.Normalize(cross),
                  MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Up, axis), -1f, 1f)));
        // In XNA's row-vector order this rotates first and then translates to a.
        mb.Transform(first, rot * Matrix.CreateTranslation(a));
    }

    // ---- Golden Gate ---------------------------------------------------------

    private static void BridgeTower(MeshBuilder mb, Landmark l, bool detailed)
    {
        // The tower's two legs stand 8 units either side of l.X. Each leg is a stack of boxes
        // whose bounds come from the step and half arrays.
        var o = Orange;
        var shaded = Palette.Shade(o, 0.75f);

        // The pier the tower stands on.
        mb.Box(new Vector3(l.X - 15f, l.Base, l.Z - 9f),
               new Vector3(l.X + 15f, 3f, l.Z + 9f), Palette.Of(Surface.Concrete));

        // Each leg rises in three sections.
        float[] step = [3f, 56f, 82f, 115f];
        // Index i covers step[i] to step[i+1], so the four step heights give three sections of
        // half-width 2.5, 2.3 and 2.1.
        float[] half = [2.5f, 2.3f, 2.1f];         // so the legs visibly narrow the way the tower's do
        foreach (float s in new[] { -1f, 1f })
        {
            float x = l.X + s * 8f;
            for (int i = 0; i < 3; i++)
            {
                float h = half[i];
                mb.Box(new Vector3(x - h, step[i], l.Z - h),
                       new Vector3(x + h, step[i + 1], l.Z + h), o);

                // A shaded panel on both faces of each section, so the legs read as boxes and not logs.
                if (detailed)
                {
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Each panel is 45 percent of the half-width either side of the leg's
                        // centre and inset 2 units at each end of its section. It sits 0.02
                        // outside the face so it does not coincide with the box surface.
                        mb.FlatQuad(
                            new Vector3(x - h * 0.45f, step[i] + 2f, l.Z + side * (h + 0.02f)),
                            new Vector3(x + h * 0.45f, step[i] + 2f, l.Z + side * (h + 0.02f)),
                            new Vector3(x + h * 0.45f, step[i + 1] - 2f, l.Z + side * (h + 0.02f)),
                            new Vector3(x - h * 0.45f, step[i + 1] - 2f, l.Z + side * (h + 0.02f)),
                            new Vector3(0f, 0f, side), shaded);
                    }
                }
            }

            // The cap on top of each leg.
            mb.Box(new Vector3(x - 1.6f, 115f, l.Z - 2.2f),
                   new Vector3(x + 1.6f, 117.5f, l.Z + 2.2f), shaded);
        }

        // Horizontal struts between the legs; the upper ones are deeper.
        foreach (float y in BayWorld.TowerStruts)
        {
            // Each strut spans from y−depth to y+0.6·depth. A strut at y 110 gets depth 3 and runs
            // from 107 to 111.8.
            float depth = y >= 110f ? 3f : 2f;
            mb.Box(new Vector3(l.X - 8f, y - depth, l.Z - 1.5f),
                   new Vector3(l.X + 8f, y + depth * 0.6f, l.Z + 1.5f), o);
        }
    }

    /// <summary>
    /// Builds the stretch of deck covering l.Z ± l.Depth/2, from a to e. The deck top is at height
    /// 34, and the girder is 18 wide about l.X.
    /// </summary>
    private static void BridgeSpan(MeshBuilder mb, Landmark l, bool detailed)
    {
        var o = Orange;
        var shaded = Palette.Shade(o, 0.7f);
        float a = l.Z - l.Depth / 2f, e = l.Z + l.Depth / 2f;
        const float deck = 34f;
        const float span = 9f;

        // The roadway.
        mb.Box(new Vector3(l.X - span + 1.0f, deck - 0.7f, a), new Vector3(l.X + span - 1.0f, deck, e),
               Palette.Of(Surface.Asphalt));

        // The girder's side walls with a railing on top and, in detail, a zigzag of braces.
        foreach (float s in new[] { -1f, 1f })
        {
            // The side walls are centred at 8.4 from l.X and are 1.2 thick. Their outer face is at
            // 9, level with the bottom plate's edge.
            float x = l.X + s * (span - 0.6f);

            mb.Box(new Vector3(x - 0.6f, l.Base, a), new Vector3(x + 0.6f, deck, e), o);

            mb.Box(new Vector3(x - 0.15f, deck, a), new Vector3(x + 0.15f, deck + 1.2f, e), o);

            if (detailed)
            {
                var side = new Vector3(s, 0f, 0f);
                // 0.62 puts the braces just beyond the wall's outer face at 0.6 so they show in
                // front of it.
                float hx = x + s * 0.62f;
                // Each 6-unit step adds one triangle: it rises from the bottom at z0 to a peak
                // under the deck at z0+3 and falls back at z0+6. The Min calls stop the last
                // triangle at e. The 0.10 margin prevents a sliver triangle when the span ends
                // just past a step.
                for (float z0 = a; z0 < e - 0.10f; z0 += 6f)
                {
                    float zMid = MathF.Min(e, z0 + 3f), z1 = MathF.Min(e, z0 + 6f);
                    mb.FlatTri(new Vector3(hx, l.Base + 0.4f, z0),
                               new Vector3(hx, deck - 0.4f, zMid),
                               new Vector3(hx, l.Base + 0.4f, z1), side, shaded);
                }
            }
        }

        // The girder's bottom plate.
        mb.Box(new Vector3(l.X - span, l.Base, a), new Vector3(l.X + span, l.Base + 0.5f, e), shaded);

        // The two main cables, built from short beams along their curve.
        foreach (float s in new[] { -1f, 1f })
        {
            // The cables run at 8 from l.X, inside the walls. Each 4-unit chord joins two points
            // on BaySites.CableHeight, so the curve is approximated piecewise and the last chord
            // is cut short at e.
            float x = l.X + s * 8f;
            for (float z = a; z < e - 0.01f; z += 4f)
            {
                float z1 = MathF.Min(e, z + 4f);
                Beam(mb, new Vector3(x, BaySites.CableHeight(z), z),
                         new Vector3(x, BaySites.CableHeight(z1), z1), 0.45f, o);
            }

            // Hangers every ten metres from the railing up to the cable.
            if (detailed)
            {
                // Rounds a up to a multiple of 10, so hanger positions stay on the same 10-unit
                // grid whatever the span's start. For example, a = −23 gives a first hanger at
                // −20.
                for (float z = MathF.Ceiling(a / 10f) * 10f; z < e; z += 10f)
                {
                    float top = BaySites.CableHeight(z);
                    // Hangers are only placed where the cable is more than 2.5 above the deck.
                    // Each runs from the railing top at deck+1.2 up to the cable.
                    if (top > deck + 2.5f)
                        mb.Box(new Vector3(x - 0.08f, deck + 1.2f, z - 0.08f),
                               new Vector3(x + 0.08f, top, z + 0.08f), o);
                }
            }
        }
    }

    private static void Anchorage(MeshBuilder mb, Landmark l)
    {
        // A concrete block with a stepped top.
        var stone = Palette.Of(Surface.Concrete);
        // The main block stops 2 below l.Top. A second block inset 2 on every side fills the last
        // 2 units, so the step's footprint is Width−4 by Depth−4.
        float w = l.Width / 2f, d = l.Depth / 2f;
        mb.Box(new Vector3(l.X - w, l.Base, l.Z - d), new Vector3(l.X + w, l.Top - 2f, l.Z + d), stone);
        mb.Box(new Vector3(l.X - w + 2f, l.Top - 2f, l.Z - d + 2f),
               new Vector3(l.X + w - 2f, l.Top, l.Z + d - 2f), Palette.Shade(stone, 0.9f));
    }

    // ---- Grace Cathedral -----------------------------------------------------

    private static void Cathedral(MeshBuilder mb, Landmark l, bool detailed)
    {
        // Along X, the west front takes west to west+10, the nave takes west+10 to east−4, and the
        // chancel takes the last 4 units. The transepts cross at l.X+6 to l.X+18, and everything
        // is symmetric about zc.
        var stone = Palette.Of(Surface.Stone);
        var shade = Palette.Shade(stone, 0.88f);
        var copper = Palette.Shade(Palette.Of(Surface.Copper), 0.75f);
        float top = l.Base + Sink;
        float west = l.X - l.Width / 2f, east = l.X + l.Width / 2f;
        float zc = l.Z;

        // The nave and the chancel, each under a gable roof.
        float nave = top + 24f, spire = top + 34f;

        mb.Box(new Vector3(west + 10f, l.Base, zc - 10f),
               new Vector3(east - 4f, nave, zc + 10f),
               stone);
        // The roof is 0.6 wider than the nave walls on each side, giving a small eave overhang.
        GableRoof(mb, west + 10f, east - 4f, zc - 10.6f, zc + 10.6f, nave, spire, copper, stone, true);

        mb.Box(new Vector3(east - 4f, l.Base, zc - 7f),
               new Vector3(east, top + 20f, zc + 7f), stone);
        GableRoof(mb, east - 4f, east, zc - 7.4f, zc + 7.4f, top + 20f, top + 26f, copper, stone, true);

        // The aisles step out four metres and drop down.
        foreach (float s in new[] { -1f, 1f })
        {
            // The Min and Max calls order the box corners whichever side s selects.
            float z0 = zc + s * 10f, z1 = zc + s * 14f;
            mb.Box(new Vector3(west + 10f, l.Base, MathF.Min(z0, z1)),
                   new Vector3(east - 6f, top + 13f, MathF.Max(z0, z1)),
                   shade);
            // A lean-to roof that rises from the aisle's outer edge at top+13, overhanging 0.4, to
            // the nave wall at top+17.
            mb.FlatQuad(new Vector3(west + 10f, top + 13f, z1 + s * 0.4f),
                        new Vector3(east - 6f, top + 13f, z1 + s * 0.4f),
                        new Vector3(east - 6f, top + 17f, z0),
                        new Vector3(west + 10f, top + 17f, z0),
                        new Vector3(0f, 1f, s), copper);

            // Buttresses along each aisle wall.
            for (float x = west + 13f; x < east - 7f; x += 6f)
                mb.Box(new Vector3(x - 0.6f, l.Base, MathF.Min(z1, z1 + s * 1.4f)),
                       new Vector3(x + 0.6f, top + 15f, MathF.Max(z1, z1 + s * 1.4f)), stone);
        }

        // The transepts.
        mb.Box(new Vector3(l.X + 6f, l.Base, zc - 20f),
               new Vector3(l.X + 18f, nave, zc + 20f), stone);
        // The ridge runs along z here, with the flag false. The eaves overhang the transept walls
        // by 0.6 in x.
        GableRoof(mb, l.X + 5.4f, l.X + 18.6f, zc - 20f, zc + 20f, nave, top + 32f, copper, stone, false);

        // The west front under its own gable.
        mb.Box(new Vector3(west, l.Base, zc - 5f), new Vector3(west + 10f, top + 30f, zc + 5f), stone);
        // The gable triangle closes the west front from its top at top+30 to a peak at top+37. The
        // two copper quads that follow are its roof slopes.
        mb.FlatTri(new Vector3(west, top + 30f, zc - 5f), new Vector3(west, top + 30f, zc + 5f),
                   new Vector3(west, top + 37f, zc), -Vector3.UnitX, stone);
        mb.FlatQuad(new Vector3(west, top + 30f, zc - 5f), new Vector3(west + 10f, top + 30f, zc - 5f),
                    new Vector3(west + 10f, top + 37f, zc), new Vector3(west, top + 37f, zc),
                    new Vector3(0f, 1f, -1f), copper);
        mb.FlatQuad(new Vector3(west, top + 30f, zc + 5f), new Vector3(west, top + 37f, zc),
                    new Vector3(west + 10f, top + 37f, zc), new Vector3(west + 10f, top + 30f, zc + 5f),
                    new Vector3(0f, 1f, 1f), copper);

        // Two towers flank the west front, each with a ledge at the top.
        foreach (float s in new[] { -1f, 1f })
        {
            // Each tower covers z from 5 to 14 units off the axis, on the outside of the west
            // front's 10-unit width.
            float tz0 = zc + s * 5f, tz1 = zc + s * 14f;
            float a = MathF.Min(tz0, tz1), bb = MathF.Max(tz0, tz1);
            mb.Box(new Vector3(west, l.Base, a), new Vector3(west + 10f, top + 46f, bb), stone);
            mb.Box(new Vector3(west - 0.4f, top + 46f, a - 0.4f),
                   new Vector3(west + 10.4f, top + 47f, bb + 0.4f), shade);

            // A pinnacle at each corner of the tower top.
            foreach (var (cx, cz) in new[] { (west + 1f, a + 1f), (west + 9f, a + 1f),
                                             (west + 1f, bb - 1f), (west + 9f, bb - 1f) })
                mb.Lathe(new Vector3(cx, top + 47f, cz),
                         [(0.8f, 0f), (0.6f, 1.5f), (0f, 5.5f)], 4, stone, MathF.PI / 4f);

            // Two dark belfry openings in each tower's west face.
            if (detailed)
            {
                // Two openings centred 2 units either side of the tower's middle in z, each 1.3
                // wide and 8 tall, starting at top+35.
                foreach (float cz in new[] { (a + bb) / 2f - 2f, (a + bb) / 2f + 2f })
                    Lancet(mb, new Vector3(west - 0.03f, 0f, cz), -Vector3.UnitX, Vector3.UnitZ,
                           top + 35f, 1.3f, 8f, Palette.Of(Surface.Shadow));
            }
        }

        // The portal under the west front, and the rose above it.
        Lancet(mb, new Vector3(west - 0.03f, 0f, zc), -Vector3.UnitX, Vector3.UnitZ, top, 4.2f, 9f,
               Palette.Shade(Palette.Of(Surface.Wood), 0.8f));
        // The rose sits at top+19.5, above the portal, which reaches top+9. With radius 4.6 plus
        // its 0.6 stone ring, its outer edge reaches 5.2 from the centre.
        RoseWindow(mb, new Vector3(west - 0.05f, top + 19.5f, zc), 4.6f);

        // Stained-glass lancets in the nave's upper walls and in the aisle walls, one of each per bay.
        if (detailed)
        {
            // Bay counter that shifts the stained-glass colours along the nave.
            int i = 0;
            for (float x = west + 16f; x < east - 8f; x += 6f)
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    var side = new Vector3(0, 0, s);
                    // The upper windows sit in the nave walls at z ±10 and the lower ones in the
                    // aisle walls at z ±14, 0.03 outside each wall. The upper colour index adds 1
                    // on the +z side, so the two sides differ in every bay. In bay 0 the −z side
                    // is blue and the +z side red, while both aisles use index 2, gold.
                    Lancet(mb, new Vector3(x, 0f, zc + s * 10.03f), side, Vector3.UnitX,
                           top + 17.5f, 1.6f, 5.8f, Palette.Of(Stained[(i + (s > 0 ? 1 : 0)) % 4]));
                    Lancet(mb, new Vector3(x, 0f, zc + s * 14.03f), side, Vector3.UnitX,
                           top + 3f, 1.5f, 8f, Palette.Of(Stained[(i + 2) % 4]));
                }
                // Advances the colour cycle once per bay, after both sides are done.
                i++;
            }

            // Three lancets in each transept end.
            foreach (float s in new[] { -1f, 1f })
                for (int k = 0; k < 3; k++)
                    Lancet(mb, new Vector3(l.X + 9f + k * 3, 0f, zc + s * 20.03f),
                           new Vector3(0, 0, s), Vector3.UnitX, top + 6f, 1.4f, 13f, Palette.Of(Stained[k]));
        }

        // The copper spire over the crossing.
        var crossing = new Vector3(l.X + 12f, top + 31f, zc);
        // The spire stands over the transepts' middle, l.X+12. Its profile narrows from 2.4 to a
        // point 31.5 above top+31, and it uses 8 sides in detail and 6 otherwise.
        mb.Lathe(crossing,
                 [(2.4f, 0f), (2.2f, 7f), (1.6f, 8f), (1.4f, 11f), (0.12f, 31f), (0f, 31.5f)],
                 detailed ? 8 : 6, copper, 0f);

        // Passes the cathedral's ground level as the labyrinth's floor height.
        Labyrinth(mb, top);
    }

    /// <summary>An A-frame cap over a box, ridge along x or z depending on the flag.</summary>
    private static void GableRoof(MeshBuilder mb, float x0, float x1, float z0, float z1,
                                   float eave, float ridge, Color roof, Color gable, bool alongX)
    {
        // With alongX true, the ridge runs along x at the middle z, and the gable triangles close
        // the x0 and x1 ends. Otherwise the ridge runs along z at the middle x, and the triangles
        // close the z0 and z1 ends.
        if (alongX)
        {
            float mid = (z0 + z1) / 2f;
            mb.FlatQuad(new Vector3(x0, eave, z0), new Vector3(x1, eave, z0),
                        new Vector3(x1, ridge, mid), new Vector3(x0, ridge, mid),
                        new Vector3(0, 1, -1), roof);
            mb.FlatQuad(new Vector3(x0, eave, z1), new Vector3(x0, ridge, mid),
                        new Vector3(x1, ridge, mid), new Vector3(x1, eave, z1),
                        new Vector3(0, 1, 1), roof);
            mb.FlatTri(new Vector3(x0, eave, z0), new Vector3(x0, eave, z1),
                       new Vector3(x0, ridge, mid), -Vector3.UnitX, gable);
            mb.FlatTri(new Vector3(x1, eave, z0), new Vector3(x1, eave, z1),
                       new Vector3(x1, ridge, mid), Vector3.UnitX, gable);
        }
        else
        {
            float mid = (x0 + x1) / 2f;
            mb.FlatQuad(new Vector3(x0, eave, z0), new Vector3(x0, eave, z1),
                        new Vector3(mid, ridge, z1), new Vector3(mid, ridge, z0),
                        new Vector3(-1, 1, 0), roof);
            mb.FlatQuad(new Vector3(x1, eave, z0), new Vector3(mid, ridge, z0),
                        new Vector3(mid, ridge, z1), new Vector3(x1, eave, z1),
                        new Vector3(1, 1, 0), roof);
            mb.FlatTri(new Vector3(x0, eave, z0), new Vector3(x1, eave, z0),
                       new Vector3(mid, ridge, z0), -Vector3.UnitZ, gable);
            mb.FlatTri(new Vector3(x0, eave, z1), new Vector3(x1, eave, z1),
                       new Vector3(mid, ridge, z1), Vector3.UnitZ, gable);
        }
    }

    /// <summary>
    /// A pointed-arch window: a darker stone frame slightly larger than the opening,
    /// with the coloured glass laid just in front of it.
    /// </summary>
    private static void Lancet(MeshBuilder mb, Vector3 at, Vector3 normal, Vector3 along,
                               float bottom, float width, float height, Color fill)
    {
        // Draws one pointed arch in the wall plane spanned by along and up, pushed off the wall
        // along normal. Only at.X and at.Z are used; the height comes from bottom.
        void Shape(float off, float hw, float y0, float y1, Color color)
        {
            Vector3 P(float a, float y) => new Vector3(at.X, 0f, at.Z) + along * a
                                          + normal * off + Vector3.UnitY * y;
            // The pointed head is 1.6 times the half-width tall. A 1.6-wide window, with
            // half-width 0.8, has a 1.28 tall head above a rectangular lower part.
            float split = y1 - hw * 1.6f;
            mb.FlatQuad(P(-hw, y0), P(hw, y0), P(hw, split), P(-hw, split), normal, color);
            mb.FlatTri(P(-hw, split), P(hw, split), P(0f, y1), normal, color);
        }

        var back = Palette.Shade(Palette.Of(Surface.Stone), 0.75f);
        // The frame extends 0.25 past each side, 0.2 below and 0.35 above the glass. It sits at
        // 0.02 from the wall, behind the glass at 0.05, so the glass is drawn in front.
        Shape(0.02f, width / 2f + 0.25f, bottom - 0.2f, bottom + height + 0.35f, back);   // the frame
        Shape(0.05f, width / 2f, bottom, bottom + height, fill);
    }

    /// <summary>
    /// A rose window: sixteen segments of stained glass inside a stone ring,
    /// around a gold centre.
    /// </summary>
    private static void RoseWindow(MeshBuilder mb, Vector3 center, float r)
    {
        // Points lie in the plane facing −X: angle a runs around the centre in y and z, and off
        // moves a layer further out in −X.
        Vector3 P(float a, float rad, float off)
            => center + new Vector3(-off, MathF.Sin(a) * rad, MathF.Cos(a) * rad);
        var normal = -Vector3.UnitX;

        for (int i = 0; i < 16; i++)
        {
            // Sixteen segments of τ/16, or 22.5 degrees, each. Every segment gets an outer stone
            // band from r to r+0.6, glass from 0.3·r to r, and a gold wedge to the centre; the
            // inner layers sit progressively further forward. With r 4.6, the glass begins at
            // 1.38.
            float a0 = i * MathF.Tau / 16f, a1 = (i + 1) * MathF.Tau / 16f;
            mb.FlatQuad(P(a0, r, 0), P(a1, r, 0), P(a1, r + 0.6f, 0), P(a0, r + 0.6f, 0),
                        normal, Palette.Shade(Palette.Of(Surface.Stone), 0.8f));
            // The four stained colours repeat around the ring, so each appears four times.
            mb.FlatQuad(P(a0, r * 0.3f, 0.02f), P(a1, r * 0.3f, 0.02f), P(a1, r, 0.02f), P(a0, r, 0.02f),
                        normal, Palette.Of(Stained[i % 4]));
            mb.FlatTri(center + new Vector3(-0.04f, 0, 0), P(a0, r * 0.3f, 0.04f), P(a1, r * 0.3f, 0.04f),
                       normal, Palette.Of(Surface.StainedGold));
        }
    }

    // ---- Labyrinth -----------------------------------------------------------

    /// <summary>
    /// Concentric floor rings in alternating cream and slate at the labyrinth's site.
    /// </summary>
    private static void Labyrinth(MeshBuilder mb, float floor)
    {
        var cream = Palette.Shade(Palette.Of(Surface.Courtyard), 1.08f);
        var slate = Palette.Shade(Palette.Of(Surface.Stone), 0.7f);

        // BaySites.Labyrinth's X and Y map to world X and Z. The rings are raised 0.08 above the
        // floor.
        var c = new Vector3(BaySites.Labyrinth.X, floor + 0.08f, BaySites.Labyrinth.Y);
        const int disc = 11;
        // Draws 11 flat rings, each 9/11 wide, from the outer radius 9 inwards. The ring for i=1
        // reaches radius 0 and becomes the centre disc. Odd i is slate, so the outermost ring is
        // slate.
        for (int i = disc; i > 0; i--)
            mb.Lathe(c, [(9f * i / disc, 0), (9f * (i - 1) / disc, 0)], 32,
                     i % 2 == 0 ? cream : slate, 0);
    }

    // ---- Coit Tower ----------------------------------------------------------

    private static void CoitTower(MeshBuilder mb, Landmark l, bool detailed)
    {
        // The terrace is 20 square and rises to top+4.5, and the shaft starts on its surface.
        var concrete = Palette.Shade(Palette.Of(Surface.Concrete), 1.05f);
        float top = l.Base + Sink;

        // The terrace the tower stands on.
        mb.Box(new Vector3(l.X - 10f, l.Base, l.Z - 10f),
               new Vector3(l.X + 10f, top + 4.5f, l.Z + 10f), Palette.Shade(concrete, 0.92f));

        // The shaft, flaring out at the gallery and closed by a low cap.
        var foot = new Vector3(l.X, top + 4.5f, l.Z);
        // The profile narrows from 4.6 to 4.4 over 24 units and steps out to 5.1 for the gallery
        // from 25 to 28. It then closes with a low cap to a point at 30.
        mb.Lathe(foot,
                 [(4.6f, 0f), (4.4f, 24f), (5.1f, 25f), (5.1f, 28f), (4.2f, 28.5f), (3.6f, 29.5f), (0f, 30f)],
                 detailed ? 16 : 10, concrete, 0f);
        if (!detailed)
            return;

        // Sixteen flutes up the shaft, and a dark gallery opening over every other one.
        for (int i = 0; i < 16; i++)
        {
            // Each step gets a horizontal outward normal and, from it, the horizontal direction
            // across that face.
            float angle = i * MathF.Tau / 16f;
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            var across = new Vector3(-outward.Z, 0f, outward.X);
            // 4.55 lies between the shaft's radii of 4.6 and 4.4, so the 23.5-tall flutes stay
            // close to the tapering surface.
            var flute = foot + outward * 4.55f;
            mb.FlatQuad(flute - across * 0.25f, flute + across * 0.25f,
                        flute + across * 0.25f + Vector3.UnitY * 23.5f,
                        flute - across * 0.25f + Vector3.UnitY * 23.5f,
                        outward, Palette.Shade(concrete, 0.85f));
            // Only even flutes get an opening, so there are eight. They sit at radius 5.12, just
            // outside the gallery's 5.1, and span 25.6 to 27.5, inside the gallery band.
            if (i % 2 == 0)
            {
                var opening = foot + outward * 5.12f + Vector3.UnitY * 25.6f;
                mb.FlatQuad(opening - across * 0.7f, opening + across * 0.7f,
                            opening + across * 0.7f + Vector3.UnitY * 1.9f,
                            opening - across * 0.7f + Vector3.UnitY * 1.9f,
                            outward, Palette.Of(Surface.Shadow));
            }
        }
    }

    // ---- Transamerica Pyramid ------------------------------------------------

    private static void Transamerica(MeshBuilder mb, Landmark l)
    {
        var trim = Palette.Of(Surface.Trim);
        // The taper starts at l.Base, but the spire and wings are placed from this raised ground
        // level.
        float ground = l.Base + Sink;
        const float height = 130f;
        const float baseHalf = 18.382f;

        // The four-sided taper and the spire above it.
        mb.Lathe(new Vector3(l.X, l.Base, l.Z),
                 [(baseHalf, 0f), (baseHalf * 0.08f, height * 0.88f), (0f, height * 0.885f)],
                 4, trim, MathF.PI / 4f);
        // The taper's point is at 0.885 of height, or 115.05 above l.Base. The spire starts at
        // ground+111.8 and rises 18.2 with a 0.5 radius.
        mb.Lathe(new Vector3(l.X, ground + height * 0.86f, l.Z),
                 [(0.5f, 0f), (0f, height * 0.14f)], 4, trim, MathF.PI / 4f);

        // The two wings on either side of the upper floors.
        foreach (float s in new[] { -1f, 1f })
        {
            // The wings span ground+67.6 to ground+96.2. Their inner faces are 6.24 from l.X, 26
            // times 0.24, and they extend 3.5 outward and 6 deep in z.
            float y0 = ground + height * 0.52f, y1 = ground + height * 0.74f;
            float x = l.X + s * 26f * 0.24f;
            mb.Box(new Vector3(MathF.Min(x, x + s * 3.5f), y0, l.Z - 3f),
                   new Vector3(MathF.Max(x, x + s * 3.5f), y1, l.Z + 3f), Palette.Shade(trim, 0.95f));
        }
    }

    // ---- Alcatraz ------------------------------------------------------------

    private static void Alcatraz(MeshBuilder mb, Landmark l, bool detailed)
    {
        // This builder adds a cellhouse on the landmark's footprint and a lighthouse 28 east of it
        // that reaches the full l.Height.
        var concrete = Palette.Shade(Palette.Of(Surface.Concrete), 1.02f);
        float ground = l.Base + Sink;
        // The cellhouse is inset 5 from each x edge and 4 from each z edge of the landmark's
        // footprint.
        float hw = l.Width / 2f - 5f, hd = l.Depth / 2f - 4f;

        // The cellhouse and the ledge along its roof.
        mb.Box(new Vector3(l.X - hw, l.Base, l.Z - hd),
               new Vector3(l.X + hw, ground + 11f, l.Z + hd), concrete);
        // A 0.6-tall ledge overhanging the walls by 0.4 all round.
        mb.Box(new Vector3(l.X - hw - 0.4f, ground + 11f, l.Z - hd - 0.4f),
               new Vector3(l.X + hw + 0.4f, ground + 11.6f, l.Z + hd + 0.4f), Palette.Shade(concrete, 0.8f));

        // A row of tall windows down both long walls.
        if (detailed)
        {
            // Windows start every 3 units from 2 inside the west end, each 1.2 wide and 5.5 tall.
            // They sit 0.03 outside each long wall, facing out on that side.
            foreach (float s in new[] { -1f, 1f })
                for (float x = l.X - hw + 2f; x < l.X + hw - 2f; x += 3f)
                {
                    float z = l.Z + s * (hd + 0.03f);
                    mb.FlatQuad(new Vector3(x, ground + 3f, z), new Vector3(x + 1.2f, ground + 3f, z),
                                new Vector3(x + 1.2f, ground + 8.5f, z), new Vector3(x, ground + 8.5f, z),
                                new Vector3(0f, 0f, s), Palette.Of(Surface.Window));
                }
        }

        // The lighthouse: a tapering tower with a gallery, a glazed lantern and a dark cap.
        var light = new Vector3(l.X + 28f, l.Base, l.Z);
        // The tower tapers from radius 2.4 to 2 up to l.Height−4, then widens to 2.6 for the
        // gallery and closes flat at l.Height−3.2.
        mb.Lathe(light,
                 [(2.4f, 0f), (2f, l.Height - 4f), (2.6f, l.Height - 3.6f), (2.6f, l.Height - 3.2f), (0f, l.Height - 3.2f)],
                 8, Palette.Of(Surface.Trim), 0f);
        // The glazed lantern is 2 tall, from l.Height−3.2 to l.Height−1.2.
        mb.Lathe(light + Vector3.UnitY * (l.Height - 3.2f),
                 [(1.4f, 0f), (1.4f, 2f)], 8, Palette.Of(Surface.GlassBlue), 0f);
        // The cone cap, 1.2 tall, brings the top of the lighthouse to exactly l.Base + l.Height.
        mb.Lathe(light + Vector3.UnitY * (l.Height - 1.2f),
                 [(1.6f, 0f), (0f, 1.2f)], 8, Palette.Shade(Palette.Of(Surface.Shadow), 1.4f), 0f);
    }

    /// <summary>
    /// Colour cycle for the stained glass, indexed modulo 4 in the rose and nave windows. The
    /// transept windows use only the first three.
    /// </summary>
    private static readonly SkyCarpet.Game.Surface[] Stained =
    [
        SkyCarpet.Game.Surface.StainedBlue,
        SkyCarpet.Game.Surface.StainedRed,
        SkyCarpet.Game.Surface.StainedGold,
        SkyCarpet.Game.Surface.StainedViolet,
    ];
}
