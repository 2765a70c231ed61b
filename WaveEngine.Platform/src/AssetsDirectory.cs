using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WaveEngine.Common.IO;

namespace WaveEngine.Platform
{
    /// <summary>
    /// Implement AssetDirectoryBase to manage assets in desktop.
    /// </summary>
    public class AssetsDirectory : AssetsDirectoryBase
    {
        private const int FileBufferSize = 4096;

        /// <summary>
        /// Initializes a new instance of the AssetsDirectory class.
        /// </summary>
        public AssetsDirectory()
        {
            // On Android and iOS the root path is left to the base class. Elsewhere content is
            // looked up in a "Content" folder beside the entry assembly.
            if (DeviceInfo.PlatformType != Common.PlatformType.Android && DeviceInfo.PlatformType != Common.PlatformType.iOS)
            {
                var codeBase = Assembly.GetEntryAssembly()?.Location;
                // With no entry assembly location, the root path stays unchanged.
                if (codeBase != null)
                {
                    this.UpdateRootPath(Path.Combine(Path.GetDirectoryName(codeBase), "Content"));
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the AssetsDirectory class with a given RootPath.
        /// </summary>
        /// <param name="rootPath">Full root path of the assets directory.</param>
        public AssetsDirectory(string rootPath)
            : base(rootPath)
        {
        }

        /// <inheritdoc/>
        public override IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption option)
        {
            path = this.GetFullPath(path);
            // Cutting path.Length + 1 characters removes the queried path and its separator. This
            // gives relative names with forward slashes, e.g. ".../Content/a/b" listed from
            // ".../Content" yields "a/b".
            return Directory.GetDirectories(path, searchPattern, option).Select(directory => directory.Substring(path.Length + 1).Replace("\\", "/"));
        }

        /// <inheritdoc/>
        public override IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption option)
        {
            path = this.GetFullPath(path);
            // Names are relative to the queried path, as for directories, so files in subfolders
            // keep their folder part, e.g. "a/b.txt".
            return Directory.GetFiles(path, searchPattern, option).Select(file => file.Substring(path.Length + 1).Replace("\\", "/"));
        }

        /// <inheritdoc/>
        public override bool Exists(string path)
        {
            path = this.GetFullPath(path);
            return File.Exists(path);
        }

        /// <inheritdoc/>
        public override AssetStream Open(string path)
        {
            path = this.GetFullPath(path);
            // Asynchronous file I/O is requested on every platform except UWP.
            bool async = DeviceInfo.PlatformType != Common.PlatformType.UWP;

            // FileShare.Read lets other readers open the same asset while this stream is open.
            return new AssetStream(path, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferSize, async));
        }
    }
}
