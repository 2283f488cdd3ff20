/*
 * Drives DevicePluginContainer subclasses through Initialize, Start, Capture and Stop. They run
 * over the file-reading plugins that Core.Plugins lists and over a scripted plugin whose reported
 * states the test chooses. The tests check PluginStatus, the captured image or text, and that the
 * container drops its plugin (GetPlugin becomes null) on Stop or after a failure. Containers are
 * made by reflection from the DevType name, so each type tested needs a class of that name in the
 * service namespace. The assembly attribute runs all tests one at a time. Other test classes use
 * shared process state, such as the fixed port 9911 and the static License.LicenseMode.
 */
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
            // Single fails the test if no plugin, or more than one, has the given name.
            ICaptureDevice plugin = Plugins.GetDevicePluginsWOCaching(type).Single(p => p.Name == pluginName);
            DevicePluginContainer container = Container(type, plugin);
            // InputFile is the property the file-based plugins read their image or text from.
            container.SetPluginProperties(new Dictionary<string, string> { { "InputFile", inputFile } });
            return container;
        }

        private static DevicePluginContainer Container(DevType type, ICaptureDevice plugin)
        {
            // For example, DevType.PinPad gives the name
            // Calbevex.BELVIZA.DevicePluginService.PinPad. If no such class exists, GetType
            // returns null and CreateInstance then throws.
            Type containerType = typeof(DevicePluginContainer).Assembly.GetType("Calbevex.BELVIZA.DevicePluginService." + type);
            return (DevicePluginContainer)Activator.CreateInstance(containerType, plugin);
        }

        /// <summary>
        /// A plugin that reports the given state when started and, once capturing, never finishes.
        /// </summary>
        private class ScriptedDevice : ICaptureDevice
        {
            /// <summary>
            /// Chosen by the test: Error makes Start fail, and Started lets the test go on to a
            /// capture.
            /// </summary>
            private readonly Status.States _startState;

            public ScriptedDevice(Status.States startState)
            {
                _startState = startState;
            }

            public string Name => "Scripted";
            public DevType DeviceType => DevType.Photo;
            public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
            public Status.States State { get; set; }
            public string Error { get; set; }
            public statusDelegate StatusDelegate { get; set; }
            public previewResultDelegate PreviewResultDelegate { get; set; }
            public capturedResultDelegate CapturedResultDelegate { get; set; }
            public bool Terminated { get; private set; }

            public void Initialize(Dictionary<string, object> parameters) => Report(Status.States.Initialized);
            public void Start() => Report(_startState);
            /// <summary>
            /// Capture only ever reports Capturing and never Ready, so a container waiting for the
            /// result has to give up on its own.
            /// </summary>
            public void Capture(Dictionary<string, object> customState) => Report(Status.States.Capturing);
            public void Stop() { }
            /// <summary>
            /// Records whether the container released the plugin; the failure tests assert it.
            /// </summary>
            public void Terminate() => Terminated = true;

            private void Report(Status.States state)
            {
                State = state;
                // The container must set StatusDelegate before Initialize, because it is called
                // here directly. The message text "reported Error" is what the PinPad test expects
                // to find in PluginStatus.
                StatusDelegate(new Status(state, "reported " + state, null, "FF"));
            }
        }

        internal static string TempFile(string extension)
        {
            // A GUID in N format (32 hex digits, no hyphens) gives each call its own name. Nothing
            // is created here, and the tests that need a missing file rely on that.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        [Theory]
        [InlineData(DevType.Photo, "Photograph from File")]
        [InlineData(DevType.Document, "Document from File")]
        [InlineData(DevType.Signature, "Signature from File")]
        [InlineData(DevType.FingerprintCapture, "Demo Finger Capture")]
        public void ImageDeviceCapturesTheImageOfItsFile(DevType type, string pluginName)
        {
            // The 40 x 30 image is white with a red square from (5,5) to (15,15). Pixel (8,8) lies
            // inside the square and (30,20) outside it. PNG keeps exact colours, so the ARGB
            // values can be compared directly.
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

            // Each step is checked in turn: Initialize leads to Initialized, Start to Started and
            // Capture to Ready.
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
            // Stop releases the plugin, so the container holds none afterwards.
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
            // The captured text must equal the file's contents character for character, including
            // the MagStripe separators.
            Assert.Equal(text, container.OutputData);
            container.Stop();
            Assert.Null(container.GetPlugin);
        }

        [Fact]
        public void AnUnreadableFileLeavesTheContainerInErrorWithTheReason()
        {
            // This path is never written, so the plugin cannot read it.
            string missing = TempFile(".png");
            DevicePluginContainer container = Open(DevType.Photo, "Photograph from File", missing);

            container.Initialize();
            container.Start();

            // The state is checked after Start with no Capture call, so the read failure already
            // shows by then and its message names the file.
            Assert.Equal(Status.States.Error, container.PluginStatus.State);
            Assert.Contains(Path.GetFileName(missing), container.PluginStatus.Message);
            Assert.Null(container.OutputImage);
        }

        [Fact]
        public void APinPadThatReportsAnErrorWhileStartingIsStoppedAndReleased()
        {
            var plugin = new ScriptedDevice(Status.States.Error);
            DevicePluginContainer container = Container(DevType.PinPad, plugin);

            container.Initialize();
            container.Start();

            Assert.Equal(Status.States.Error, container.PluginStatus.State);
            Assert.Equal("reported Error", container.PluginStatus.Message);
            // On an Error status during Start, the container both drops the plugin and calls its
            // Terminate.
            Assert.Null(container.GetPlugin);
            Assert.True(plugin.Terminated);
        }

        [Fact]
        public void APhotoCaptureThatNeverEndsTimesOut()
        {
            var plugin = new ScriptedDevice(Status.States.Started);
            DevicePluginContainer container = Container(DevType.Photo, plugin);
            container.Initialize();
            container.Start();

            // Capture runs on a task and the test waits at most 20 seconds. A container that waits
            // forever fails the test instead of hanging it, so the container's own timeout must be
            // shorter than that.
            Assert.True(System.Threading.Tasks.Task.Run(() => container.Capture()).Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(Status.States.Error, container.PluginStatus.State);
            Assert.Null(container.GetPlugin);
            Assert.True(plugin.Terminated);
        }

        [Fact]
        public void FingerprintCaptureTimesOutWhenNoFingerArrives()
        {
            // The input file does not exist, so the demo plugin never gets a finger and the
            // capture ends on FingerTimeout.
            DevicePluginContainer container = Open(DevType.FingerprintCapture, "Demo Finger Capture", TempFile(".png"));
            // The plugin is kept before the calls because GetPlugin is null once the capture
            // fails. The test then checks that the plugin has left the Capturing state.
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
            // The text form is comma-separated Name:value pairs. Only InputFile is listed back,
            // with its new value.
            Assert.Equal("InputFile:/second.png", container.getPluginProperties());

            // The name is given in lower case but read back as InputFile, so names match without
            // regard to case and the plugin's spelling is kept.
            container.SetPluginProperties(new List<PropertyModel> { PropertyModel.Builder().Name("inputfile").Value("/third.png").Build() });
            PropertyModel property = Assert.Single(container.GetPluginPropertyModel());
            Assert.Equal("InputFile", property.Name);
            Assert.Equal("/third.png", property.Value);

            // With no plugin left, the model is null and the failure is in the status.
            container.Stop();
            Assert.Null(container.GetPluginPropertyModel());
            // Asking for the model with no plugin also puts the container in the Error state.
            Assert.Equal(Status.States.Error, container.PluginStatus.State);
        }
    }
}
