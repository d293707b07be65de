using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SkyCarpet.Rendering;

/// <summary>
/// Bloom and colour-grading post pass. The scene is rendered to an off-screen target sized
/// to the back buffer. Highlights are extracted at half size and blurred at quarter size
/// with separable passes. A final composite then applies bloom, contrast, saturation,
/// vignette and tints from the current <see cref="Atmosphere"/>.
/// Targets are only recreated when the back buffer size changes.
/// </summary>
internal sealed class PostProcess : IDisposable
{
    private GraphicsDevice Device;
    private Effect Effect;
    private const int BlurPasses = 2;

    private readonly SpriteBatch batch;
    private RenderTarget2D scene, half, quarterA, quarterB;

    public PostProcess(GraphicsDevice device, Effect effect)
    {
        Device = device;
        Effect = effect;
        batch = new(Device);
        Enabled = true;
        Atmosphere = Atmosphere.Day;
    }

    public bool Enabled { get; set; }
    public Atmosphere Atmosphere { get; set; }

    public void Begin()
    {
        if (!Enabled) return;

        EnsureTargets();
        Device.SetRenderTarget(scene);
    }

    public void Finish()
    {
        // Targets exist only after an enabled Begin, so this skips when Enabled was turned on
        // after Begin.
        if (!Enabled || scene is null || half is null || quarterA is null || quarterB is null) return;

        // Extract highlights at half size, then downsample once more before blurring.
        Pass(half, scene, "Bright");
        // With no technique, Draw passes no effect, so this is a plain linear downsample.
        Pass(quarterA, half);

        for (int i = 0; i < BlurPasses; i++)
        {
            // The sampling step widens with each pass, blurring horizontally then vertically.
            float spread = 1 + i;
            // Both quarter targets share one size, so spread is measured in their texels: 1 on the
            // first pass, 2 on the second.
            Effect.Parameters["TexelStep"].SetValue(new Vector2(spread / quarterA.Width, 0));
            Pass(quarterB, quarterA, "Blur");
            Effect.Parameters["TexelStep"].SetValue(new Vector2(0, spread / quarterA.Height));
            // Each pass ends in quarterA, which becomes BloomTexture below.
            Pass(quarterA, quarterB, "Blur");
        }

        // Unbinds quarterA as a target before it is sampled, and sends the composite to the back
        // buffer.
        Device.SetRenderTarget(null);
        var p = Effect.Parameters;

        p["BloomTexture"].SetValue(quarterA);
        p["BloomIntensity"].SetValue(Atmosphere.Bloom);
        p["Contrast"].SetValue(Atmosphere.Contrast);
        p["Saturation"].SetValue(Atmosphere.Saturation);
        p["Vignette"].SetValue(Atmosphere.Vignette);
        p["HighlightTint"].SetValue(Atmosphere.HighlightTint);
        p["ShadowTint"].SetValue(Atmosphere.ShadowTint);

        // Draw the scene at back buffer size; the small bloom target is enlarged
        // by linear sampling in the effect.
        Device.SamplerStates[1] = SamplerState.LinearClamp;
        Draw(scene, Device.PresentationParameters.BackBufferWidth,
            Device.PresentationParameters.BackBufferHeight, "Composite");
    }

    private void Pass(RenderTarget2D target, Texture2D source, string? technique = null)
    {
        Device.SetRenderTarget(target);
        Draw(source, target.Width, target.Height, technique);
    }

    private void Draw(Texture2D source, int width, int height, string? technique)
    {
        if (technique is not null) Effect.CurrentTechnique = Effect.Techniques[technique];

        // Opaque blending replaces every target pixel instead of mixing with old contents.
        batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp,
            DepthStencilState.None, RasterizerState.CullNone, technique is null ? null : Effect);
        batch.Draw(source, new Rectangle(0, 0, width, height), Color.White);
        batch.End();
    }

    private void EnsureTargets()
    {
        var pp = Device.PresentationParameters;
        // Clamping to 4 keeps the quarter targets at least 1x1; a 3x2 back buffer becomes 4x4,
        // giving 2x2 half and 1x1 quarter targets.
        int width = Math.Max(4, pp.BackBufferWidth), height = Math.Max(4, pp.BackBufferHeight);
        // Compares against the clamped size, so targets are rebuilt only when that size changes.
        if (scene is not null && scene.Width == width && scene.Height == height) return;

        DisposeTargets();
        scene = new RenderTarget2D(Device, width, height, false,
            SurfaceFormat.Color, DepthFormat.Depth24, pp.MultiSampleCount,
            RenderTargetUsage.DiscardContents);
        half = new RenderTarget2D(Device, width / 2, height / 2, false,
            SurfaceFormat.Color, DepthFormat.None);
        quarterA = new RenderTarget2D(Device, width / 4, height / 4, false,
            SurfaceFormat.Color, DepthFormat.None);
        quarterB = new RenderTarget2D(Device, width / 4, height / 4, false,
            SurfaceFormat.Color, DepthFormat.None);
    }

    private void DisposeTargets()
    {
        scene?.Dispose();
        half?.Dispose();
        quarterA?.Dispose();
        quarterB?.Dispose();
    }

    public void Dispose()
    {
        DisposeTargets();
        batch.Dispose();
    }
}
