/*
 * Renders two sun shadow maps each frame and hands them to the world shader. The constructor
 * builds the shared light view from the sun direction and allocates both float targets. Render
 * derives an orthographic projection per cascade from the camera, draws chunks, solid entities and
 * the player into each map, then passes maps, matrices and texel sizes to WorldShader.SetShadows.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// Sun shadows for the world: light-space depth maps (single-channel float) over a
/// near cascade and a far cascade, each following the camera.
internal sealed class SunShadows : IDisposable
{
    public const int MapSize = 2048;
    const float NearRadius = 90f; // half-extent of the near cascade
    const float FarRadius = 450f;
    const float LeadShare = 0.6f; // share of the radius ahead of the camera
    const float DepthRange = 900f; // slack along the light beyond the cascade box

    readonly GraphicsDevice device;
    readonly RenderTarget2D near, far;
    /// <summary>
    /// Casters are drawn without culling, so both faces write depth.
    /// </summary>
    readonly RasterizerState casterRaster = new() { CullMode = CullMode.None };
    Matrix lightView;

    /// <summary>
    /// The view looks from the origin along -value, so value points toward the sun; Cascade
    /// re-centres each box in light space.
    /// </summary>
    public Vector3 SunDirection { set => lightView = Matrix.CreateLookAt(Vector3.Zero, -value, Vector3.Up); }

    public SunShadows(GraphicsDevice device, Vector3 sunDirection)
    {
        this.device = device;
        SunDirection = sunDirection;
        near = new RenderTarget2D(device, MapSize, MapSize, false, SurfaceFormat.Single, DepthFormat.Depth24);
        far = new RenderTarget2D(device, MapSize, MapSize, false, SurfaceFormat.Single, DepthFormat.Depth24);
    }

    public void Render(WorldShader shader, ChunkStreamer streamer, EntityRenderer entities,
                       MissionSession session, float time, Vector3 eye, Vector3 look)
    {
        Vector3 fwd = new(look.X, 0, look.Z);
        // Flattening onto the ground plane makes cascades lead horizontally; a look almost
        // straight up or down falls back to Vector3.Forward.
        fwd = fwd.LengthSquared() > 1e-4f ? Vector3.Normalize(fwd) : Vector3.Forward;
        device.Textures[0] = null;
        device.Textures[1] = null;
        device.BlendState = BlendState.Opaque;
        device.DepthStencilState = DepthStencilState.Default;
        device.RasterizerState = casterRaster;

        // The near centre sits 90 × 0.6 = 54 units ahead of the eye, the far one 270 units ahead.
        Matrix vpNear = Cascade(eye + fwd * NearRadius * LeadShare, NearRadius);
        Matrix vpFar = Cascade(eye + fwd * FarRadius * LeadShare, FarRadius);
        Draw(near, vpNear, shader, streamer, entities, session, time);
        Draw(far, vpFar, shader, streamer, entities, session, time);

        // The back buffer is restored before the maps are handed to the shader for sampling.
        device.SetRenderTarget(null);
        // Texel sizes come to about 0.088 units near and 0.44 far.
        shader.SetShadows(near, vpNear, 2f * NearRadius / MapSize, far, vpFar, 2f * FarRadius / MapSize, MapSize);
    }

    void Draw(RenderTarget2D target, Matrix lightViewProjection, WorldShader shader,
              ChunkStreamer streamer, EntityRenderer entities, MissionSession session, float time)
    {
        device.SetRenderTarget(target);
        // Clearing the float channel to 1 leaves the farthest depth wherever no caster lands.
        device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1f, 0); // RT0 white
        shader.UseDepth(lightViewProjection);
        streamer.Draw(shader, new BoundingFrustum(lightViewProjection));
        entities.DrawSolids(shader, session, time, true);
        entities.DrawPlayerCaster(shader, session.Flight.Player);
    }

    /// Orthographic, centre snapped to texel steps in light space so the map doesn't
    /// shimmer as the camera moves.
    Matrix Cascade(Vector3 center, float radius)
    {
        Vector3 c = Vector3.Transform(center, lightView);
        float texel = 2f * radius / MapSize;
        // Flooring to a texel multiple, about 0.088 for the near map, moves the box only in whole
        // texels.
        c.X = MathF.Floor(c.X / texel) * texel;
        c.Y = MathF.Floor(c.Y / texel) * texel;
        Matrix proj = Matrix.CreateOrthographicOffCenter(
            c.X - radius, c.X + radius, c.Y - radius, c.Y + radius, -c.Z - DepthRange, -c.Z + DepthRange);
        return lightView * proj;
    }

    public void Dispose()
    {
        near.Dispose();
        far.Dispose();
        casterRaster.Dispose();
    }
}
