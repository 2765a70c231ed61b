/*
 * Gives the managed code P/Invoke access to three native exports: one creates a context from
 * RecastArguments, one updates it and returns a bool, one stops and frees it.
 */
using System.Runtime.InteropServices;

namespace RalriBex.Recast.NetClient
{
    public class RalriBexRecastNative
    {
        [DllImport("RalriBex.Recast.NativeClient.dll")]
        public static extern unsafe RalriBexRecastContext* initRalriBexRecast(RecastArguments args);
        [DllImport("RalriBex.Recast.NativeClient.dll")]
        public static extern unsafe bool ralriBexRecastUpdate(RalriBexRecastContext* context);
        [DllImport("RalriBex.Recast.NativeClient.dll")]
        public static extern unsafe void stopAndDisposeRecastContext(RalriBexRecastContext* context);

    }
}
