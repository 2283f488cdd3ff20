using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Calbevex.BELVIZA.Core;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.DevicePluginService;
using Calbevex.BELVIZA.DevicePluginService.REST.Models;
using Xunit;
using LocalLang = Calbevex.BELVIZA.i10n.LocalLanguages.LocalLang;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DevicePluginService.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// The container class named after the device type, over the plugin Core.Plugins returns for it,
        /// as DevicePluginManager builds it, reading the given file.
        /// </summary>
        internal static DevicePluginContainer Open(DevType type, string pluginName, string inputFile)
        {
            ICaptureDevice plugin = Plugins.GetDevicePluginsWOCaching(type).Single(p => p.Name == pluginName);
            Type containerType = typeof(DevicePluginContainer).Assembly.GetType("Calbevex.BELVIZA.DevicePluginService." + type);
            var container = (DevicePluginContainer)Activator.CreateInstance(containerType, plugin);
            container.SetPluginProperties(new Dictionary<string, string> { { "InputFile", inputFile } });
            return container;
        }

        internal static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        [Theory]
        [InlineData(DevType.Photo, "Photograph from File")]
        [InlineData(DevType.Document, "Document from File")]
        [InlineData(DevType.Signature, "Signature from File")]
        [InlineData(DevType.FingerprintCapture, "Demo Finger Capture")]
        public void ImageDeviceCapturesTheImageOfItsFile(DevType type, string pluginName)
        {
            string file = TempFile(".png");
            using (var drawn = new Bitmap(40, 30))
            {
                using (Graphics g = Graphics.FromImage(drawn))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Red, 5, 5, 10, 10);
                }
                drawn.Save(file, ImageFormat.Png);
            }
            DevicePluginContainer container = Open(type, pluginName, file);

            container.Initialize();
            Assert.Equal(Status.States.Initialized, container.PluginStatus.State);
            container.Start();
            Assert.Equal(Status.States.Started, container.PluginStatus.State);
            container.Capture();
            Assert.Equal(Status.States.Ready, container.PluginStatus.State);
            using (var captured = (Bitmap)container.OutputImage)
            {
                Assert.Equal(new Size(40, 30), captured.Size);
                Assert.Equal(Color.Red.ToArgb(), captured.GetPixel(8, 8).ToArgb());
                Assert.Equal(Color.White.ToArgb(), captured.GetPixel(30, 20).ToArgb());
            }
            container.Stop();
            Assert.Null(container.GetPlugin);
        }

        [Theory]
        [InlineData(DevType.PinPad, "Pin from File", "4321")]
        [InlineData(DevType.MagStripe, "MagStripe from File", "%B4000000000000002^DOE/JANE^2812?")]
        public void TextDeviceCapturesTheTextOfItsFile(DevType type, string pluginName, string text)
        {
            string file = TempFile(".txt");
            File.WriteAllText(file, text);
            DevicePluginContainer container = Open(type, pluginName, file);

            container.Initialize();
            container.Start();
            Assert.Equal(Status.States.Started, container.PluginStatus.State);
            container.Capture();
            Assert.Equal(Status.States.Ready, container.PluginStatus.State);
            Assert.Equal(text, container.OutputData);
            container.Stop();
            Assert.Null(container.GetPlugin);
        }

        [Fact]
        public void AnUnreadableFileLeavesTheContainerInErrorWithTheReason()
        {
            string missing = TempFile(".png");
            DevicePluginContainer container = Open(DevType.Photo, "Photograph from File", missing);

            container.Initialize();
            container.Start();

            Assert.Equal(Status.States.Error, container.PluginStatus.State);
            Assert.Contains(Path.GetFileName(missing), container.PluginStatus.Message);
            Assert.Null(container.OutputImage);
        }

        [Fact]
        public void FingerprintCaptureTimesOutWhenNoFingerArrives()
        {
            DevicePluginContainer container = Open(DevType.FingerprintCapture, "Demo Finger Capture", TempFile(".png"));
            ICaptureDevice plugin = container.GetPlugin;

            container.Initialize();
            container.Start();
            container.Capture();

            Assert.Equal(Status.States.Error, container.PluginStatus.State);
            Assert.Equal(LocalLang.FingerTimeout, container.PluginStatus.Message);
            Assert.Null(container.GetPlugin);
            Assert.NotEqual(Status.States.Capturing, plugin.State);
        }

        [Fact]
        public void PluginPropertiesAreSetAndReadInBothForms()
        {
            DevicePluginContainer container = Open(DevType.Photo, "Photograph from File", "/first.png");
            Assert.Equal("/first.png", container.GetPluginProperties()["InputFile"]);

            // The TCP form skips a name the plugin does not have.
            container.setPluginProperties("Unknown:1,InputFile:/second.png");
            Assert.Equal("InputFile:/second.png", container.getPluginProperties());

            container.SetPluginProperties(new List<PropertyModel> { PropertyModel.Builder().Name("inputfile").Value("/third.png").Build() });
            PropertyModel property = Assert.Single(container.GetPluginPropertyModel());
            Assert.Equal("InputFile", property.Name);
            Assert.Equal("/third.png", property.Value);
        }
    }
}
