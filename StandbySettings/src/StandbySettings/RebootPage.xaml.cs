/*
 * Shows a phone page that the hardware Back key cannot leave.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;

namespace StandbySettings
{
    public partial class RebootPage : PhoneApplicationPage
    {
        public RebootPage()
        {
            InitializeComponent();
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Setting Cancel stops the default back navigation on every press.
            e.Cancel = true;
        }
    }
}
