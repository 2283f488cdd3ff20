// Stand-in for the core plugin loader and global paths: plugins are the device classes of this assembly.
using System;
using System.IO;
using System.Linq;
using Calbevex.BELVIZA.DCCI.Device.Api;

namespace Calbevex.BELVIZA.Core
{
    public static class Plugins
    {
        /// <summary>
        /// A fresh instance of every concrete ICaptureDevice of this assembly that has a parameterless constructor.
        /// </summary>
        public static ICaptureDevice[] GetDevicePluginsWOCaching()
        {
            return typeof(Plugins).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(ICaptureDevice).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (ICaptureDevice)Activator.CreateInstance(t))
                .ToArray();
        }

        public static ICaptureDevice[] GetDevicePluginsWOCaching(DevType type)
        {
            return GetDevicePluginsWOCaching().Where(d => d.DeviceType == type).ToArray();
        }
    }

    public static class Globals
    {
        /// <summary>
        /// The "Configs" folder beside the program.
        /// </summary>
        public static string ConfigsFolderPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configs"); }
        }
    }
}
