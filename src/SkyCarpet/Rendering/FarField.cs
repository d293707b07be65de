namespace SkyCarpet.Rendering;

using System;
using System.Threading.Tasks;
using BravoTra.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

/// <summary>
/// Distant scenery beyond the world. The ground continues in two coarser rings and a skyline
/// of blocks keeps going past the built area.
///
/// The ground is centred on the viewer and rebuilt on a worker once they have moved far enough.
/// It is drawn from two buffers: the ground with its skyline, and the landmarks.
/// </summary>
internal sealed class FarField : IDisposable
{
    private readonly GraphicsDevice device;
    private readonly World world;

    /// <summary>Half-edge of the outer ring.</summary>
    public const float Extent = 6400f;

    /// <summary>Nothing is built within this distance of the viewer: ground and skyline alike.</summary>
    private const float Hole = 400f;

    /// <summary>How far the viewer travels before it is rebuilt around them.</summary>
    private const float RebuildDistance = 150f;

    private const float InnerExtent = 2400f;
    private const float InnerCell = 48f;
    private const float OuterCell = 128f;

    /// <summary>Half-size of the square the outer ring leaves to the inner one.</summary>
    private const float OuterSkip = 2272f;

    /// <summary>How far the skyline runs before the ground alone continues.</summary>
    private const float CityExtent = 3200f;

    /// <summary>Spacing of the skyline's blocks.</summary>
    private const float BlockPitch = 40f;

    private readonly VertexBuffer landmarks;
    private VertexBuffer terrain;
    private Vector2 builtAt;
    private Task<(Vector2, ChunkMesh)> pending;

    /// <summary>Base delay before a failed build is retried; doubled per failure.</summary>
    private const long RetryMs = 2000L;

    private int failures;
    private long retryAt;

    public FarField(GraphicsDevice device, World world)
    {
        this.device = device;
        this.world = world;
        // Landmarks don't depend on the viewer, so they are built once here and never rebuilt.
        landmarks = Upload(this.device, BuildLandmarks(this.world));
        // The distance from any real position to this point is infinite, so the first Update
        // always starts a build.
        builtAt = new Vector2(float.MaxValue);
    }

    /// <summary>
    /// How far the outer ring sits below the true ground.
    /// </summary>
    private const float OuterDrop = 1.5f;

    public void Update(Vector3 eye)
    {
        long now = Environment.TickCount64;
        if (pending is { IsCompleted: true } done)
        {
            if (pending.Status == TaskStatus.RanToCompletion)
            {
                var (centre, mesh) = done.Result;
                // Both the upload and the disposal happen here on the calling thread. The worker
                // only produces vertex arrays and never touches the device.
                terrain?.Dispose();
                terrain = Upload(device, mesh);
                // The centre the mesh was built around, not the viewer's present position, so the
                // next distance check measures from what is actually shown.
                builtAt = centre;
                failures = 0;
            }
            else
            {
                // The last build failed; back off before trying again.
                AppLog.Warn("The distant terrain couldn't be built", done.Exception);
                // Backoff is 2000 << min(failures, 5): 2 s after the first failure, then 4, 8, 16
                // and 32 s, capped at 64 s from the sixth on. A success resets it.
                retryAt = now + (RetryMs << Math.Min(failures++, 5));
            }
            // Clearing this lets a new build start, and at most one runs at a time.
            pending = null;
        }

        var here = new Vector2(eye.X, eye.Z);
        // retryAt stays 0 until a failure, so without one the only gate is the 150-unit travel.
        if (pending == null && now >= retryAt && Vector2.Distance(here, builtAt) > RebuildDistance)
        {
            // BuildTerrain reads the world on a worker while the game keeps running, so World's
            // height, ground and mask queries must tolerate being called from another thread.
            pending = Task.Run(() => (here, BuildTerrain(world, here)));
        }
    }

    public void Draw(WorldShader shader)
    {
        shader.World = Matrix.Identity;
        shader.Apply();
        // terrain is null until the first build completes; landmarks never are.
        foreach (var mesh in new[] { terrain, landmarks })
        {
            if (mesh == null)
            {
                continue;
            }

            device.SetVertexBuffer(mesh);
            // Triangle list: every three vertices make one triangle.
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, mesh.VertexCount / 3);
        }
    }

    private static ChunkMesh BuildTerrain(World world, Vector2 center)
    {
        var mb = new MeshBuilder();
        // The inner ring has 48-unit cells and leaves a round hole of radius 400 around the
        // viewer. The outer ring leaves a square of half-size 2272, which is 2400 minus one
        // 128-unit outer cell. The two rings therefore overlap by up to a cell, and the outer one
        // is dropped 1.5 so the inner ground stays on top there.
        Ring(mb, world, center, InnerCell, InnerExtent, 0f,
            (x, z) => Vector2.Distance(new Vector2(x, z), center) < Hole);
        Ring(mb, world, center, OuterCell, Extent, OuterDrop,
            (x, z) => MathF.Abs(x - center.X) < OuterSkip
                && MathF.Abs(z - center.Y) < OuterSkip);
        Skyline(mb, world, center);
        return mb.ToMesh();
    }

    /// <summary>
    /// Square of cells at a given scale, each vertex coloured by the ground beneath it. Cells
    /// whose centre satisfies <paramref name="skip"/> are left out.
    /// </summary>
    private static void Ring(
        MeshBuilder mb, World world, Vector2 center, float cell, float extent, float drop,
        Func<float, float, bool> skip)
    {
        // Both rings come to n = 100 cells per side (4800/48 and 12800/128). The origin snaps to
        // the cell grid, so the same world points are sampled wherever the viewer stands, at the
        // cost of an offset of up to one cell toward -X/-Z.
        int n = (int)(2f * extent / cell);
        float origin = MathF.Floor((center.X - extent) / cell) * cell;
        float originZ = MathF.Floor((center.Y - extent) / cell) * cell;

        // Heights carry a one-sample border on every side (n + 3 for n + 1 vertices), so the edge
        // vertices still have neighbours for their normals.
        var height = new float[n + 3, n + 3];
        for (int i = 0; i < n + 3; i++)
        {
            for (int k = 0; k < n + 3; k++)
            {
                height[i, k] = world.Height(origin + (i - 1) * cell, originZ + (k - 1) * cell) - drop;
            }
        }

        var vertex = new Vector3[n + 1, n + 1];
        var normal = new Vector3[n + 1, n + 1];
        var col = new Color[n + 1, n + 1];
        for (int i = 0; i <= n; i++)
        {
            for (int k = 0; k <= n; k++)
            {
                float x = origin + i * cell;
                float z = originZ + k * cell;
                vertex[i, k] = new Vector3(x, height[i + 1, k + 1], z);
                // Central difference over two cells: the x and z gradients against a rise of 2 *
                // cell, then normalised.
                normal[i, k] = Vector3.Normalize(new Vector3(
                    height[i, k + 1] - height[i + 2, k + 1], 2f * cell,
                    height[i + 1, k] - height[i + 1, k + 2]));
                col[i, k] = GroundColor(world, x, z, normal[i, k].Y);
            }
        }

        for (int i = 0; i < n; i++)
        {
            for (int k = 0; k < n; k++)
            {
                float x = origin + (i + 0.5f) * cell;
                float z = originZ + (k + 0.5f) * cell;
                // The test uses the cell's centre, so a cell straddling the hole's edge is kept or
                // dropped whole.
                if (skip(x, z))
                {
                    continue;
                }

                mb.SmoothQuad(
                    vertex[i, k], vertex[i + 1, k], vertex[i + 1, k + 1], vertex[i, k + 1],
                    normal[i, k], normal[i + 1, k], normal[i + 1, k + 1], normal[i, k + 1],
                    col[i, k], col[i + 1, k], col[i + 1, k + 1], col[i, k + 1]);
            }
        }
    }

    private static Color GroundColor(World world, float x, float z, float normalY)
    {
        Surface surface = world.GroundAt(x, z, normalY);
        // Streets and courtyards share one colour at this distance.
        if (surface is Surface.Courtyard or Surface.Street)
        {
            return Palette.Of(Surface.Courtyard);
        }

        Color color = Palette.Of(surface);
        // This relies on Surface's declaration order: every value up to and including Dirt gets
        // darkened by forest.
        if (surface <= Surface.Dirt)
        {
            // The factor runs from 1 (unchanged) down to 0.62 as the smoothed forest value goes
            // from 0 to 1.
            color = Palette.Shade(color, MathHelper.Lerp(1f, 0.62f, Noise.Smooth(0.42f, 0.58f, world.Forest(x, z))));
        }

        return color;
    }

    /// <summary>
    /// Blocks running on past the built area, drawn as plain boxes in wall colours with a
    /// cornice-coloured roof.
    /// </summary>
    private static void Skyline(MeshBuilder mb, World world, Vector2 center)
    {
        // These index bounds cover the square around the viewer; the test below trims it to a
        // circle.
        int i0 = (int)MathF.Floor((center.X - CityExtent) / BlockPitch);
        int i1 = (int)MathF.Ceiling((center.X + CityExtent) / BlockPitch);
        int k0 = (int)MathF.Floor((center.Y - CityExtent) / BlockPitch);
        int k1 = (int)MathF.Ceiling((center.Y + CityExtent) / BlockPitch);

        Surface[] faces =
        {
            Surface.WallWhite, Surface.WallWhite, Surface.WallSandstone, Surface.WallOchre, Surface.WallRose,
        };
        const float inset = 8f;
        const float footprint = 32f;
        const float setback = 3f;
        const float skirt = 2f;
        for (int bi = i0; bi <= i1; bi++)
        {
            for (int bk = k0; bk <= k1; bk++)
            {
                // With pitch 40, inset 8, footprint 32 and setback 3, a box spans x0 + 3 to x0 +
                // 29, which is 26 wide. That leaves a 14-unit street before the next block, and
                // its centre is x0 + 16, the same point cx samples.
                float x0 = bi * BlockPitch + inset;
                float z0 = bk * BlockPitch + inset;
                float x1 = x0 + footprint - setback;
                float z1 = z0 + footprint - setback;
                float cx = x0 + footprint / 2f, cz = z0 + footprint / 2f;
                float distance = Vector2.Distance(new Vector2(cx, cz), center);
                // Blocks are skipped inside the hole, beyond the skyline's reach, or where the
                // city mask is under one half.
                if (distance < Hole || distance > CityExtent || world.CityMask(cx, cz) < 0.5f)
                {
                    continue;
                }

                // The hash is keyed on block indices, not the viewer, so a block keeps its height
                // and colour across rebuilds.
                float hash = Noise.Hash01(world.Seed + 61, bi, bk);
                float h = world.FarBlockHeight(cx, cz, hash), ground = world.Height(cx, cz);
                // WallWhite is listed twice, so white comes up about twice as often as each other
                // colour.
                var fill = Palette.Of(faces[(int)(hash * 997f) % faces.Length]);
                // The box starts 2 below the sampled ground, so sloping ground doesn't show a gap
                // under it.
                mb.Box(new Vector3(x0 + setback, ground - skirt, z0 + setback), new Vector3(x1, ground + h, z1), fill, false);
                mb.FlatQuad(new Vector3(x0 + setback, ground + h, z0 + setback), new Vector3(x1, ground + h, z0 + setback), new Vector3(x1, ground + h, z1), new Vector3(x0 + setback, ground + h, z1), Vector3.UnitY, Palette.Of(Surface.Cornice));
            }
        }
    }

    private static MeshBuilder BuildLandmarks(World world)
    {
        var mb = new MeshBuilder();
        foreach (Landmark landmark in world.Landmarks)
        {
            LandmarkMesher.Build(mb, landmark, false);
        }

        return mb;
    }

    private static VertexBuffer Upload(GraphicsDevice device, MeshBuilder mb) => Upload(device, mb.ToMesh());

    private static VertexBuffer Upload(GraphicsDevice device, ChunkMesh mesh)
    {
        var buffer = new VertexBuffer(device, VertexPositionNormalColor.Declaration,
            Math.Max(3, mesh.Vertices.Length), BufferUsage.WriteOnly);
        if (mesh.Vertices.Length > 0)
        {
            buffer.SetData(mesh.Vertices);
        }

        return buffer;
    }

    public void Dispose()
    {
        // landmarks is always built in the constructor; terrain may still be null.
        landmarks.Dispose();
        terrain?.Dispose();
    }
}
