/*
 * Crops a photo to a framed box around a subject's head by finding where the head departs from the
 * background. Crop clones the input, cuts out the area of interest given in percent, and samples
 * the two top corners of that area in CalcBackgroundColor to learn the background's hue,
 * saturation and brightness ranges. It then widens those ranges and picks an edge test.
 * FindHeadTop, FindHeadLeft and FindHeadRight must run in that order, since each reads fields set
 * by the one before, and all of them test samples with IsEdgePixel. Crop then grows the head box
 * by the backoff percentages, applies the aspect ratio and cuts the box from the area of interest;
 * on failure it sets Error and returns null.
 */
using Calbevex.BELVIZA.DCCI.Device.Api;
using System;
using System.Linq;
using Calbevex.BELVIZA.i10n;
using Calbevex.BELVIZA.Utilities;

namespace Calbevex.BELVIZA.DevicePluginService
{
    /// <summary>
    /// A class to automatically crop a photo such that there is a framed view of subject
    /// </summary>
    public class AutoPhotoCrop
    {
        /// <summary>
        /// Area of interest in percent of the input image, not in pixels; the default 10,10,80,80
        /// keeps the middle 80% in each direction. Crop converts it to pixels in AoiImageRect.
        /// </summary>
        public System.Drawing.Rectangle AoiRectangle
        {
            get { return mAoiRectangle; }
            set { mAoiRectangle = value; }
        }
        private System.Drawing.Rectangle mAoiRectangle = new System.Drawing.Rectangle(10, 10, 80, 80);

        /// <summary>
        /// Output shape as width to height. Crop uses Height / Width, so the default 3:4 makes the
        /// box 4/3 as tall as it is wide.
        /// </summary>
        public System.Drawing.Size AspectRatio
        {
            get { return mAspectRatio; }
            set { mAspectRatio = value; }
        }
        private System.Drawing.Size mAspectRatio = new System.Drawing.Size(3, 4);

        public System.Drawing.Image InputImage
        {
            get { return mInputImage; }
            set { mInputImage = value; }
        }
        private System.Drawing.Image mInputImage = null;

        /// <summary>
        /// Margin added on each side of the head, in percent of the head width.
        /// </summary>
        public int LeftRightBackoffPct
        {
            get { return mLeftRightBackoffPct; }
            set { mLeftRightBackoffPct = value; }
        }
        private int mLeftRightBackoffPct = 10;

        /// <summary>
        /// How far, in percent of head width, the computed box may run past the left or right edge
        /// of the area of interest before Crop fails; smaller overruns are clipped to the edge.
        /// </summary>
        public int MaxAsymPct
        {
            get { return mMaxAsymPct; }
            set { mMaxAsymPct = value; }
        }
        private int mMaxAsymPct = 10;


        /// <summary>
        /// Smallest box width, in percent of the area-of-interest width, centred on the head.
        /// </summary>
        public int MinWidthPct
        {
            get { return mMinWidthPct; }
            set { mMinWidthPct = value; }
        }
        private int mMinWidthPct = 20;

        /// <summary>
        /// Result of the last successful Crop; it is left unchanged when Crop returns null.
        /// </summary>
        public System.Drawing.Image OutputImage
        {
            get { return mOutputImage; }
            set { mOutputImage = value; }
        }
        private System.Drawing.Image mOutputImage = null;

        /// <summary>
        /// Headroom above the head top, in percent of the head width rather than its height.
        /// </summary>
        public int TopBackoffPct
        {
            get { return mTopBackoffPct; }
            set { mTopBackoffPct = value; }
        }
        private int mTopBackoffPct = 10;

        /// <summary>
        /// Message from a failed Crop; it is set only on failure.
        /// </summary>
        public string Error
        {
            get { return mError; }
            set { mError = value; }
        }
        private string mError = "";


        /// <summary>
        /// Size of each sampled corner block, in percent of the AOI. The deadbands are in the 0..1
        /// units produced by GetHsb, so a HueDeadband of 0.2 is 72 degrees of hue.
        /// </summary>
        const int CornerSamplePercent = 5;
        const float HueDeadband = 0.2F;
        const float SaturationDeadband = 0.3F;
        const float BrightnessDeadband = 0.3F;
        /// <summary>
        /// Confirmation samples sit 21 to 25 pixels past a hit, and the scans step 5 pixels in both
        /// directions, so head edges are found to 5-pixel granularity.
        /// </summary>
        const int MaxPixelSampleOffset = 25;
        const int EdgeDetectPixelIncrement = 5;

        /// <summary>
        /// Working state shared by Crop and its scan helpers. Head coordinates are relative to the
        /// cropped area of interest, not to the input image. A head value of 0 means the scan found
        /// nothing.
        /// </summary>
        System.Drawing.Rectangle ImageRect = new System.Drawing.Rectangle();
        System.Drawing.Rectangle AoiImageRect = new System.Drawing.Rectangle();
        float HueMin = 0;
        float HueMax = 0;
        float SaturationMin = 0;
        float SaturationMax = 0;
        float BrightnessMin = 0;
        float BrightnessMax = 0;
        /// <summary>
        /// Chosen on each call from the corner hue spread; it decides which channels IsEdgePixel
        /// tests.
        /// </summary>
        HeadAlgorithms HeadAlgorithm = HeadAlgorithms.UseSaturationAndBrightness;
        /// <summary>
        /// Percent of the AOI height that FindHeadLeft and FindHeadRight scan below the head top;
        /// Crop must set it before those scans run.
        /// </summary>
        int VertScanPct = 0;
        System.Drawing.Point HeadTop = new System.Drawing.Point();
        int HeadLeft = 0;
        int HeadRight = 0;

        public AutoPhotoCrop()
        {
        }

        /// <summary>
        /// Runs the whole pipeline on a clone of the input, which must be a Bitmap or the cast on
        /// the clone throws. Returns the cropped bitmap, also kept in OutputImage. Returns null
        /// with Error set when no head is found or when the box would run too far off the area of
        /// interest.
        /// </summary>
        public System.Drawing.Image Crop(System.Drawing.Image inputImage)
        {
            InputImage = (System.Drawing.Image)inputImage.Clone();
            ImageRect = new System.Drawing.Rectangle(0, 0, InputImage.Width, InputImage.Height);
            // Example: a 1000x1200 image with the default AOI gives location (100,120) and size
            // 800x960; integer division truncates each value.
            AoiImageRect.Location = new System.Drawing.Point(AoiRectangle.Left * ImageRect.Width / 100, AoiRectangle.Top * ImageRect.Height / 100);
            AoiImageRect.Size = new System.Drawing.Size(AoiRectangle.Width * ImageRect.Width / 100, AoiRectangle.Height * ImageRect.Height / 100);

            System.Drawing.Bitmap aoiImage = Calbevex.BELVIZA.Utilities.Utils.CropBitmap((System.Drawing.Bitmap)InputImage, AoiImageRect);

            try
            {

                aoiImage.Save("dude.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);


                // A corner hue spread wider than HueDeadband selects the saturation-and-brightness
                // test; a narrower spread selects the hue-and-saturation test.
                CalcBackgroundColor(aoiImage);
                if (HueMax - HueMin > HueDeadband)
                    HeadAlgorithm = HeadAlgorithms.UseSaturationAndBrightness;
                else
                    HeadAlgorithm = HeadAlgorithms.UseHueAndSaturation;

                //~Parametrically adjust the edges hues/saturations/brightnesses
                HueMin = HueMin * 0.8F;
                // Scaling widens each range around the background. A saturation or brightness
                // maximum pushed past 1 means that channel can only count as an edge on the low
                // side, and a minimum of 0 stays 0.
                HueMax = HueMax * 1.2F;
                SaturationMin = SaturationMin * 0.7F;
                SaturationMax = SaturationMax * 1.3F;
                BrightnessMin = BrightnessMin * 0.7F;
                BrightnessMax = BrightnessMax * 1.3F;

                //~Instead of a scaled value, must be in terms of pixels of the ORIGINAL source image!
                VertScanPct = 15 * ImageRect.Height / AoiImageRect.Height;

                // With a 1200-pixel image and a 960-pixel AOI, VertScanPct is 15*1200/960 = 18.
                // The side scans then cover 960*18/100 = 172 rows below the head top, about 15% of
                // the original height. The order matters: FindHeadLeft reads HeadTop, and
                // FindHeadRight reads both HeadTop and HeadLeft.
                FindHeadTop(aoiImage);
                FindHeadLeft(aoiImage);
                FindHeadRight(aoiImage);

                // Any zero means a scan failed. FindHeadRight also stays 0 whenever HeadLeft is 0,
                // so this one check covers both.
                if (HeadTop.Y == 0 || HeadLeft == 0 || HeadRight == 0)
                {
                    HandleError(Strings.AutoCropCannotFindHead);
                    return null;
                }

                //~Based on the head rectangle, construct a rectangle which is min X%, which balances the head in the image,
                //~which allows for extra X% at top (w.r.t. head width)
                //~Vertical Bounds are max = top of the head + backoff; min = bottom of image (bottom of chin not found)'
                System.Drawing.Rectangle headRect = new System.Drawing.Rectangle(HeadLeft, HeadTop.Y, HeadRight - HeadLeft + 1, AoiImageRect.Height - HeadTop.Y);

                //~Enforce MinWidth - based on percent of aoi width required
                int min = AoiImageRect.Width * MinWidthPct / 100;

                //~Enforce symetry - required by aspect ratio of output - take the head center, subtract half of output width, and the left/right backoff;
                //~this center point is the left corner of rect
                int headCenter = headRect.Left + headRect.Width / 2;
                // Example: head columns 300..499 give a width of 200 and a centre of 400. With an
                // 800-pixel AOI, min is 160, so left = Min(400-80, 300-20) = 280. The Min keeps
                // whichever of the minimum-width edge and the backoff edge lies further out.
                int left = System.Math.Min(headCenter - min / 2, headRect.Left - headRect.Width * LeftRightBackoffPct / 100);

                //~Offscreen valid condition
                if (left < 0 & System.Math.Abs(left) > headRect.Width * MaxAsymPct / 100)
                {
                    HandleError(Strings.AutoCropExceedsMaxAsym);
                    return null;
                }

                //~Clip edge bounds - Left is at the X coordinate
                left = System.Math.Max(0, left);

                //~Right is at the X + width or offset
                int right = System.Math.Max(headCenter + min / 2, headRect.Right + headRect.Width * LeftRightBackoffPct / 100);
                // Mirrors the left check: with a head width of 200 and MaxAsymPct 10, the box may
                // overrun the right edge by up to 20 pixels and is then clipped. In the example,
                // right = Max(480, 500+20) = 520, because Rectangle.Right is Left + Width.
                if (right > AoiImageRect.Width && right - AoiImageRect.Width > headRect.Width * MaxAsymPct / 100)
                {
                    HandleError(Strings.AutoCropExceedsMaxAsym);
                    return null;
                }

                //~Clip edge bounds - right is the last column inside the AOI, as the rect below includes it
                right = System.Math.Min(right, AoiImageRect.Width - 1);

                //~Based on what we have, make a rect that is a specified aspect ratio. ~3/4
                float aspectRatio = (float)AspectRatio.Height / AspectRatio.Width;

                //~Based on this, compute top
                int top = headRect.Top - headRect.Width * TopBackoffPct / 100;

                //~Clip edge top
                top = Math.Max(0, top);

                //~Compute bottom from aspect ratio
                int bottom = top + (int)((right - left) * aspectRatio);

                //~Correct bottom by moving down
                if (bottom > AoiImageRect.Height - 1)
                {
                    // Instead of cutting the bottom, the box is shifted up to keep its height; if
                    // top reaches 0 the box ends at the AOI's last row and is shorter than the
                    // aspect ratio asks for.
                    top = System.Math.Max(0, top - (bottom - AoiImageRect.Height + 1));
                    bottom = AoiImageRect.Height - 1;
                }

                //~Compute the entire bounding box
                System.Drawing.Rectangle highLightBoundingBoxRect = new System.Drawing.Rectangle(left, top, right - left + 1, bottom - top + 1);

                // Example continued: a head top of 100 gives top 80 and bottom 80 + (int)(240*4/3)
                // = 400. The box is therefore 241x321 at (280,80) in the AOI bitmap.
                System.Drawing.Bitmap croppedImage = Calbevex.BELVIZA.Utilities.Utils.CropBitmap(aoiImage, highLightBoundingBoxRect);

                OutputImage = croppedImage;
                return OutputImage;
            }
            finally
            {
                // Disposes only the intermediate AOI bitmap, and does so on every path, including
                // the early null returns.
                if (aoiImage != null)
                    aoiImage.Dispose();
            }
        }

        /// <summary>
        /// Records the message in Error for the caller; nothing is thrown.
        /// </summary>
        void HandleError(string msg)
        {
            Error = msg;
        }

        /// <summary>
        /// Samples two blocks at the top corners of the AOI, treated as background, and records the
        /// minimum and maximum of hue, saturation and brightness over them. Bounds are inclusive:
        /// for an 800x960 AOI the blocks are columns 0..40 and 760..799, each over rows 0..48.
        /// </summary>
        void CalcBackgroundColor(System.Drawing.Bitmap image)
        {
            //~Set max necessary for Compare stmt below
            HueMin = float.MaxValue;
            HueMax = 0;
            SaturationMin = float.MaxValue;
            SaturationMax = 0;
            BrightnessMin = float.MaxValue;
            BrightnessMax = 0;

            //~For average - uses a pixel count
            int pixel = 0;
            float sumHue = 0;
            float sumSat = 0;
            float sumBri = 0;

            for (int aoiCorner = 0; aoiCorner < 2; aoiCorner++)
            {
                int start;
                int end;
                int top;
                int bottom;
                if (aoiCorner == 0)
                {
                    start = 0;
                    end = AoiImageRect.Width * CornerSamplePercent / 100;
                    top = 0;
                    bottom = AoiImageRect.Height * CornerSamplePercent / 100;
                }
                else
                {
                    start = AoiImageRect.Width * (100 - CornerSamplePercent) / 100;
                    end = AoiImageRect.Width - 1;
                    top = 0;
                    bottom = AoiImageRect.Height * CornerSamplePercent / 100;
                }
                for (int i = start; i <= end; i++)
                {
                    for (int j = top; j <= bottom; j++)
                    {
                        System.Drawing.Color color = image.GetPixel(i, j);

                        float hue;
                        float saturation;
                        float brightness;
                        GetHsb(color, out hue, out saturation, out brightness);
                        pixel = pixel + 1;

                        sumHue = sumHue + hue;
                        sumSat = sumSat + saturation;
                        sumBri = sumBri + brightness;

                        HueMin = System.Math.Min(hue, HueMin);
                        HueMax = System.Math.Max(hue, HueMax);
                        SaturationMin = System.Math.Min(saturation, SaturationMin);
                        SaturationMax = System.Math.Max(saturation, SaturationMax);
                        BrightnessMin = System.Math.Min(brightness, BrightnessMin);
                        BrightnessMax = System.Math.Max(brightness, BrightnessMax);
                    }
                }
            }
            float aveHue = sumHue / pixel;
            float aveSat = sumSat / pixel;
            float aveBright = sumBri / pixel;
        }

        /// <summary>
        /// Scans rows top-down in 5-pixel steps, each row from left to right, so the first
        /// confirmed hit is the highest row with a non-background spot, at its leftmost such
        /// column. A hit needs the average of the pixels at j, j+2 and j+4 to fail the background
        /// test, and then the average at j+21, j+23 and j+25 as well. Only the top 66% of the AOI,
        /// less 25 rows, is searched, which keeps the confirmation rows inside it.
        /// </summary>
        void FindHeadTop(System.Drawing.Bitmap image)
        {
            // Reset so that a failed scan leaves Y at 0, which Crop reads as not found.
            HeadTop = new System.Drawing.Point();
            //~Scan the AOI until an edge is hit.
            //~Vert increment based on performance

            int aoiHeight = AoiImageRect.Height * 66 / 100 - MaxPixelSampleOffset;
            int aoiWidth = AoiImageRect.Width - MaxPixelSampleOffset;

            for (int j = 0; j < aoiHeight; j = j + EdgeDetectPixelIncrement)
                for (int i = 0; i < aoiWidth; i = i + EdgeDetectPixelIncrement)
                {
                    System.Drawing.Color color1 = image.GetPixel(i, j);
                    System.Drawing.Color color12 = image.GetPixel(i, j + (EdgeDetectPixelIncrement / 2));
                    System.Drawing.Color color2 = image.GetPixel(i, j + 4);

                    float hue;
                    float saturation;
                    float brightness;
                    GetAvgHsb(color1, color12, color2, out hue, out saturation, out brightness);
                    if (IsEdgePixel(hue, saturation, brightness))
                    {
                        //~Just test for confirmation
                        color1 = image.GetPixel(i, j + MaxPixelSampleOffset - 4);
                        color12 = image.GetPixel(i, j + MaxPixelSampleOffset - 2);
                        color2 = image.GetPixel(i, j + MaxPixelSampleOffset);
                        GetAvgHsb(color1, color12, color2, out hue, out saturation, out brightness);
                        if (IsEdgePixel(hue, saturation, brightness))
                        {
                            HeadTop = new System.Drawing.Point(i, j);
                            return;
                        }
                    }
                }
        }

        /// <summary>
        /// Scans columns from the left edge up to HeadTop.X in 5-pixel steps, each over the band
        /// from HeadTop.Y down VertScanPct percent of the AOI. It takes the first column where both
        /// the horizontal triple and the triple 21..25 pixels to its right fail the background
        /// test. If HeadTop.X is 0, the loop does not run and HeadLeft stays 0.
        /// </summary>
        void FindHeadLeft(System.Drawing.Bitmap image)
        {
            HeadLeft = 0;
            //~Scan the AOI until an edge is hit.
            //~Vert increment based on performance

            int vertScanPxls = AoiImageRect.Height * VertScanPct / 100 + HeadTop.Y;
            int aoiWidth = HeadTop.X;

            for (int i = 0; i < aoiWidth; i = i + EdgeDetectPixelIncrement)
                for (int j = HeadTop.Y; j < vertScanPxls; j = j + EdgeDetectPixelIncrement)
                {
                    System.Drawing.Color color1 = image.GetPixel(i, j);
                    System.Drawing.Color color12 = image.GetPixel(i + (EdgeDetectPixelIncrement / 2), j);
                    System.Drawing.Color color2 = image.GetPixel(i + 4, j);

                    float hue;
                    float saturation;
                    float brightness;
                    GetAvgHsb(color1, color12, color2, out hue, out saturation, out brightness);
                    if (IsEdgePixel(hue, saturation, brightness))
                    {
                        //~Just test for confirmation
                        color1 = image.GetPixel(i + MaxPixelSampleOffset, j);
                        color12 = image.GetPixel(i + MaxPixelSampleOffset - 2, j);
                        color2 = image.GetPixel(i + MaxPixelSampleOffset - 4, j);
                        GetAvgHsb(color1, color12, color2, out hue, out saturation, out brightness);
                        if (IsEdgePixel(hue, saturation, brightness))
                        {
                            HeadLeft = i;
                            return;
                        }
                    }
                }
        }

        /// <summary>
        /// The same scan mirrored: columns run from the AOI's right edge inward and stop before
        /// HeadTop.X, with confirmation samples 21..25 pixels to the left.
        /// </summary>
        void FindHeadRight(System.Drawing.Bitmap image)
        {
            HeadRight = 0;
            // Skipping here keeps HeadRight at 0, so Crop fails on its single zero check.
            if (HeadLeft == 0) return;

            //~Scan the AOI until an edge is hit.
            //~Vert increment based on performance

            int vertScanPxls = AoiImageRect.Height * VertScanPct / 100 + HeadTop.Y;
            int start = HeadTop.X;
            int scanWidth = AoiImageRect.Width;

            for (int i = scanWidth - 1; i > start; i = i - EdgeDetectPixelIncrement)
                for (int j = HeadTop.Y; j < vertScanPxls; j = j + EdgeDetectPixelIncrement)
                {
                    System.Drawing.Color color1 = image.GetPixel(i, j);
                    System.Drawing.Color color12 = image.GetPixel(i - (EdgeDetectPixelIncrement / 2), j);
                    System.Drawing.Color color2 = image.GetPixel(i - 4, j);

                    float hue;
                    float saturation;
                    float brightness;
                    GetAvgHsb(color1, color12, color2, out hue, out saturation, out brightness);
                    if (IsEdgePixel(hue, saturation, brightness))
                    {
                        //~Just test for confirmation
                        color1 = image.GetPixel(i - MaxPixelSampleOffset, j);
                        color12 = image.GetPixel(i - MaxPixelSampleOffset + 2, j);
                        color2 = image.GetPixel(i - MaxPixelSampleOffset + 4, j);
                        GetAvgHsb(color1, color12, color2, out hue, out saturation, out brightness);
                        if (IsEdgePixel(hue, saturation, brightness))
                        {
                            HeadRight = i;
                            return;
                        }
                    }
                }
        }

        /// <summary>
        /// Returns true when a sample lies outside the widened background ranges. The
        /// saturation-and-brightness test needs both channels out of range; the hue-and-saturation
        /// test needs either one. Example: with a saturation range of 0.07..0.39, a saturation of
        /// 0.5 is an edge under the hue test whatever its hue, but under the other test its
        /// brightness must also be out of range.
        /// </summary>
        bool IsEdgePixel(float hue, float saturation, float brightness)
        {
            switch (HeadAlgorithm)
            {
                case HeadAlgorithms.UseSaturationAndBrightness:
                    if ((brightness < BrightnessMin || brightness > BrightnessMax) && (saturation < SaturationMin || saturation > SaturationMax))
                        return true;
                    break;

                case HeadAlgorithms.UseHueAndSaturation:
                    if (hue < HueMin || hue > HueMax || saturation < SaturationMin || saturation > SaturationMax)
                        return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Averages the three samples per channel with integer division, then converts the average
        /// once, so a single odd pixel moves the result by only a third.
        /// </summary>
        private void GetAvgHsb(System.Drawing.Color color1, System.Drawing.Color color2, System.Drawing.Color color3, out float hue, out float saturation, out float brightness)
        {
            int r = (color1.R + color2.R + color3.R) / 3;
            int b = (color1.B + color2.B + color3.B) / 3;
            int g = (color1.G + color2.G + color3.G) / 3;
            System.Drawing.Color avg = System.Drawing.Color.FromArgb(r, g, b);
            GetHsb(avg, out hue, out saturation, out brightness);
        }

        /// <summary>
        /// Hue is scaled from 0..360 degrees to 0..1, so all three channels share the 0..1 range
        /// that the deadbands and scale factors use.
        /// </summary>
        private void GetHsb(System.Drawing.Color color, out float hue, out float saturation, out float brightness)
        {
            hue = color.GetHue() / 360F;
            saturation = color.GetSaturation();
            brightness = color.GetBrightness();
        }

        /// <summary>
        /// Selects the channel pair that IsEdgePixel compares with the background ranges.
        /// </summary>
        enum HeadAlgorithms
        {
            UseSaturationAndBrightness = 0,
            UseHueAndSaturation = 1
        }
    }
}
