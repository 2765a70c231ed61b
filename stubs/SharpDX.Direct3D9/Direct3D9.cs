// Stand-in for SharpDX.Direct3D9 (not served): a small working replacement of the members the WPF
// preview (DirectXD3DImage) calls, handing on to Direct3D 9Ex through DirectN (package DirectNAot).
// It opens the Direct3D 11 render target as a Direct3D 9 texture through its shared handle and
// gives WPF the native pointer of that texture's surface.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DirectN;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
    public enum DeviceType { Hardware = 1 }

    [Flags]
    public enum CreateFlags { FpuPreserve = 2, Multithreaded = 4, HardwareVertexProcessing = 64 }

    public enum SwapEffect { Discard = 1 }

    [Flags]
    public enum PresentInterval { Immediate = unchecked((int)0x80000000) }

    [Flags]
    public enum Usage { RenderTarget = 1 }

    public enum Format { A8R8G8B8 = 21 }

    public enum Pool { Default = 0 }

    public struct PresentParameters
    {
        public RawBool Windowed;
        public SwapEffect SwapEffect;
        public IntPtr DeviceWindowHandle;
        public PresentInterval PresentationInterval;
    }

    /// <summary>One COM interface of DirectN, released on Dispose.</summary>
    public abstract class ComInterface<T> : IDisposable
        where T : class
    {
        protected ComInterface(T native)
        {
            this.Native = native;
        }

        internal T Native { get; set; }

        public virtual void Dispose()
        {
            (this.Native as System.Runtime.InteropServices.Marshalling.ComObject)?.FinalRelease();
            this.Native = null;
        }
    }

    /// <summary>The Direct3D 9Ex object (Direct3DCreate9Ex).</summary>
    public class Direct3DEx : ComInterface<IDirect3D9Ex>
    {
        public Direct3DEx()
            : base(Create())
        {
        }

        private static IDirect3D9Ex Create()
        {
            Functions.Direct3DCreate9Ex(Constants.D3D_SDK_VERSION, out var direct3D).ThrowOnError();
            return direct3D;
        }
    }

    /// <summary>A Direct3D 9Ex device (IDirect3D9Ex::CreateDeviceEx), windowed, with the first present parameters.</summary>
    public class DeviceEx : ComInterface<IDirect3DDevice9Ex>
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters)
            : base(Create(direct3D, adapter, deviceType, controlHandle, createFlags, presentParameters[0]))
        {
        }

        private static IDirect3DDevice9Ex Create(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, PresentParameters parameters)
        {
            var native = new D3DPRESENT_PARAMETERS
            {
                Windowed = (bool)parameters.Windowed,
                SwapEffect = (D3DSWAPEFFECT)parameters.SwapEffect,
                hDeviceWindow = parameters.DeviceWindowHandle,
                PresentationInterval = (uint)parameters.PresentationInterval,
            };

            // A windowed device takes no full-screen display mode: a null pointer.
            direct3D.Native.CreateDeviceEx((uint)adapter, (D3DDEVTYPE)deviceType, controlHandle, (uint)createFlags, ref native, ref Unsafe.NullRef<D3DDISPLAYMODEEX>(), out var device).ThrowOnError();
            return device;
        }
    }

    /// <summary>A Direct3D 9 texture (IDirect3DDevice9::CreateTexture); a non-zero shared handle opens that shared resource.</summary>
    public class Texture : ComInterface<IDirect3DTexture9>
    {
        public Texture(DeviceEx device, int width, int height, int levelCount, Usage usage, Format format, Pool pool, ref IntPtr sharedHandle)
            : base(null)
        {
            HANDLE handle = sharedHandle;
            device.Native.CreateTexture((uint)width, (uint)height, (uint)levelCount, (uint)usage, (D3DFORMAT)format, (D3DPOOL)pool, out var texture, ref handle).ThrowOnError();
            sharedHandle = handle;
            this.Native = texture;
        }

        public Surface GetSurfaceLevel(int level)
        {
            this.Native.GetSurfaceLevel((uint)level, out var surface).ThrowOnError();
            return new Surface(surface);
        }
    }

    /// <summary>A texture level's surface; NativePointer is its IDirect3DSurface9 pointer, which WPF's D3DImage takes.</summary>
    public class Surface : ComInterface<IDirect3DSurface9>
    {
        internal Surface(IDirect3DSurface9 native)
            : base(native)
        {
            ComWrappers.TryGetComInstance(native, out var unknown);
            Marshal.QueryInterface(unknown, typeof(IDirect3DSurface9).GUID, out var pointer);
            Marshal.Release(unknown);
            this.NativePointer = pointer;
        }

        public IntPtr NativePointer { get; private set; }

        public override void Dispose()
        {
            if (this.NativePointer != IntPtr.Zero)
            {
                Marshal.Release(this.NativePointer);
                this.NativePointer = IntPtr.Zero;
            }

            base.Dispose();
        }
    }
}
