/*
 * Denoises audio by converting incoming bytes to 16 kHz mono floats, running the model on fixed 8
 * ms blocks, and converting each denoised block back to the source format. Process pushes input
 * into one buffered provider and pulls resampled 128-sample blocks from it. Each block goes to the
 * ONNX denoiser, and the result passes through a second buffered provider whose converted output
 * lands in a pooled byte array. SetFormat must run before Process, since it builds both provider
 * chains, the model buffers and the denoiser. The returned array is reused by later calls and goes
 * back to the pool when it grows or on Dispose.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using RalriBex.Recast.Wpf.AI.Audio;
using RalriBex.Recast.Wpf.Helpers;
using RalriBex.Recast.Wpf.Models;

using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RalriBex.Recast.Wpf.Effects.Audio
{
    public class DTLNDenoiserEffect: IAudioEffect, IDisposable
    {
        // Sampling rate and block length definitions

        const int block_len_ms = 8;
        /// <summary>
        /// The model works at 16 kHz mono, so an 8 ms block is round(16000 × 0.008) = 128 samples,
        /// or 512 bytes.
        /// </summary>
        const int fs_target = 16000;
        const int chn_target = 1;

        int fs_source;
        int block_len;
        int block_bytes_len;
        int output_block_len;
        int output_block_bytes_len;


        BufferedWaveProvider subscriberPipelineProviderIn;
        BufferedWaveProvider publisherPipelineProviderIn;
        
        ISampleProvider subscriberPipelineProviderOut;
        ISampleProvider publisherPipelineProviderOut;

        /// <summary>
        /// Each holds one model block, sized to block_bytes_len in SetFormat; the input is filled
        /// through its float view and passed whole to the denoiser.
        /// </summary>
        WaveBuffer modelInputBuffer;
        WaveBuffer modelOutputBuffer;
        WaveBuffer upsampledBlockBuffer;
        /// <summary>
        /// Pooled output array; upsampledBlockBuffer is a float view over the same bytes, so blocks
        /// written through that view are what Process returns.
        /// </summary>
        byte[]     outputBuffer;
        
        DTLNDenoiserOnnx denoiser;


        public (byte[] buffer, int offset, int length) Process(byte[] buffer, int bufferOffset, int bufferCount)
        {
            if (bufferCount > 0)
            {
                subscriberPipelineProviderIn.AddSamples(buffer, bufferOffset, bufferCount);
            }

            var bufferDurationInMs = subscriberPipelineProviderIn.BufferedDuration.TotalMilliseconds;
            // Counts whole 8 ms blocks now buffered, e.g. 20 ms gives 2 blocks, and at 48 kHz
            // stereo 2 × 3072 = 6144 bytes are reserved.
            var blocks = Math.Floor(bufferDurationInMs / block_len_ms);
            var actualBufferSize = (int)blocks * output_block_bytes_len;

            if (outputBuffer == null || outputBuffer.Length < actualBufferSize)
            {
                if (outputBuffer != null)
                {
                    ArrayPool<byte>.Shared.Return(outputBuffer);
                }

                // Rent may return a longer array; only the length Process returns is meaningful.
                outputBuffer = ArrayPool<byte>.Shared.Rent(actualBufferSize);
                upsampledBlockBuffer = new WaveBuffer(outputBuffer);
            }

            var offset = 0;

            // The test is strictly greater, so an exact 8 ms remainder stays buffered for the next
            // call.
            while (this.subscriberPipelineProviderIn.BufferedDuration.TotalMilliseconds > block_len_ms)
            {
                // Reading through the converted chain takes source samples out of the input
                // buffer, so the buffered duration shrinks on each pass.
                this.subscriberPipelineProviderOut.Read(modelInputBuffer.FloatBuffer.AsSpan(0, block_len));

                this.denoiser.Process(modelInputBuffer, modelOutputBuffer);

                this.publisherPipelineProviderIn.AddSamples(modelOutputBuffer, 0, block_bytes_len);

                var outputOffset = output_block_len * offset;
                // Each block goes to its own slot of output_block_len floats, e.g. 768 floats per
                // block at 48 kHz stereo.
                this.publisherPipelineProviderOut.Read(((float[])upsampledBlockBuffer).AsSpan(outputOffset, output_block_len));

                offset++;

            }

            return (outputBuffer, 0, output_block_bytes_len * offset);

        }

        public void SetFormat(AudioFormat audioFormat)
        {
            this.fs_source = (int)audioFormat.SampleRate;
            var channelCount = (int)audioFormat.ChannelCount;

            var sourceWaveFormat = audioFormat.AsWaveFormat();
            var targetWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(fs_target, chn_target);

            block_len = (int)Math.Round((fs_target * (block_len_ms / 1000.0)));
            block_bytes_len = (int)Math.Round(fs_target * (block_len_ms / 1000.0)) * 4;

            // Counts interleaved samples at the source rate, e.g. 48 kHz stereo gives 384 × 2 =
            // 768 floats, 3072 bytes, because the converted output is 4-byte floats.
            output_block_len = (int)Math.Round(fs_source * (block_len_ms / 1000.0)) * channelCount;
            output_block_bytes_len = output_block_len * 4;

            this.modelInputBuffer = new WaveBuffer(block_bytes_len);

            this.modelOutputBuffer = new WaveBuffer(block_bytes_len);

            // Overflow drops data instead of throwing, and ReadFully pads short reads with silence
            // so each read returns a full block.
            this.subscriberPipelineProviderIn = new BufferedWaveProvider(sourceWaveFormat)
            {
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };

            var sourceSampleProvider = this.subscriberPipelineProviderIn.ToSampleProvider();
            this.subscriberPipelineProviderOut = sourceSampleProvider.WithFormat(targetWaveFormat);


            this.publisherPipelineProviderIn = new BufferedWaveProvider(targetWaveFormat)
            {
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };

            var targetSampleProvider = this.publisherPipelineProviderIn.ToSampleProvider();
            this.publisherPipelineProviderOut = targetSampleProvider.WithFormat(sourceWaveFormat);


            // When the format changes, the previous denoiser is released before a new one replaces
            // it.
            this.denoiser?.Dispose();
            this.denoiser = new DTLNDenoiserOnnx();

        }

        public void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            // Nothing to do
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            return Enumerable.Empty<IEffectParameter>();
        }

        public void Dispose()
        {
          
            if (this.outputBuffer != null)
            {
                ArrayPool<byte>.Shared.Return(outputBuffer);
                this.outputBuffer = null;
            }

            this.denoiser?.Dispose();
            this.denoiser = null;
        }
    }
}
