using System;
using System.Runtime.InteropServices;

namespace RalriBex.Recast.Wpf.Helpers
{
    /// <summary>Preloads the NVIDIA driver's NVAPI library where there is one.</summary>
    public static class NvApiLoader
    {
        public static bool TryLoad()
        {
            return NativeLibrary.TryLoad(Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll", out _);
        }
    }
}
