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

        [Fact]
        public void CropFramesTheHeadOnAPlainBackdrop()
        {
            using (Bitmap photo = Portrait(new Rectangle(110, 90, 80, 110)))
            {
                var autoCrop = new AutoPhotoCrop();

                Image crop = autoCrop.Crop(photo);

                Assert.NotNull(crop);
                Assert.Equal("", autoCrop.Error);
                // Wider than the 80 pixel head, narrower than the 240 pixel area of interest, in a 3:4 frame.
                Assert.InRange(crop.Width, 81, 239);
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
