using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.DevicePluginService.REST.Models;
using Calbevex.BELVIZA.Licensing;
using Calbevex.BELVIZA.Utilities;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Modules
{
    /// <summary>
    /// Provides methods to help handle REST requests.
    /// </summary>
    class V3ModuleHelper
    {
        #region Version

        /// <summary>
        /// GET v#/version
        /// Retrieves the current version of the service.
        /// </summary>
        internal static VersionModel VersionGet()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');

            var formattedVersion = string.Join(".", version, 0, 4);

            return VersionModel.Builder()
                .Description("Capture Manager REST API v3.0")
                .Message(formattedVersion)
                .Build();
        }

        #endregion

        #region Ping

        /// <summary>
        /// GET v#/ping
        /// Periodically pings the service to keep the connection alive.  Used when consumer application
        /// does not wish to manage the service.
        /// </summary>
        internal static BaseResponseModel PingGet()
        {
            return BaseResponseModel.Builder()
                .Message("ACK")
                .Build();
        }
        #endregion

        #region Plugins

        /// <summary>
        /// GET v#/plugins
        /// Retrieves the plugins available on the device.
        /// 
        /// Note: Consumer application should use this to determine the device's capabilities.  A response with an empty list
        /// should indicate that no devices are available for capture, attempting to initialize a plugin will raise an error.
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="name"></param>
        internal static List<BaseResponseModel> PluginsGet(DevType? deviceType, string name)
        {
            List<BaseResponseModel> plugins = new List<BaseResponseModel>();
            
            // Plugin detection runs on the WPF dispatcher thread, so Nancy request threads block
            // here until it finishes.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                var detectedCaptureDevices = DevicePluginServer.GetPluginManager().DetectedCaptureDevices(deviceType, name);
                // A null or empty detection result leaves the empty list, which callers read as no
                // capture device available.
                if (detectedCaptureDevices != null && detectedCaptureDevices.Count > 0)
                {
                    // Only devices whose name is in V3Module.SupportedPlugins are returned, even
                    // when more are detected.
                    plugins = new List<BaseResponseModel>(detectedCaptureDevices.Where(x => V3Module.SupportedPlugins.Contains(x.Name)).ToArray());
                }
            }));

            return plugins;
        }

        #endregion

        #region Plugin

        #region Active Plugin

        /// <summary>
        /// GET v#/plugins/active
        /// Retrieves the currently selected plugin.
        /// 
        /// Note: It is not necessary to call POST plugins/active if no changes are required to the default device.
        /// </summary>
        internal static BaseResponseModel ActivePluginGet()
        {
            // Each link in the chain is checked so a missing manager, container or plugin gives a
            // NoPlugin error model rather than a null reference.
            if (DevicePluginServer.GetPluginManager()==null || DevicePluginServer.GetPluginManager().GetPluginContainer == null || DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                return ErrorModel.Builder()
                    .Message(SR.GetString("NoPlugin"))
                    .StatusCode(null)
                    .Build();
            }

            PluginModel plugin = null;
            // The plugin model is built on the dispatcher thread because reading plugin properties
            // may touch UI-owned objects.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                plugin = PluginModel.Builder()
                    .DeviceType(DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin.DeviceType)
                    .Name(DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin.Name)
                    .Properties(DevicePluginServer.GetPluginManager().GetPluginContainer.GetPluginProperties())
                    .Build();
            }));
            
            return plugin;
        }

        /// <summary>
        /// POST v#/plugins/active
        /// Sets a plugin as the currently selected device type.  Params deviceType and name are required.  This method
        /// will automatically call stop and then initialize with the selected plugin.  Will return SUCCESS or FAIL
        /// depending on initialization.
        /// </summary>
        /// <param name="devType">Device type are as follows: DevType.Photo, DevType.Document, DevType.Signature, DevType.MagStripe, DevType.PinPad, DevType.FingerprintCapture</param>
        /// <param name="pluginName">This variable can be found inside of each plugin, property is declared as protected string Name</param>
        private static void InitializePlugin(string devType, string pluginName)
        {
            // Any previous container is stopped first so only one device is held open when a new
            // one is selected.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer != null) { DevicePluginServer.GetPluginManager().GetPluginContainer.Stop(); }

            DevicePluginServer.GetPluginManager().CaptureDevice(devType, pluginName);

            // CaptureDevice leaves a container whose plugin is null when no device matches the
            // type and name.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                throw new Exception("Plugin not found.");
            }

            // The license feature is checked only when the cache is off or the product is not yet
            // licensed; a passing check asks the main window to refresh its product keys.
            if (!LicenseCache.Enabled || !License.Licensed)
            {
                if (!License.CheckFeatureId("CMSERVER", true))
                {
                    throw new Exception(Strings.ServiceNotLicensed);
                }

                MainWindow.RefreshProductKeys = true;
            }

            // Initialize reports failure through PluginStatus rather than by throwing, so the
            // state is read back afterwards.
            DevicePluginServer.GetPluginManager().GetPluginContainer.Initialize();

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State == Status.States.Error)
            {
                throw new Exception(DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message);
            }
        }

        /// <summary>
        /// Properties are applied only after a successful initialize, and a second status check
        /// catches errors raised by setting them.
        /// </summary>
        internal static void ActivePluginPost(PluginModel plugin)
        {
            try
            {
                InitializePlugin(plugin.DeviceType.ToString(), plugin.Name);
                if(plugin.Properties != null)
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.SetPluginProperties(plugin.Properties);
                }

                if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State == Status.States.Error)
                {
                    throw new Exception(DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    
        #endregion

        #region Active Plugin - Start

        /// <summary>
        /// POST v#/plugins/active/start
        /// Activates the selected device.
        /// 
        /// Note: Stop() is automatically called when attempting to select a new device.
        /// </summary>
        private static void StartPlugin()
        {
            if (DevicePluginServer.GetPluginManager() == null || DevicePluginServer.GetPluginManager().GetPluginContainer == null || DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                throw new Exception(SR.GetString("NoPlugin"));
            }

            // Start runs on the dispatcher thread; an exception thrown inside Invoke surfaces on
            // the calling request thread.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.Start();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }));
            
            // On a start error the message is read before Stop, then the device is stopped so it
            // is not left half started.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State == Status.States.Error)
            {
                string message = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
                throw new Exception(message);
            }
        }

        internal static void ActivePluginStartPost()
        {
            StartPlugin();
        }

        #endregion

        #region Active Plugin - Preview

        /// <summary>
        /// Capture a preview from the plugin.
        /// </summary>
        /// <returns>models.Response</returns>
        private static BaseResponseModel CapturePreview()
        {
            byte[] preview = new byte[0];

            if (DevicePluginServer.GetPluginManager() == null || DevicePluginServer.GetPluginManager().GetPluginContainer == null || DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                throw new Exception(SR.GetString("NoPlugin"));
            }

            // Previews are only served while the container is in the Started state.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != Status.States.Started)
            {
                throw new Exception(SR.GetString("PluginNotStarted"));
            }

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage != null)
            {
                using (System.IO.MemoryStream m = new System.IO.MemoryStream())
                {
                    // The current output image is encoded as JPEG; with no image the preview stays
                    // empty and maps to a null Image.
                    DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Save(m, System.Drawing.Imaging.ImageFormat.Jpeg);
                    m.Close();
                    preview = m.ToArray();
                }
            }

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State != Status.States.Error)
            {
                ResponseModel response = ResponseModel.Builder()
                    .Message(null)
                    .Image(preview == null || preview.Length == 0 ? null : Convert.ToBase64String(preview))
                    .Data(null)
                    .Build();

                // A preview with neither image nor data is reported as an error rather than an
                // empty success.
                if(response.Image == null && response.Data == null)
                {
                    throw new Exception("Method Not Allowed.");
                }

                return response;
            }
            else
            {
                // The error message is taken before Stop so the client still receives the reason
                // after the device is released.
                string message = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
                throw new Exception(message);
            }
        }

        /// <summary>
        /// GET v#/plugins/active/preview
        /// Retrieves a preview image while the device is activated.
        /// 
        /// Note: You may poll this method on a timer if you need to provide the user feedback during an interactive capture.
        /// </summary>
        internal static BaseResponseModel ActivePluginPreviewGet()
        {
            return CapturePreview();
        }

        #endregion

        #region Active Plugin - Capture

        /// <summary>
        /// Capture from the plugin
        /// </summary>
        /// <returns>models.Response</returns>
        private static BaseResponseModel Capture()
        {
            if (DevicePluginServer.GetPluginManager() == null || DevicePluginServer.GetPluginManager().GetPluginContainer == null || DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin == null)
            {
                throw new Exception(SR.GetString("NoPlugin"));
            }

            // Document containers capture on the dispatcher thread; all other containers capture
            // on the request thread.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.GetType().Name.Equals("Document"))
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.Capture();
                }));
            }
            else
            {
                DevicePluginServer.GetPluginManager().GetPluginContainer.Capture();
            }
            
            byte[] captured = new byte[0];
            AwareAnalysisResult awareData = new AwareAnalysisResult();

            if (DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage != null)
            {
                using (System.IO.MemoryStream m = new System.IO.MemoryStream())
                {
                    DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage.Save(m, System.Drawing.Imaging.ImageFormat.Jpeg);
                    m.Close();
                    captured = m.ToArray();
                }
            }

            // Capture success is signalled by the Ready state; any other state is treated as a
            // failure and the device is stopped.
            if (DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.State == Status.States.Ready)
            {
                DevType devType = DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin.DeviceType;
                switch (devType)
                {
                    // Fingerprint captures return a generated template in Data and no Image.
                    case DevType.FingerprintCapture:
                        return ResponseModel.Builder()
                            .Image(null)
                            .Data(Convert.ToBase64String(GetTemplate(DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImage as System.Drawing.Bitmap)))
                            .Message("SUCCESS")
                            .Build();
                    case DevType.Document:
                        // The Snapshell document plugin supplies its own image set through
                        // OutputImages instead of the JPEG-encoded capture.
                        if (DevicePluginServer.GetPluginManager().GetPluginContainer.GetPlugin.Name == "Snapshell")
                        {
                            return ResponseModel.Builder()
                                .Image(DevicePluginServer.GetPluginManager().GetPluginContainer.OutputImages)
                                .Data(DevicePluginServer.GetPluginManager().GetPluginContainer.OutputData)
                                .Message("SUCCESS")
                                .Build();
                        }
                        else
                        {
                            return ResponseModel.Builder()
                                .Image(Convert.ToBase64String(captured))
                                .Data(DevicePluginServer.GetPluginManager().GetPluginContainer.OutputData)
                                .Message("SUCCESS")
                                .Build();
                        }
                    default:
                        return ResponseModel.Builder()
                            .Image(Convert.ToBase64String(captured))
                            .Data(DevicePluginServer.GetPluginManager().GetPluginContainer.OutputData)
                            .Message("SUCCESS")
                            .Build();
                }
            }
            else
            {
                string message = DevicePluginServer.GetPluginManager().GetPluginContainer.PluginStatus.Message;
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();

                throw new Exception(message);
            }
        }

        /// <summary>
        /// Images below 500 dpi horizontally are tagged as 500 by 500 dpi before encoding as BMP
        /// for template generation; this changes only the resolution metadata, not the pixels.
        /// </summary>
        private static byte[] GetTemplate(System.Drawing.Bitmap bitmap)
        {
            const int MinHorizontalResolution = 500;
            const int MinVerticalResolution = 500;
            if (bitmap.HorizontalResolution < MinHorizontalResolution)
            {
                bitmap.SetResolution(MinHorizontalResolution, MinVerticalResolution);
            }

            byte[] image = null;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                image = ms.ToArray();
            }

            IDSTemplate ids = new IDSTemplate();
            return ids.GenerateTemplate(image);
        }
        
        /// <summary>
        /// POST v#/plugins/active/capture
        /// Verify's that an image has been captured and stored in memory.
        /// </summary>
        internal static BaseResponseModel ActivePluginCapturePost()
        {
            return Capture();
        }

        #endregion

        #region Active Plugin - Stop

        /// <summary>
        /// POST v#/plugins/active/stop
        /// Deactivates the selected device.
        /// </summary>
        internal static void ActivePluginStopPost()
        {
            // Stop errors are swallowed so this endpoint and the quick-capture cleanup never fail
            // on stop.
            try
            {
                DevicePluginServer.GetPluginManager().GetPluginContainer.Stop();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #endregion

        #region Quick Capture

        /// <summary>
        /// POST v#/plugins/capture/
        /// Convenience method to quickly capture from the specificed plugin.  Params deviceType and name are required.
        /// This method will automatically call plugins/active/stop prior to returning a result.
        /// </summary>
        /// <param name="plugin"></param>
        internal static BaseResponseModel CapturePost(PluginModel plugin)
        {
            // Select, start and capture run in order; the finally block stops the device whether
            // the capture succeeds or throws.
            try
            {
                ActivePluginPost(plugin);

                ActivePluginStartPost();

                return ActivePluginCapturePost();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                ActivePluginStopPost();
            }
        }

        #endregion
    }
}
