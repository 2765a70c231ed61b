// Screen overlay: a logo drawn over the frame, placed by cornerx / cornery (0 left or top, 1
// right or bottom) inside a margin of paddingx / paddingy pixels, blended by its alpha.
// Bindings: b0 parameters, t0 frame, t1 overlay (any size, read without a sampler), u0 output.
cbuffer Parameters : register(b0)
{
    float cornerx;
    float cornery;
    uint paddingx;
    uint paddingy;
    float scale;
    float scale0;
    float scale1;
    float scale2;
};

Texture2D<float4> input : register(t0);
Texture2D<float4> overlay : register(t1);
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

    uint overlayWidth, overlayHeight;
    overlay.GetDimensions(overlayWidth, overlayHeight);
    float2 space = max(float2(width, height) - float2(overlayWidth, overlayHeight) - 2 * float2(paddingx, paddingy), 0);
    int2 origin = int2(float2(paddingx, paddingy) + space * float2(cornerx, cornery));
    int2 local = int2(id.xy) - origin;
    float4 color = input[id.xy];
    if (all(local >= 0) && local.x < (int)overlayWidth && local.y < (int)overlayHeight)
    {
        // The overlay is premultiplied by its alpha.
        float4 logo = overlay[uint2(local)];
        color.rgb = logo.rgb + color.rgb * (1 - logo.a);
    }

    output[id.xy] = color;
}
