/*
 * Implements each abstract v3 service endpoint by forwarding it to the matching static method of
 * V3ModuleHelper, so all device handling, dispatcher use and error raising happen in the helper.
 * Only the two endpoints that take a request body do anything more: they cast the
 * BaseResponseModel they receive to PluginModel before forwarding.
 */
using Calbevex.BELVIZA.DevicePluginService.REST.Models;
using System;
using System.Collections.Generic;
using Calbevex.BELVIZA.DCCI.Device.Api;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Modules
{
    public class V3ServiceImpl : AbstractV3Service
    {
        #region Version

        protected override BaseResponseModel VersionGet()
        {
            return V3ModuleHelper.VersionGet();
        }

        #endregion

        #region Ping

        protected override BaseResponseModel PingGet()
        {
            return V3ModuleHelper.PingGet();
        }

        #endregion

        #region Plugins

        /// <summary>
        /// The helper asks the plugin manager on the UI dispatcher, keeps only names listed in
        /// V3Module.SupportedPlugins and returns an empty list when nothing is detected.
        /// </summary>
        protected override List<BaseResponseModel> PluginsGet(DevType? deviceType, string name)
        {
            return V3ModuleHelper.PluginsGet(deviceType, name);
        }

        #endregion

        #region Plugin

        #region Active Plugin

        /// <summary>
        /// Returns an ErrorModel with the NoPlugin message instead of a PluginModel when no
        /// manager, container or plugin is present.
        /// </summary>
        protected override BaseResponseModel ActivePluginGet()
        {
            return V3ModuleHelper.ActivePluginGet();
        }

        protected override void ActivePluginPost(BaseResponseModel plugin)
        {
            // The cast throws InvalidCastException for a body that is not a PluginModel; a null
            // body passes through as null.
            V3ModuleHelper.ActivePluginPost((PluginModel)plugin);
        }

        #endregion

        #region Active Plugin - Start
        protected override void ActivePluginStartPost()
        {
            V3ModuleHelper.ActivePluginStartPost();
        }

        #endregion

        #region Active Plugin - Preview
        
        protected override BaseResponseModel ActivePluginPreviewGet()
        {
            return V3ModuleHelper.ActivePluginPreviewGet();
        }
        
        #endregion

        #region Active Plugin - Capture
        /// <summary>
        /// Capture from the plugin
        /// </summary>
        /// <returns>models.Response</returns>

        protected override BaseResponseModel ActivePluginCapturePost()
        {
            return V3ModuleHelper.ActivePluginCapturePost();
        }
        #endregion

        #region Active Plugin - Stop
        
        /// <summary>
        /// Any exception from stopping the container is swallowed by the helper, so this endpoint
        /// never reports a failure.
        /// </summary>
        protected override void ActivePluginStopPost()
        {
            V3ModuleHelper.ActivePluginStopPost();
        }

        #endregion

        #endregion

        #region Quick Capture

        protected override BaseResponseModel CapturePost(BaseResponseModel plugin)
        {
            // The helper selects, starts and captures in that order and stops the container in a
            // finally block, so the device is stopped whether or not the capture succeeded.
            return V3ModuleHelper.CapturePost((PluginModel)plugin);
        }

        #endregion
    }
}
