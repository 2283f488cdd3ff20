using System;
using System.Windows;
using Nancy.Hosting.Self;
using Calbevex.BELVIZA.DevicePluginService.REST.Modules;

namespace Calbevex.BELVIZA.DevicePluginService.REST
{
    /// <summary>
    /// A bootstrap for the Nancy framework.
    ///
    /// This class starts a server listening on a specified URL and provides functionality that can
    /// be executed via HTTP.
    /// </summary>
    class RESTService
    {
        /// <summary>
        /// One host per process; Stop assumes Start has already created it.
        /// </summary>
        private static NancyHost host;

        /// <summary>
        /// Entry point for the service bootstrap.
        /// </summary>
        public static void Start(Uri uri, MainWindow mainWindow)
        {
            // The window is handed to the Nancy module before the host starts so the first request
            // can already reach it.
            DevicePluginModule._mainWindowInstance = mainWindow;

            host = new NancyHost(uri);
            host.Start();
        }

        public static void Stop()
        {
            // Calling Stop before Start throws because host is still null.
            host.Stop();
            host.Dispose();
        }
    }
}
