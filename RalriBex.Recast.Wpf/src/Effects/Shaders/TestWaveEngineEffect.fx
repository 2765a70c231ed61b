// Test effect: the background shows where the mask is dark, the frame where it is white; both are stretched over the frame.
// Bindings: t0 frame, t1 background, t2 mask, u0 output, s0 linear clamp sampler.
Texture2D<float4> input : register(t0);
Texture2D<float4> background : register(t1);
Texture2D<float4> mask : register(t2);
RWTexture2D<float4> output : register(u0);
SamplerState maskSampler : register(s0);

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
    float person = saturate(mask.SampleLevel(maskSampler, uv, 0).r);
    float4 backgroundColor = background.SampleLevel(maskSampler, uv, 0);
    output[id.xy] = float4(lerp(backgroundColor.rgb, input[id.xy].rgb, person), 1);
}
