// Stand-in: the analytics service (Nokia.Analytics): handles whose session, user activity and errors go to a log (AnalyticsHandle.Sent, and standard error) in place of the server.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nokia.Analytics
{
    public enum AnalyticsConsentStatus { NotAsked, Granted, Denied }

    public class AnalyticsCustomParameters : Dictionary<string, object>
    {
        public override string ToString()
        {
            return string.Join(", ", this.Select(p => p.Key + "=" + p.Value));
        }
    }

    /// <summary>The status of a finished send (the service sends at once here).</summary>
    public class AnalyticsSendStatusArgs : EventArgs
    {
    }

    public class AnalyticsPrivacyInfo
    {
        public AnalyticsConsentStatus ApplicationSpecificConsent { get; set; }
    }

    public class AnalyticsConfiguration
    {
        public int MinimumBundleSize { get; set; }
        public string ApplicationLanguage { get; set; }
    }

    public class AnalyticsSession
    {
        private readonly AnalyticsHandle handle;

        internal AnalyticsSession(AnalyticsHandle handle) { this.handle = handle; }

        public void Start(string screen) { handle.Send(screen, "session start"); }

        public void Stop(string screen) { handle.Send(screen, "session stop"); }
    }

    public class AnalyticsLogging
    {
        private readonly AnalyticsHandle handle;

        internal AnalyticsLogging(AnalyticsHandle handle) { this.handle = handle; }

        public void LogUserActivity(string screen, string activity) { handle.Send(screen, "user activity " + activity); }

        public void LogError(string screen, string error, AnalyticsCustomParameters parameters)
        {
            handle.Send(screen, "error " + error + " (" + parameters + ")");
        }
    }

    public class AnalyticsHandle
    {
        /// <summary>What the service would send, one "app | screen | what" line each, in order.</summary>
        public static readonly List<string> Sent = new List<string>();

        private static readonly object Gate = new object();
        private static string lastApplication;

        public string ApplicationName { get; private set; }
        public string ApplicationVersion { get; private set; }
        public AnalyticsPrivacyInfo PrivacyInfo { get; } = new AnalyticsPrivacyInfo();
        public AnalyticsConfiguration Configuration { get; } = new AnalyticsConfiguration();
        public AnalyticsSession Session { get; private set; }
        public AnalyticsLogging Logging { get; private set; }

        private AnalyticsHandle(string name, string version)
        {
            ApplicationName = name;
            ApplicationVersion = version;
            Session = new AnalyticsSession(this);
            Logging = new AnalyticsLogging(this);
        }

        internal void Send(string screen, string what)
        {
            Add(ApplicationName + " | " + screen + " | " + what);
        }

        private static void Add(string line)
        {
            lock (Gate) Sent.Add(line);
            Console.Error.WriteLine("analytics: " + line);
        }

        /// <summary>Builds the app's handle (at once here) and hands it to the proxy.</summary>
        public static void BeginGetInstanceAsync(string key, string applicationName, string applicationVersion, AnalyticsHandleAsyncProxy proxy)
        {
            lastApplication = applicationName;
            proxy.Complete(new AnalyticsHandle(applicationName, applicationVersion));
        }

        public static void Activate(string screen)
        {
            Add(lastApplication + " | " + screen + " | activate");
        }

        public static void Deactivate(string screen)
        {
            Add(lastApplication + " | " + screen + " | deactivate");
        }
    }

    public class AnalyticsHandleAsyncProxy
    {
        public AnalyticsHandle Handle { get; private set; }

        /// <summary>Raised with the handle once it is built.</summary>
        public event Action<AnalyticsHandle> HandleConstructionNotification;

        internal void Complete(AnalyticsHandle handle)
        {
            Handle = handle;
            var handler = HandleConstructionNotification;
            if (handler != null) handler(handle);
        }

        public void Start(string screen)
        {
            if (Handle != null) Handle.Session.Start(screen);
        }
    }
}
