// The world effect (WorldShader.cs): everything lit by one sun with two shadow cascades, a hemispheric
// ambient and the sky, then hazed and fogged toward the horizon. Packed by pack_effect.py.
// Colours are worked in linear light; the output is sRGB with the bloom weight in alpha.
//@ param World matrix
//@ param ViewProjection matrix
//@ param CameraPosition float3
//@ param EmissiveColor float3
//@ param Time float
//@ param ShadowEnabled float
//@ param SunDirection float3
//@ param SunColor float3
//@ param SkyReflection float3
//@ param SunGlow float3
//@ param FogStart float
//@ param FogEnd float
//@ param HazeDistance float
//@ param SkyAmbient float3
//@ param GroundAmbient float3
//@ param FogColor float3
//@ param ShadowMatrix0 matrix
//@ param ShadowMatrix1 matrix
//@ param ShadowTexel0 float
//@ param ShadowTexel1 float
//@ param ShadowMapSize float
//@ param ShadowMap0 texture 0
//@ param ShadowMap1 texture 1
//@ param ClothTexture texture 2
//@ technique Lit LitVS LitPS
//@ technique Depth LitVS DepthPS
//@ technique Cloth ClothVS ClothPS

varying vec3 vWorld;
varying vec3 vNormal;
varying vec4 vColor;
varying vec4 vExtra;
varying vec2 vDepth;

//@ code place
// Ends a vertex shader the way MonoGame's own do, so render targets and depth range come out right.
void Place(vec3 world)
{
    gl_Position = vec4(world, 1.0) * ViewProjection;
    vDepth = gl_Position.zw;
    gl_Position.y = gl_Position.y * posFixup.y;
    gl_Position.xy += posFixup.zw * gl_Position.ww;
    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}

//@ vertex LitVS place
attribute vec4 Position0;
attribute vec4 Normal0;
attribute vec4 Color0;
attribute vec4 Color1;

void main()
{
    vec3 wp = (Position0 * World).xyz;
    // Sway: a slow horizontal drift, weighted by Extra.g, its phase following the position.
    wp.xz += Color1.g * 0.4 * vec2(sin(Time * 1.7 + wp.x * 0.11 + wp.z * 0.07), cos(Time * 1.3 + wp.z * 0.13 - wp.x * 0.05));
    vWorld = wp;
    vNormal = (vec4(Normal0.xyz, 0.0) * World).xyz;
    vColor = Color0;
    vExtra = Color1;
    Place(wp);
}

//@ vertex ClothVS place
attribute vec4 Position0;
attribute vec4 Normal0;
attribute vec4 TexCoord0;

void main()
{
    vWorld = (Position0 * World).xyz;
    vNormal = (vec4(Normal0.xyz, 0.0) * World).xyz;
    vColor = vec4(TexCoord0.xy, 0.0, 1.0);
    vExtra = vec4(1.0, 0.0, 0.0, 1.0);
    Place(vWorld);
}

//@ code shade
const vec3 Luma = vec3(0.2126, 0.7152, 0.0722);

// Lit share of a cascade (2x2 PCF), or -1 outside it.
float Cascade(sampler2D map, mat4 m, vec3 p, float texel)
{
    vec4 c = vec4(p, 1.0) * m;
    vec2 uv = c.xy / c.w * vec2(0.5, -0.5) + 0.5;
    float z = c.z / c.w - texel / 900.0; // the maps' depth spans 1800 m: two texels of bias
    if (uv.x < 0.01 || uv.y < 0.01 || uv.x > 0.99 || uv.y > 0.99 || z > 1.0) return -1.0;
    vec2 s = vec2(0.5 / ShadowMapSize);
    return 0.25 * ((z <= texture2D(map, uv + vec2(-s.x, -s.y)).r ? 1.0 : 0.0) + (z <= texture2D(map, uv + vec2(s.x, -s.y)).r ? 1.0 : 0.0)
        + (z <= texture2D(map, uv + vec2(-s.x, s.y)).r ? 1.0 : 0.0) + (z <= texture2D(map, uv + s).r ? 1.0 : 0.0));
}

float Shadow(vec3 n)
{
    if (ShadowEnabled < 0.5) return 1.0;
    vec3 toward = dot(n, SunDirection) < 0.0 ? -n : n;
    float lit = Cascade(ShadowMap0, ShadowMatrix0, vWorld + toward * ShadowTexel0 * 2.0, ShadowTexel0);
    if (lit < 0.0) lit = Cascade(ShadowMap1, ShadowMatrix1, vWorld + toward * ShadowTexel1 * 2.0, ShadowTexel1);
    return lit < 0.0 ? 1.0 : lit;
}

// albedo is sRGB; mirror is how much of the sky the surface reflects. Writes sRGB with the bloom weight in alpha.
void Shade(vec3 albedo, vec3 n, float openness, float mirror)
{
    vec3 v = normalize(CameraPosition - vWorld);
    float facing = max(dot(n, v), 0.0), shadow = Shadow(n);
    vec3 light = SunColor * max(dot(n, SunDirection), 0.0) * shadow
        + mix(GroundAmbient, SkyAmbient, n.y * 0.5 + 0.5) * openness;
    vec3 color = pow(albedo, vec3(2.2)) * light;
    // The rim wrap, strongest when looking toward the sun.
    color += SunGlow * pow(1.0 - facing, 3.0) * (0.3 + 0.7 * max(dot(-v, SunDirection), 0.0));
    // Sky reflection (Fresnel, sky-facing) and a sun glint on the reflective materials.
    float fresnel = mirror * (0.3 + 0.7 * pow(1.0 - facing, 4.0)) * clamp(n.y * 0.5 + 0.5, 0.0, 1.0);
    color = mix(color, pow(SkyReflection, vec3(2.2)), fresnel);
    float glint = mirror * pow(max(dot(n, normalize(v + SunDirection)), 0.0), 80.0) * shadow;
    color += SunColor * glint + EmissiveColor;

    float d = length(vWorld - CameraPosition);
    color = pow(clamp(color, 0.0, 1.0), vec3(1.0 / 2.2));
    color = mix(color, FogColor, 0.45 * (1.0 - exp(-3.0 * d / HazeDistance)));
    color = mix(color, FogColor, smoothstep(FogStart, FogEnd, d));
    gl_FragColor = vec4(color, clamp(0.65 + glint + 1.5 * dot(EmissiveColor, Luma), 0.0, 1.0));
}

//@ pixel LitPS shade
void main()
{
    // The material rides in the colour's alpha byte: material * 16 + 8.
    float m = floor(vColor.a * 255.0 / 16.0);
    float mirror = m == 6.0 ? 0.6 : m == 11.0 ? 0.45 : m == 8.0 ? 0.35 : m == 9.0 ? 0.25 : m == 2.0 ? 0.08 : 0.0;
    Shade(vColor.rgb, normalize(vNormal), vExtra.r, mirror);
}

//@ pixel ClothPS shade
void main()
{
    // Two-sided: the normal turns toward the viewer.
    vec3 n = normalize(vNormal);
    if (dot(n, CameraPosition - vWorld) < 0.0) n = -n;
    Shade(texture2D(ClothTexture, vColor.xy).rgb, n, 1.0, 0.0);
}

//@ pixel DepthPS
void main()
{
    gl_FragColor = vec4(vDepth.x / vDepth.y, 0.0, 0.0, 1.0);
}
