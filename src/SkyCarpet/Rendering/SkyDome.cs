/*
 * Builds one textured dome mesh and draws it centred on the eye every frame. The constructor first
 * paints a 1024×256 texture from the Atmosphere: a horizon-to-zenith gradient, a cloud deck from
 * fractal noise projected onto a flat plane, random stars, and a sun or moon disc. It then builds
 * a longitude/latitude grid whose v coordinate uses the same zenith-to-−25° mapping as Paint, so
 * texture rows line up with mesh rows. Draw turns off depth and culling, moves the mesh to the eye
 * and brightens it by the lightning flash.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>Painted sky dome: horizon-to-zenith gradient, cloud deck, stars and sun or moon,
/// with a thicker cloud cover under rain.</summary>
internal sealed class SkyDome : IDisposable
{
    private const float Radius = 1500f;
    /// <summary>
    /// A 48×14 quad grid gives 49×15 = 735 vertices, well inside short index range, and 48×14×6 =
    /// 4032 indices.
    /// </summary>
    private const int Lon = 48, Lat = 14;
    private const float LowestElevation = -25f;

    private readonly GraphicsDevice device;
    private readonly Texture2D texture;
    private readonly VertexPositionTexture[] vertices;
    private readonly short[] indices;
    private readonly BasicEffect effect;

    private const int TexWidth = 1024, TexHeight = 256;
    /// <summary>
    /// Diffuse is 1 + flash × 2.6, so a full flash of 1 multiplies the texture by 3.6.
    /// </summary>
    private const float FlashBoost = 2.6f; // a lightning flash lifts the whole dome

    public SkyDome(GraphicsDevice device, int seed, Atmosphere atmosphere)
    {
        this.device = device;
        texture = Paint(device, seed, atmosphere);
        effect = new BasicEffect(device) { TextureEnabled = true, Texture = texture, LightingEnabled = false, FogEnabled = false };

        // Longitude/latitude grid hung around the player at y = 0.
        vertices = new VertexPositionTexture[(Lon + 1) * (Lat + 1)];
        for (int j = 0; j <= Lat; j++)
        {
            float v = j / (float)Lat;
            // v = 0 gives 90° (zenith) and v = 1 gives 90 − 115 = −25°; for example j = 7 gives v
            // = 0.5 and 32.5°.
            float elev = MathHelper.ToRadians(90f - v * (90f - LowestElevation));
            for (int i = 0; i <= Lon; i++)
            {
                float u = i / (float)Lon;
                // Column i = Lon repeats the position of column 0 but with u = 1, so the texture
                // wraps across the seam without u jumping back to 0.
                vertices[j * (Lon + 1) + i] = new VertexPositionTexture(Direction(u, elev) * Radius, new Vector2(u, v));
            }
        }
        var idx = new List<short>();
        for (int j = 0; j < Lat; j++)
            for (int i = 0; i < Lon; i++)
            {
                // a and b lie on row j, c and d on row j + 1; the triangles a-c-b and b-c-d cover
                // the quad, and winding does not matter because Draw culls nothing.
                short a = (short)(j * (Lon + 1) + i), b = (short)(a + 1);
                short c = (short)(a + Lon + 1), d = (short)(c + 1);
                idx.AddRange(new short[] { a, c, b, b, c, d });
            }
        indices = idx.ToArray();
    }

    public void Draw(Matrix view, Matrix projection, Vector3 eye, float flash = 0f)
    {
        effect.DiffuseColor = Vector3.One * (1f + flash * FlashBoost);
        // Depth test off: the dome must never occlude world geometry.
        device.DepthStencilState = DepthStencilState.None;
        device.RasterizerState = RasterizerState.CullNone;
        device.SamplerStates[0] = SamplerState.LinearWrap;
        // Only translation is applied, so the dome stays the same size and orientation around the
        // camera wherever it flies.
        effect.World = Matrix.CreateTranslation(eye);
        effect.View = view;
        effect.Projection = projection;
        foreach (var pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length, indices, 0, indices.Length / 3);
        }
    }

    private static Vector3 Direction(float u, float elev)
    {
        // Azimuth 0 points along −Z and turns toward +X as u grows.
        float az = u * MathHelper.TwoPi;
        return new Vector3(MathF.Sin(az) * MathF.Cos(elev), MathF.Sin(elev), -MathF.Cos(az) * MathF.Cos(elev));
    }

    /// <summary>Paints the dome from the zenith (v = 0) down to 25° below the horizon (v = 1),
    /// so the bottom rim sits in horizon haze.</summary>
    private static Texture2D Paint(GraphicsDevice device, int seed, Atmosphere a)
    {
        const int W = TexWidth, H = TexHeight;

        var px = new Color[W * H];
        Vector3 horizon = a.Horizon.ToVector3();
        Vector3 zenith = a.Zenith.ToVector3();
        Vector3 sun = a.SunDirection;
        // cover is the noise threshold where clouds begin, so a lower value means more sky is
        // covered: 0.32 under rain, 0.50 by day, 0.66 under the moon.
        float cover = a.Rain > 0 ? 0.32f : (a.Moon ? 0.66f : 0.50f);
        var rnd = new Random(seed + 4242);

        for (int j = 0; j < H; j++)
        {
            float v = (j + 0.5f) / H;
            float elevDeg = 90f - v * (90f - LowestElevation);
            float elev = MathHelper.ToRadians(elevDeg);
            for (int i = 0; i < W; i++)
            {
                Vector3 d = Direction((i + 0.5f) / W, elev);
                // The elevation fraction raised to 0.55 reaches zenith colour sooner; 45° gives
                // 0.5^0.55 ≈ 0.68. Below the horizon it clamps to 0, which is pure horizon colour.
                float up = MathF.Pow(Math.Clamp(elevDeg / 90f, 0f, 1f), 0.55f);
                Vector3 col = Vector3.Lerp(horizon, zenith, up);

                // Cloud deck: low fractal cover, thicker under rain.
                if (d.Y > 0.02f)
                {
                    // Dividing by d.Y projects the direction onto a flat plane, so clouds stretch
                    // toward the horizon. The d.Y > 0.02 guard keeps the division from blowing up.
                    float cu = d.X / d.Y, cv = d.Z / d.Y;
                    float cloud = Noise.Fbm(seed + 400, cu * 1.30f + 20f, cv * 1.30f + 20f, 5);
                    // The first factor ramps from 0 at cover to 1 at cover + 0.18. The second
                    // fades clouds out where d.Y falls between 0.18 and 0.03.
                    float cloudMask = Noise.Smooth(cover, cover + 0.18f, cloud) * Noise.Smooth(0.03f, 0.18f, d.Y);
                    // Ranges 0.5 to 1, so cloud facing away from the sun still gets half its light
                    // tone.
                    float litDot = 0.5f + 0.5f * MathF.Max(0f, Vector3.Dot(d, sun));
                    Vector3 cloudTone = Vector3.Lerp(a.CloudShade, a.CloudLight, litDot);
                    col = Vector3.Lerp(col, cloudTone, cloudMask * 0.92f);
                }

                // Stars hidden behind cloud and fading toward the horizon, sparse even in clear sky.
                float cloudMaskHere = 1f;
                if (d.Y > 0.02f)
                {
                    float cu = d.X / d.Y, cv = d.Z / d.Y;
                    // Repeats the cloud noise above and inverts the mask, so stars fade where
                    // cloud is thick.
                    cloudMaskHere = 1f - Noise.Smooth(cover, cover + 0.18f, Noise.Fbm(seed + 400, cu * 1.30f + 20f, cv * 1.30f + 20f, 5))
                        * Noise.Smooth(0.03f, 0.18f, d.Y);
                }
                // The && short-circuits, so rnd is drawn only for pixels above 4° when stars are
                // on; about 0.6% of those get a star.
                if (a.Stars > 0f && elevDeg > 4f && rnd.NextSingle() < 0.006f)
                    col += new Vector3(0.75f, 0.8f, 1f) * (0.25f + 0.75f * rnd.NextSingle()) * a.Stars * cloudMaskHere * Noise.Smooth(4f, 25f, elevDeg);

                // Sun or moon disc with a bloom; the moon is sharper and cooler.
                float s = a.SunDisc ? MathF.Max(0f, Vector3.Dot(d, sun)) : 0f;
                if (a.Moon)
                {
                    col += new Vector3(0.6f, 0.68f, 0.85f) * (MathF.Pow(s, 30f) * 0.10f + MathF.Pow(s, 400f) * 0.35f);
                    // s > 0.9989 is an angular radius of about 2.7°; the sun's 0.9993 further down
                    // is about 2.1°.
                    if (s > 0.9989f) col = new Vector3(0.93f, 0.94f, 0.9f) * (0.92f + 0.08f * Noise.Fbm(seed + 77, d.X * 400f, d.Z * 400f, 2));
                }
                else
                {
                    col += new Vector3(1f, 0.92f, 0.75f) * (MathF.Pow(s, 8f) * 0.18f + MathF.Pow(s, 120f) * 0.5f);
                    if (s > 0.9993f) col = new Vector3(1f, 0.99f, 0.93f);
                }

                // Alpha carries the bloom around the disc.
                float bloom = MathF.Min(1f, MathF.Pow(s, 16f) * 2f);
                // Alpha starts at 0.65 and reaches 1 once s^16 ≥ 0.5, which is about s ≥ 0.957.
                px[j * W + i] = new Color(new Vector4(Vector3.Clamp(col, Vector3.Zero, Vector3.One), 0.65f + 0.35f * bloom));
            }
        }
        var tex = new Texture2D(device, W, H, mipmap: false, SurfaceFormat.Color);
        tex.SetData(px);
        return tex;
    }

    public void Dispose()
    {
        effect.Dispose();
        texture.Dispose();
    }
}
