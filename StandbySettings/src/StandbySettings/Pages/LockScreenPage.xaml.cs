/*
 * Builds the lock screen info page: the intro text, plus a paragraph whose localized sentence has
 * a brace-marked segment replaced by a tappable link that opens the phone's lock screen settings.
 * On a 1080x1920 physical screen, every text element is drawn at 80% of the normal font size.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Windows.System;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using StandbySettings.L10n.Resx;
using Nokia.StandbySettings.Model;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;

namespace StandbySettings.Pages
{
    public partial class LockScreenPage : PhoneApplicationPage
    {
        public LockScreenPage()
        {
            InitializeComponent();

            object physScreenResObj;
            // The property may be absent, in which case the page keeps normal font sizes.
            bool hasResolution = DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out physScreenResObj);

            bool isFullHD = false;

            if (hasResolution)
            {
                Size physScreenRes = (Size)physScreenResObj;

                if (physScreenRes == new Size(1080, 1920))
                {
                    isFullHD = true;
                }
            }

            IntroText.Text = AppResources.NwwpDisplaytouchsettingsPBLockScreenInfo;
            string linktext = AppResources.NwwpDisplaytouchsettingsPBLockScreenInfoLinkText;
            string linkword = AppResources.NwwpDisplaytouchsettingsPBLockScreenInfoLink;
            
            // For "Open {x} now", the text before '{' gives "Open " and the piece after the first
            // '}' gives " now". The braced word is discarded and linkword is shown in its place.
            // Only the segment up to any further '}' is kept.
            string[] splittedTexts = linktext.Split('{');
            string[] splittedLinkTexts = linktext.Split('}');

            // Without both braces the paragraph stays empty and no link is added.
            if(splittedTexts.Length > 1 && splittedLinkTexts.Length > 1)
            {
                Run text1 = new Run();
                text1.Text = splittedTexts.ElementAt(0);
                text1.Foreground = new SolidColorBrush(Color.FromArgb(255, 153, 153, 153));
                text1.FontSize = (double)Application.Current.Resources["PhoneFontSizeNormal"];
                // With PhoneFontSizeNormal at 20, for example, a Full HD screen gets 16.
                if (isFullHD)
                {
                    text1.FontSize *= 0.8;
                }

                Run text2 = new Run();
                text2.Text = splittedLinkTexts.ElementAt(1);
                text2.Foreground = new SolidColorBrush(Color.FromArgb(255, 153, 153, 153));
                text2.FontSize = (double)Application.Current.Resources["PhoneFontSizeNormal"];
                if (isFullHD)
                {
                    text2.FontSize *= 0.8;
                }

                Hyperlink lnkLockScreenSettings = new Hyperlink();
                lnkLockScreenSettings.Inlines.Add(linkword);
                // Link colour follows the theme, black on light and white on dark, while the
                // surrounding runs stay opaque grey.
                if((Visibility) Application.Current.Resources["PhoneLightThemeVisibility"] == Visibility.Visible)
                { 
                    lnkLockScreenSettings.Foreground = new SolidColorBrush(Colors.Black);
                }
                else
                {
                    lnkLockScreenSettings.Foreground = new SolidColorBrush(Colors.White);
                }
                lnkLockScreenSettings.MouseOverForeground = new SolidColorBrush(Color.FromArgb(255, 153, 153, 153));
                lnkLockScreenSettings.Click += LockscreenSettingsLinkClicked;

                lnkLockScreenSettings.FontSize = (double)Application.Current.Resources["PhoneFontSizeNormal"];
                if (isFullHD)
                {
                    lnkLockScreenSettings.FontSize *= 0.8;
                }

                // Leading text, link and trailing text are added in sentence order.
                LockScreenSettingsLaunchParagraph.Inlines.Add(text1);
                LockScreenSettingsLaunchParagraph.Inlines.Add(lnkLockScreenSettings);
                LockScreenSettingsLaunchParagraph.Inlines.Add(text2);
            }

            // Scaled outside the brace check, so the intro shrinks on Full HD even when the link
            // text has no braces.
            if (isFullHD)
            {
                IntroText.FontSize *= 0.8;
            }

        }

        /// <summary>
        /// Event handlers must return void, hence async void; the Boolean result of the launch is
        /// not used.
        /// </summary>
        private async void LockscreenSettingsLinkClicked(object sender, RoutedEventArgs e)
        {
            // Launch the lock screen settings page in settings application
            await Launcher.LaunchUriAsync(new Uri("ms-settings-lock:"));
        }
    }
}
