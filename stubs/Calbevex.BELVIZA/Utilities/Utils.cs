// Stand-in for the image utilities: cropping a bitmap.
using System.Drawing;

namespace Calbevex.BELVIZA.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// A new bitmap of the part of source inside rect, clipped to the bitmap.
        /// </summary>
        public static Bitmap CropBitmap(Bitmap source, Rectangle rect)
        {
            rect.Intersect(new Rectangle(0, 0, source.Width, source.Height));
            return source.Clone(rect, source.PixelFormat);
        }
    }
}
