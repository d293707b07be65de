/*
 * Makes player-relative weather. Update counts down to random lightning strikes; each Strike
 * queues a thunder report delayed by sound travel time and rebuilds the bolt mesh. Update also
 * sets Flash and yields thunder intensities as they come due. Draw renders the fading bolt
 * additively, then either rain or snow as line streaks in a box that wraps around the eye. Both
 * rain and snow reuse one per-drop seed array.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>
/// Weather menagerie: player-relative rain, snow, screen flash, and bolts that strike at
/// random distances around the carpet with a latent thunder report.
/// </summary>
internal sealed class StormRenderer : IDisposable
{
    private const int Drops = 1800;
    /// <summary>
    /// The precipitation box spans ±32 horizontally and runs from 18 below to 22 above the eye, 40
    /// units tall in all.
    /// </summary>
    private const float RainHalf = 32f, RainBelow = 18f, RainAbove = 22f, FallSpeed = 26f, StreakSeconds = 0.045f;
    private const float SnowFallSpeed = 2.4f, SnowStreakSeconds = 0.008f, SnowDrift = 0.9f;

    /// <summary>
    /// Gaps between strikes are uniform from 3.5 to 10 seconds.
    /// </summary>
    private const float StrikeGapMin = 3.5f, StrikeGapMax = 10f;
    private const float StrikeNear = 180f, StrikeFar = 1400f;
    private const float BoltLife = 0.32f;
    private const float CloudBase = 230f;
    private const float SpeedOfSound = 340f;

    /// <summary>
    /// Blends colour by source alpha, but only RGB is written, so destination alpha is left
    /// unchanged; BoltBlend below is the additive version.
    /// </summary>
    private static readonly BlendState RainBlend = new()
    {
        ColorSourceBlend = Blend.SourceAlpha,
        ColorDestinationBlend = Blend.InverseSourceAlpha,
        AlphaSourceBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.One,
        ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue,
    };

    private static readonly BlendState BoltBlend = new()
    {
        ColorSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.One,
        ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue,
    };

    private readonly GraphicsDevice device;
    private readonly BasicEffect effect;
    /// <summary>
    /// Gives each drop a fixed 0..1 triple from seed 1717, so the layout repeats between runs.
    /// </summary>
    private readonly Vector3[] seeds = new Vector3[Drops];
    private readonly VertexPositionColor[] rain = new VertexPositionColor[Drops * 2];
    private readonly Random rng = new(1717);
    /// <summary>
    /// Pending thunder reports, each holding its remaining delay and its intensity.
    /// </summary>
    private readonly List<(float delay, float intensity)> thunder = new();

    private VertexPositionNormalColor[] bolt = Array.Empty<VertexPositionNormalColor>();
    /// <summary>
    /// sinceStrike starts at 99, so no flash or bolt shows before the first strike, which comes
    /// after 2 seconds.
    /// </summary>
    private float time, sinceStrike = 99f, nextStrike = 2f;

    public StormRenderer(GraphicsDevice device)
    {
        this.device = device;
        effect = new BasicEffect(device) { VertexColorEnabled = true, LightingEnabled = false, FogEnabled = false };
        for (int i = 0; i < Drops; i++)
            seeds[i] = new Vector3(rng.NextSingle(), rng.NextSingle(), rng.NextSingle());
    }

    /// <summary>0..1 — lifts the whole frame the instant a bolt lands.</summary>
    public float Flash { get; private set; }

    /// <summary>Advances flashes and schedules strikes; returns thunder intensities whose delay
    /// has elapsed since the last call.</summary>
    public IEnumerable<float> Update(float dt, Vector3 eye, World world, Atmosphere atmosphere)
    {
        // Update is an iterator, so none of this body runs until the caller enumerates the result;
        // if it is not enumerated, time, Flash and strikes never advance.
        time += dt;
        Flash = 0f;
        if (!atmosphere.Lightning)
        {
            // Turning lightning off throws away any thunder still pending.
            thunder.Clear();
            yield break;
        }

        sinceStrike += dt;
        nextStrike -= dt;
        // At most one strike happens per call.
        if (nextStrike <= 0f) Strike(eye, world);

        // Flicker: bright, dim, bright again, then fading over 0.4 s.
        float t = sinceStrike;
        // For example, at t = 0.12 Flash is 0.85, at t = 0.36 it is 0.85 × 0.5 = 0.425, and at
        // 0.56 it reaches 0.
        Flash = t < 0.05f ? 1f
              : t < 0.10f ? 0.30f
              : t < 0.16f ? 0.85f
              : MathF.Max(0f, 0.85f * (1f - (t - 0.16f) / 0.4f));

        // Walking backward lets RemoveAt run without skipping the next entry.
        for (int i = thunder.Count - 1; i >= 0; i--)
        {
            var (delay, intensity) = thunder[i];
            delay -= dt;
            if (delay <= 0f) { thunder.RemoveAt(i); yield return intensity; }
            else thunder[i] = (delay, intensity);
        }
    }

    private void Strike(Vector3 eye, World world)
    {
        nextStrike = StrikeGapMin + rng.NextSingle() * (StrikeGapMax - StrikeGapMin);
        sinceStrike = 0f;

        float bearing = rng.NextSingle() * MathF.PI * 2f;
        float dist = StrikeNear + rng.NextSingle() * (StrikeFar - StrikeNear);
        // Bearing 0 points along −Z, the same convention as the sky dome's azimuth.
        var ground = new Vector3(eye.X + MathF.Sin(bearing) * dist, 0f, eye.Z - MathF.Cos(bearing) * dist);
        // The strike snaps to the terrain height. The thunder delay is dist/340 and loudness falls
        // linearly: at 180 it comes after 0.53 s at 0.55, at 1400 after about 4.1 s at 0.18.
        ground.Y = world.Height(ground.X, ground.Z);

        // Thunder crawls at 340 m/s; nearer bolts are louder and sooner.
        thunder.Add((dist / SpeedOfSound, MathHelper.Lerp(0.55f, 0.18f, (dist - StrikeNear) / (StrikeFar - StrikeNear))));

        var mb = new MeshBuilder();
        var glow = new Color(200, 210, 255);

        // Jagged stroke from one point to another.
        Vector3 Fork(Vector3 from, Vector3 to, int steps, float jag, float thickness)
        {
            Vector3 prev = from;
            for (int i = 1; i <= steps; i++)
            {
                // Only interior points get horizontal jitter, so each stroke starts and ends
                // exactly at its endpoints and touches the ground.
                Vector3 p = Vector3.Lerp(from, to, i / (float)steps);
                if (i < steps)
                    p += new Vector3(rng.NextSingle() * 2f - 1f, 0f, rng.NextSingle() * 2f - 1f) * jag;
                BayLandmarks.Beam(mb, prev, p, thickness, glow);
                prev = p;
            }
            return prev;
        }

        // The cloud end sits CloudBase above the ground point, offset up to ±60 on each horizontal
        // axis.
        var cloud = ground + new Vector3((rng.NextSingle() - 0.5f) * 120f, CloudBase, (rng.NextSingle() - 0.5f) * 120f);
        Fork(cloud, ground, 14, 18f, 0.7f);
        // Two shorter side branches.
        for (int b = 0; b < 2; b++)
        {
            // Branches start 25–60% of the way along the straight cloud-to-ground line, not along
            // the jittered path.
            var start = Vector3.Lerp(cloud, ground, 0.25f + rng.NextSingle() * 0.35f);
            var end = start + new Vector3((rng.NextSingle() - 0.5f) * 140f, -(40f + rng.NextSingle() * 60f), (rng.NextSingle() - 0.5f) * 140f);
            Fork(start, end, 6, 10f, 0.35f);
        }
        // Each strike replaces the previous bolt mesh.
        bolt = mb.ToMesh().Vertices;
    }

    public void Draw(Matrix view, Matrix projection, Vector3 eye, Vector3 velocity, Atmosphere atmosphere)
    {
        effect.View = view;
        effect.Projection = projection;
        effect.World = Matrix.Identity;
        device.DepthStencilState = DepthStencilState.DepthRead;
        device.RasterizerState = RasterizerState.CullNone;

        // The bolt shows for 0.32 s after a strike, its brightness falling linearly from 1.4 to 0.
        if (atmosphere.Lightning && sinceStrike < BoltLife && bolt.Length > 0)
        {
            device.BlendState = BoltBlend;
            effect.DiffuseColor = new Vector3(1.4f * (1f - sinceStrike / BoltLife));
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, bolt, 0, bolt.Length / 3);
            }
        }

        // Rain takes priority, and snow draws only when there is no rain. A full flash brightens
        // rain by 2.5× before the clamp.
        if (atmosphere.Rain > 0f)
            Precipitation(eye, velocity, FallSpeed, StreakSeconds, 0f,
                new Color(170, 182, 205) * MathHelper.Clamp(0.45f * atmosphere.Rain * (1f + Flash * 1.5f), 0f, 1f));
        else if (atmosphere.Snow > 0f)
            Precipitation(eye, velocity, SnowFallSpeed, SnowStreakSeconds, SnowDrift,
                new Color(240, 242, 250) * MathHelper.Clamp(0.85f * atmosphere.Snow, 0f, 1f));

        // Puts back opaque blending and default depth for whatever draws next.
        device.BlendState = BlendState.Opaque;
        device.DepthStencilState = DepthStencilState.Default;
    }

    private void Precipitation(Vector3 eye, Vector3 velocity, float fall, float streakSeconds, float drift, Color color)
    {
        // The streak follows the drop's motion relative to the moving eye over streakSeconds;
        // standing still with rain gives (0, −26, 0) × 0.045, which is 1.17 long.
        var streak = (new Vector3(0f, -fall, 0f) - velocity) * streakSeconds;
        // A minimum length keeps each line from collapsing to a point.
        if (streak.LengthSquared() < 0.01f) streak = new Vector3(0f, -0.1f, 0f);
        for (int i = 0; i < Drops; i++)
        {
            var s = seeds[i];
            float sway = drift * MathF.Sin(time * (0.8f + s.Y) + s.Z * 20f);
            // Subtracting the eye position and wrapping keeps drops fixed in the world; a drop
            // leaving one side of the box comes back on the other.
            float ox = Wrap(s.X * RainHalf * 2 - eye.X + sway, RainHalf * 2) - RainHalf;
            float oz = Wrap(s.Z * RainHalf * 2 - eye.Z + sway * 0.6f, RainHalf * 2) - RainHalf;
            // Each drop falls at 0.85–1.15 times the base speed, so drops do not move in lockstep.
            float oy = Wrap(s.Y * (RainBelow + RainAbove) - time * fall * (0.85f + s.X * 0.3f) - eye.Y, RainBelow + RainAbove) - RainBelow;
            var head = eye + new Vector3(ox, oy, oz);
            rain[i * 2] = new VertexPositionColor(head, color);
            rain[i * 2 + 1] = new VertexPositionColor(head + streak, color);
        }
        device.BlendState = RainBlend;
        effect.DiffuseColor = Vector3.One;
        foreach (var pass in effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawUserPrimitives(PrimitiveType.LineList, rain, 0, Drops);
        }
    }

    /// <summary>
    /// Always returns a value in [0, m), even for negative v; for example Wrap(−5, 64) = 59.
    /// </summary>
    private static float Wrap(float v, float m) => v - m * MathF.Floor(v / m);

    public void Dispose() => effect.Dispose();
}
