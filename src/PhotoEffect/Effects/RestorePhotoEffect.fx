// RestorePhotoEffect: sharpness, brightness, contrast and saturation of a photo (ps_2_0).

sampler2D Input : register(s0);
float Brightness : register(c0);
float Contrast : register(c1);
float2 InputSize : register(c2);
float Amount : register(c3);
float SaturationValue : register(c4);

static const float3 Luminance = float3(0.299, 0.587, 0.114);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 texel = 1.0 / InputSize;
    float4 color = tex2D(Input, uv);

    // Sharpen: the pixel less the mean of its four neighbours, times Amount.
    float4 neighbours = tex2D(Input, uv - float2(texel.x, 0)) + tex2D(Input, uv + float2(texel.x, 0))
                      + tex2D(Input, uv - float2(0, texel.y)) + tex2D(Input, uv + float2(0, texel.y));
    color.rgb += (color.rgb - neighbours.rgb * 0.25) * Amount;

    // WPF hands premultiplied colour: adjust the unpremultiplied one.
    float3 rgb = color.rgb / max(color.a, 0.001);
    rgb = (rgb - 0.5) * Contrast + 0.5 + Brightness;
    float grey = dot(rgb, Luminance);
    rgb = saturate(lerp(grey, rgb, SaturationValue));

    return float4(rgb * color.a, color.a);
}

// ps2asm begin
// ps_2_0
// def c6, 0.5, 0.001, -0.25, 0
// def c7, 0.299, 0.587, 0.114, 0
// dcl t0.xy
// dcl_2d s0
// rcp r0.x, c2.x
// rcp r0.y, c2.y
// mov r0.zw, c6.w
// mov r5.xy, t0
// mov r5.zw, c6.w
// add r1, r5, -r0.xwww
// add r2, r5, r0.xwww
// add r3, r5, -r0.wyww
// add r4, r5, r0.wyww
// texld r6, t0, s0
// texld r1, r1, s0
// texld r2, r2, s0
// texld r3, r3, s0
// texld r4, r4, s0
// add r1, r1, r2
// add r1, r1, r3
// add r1, r1, r4
// mad r1.xyz, r1, c6.z, r6
// mad r6.xyz, r1, c3.x, r6
// max r0.w, r6.w, c6.y
// rcp r0.w, r0.w
// mul r6.xyz, r6, r0.w
// add r6.xyz, r6, -c6.x
// mad r6.xyz, r6, c1.x, c6.x
// add r6.xyz, r6, c0.x
// dp3 r1.x, r6, c7
// lrp_sat r2.xyz, c4.x, r6, r1.x
// mul r6.xyz, r2, r6.w
// mov oC0, r6
// ps2asm end
