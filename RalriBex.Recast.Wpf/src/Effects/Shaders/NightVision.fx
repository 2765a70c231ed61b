// Night vision: a green intensified image with grain and a bright band that moves with time,
// seen through a round eyepiece.
// Bindings: b0 parameters (time, uploaded every frame), t0 frame, u0 output, s0 linear clamp sampler.
cbuffer Parameters : register(b0)
{
    float time;
    float pad0;
    float pad1;
    float pad2;
};

Texture2D<float4> input : register(t0);
RWTexture2D<float4> output : register(u0);
SamplerState linearSampler : register(s0);

float Noise(float2 p)
{
    return frac(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453);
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
    float light = dot(input.SampleLevel(linearSampler, uv, 0).rgb, float3(0.299, 0.587, 0.114));
    light = saturate(light * 2.5 + 0.2 * (Noise(uv + frac(time * 0.01)) - 0.5));
    float band = 1 + 0.2 * exp(-pow((frac(uv.y - time * 0.05) - 0.5) * 20, 2));
    float2 centered = (uv - 0.5) * float2(width / (float)height, 1);
    float eyepiece = 1 - smoothstep(0.4, 0.5, length(centered));
    output[id.xy] = float4(float3(0.1, 1.0, 0.2) * light * band * eyepiece, 1);
}
