// Stand-in for the Riptide networking library, which NuGet does not serve here: only its logger,
// which the voting window's NServer initializes and its Server writes to.
using System;

namespace Riptide.Utils
{
    public static class RiptideLogger
    {
        private static Action<string> logMethod;
        private static bool includeTimestamps;
        private static string timestampFormat;

        public static void Initialize(Action<string> logMethod, bool includeTimestamps, string timestampFormat = "HH:mm:ss")
        {
            RiptideLogger.logMethod = logMethod;
            RiptideLogger.includeTimestamps = includeTimestamps;
            RiptideLogger.timestampFormat = timestampFormat;
        }

        public static void Log(string message)
        {
            if (logMethod == null)
                return;
            logMethod(includeTimestamps ? $"[{DateTime.Now.ToString(timestampFormat)}]: {message}" : message);
        }
    }
}
