/*
 * Collects the vertices of a chunk mesh as a flat triangle list, three vertices per triangle.
 * Helpers either take explicit normals or compute a face normal and reorder vertices so the
 * triangle faces a given outward direction. Callers read Count before emitting a part and pass it
 * as `from` to Occlude, Sway or Transform, which edit only the vertices added since. ToMesh copies
 * the list into a ChunkMesh with a bounding box.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace SkyCarpet.Rendering;

/// Accumulates triangles (position+normal+color) for a ChunkMesh. Pass
/// explicit normals where the surface is hand-modelled, or use the
/// helpers that derive a flat normal from the geometry.
internal sealed class MeshBuilder
{
    /// <summary>
    /// Starts with room for 8192 vertices; the list keeps growing past that.
    /// </summary>
    private readonly List<VertexPositionNormalColor> verts = new(8192);

    public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Color color)
    {
        Add(a, na, color); Add(b, nb, color); Add(c, nc, color);
    }

    /// <summary>
    /// Skips the triangle if its cross product is shorter than 1e-6. Otherwise, if the face normal
    /// points away from `outward`, it swaps b and c and negates the normal, so the winding always
    /// agrees with the side the caller names as outside.
    /// </summary>
    public void FlatTri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward, Color color)
    {
        var n = Vector3.Cross(b - a, c - a);
        float l = n.Length();
        if (l < 1e-6f) return;
        n /= l;
        if (Vector3.Dot(n, outward) < 0) { (b, c) = (c, b); n = -n; }
        Tri(a, b, c, n, n, n, color);
    }

    /// <summary>
    /// Splits the quad along a–c into a-b-c and a-c-d. Each half is oriented on its own, so the
    /// corners only need to go round the rim, in either direction.
    /// </summary>
    public void FlatQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, Color color)
    {
        FlatTri(a, b, c, outward, color);
        FlatTri(a, c, d, outward, color);
    }

    /// <summary>
    /// Emits the triangle twice, once per side, with opposite winding and opposite normals, so it
    /// stays visible from both sides.
    /// </summary>
    public void DoubleTri(Vector3 a, Vector3 b, Vector3 c, Color color)
    {
        var n = Vector3.Cross(b - a, c - a);
        if (n.LengthSquared() < 1e-10f) return;
        n.Normalize();
        Tri(a, b, c, n, n, n, color);
        Tri(a, c, b, -n, -n, -n, color);
    }

    public void SmoothQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                           Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd,
                           Color ca, Color cb, Color cc, Color cd)
    {
        SmoothTri(a, b, c, na, nb, nc, ca, cb, cc);
        SmoothTri(a, c, d, na, nc, nd, ca, cc, cd);
    }

    /// Winding from the smooth normals: the face stays visible whichever way the grid is wound.
    private void SmoothTri(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Color ca, Color cb, Color cc)
    {
        // Compares the geometric normal with the sum of the three vertex normals. If they
        // disagree, b and c are emitted in reverse order.
        bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), na + nb + nc) < 0;
        Add(a, na, ca);
        if (flip) { Add(c, nc, cc); Add(b, nb, cb); }
        else { Add(b, nb, cb); Add(c, nc, cc); }
    }

    /// Axis-aligned box with flat per-face normals. `top` optional for low parts.
    public void Box(Vector3 lo, Vector3 hi, Color color, bool top = true)
    {
        float x0 = lo.X, y0 = lo.Y, z0 = lo.Z, x1 = hi.X, y1 = hi.Y, z1 = hi.Z;
        FlatQuad(new(x1, y0, z0), new(x1, y0, z1), new(x1, y1, z1), new(x1, y1, z0), Vector3.UnitX, color);
        FlatQuad(new(x0, y0, z0), new(x0, y1, z0), new(x0, y1, z1), new(x0, y0, z1), -Vector3.UnitX, color);
        FlatQuad(new(x0, y0, z1), new(x1, y0, z1), new(x1, y1, z1), new(x0, y1, z1), Vector3.UnitZ, color);
        FlatQuad(new(x0, y0, z0), new(x1, y0, z0), new(x1, y1, z0), new(x0, y1, z0), -Vector3.UnitZ, color);
        if (top) FlatQuad(new(x0, y1, z0), new(x1, y1, z0), new(x1, y1, z1), new(x0, y1, z1), Vector3.UnitY, color);
    }

    /// Lathe a 2D profile (radius,height pairs; first radius 0 = apex/base point)
    /// around +Y at `center`. Flat faces, oriented outward from the profile direction.
    public void Lathe(Vector3 center, ReadOnlySpan<(float r, float y)> profile, int segments, Color color, float startAngle = 0f)
    {
        // Each pair of neighbouring profile points sweeps one ring of `segments` faces. For
        // example, segments = 4 gives steps of Tau/4 from startAngle.
        for (int s = 0; s < profile.Length - 1; s++)
        {
            var (r0, y0) = profile[s];
            var (r1, y1) = profile[s + 1];
            for (int k = 0; k < segments; k++)
            {
                float a = startAngle + k * MathF.Tau / segments;
                float b = startAngle + (k + 1) * MathF.Tau / segments;
                Vector3 p00 = center + new Vector3(r0 * MathF.Cos(a), y0, r0 * MathF.Sin(a));
                Vector3 p01 = center + new Vector3(r0 * MathF.Cos(b), y0, r0 * MathF.Sin(b));
                Vector3 p10 = center + new Vector3(r1 * MathF.Cos(a), y1, r1 * MathF.Sin(a));
                Vector3 p11 = center + new Vector3(r1 * MathF.Cos(b), y1, r1 * MathF.Sin(b));
                float am = (a + b) / 2;
                // Taking the radial direction at the middle angle, times the height change, plus
                // up times the radius change, gives a vector at right angles to the profile slope.
                // A cylinder (r0 = r1, rising y) gets a purely radial normal; a cone narrowing
                // upward also tilts toward +Y.
                var n = new Vector3(MathF.Cos(am), 0, MathF.Sin(am)) * (y1 - y0)
                      + Vector3.UnitY * (r0 - r1);
                // When one radius is about 0, that ring's two corners meet at one point, so a
                // single triangle is emitted instead of a quad.
                if (r0 < 0.0001f) FlatTri(p00, p11, p10, n, color);       // pinch at bottom
                else if (r1 < 0.0001f) FlatTri(p00, p01, p10, n, color);  // pinch at top
                else FlatQuad(p00, p01, p11, p10, n, color);
            }
        }
    }

    /// <summary>
    /// Used as the `from` mark for the edit methods below.
    /// </summary>
    public int Count => verts.Count;

    /// Scales each vertex's red extra channel by `openness(pos, normal)`.
    public void Occlude(int from, Func<Vector3, Vector3, float> openness)
    {
        var span = CollectionsMarshal.AsSpan(verts);
        for (int i = from; i < span.Length; i++)
        {
            // The new red is the clamped openness times the existing red. For example, openness
            // 0.5 on red 200 gives 100. Green is kept, blue is set to 0 and alpha to 255.
            byte a = (byte)(Math.Clamp(openness(span[i].Position, span[i].Normal), 0f, 1f) * span[i].Extra.R / 255f * 255f);
            span[i].Extra = new Color(a, span[i].Extra.G, (byte)0, (byte)255);
        }
    }

    /// Writes each vertex's sway weight (0..1) into its green extra channel.
    public void Sway(int from, Func<Vector3, float> weight)
    {
        var span = CollectionsMarshal.AsSpan(verts);
        for (int i = from; i < span.Length; i++)
            span[i].Extra.G = (byte)(Math.Clamp(weight(span[i].Position), 0f, 1f) * 255f);
    }

    public void Transform(int from, Matrix m)
    {
        var span = CollectionsMarshal.AsSpan(verts);
        for (int i = from; i < span.Length; i++)
        {
            span[i].Position = Vector3.Transform(span[i].Position, m);
            // Normals are renormalized after TransformNormal, so a scaling matrix still leaves
            // unit normals.
            span[i].Normal = Vector3.Normalize(Vector3.TransformNormal(span[i].Normal, m));
        }
    }

    /// <summary>
    /// An empty builder yields a default bounding box instead of one built from points.
    /// </summary>
    public ChunkMesh ToMesh() => new(verts.ToArray(), verts.Count > 0 ? BoundingBox.CreateFromPoints(verts.Select(v => v.Position)) : default);

    private void Add(Vector3 p, Vector3 n, Color c)
    {
        verts.Add(new VertexPositionNormalColor(p, n, c));
    }
}
