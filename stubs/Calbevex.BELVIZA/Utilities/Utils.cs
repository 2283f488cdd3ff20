// Stand-in for the image utilities: cropping a bitmap.
using System.Drawing;

namespace Calbevex.BELVIZA.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// A new bitmap of the part of source inside rect; a rect that reaches past the bitmap throws.
        /// </summary>
        public static Bitmap CropBitmap(Bitmap source, Rectangle rect)
        {
            return source.Clone(rect, source.PixelFormat);
        }
    }
}
