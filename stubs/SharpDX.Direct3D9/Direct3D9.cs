// Stand-in for SharpDX.Direct3D9 (not served): a plain stand-in with the members the app's
// preview calls. It is no Direct3D 9 device: textures share nothing and surfaces have no native
// pointer, so the WPF preview stays blank.
using System;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
    public enum DeviceType { Hardware = 1, Reference = 2 }

    [Flags]
    public enum CreateFlags { None = 0, FpuPreserve = 2, Multithreaded = 4, HardwareVertexProcessing = 64 }

    public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }

    [Flags]
    public enum PresentInterval { Default = 0, One = 1, Immediate = unchecked((int)0x80000000) }

    [Flags]
    public enum Usage { None = 0, RenderTarget = 1 }

    public enum Format { Unknown = 0, A8R8G8B8 = 21 }

    public enum Pool { Default = 0, Managed = 1 }

    public struct PresentParameters
    {
        public RawBool Windowed;
        public SwapEffect SwapEffect;
        public IntPtr DeviceWindowHandle;
        public PresentInterval PresentationInterval;
    }

    public class Direct3DEx
    {
    }

    public class Device : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DeviceEx : Device
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentParameters)
        {
        }
    }

    public class Surface : IDisposable
    {
        public IntPtr NativePointer => IntPtr.Zero;

        public void Dispose()
        {
        }
    }

    public class Texture : IDisposable
    {
        public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool, ref IntPtr sharedHandle)
        {
        }

        public Surface GetSurfaceLevel(int level) => new Surface();

        public void Dispose()
        {
        }
    }
}
