// ReSharper disable InconsistentNaming

using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.DevicePluginService.REST.Models;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Modules
{
    using Nancy;
    using System.Collections.Generic;


    /// <summary>
    /// Contract for the REST request handlers; every member receives the NancyContext of the
    /// request being served.
    /// </summary>
    public interface V3Service
    {
        /// <summary>
        /// Returns a list of models; deviceType is nullable, so a request can leave it out.
        /// </summary>
        List<BaseResponseModel> PluginsGet(NancyContext context, DevType? deviceType, string name);

        BaseResponseModel CapturePost(NancyContext context, BaseResponseModel plugin);

        BaseResponseModel ActivePluginGet(NancyContext context);


        /// <summary>
        /// Members returning void, such as this one, give the caller no response model.
        /// </summary>
        void ActivePluginPost(NancyContext context, BaseResponseModel plugin);

        BaseResponseModel ActivePluginCapturePost(NancyContext context);

        BaseResponseModel ActivePluginPreviewGet(NancyContext context);

        void ActivePluginStopPost(NancyContext context);

        void ActivePluginStartPost(NancyContext context);

        BaseResponseModel PingGet(NancyContext context);

        BaseResponseModel VersionGet(NancyContext context);
    }

}
