using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Nokia.Analytics;

using Regulatory.Resources;

namespace Regulatory
{
    public partial class App : Application
    {
        private const string AnalyticsKey = "YOUR_NAC_KEY";
        private const string AnalyticsApplicationName = "Regulatory";

        private static AnalyticsHandleAsyncProxy analyticsProxy = null;

        /// <summary>
        /// The view model the pages bind to, one for each start of the app.
        /// </summary>
        public static NrsViewModel ViewModel { get; private set; }

        public static PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// The screen that analytics reports user activity against; each page sets it when shown.
        /// </summary>
        public static string CurrentScreen { get; set; }

        public App()
        {
            InitializeComponent();

            ViewModel = new NrsViewModel();
            RootFrame = new PhoneApplicationFrame();
            RootFrame.UriMapper = new ProtocolUriMapper();
            RootVisual = RootFrame;

            analyticsProxy = new AnalyticsHandleAsyncProxy();
            analyticsProxy.HandleConstructionNotification += handle => analyticsProxy.Start(CurrentScreen);
            AnalyticsHandle.BeginGetInstanceAsync(AnalyticsKey, AnalyticsApplicationName, ViewModel.ApplicationVersion, analyticsProxy);
        }

        /// <summary>
        /// Logs a user activity on the current screen; dropped until the analytics handle exists.
        /// </summary>
        public static void AnalyticsUserLog(string activity)
        {
            if (analyticsProxy != null && analyticsProxy.Handle != null)
                analyticsProxy.Handle.Logging.LogUserActivity(CurrentScreen, activity);
        }

        /// <summary>
        /// A protocol launch arrives as /Protocol?encodedLaunchUri=...; MainPage takes it with the same query.
        /// </summary>
        private class ProtocolUriMapper : UriMapperBase
        {
            public override Uri MapUri(Uri uri)
            {
                string source = uri.OriginalString;
                if (source.StartsWith("/Protocol?", StringComparison.Ordinal))
                    return new Uri("/MainPage.xaml" + source.Substring("/Protocol".Length), UriKind.Relative);
                return uri;
            }
        }
    }

    /// <summary>
    /// Exposes the generated AppResources to XAML bindings through a single shared instance.
    /// </summary>
    public class LocalizedStrings
    {
        public LocalizedStrings() 
        {
        }

        private static AppResources localizedResources
            = new AppResources();

        public AppResources LocalizedResources
        {
            get
            {
                return localizedResources;
            }
        }


    }
}
