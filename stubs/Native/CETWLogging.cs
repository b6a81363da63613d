// Stand-in: the native ETW logger GlanceWinPRT.CETWLogging; its events go to standard error.
using System;

namespace GlanceWinPRT
{
    public sealed class CETWLogging
    {
        private static readonly CETWLogging instance = new CETWLogging();

        public static CETWLogging Instance()
        {
            return instance;
        }

        public void LogInfo(string message)
        {
            Console.Error.WriteLine("ETW info: " + message);
        }

        public void LogWarning(string message)
        {
            Console.Error.WriteLine("ETW warning: " + message);
        }

        public void LogError(string message)
        {
            Console.Error.WriteLine("ETW error: " + message);
        }
    }
}
