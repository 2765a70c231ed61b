/*
 * Plain holder for the pixel subtype name, the whole-number frame rate and the frame size of a
 * video stream.
 */
namespace RalriBex.Recast.Wpf.Models
{
    public class VideoFormat
    {
        public string Format { get; set; }

        public int FrameRate { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public VideoFormat()
        {
        }
    }
}
