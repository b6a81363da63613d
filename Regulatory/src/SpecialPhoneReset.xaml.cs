/*
 * Lets the user start a special phone reset through CNrsRuntime, optionally with a chosen customer
 * configuration. When the layout loads, it shows the MvSim value stored under
 * MULTIVARIANT_REG_KEY. If the SIM information starts with NTNCode, it also fills listOfConfig
 * from the customer configuration registry keys through App.ViewModel. The reset button writes the
 * selected item's KeyValue, or an empty string, to ConfigFileName in isolated storage and passes
 * the returned name to SpecialPhoneReset on a thread-pool thread. Cancel terminates the app, and
 * arriving at the page clears the back stack.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;
using NrsRuntime;
using System.IO.IsolatedStorage;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Windows.Foundation;
using Windows.System.Threading;

namespace Regulatory
{
    public partial class SpecialPhoneReset : PhoneApplicationPage
    {
        private const string ConfigFileName = "mvsim.mxl";
        private const string MULTIVARIANT_REG_KEY = @"Software\OEM\Nokia\MultiVariant";
        private const string MVSIM_REG_VALUE = "MvSim";
        private const string NTNCode = "24407";
        /// <summary>
        /// Both keys sit under MULTIVARIANT_REG_KEY. CustomerConfigurations holds the configuration
        /// names and data, and its MVSIMTarget subkey holds the target names and values.
        /// </summary>
        private readonly string MVSIM_TARGET_KEY = string.Format("{0}{1}", MULTIVARIANT_REG_KEY, @"\CustomerConfigurations\MVSIMTarget");
        private readonly string CUSTOMER_CONFIGURATION_KEY = string.Format("{0}{1}", MULTIVARIANT_REG_KEY, @"\CustomerConfigurations");
        private string securityKey = string.Empty;

        // Constructor
        public SpecialPhoneReset()
        {
            InitializeComponent();

            DataContext = App.ViewModel;
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            this.resetting.Visibility = Visibility.Visible;
            // The reset runs on a thread-pool thread so the UI can show the "resetting" indicator.
            // A failure hides the indicator again.
            ThreadPool.RunAsync((operation) =>
                {
                    try
                    {
                        CNrsRuntime nrs = new CNrsRuntime();
                        var configFilePath = string.Empty;
                        // The first item with IsOn set wins. A null or empty list, no item
                        // switched on, or an empty returned name all lead to writing an empty
                        // string, so the reset call still gets a file.
                        if (App.ViewModel.CustomConfigInfoList != null && App.ViewModel.CustomConfigInfoList.Count > 0)
                        {
                            foreach (CustomConfigurationListItem item in App.ViewModel.CustomConfigInfoList)
                            {
                                if (item.IsOn)
                                {
                                    configFilePath = WriteToFileMVSIM(item.KeyValue);
                                    break;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(configFilePath))
                        {
                            configFilePath = WriteToFileMVSIM(string.Empty);
                        }

                        nrs.SpecialPhoneReset(configFilePath);
                    }
                    catch (Exception)
                    {
                        // The catch runs on the thread-pool thread, so the Visibility change is
                        // sent back to the UI thread through Dispatcher.
                        Dispatcher.BeginInvoke(() => this.resetting.Visibility = Visibility.Collapsed);
                    }
                });
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.CurrentScreen = "SpecialPhoneResetPage";
            // Emptying the back stack on arrival leaves no earlier page to return to.
            while (NavigationService.CanGoBack)
            {
                NavigationService.RemoveBackEntry();
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel ends the application instead of navigating, since the back stack was emptied
            // on arrival.
            Application.Current.Terminate();
        }

        private void LayoutRoot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Each button takes half the layout width minus its own left and right margins. At 480
            // wide with margins of 12 on each side, that is 240 - 24 = 216.
            this.resetButton.Width = this.LayoutRoot.ActualWidth / 2 - resetButton.Margin.Left - resetButton.Margin.Right;
            this.cancelButton.Width = this.LayoutRoot.ActualWidth / 2 - cancelButton.Margin.Left - cancelButton.Margin.Right;
        }

        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // CheckActiveSimulatedTarget has no try/catch, so an exception there stops
            // ShowConfigurations from running. ShowConfigurations catches its own failures.
            CheckActiveSimulatedTarget();
            ShowConfigurations();
        }

        private void ShowConfigurations()
        {
            try
            {
                CNrsRuntime nrs = new CNrsRuntime();
                string imsi = nrs.ReadSIMInformation();
                // The list is offered only when the SIM information begins with NTNCode. A match
                // later in the string does not count.
                if (imsi.IndexOf(NTNCode) == 0)
                {
                    this.optionalText.Visibility = Visibility.Visible;

                    string[] configs;
                    string[] data;

                    // Names and data are paired by index when the list is built, so both arrays
                    // must have the same length.
                    if (nrs.GetRegStringValues(CUSTOMER_CONFIGURATION_KEY, out configs, out data) &&
                        configs.Count() == data.Count())
                    {
                        string[] targetNames;
                        string[] targetValues;

                        // No target exists when the MVSIMTarget key cannot be read, or when every
                        // value name under it is empty, because the longest name length is then 0.
                        bool noMVSIMTarget = nrs.GetRegStringValues(MVSIM_TARGET_KEY, out targetNames, out targetValues) == false ||
                            targetNames.Max(s => s.Length) <= 0;
                        if (noMVSIMTarget == false)
                        {
                            App.ViewModel.LoadCustomConfigInfoList(configs.ToList(), data.ToList(), targetNames.ToList(), targetValues.ToList());
                            listOfConfig.ItemsSource = App.ViewModel.CustomConfigInfoList;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void CheckActiveSimulatedTarget()
        {
            CNrsRuntime nrs = new CNrsRuntime();

            // The current value and its label appear only when MvSim exists and holds a non-empty
            // string. Otherwise activedTarget keeps its visibility from the markup.
            if (nrs.FindRegStringValue(MULTIVARIANT_REG_KEY, MVSIM_REG_VALUE))
            {
                string data = nrs.GetRegStringValue(MULTIVARIANT_REG_KEY, MVSIM_REG_VALUE);
                if (!string.IsNullOrEmpty(data))
                {
                    this.currentConfig.Text = data;
                    this.activedTarget.Visibility = Visibility.Visible;
                }
            }
        }

        private string WriteToFileMVSIM(string keyValue)
        {
            string result = string.Empty;
            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();
            // FileMode.Create replaces any earlier file, so each reset sees only the value written
            // now. The stream's Name is captured inside the using blocks, before they dispose the
            // stream.
            using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(ConfigFileName, FileMode.Create, isf))
            {
                using (StreamWriter writer = new StreamWriter(isfs))
                {
                    writer.Write(keyValue);
                    result = isfs.Name;
                }
                isfs.Close();
            }
            return result;
        }
    }
}
