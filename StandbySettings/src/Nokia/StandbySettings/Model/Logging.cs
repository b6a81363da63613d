/*
 * Static front for diagnostic logging that writes to the CETWLogging instance; the error variants
 * also forward to AppAnalytics, which records them only once its session handle exists.
 */
using System;
using GlanceWinPRT;

namespace Nokia.StandbySettings.Model
{
    public static class Logging
    {
        public static void LogInfo(string info)
        {
            CETWLogging.Instance().LogInfo(info);
        }

        public static void LogWarning(string warning)
        {
            CETWLogging.Instance().LogWarning(warning);
        }

        public static void LogError(string error)
        {
            AppAnalytics.Instance.LogError(error);
            CETWLogging.Instance().LogError(error);
        }
        
        public static void LogError(string error, Exception exception)
        {
            // Called before the text is extended, so analytics gets the bare message with the
            // exception fields kept separate.
            AppAnalytics.Instance.LogException(error, exception);

            if (exception != null)
            {
                // A zero HResult is left out; for example, "Save failed" with HResult -5 and
                // message "Denied" becomes "Save failed HResult:-5 Message:Denied".
                if (exception.HResult != default(int))
                {
                    error += " HResult:" + exception.HResult.ToString();
                }
                if (!string.IsNullOrWhiteSpace(exception.Message))
                {
                    error += " Message:" + exception.Message;
                }
            }
            CETWLogging.Instance().LogError(error);
        }
    }
}
