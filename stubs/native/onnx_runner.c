/*
 * Stand-in for the app's native model runner Ralribex.Onnx.dll (the model files cannot be had).
 * It runs no model: initModel keeps the caller's tensors, update passes the signal through
 * (dtln_1 answers a mask of ones, dtln_2 its input frame scaled by hop / window, 128 / 512, so that
 * the caller's overlap-add of four frames gives the input back at its level; deconv a full mask),
 * getMetrics gives zeros and disposeModel frees the handle.
 */
#include <stdlib.h>
#include <string.h>

typedef struct {
    char tag[16];
    int width;
    int height;
    unsigned char **inputs;
    unsigned char **outputs;
} OnnxModel;

OnnxModel *initModel(const char *tag, const unsigned short *filepath, int width, int height,
                     unsigned char **inputBuffer, unsigned char **outputBuffer)
{
    (void)filepath;
    OnnxModel *model = calloc(1, sizeof(OnnxModel));
    strncpy(model->tag, tag, sizeof(model->tag) - 1);
    model->width = width;
    model->height = height;
    model->inputs = inputBuffer;
    model->outputs = outputBuffer;
    return model;
}

static void fill_ones(float *out, int count)
{
    for (int i = 0; i < count; i++) {
        out[i] = 1.0f;
    }
}

void update(OnnxModel *model, unsigned char *inputBuffer, unsigned char *outputBuffer)
{
    (void)inputBuffer;
    if (strcmp(model->tag, "dtln_1") == 0) {
        fill_ones((float *)model->outputs[0], 257);
    } else if (strcmp(model->tag, "dtln_2") == 0) {
        const float *in = (const float *)model->inputs[0];
        float *out = (float *)model->outputs[0];
        for (int i = 0; i < 512; i++) {
            out[i] = in[i] * (128.0f / 512.0f);
        }
    } else if (outputBuffer != NULL) {
        fill_ones((float *)outputBuffer, model->width * model->height);
    }
}

void disposeModel(OnnxModel *model)
{
    free(model);
}

void getMetrics(OnnxModel *model, long long *in_d, long long *model_d, long long *out_d)
{
    (void)model;
    *in_d = 0;
    *model_d = 0;
    *out_d = 0;
}
