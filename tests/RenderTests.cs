using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;
using SkyCarpet.Rendering;

namespace SkyCarpet.Tests;

public class RenderTests
{
    /// <summary>
    /// Every region becomes its own case.
    /// </summary>
    public static TheoryData<Region> Regions => new(Enum.GetValues<Region>());

    /// <summary>
    /// Builds one landmark on its own: detailed for the near model, not detailed for the far one.
    /// </summary>
    static ChunkMesh Mesh(Landmark l, bool detailed)
    {
        var mb = new MeshBuilder();
        LandmarkMesher.Build(mb, l, detailed);
        return mb.ToMesh();
    }

    /// Each landmark meshes near and far (the far field's build), and its chunk's mesh holds it among the ground and buildings,
    /// in a box (what culling tests) that holds only where the chunk draws, parts moved into place included.
    [Theory, MemberData(nameof(Regions))]
    public void EachRegionsChunksMeshWithTheirLandmarks(Region region)
    {
        // A fixed seed gives the same landmarks every run. The other tests rely on it to find
        // their single landmark.
        var world = World.Create(region, 1337);
        Assert.NotEmpty(world.Landmarks);
        foreach (var l in world.Landmarks)
        {
            var (near, far) = (Mesh(l, true), Mesh(l, false));
            Assert.True(near.Vertices.Length > 0 && far.Vertices.Length > 0, $"{l.Kind} gives no triangles");
            var (cx, cz) = World.ChunkOf(l.X, l.Z);
            var chunk = ChunkMesher.Build(world, cx, cz, detailed: true);
            // The mesh is a plain triangle list, so the vertex count is a multiple of three.
            Assert.Equal(0, chunk.Vertices.Length % 3);
            var drawn = chunk.Vertices.Select(v => v.Position).ToHashSet();
            // Bounds must be exactly the tight box of what is drawn. Too small would cull visible
            // geometry; too large would keep hidden chunks.
            Assert.Equal(BoundingBox.CreateFromPoints(drawn), chunk.Bounds);
            // Near vertices are matched by exact position, so the chunk must place the landmark
            // without any further transform.
            Assert.True(near.Vertices.All(v => drawn.Contains(v.Position)), $"{l.Kind} is missing from its chunk's mesh");
            // The far model may stick out of the near one by up to 0.5 on each side.
            var grown = new BoundingBox(near.Bounds.Min - new Vector3(0.5f), near.Bounds.Max + new Vector3(0.5f));
            Assert.True(grown.Contains(far.Bounds) == ContainmentType.Contains, $"{l.Kind}'s far model sticks out of its near one");
        }
    }

    [Fact]
    public void EveryLandmarkKindStandsInSomeWorld() =>
        Assert.Equal(Enum.GetValues<LandmarkKind>(), Enum.GetValues<Region>()
            .SelectMany(r => World.Create(r, 1337).Landmarks).Select(l => l.Kind).Distinct().Order());

    /// A pyramid is the ground: wherever its flank shows above the terrain, it stands where the carpet lands.
    [Fact]
    public void ThePyramidsFlanksAreTheSurfaceTheCarpetMeets()
    {
        var world = World.Create(Region.Egypt, 1337);
        var pyramids = world.Landmarks.Where(l => l.Kind == LandmarkKind.Pyramid).ToArray();
        // A flank is a triangle whose first normal points up; faces pointing down are left out.
        var flanks = pyramids.SelectMany(l => Mesh(l, true).Vertices.Chunk(3)).Where(t => t[0].Normal.Y > 0).ToArray();
        Assert.True(pyramids.Length > 0 && flanks.Length > 0, "no pyramid to fly over");
        foreach (var v in flanks)
            for (float a = 0.1f; a < 1; a += 0.2f)
                for (float b = 0.1f; a + b < 1; b += 0.2f)
                {
                    // a and b take 0.1, 0.3, … with a + b < 1, so each point lies inside the
                    // triangle, e.g. a = 0.3, b = 0.5.
                    var p = v[0].Position + (v[1].Position - v[0].Position) * a + (v[2].Position - v[0].Position) * b;
                    // The surface is the higher of flank and terrain; where the flank is buried,
                    // the terrain wins.
                    Assert.Equal(world.SurfaceHeight(p.X, p.Z), MathF.Max(p.Y, world.Height(p.X, p.Z)), 0.1f);
                }
    }

    /// A beacon behind the carpet and off to its right is pointed at from the right-hand edge, the short way round.
    [Fact]
    public void AMarkerBehindThePilotSitsOnItsOwnSide()
    {
        // Project is private, so it is reached by reflection. It writes its out arguments back
        // into args, and args[3] is read from there.
        var project = typeof(Hud).GetMethod("Project", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The camera sits at the origin looking down -Z. The marker at (10, 0, 10) is behind it
        // and to its right.
        var view = Matrix.CreateLookAt(Vector3.Zero, -Vector3.UnitZ, Vector3.Up) * Matrix.CreatePerspectiveFieldOfView(1f, 16 / 9f, 0.25f, 2000f);
        object?[] args = [new Viewport(0, 0, 1280, 720), new Vector3(10, 0, 10), view, null, null];
        // Behind the camera, the marker is not on screen.
        Assert.False((bool)project.Invoke(null, args)!);
        // 640 is half of the 1280 width, so the pointer sits on the right-hand half.
        Assert.True(((Vector2)args[3]!).X > 640);
    }

    /// The casket's band and arches dress the faces of its chest: none of it is buried inside the chest's body.
    [Fact]
    public void TheCasketsTrimShowsOnItsChest()
    {
        var build = typeof(CasketModel).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static)!;
        var casket = ((MeshBuilder)build.Invoke(null, null)!).ToMesh();
        // The body is shrunk by 1e-4 on each side, so trim lying on a face does not count as
        // buried.
        var body = new BoundingBox(new Vector3(-0.25f, 0.04f, -0.17f) + new Vector3(1e-4f), new Vector3(0.25f, 0.26f, 0.17f) - new Vector3(1e-4f));
        Assert.DoesNotContain(casket.Vertices, v => body.Contains(v.Position) == ContainmentType.Contains);
    }

    /// The highest face of a mesh straight above or below a point, or null where a vertical line meets none.
    static float? Roof(ChunkMesh mesh, float x, float z)
    {
        float? top = null;
        foreach (var t in mesh.Vertices.Chunk(3))
        {
            var (a, b, c) = (t[0].Position, t[1].Position, t[2].Position);
            // d is twice the signed area of the triangle seen from above. Near zero, the face is
            // vertical or degenerate and a vertical line meets it in no single point.
            float d = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
            if (MathF.Abs(d) < 1e-6f) continue;
            float u = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / d;
            float v = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / d;
            // u and v are barycentric weights. A negative weight or a sum over 1 lies outside;
            // points on the edges count as hits.
            if (u < 0 || v < 0 || u + v > 1) continue;
            float y = u * a.Y + v * b.Y + (1 - u - v) * c.Y;
            top = top is { } h ? MathF.Max(h, y) : y;
        }
        return top;
    }

    /// The Salute's octagon is roofed: between its walls and its great dome there is a roof to see, not the ground far below.
    [Fact]
    public void TheSalutesOctagonHasARoof()
    {
        var salute = World.Create(Region.Venice, 1337).Landmarks.Single(l => l.Kind == LandmarkKind.Salute);
        var roof = Roof(Mesh(salute, true), salute.X + 12f, salute.Z);
        // A missing roof gives null, and a null comparison is false, so it fails as well.
        Assert.True(roof > salute.Base + 1.5f + 17f, $"nothing over the nave but {roof}");
    }

    /// San Giorgio's pitched roof is closed at the back as at the front: from behind, a gable, not the pediment's far side.
    [Fact]
    public void SanGiorgiosRoofIsClosedAtTheBack()
    {
        var church = World.Create(Region.Venice, 1337).Landmarks.Single(l => l.Kind == LandmarkKind.SanGiorgio);
        // Y and Z are swapped, so Roof looks along the old Z axis: its highest hit is the rearmost
        // face at that point.
        var turned = Mesh(church, true).Vertices.Select(v => { v.Position = new Vector3(v.Position.X, v.Position.Z, v.Position.Y); return v; });
        // Roof never reads the bounds, so default ones are enough.
        var back = Roof(new ChunkMesh(turned.ToArray(), default), church.X + 8f, church.Base + 1.5f + 19f);
        Assert.True(back > church.Z + church.Depth / 2f - 0.01f, $"the roof is open at the back: from behind, the first face is at z {back}");
    }

    /// The cathedral's aisle windows sit between the buttresses, where they show, not behind them.
    [Fact]
    public void TheCathedralsAisleWindowsAreNotBehindItsButtresses()
    {
        var cathedral = World.Create(Region.Bay, 1337).Landmarks.Single(l => l.Kind == LandmarkKind.Cathedral);
        var glass = new[] { Surface.StainedBlue, Surface.StainedRed, Surface.StainedGold, Surface.StainedViolet }.Select(Palette.Of).ToHashSet();
        // Aisle windows are the stained-glass vertices 14.08 from the centre line, on either side.
        var aisles = Mesh(cathedral, true).Vertices.Where(v => glass.Contains(v.Color) && MathF.Abs(MathF.Abs(v.Position.Z - cathedral.Z) - 14.08f) < 0.01f).ToArray();
        Assert.NotEmpty(aisles);
        float west = cathedral.X - cathedral.Width / 2f;
        // Sample x positions every 6 units from 13 in from the west end to 7 short of the east
        // end; no window may lie within 0.6 of one.
        for (float x = west + 13f; x < west + cathedral.Width - 7f; x += 6f)
            Assert.DoesNotContain(aisles, v => MathF.Abs(v.Position.X - x) < 0.6f);
    }
}
