// Stand-in: pages, the phone's root frame and its navigation service: navigating by URI finds the page by
// its XAML resource in the loaded assemblies, calls OnNavigatingFrom/OnNavigatedFrom on the old page and
// OnNavigatedTo on the new, keeps the back stack and raises Loaded. A URI with no page in this source is
// kept as the frame's source with no page. A navigation asked for during another runs after it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode) { Content = content; Uri = uri; NavigationMode = mode; }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        public bool IsNavigationInitiator { get { return true; } }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode mode) { Uri = uri; NavigationMode = mode; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        /// <summary>
        /// This is always true here; on the phone, navigations that leave the app, such as Back
        /// from its first page, are not cancelable, and PressBack does ignore a Cancel set in that
        /// case.
        /// </summary>
        public bool IsCancelable { get { return true; } }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);

    public class JournalEntry
    {
        internal JournalEntry(Uri source, Page page) { Source = source; Page = page; }
        public Uri Source { get; private set; }
        internal Page Page;
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(Uri uri)
        {
            QueryString = new Dictionary<string, string>();
            var text = uri.OriginalString;
            var q = text.IndexOf('?');
            if (q < 0) return;
            foreach (var pair in text.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                QueryString[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public abstract class UriMapperBase
    {
        public abstract Uri MapUri(Uri uri);
    }

    public sealed class NavigationService
    {
        private readonly Frame frame;
        internal NavigationService(Frame frame) { this.frame = frame; }

        public bool Navigate(Uri source) { return frame.Navigate(source); }
        public void GoBack() { frame.GoBack(); }
        public bool CanGoBack { get { return frame.CanGoBack; } }
        public Uri Source { get { return frame.Source; } set { frame.Navigate(value); } }
        public IEnumerable<JournalEntry> BackStack { get { return frame.BackStack; } }
        public JournalEntry RemoveBackEntry() { return frame.RemoveBackEntry(); }

        public event NavigatedEventHandler Navigated { add { frame.Navigated += value; } remove { frame.Navigated -= value; } }
        public event NavigatingCancelEventHandler Navigating { add { frame.Navigating += value; } remove { frame.Navigating -= value; } }
    }
}

namespace System.Windows.Controls
{
    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void NavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }
    }

    public class Frame : ContentControl
    {
        private readonly List<JournalEntry> backStack = new List<JournalEntry>();
        private readonly Queue<Action> pending = new Queue<Action>();
        private bool busy;

        public Frame() { Service = new NavigationService(this); }

        internal NavigationService Service;
        public Uri Source { get; private set; }
        public UriMapperBase UriMapper { get; set; }
        public bool CanGoBack { get { return backStack.Count > 0; } }
        /// <summary>Newest first, as the phone lists it.</summary>
        public IEnumerable<JournalEntry> BackStack { get { return Enumerable.Reverse(backStack).ToList(); } }

        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;

        public JournalEntry RemoveBackEntry()
        {
            if (backStack.Count == 0) return null;
            var entry = backStack[backStack.Count - 1];
            backStack.RemoveAt(backStack.Count - 1);
            return entry;
        }

        public bool Navigate(Uri source)
        {
            return Run(() => Go(source, NavigationMode.New, null));
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("No entries in back stack");
            Run(() => Go(backStack[backStack.Count - 1].Source, NavigationMode.Back, backStack[backStack.Count - 1]));
        }

        private bool Run(Func<bool> navigation)
        {
            if (busy) { pending.Enqueue(() => navigation()); return true; }
            busy = true;
            try
            {
                var result = navigation();
                while (pending.Count > 0) pending.Dequeue()();
                return result;
            }
            finally { busy = false; pending.Clear(); }
        }

        private bool Go(Uri uri, NavigationMode mode, JournalEntry entry)
        {
            var old = Content as Page;
            var leaving = new NavigatingCancelEventArgs(uri, mode);
            if (Navigating != null) Navigating(this, leaving);
            if (old != null && !leaving.Cancel) old.NavigatingFrom(leaving);
            if (leaving.Cancel) return false;

            var page = entry != null ? entry.Page : CreatePage(UriMapper != null ? UriMapper.MapUri(uri) : uri);
            var e = new NavigationEventArgs(page, uri, mode);
            if (mode == NavigationMode.New && Source != null) backStack.Add(new JournalEntry(Source, old));
            if (old != null) old.NavigatedFrom(e);
            if (mode == NavigationMode.Back) backStack.Remove(entry);
            Source = uri;
            Content = page;
            if (page != null)
            {
                page.NavigationService = Service;
                page.NavigationContext = new NavigationContext(UriMapper != null ? UriMapper.MapUri(uri) : uri);
            }
            if (Navigated != null) Navigated(this, e);
            if (page != null)
            {
                page.NavigatedTo(e);
                page.RaiseLoaded();
            }
            return true;
        }

        private Page CreatePage(Uri uri)
        {
            var type = PhoneStub.Xaml.FindClass(uri);
            return type == null ? null : (Page)Activator.CreateInstance(type);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }

    public class PhoneApplicationPage : Page
    {
        public SupportedPageOrientation SupportedOrientations { get; set; } = SupportedPageOrientation.Portrait;
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
        public Microsoft.Phone.Shell.IApplicationBar ApplicationBar { get; set; }

        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        internal bool BackKey()
        {
            var e = new CancelEventArgs();
            OnBackKeyPress(e);
            return e.Cancel;
        }
    }

    public class PhoneApplicationFrame : Frame
    {
        /// <summary>Stand-in: the app's root frame (the latest one created), which the host drives.</summary>
        public static PhoneApplicationFrame Root { get; private set; }

        public PhoneApplicationFrame() { Root = this; }

        private bool away;

        /// <summary>Stand-in: a task or another app takes the screen (the page is left for app://external/);
        /// the user's Back there brings the app back to the page (OnNavigatedTo, NavigationMode.Back).</summary>
        public void Leave()
        {
            // Only the page is told here: PhoneApplicationService.Deactivated is not raised,
            // unlike on the phone, where leaving the app deactivates it, so RaiseDeactivated has
            // to be called on its own.
            away = true;
            var page = Content as Page;
            if (page != null) page.NavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/"), NavigationMode.New));
        }

        /// <summary>Stand-in: the user presses the hardware Back key: the page may cancel it; else the frame
        /// goes back, or with an empty back stack the app is closed: the page is left for app://external/
        /// (NavigationMode.Back), the app's lifecycle service raises Closing, recorded as "back: app closed".</summary>
        public void PressBack()
        {
            var page = Content as PhoneApplicationPage;
            if (away)
            {
                away = false;
                // Coming back runs only the page's OnNavigatedTo: the frame's Navigated event is
                // not raised and neither is PhoneApplicationService.Activated, unlike on the
                // phone, where returning to the app raises Activated.
                if (page != null) page.NavigatedTo(new NavigationEventArgs(page, Source, NavigationMode.Back));
                return;
            }
            if (page != null && page.BackKey()) return;
            if (CanGoBack) GoBack();
            else
            {
                var outside = new Uri("app://external/");
                if (page != null)
                {
                    page.NavigatingFrom(new NavigatingCancelEventArgs(outside, NavigationMode.Back));
                    page.NavigatedFrom(new NavigationEventArgs(null, outside, NavigationMode.Back));
                }
                if (Application.Current != null)
                    foreach (var service in Application.Current.ApplicationLifetimeObjects.OfType<Microsoft.Phone.Shell.PhoneApplicationService>()) service.RaiseClosing();
                PhoneStub.PhoneRecord.Add("back", "app closed");
            }
        }
    }
}
