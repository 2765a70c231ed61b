// Erode: each value of the dilated mask becomes the smallest of its 3 x 3 neighbourhood, so
// dilate then erode closes holes without growing the mask.
// Bindings: t0 mask (bound, not read), u0 dilated mask (read), u1 eroded mask.
Texture2D<float> mask : register(t0);
RWTexture2D<float> dilated : register(u0);
RWTexture2D<float> output : register(u1);

[numthreads(8, 8, 1)]
void CS(uint3 id : SV_DispatchThreadID)
{
    uint width, height;
    output.GetDimensions(width, height);
    if (id.x >= width || id.y >= height)
    {
        return;
    }

    float value = 1;
    for (int y = -1; y <= 1; y++)
    {
        for (int x = -1; x <= 1; x++)
        {
            value = min(value, dilated[clamp(int2(id.xy) + int2(x, y), int2(0, 0), int2(width - 1, height - 1))]);
        }
    }

    output[id.xy] = value;
}
