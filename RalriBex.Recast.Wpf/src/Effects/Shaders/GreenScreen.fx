// Green screen: where the frame is green (green above red and blue, scaled by intensity), the
// background shows through; the background is stretched over the frame.
// Bindings: b0 parameters (intensity), t0 frame, t1 background (any size, read without a sampler), u0 output.
cbuffer Parameters : register(b0)
{
    float intensity;
    uint pad0;
    uint pad1;
    uint pad2;
};

Texture2D<float4> input : register(t0);
Texture2D<float4> background : register(t1);
RWTexture2D<float4> output : register(u0);

[numthreads(8, 8, 1)]
void CS(uint3 id : SV_DispatchThreadID)
{
    uint width, height;
    output.GetDimensions(width, height);
    if (id.x >= width || id.y >= height)
    {
        return;
    }

    uint backgroundWidth, backgroundHeight;
    background.GetDimensions(backgroundWidth, backgroundHeight);
    uint2 backgroundPixel = uint2(id.xy * uint2(backgroundWidth, backgroundHeight) / uint2(width, height));
    float4 color = input[id.xy];
    float greenness = color.g - max(color.r, color.b);
    float keep = saturate(1 - greenness * intensity);
    output[id.xy] = float4(lerp(background[backgroundPixel].rgb, color.rgb, keep), 1);
}
