// Stand-in for the named-pipe licence message server: an in-process table of started servers that answers "ping".
using System.Collections.Generic;

namespace Calbevex.BELVIZA.Licensing
{
    public static class LicenseMessageServer
    {
        public enum ApplicationType
        {
            PluginService
        }

        private static readonly HashSet<string> Started = new HashSet<string>();

        public static void StartLicenseMessageServer(ApplicationType type)
        {
            lock (Started)
            {
                Started.Add(type.ToString());
            }
        }

        /// <summary>
        /// "ack" to "ping" once the server named pipeName was started; null otherwise.
        /// </summary>
        public static string NamedPipeAction(string pipeName, string message)
        {
            lock (Started)
            {
                return message == "ping" && Started.Contains(pipeName) ? "ack" : null;
            }
        }
    }
}
