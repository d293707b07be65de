namespace SkyCarpet.Rendering;

using Game;
using Microsoft.Xna.Framework;

/// <summary>
/// The look of a region's sky and light: sun direction and energy, fog distance, haze strength, and
/// cloud sheet tint. Venice is moonlit, Moor is storm-grey, Paris is low evening light, every other
/// region is clear day.
/// </summary>
internal sealed record Atmosphere(
    Vector3 SunDirection,              // toward the sun, unit
    Vector3 LinearSun,                 // direct sunlight, linear light
    Vector3 SunColor,                  // its blown-out sRGB equivalent, for the sky disc
    Vector3 Ambient,
    Vector3 SkyAmbient,                // what upward-facing surfaces catch
    Vector3 GroundAmbient,             // what downward-facing surfaces bounce
    Vector3 SkyReflection,             // tint for sky-facing roofs
    Vector3 SunGlow,                   // rim wrap facing the sun
    Color Horizon,                     // sky gradient
    Color Zenith,
    float FogStart, float FogEnd,      // world units
    float HazeDistance,                // distance at which haze has saturated
    Vector3 CloudShade,
    Vector3 CloudLight,
    bool SunDisc,
    // Colour grade.
    float Contrast,
    float Saturation,                  // 1 is neutral
    float Vignette,                    // strength at the corners
    float Bloom,                       // 0 off
    // Tints the grade by tone: one tint for highlights, one for shadows.
    Vector3 HighlightTint,
    Vector3 ShadowTint,
    Vector3 CloudAmbient,
    Vector3 CloudDiffuse,
    float Rain,                        // 0..1
    bool Lightning,
    Vector3 SkinWarmth,
    float Snow = 0f,                   // 0..1
    bool Moon = false,
    float Stars = 0f)                  // 0..1 star brightness
{
    /// <summary>
    /// Day takes its light and sky colours from Palette, while the other presets spell theirs out.
    /// Haze saturates at 2600, before fog starts at 5000.
    /// </summary>
    public static readonly Atmosphere Day = new(
        SunDirection: Palette.SunDirection,
        LinearSun: Palette.LinearSun,
        SunColor: Palette.SunColor,
        Ambient: Palette.Ambient,
        SkyAmbient: Palette.SkyAmbient,
        GroundAmbient: Palette.GroundAmbient,
        SkyReflection: Palette.SkyReflection,
        SunGlow: Palette.SunGlow,
        Horizon: Palette.Horizon,
        Zenith: Palette.Zenith,
        FogStart: 5000f, FogEnd: 6250f,
        HazeDistance: 2600f,
        CloudShade: new Vector3(0.82f, 0.84f, 0.90f),
        CloudLight: new Vector3(1.00f, 0.98f, 0.94f),
        SunDisc: true,
        Contrast: 0.22f, Saturation: 1.12f, Vignette: 0.32f, Bloom: 0.65f,
        // An amber lift on highlights, a cool lift in shadows.
        HighlightTint: new Vector3(0.025f, 0.012f, -0.02f),
        ShadowTint: new Vector3(-0.012f, 0.0f, 0.022f),
        CloudAmbient: new Vector3(0.88f, 0.90f, 0.94f),
        CloudDiffuse: new Vector3(0.30f, 0.28f, 0.24f),
        Rain: 0f, Lightning: false,
        SkinWarmth: new Vector3(0.07f, 0.045f, 0.03f));

    /// <summary>
    /// Fog starts at 70 and is total by 750 world units, a fade of 680 units against Day's 1250.
    /// Haze saturates at 260, inside that fade. The sky disc is off, and this is the only preset
    /// with rain and lightning. Normalize keeps SunDirection at unit length, as the field requires.
    /// </summary>
    public static readonly Atmosphere Storm = new(
        SunDirection: Vector3.Normalize(new Vector3(0.35f, 0.8f, -0.45f)),   // high and behind: less shading
        LinearSun: new Vector3(0.09f, 0.11f, 0.17f),
        SunColor: new Vector3(0.20f, 0.22f, 0.30f),
        Ambient: new Vector3(0.14f, 0.15f, 0.20f),
        SkyAmbient: new Vector3(0.030f, 0.040f, 0.065f),
        GroundAmbient: new Vector3(0.018f, 0.020f, 0.028f),
        SkyReflection: new Vector3(0.07f, 0.09f, 0.13f),
        SunGlow: new Vector3(0.010f, 0.012f, 0.020f),
        Horizon: new Color(30, 36, 48),
        Zenith: new Color(8, 10, 18),
        FogStart: 70f, FogEnd: 750f,
        HazeDistance: 260f,
        CloudShade: new Vector3(0.07f, 0.08f, 0.11f),
        CloudLight: new Vector3(0.14f, 0.15f, 0.19f),
        SunDisc: false,
        // Flat, cool and murky.
        Contrast: 0.26f, Saturation: 0.7f, Vignette: 0.5f, Bloom: 0.85f,
        HighlightTint: new Vector3(-0.010f, 0.005f, 0.030f),
        ShadowTint: new Vector3(-0.010f, 0f, 0.030f),
        CloudAmbient: new Vector3(0.16f, 0.17f, 0.21f),
        CloudDiffuse: new Vector3(0.06f, 0.06f, 0.08f),
        Rain: 1.0f, Lightning: true,
        SkinWarmth: new Vector3(0.20f, 0.11f, 0.06f));

    /// <summary>
    /// The Y of 0.1 before normalizing puts the sun just above the horizon: length is sqrt(0.9425)
    /// ≈ 0.971, so Y ≈ 0.103, about 6 degrees up. This is the only preset that sets Snow, and it is
    /// at full strength.
    /// </summary>
    public static readonly Atmosphere Dusk = new(
        // Light from ahead-low-right.
        SunDirection: Vector3.Normalize(new Vector3(-0.9f, 0.1f, 0.35f)),
        LinearSun: new Vector3(0.60f, 0.34f, 0.24f),
        SunColor: new Vector3(0.60f, 0.45f, 0.40f),
        Ambient: new Vector3(0.32f, 0.30f, 0.40f),
        SkyAmbient: new Vector3(0.12f, 0.11f, 0.20f),
        GroundAmbient: new Vector3(0.10f, 0.08f, 0.09f),
        SkyReflection: new Vector3(0.30f, 0.25f, 0.40f),
        SunGlow: new Vector3(0.22f, 0.10f, 0.06f),
        Horizon: new Color(226, 156, 138),
        Zenith: new Color(54, 46, 104),
        FogStart: 500f, FogEnd: 4200f,
        HazeDistance: 1400f,
        // Deliberately muted pink rather than a bolder "sunset" tint, which read as garish.
        CloudShade: new Vector3(0.36f, 0.30f, 0.42f),
        CloudLight: new Vector3(0.95f, 0.66f, 0.60f),
        SunDisc: true,
        Contrast: 0.20f, Saturation: 1.05f, Vignette: 0.38f, Bloom: 0.8f,
        HighlightTint: new Vector3(0.03f, 0.012f, -0.010f),
        ShadowTint: new Vector3(-0.010f, 0f, 0.035f),
        CloudAmbient: new Vector3(0.55f, 0.48f, 0.62f),
        CloudDiffuse: new Vector3(0.35f, 0.20f, 0.16f),
        Rain: 0f, Lightning: false,
        SkinWarmth: new Vector3(0.100f, 0.060f, 0.035f),
        Snow: 1f);

    /// <summary>
    /// This is the only preset with Moon set and stars at full brightness. SunDirection still
    /// carries the direct light, here dim and blue. After normalizing, Y ≈ 0.62 / 0.943 ≈ 0.66,
    /// about 41 degrees up.
    /// </summary>
    public static readonly Atmosphere Moonlight = new(
        // High and to one side.
        SunDirection: Vector3.Normalize(new Vector3(0.45f, 0.62f, 0.55f)),
        LinearSun: new Vector3(0.20f, 0.24f, 0.36f),
        SunColor: new Vector3(0.36f, 0.40f, 0.55f),
        Ambient: new Vector3(0.20f, 0.22f, 0.32f),
        SkyAmbient: new Vector3(0.055f, 0.070f, 0.120f),
        GroundAmbient: new Vector3(0.030f, 0.030f, 0.045f),
        SkyReflection: new Vector3(0.12f, 0.15f, 0.25f),
        SunGlow: new Vector3(0.030f, 0.035f, 0.060f),
        Horizon: new Color(40, 52, 84),
        Zenith: new Color(6, 9, 24),
        FogStart: 400f, FogEnd: 3600f,
        HazeDistance: 1300f,
        CloudShade: new Vector3(0.10f, 0.12f, 0.18f),
        CloudLight: new Vector3(0.50f, 0.55f, 0.68f),
        SunDisc: true,
        Contrast: 0.22f, Saturation: 0.9f, Vignette: 0.42f, Bloom: 0.85f,
        HighlightTint: new Vector3(0.0f, 0.010f, 0.030f),
        ShadowTint: new Vector3(-0.010f, 0f, 0.035f),
        CloudAmbient: new Vector3(0.22f, 0.24f, 0.32f),
        CloudDiffuse: new Vector3(0.22f, 0.24f, 0.32f),
        Rain: 0f, Lightning: false,
        SkinWarmth: new Vector3(0.220f, 0.120f, 0.065f),
        Moon: true,
        Stars: 1.0f);

    /// <summary>
    /// Any region not named here, including any later added to Region, falls through to Day. Every
    /// call returns the same shared instance; a variant made with `with` is a copy and leaves the
    /// shared one unchanged.
    /// </summary>
    public static Atmosphere For(Region region) => region switch
    {
        Region.Venice => Moonlight,
        Region.Moor => Storm,
        Region.Paris => Dusk,
        _ => Day,
    };
}
