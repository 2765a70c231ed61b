// Dilate: each mask value becomes the largest of its 3 x 3 neighbourhood, closing small holes.
// Bindings: t0 mask (R32_Float), u0 dilated mask.
Texture2D<float> input : register(t0);
RWTexture2D<float> output : register(u0);

[numthreads(8, 8, 1)]
void CS(uint3 id : SV_DispatchThreadID)
{
    uint width, height;
    output.GetDimensions(width, height);
    if (id.x >= width || id.y >= height)
    {
        return;
    }

    float value = 0;
    for (int y = -1; y <= 1; y++)
    {
        for (int x = -1; x <= 1; x++)
        {
            value = max(value, input[clamp(int2(id.xy) + int2(x, y), int2(0, 0), int2(width - 1, height - 1))]);
        }
    }

    output[id.xy] = value;
}
