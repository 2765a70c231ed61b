// Crop-resize: the frame scaled to the model's input size as RGBA floats, for the mask model.
// Bindings: t0 frame, u0 output (R32G32B32A32_Float at the model size), s0 anisotropic clamp sampler.
Texture2D<float4> input : register(t0);
RWTexture2D<float4> output : register(u0);
SamplerState frameSampler : register(s0);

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
    output[id.xy] = input.SampleLevel(frameSampler, uv, 0);
}
