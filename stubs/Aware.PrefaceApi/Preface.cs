// Stand-in for the face analysis SDK: it computes plain image measures, not face recognition.
// The "face" is the bounding box of the pixels that differ clearly from the colour of the image's corners.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Aware.PrefaceApi
{
    public class Preface : IDisposable
    {
        public enum FaceDetectionMode { FD_MODE_CENTERED }
        public enum ImageFormat { IMG_FMT_PNG, IMG_FMT_JPG }
        public enum FaceFeature { LEFT_EYE, RIGHT_EYE, NOSE, MOUTH }
        public enum Metric { CENTERING, FACE_SIZE, BRIGHTNESS, CONTRAST }

        private static bool _poolInitialized;
        internal static string ClassifierDataFile; // recorded only: the stand-in has no classifier

        private double _minSize, _maxSize = 1, _sensitivity = 0.5, _granularity = 0.1;
        private Face _face;

        public static void ClearClassifierPool() => _poolInitialized = false;

        public static void SetClassifierDataFile(string path) => ClassifierDataFile = path;

        public static void InitClassifierPool(int size)
        {
            if (_poolInitialized)
            {
                throw new PrefaceException(ErrorInfo.errorCode.ALREADY_INITIALIZED, "The classifier pool is already initialized.");
            }
            _poolInitialized = true;
        }

        // Only the centred mode exists: the one region found is the face.
        public void SetFaceDetectionMode(FaceDetectionMode mode) { }

        /// <summary>Least and greatest face size, as a fraction of the image's width or height.</summary>
        public void SetFaceDetectionSize(double min, double max)
        {
            _minSize = min;
            _maxSize = max;
        }

        /// <summary>0..1: higher counts smaller colour differences from the background as face.</summary>
        public void SetFaceDetectionSensitivity(double sensitivity) => _sensitivity = sensitivity;

        /// <summary>0..1: the scan samples every (granularity * 10)th pixel.</summary>
        public void SetFaceDetectionGranularity(double granularity) => _granularity = granularity;

        public void SetImageFormatted(byte[] encodedImage, int flags)
        {
            int w, h;
            int[] px;
            using (var bmp = new Bitmap(new MemoryStream(encodedImage)))
            {
                w = bmp.Width;
                h = bmp.Height;
                px = new int[w * h];
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // A 32bpp stride is exactly w * 4, so the rows copy as one block.
                Marshal.Copy(data.Scan0, px, 0, px.Length);
                bmp.UnlockBits(data);
            }

            int bg = unchecked((int)0xFF000000); // opaque, as the crop pads with it
            for (int shift = 0; shift < 24; shift += 8)
            {
                bg |= ((px[0] >> shift & 255) + (px[w - 1] >> shift & 255) + (px[(h - 1) * w] >> shift & 255) + (px[h * w - 1] >> shift & 255)) / 4 << shift;
            }
            int limit = (int)((1 - _sensitivity) * 128);
            int step = Math.Max(1, (int)Math.Round(_granularity * 10));
            int x0 = w, y0 = h, x1 = -1, y1 = -1;
            for (int y = 0; y < h; y += step)
            {
                for (int x = 0; x < w; x += step)
                {
                    if (Diff(px[y * w + x], bg) > limit)
                    {
                        x0 = Math.Min(x0, x);
                        y0 = Math.Min(y0, y);
                        x1 = Math.Max(x1, x);
                        y1 = Math.Max(y1, y);
                    }
                }
            }

            Rectangle box = Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
            double size = Math.Max((double)box.Width / w, (double)box.Height / h);
            _face = x1 >= 0 && size >= _minSize && size <= _maxSize
                ? new Face { Px = px, W = w, H = h, Box = box, Bg = bg, Limit = limit }
                : null;
        }

        public int GetFaceCount() => _face == null ? 0 : 1;

        public Face GetFace(int index)
        {
            if (_face == null || index != 0)
            {
                throw new PrefaceException(ErrorInfo.errorCode.FACE_NOT_FOUND, "No face at index " + index + ".");
            }
            return _face;
        }

        /// <summary>Reads &lt;Profile frameWidth="" frameHeight=""&gt; with &lt;Metric name="" threshold=""/&gt; children.</summary>
        public Profile ReadProfile(byte[] xmlBytes, int flags)
        {
            var doc = new XmlDocument();
            doc.Load(new MemoryStream(xmlBytes));
            XmlElement root = doc.DocumentElement;
            XmlNodeList nodes = root.GetElementsByTagName("Metric");
            var profile = new Profile
            {
                FrameWidth = XmlConvert.ToDouble(root.GetAttribute("frameWidth")),
                FrameHeight = XmlConvert.ToDouble(root.GetAttribute("frameHeight")),
                Metrics = new Metric[nodes.Count],
                Thresholds = new double[nodes.Count]
            };
            for (int i = 0; i < nodes.Count; i++)
            {
                var e = (XmlElement)nodes[i];
                profile.Metrics[i] = (Metric)Enum.Parse(typeof(Metric), e.GetAttribute("name"));
                profile.Thresholds[i] = XmlConvert.ToDouble(e.GetAttribute("threshold"));
            }
            return profile;
        }

        // The double and the bool are taken as the caller passes them (1.0, false); the plain measures need neither.
        public Compliance GetCompliance(Face face, Profile profile, double factor, bool option)
        {
            bool compliant = true;
            for (int i = 0; i < profile.Metrics.Length; i++)
            {
                compliant &= face.GetMetricScore(profile.Metrics[i]) >= profile.Thresholds[i];
            }
            return new Compliance { Compliant = compliant };
        }

        // Holds only managed data.
        public void Dispose() { }

        // The largest difference of the red, green and blue channels.
        internal static int Diff(int a, int b) =>
            Math.Max(Math.Max(Math.Abs((a >> 16 & 255) - (b >> 16 & 255)), Math.Abs((a >> 8 & 255) - (b >> 8 & 255))), Math.Abs((a & 255) - (b & 255)));

        public class Pose
        {
            public double Yaw { get; set; }
            public double Pitch { get; set; }
            public double Roll { get; set; }
        }

        public class Face : IDisposable
        {
            // Feature positions as fractions of the box, in FaceFeature order; the subject's left eye is on the image's right.
            private static readonly double[,] Proportions = { { 0.7, 0.4 }, { 0.3, 0.4 }, { 0.5, 0.6 }, { 0.5, 0.78 } };

            internal int[] Px; // the whole image, ARGB, row by row
            internal int W, H, Bg, Limit;
            internal Rectangle Box;
            private Bitmap _image;

            public Point GetFeatureLocation(FaceFeature feature) =>
                new Point(Box.X + (int)(Proportions[(int)feature, 0] * Box.Width), Box.Y + (int)(Proportions[(int)feature, 1] * Box.Height));

            /// <summary>Yaw and pitch from the face pixels' centroid against the box centre (+-45 degrees at the edge);
            /// roll from the line between the centroids of the box's left and right halves.</summary>
            public Pose GetPose()
            {
                var s = new double[6]; // count, sum of x, sum of y: left half, then right half
                int mid = Box.X + Box.Width / 2;
                for (int y = Box.Top; y < Box.Bottom; y++)
                {
                    for (int x = Box.Left; x < Box.Right; x++)
                    {
                        if (Diff(Px[y * W + x], Bg) > Limit)
                        {
                            int k = x < mid ? 0 : 3;
                            s[k]++;
                            s[k + 1] += x;
                            s[k + 2] += y;
                        }
                    }
                }
                // The box was found from such pixels, so the count is above zero.
                double n = s[0] + s[3];
                return new Pose
                {
                    Yaw = 45 * ((s[1] + s[4]) / n - (Box.X + Box.Width / 2.0)) / (Box.Width / 2.0),
                    Pitch = 45 * ((s[2] + s[5]) / n - (Box.Y + Box.Height / 2.0)) / (Box.Height / 2.0),
                    Roll = s[0] > 0 && s[3] > 0
                        ? Math.Atan2(s[5] / s[3] - s[2] / s[0], s[4] / s[3] - s[1] / s[0]) * 180 / Math.PI
                        : 0
                };
            }

            /// <summary>CENTERING: 1 minus the box centre's offset from the image centre; FACE_SIZE: box height over image height;
            /// BRIGHTNESS and CONTRAST: mean and spread of the box's luma. All 0..1.</summary>
            public double GetMetricScore(Metric metric)
            {
                switch (metric)
                {
                    case Metric.CENTERING:
                        return 1 - Math.Max(Math.Abs(Box.X + Box.Width / 2.0 - W / 2.0) / (W / 2.0),
                            Math.Abs(Box.Y + Box.Height / 2.0 - H / 2.0) / (H / 2.0));
                    case Metric.FACE_SIZE:
                        return (double)Box.Height / H;
                }
                double sum = 0, squares = 0;
                for (int y = Box.Top; y < Box.Bottom; y++)
                {
                    for (int x = Box.Left; x < Box.Right; x++)
                    {
                        int c = Px[y * W + x];
                        double luma = (0.299 * ((c >> 16) & 255) + 0.587 * ((c >> 8) & 255) + 0.114 * (c & 255)) / 255;
                        sum += luma;
                        squares += luma * luma;
                    }
                }
                int count = Box.Width * Box.Height;
                double mean = sum / count;
                return metric == Metric.BRIGHTNESS ? mean : Math.Min(1, 2 * Math.Sqrt(Math.Max(0, squares / count - mean * mean)));
            }

            /// <summary>Crops the profile's frame (multiples of the box, centred on it) and scales it; the frame's
            /// part outside the image takes the background colour. Returns -1 when the frame is empty.</summary>
            public int ConstructImage(Compliance compliance, Profile profile, double scale)
            {
                double fw = Box.Width * profile.FrameWidth, fh = Box.Height * profile.FrameHeight;
                int ow = (int)(fw * scale), oh = (int)(fh * scale);
                if (ow < 1 || oh < 1)
                {
                    return -1;
                }
                double left = Box.X + Box.Width / 2.0 - fw / 2, top = Box.Y + Box.Height / 2.0 - fh / 2;
                var outPx = new int[ow * oh];
                for (int y = 0; y < oh; y++)
                {
                    int sy = (int)Math.Floor(top + y / scale);
                    for (int x = 0; x < ow; x++)
                    {
                        int sx = (int)Math.Floor(left + x / scale);
                        outPx[y * ow + x] = sx >= 0 && sx < W && sy >= 0 && sy < H ? Px[sy * W + sx] : Bg;
                    }
                }
                _image?.Dispose();
                _image = new Bitmap(ow, oh, PixelFormat.Format32bppArgb);
                BitmapData data = _image.LockBits(new Rectangle(0, 0, ow, oh), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(outPx, 0, data.Scan0, outPx.Length);
                _image.UnlockBits(data);
                return 0;
            }

            // Relies on ConstructImage having run; the bool is taken as the caller passes it (false) and not used.
            public byte[] GetImage(ImageFormat format, bool option)
            {
                using (var stream = new MemoryStream())
                {
                    _image.Save(stream, format == ImageFormat.IMG_FMT_PNG ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
                    return stream.ToArray();
                }
            }

            public void Dispose() => _image?.Dispose();
        }

        public class Profile : IDisposable
        {
            internal double FrameWidth, FrameHeight;
            internal Metric[] Metrics;
            internal double[] Thresholds;

            public Metric[] GetMetricsList() => (Metric[])Metrics.Clone();

            public void Dispose() { }
        }

        public class Compliance : IDisposable
        {
            internal bool Compliant;

            /// <summary>1 when every profile metric met its threshold, else 0.</summary>
            public int IsCompliant() => Compliant ? 1 : 0;

            public void Dispose() { }
        }
    }
}
