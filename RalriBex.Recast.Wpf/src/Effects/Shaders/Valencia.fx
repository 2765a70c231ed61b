// Valencia: the lookup map, then the gradient map by luminance fades the colours.
// Bindings: t0 frame, t1 lookup map, t2 vignette map, u0 output, s0 linear clamp sampler (BaseVignetteEffect).
Texture2D<float4> input : register(t0);
Texture2D<float4> map : register(t1);
Texture2D<float4> vignette : register(t2);
RWTexture2D<float4> output : register(u0);
SamplerState linearSampler : register(s0);

// Looks each channel up in its own row of a lookup map: red at the top, green in the middle,
// blue at the bottom.
float3 LookUp(Texture2D<float4> map, float3 c)
{
    return float3(
        map.SampleLevel(linearSampler, float2(c.r, 0.1667), 0).r,
        map.SampleLevel(linearSampler, float2(c.g, 0.5), 0).g,
        map.SampleLevel(linearSampler, float2(c.b, 0.8333), 0).b);
}

float Luminance(float3 c)
{
    return dot(c, float3(0.299, 0.587, 0.114));
}

[numthreads(8, 8, 1)]
void CS(uint3 id : SV_DispatchThreadID)
{
    uint width, height;
    output.GetDimensions(width, height);
    if (id.x >= width || id.y >= height)
    {
        return;
    }

    float4 color = input[id.xy];
    float3 c = LookUp(map, color.rgb);
    float3 gradient = vignette.SampleLevel(linearSampler, float2(Luminance(c), 0.5), 0).rgb;
    output[id.xy] = float4(lerp(c, gradient, 0.5), color.a);
}
