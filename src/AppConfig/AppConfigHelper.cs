using System.Configuration;

namespace Calbevex.BELVIZA.DevicePluginService.AppConfig
{
    /// <summary>
    /// Reads the service settings from the appSettings of the program's config file.
    /// </summary>
    public static class AppConfigHelper
    {
        /// <summary>
        /// The licence mode, for example MA or LSA.
        /// </summary>
        public static string GetLicenseMode()
        {
            return ConfigurationManager.AppSettings["licenseMode"];
        }

        /// <summary>
        /// The base address the REST service listens on.
        /// </summary>
        public static string GetBaseAddressString()
        {
            return ConfigurationManager.AppSettings["baseAddress"];
        }
    }
}
