// Stand-in for the engine core: WaveEngine.Common, .Input and .IO, with only the members the three parts use.
using System.Collections.Generic;
using System.IO;

namespace WaveEngine.Common
{
    /// <summary>
    /// Declares platform, platform-family and display-orientation enums, an asset stream that wraps
    /// another stream and remembers a path, and an asset folder base that resolves its root and
    /// each relative path to a full path with trailing separators trimmed, leaving listing,
    /// existence checks and opening to subclasses.
    /// </summary>
    public enum PlatformType { Unknown, Windows, Linux, MacOS, Android, iOS, UWP, Web }

    public enum PlatformFamily { Desktop, Mobile, Tablet }
}

namespace WaveEngine.Common.Input
{
    public enum DisplayOrientation { Unknown, Portrait, PortraitFlipped, Landscape, LandscapeFlipped }
}

namespace WaveEngine.Common.IO
{
    /// <summary>A stream over one asset, remembering the asset's path.</summary>
    public class AssetStream : Stream
    {
        private readonly Stream inner;

        public AssetStream(string path, Stream stream)
        {
            this.Path = path;
            this.inner = stream;
        }

        public string Path { get; }

        public override bool CanRead => this.inner.CanRead;
        public override bool CanSeek => this.inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => this.inner.Length;
        public override long Position { get => this.inner.Position; set => this.inner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new System.NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>A folder of assets addressed by paths relative to its root.</summary>
    public abstract class AssetsDirectoryBase
    {
        private string rootPath;

        protected AssetsDirectoryBase()
            : this(Directory.GetCurrentDirectory())
        {
        }

        protected AssetsDirectoryBase(string rootPath)
        {
            this.UpdateRootPath(rootPath);
        }

        public string RootPath => this.rootPath;

        protected void UpdateRootPath(string rootPath)
        {
            this.rootPath = System.IO.Path.GetFullPath(rootPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }

        protected string GetFullPath(string path)
        {
            var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(this.rootPath, path ?? string.Empty));
            return full.Length > 1 ? full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) : full;
        }

        public abstract IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption option);

        public abstract IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption option);

        public abstract bool Exists(string path);

        public abstract AssetStream Open(string path);
    }
}
