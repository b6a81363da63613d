using System;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ElneVo;
using Nokia.StandbySettings.Model;
using StandbySettings.L10n.Resx;

namespace Nokia.StandbySettings
{
    public partial class App : Application
    {
        /// <summary>
        /// The app's frame; its flow direction follows the resources' language.
        /// </summary>
        public static PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// The standby-screen API, opened by the first page that needs it and shared by the pages.
        /// </summary>
        public static StandbyScreen StandbyScreenApi { get; set; }

        public App()
        {
            InitializeComponent();

            RootFrame = new PhoneApplicationFrame();
            RootFrame.FlowDirection = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
            RootVisual = RootFrame;
        }

        /// <summary>
        /// Shows the standby screen mode on the back of the app's own tile, with the texts the
        /// main page lists the modes by.
        /// </summary>
        public static void UpdateAppTileText(StandbyScreenSettings settings)
        {
            string modeText;
            switch (settings.Mode)
            {
                case StandbyScreenMode.AlwaysOn:
                    modeText = AppResources.NwwpDisplaytouchsettingsStandbyScreenAlwaysOnText;
                    break;
                case StandbyScreenMode.SwitchOffTimer:
                    modeText = AppResources.NwwpDisplaytouchsettingsStandbyScreenOnText;
                    break;
                case StandbyScreenMode.ForcedBatterySaverSwitchOffTimer:
                    modeText = AppResources.NwwpDisplaytouchsettingsStandbyScreenQuickText;
                    break;
                default:
                    modeText = AppResources.NwwpDisplaytouchsettingsStandbyScreenOffText;
                    break;
            }

            ShellTile appTile = ShellTile.ActiveTiles.FirstOrDefault();
            if (appTile != null)
            {
                appTile.Update(new FlipTileData
                {
                    BackTitle = AppResources.NwwpDisplaytouchsettingsStandbyScreenText,
                    BackContent = modeText
                });
            }
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            AppAnalytics.Instance.Start();
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            AppAnalytics.Instance.Activate();
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            AppAnalytics.Instance.Deactivate();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            AppAnalytics.Instance.Stop();
        }
    }
}
