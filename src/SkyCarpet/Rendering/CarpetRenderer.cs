using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>
/// The carpet as a cloth, not an icon. A dense grid whose near end droops; a swell travels
/// along it under a slow shimmer, and both the swell's amplitude and its speed climb with
/// airspeed. The edges get a thin hem, and both ends carry flapping tassels.
/// </summary>
internal sealed class CarpetRenderer : IDisposable
{
    private const float Width = 2.0f, Length = 3.4f, Front = -2.8f;   // local space, before scaling
    private const int Nx = 20, Nz = 34;                               // grid cells across x and z
    private const int Tassels = 18;
    private const float EdgeDepth = 0.025f;
    private const float CasketZ = -2.25f;     // local rear of the casket, beyond the rods
    private const float CasketScale = 0.8f;
    private const int TexW = 512, TexH = 864;

    private readonly GraphicsDevice device;
    private readonly Texture2D rug;
    private readonly Texture2D fringeTexture;
    private readonly VertexBuffer casket, sleeve, hand;

    private readonly VertexPositionNormalTexture[] cloth = new VertexPositionNormalTexture[(Nx + 1) * (Nz + 1)];
    /// <summary>
    /// Each border segment adds 6 vertices. There are Nx segments on each of the two ends and Nz on
    /// each of the two sides, which gives 12 × (Nx + Nz).
    /// </summary>
    private readonly VertexPositionNormalTexture[] edges = new VertexPositionNormalTexture[Nx * 12 + Nz * 12];
    /// <summary>
    /// Each tassel is two triangles, and tassels hang on both ends.
    /// </summary>
    private readonly VertexPositionNormalTexture[] fringe = new VertexPositionNormalTexture[Tassels * 2 * 6];
    private readonly short[] clothIndices;
    private readonly RasterizerState twoSided = new() { CullMode = CullMode.None, MultiSampleAntiAlias = true };

    private float lastTime = float.NaN;
    private float swellPhase, flapPhase;

    private const float RippleSpeedCap = 40f;

    public CarpetRenderer(GraphicsDevice device)
    {
        this.device = device;
        rug = RugWeave.Create(device, TexW, TexH);
        fringeTexture = RugWeave.Fringe(device);
        casket = CasketModel.Upload(device);
        sleeve = Upload(RiderArm.Sleeve());
        hand = Upload(RiderArm.Hand());

        var indices = new System.Collections.Generic.List<short>();
        for (int j = 0; j < Nz; j++)
        {
            for (int i = 0; i < Nx; i++)
            {
                // Indices are 16-bit, so the grid must stay under 32768 vertices; at 21 × 35 = 735
                // it does. a and b are neighbours in one row, and c and d are the same two columns
                // one row further on.
                short a = (short)(j * (Nx + 1) + i), b = (short)(a + 1);
                short c = (short)(a + Nx + 1), d = (short)(c + 1);
                indices.AddRange(new[] { a, d, b, a, c, d });
            }
        }
        clothIndices = indices.ToArray();

        // Texture coordinates are set only here; Animate rewrites just positions and normals.
        for (int j = 0; j <= Nz; j++)
            for (int i = 0; i <= Nx; i++)
                cloth[j * (Nx + 1) + i].TextureCoordinate = new Vector2((float)i / Nx, (float)j / Nz);
    }

    public void Draw(WorldShader shader, Player player, float time, Vector3 eye, bool carrying, float sinceGust)
    {
        Animate(player, time);

        // Clearing depth here means nothing drawn earlier can hide the carpet, casket or arm, so
        // this must run after the world is drawn.
        device.Clear(ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
        device.DepthStencilState = DepthStencilState.Default;
        device.RasterizerState = twoSided;
        device.BlendState = BlendState.Opaque;
        // Clamp keeps samples at 0 and 1 from wrapping to the opposite edge of the weave.
        device.SamplerStates[2] = SamplerState.AnisotropicClamp;

        // Bank and tilt pivot about the cloth's own height, below the eye.
        Vector3 pivot = new(0.0f, -1.7f, 0.0f);
        // XNA multiplies row vectors, so the leftmost factor applies first. Bank and tilt turn
        // about y = -1.7, and then the whole carpet yaws and moves to the eye.
        var transform = Matrix.CreateTranslation(-pivot)
            * Matrix.CreateRotationZ(player.Bank) * Matrix.CreateRotationX(player.Tilt)
            * Matrix.CreateTranslation(pivot)
            * Matrix.CreateRotationY(player.Yaw) * Matrix.CreateTranslation(eye);

        shader.World = transform;
        shader.UseCloth(rug);
        shader.Apply();
        device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, cloth, 0, cloth.Length, clothIndices, 0, clothIndices.Length / 3);

        // This still uses the rug texture bound above. The hem copies its coordinates from the
        // border vertices, so it carries the rug's edge colours.
        device.DrawUserPrimitives(PrimitiveType.TriangleList, edges, 0, edges.Length / 3);

        shader.UseCloth(fringeTexture);
        shader.Apply();
        device.DrawUserPrimitives(PrimitiveType.TriangleList, fringe, 0, fringe.Length / 3);

        shader.ResumeLit();

        // The casket sits on the cloth only while it is being carried.
        if (carrying)
        {
            // (-2.25 + 2.8) / 3.4 × 34 ≈ 5.5. The casket stands on the nearest grid row at the
            // centre column Nx / 2 = 10, and it rides that vertex's current height because At
            // reads the positions Animate just wrote.
            float r = MathF.Round((CasketZ - Front) / Length * Nz);
            shader.World = Matrix.CreateScale(CasketScale) * Matrix.CreateTranslation(At(Nx / 2, (int)r)) * transform;
            shader.Apply();
            device.SetVertexBuffer(casket);
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, casket.VertexCount / 3);
        }

        // The arm is drawn only while the reach animation runs.
        float reach = RiderArm.Reach(sinceGust);
        if (reach > 0)
        {
            Part(shader, sleeve, RiderArm.SleeveWorld(eye, player.Look, reach));
            // The hand flashes after a gust and fades over a quarter-second.
            float flash = MathHelper.Clamp(1f - sinceGust / RiderArm.GlowSeconds, 0, 1);
            shader.Emissive = shader.Atmosphere.SkinWarmth + new Vector3(0.06f, 0.10f, 0.22f) * flash;
            Part(shader, hand, RiderArm.HandWorld(eye, player.Look, reach));
            // Reset so that later lit draws are not tinted by the hand's glow.
            shader.Emissive = Vector3.Zero;
        }

        // Leave World at identity for whatever draws next.
        shader.World = Matrix.Identity;
    }

    private void Animate(Player player, float t)
    {
        // Capping speed stops the amplitude, swell rate and flap rate from growing past their
        // values at 40.
        float speed = MathF.Min(player.Speed, RippleSpeedCap);
        // The first frame has no previous time, so it gets a zero step. A clock that runs
        // backwards also gives zero, and a stall moves the phases by at most 0.1 s of motion.
        float dt = float.IsNaN(lastTime) ? 0 : Math.Clamp(t - lastTime, 0, 0.1f);
        lastTime = t;
        float frequency = 1.8f + speed * 0.06f;
        // The phases accumulate per frame instead of being t × frequency, so a change in speed
        // alters the rate without making the wave jump.
        swellPhase += frequency * dt;
        flapPhase += (3f + speed * 0.08f) * dt;

        float amp = 0.018f + speed * 0.0011f;   // amplitude grows with speed

        for (int j = 0; j <= Nz; j++)
        {
            float s = j / (float)Nz;                  // 0 at the near rod, 1 at the far one
            float z = Front + s * Length;
            for (int i = 0; i <= Nx; i++)
            {
                float u = i / (float)Nx;              // 0..1 across
                float edge = MathF.Abs(u - 0.5f) * 2;
                // The swell is strongest at the near rod and dies out toward the far one,
                // following (1 - s)². The cubed edge term adds up to 0.015 at the sides for every
                // row. At the speed cap, amp = 0.018 + 40 × 0.0011 = 0.062.
                float ripple = ((1f - s) * (1f - s) * amp + edge * edge * edge * 0.015f) * MathF.Sin(s * 5 - swellPhase + u * 0.8f)
                    + MathF.Sin(t * 0.9f + u * 2.5f) * 0.004f;
                // The near rod is heavier than the far one, so its cloth drags while the
                // far end banks up and licks the air - the flag at the front of a ship.
                float droop = s < 0.10f ? 0.16f * (1f - s / 0.10f) * (1f - s / 0.10f) : 0f;
                float cling = edge * edge * 0.04f;
                cloth[j * (Nx + 1) + i].Position = new Vector3(
                    -Width / 2 + u * Width,
                    -1.7f + ripple - droop + cling,
                    z);
            }
        }

        // Lighting tracks where the billow actually is, not the flat plane it would have been.
        for (int j = 0; j <= Nz; j++)
            for (int i = 0; i <= Nx; i++)
            {
                // Normals need every neighbour's final position, so they are worked out in a
                // second pass after all rows have moved. Differences are central, and one-sided at
                // the border. This operand order gives +Y for flat cloth; swapping the operands
                // would light the underside.
                var across = At(i, System.Math.Min(j + 1, Nz)) - At(i, System.Math.Max(j - 1, 0));
                var along = At(System.Math.Min(i + 1, Nx), j) - At(System.Math.Max(i - 1, 0), j);
                cloth[j * (Nx + 1) + i].Normal = Vector3.Normalize(Vector3.Cross(across, along));
            }

        // Both of these read the freshly moved cloth positions, so they must run after the loops
        // above.
        BoundEdges();
        AnimateFringe(speed);
    }

    private void BoundEdges()
    {
        int v = 0;
        void Side(int i0, int j0, int i1, int j1, Vector3 outward)
        {
            var a = cloth[j0 * (Nx + 1) + i0];
            var b = cloth[j1 * (Nx + 1) + i1];
            // Each segment becomes a strip hanging EdgeDepth below the cloth's edge, lit along its
            // outward normal.
            Vector3 drop = new(0, -EdgeDepth, 0), n = outward;
            edges[v++] = new VertexPositionNormalTexture(a.Position, n, a.TextureCoordinate);
            edges[v++] = new VertexPositionNormalTexture(b.Position, n, b.TextureCoordinate);
            edges[v++] = new VertexPositionNormalTexture(b.Position + drop, n, b.TextureCoordinate);
            edges[v++] = new VertexPositionNormalTexture(a.Position, n, a.TextureCoordinate);
            edges[v++] = new VertexPositionNormalTexture(b.Position + drop, n, b.TextureCoordinate);
            edges[v++] = new VertexPositionNormalTexture(a.Position + drop, n, a.TextureCoordinate);
        }
        for (int i = 0; i < Nx; i++) { Side(i, 0, i + 1, 0, -Vector3.UnitZ); Side(i, Nz, i + 1, Nz, Vector3.UnitZ); }
        for (int j = 0; j < Nz; j++) { Side(0, j, 0, j + 1, -Vector3.UnitX); Side(Nx, j, Nx, j + 1, Vector3.UnitX); }
    }

    /// <summary>
    /// Tassels are flat cards hung from both end rods, lit as if facing up. They flap
    /// with their own phase; the near ones shorten as speed climbs while the far ones
    /// trail longer.
    /// </summary>
    private void AnimateFringe(float speed)
    {
        int v = 0;
        for (int edge = 0; edge < 2; edge++)
        {
            int j = edge == 0 ? 0 : Nz;
            float side = edge == 0 ? -1 : 1;
            for (int t = 0; t < Tassels; t++)
            {
                // This is the tassel centre in cell units. For t = 17 it is 17.5 / 18 × 20 ≈ 19.4,
                // so i0 = 19; the Min keeps i0 + 1 within Nx.
                float fx = (t + 0.5f) / Tassels * Nx;
                int i0 = Math.Min((int)fx, Nx - 1);
                Vector3 pos = Vector3.Lerp(At(i0, j), At(i0 + 1, j), fx - i0)
                    + new Vector3(0, -EdgeDepth / 2, 0);

                float flap = MathF.Sin(flapPhase + t * 1.7f) * 0.02f;
                // Near tassels shorten from 0.24 and far ones lengthen. At the capped speed of 40
                // they are 0.08 and 0.36.
                float drop = edge == 0 ? MathF.Max(0.06f, 0.24f - speed * 0.004f) : 0.24f + speed * 0.003f;
                // side × drop hangs each tassel outward past its rod along z.
                Vector3 end = pos + new Vector3(flap, -0.07f + flap * 0.5f, side * drop);
                var width = new Vector3(0.022f, 0, 0);
                Vector3 normal = Vector3.Up;

                fringe[v++] = new(pos - width, normal, new Vector2(0, 0));
                fringe[v++] = new(pos + width, normal, new Vector2(1, 0));
                fringe[v++] = new(end + width * 0.6f, normal, new Vector2(1, 1));
                fringe[v++] = new(pos - width, normal, new Vector2(0, 0));
                fringe[v++] = new(end + width * 0.6f, normal, new Vector2(1, 1));
                fringe[v++] = new(end - width * 0.6f, normal, new Vector2(0, 1));
            }
        }
    }

    private void Part(WorldShader shader, VertexBuffer vb, Matrix world)
    {
        shader.World = world;
        shader.Apply();
        device.SetVertexBuffer(vb);
        device.DrawPrimitives(PrimitiveType.TriangleList, 0, vb.VertexCount / 3);
    }

    private VertexBuffer Upload(MeshBuilder mb)
    {
        var data = mb.ToMesh().Vertices;
        var buffer = new VertexBuffer(device, VertexPositionNormalColor.Declaration, data.Length, BufferUsage.WriteOnly);
        buffer.SetData(data);
        return buffer;
    }

    // Sample the licked-up surface itself, so the casket sits on the cloth wherever the
    // dip is, instead of floating on a flat plane next to it.
    private Vector3 At(int i, int j) => cloth[j * (Nx + 1) + i].Position;

    public void Dispose()
    {
        rug.Dispose(); fringeTexture.Dispose(); casket.Dispose();
        sleeve.Dispose(); hand.Dispose(); twoSided.Dispose();
    }
}

/// <summary>
/// The casket: a gold chest on four feet under a striped barrel vault, with a dome-blue
/// cupola on top, gilt rings at the ends and a gold ring at the front.
/// </summary>
internal static class CasketModel
{
    private const float HalfW = 0.25f, HalfD = 0.17f;
    private const float Feet = 0.04f, Body = 0.22f, LidRadius = 0.17f;

    public static VertexBuffer Upload(GraphicsDevice device)
    {
        var data = Build().ToMesh().Vertices;
        var vb = new VertexBuffer(device, VertexPositionNormalColor.Declaration, data.Length, BufferUsage.WriteOnly);
        vb.SetData(data);
        return vb;
    }

    private static MeshBuilder Build()
    {
        var mb = new MeshBuilder();
        Color gold = Palette.Shade(Palette.Of(Surface.Gold), 0.82f);
        Color gilt = Palette.Shade(gold, 1.10f);
        Color turquoise = Palette.Of(Surface.DomeBlue);
        Color dark = Palette.Of(Surface.Shadow);
        float body = 0.26f;

        // Four small boxed feet at the corners.
        foreach (float x in new[] { -1f, 1f })
        foreach (float z in new[] { -1f, 1f })
        {
            // The far feet start at 0.2 and at HalfD - 0.05 = 0.12, so with their 0.05 size they
            // end flush with HalfW and HalfD.
            float cx = x < 0 ? -HalfW : 0.2f;
            float cz = z < 0 ? -HalfD : HalfD - 0.05f;
            mb.Box(new(cx, 0, cz), new(cx + 0.05f, Feet, cz + 0.05f), Palette.Shade(gold, 0.85f), top: true);
        }

        // The body is a plain box with a gilt plinth and a dome-blue band near the top.
        mb.Box(new(-HalfW, Feet, -HalfD), new(HalfW, body, HalfD), gold, top: true);
        // The plinth and cornice stand 0.012 proud of the body and the band 0.006, so they show
        // past its faces.
        mb.Box(new(-HalfW - 0.012f, Feet, -HalfD - 0.012f), new(HalfW + 0.012f, 0.07f, HalfD + 0.012f), gilt, top: true);
        mb.Box(new(-HalfW - 0.006f, body - 0.07f, -HalfD - 0.006f), new(HalfW + 0.006f, body - 0.035f, HalfD + 0.006f), turquoise, top: true);

        // Seven dark arches on each long face.
        foreach (float side in new[] { -1f, 1f })
        {
            for (int n = 0; n < 7; n++)
            {
                // With a spacing of 0.063 starting at -0.19, the seventh arch lands at 0.188,
                // which centres the row.
                float x = -0.19f + n * 0.063f;
                float w = n % 3 == 1 ? 0.06f : 0.045f;      // taller every third arch
                // The arches sit 0.004 off the face so they are not coplanar with the box side.
                float z = side * (HalfD + 0.004f);
                mb.FlatQuad(
                    new(x - 0.012f, Feet + 0.06f, z), new(x + 0.012f, Feet + 0.06f, z),
                    new(x + 0.012f, Feet + 0.06f + w, z), new(x - 0.012f, Feet + 0.06f + w, z),
                    Vector3.UnitZ * side, dark);
            }
        }

        mb.Box(new(-HalfW - 0.012f, body, -HalfD - 0.012f), new(HalfW + 0.012f, body + 0.02f, HalfD + 0.012f), gilt, top: true);

        Vault(mb, body + 0.02f, gold, turquoise);

        // A gilt ring on each end, turned on its side.
        foreach (float side in new[] { -1f, 1f })
        {
            // This offset is applied along x, just past the cornice's half-width of 0.262.
            float z = side * 0.265f;
            // Transform applies only to vertices added after this count, so each ring is moved on
            // its own.
            int verts = mb.Count;
            mb.Lathe(Vector3.Zero, new[] { (0.045f, -0.008f), (0.045f, 0.008f), (0.032f, 0.008f), (0.032f, -0.008f), (0.045f, -0.008f) }, 10, gilt);
            mb.Transform(verts, Matrix.CreateRotationZ(MathF.PI / 2f) * Matrix.CreateTranslation(z, 0.161f, 0f));
        }

        // A dome-blue cupola crowns the vault.
        float topY = body + 0.02f + LidRadius;
        int start = mb.Count;
        mb.Lathe(Vector3.Zero, new[] { (0f, 0f), (0.06f, 0.008f), (0.065f, 0.03f), (0.045f, 0.055f), (0f, 0.062f) }, 12, turquoise);
        // The cupola is squashed in x, stretched in z and sunk 0.01 into the vault so no gap
        // shows.
        mb.Transform(start, Matrix.CreateScale(0.8f, 1f, 1.15f) * Matrix.CreateTranslation(0, topY - 0.01f, 0.01f));

        // A small gold finial on the cupola, set forward of its centre.
        mb.Box(new(-0.03f, topY - 0.005f, -0.10f), new(0.03f, topY + 0.03f, -0.06f), gold, top: true);
        mb.Box(new(-0.004f, topY + 0.03f, -0.055f), new(0.004f, topY + 0.056f, 0.07f), gold, top: true);

        // A gold ring at the front, facing forward.
        int yoke = mb.Count;
        mb.Lathe(Vector3.Zero, new[] { (0.055f, -0.01f), (0.055f, 0.01f), (0f, 0.01f) }, 16, gold);
        mb.Lathe(Vector3.Zero, new[] { (0f, -0.01f), (0.055f, -0.01f) }, 16, gold);
        mb.Transform(yoke, Matrix.CreateRotationX(MathF.PI / 2f) * Matrix.CreateTranslation(0, topY + 0.07f, -0.14f));
        return mb;
    }

    private static void Vault(MeshBuilder mb, float baseY, Color color, Color stripe)
    {
        const int segments = 10;
        for (int s = 0; s < segments; s++)
        {
            // Ten 18° steps sweep a half-circle of radius LidRadius in the y-z plane, from +z over
            // the top to -z.
            float a0 = MathF.PI * s / segments, a1 = MathF.PI * (s + 1) / segments;
            var lo0 = new Vector3(0, MathF.Sin(a0) * LidRadius, MathF.Cos(a0) * LidRadius);
            var lo1 = new Vector3(0, MathF.Sin(a1) * LidRadius, MathF.Cos(a1) * LidRadius);
            var ledge0 = new Vector3(-HalfW, baseY, 0);
            var ledge1 = new Vector3(HalfW, baseY, 0);
            var arcMid = (lo0 + lo1) / 2;

            for (int t = 0; t < 9; t++)
            {
                // There are nine strips across x, and odd strips take the stripe colour, giving
                // four stripes between five plain ones.
                var x0 = new Vector3(-HalfW + HalfW * 2 * t / 9, baseY, 0);
                var x1 = new Vector3(-HalfW + HalfW * 2 * (t + 1) / 9, baseY, 0);
                mb.FlatQuad(x0 + lo0, x1 + lo0, x1 + lo1, x0 + lo1, arcMid, t % 2 == 1 ? stripe : color);
            }
            // These triangles fan from the vault's axis to each arc segment, closing both ends.
            mb.FlatTri(new Vector3(-HalfW, baseY, 0), ledge0 + lo0, ledge0 + lo1, -Vector3.UnitX, Palette.Shade(color, 0.95f));
            mb.FlatTri(new Vector3(HalfW, baseY, 0), ledge1 + lo0, ledge1 + lo1, Vector3.UnitX, Palette.Shade(color, 0.95f));
        }
    }
}
