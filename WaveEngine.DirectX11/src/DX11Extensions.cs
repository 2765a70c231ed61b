/*
 * Translates the engine's graphics enums and flags into the Direct3D 11 and DXGI values used to
 * create resources, samplers and input layouts. Some conversions are plain casts that rely on the
 * engine enum sharing numeric values with the native one. The others test flag bits or switch on
 * the value, falling back to a default for anything not listed.
 */
using System;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using WaveEngine.Common.Graphics;
using ComparisonFunction = WaveEngine.Common.Graphics.ComparisonFunction;
using TextureAddressMode = WaveEngine.Common.Graphics.TextureAddressMode;

namespace WaveEngine.DirectX11
{
    /// <summary>Conversions from the engine's graphics enums to Direct3D 11 and DXGI.</summary>
    public static class DX11Extensions
    {
        /// <summary>
        /// The cast relies on PixelFormat numbers matching DXGI format numbers; a value with no
        /// matching entry yields a format Direct3D rejects at creation rather than an error here.
        /// </summary>
        public static Format ToDirectX(this PixelFormat format) => (Format)(int)format;

        /// <summary>
        /// Math.Max lifts any count below 1 to 1, the minimum Direct3D accepts, and quality is
        /// always 0. Example: 4 gives (4, 0) and 0 gives (1, 0).
        /// </summary>
        public static SampleDescription ToDirectX(this TextureSampleCount sampleCount) => new SampleDescription(Math.Max(1, (int)sampleCount), 0);

        /// <summary>
        /// Any value other than UInt32 is treated as 16-bit indices.
        /// </summary>
        public static Format ToDirectX(this IndexFormat format) => format == IndexFormat.UInt32 ? Format.R32_UInt : Format.R16_UInt;

        /// <summary>
        /// The cast relies on ResourceUsage sharing the Direct3D 11 order Default, Immutable,
        /// Dynamic, Staging.
        /// </summary>
        public static SharpDX.Direct3D11.ResourceUsage ToDirectX(this WaveEngine.Common.Graphics.ResourceUsage usage) => (SharpDX.Direct3D11.ResourceUsage)(int)usage;

        /// <summary>
        /// Each access bit is tested on its own, so Read plus Write gives both CPU flags and no
        /// bits gives None.
        /// </summary>
        public static CpuAccessFlags ToDirectX(this ResourceCpuAccess access) =>
            ((access & ResourceCpuAccess.Write) != 0 ? CpuAccessFlags.Write : CpuAccessFlags.None)
            | ((access & ResourceCpuAccess.Read) != 0 ? CpuAccessFlags.Read : CpuAccessFlags.None);

        /// <summary>
        /// Only these four flags carry over; any other TextureFlags bits are dropped.
        /// </summary>
        public static BindFlags ToDirectX(this TextureFlags flags) =>
            ((flags & TextureFlags.ShaderResource) != 0 ? BindFlags.ShaderResource : BindFlags.None)
            | ((flags & TextureFlags.RenderTarget) != 0 ? BindFlags.RenderTarget : BindFlags.None)
            | ((flags & TextureFlags.UnorderedAccess) != 0 ? BindFlags.UnorderedAccess : BindFlags.None)
            | ((flags & TextureFlags.DepthStencil) != 0 ? BindFlags.DepthStencil : BindFlags.None);

        /// <summary>
        /// isComparison picks the variant that compares samples against a reference value. Example:
        /// Point with isComparison true gives ComparisonMinMagMipPoint. Unlisted filters, linear
        /// among them, become MinMagMipLinear.
        /// </summary>
        public static Filter ToDirectX(this TextureFilter filter, bool isComparison)
        {
            switch (filter)
            {
                case TextureFilter.Point:
                    return isComparison ? Filter.ComparisonMinMagMipPoint : Filter.MinMagMipPoint;
                case TextureFilter.Anisotropic:
                    return isComparison ? Filter.ComparisonAnisotropic : Filter.Anisotropic;
                case TextureFilter.MinPoint_MagLinear_MipPoint:
                    return isComparison ? Filter.ComparisonMinPointMagLinearMipPoint : Filter.MinPointMagLinearMipPoint;
                case TextureFilter.MinLinear_MagPoint_MipLinear:
                    return isComparison ? Filter.ComparisonMinLinearMagPointMipLinear : Filter.MinLinearMagPointMipLinear;
                default:
                    return isComparison ? Filter.ComparisonMinMagMipLinear : Filter.MinMagMipLinear;
            }
        }

        /// <summary>
        /// Direct3D 11 numbers address modes from 1 (Wrap), so the cast holds only if
        /// TextureAddressMode uses the same numbering.
        /// </summary>
        public static SharpDX.Direct3D11.TextureAddressMode ToDirectX(this TextureAddressMode mode) => (SharpDX.Direct3D11.TextureAddressMode)(int)mode;

        /// <summary>
        /// Direct3D 11 numbers comparison functions from 1 (Never), so the cast holds only if
        /// ComparisonFunction uses the same numbering.
        /// </summary>
        public static Comparison ToDirectX(this ComparisonFunction function) => (Comparison)(int)function;

        /// <summary>
        /// Any color other than opaque black or opaque white becomes transparent black (0, 0, 0,
        /// 0).
        /// </summary>
        public static RawColor4 ToDirectX(this SamplerBorderColor color)
        {
            switch (color)
            {
                case SamplerBorderColor.OpaqueBlack:
                    return new RawColor4(0, 0, 0, 1);
                case SamplerBorderColor.OpaqueWhite:
                    return new RawColor4(1, 1, 1, 1);
                default:
                    return new RawColor4(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Unlisted element formats become R32_Float, a single 32-bit float.
        /// </summary>
        public static Format ToDirectX(this ElementFormat format)
        {
            switch (format)
            {
                case ElementFormat.Float2:
                    return Format.R32G32_Float;
                case ElementFormat.Float3:
                    return Format.R32G32B32_Float;
                case ElementFormat.Float4:
                    return Format.R32G32B32A32_Float;
                case ElementFormat.UByte4Normalized:
                    return Format.R8G8B8A8_UNorm;
                case ElementFormat.UInt:
                    return Format.R32_UInt;
                default:
                    return Format.R32_Float;
            }
        }

        /// <summary>
        /// Only PerInstanceData steps per instance; every other value steps per vertex.
        /// </summary>
        public static InputClassification ToDirectX(this VertexStepFunction function) =>
            function == VertexStepFunction.PerInstanceData ? InputClassification.PerInstanceData : InputClassification.PerVertexData;

        /// <summary>
        /// Unlisted semantics, texture coordinates among them, get TEXCOORD.
        /// </summary>
        public static string ToHLSLSemantic(this ElementSemanticType semantic)
        {
            switch (semantic)
            {
                case ElementSemanticType.Position:
                    return "POSITION";
                case ElementSemanticType.Normal:
                    return "NORMAL";
                case ElementSemanticType.Tangent:
                    return "TANGENT";
                case ElementSemanticType.Binormal:
                    return "BINORMAL";
                case ElementSemanticType.Color:
                    return "COLOR";
                default:
                    return "TEXCOORD";
            }
        }
    }
}
