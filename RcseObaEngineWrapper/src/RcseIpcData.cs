using System;

namespace RcseObaEngineWrapper
{
    // Names of the engine's messages (ITC commands).
    public static class RcseIpcData
    {
        // The engine tells the app to shut down; it is passed on even without a payload.
        public const String KRcseObaShutdownCommandName = "RcseObaShutdown";
    }
}
