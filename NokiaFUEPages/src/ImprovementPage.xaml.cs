/*
 * Shows the product-improvement explanation page. On 1080x1920 screens it scales fonts by 0.8. On
 * Loaded it fills its localized text, splitting the body on "{0}" to place the link text between
 * ImprovementText and EndText. Close goes back. The more-info link opens the detail page with the
 * Imp query only while a network is available; otherwise it shows a connection error.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Nokia.FUELib.L10n.Resx;
using System;
using System.Text.RegularExpressions;
using System.Windows;

namespace Nokia.FUE.Pages
{
    public partial class ImprovementPage : BasePage
    {
        
        public ImprovementPage()
        {
            InitializeComponent();

            object resolution;
            bool ret = DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out resolution);
            if (ret == true)
            {
                if ((Size)resolution == new Size(1080, 1920))
                {
                    //Font Size rescale from wvga to hd
                    this.PageTitle.FontSize = this.PageTitle.FontSize * 0.8;
                    this.RichTextContent.FontSize = this.RichTextContent.FontSize * 0.8;
                    this.ImprovementLink.FontSize = this.ImprovementLink.FontSize * 0.8;
                }
            }

            this.Loaded += new RoutedEventHandler(ImprovementPage_Loaded);
        }

        private void ImprovementPage_Loaded(object sender, RoutedEventArgs e)
        {
            CreateText();

            this.LayoutRoot.Visibility = Visibility.Visible;
            ShowAppBar(false, null);
        }

        private void CreateText()
        {
            this.PageTitle.Text = AppResources.NwwpFUEBetterTogetherDialogTitleText;
            // A body text without "{0}" leaves sSplit with a single element, so sSplit[1] throws.
            string[] sSplit = Regex.Split(AppResources.NwwpFUEBetterTogetherText, @"\{0}");

            this.ImprovementText.Text = sSplit[0];
            this.ImprovementLink.Inlines.Clear();
            this.ImprovementLink.Inlines.Add(AppResources.NwwpFUEBetterTogetherFindOutMoreInfoLinkText);
            this.EndText.Text = sSplit[1];
            this.CloseButton.Content = AppResources.NwwpFUECloseButtonText;
            
        }

        private void ImprovePageClose_Click(object sender, RoutedEventArgs e)
        {
            // GoBack runs from the HideAppBar callback and returns to the page that navigated
            // here.
            HideAppBar(delegate(object s, EventArgs a)
                { this.NavigationService.GoBack(); }
            );
        }

        private void ImproveMoreInfo_Click(object sender, RoutedEventArgs e)
        {
            // The network is checked at click time; without one, no navigation happens.
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                HideAppBar(delegate(object s, EventArgs a)
                    { this.NavigationService.Navigate(new Uri("/FUELib;component/Pages/TouPPDetailPage.xaml?Imp", UriKind.Relative)); }
                );
            }
            else
            {
                ShowConnectionErrorMessageBox();
            }
        }

    }
}
