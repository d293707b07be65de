using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SkyCarpet.Rendering;

/// <summary>
/// The one lit effect shared by every piece of the world, so that all of it is lit, shadowed
/// and fogged under the same sky.
/// </summary>
internal sealed class WorldShader
{
    /// <summary>
    /// Added to the fill lights, scaled by the flash amount.
    /// </summary>
    private static readonly Vector3 FlashLight = new(0.24f, 0.27f, 0.36f);

    private readonly EffectParameter world;
    private readonly EffectParameter viewProjection;
    private readonly EffectParameter camera;
    private readonly EffectParameter emissive;
    private readonly EffectParameter time;
    private readonly EffectTechnique lit;
    private readonly EffectTechnique depth;
    private readonly EffectTechnique cloth;
    private readonly EffectParameter clothTexture;
    /// <summary>
    /// Always replaced by the constructor's atmosphere.
    /// </summary>
    private Atmosphere atmosphere = Atmosphere.Day;

    public WorldShader(Effect effect, Atmosphere atmosphere)
    {
        Effect = effect;
        world = effect.Parameters["World"];
        viewProjection = effect.Parameters["ViewProjection"];
        camera = effect.Parameters["CameraPosition"];
        emissive = effect.Parameters["EmissiveColor"];
        time = effect.Parameters["Time"];
        lit = effect.Techniques["Lit"];
        depth = effect.Techniques["Depth"];
        cloth = effect.Techniques["Cloth"];
        clothTexture = effect.Parameters["ClothTexture"];
        // Until the shadow maps are set, the lit passes skip the lookup.
        effect.Parameters["ShadowEnabled"].SetValue(0f);
        Atmosphere = atmosphere; // also applies the sky colors
        World = Matrix.Identity;
        Emissive = Vector3.Zero;
    }

    public Effect Effect { get; }

    /// <summary>The sky colors everything is lit by. Change it and the ground changes too.</summary>
    public Atmosphere Atmosphere
    {
        get => atmosphere;
        set
        {
            atmosphere = value;
            var p = Effect.Parameters;
            p["SunDirection"].SetValue(value.SunDirection);
            p["SunColor"].SetValue(value.LinearSun);
            p["SkyReflection"].SetValue(value.SkyReflection);
            p["SunGlow"].SetValue(value.SunGlow);
            p["FogStart"].SetValue(value.FogStart);
            p["FogEnd"].SetValue(value.FogEnd);
            p["HazeDistance"].SetValue(value.HazeDistance);
            // Resetting the flash is also what writes this atmosphere's ambient and fog colors;
            // they are set only through Flash.
            Flash = 0f;
        }
    }

    /// <summary>
    /// The lightning flash: the fill light gets brighter and whiter for a frame, while the sun
    /// stays exactly where it was.
    /// </summary>
    public float Flash
    {
        set
        {
            var p = Effect.Parameters;
            // At a flash of 1 the sky ambient gains (0.24, 0.27, 0.36) and the ground half that,
            // (0.12, 0.135, 0.18).
            p["SkyAmbient"].SetValue(atmosphere.SkyAmbient + FlashLight * value);
            p["GroundAmbient"].SetValue(atmosphere.GroundAmbient + FlashLight * (value * 0.5f));
            // The fog moves toward a fixed blue-grey, 45% of the way at a flash of 1.
            p["FogColor"].SetValue(Vector3.Lerp(atmosphere.Horizon.ToVector3(),
                new Vector3(0.55f, 0.6f, 0.72f), value * 0.45f));
        }
    }

    public Matrix World
    {
        set { world.SetValue(value); }
    }

    /// <summary>The effect's clock; `Effect.Parameters["Time"]` underneath.</summary>
    public float Time
    {
        set { time.SetValue(value); }
    }

    public Vector3 Emissive
    {
        set { emissive.SetValue(value); }
    }

    /// <summary>The camera every lit draw shades and fogs from.</summary>
    public void UseLit(Matrix view, Matrix projection, Vector3 eye)
    {
        Effect.CurrentTechnique = lit;
        // View before projection, as XNA matrices apply left to right.
        viewProjection.SetValue(view * projection);
        camera.SetValue(eye);
    }

    /// <summary>
    /// Switches back to the lit technique without touching the camera parameters.
    /// </summary>
    public void ResumeLit()
    {
        Effect.CurrentTechnique = lit;
    }

    /// <summary>
    /// The cloth technique, shaded with the given texture. `UseLit` first.
    /// </summary>
    public void UseCloth(Texture2D texture)
    {
        // Only the technique changes; the view-projection and camera from the last UseLit stay in
        // place, which is why that must come first.
        Effect.CurrentTechnique = cloth;
        clothTexture.SetValue(texture);
    }

    /// <summary>
    /// The shadow map's pass: no matrix work of its own, `World` then the map's
    /// light-view-projection, so the end result is light space.
    /// </summary>
    public void UseDepth(Matrix lightViewProjection)
    {
        Effect.CurrentTechnique = depth;
        // This overwrites the shared view-projection, so lit draws after a depth pass need UseLit
        // again, not ResumeLit.
        viewProjection.SetValue(lightViewProjection);
    }

    /// <summary>The two shadow cascades every lit pass samples; nothing falls when unset.</summary>
    public void SetShadows(Texture2D near, Matrix nearMatrix, float nearTexel,
        Texture2D far, Matrix farMatrix, float farTexel, int mapSize)
    {
        var p = Effect.Parameters;
        p["ShadowMap0"].SetValue(near);
        p["ShadowMatrix0"].SetValue(nearMatrix);
        p["ShadowTexel0"].SetValue(nearTexel);
        p["ShadowMap1"].SetValue(far);
        p["ShadowMatrix1"].SetValue(farMatrix);
        p["ShadowTexel1"].SetValue(farTexel);
        p["ShadowMapSize"].SetValue((float)mapSize);
        // Turned on only after both cascades and their matrices are in place.
        p["ShadowEnabled"].SetValue(1f);
    }

    public void Apply()
    {
        // Only the first pass of the current technique is applied; parameter values set earlier
        // reach the device here, so set them before calling.
        Effect.CurrentTechnique.Passes[0].Apply();
    }
}
