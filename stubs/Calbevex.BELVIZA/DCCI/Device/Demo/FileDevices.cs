// Stand-in for the device plugins: one file-backed device per device type; no real device is rebuilt.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Calbevex.BELVIZA.DCCI.Device.Api;

namespace Calbevex.BELVIZA.DCCI.Device.Demo
{
    public class PhotoFromFile : FileDevice
    {
        public PhotoFromFile() : base("Photograph from File", DevType.Photo, "photo.jpg", Result.DataTypes.Image, true)
        {
        }
    }

    public class DocumentFromFile : FileDevice
    {
        public DocumentFromFile() : base("Document from File", DevType.Document, "document.jpg", Result.DataTypes.Image, true)
        {
        }
    }

    public class SignatureFromFile : FileDevice
    {
        public SignatureFromFile() : base("Signature from File", DevType.Signature, "signature.png", Result.DataTypes.DeviceImageInfo, true)
        {
        }
    }

    public class PinFromFile : FileDevice
    {
        public PinFromFile() : base("Pin from File", DevType.PinPad, "pin.txt", Result.DataTypes.Text, false)
        {
        }
    }

    public class MagStripeFromFile : FileDevice
    {
        public MagStripeFromFile() : base("MagStripe from File", DevType.MagStripe, "magstripe.txt", Result.DataTypes.Text, false)
        {
        }
    }

    /// <summary>
    /// Capture returns at once; a background thread waits for the file as a sensor waits for a finger.
    /// </summary>
    public class DemoFingerCapture : FileDevice
    {
        private readonly object _sync = new object();
        private CancellationTokenSource _wait;

        public DemoFingerCapture() : base("Demo Finger Capture", DevType.FingerprintCapture, "finger.bmp", Result.DataTypes.Image, false)
        {
        }

        public override void Capture(Dictionary<string, object> customState)
        {
            var wait = new CancellationTokenSource();
            _wait = wait;
            Report(Status.States.Capturing, null);
            Task.Run(() => WaitForFinger(wait.Token));
        }

        /// <summary>
        /// Ends the wait for a finger.
        /// </summary>
        public override void Stop()
        {
            lock (_sync)
            {
                _wait?.Cancel();
                base.Stop();
            }
        }

        private void WaitForFinger(CancellationToken stop)
        {
            while (!File.Exists(InputFile))
            {
                if (stop.WaitHandle.WaitOne(200))
                {
                    return;
                }
            }
            // Under the lock so a Stop cannot come between the check and the delivery.
            lock (_sync)
            {
                if (!stop.IsCancellationRequested)
                {
                    Deliver();
                }
            }
        }
    }
}
