using Microsoft.Phone.Controls;
using Nokia.FUELib.L10n.Resx;
using System;
using System.Windows;

namespace Nokia.FUE.Pages
{
    /// <summary>
    /// Base of the first-use pages: shows and hides the page's "AppBar" grid (the button row) and shows the
    /// connection error. The callback runs once the bar is hidden.
    /// </summary>
    public class BasePage : PhoneApplicationPage
    {
        protected void ShowAppBar(bool animate, EventHandler completed)
        {
            SetAppBarVisibility(Visibility.Visible);
            if (completed != null) completed(this, EventArgs.Empty);
        }

        protected void HideAppBar(EventHandler completed)
        {
            SetAppBarVisibility(Visibility.Collapsed);
            if (completed != null) completed(this, EventArgs.Empty);
        }

        protected void ShowConnectionErrorMessageBox()
        {
            MessageBox.Show(AppResources.NwwpFUEConnectionErrorText, AppResources.NwwpFUEConnectionErrorTitle, MessageBoxButton.OK);
        }

        private void SetAppBarVisibility(Visibility visibility)
        {
            UIElement appBar = this.FindName("AppBar") as UIElement;
            if (appBar != null) appBar.Visibility = visibility;
        }
    }
}
