using System;
using System.Runtime.InteropServices;

namespace RalriBex.Recast.NetClient
{
    /// <summary>What the virtual-camera client is started with: the shared frame texture and its size.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RecastArguments
    {
        public IntPtr SharedTextureHandle;
        public int Width;
        public int Height;
    }

    /// <summary>Opaque handle of a running virtual-camera client.</summary>
    public struct RalriBexRecastContext
    {
    }
}
