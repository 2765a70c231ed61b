/*
 * Declares P/Invoke entry points into the native Ralribex.Onnx.dll. initModel returns an OnnxModel
 * pointer and hands back input and output buffer pointers through its byte** arguments, update and
 * getMetrics act on that pointer, and disposeModel receives it at the end.
 */
using System.Runtime.InteropServices;

namespace RalriBex.Recast.Wpf.AI
{
    public class OnnxNative
    {
        // Initialization

        [DllImport("Ralribex.Onnx.dll")]
        public static extern unsafe OnnxModel* initModel(
            string tag,
            [MarshalAs(UnmanagedType.LPWStr)] string filepath,
            int width,
            int height,
            byte** inputBuffer,
            byte** outputBuffer);

        [DllImport("Ralribex.Onnx.dll")]
        public static extern unsafe void update(OnnxModel* model, byte* inputBuffer, byte* outputBuffer);

        [DllImport("Ralribex.Onnx.dll")]
        public static extern unsafe void disposeModel(OnnxModel* model);

        [DllImport("Ralribex.Onnx.dll")]
        public static extern unsafe void getMetrics(OnnxModel* model, long* in_d, long* model_d, long* out_d);
    }
}
