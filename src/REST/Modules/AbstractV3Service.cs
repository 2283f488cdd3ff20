/*
 * Adapts the context-taking V3Service methods to subclasses that need no request context: each
 * public virtual method drops its NancyContext argument and calls the protected abstract overload
 * of the same name with the remaining arguments. A subclass implements only the context-free
 * overloads. Overriding a public method instead lets a subclass read the context, but then its
 * abstract counterpart is no longer called through that path.
 */
#pragma warning disable 1591

using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.DevicePluginService.REST.Models;
using Nancy;
using System.Collections.Generic;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Modules
{
    public abstract class AbstractV3Service : V3Service
    {
        /// <summary>
        /// The context is ignored here, and the subclass result is returned unchanged, so any error
        /// model it builds reaches the caller as is.
        /// </summary>
        public virtual BaseResponseModel ActivePluginCapturePost(NancyContext context)
        {
            return ActivePluginCapturePost();
        }

        protected abstract BaseResponseModel ActivePluginCapturePost();

        public virtual BaseResponseModel ActivePluginGet(NancyContext context)
        {
            return ActivePluginGet();
        }

        protected abstract BaseResponseModel ActivePluginGet();

        public virtual void ActivePluginPost(NancyContext context, BaseResponseModel plugin)
        {
            ActivePluginPost(plugin);
        }

        protected abstract void ActivePluginPost(BaseResponseModel plugin);

        public virtual BaseResponseModel ActivePluginPreviewGet(NancyContext context)
        {
            return ActivePluginPreviewGet();
        }

        protected abstract BaseResponseModel ActivePluginPreviewGet();

        public virtual void ActivePluginStartPost(NancyContext context)
        {
            ActivePluginStartPost();
        }

        protected abstract void ActivePluginStartPost();

        public virtual void ActivePluginStopPost(NancyContext context)
        {
            ActivePluginStopPost();
        }

        protected abstract void ActivePluginStopPost();

        public virtual BaseResponseModel CapturePost(NancyContext context, BaseResponseModel plugin)
        {
            return CapturePost(plugin);
        }

        protected abstract BaseResponseModel CapturePost(BaseResponseModel plugin);

        public virtual BaseResponseModel PingGet(NancyContext context)
        {
            return PingGet();
        }

        protected abstract BaseResponseModel PingGet();

        /// <summary>
        /// Both filters pass through as received, including null for an absent deviceType or name;
        /// how null is treated is up to the subclass.
        /// </summary>
        public virtual List<BaseResponseModel> PluginsGet(NancyContext context, DevType? deviceType, string name)
        {
            return PluginsGet(deviceType, name);
        }

        protected abstract List<BaseResponseModel> PluginsGet(DevType? deviceType, string name);

        public virtual BaseResponseModel VersionGet(NancyContext context)
        {
            return VersionGet();
        }

        protected abstract BaseResponseModel VersionGet();
    }
}
