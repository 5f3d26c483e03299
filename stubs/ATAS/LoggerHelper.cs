// Stand-in for the ATAS host's log: each entry is one line on standard error.

using System;

namespace Utils.Common.Logging
{
    public static class LoggerHelper
    {
        public static void LogInfo(object source, string message) => Write("INFO", source, message);

        public static void LogError(object source, string message) => Write("ERROR", source, message);

        private static void Write(string level, object source, string message)
            => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} [{source?.GetType().Name}] {message}");
    }
}
