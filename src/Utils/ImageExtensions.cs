using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Calbevex.BELVIZA.DevicePluginService.Utils
{
    /// <summary>
    /// Conversions between bitmaps and encoded image bytes.
    /// </summary>
    public static class ImageExtensions
    {
        /// <summary>
        /// Encodes the bitmap in the given format, a JPEG at the given quality (0 to 100); the bitmap is
        /// disposed afterwards when dispose is true.
        /// </summary>
        public static byte[] ToBytes(this Bitmap bitmap, ImageFormat format, bool dispose, int quality)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);
                if (codec != null && format.Guid == ImageFormat.Jpeg.Guid)
                {
                    EncoderParameters parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                    bitmap.Save(ms, codec, parameters);
                }
                else
                {
                    bitmap.Save(ms, format);
                }

                if (dispose)
                {
                    bitmap.Dispose();
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes image bytes into a bitmap that does not depend on the bytes afterwards.
        /// </summary>
        public static Bitmap ToBitmap(this byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            using (Image image = Image.FromStream(ms))
            {
                return new Bitmap(image);
            }
        }
    }
}
