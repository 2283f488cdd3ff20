// Stand-in for the fingerprint template generator: NOT a real minutiae template, only a plain one computed from the bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Calbevex.BELVIZA.Utilities
{
    public class IDSTemplate
    {
        private const int Grid = 16;

        /// <summary>
        /// The template: width and height (Int32, little-endian), the grid size (one byte, 16), then
        /// 16 x 16 bytes of mean grey levels, row by row.
        /// </summary>
        public byte[] GenerateTemplate(byte[] bmpFileBytes)
        {
            using (var input = new MemoryStream(bmpFileBytes))
            using (var bitmap = new Bitmap(input))
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output))
            {
                int width = bitmap.Width;
                int height = bitmap.Height;
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] pixels = new byte[data.Stride * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                bitmap.UnlockBits(data);

                long[] sums = new long[Grid * Grid];
                int[] counts = new int[Grid * Grid];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Pixels are stored B, G, R, A.
                        int p = y * data.Stride + x * 4;
                        int cell = y * Grid / height * Grid + x * Grid / width;
                        sums[cell] += (pixels[p + 2] * 299 + pixels[p + 1] * 587 + pixels[p] * 114) / 1000;
                        counts[cell]++;
                    }
                }

                writer.Write(width);
                writer.Write(height);
                writer.Write((byte)Grid);
                for (int i = 0; i < sums.Length; i++)
                {
                    writer.Write((byte)(counts[i] == 0 ? 0 : sums[i] / counts[i]));
                }
                writer.Flush();
                return output.ToArray();
            }
        }
    }
}
