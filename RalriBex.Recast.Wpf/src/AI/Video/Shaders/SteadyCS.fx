// Steady: the eroded mask is stored in the history slice currentIndex, and the output is the
// average of the last windowSize masks, which steadies the mask over time.
// Bindings: b0 (windowSize, width), b1 (currentIndex), u0 eroded mask, u1 history (4 slices), u2 output.
cbuffer SteadyParameters : register(b0)
{
    int windowSize;
    int maskWidth;
};

cbuffer Window : register(b1)
{
    int currentIndex;
};

RWTexture2D<float> eroded : register(u0);
RWTexture2DArray<float> history : register(u1);
RWTexture2D<float> output : register(u2);

[numthreads(8, 8, 1)]
void CS(uint3 id : SV_DispatchThreadID)
{
    uint width, height;
    output.GetDimensions(width, height);
    if (id.x >= width || id.y >= height)
    {
        return;
    }

    history[uint3(id.xy, currentIndex)] = eroded[id.xy];
    float sum = 0;
    int count = max(windowSize, 1);
    for (int i = 0; i < count; i++)
    {
        sum += history[uint3(id.xy, i)];
    }

    output[id.xy] = sum / count;
}
