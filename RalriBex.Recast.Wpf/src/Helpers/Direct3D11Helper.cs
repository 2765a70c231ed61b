using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace RalriBex.Recast.Wpf.Helpers
{
    /// <summary>Reaches the Direct3D 11 texture behind a WinRT surface.</summary>
    public static class Direct3D11Helper
    {
        [ComImport]
        [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess
        {
            IntPtr GetInterface([In] ref Guid iid);
        }

        /// <summary>Wraps the surface's ID3D11Texture2D; the wrapper owns its own reference.</summary>
        public static Texture2D CreateSharpDXTexture2D(IDirect3DSurface surface)
        {
            var access = surface.As<IDirect3DDxgiInterfaceAccess>();
            var iid = typeof(Texture2D).GUID;
            return new Texture2D(access.GetInterface(ref iid));
        }
    }
}
