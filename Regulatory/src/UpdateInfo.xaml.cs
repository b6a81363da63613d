/*
 * Opens the device-update web page in the browser when the page is first reached; returning to it
 * with Back skips the page, going back again or ending the app when nothing is left to go back to.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace Regulatory
{

    public partial class UpdateInfo : PhoneApplicationPage
    {
        public UpdateInfo()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (e.NavigationMode == NavigationMode.Back)
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
                else
                {
                    Application.Current.Terminate();
                }
                return;
            }

            WebBrowserTask webTask = new WebBrowserTask();
            webTask.Uri = new Uri("http://www.vendor.example/mobile/device-update");
            webTask.Show();
        }
    }
}
