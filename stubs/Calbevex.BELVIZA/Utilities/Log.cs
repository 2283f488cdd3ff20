// Stand-in for the logging utility: appends timestamped lines to log.txt beside the program.
using System;
using System.IO;

namespace Calbevex.BELVIZA.Utilities
{
    public static class Log
    {
        private static readonly object Sync = new object();
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");

        public static void WriteInformation(string message)
        {
            Write("INFO", message);
        }

        public static void WriteWarning(string message)
        {
            Write("WARNING", message);
        }

        public static void WriteError(string message)
        {
            Write("ERROR", message);
        }

        public static void WriteError(Exception exception)
        {
            Write("ERROR", exception);
        }

        private static void Write(string level, object entry)
        {
            try
            {
                lock (Sync)
                {
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {entry}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // Logging never breaks the caller.
            }
        }
    }
}
