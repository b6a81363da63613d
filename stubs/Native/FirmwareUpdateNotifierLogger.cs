// Stand-in: the firmware update notifier's native ETW logger (FirmwareUpdateNotifierLogger.CEtwLogging); its events go to standard error.
using System;

namespace FirmwareUpdateNotifierLogger
{
    public sealed class CEtwLogging
    {
        private static readonly CEtwLogging instance = new CEtwLogging();

        public static CEtwLogging Instance()
        {
            return instance;
        }

        public void ObaInfo(string message)
        {
            Console.Error.WriteLine("ETW info: " + message);
        }

        public void ObaError(string message)
        {
            Console.Error.WriteLine("ETW error: " + message);
        }

        public void MemStats()
        {
            Console.Error.WriteLine("ETW memory: " + GC.GetTotalMemory(false) + " bytes managed");
        }
    }
}
