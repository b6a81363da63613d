/*
 * Shows the regulatory information page and also routes incoming launch URIs. OnNavigatedTo
 * URL-decodes the arriving URI. When the URI carries one of several encodedLaunchUri markers, the
 * page hides its own content and forwards to another page, often passing on the query text.
 * Otherwise it reads the launch query key, has App.ViewModel load its data and chooses which
 * panels to show. OnNavigatedFrom checks the URI being navigated to and clears back entries for
 * the forwarding targets. The constructor shrinks fonts and the info box on one screen size.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Regulatory
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// True only after an arrival whose query has launch=outside. It is set in OnNavigatedTo's
        /// last branch and cleared on every OnNavigatedFrom.
        /// </summary>
        private bool globalLaunch = false;
        private Dictionary<string, string> appParams = new Dictionary<string, string>();
        private Dictionary<string, string> sessionParams = new Dictionary<string, string>();

        // Constructor
        public MainPage()
        {
            InitializeComponent();

            DataContext = App.ViewModel;

            object physicalScreenResolutionObjectValue;
            // If the device reports no physical resolution, or reports any other size, the sizes
            // from the markup are kept unchanged.
            if (Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out physicalScreenResolutionObjectValue))
            {
                var physicalScreenResolution = (Size)physicalScreenResolutionObjectValue;

                // This compares against 1080 wide by 1920 tall. On
                // that screen the texts and the info box shrink to 80% of their markup size, for
                // example 20 becomes 16.
                Size Resolution1080x1920 = new Size(1080, 1920);
                if (physicalScreenResolution == Resolution1080x1920)
                {
                    this.ReleaseInfoHeader.FontSize = this.ReleaseInfoHeader.FontSize * 0.8;
                    this.ReleaseInfoText.FontSize = this.ReleaseInfoText.FontSize * 0.8;
                    this.PoliciesAndAgreements.FontSize = this.PoliciesAndAgreements.FontSize * 0.8;
                    this.EnhancementsInfoText.FontSize = this.EnhancementsInfoText.FontSize * 0.8;
                    this.CountryOfOrigin.FontSize = this.CountryOfOrigin.FontSize * 0.8;
                    this.SARTextICNIRP.FontSize = this.SARTextICNIRP.FontSize * 0.8;
                    this.MaxSARICNIRP.FontSize = this.MaxSARICNIRP.FontSize * 0.8;
                    this.SARTextIndia.FontSize = this.SARTextIndia.FontSize * 0.8;
                    this.MaxSARIndia.FontSize = this.MaxSARIndia.FontSize * 0.8;
                    this.InfoRectangle.Width = this.InfoRectangle.Width * 0.8;
                    this.InfoRectangle.Height = this.InfoRectangle.Height * 0.8;
                }
            }

        }



        private void ReleaseInfo_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/UpdateInfo.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// While the pointer is over the link it shows in the theme accent colour. Both resources
        /// are read as Color values and wrapped in a new brush each time.
        /// </summary>
        private void PoliciesAndAgreements_MouseEnter(object sender, MouseEventArgs e)
        {
            Color color = (Color)Application.Current.Resources["PhoneAccentColor"];
            this.PoliciesAndAgreements.Foreground = new SolidColorBrush(color);
        }

        private void PoliciesAndAgreements_MouseLeave(object sender, MouseEventArgs e)
        {
            Color color = (Color)Application.Current.Resources["PhoneForegroundColor"];
            this.PoliciesAndAgreements.Foreground = new SolidColorBrush(color);
        }

        private void PoliciesAndAgreements_Click(object sender, RoutedEventArgs args)
        {
            NavigationService.Navigate(new Uri("/privacy.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// In OnNavigatedFrom, e.Uri is the destination page. Back entries are therefore cleared
        /// when leaving for a URI tagged with purgeBackStack or for either survey page that
        /// OnNavigatedTo forwards to.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Decoding first lets the Contains checks match marker text that arrives
            // percent-encoded inside the URI.
            var source = HttpUtility.UrlDecode(e.Uri.ToString());
            if (source.Contains("purgeBackStack"))
            {
                PurgeBackEntries();
            }
            else if (source.Contains("/NPSSurvey;component/NetPromoterScore.xaml"))
            {
                PurgeBackEntries();
            }
            else if (source.Contains("/NPSSurvey;component/NotificationPage.xaml"))
            {
                PurgeBackEntries();
            }
            // The forwarding branches of OnNavigatedTo never set the flag, so clearing it here
            // stops a stale value from carrying over into such an arrival.
            globalLaunch = false;
        }

        /// <summary>
        /// The branches are tested in order and only the first match runs, so a URI holding several
        /// markers is handled by the earliest one. Every forwarding branch collapses LayoutRoot
        /// first, so the main content is not shown while the target page loads.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.CurrentScreen = "MainPage";
            var source = HttpUtility.UrlDecode(e.Uri.ToString());
            if (source.Contains("encodedLaunchUri=nokiafeedback://app/?"))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                // Only the text after the last '?' is kept. For a decoded URI ending in
                // "app/?id=5&x=1", the survey page receives "id=5&x=1".
                char[] separatingChars = { '?' };
                string[] words = source.Split(separatingChars);
                source = words[words.Length - 1];
                App.RootFrame.Navigate(new Uri("/NPSSurvey;component/NetPromoterScore.xaml?" + source, UriKind.Relative));
            }
            else if (source.Contains("encodedLaunchUri=nokiafeedback://consent"))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                App.RootFrame.Navigate(new Uri("/NPSSurvey;component/NetPromoterScore.xaml?launchNACConsent=true", UriKind.Relative));
            }
            else if (source.Contains("encodedLaunchUri=nokiafeedback://device/?"))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                // This is the same query extraction as the survey branch, but the result goes to
                // the notification page.
                char[] separatingChars = { '?' };
                string[] words = source.Split(separatingChars);
                source = words[words.Length - 1];
                App.RootFrame.Navigate(new Uri("/NPSSurvey;component/NotificationPage.xaml?" + source, UriKind.Relative));
            }
            else if (source.Contains("encodedLaunchUri=nokiacommonui://reboot/?v=1.0"))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                App.RootFrame.Navigate(new Uri("/FUELib;component/Pages/NotePage.xaml?Reboot", UriKind.Relative));
            }
            else if (source.Contains("encodedLaunchUri=nokiacommonui://policies"))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                // Only a '?' after the policies marker counts, so the '?' that starts this page's
                // own query does not trigger this path. A URI ending in "policies?tab=2" becomes
                // privacy.xaml?purgeBackStack&tab=2.
                if (source.Substring(source.IndexOf("nokiacommonui://policies")).Contains("?"))
                {
                    char[] separatingChars = { '?' };
                    string[] words = source.Split(separatingChars);
                    string query = words[words.Length - 1];
                    // OnNavigatedFrom looks for the purgeBackStack tag, so leaving for the privacy
                    // page clears the back entries.
                    source = string.Format("/Regulatory;component/privacy.xaml?purgeBackStack&{0}", query);
                }
                else {
                    source = string.Format("/Regulatory;component/privacy.xaml?purgeBackStack");
                }
                App.RootFrame.Navigate(new Uri(source, UriKind.Relative));
            }
            else if (source.Contains("encodedLaunchUri=nokiacommonui://colorvariant"))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                App.RootFrame.Navigate(new Uri("/Regulatory;component/ColorVariantPage.xaml", UriKind.Relative));
            }
            else if (source.Contains("encodedLaunchUri=regui:ShowPage?Des=/regui;component/MainPage.xaml?operator=CMCC&path=SMS"))
            {
                LayoutRoot.Visibility = Visibility.Collapsed;
                App.RootFrame.Navigate(new Uri("/regui;component/MainPage.xaml?operator=CMCC&path=SMS", UriKind.Relative));
            }
            else
            {
                string launch = string.Empty;
                try
                {
                    if (NavigationContext.QueryString.ContainsKey("launch"))
                        launch = NavigationContext.QueryString["launch"];
                    
                    // The launch key is absent on a normal start, so launch stays empty and the
                    // result is false; only the exact value "outside" counts as a global launch.
                    globalLaunch = launch.Equals("outside");
                }
                catch (Exception)
                {
                    // Any exception while reading the query string falls back to a normal,
                    // non-global launch.
                    launch = string.Empty;
                    globalLaunch = false;
                }

                // The DPPImage_Available and SAR_Available checks below come after these five
                // calls, so they see whatever the loads have set.
                App.ViewModel.LoadOBAList();
                App.ViewModel.LoadIdList();
                App.ViewModel.LoadCountryOfOriginInfo();
                App.ViewModel.LoadDPPImage();
                App.ViewModel.LoadSARInfo();

                // A global launch with a DPP image or SAR info available shows only those two
                // parts and hides the title, privacy link, enhancements and more-info panels. If
                // neither is available, the full page is shown without them. A normal launch shows
                // the full page plus whichever of the two is available.
                if (globalLaunch)
                {
                    if (App.ViewModel.DPPImage_Available || App.ViewModel.SAR_Available)
                    {
                        this.TitlePanel.Visibility = Visibility.Collapsed;
                        this.PrivacyLinkPanel.Visibility = Visibility.Collapsed;
                        this.EnhancementsInfoPanel.Visibility = Visibility.Collapsed;
                        this.MoreInfoPanel.Visibility = Visibility.Collapsed;
                        this.DPPImage.Visibility = App.ViewModel.DPPImage_Available ? Visibility.Visible : Visibility.Collapsed;
                        this.SARPanel.Visibility = App.ViewModel.SAR_Available ? Visibility.Visible : Visibility.Collapsed;

                    }
                    else
                    {
                        this.TitlePanel.Visibility = Visibility.Visible;
                        this.PrivacyLinkPanel.Visibility = Visibility.Visible;
                        this.EnhancementsInfoPanel.Visibility = Visibility.Visible;
                        this.MoreInfoPanel.Visibility = Visibility.Visible;
                        this.DPPImage.Visibility = Visibility.Collapsed;
                        this.SARPanel.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    this.TitlePanel.Visibility = Visibility.Visible;
                    this.PrivacyLinkPanel.Visibility = Visibility.Visible;
                    this.EnhancementsInfoPanel.Visibility = Visibility.Visible;
                    this.MoreInfoPanel.Visibility = Visibility.Visible;
                    this.DPPImage.Visibility = App.ViewModel.DPPImage_Available ? Visibility.Visible : Visibility.Collapsed;
                    this.SARPanel.Visibility = App.ViewModel.SAR_Available ? Visibility.Visible : Visibility.Collapsed;
                }

                // Removing every back entry makes this page the root, so there is no earlier page
                // to go back to.
                while (NavigationService.CanGoBack)
                {
                    NavigationService.RemoveBackEntry();
                }
            }
        }

        /// <summary>
        /// The count is taken once before the loop because each RemoveBackEntry shrinks the stack.
        /// With an empty stack the loop does nothing.
        /// </summary>
        private void PurgeBackEntries()
        {
            int count = NavigationService.BackStack.Count();
            for (int i = 0; i < count; i++)
            {
                NavigationService.RemoveBackEntry();
            }
        }

        private void TestOBAsButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/TestPage.xaml", UriKind.Relative));
        }
    }
}
