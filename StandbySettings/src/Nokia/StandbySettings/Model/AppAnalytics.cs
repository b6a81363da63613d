/*
 * Keeps one shared analytics session for the app and forwards user activity, errors and exceptions
 * to it, tagging each record with the screen name held in _currentScreen. Start or Activate builds
 * an async proxy and asks AnalyticsHandle for an instance. Once the handle exists, a callback
 * grants consent, applies configuration and then starts or activates the session. Until that
 * callback has run, LogHandle returns null, so the report and log methods drop their input without
 * error. Stop switches the screen name to a closing marker before stopping the session.
 */
using Nokia.Analytics;
using System;
using System.Collections.Generic;

namespace Nokia.StandbySettings.Model
{
    public class AppAnalytics
    {
        public const string NAC_EVENT_FORMAT = "{0}_{1}";
        public enum AnalyticsKey { OpenAppButton, AlwaysOnChargingMode, PinboardContentProvider }

        private const string NAC_KEY = "YOUR_NAC_KEY";
        private const string APPLICATION_NAME = "GlanceSettings";
        private const string APPLICATION_VERSION = "2.1";

        /// <summary>
        /// Created lazily on the first read of Instance and then reused for the rest of the
        /// process.
        /// </summary>
        private static AppAnalytics _instance;

        public static AppAnalytics Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AppAnalytics();
                    Logging.LogInfo("AppAnalytics.Instance: instance created.");
                }
                return _instance;
            }
        }

        /// <summary>
        /// Screen name passed as context to every log call and to session start, activate,
        /// deactivate and stop; the setter writes only when the value differs.
        /// </summary>
        public string CurrentScreen
        {
            get
            {
                return _currentScreen;
            }
            set
            {
                if (value != _currentScreen)
                {
                    _currentScreen = value;
                }
            }
        }

        /// <summary>
        /// Null until Start or Activate has run and the handle construction callback has fired;
        /// callers test this rather than the proxy itself.
        /// </summary>
        public AnalyticsLogging LogHandle
        {
            get
            {
                if (_analyticsProxy == null || _analyticsProxy.Handle == null)
                {
                    return null;
                }
                return _analyticsProxy.Handle.Logging;
            }
        }

        private AnalyticsCustomParameters _sessionParams = new AnalyticsCustomParameters();
        private string _currentScreen = "AppStartScreen";

        private AnalyticsHandleAsyncProxy _analyticsProxy { get; set; }

        public void Start()
        {
            Logging.LogInfo("AppAnalytics.Start(): Starting analytics.");
            _analyticsProxy = new AnalyticsHandleAsyncProxy();

            // Handle is only usable inside this callback, so configuration is applied here and the
            // session is started with the current screen only after it.
            _analyticsProxy.HandleConstructionNotification += args =>
            {
                _analyticsProxy.Handle.PrivacyInfo.ApplicationSpecificConsent = AnalyticsConsentStatus.Granted;
                _analyticsProxy.Handle.Configuration.MinimumBundleSize = 5;
                _analyticsProxy.Handle.Configuration.ApplicationLanguage = "en";
                _analyticsProxy.Start(_currentScreen);
            };

            AnalyticsHandle.BeginGetInstanceAsync(NAC_KEY, APPLICATION_NAME, APPLICATION_VERSION, _analyticsProxy);
        }

        public void Deactivate()
        {
            Logging.LogInfo("AppAnalytics.Deactivate(): Deactivating analytics.");
            AnalyticsHandle.Deactivate(_currentScreen);
        }

        public void Activate()
        {
            Logging.LogInfo("AppAnalytics.Activate(): Reactivating analytics.");

            // Activates with the current screen first, then replaces the proxy with a fresh one
            // whose handle gets the same consent and configuration as in Start.
            AnalyticsHandle.Activate(_currentScreen);

            _analyticsProxy = new AnalyticsHandleAsyncProxy();
            _analyticsProxy.HandleConstructionNotification += args =>
            {
                _analyticsProxy.Handle.PrivacyInfo.ApplicationSpecificConsent = AnalyticsConsentStatus.Granted;
                _analyticsProxy.Handle.Configuration.MinimumBundleSize = 5;
                _analyticsProxy.Handle.Configuration.ApplicationLanguage = "en";
                AnalyticsHandle.Activate(_currentScreen);
            };

            AnalyticsHandle.BeginGetInstanceAsync(NAC_KEY, APPLICATION_NAME, APPLICATION_VERSION, _analyticsProxy);
        }

        public void Stop()
        {
            Logging.LogInfo("AppAnalytics.Stop(): Stopping analytics.");

            // Set before stopping so the stop record carries the closing screen rather than the
            // last page visited.
            CurrentScreen = "AppClosingScreen";

            // Each link is tested because Stop can run before the construction callback fires, or
            // without Start ever being called.
            if (_analyticsProxy != null
                && _analyticsProxy.Handle != null
                && _analyticsProxy.Handle.Session != null)
            {
                _analyticsProxy.Handle.Session.Stop(_currentScreen);
            }
        }

        public void ReportEvents(List<string> analyticsEvents)
        {
            // LogHandle is read again for each event; an empty list reports nothing.
            if (LogHandle != null)
            {
                foreach (var analyticsEvent in analyticsEvents)
                {
                    LogHandle.LogUserActivity(_currentScreen, analyticsEvent);
                }
            }
        }

        public void ReportEvent(string analyticsEvent)
        {
            if (LogHandle != null)
            {
                LogHandle.LogUserActivity(_currentScreen, analyticsEvent);
            }
        }

        public void LogError(string message)
        {
            // Blank or whitespace-only messages are dropped, unlike LogException, which sends its
            // message whenever the handle exists.
            if (!String.IsNullOrWhiteSpace(message)
                && LogHandle != null)
            {
                AnalyticsCustomParameters dataParams = new AnalyticsCustomParameters();
                dataParams.Add("Message", message);
                LogHandle.LogError(CurrentScreen, "Error", dataParams);
            }
        }

        public void LogException(string message, Exception ex)
        {
            if (LogHandle != null)
            {
                AnalyticsCustomParameters dataParams = new AnalyticsCustomParameters();
                dataParams.Add("Message", message);
                // A null exception still logs the message on its own; inner details are added only
                // one level deep and only when the inner message is not blank.
                if (ex != null)
                {
                    dataParams.Add("HResult", ex.HResult);
                    if (!String.IsNullOrWhiteSpace(ex.Message))
                    {
                        dataParams.Add("ExceptionMessage", ex.Message);
                    }
                    if (ex.InnerException != null
                        && !String.IsNullOrWhiteSpace(ex.InnerException.Message))
                    {
                        dataParams.Add("InnerHResult", ex.InnerException.HResult);
                        dataParams.Add("InnerExceptionMessage", ex.InnerException.Message);
                    }
                }
                LogHandle.LogError(CurrentScreen, "Exception", dataParams);
            }
        }
    }
}
