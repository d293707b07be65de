using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>Flat-shaded cloud puffs, blended after the world so they sit on the horizon.</summary>
internal sealed class CloudRenderer : IDisposable
{
  // Splits the deck into a near and a far pass.
  private const float NearRange = 1800f;
  // One dial for the whole deck.
  private const byte Opacity = 175;

  private readonly GraphicsDevice device;
  private readonly Cloud[] clouds;
  // One buffer for every puff in the deck, with each cloud's range recorded.
  // Per-cloud placement goes through a world matrix instead.
  private readonly VertexBuffer? buffer;
  private readonly (int start, int count)[] ranges;
  private readonly BasicEffect effect;
  // Reused every frame.
  private readonly List<(float dist, int index)> order = new();

  public CloudRenderer(GraphicsDevice device, World world, Atmosphere atmosphere)
  {
    this.device = device;
    clouds = world.Clouds.ToArray();
    effect = new BasicEffect(device)
    {
      VertexColorEnabled = true,
      LightingEnabled = true,
      AmbientLightColor = atmosphere.CloudAmbient,
      FogEnabled = true,
      FogColor = atmosphere.Horizon.ToVector3(),
      // Clouds are building scale; the terrain's fog end is still inside
      // their spread and would start them disappearing mid-deck.
      FogStart = MathF.Min(1500f, atmosphere.FogStart * 4f),
      FogEnd = MathF.Min(6400f, atmosphere.FogEnd * 2.5f),
    };
    effect.DirectionalLight0.Enabled = true;
    effect.DirectionalLight0.Direction = -atmosphere.SunDirection;
    effect.DirectionalLight0.DiffuseColor = atmosphere.CloudDiffuse;
    effect.DirectionalLight0.SpecularColor = Vector3.Zero;

    var mb = new MeshBuilder();
    ranges = new (int, int)[clouds.Length];
    for (int i = 0; i < clouds.Length; i++)
    {
      // Ranges are in vertices; Draw divides the count by 3 to get triangles.
      int start = mb.Count;
      Puffs(mb, clouds[i]);
      ranges[i] = (start, mb.Count - start);
    }
    // No clouds or no vertices leaves buffer null, and Draw then returns at once.
    if (mb.Count > 0)
    {
      // GPU-resident once here; every frame after draws from video memory.
      var verts = mb.ToMesh().Vertices;
      buffer = new VertexBuffer(device, VertexPositionNormalColor.Declaration, verts.Length,
          BufferUsage.WriteOnly);
      buffer.SetData(verts);
    }
  }

  private static void Puffs(MeshBuilder mb, Cloud c)
  {
    // Seeded per cloud, so the same Seed always yields the same puffs.
    var rnd = new Random(c.Seed);
    // Gives 7 to 11 puffs.
    int puffs = 7 + rnd.Next(5);
    for (int j = 0; j < puffs; j++)
    {
      float ox = (rnd.NextSingle() * 2 - 1) * c.Radius * 0.8f;
      float oz = (rnd.NextSingle() * 2 - 1) * c.Radius * 0.35f;
      float r = c.Radius * (0.35f + rnd.NextSingle() * 0.3f)
          * (1f - MathF.Abs(ox) / (c.Radius * 1.6f));
      // The first half (3 of 7) sits on the base; the rest are lifted 0.4 to 0.8 of their own
      // radius.
      float oy = j < puffs / 2 ? 0 : r * (0.4f + rnd.NextSingle() * 0.4f);
      Puff(mb, new Vector3(ox, oy, oz), r, rnd.NextSingle() * MathF.PI * 2);
    }
  }

  // Flat lathed disc: a shallow underside (0.45 of the radius) below a
  // taller top (0.8), each ring a little brighter toward the top.
  private static void Puff(MeshBuilder mb, Vector3 center, float r, float spin)
  {
    for (int ring = 0; ring < 6; ring++)
    {
      // Six 30° bands run from the bottom pole to the top.
      float lo = -MathF.PI / 2 + MathF.PI * ring / 6f;
      float hi = -MathF.PI / 2 + MathF.PI * (ring + 1) / 6f;
      float yLo = MathF.Sin(lo) * (lo < 0 ? 0.45f : 0.8f);
      float yHi = MathF.Sin(hi) * (hi < 0 ? 0.45f : 0.8f);
      // Ring 0 gets 228 and ring 5 gets 252; blue is 8 higher, capped at 255.
      byte shade = (byte)(226f + 29f * (ring + 0.5f) / 6f);
      var color = new Color(shade, shade, (byte)Math.Min(255, shade + 8), Opacity);
      float rLo = MathF.Cos(lo);
      float rHi = MathF.Cos(hi);
      mb.Lathe(center, [(rLo * r, yLo * r), (rHi * r, yHi * r)], 10, color, spin);
    }
  }

  /// <summary>
  /// Sway is up to 45, 3 and 25 units; the seed remainders give each cloud its own phase.
  /// </summary>
  private static Vector3 Drift(Cloud c, float time) =>
      new(MathF.Sin(time * 0.02f + c.Seed % 97) * 45f,
          MathF.Sin(time * 0.05f + c.Seed % 13) * 3f,
          MathF.Cos(time * 0.015f + c.Seed % 31) * 25f);

  public void Draw(Matrix view, Matrix projection, Vector3 eye, float time,
      bool far)
  {
    if (buffer is null) return;
    order.Clear();
    for (int i = 0; i < clouds.Length; i++)
    {
      // Distance uses the drifted centre, so a cloud crossing NearRange moves between passes.
      float d = Vector3.Distance(clouds[i].Center + Drift(clouds[i], time), eye);
      // Each cloud lands in exactly one pass: far takes those beyond NearRange.
      if ((d > NearRange) == far) order.Add((d, i));
    }
    // Farthest first, so nearer clouds blend over those behind them.
    if (order.Count == 0) return;
    order.Sort((a, b) => b.dist.CompareTo(a.dist));
    device.BlendState = Blend;
    // Read depth so a mountain between an eye and a cloud hides the cloud
    // instead of drawing straight through it; write none, so the blend order
    // above is undisturbed.
    device.DepthStencilState = DepthStencilState.DepthRead;
    device.RasterizerState = RasterizerState.CullNone;
    device.SetVertexBuffer(buffer);
    effect.View = view;
    effect.Projection = projection;
    foreach (var (_, i) in order)
    {
      // The shared buffer holds puffs around the origin; this matrix moves them to the cloud.
      effect.World = Matrix.CreateTranslation(clouds[i].Center + Drift(clouds[i], time));
      foreach (var pass in effect.CurrentTechnique.Passes)
      {
        pass.Apply();
        device.DrawPrimitives(PrimitiveType.TriangleList,
            ranges[i].start, ranges[i].count / 3);
      }
    }
    // Restores the defaults so later opaque draws are not blended and write depth again.
    device.BlendState = BlendState.Opaque;
    device.DepthStencilState = DepthStencilState.Default;
  }

  public void Dispose()
  {
    buffer?.Dispose();
    effect.Dispose();
  }

  // Straight-alpha colour; the target's own alpha is left as it was.
  private static readonly BlendState Blend = new()
  {
    ColorSourceBlend = Microsoft.Xna.Framework.Graphics.Blend.SourceAlpha,
    ColorDestinationBlend = Microsoft.Xna.Framework.Graphics.Blend.InverseSourceAlpha,
    AlphaSourceBlend = Microsoft.Xna.Framework.Graphics.Blend.Zero,
    AlphaDestinationBlend = Microsoft.Xna.Framework.Graphics.Blend.One,
    ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue,
  };
}
