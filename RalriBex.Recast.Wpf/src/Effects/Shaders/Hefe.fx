// Hefe: burnt edges, the lookup map, then a gradient, soft-light and metal finish for contrast and saturation.
// Bindings: t0 frame, t1 edge burn, t2 lookup map, t3 gradient map, t4 soft light map, t5 metal, u0 output, s0 linear clamp sampler.
Texture2D<float4> input : register(t0);
Texture2D<float4> edgeBurn : register(t1);
Texture2D<float4> map : register(t2);
Texture2D<float4> gradientMap : register(t3);
Texture2D<float4> softLight : register(t4);
Texture2D<float4> metal : register(t5);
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

    float2 uv = (id.xy + 0.5) / float2(width, height);
    float4 color = input[id.xy];
    float3 c = color.rgb * edgeBurn.SampleLevel(linearSampler, uv, 0).rgb;
    c = LookUp(map, c);
    float3 gradient = gradientMap.SampleLevel(linearSampler, float2(Luminance(c), 0.5), 0).rgb;
    float3 soft = float3(
        softLight.SampleLevel(linearSampler, float2(gradient.r, c.r), 0).r,
        softLight.SampleLevel(linearSampler, float2(gradient.g, c.g), 0).g,
        softLight.SampleLevel(linearSampler, float2(gradient.b, c.b), 0).b);
    float3 shine = metal.SampleLevel(linearSampler, uv, 0).rgb;
    output[id.xy] = float4(lerp(soft, soft * shine, 0.5), color.a);
}
