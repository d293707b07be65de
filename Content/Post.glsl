// The post effect (PostProcess.cs): pixel shaders only, drawn through SpriteBatch, whose own vertex
// shader passes the texture coordinate in vTexCoord0 and binds the drawn texture to unit 0. Packed by pack_effect.py.
//@ param SpriteTexture texture 0
//@ param BloomTexture texture 1
//@ param TexelStep float2
//@ param BloomIntensity float
//@ param Contrast float
//@ param Saturation float
//@ param Vignette float
//@ param HighlightTint float3
//@ param ShadowTint float3
//@ technique Bright - BrightPS
//@ technique Blur - BlurPS
//@ technique Composite - CompositePS

varying vec4 vTexCoord0;
const vec3 Luma = vec3(0.2126, 0.7152, 0.0722);

//@ pixel BrightPS
// Highlights: the scene's alpha is its bloom weight (the sky raises it round the sun, glows and glints raise it).
void main()
{
    vec4 c = texture2D(SpriteTexture, vTexCoord0.xy);
    gl_FragColor = vec4(c.rgb * clamp((dot(c.rgb, Luma) * c.a - 0.5) * 2.0, 0.0, 1.0), 1.0);
}

//@ pixel BlurPS
// Nine Gaussian taps along TexelStep.
void main()
{
    vec2 uv = vTexCoord0.xy;
    vec3 c = texture2D(SpriteTexture, uv).rgb * 0.2270;
    c += (texture2D(SpriteTexture, uv + TexelStep).rgb + texture2D(SpriteTexture, uv - TexelStep).rgb) * 0.1945;
    c += (texture2D(SpriteTexture, uv + TexelStep * 2.0).rgb + texture2D(SpriteTexture, uv - TexelStep * 2.0).rgb) * 0.1216;
    c += (texture2D(SpriteTexture, uv + TexelStep * 3.0).rgb + texture2D(SpriteTexture, uv - TexelStep * 3.0).rgb) * 0.0540;
    c += (texture2D(SpriteTexture, uv + TexelStep * 4.0).rgb + texture2D(SpriteTexture, uv - TexelStep * 4.0).rgb) * 0.0162;
    gl_FragColor = vec4(c, 1.0);
}

//@ pixel CompositePS
void main()
{
    vec2 uv = vTexCoord0.xy;
    vec3 c = texture2D(SpriteTexture, uv).rgb + texture2D(BloomTexture, uv).rgb * BloomIntensity;
    c = clamp(c, 0.0, 1.0);
    c = mix(c, c * c * (3.0 - 2.0 * c), Contrast);
    float l = dot(c, Luma);
    c = mix(vec3(l), c, Saturation) + mix(ShadowTint, HighlightTint, l);
    vec2 corner = (uv - 0.5) * 1.414;
    gl_FragColor = vec4(c * (1.0 - Vignette * dot(corner, corner)), 1.0);
}
