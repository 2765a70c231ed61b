using System;
using System.Collections.Generic;
using SharpDX.Direct3D11;

namespace RalriBex.Recast.Wpf.Models
{
    /// <summary>One tunable setting of an effect.</summary>
    public interface IEffectParameter
    {
        string Name { get; }

        /// <summary>Puts the value back to its default; enabled while the value differs from it.</summary>
        RelayCommand ResetValue { get; }
    }

    /// <summary>A video effect: processes each camera frame on the GPU.</summary>
    public interface IVideoEffect : IDisposable
    {
        void SetFormat(VideoFormat format);

        void SetParameters(IEnumerable<IEffectParameter> parameters);

        Texture2D ProcessFrame(Texture2D frame);
    }

    /// <summary>An audio effect: processes blocks of interleaved float samples.</summary>
    public interface IAudioEffect
    {
        void SetFormat(AudioFormat audioFormat);

        void SetParameters(IEnumerable<IEffectParameter> parameters);

        (byte[] buffer, int offset, int length) Process(byte[] buffer, int offset, int count);
    }

    /// <summary>A sink for processed video frames.</summary>
    public interface IVideoRenderer
    {
        void SetFormat(VideoFormat format);

        void CopyResource(Resource frame);

        void RequestRender();
    }

    /// <summary>A sink for processed audio samples.</summary>
    public interface IAudioRenderer
    {
        void SetFormat(AudioFormat format);

        void AddSamples(byte[] buffer, int offset, int count);
    }
}
