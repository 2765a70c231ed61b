// Thermal: the luminance picks a colour from the thermal palette map, cold to hot left to right.
// Bindings: t0 frame, t1 lookup map, u0 output, s0 linear clamp sampler (BaseTexturemapEffect).
Texture2D<float4> input : register(t0);
Texture2D<float4> map : register(t1);
RWTexture2D<float4> output : register(u0);
SamplerState linearSampler : register(s0);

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
    float heat = Luminance(color.rgb);
    output[id.xy] = float4(map.SampleLevel(linearSampler, float2(heat, 0.5), 0).rgb, color.a);
}
