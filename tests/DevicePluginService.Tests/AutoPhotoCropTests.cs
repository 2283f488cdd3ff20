using System.Drawing;
using Calbevex.BELVIZA.DevicePluginService;
using Xunit;

namespace DevicePluginService.Tests
{
    public class AutoPhotoCropTests
    {
        private static readonly Color Backdrop = Color.FromArgb(170, 200, 230);

        /// <summary>
        /// A 300 x 400 photo on the backdrop with a head drawn in the given rectangle.
        /// </summary>
        private static Bitmap Portrait(Rectangle head)
        {
            var photo = new Bitmap(300, 400);
            using (Graphics g = Graphics.FromImage(photo))
            using (var skin = new SolidBrush(Color.FromArgb(200, 150, 120)))
            {
                g.Clear(Backdrop);
                g.FillEllipse(skin, head);
            }
            return photo;
        }

        [Theory]
        [InlineData(110, 90, 80)]
        // The frame reaches the right edge of the area of interest.
        [InlineData(180, 90, 90)]
        // The frame is shifted up from the bottom of the area of interest.
        [InlineData(100, 210, 100)]
        public void CropFramesTheHeadOnAPlainBackdrop(int headLeft, int headTop, int headWidth)
        {
            using (Bitmap photo = Portrait(new Rectangle(headLeft, headTop, headWidth, 110)))
            {
                var autoCrop = new AutoPhotoCrop();

                Image crop = autoCrop.Crop(photo);

                Assert.NotNull(crop);
                Assert.Equal("", autoCrop.Error);
                // Wider than the head, narrower than the 240 pixel area of interest, in a 3:4 frame.
                Assert.InRange(crop.Width, headWidth + 1, 239);
                Assert.InRange(crop.Height * 3, crop.Width * 4 - 8, crop.Width * 4 + 8);
            }
        }

        [Fact]
        public void CropRefusesAHeadTooNearTheEdgeToFrameEvenly()
        {
            using (Bitmap photo = Portrait(new Rectangle(35, 90, 30, 110)))
            {
                var autoCrop = new AutoPhotoCrop();

                Assert.Null(autoCrop.Crop(photo));
                Assert.Equal(Strings.AutoCropExceedsMaxAsym, autoCrop.Error);
            }
        }

        [Fact]
        public void CropOfAPlainImageFindsNoHead()
        {
            using (var plain = new Bitmap(300, 400))
            {
                using (Graphics g = Graphics.FromImage(plain))
                {
                    g.Clear(Backdrop);
                }
                var autoCrop = new AutoPhotoCrop();

                Assert.Null(autoCrop.Crop(plain));
                Assert.Equal(Strings.AutoCropCannotFindHead, autoCrop.Error);
            }
        }
    }
}
