using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>The bordered deep-pile rug: a procedurally woven mip-mapped texture.</summary>
internal static class RugWeave
{
    private static readonly Color Madder = new(150, 30, 38);
    private static readonly Color Indigo = new(26, 36, 88);
    private static readonly Color Ivory = new(236, 224, 196);
    private static readonly Color Saffron = new(216, 164, 62);
    private static readonly Color Teal = new(34, 112, 110);
    private static readonly Color Sky = new(112, 152, 184);
    private static readonly Color Umber = new(58, 32, 26);

    public static Texture2D Create(GraphicsDevice device, int w, int h)
    {
        var px = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color c = Pixel(x, y, w, h);
                // Grain: per-tuft hash jitter, row shading, and slow dyeing variation.
                float tuft = 0.94f + 0.08f * Noise.Hash01(11, x, y);
                // Flips sign every two rows: rows 0–1 get +0.015, rows 2–3 get −0.015.
                float wave = ((y >> 1) % 2 == 0 ? 0.015f : -0.015f);
                // Sampling noise at y / 95 makes the dye drift over spans of roughly 95 rows and
                // stay constant along each row.
                float vat = (Noise.Value(12, y / 95f, 0.5f) - 0.5f) * 0.07f;
                px[y * w + x] = Palette.Shade(c, tuft + wave + vat);
            }
        }
        return Mipmapped(device, px, w, h);
    }

    /// <summary>Tassel fringe: a saffron heading and a madder stripe over ivory threads.</summary>
    public static Texture2D Fringe(GraphicsDevice device)
    {
        var px = new Color[8 * 32];
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                // Rows 0–4 are the saffron heading, rows 5–6 the madder stripe, rows 7–31 ivory.
                Color c = y < 5 ? Saffron : (y < 7 ? Madder : Ivory);
                // Darkens columns 0, 3 and 6 below the heading so they read as separate threads.
                if (y >= 7 && x % 3 == 0) c = Palette.Shade(c, 0.85f);
                if (y > 28) c = Palette.Shade(c, 0.92f); // knotted ends
                px[y * 8 + x] = c;
            }
        }
        return Mipmapped(device, px, 8, 32);
    }

    private static Color Pixel(int x, int y, int w, int h)
    {
        // Distance in pixels to the nearest rug edge. Every band below is chosen by this alone, so
        // all four sides match.
        int edge = Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y));
        // Coordinate running along the nearest edge: y on the left and right sides, x on top and
        // bottom. Ties on the corner diagonals take x.
        int along = Math.Min(x, w - 1 - x) < Math.Min(y, h - 1 - y) ? y : x;

        // 6 px outer guard: ivory cells on indigo.
        if (edge < OuterGuard)
        {
            // Ivory cells sit 2–3 px in from the edge, 3 px long in every 10.
            bool cell = edge >= 2 && edge <= 3 && along % 10 < 3;
            return cell ? Ivory : Indigo;
        }
        // 3 px red line.
        if (edge < RedLine) return Madder;
        // 6 px saffron/indigo checker.
        if (edge < Teeth) return ((along + (edge - RedLine) * 3) / 6) % 2 == 0 ? Saffron : Indigo;
        // Main border band, 37 px wide.
        if (edge < MainBorder) return BorderBand(along, edge - Teeth, 37);
        // 6 px inner guard.
        if (edge < InnerGuard) return (edge == InnerGuard - 3 && along % 7 < 2) ? Madder : Ivory;
        // Dark blue surround band (3 px).
        if (edge < Field) return Indigo;
        // Field: medallion plus a border of repeating conventional motifs.
        return FieldPattern(x, y, w, h);
    }

    /// <summary>
    /// Cumulative band edges: 6, +3, +6, +37, +6, +3. Widening one band means shifting every later
    /// constant. The field starts 61 px in, so each side needs more than 122 px for it to show. In
    /// the checker, each pixel inward shifts the 6 px blocks 3 px along the edge, which slants the
    /// teeth.
    /// </summary>
    private const int OuterGuard = 6, RedLine = 9, Teeth = 15, MainBorder = 52, InnerGuard = 58, Field = 61;

    /// <summary>Main border: a lobed rosette every 52 px on an indigo ground, with a teal tendril and sky buds.</summary>
    private static Color BorderBand(int along, int t, int width)
    {
        float ribbon = width / 2f;
        // Position within the 52 px repeat, −26..25, so each rosette centres at along % 52 == 26.
        float x = along % 52 - 26f;
        float y = t - ribbon;
        float r = MathF.Sqrt(x * x + y * y);
        float th = MathF.Atan2(y, x);
        // Lobe radius runs 7–15 px over eight lobes. With the 1.8 px outline the rosette reaches
        // 16.8 px, inside the 18.5 px half-width of a 37 px band.
        float lobe = 11f + 4f * MathF.Cos(8f * th); // outer edge of the rosette's lobes

        if (r < 4f) return Madder;                                       // heart
        if (r < 7f) return Ivory;
        if (r < lobe) return Saffron;                                    // petals
        if (r < lobe + 1.8f) return Umber;                               // outline

        // Tendril winding along the band, one wave per 52 px.
        float c1 = ribbon + width * 0.33f * MathF.Sin((along + 26f) * MathF.PI * 2f / 52f);
        // The tendril swings 12.2 px (0.33 × 37) either side of the middle. It crosses the middle
        // at each rosette centre, where the rosette checks above hide it.
        if (MathF.Abs(t - c1) < 1.8f) return Teal; // tendril
        // Buds sit at along % 26 ≈ 13, the quarter points where the tendril peaks, 5 px inward of
        // it.
        if (MathF.Abs(along % 26 - 13f) < 3f && MathF.Abs(t - c1 - 5f) < 3f)
            return Sky; // bud
        return Indigo; // ground
    }

    private static Color FieldPattern(int x, int y, int w, int h)
    {
        // Central lobed medallion.
        float cx = w / 2f, cy = h / 2f;
        // Normalised so the medallion's half-width is 29% of the texture width and its half-height
        // 25% of the height.
        float mx = (x - cx) / (w * 0.29f), my = (y - cy) / (h * 0.25f);
        float r = MathF.Sqrt(mx * mx + my * my);
        float th = MathF.Atan2(my, mx);
        // Sixteen lobes scale the rim radius between 0.93 and 1.07.
        float lobed = 1f + 0.07f * MathF.Cos(16f * th);
        if (r < lobed) return Medallion(r, th, lobed, x, y);

        // Surround: quatrefoil lozenges flanking the medallion.
        float q = MathF.Abs(my) - 1.2f;
        // L1 distance to lozenge centres at mx = 0, my = ±1.2, with half-extents 0.16 and 0.14.
        // Below 1 is inside.
        float lozenge = MathF.Abs(mx) / 0.16f + MathF.Abs(q) / 0.14f;
        if (lozenge < 1f)
            return lozenge > 0.78f ? Saffron : (lozenge < 0.3f ? Madder : Indigo);

        // Corner rosettes in the outermost rows.
        float rx = MathF.Min(x - Field, w - 1 - Field - x) / (w * 0.27f);
        // x − Field and y − Field are never negative here, since Pixel reaches the field only once
        // every edge distance is at least Field. Each corner rosette is a quarter ellipse with
        // semi-axes of 27% of the width and 17% of the height.
        float ry = MathF.Min(y - Field, h - 1 - Field - y) / (h * 0.17f);
        float rr = MathF.Sqrt(rx * rx + ry * ry);
        if (rr < 1f)
        {
            if (rr > 0.9f) return Saffron;
            if (rr > 0.86f) return Ivory;
            float petal = MathF.Abs(MathF.Sin(rx * 9f) * MathF.Sin(ry * 9f));
            return petal > 0.82f ? Teal : petal > 0.7f ? Saffron : Indigo;
        }

        // The rest: a 36 px crosshatch of linked gol-gol lozenges in madder, with ivory pips.
        int row = (y - Field) / 36 % 2 == 1 ? 18 : 0;
        // Odd tile rows shift 18 px, half a tile, so the lozenges stagger. The dividends are
        // non-negative, so % stays in 0..35 and dx, dy stay in −18..17.
        float dx = (x - Field + row) % 36 - 18f, dy = (y - Field) % 36 - 18f;
        float diamond = MathF.Abs(dx) + MathF.Abs(dy);
        // An L1 distance near 17 traces the diamond just inside the tile border.
        if (diamond > 16.5f && diamond < 18.2f) return Saffron;          // gol-gol outline
        float pip = MathF.Sqrt(dx * dx + dy * dy);
        float a = MathF.Atan2(dy, dx);
        if (pip < 2.5f) return Saffron;
        if (pip < 4f) return Ivory;
        // Six-lobed leaf with a radius of 4.7–8.3 px around the pip.
        if (pip < 6.5f + 1.8f * MathF.Cos(6f * a)) return Teal;          // leaf
        return Madder;
    }

    /// <summary>Radiating medallion: saffron starburst strokes over madder, an eight-lobed
    /// saffron star with an ivory eye ringed in teal at the heart — all inside a
    /// saffron/ivory/umber ringed disc.</summary>
    private static Color Medallion(float r, float th, float lobed, int x, int y)
    {
        // Three rings separate the disc from the field.
        if (r > lobed - 0.05f) return Saffron;
        // Tested outermost first so each ring follows the lobed rim: 0.05 saffron, 0.03 ivory,
        // 0.02 umber.
        if (r > lobed - 0.08f) return Ivory;
        if (r > lobed - 0.1f) return Umber;

        // Saffron starburst: eight broadening strokes radiate from the eye.
        float rays = 0.4f + 0.18f * MathF.Pow(MathF.Abs(MathF.Cos(4f * th)), 4f);
        // Ray length runs 0.4–0.58. The fourth power narrows the eight peaks where cos 4θ is ±1.
        if (r < rays)
        {
            if (r > rays - 0.035f) return Saffron;          // sharp tips
            if (r < 0.16f)
            {
                // Eye: ivory pupil in a teal ring, inside an eight-lobed saffron star.
                float star = 0.11f + 0.035f * MathF.Cos(8f * th);
                // The star's radius runs 0.075–0.145, always beyond the 0.07 teal ring, so the
                // whole ring sits inside it.
                if (r < 0.04f) return Ivory;
                if (r < 0.07f) return Teal;
                return r < star ? Saffron : Madder; // inked skirt around the heart
            }
            // Ivory spiral strokes woven over the rays.
            return MathF.Abs(MathF.Sin(th * 8f + r * 18f)) > 0.93f ? Ivory : Madder;
        }

        // Indigo field with fine sky rays, scattered with ivory stars.
        bool field = (x / 9 + y / 9) % 3 == 0;
        // Ivory dots mark the centre pixel of 9 px cells, on every third diagonal of cells.
        bool dot = (x % 9 == 4 && y % 9 == 4);
        if (field && dot) return Ivory;
        // Twenty-four thin sky rays where |sin 12θ| peaks.
        return MathF.Abs(MathF.Sin(th * 12f)) > 0.97f ? Sky : Indigo;
    }

    private static Texture2D Mipmapped(GraphicsDevice device, Color[] px, int w, int h)
    {
        // With mipmapping on, LevelCount covers the full chain down to 1×1.
        var tex = new Texture2D(device, w, h, mipmap: true, SurfaceFormat.Color);
        tex.SetData(0, null, px, 0, px.Length);
        // Box-filter each level down from the one above.
        for (int level = 1; level < tex.LevelCount; level++)
        {
            // Each level halves the one just built, clamped to 1 so a non-square texture keeps
            // shrinking after one side bottoms out: 8×32 → 4×16 → 2×8 → 1×4 → 1×2 → 1×1.
            int lw = Math.Max(1, w / 2), lh = Math.Max(1, h / 2);
            var next = new Color[lw * lh];
            for (int y = 0; y < lh; y++)
                for (int x = 0; x < lw; x++)
                {
                    // Clamping repeats the last column or row when the source side is 1, which
                    // keeps reads in bounds.
                    int x0 = Math.Min(x * 2, w - 1), x1 = Math.Min(x * 2 + 1, w - 1);
                    int y0 = Math.Min(y * 2, h - 1), y1 = Math.Min(y * 2 + 1, h - 1);
                    var sum = px[y0 * w + x0].ToVector4() + px[y0 * w + x1].ToVector4()
                            + px[y1 * w + x0].ToVector4() + px[y1 * w + x1].ToVector4();
                    next[y * lw + x] = new Color(sum / 4f);
                }
            tex.SetData(level, null, next, 0, next.Length);
            // The next level filters this one, not the full-size image.
            px = next;
            (w, h) = (lw, lh);
        }
        return tex;
    }
}
