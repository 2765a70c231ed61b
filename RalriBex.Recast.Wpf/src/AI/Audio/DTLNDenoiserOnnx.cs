/*
 * Denoises audio one frame per call with two ONNX models in sequence. Each call pushes samples
 * into a 512-sample window and takes its real FFT. The first model turns the magnitude spectrum
 * into a mask, and the masked spectrum is rebuilt with the original phase. Its inverse transform
 * becomes the second model's input. Zeroes are then pushed into the output window, the second
 * model's output is added, and the result is read into dst. The models are bound to unmanaged
 * tensor arrays when they are built, so results are read straight from those arrays after each
 * update.
 */
using NAudio.Wave;
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using WaveEngine.Common;

namespace RalriBex.Recast.Wpf.AI.Audio
{
    public unsafe class DTLNDenoiserOnnx: IDisposable
    {
        /// <summary>
        /// At 16 kHz these give a 512-sample (2048-byte) window and a 128-sample (512-byte) shift,
        /// with samples stored as 4-byte floats.
        /// </summary>
        const int buffer_len_ms = 32;
        const int shift_len_ms = 8;
        const int fs_target = 16000;

        int buffer_len;
        int shift_len;

        int buffer_bytes_len;
        int shift_bytes_len;  

        ShiftWaveBuffer in_buffer;
        ShiftWaveBuffer out_buffer;

        /// <summary>
        /// Each is an array of two native pointers: slot 0 holds the spectral or time-domain frame,
        /// and slot 1 holds a 2*128*2-float tensor.
        /// </summary>
        byte **dtln1_input_tensors;
        byte** dtln2_input_tensors;

        byte **dtln1_output_tensors;
        byte** dtln2_output_tensors;

        RFFT rfft;
        float[] re;
        float[] im;
        float* in_mag;
        float* out_mask;
        float[] in_phase;

        OnnxModel* model1;
        OnnxModel* model2;

        public DTLNDenoiserOnnx()
        {
            this.buffer_len = (int)Math.Round(fs_target * (buffer_len_ms / 1000.0));
            this.shift_len = (int)Math.Round(fs_target * (shift_len_ms / 1000.0));

            this.buffer_bytes_len = buffer_len * 4;
            this.shift_bytes_len = shift_len * 4;

            this.in_buffer = new ShiftWaveBuffer(this.buffer_bytes_len, this.shift_bytes_len);
            this.out_buffer = new ShiftWaveBuffer(this.buffer_bytes_len, this.shift_bytes_len);

            // The slots are pointer-sized, so the array matches the platform's pointer width.
            this.dtln1_input_tensors = (byte**) Marshal.AllocHGlobal(2 * Marshal.SizeOf((IntPtr) 0)).ToPointer();
            this.dtln1_input_tensors[0] = (byte *) Marshal.AllocHGlobal(257 * 4).ToPointer();
            this.dtln1_input_tensors[1] = (byte*) Marshal.AllocHGlobal(2 * 128 * 2 * 4).ToPointer();
            this.dtln1_output_tensors = (byte**) Marshal.AllocHGlobal(2 * Marshal.SizeOf((IntPtr) 0)).ToPointer();
            this.dtln1_output_tensors[0] = (byte*)Marshal.AllocHGlobal(257 * 4).ToPointer();
            this.dtln1_output_tensors[1] = (byte*)Marshal.AllocHGlobal(2 * 128 * 2 * 4).ToPointer();
            // Only the second input tensor of each model is zero-filled, which gives the first
            // update a defined value there.
            for (var x = 0; x < 2 * 128 * 2 * 4; x++)
            {
                ((byte *) dtln1_input_tensors[1])[x] = 0;
            }

            this.dtln2_input_tensors = (byte**) Marshal.AllocHGlobal(2 * Marshal.SizeOf((IntPtr) 0)).ToPointer();
            this.dtln2_input_tensors[0] = (byte*)Marshal.AllocHGlobal(256 * 2 * 4).ToPointer();
            this.dtln2_input_tensors[1] = (byte*)Marshal.AllocHGlobal(2 * 128 * 2 * 4).ToPointer();
            this.dtln2_output_tensors = (byte**) Marshal.AllocHGlobal(2 * Marshal.SizeOf((IntPtr)0)).ToPointer();
            this.dtln2_output_tensors[0] = (byte*) Marshal.AllocHGlobal(256 * 2 * 4).ToPointer();
            this.dtln2_output_tensors[1] = (byte*)Marshal.AllocHGlobal(2 * 128 * 2 * 4).ToPointer();
            for (var x = 0; x < 2 * 128 * 2 * 4; x++)
            {
                ((byte*)dtln2_input_tensors[1])[x] = 0;
            }

            this.rfft = new RFFT(this.buffer_len);
            // A 512-point real FFT yields 512/2 + 1 = 257 bins, matching the 257-float tensors of
            // the first model.
            this.re = new float[this.buffer_len / 2 + 1];
            this.im = new float[this.buffer_len / 2 + 1];
            model1 = OnnxNative.initModel("dtln_1", "AI\\Audio\\Models\\dtln_1.onnx", 0, 0, this.dtln1_input_tensors, this.dtln1_output_tensors);
            model2 = OnnxNative.initModel("dtln_2", "AI\\Audio\\Models\\dtln_2.onnx", 0, 0, this.dtln2_input_tensors, this.dtln2_output_tensors);

            // These alias model 1's tensors, so MagnitudeSpectrum writes directly into its input
            // and the mask is read where the model leaves it.
            this.in_mag = (float*) dtln1_input_tensors[0];
            this.out_mask = (float*) dtln1_output_tensors[0];
            this.in_phase = new float[buffer_len / 2 + 1];
        }

        public void Dispose()
        {
            // Models are released before the tensor memory they were created with is freed.
            OnnxNative.disposeModel(model1);
            OnnxNative.disposeModel(model2);

            Marshal.FreeHGlobal(new IntPtr((void *) dtln1_input_tensors[0]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln1_input_tensors[1]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln1_input_tensors));

            Marshal.FreeHGlobal(new IntPtr((void*)dtln1_output_tensors[0]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln1_output_tensors[1]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln1_output_tensors));

            Marshal.FreeHGlobal(new IntPtr((void*)dtln2_input_tensors[0]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln2_input_tensors[1]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln2_input_tensors));

            Marshal.FreeHGlobal(new IntPtr((void*)dtln2_output_tensors[0]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln2_output_tensors[1]));
            Marshal.FreeHGlobal(new IntPtr((void*)dtln2_output_tensors));
        }

        public void Process(WaveBuffer src, WaveBuffer dst)
        {
            this.in_buffer.Push(src);
            this.rfft.Direct(this.in_buffer, this.re, this.im);
            this.rfft.MagnitudeSpectrum(this.re, this.im, (float *) dtln1_input_tensors[0]);
            this.rfft.PhaseSpectrum(this.re, this.im, this.in_phase);

            // No buffers are passed here; the model works on the tensor arrays given to initModel.
            OnnxNative.update(this.model1, null, null);

            for (int i = 0; i < buffer_len / 2 + 1; i++)
            {
                // Each masked bin is magnitude * mask * e^(i*phase). For example, magnitude 2,
                // mask 0.5 and phase 0 give re 1 and im 0.
                var m = (this.in_mag[i] * this.out_mask[i]) * Complex.Exp(new Complex(0, this.in_phase[i]));
                this.re[i] = (float) m.Real;
                this.im[i] = (float) m.Imaginary;
            }

            // Writes the 512 time samples into model 2's first input tensor.
            this.rfft.Inverse(this.re, this.im, (float*) this.dtln2_input_tensors[0], true);

            OnnxNative.update(this.model2, null, null);

            // The output window receives zeroes, then model 2's frame is added on top, and dst is
            // read from it.
            this.out_buffer.PushZeroes();
            this.out_buffer.AddFloat((float *) this.dtln2_output_tensors[0]);

            this.out_buffer.Read(dst);
        }
    }
}
