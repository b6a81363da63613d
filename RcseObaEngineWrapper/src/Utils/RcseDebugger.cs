/*
 * Log, Log(String) and LogWhen all route through Write. Write looks two stack frames up to find
 * the method that called them, then prints "RCSE", that method's type and name, and the message.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RcseObaEngineWrapper.Utils
{
    // The wrapper's debug output: the calling method's name with a message, or where it is entered
    // and left.
    internal static class RcseDebugger
    {
        public enum LogTiming
        {
            Enter,
            Exit
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log()
        {
            Write(String.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(String message)
        {
            Write(message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWhen(LogTiming timing)
        {
            Write(timing.ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Write(String message)
        {
            // Frame 0 is Write and frame 1 is the public Log method, so frame 2 is its caller.
            // NoInlining on these methods keeps that count from shifting. If no method is found,
            // only the prefix and the message are printed.
            MethodBase caller = new StackFrame(2).GetMethod();
            Debug.WriteLine("RCSE " + (caller == null ? "" : caller.DeclaringType.Name + "." + caller.Name) + " " + message);
        }
    }
}
