/*
 * Runs the consent step of the first-use flow. The constructor sets the product-improvement
 * checkbox from the registry's NAC query status and shrinks fonts on 1080x1920 screens. The Loaded
 * handler fills the localized text and records the start time. Accepting stores the user's consent
 * with a millisecond timestamp, then picks an outcome from registry values: a restart note, a
 * no-SIM note, or terminating the app. Shown lets callers ask whether the registry's custom OOBE
 * GUID names this app's manifest ProductID. A new registry object is created for each use, and
 * registry exceptions are caught and logged, most of them then leading to Exit.
 */
using Nokia.FUE.WinPRTRegistry;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using System.Xml;
using System.Reflection;
using Nokia.FUELib.L10n.Resx;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;

namespace Nokia.FUE.Pages
{
    public partial class ConsentPage : BasePage
    {
        #region Members
        /// <summary>
        /// This registry key and value must hold this app's ProductID, without its first and last
        /// characters, for Shown to return true.
        /// </summary>
        private static string customOOBEPath = @"Software\Microsoft\Shell\OOBE\";

        private static string customOOBEGuidValue = "CustomOOBEGuid";

        /// <summary>
        /// RpcIfGeneration is read under this key and under octagonnvipath; the accept handler
        /// takes the NVI path when either one reports supportedRpcIfGeneration.
        /// </summary>
        private static string gdr2nvipath = @"Software\OEM\Nokia\NVIUpdater\";

        private static string octagonnvipath = @"Software\OEM\MMO\NVUpdater\";

        private static string rpcIfGenerationValue = @"RpcIfGeneration";

        /// <summary>
        /// Only this generation value enables the NVI update path in ConsentPageAccept_Click. Any
        /// other value under both keys falls through to the multivariant checks.
        /// </summary>
        private const int supportedRpcIfGeneration = 2;
        #endregion Members

        //Constructor
        public ConsentPage()
        {
            InitializeComponent();

            // This call follows InitializeComponent because it sets the visibility and check state
            // of controls created there.
            SetConsentCheckBox();

            // Only an exact 1080x1920 physical resolution rescales, so a font size of 30 becomes
            // 24. Any other resolution, or a failed lookup, keeps the XAML sizes.
            object resolution;
            bool ret = DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out resolution);
            if (ret == true)
            {
                if ((Size)resolution == new Size(1080, 1920))
                {
                    //Font Size rescale from wvga to hd
                    this.PageTitle.FontSize = this.PageTitle.FontSize * 0.8;
                    this.RichTextContent.FontSize = this.RichTextContent.FontSize * 0.8;
                    this.FeedbackTextBlock.FontSize = this.FeedbackTextBlock.FontSize * 0.8;
                    this.BackgroundInstallTextBlock.FontSize = this.BackgroundInstallTextBlock.FontSize * 0.8;
                    this.ImprovementText.FontSize = this.ImprovementText.FontSize * 0.8;
                }
            }

            this.Loaded += new RoutedEventHandler(ConsentPage_Loaded);
        }

        public static string Version() { 
            var assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().Version.ToString();
        }

        public static string Name()
        {
            return "Lumia First Use Experience";
        }

        //Indicate customOOBE is shown
        public static bool Shown()
        {
            if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.Shown()");

            // It starts empty, so a failed registry read leaves a value that the IsNullOrEmpty
            // check below rejects.
            string customOOBEGuid = string.Empty;
            try
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.Shown(): Read customOOBEGuidValue from registry.");
                CWinPRTRegistry registry = new CWinPRTRegistry();
                customOOBEGuid = registry.GetRegistryString(customOOBEPath, customOOBEGuidValue);
            }
            catch
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.Shown(): Reading customOOBEGuidValue failed.");
            }
            
            // IsNullOrEmpty is tested first, so an empty registry value returns false even when
            // AppGuid also yields an empty string after a failed manifest read.
            if (!(string.IsNullOrEmpty(customOOBEGuid)) && AppGuid() == customOOBEGuid)
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.Shown(): customOOBEGuidValue found.");
                return true;
            }
            if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.Shown(): customOOBEGuidValue null, empty or not same as AppGuid.");
            return false;
        }

        /// <summary>
        /// Reads the ProductID attribute of the first App element in WMAppManifest.xml, which
        /// XmlXapResolver loads from the app package. On any exception it returns productId as it
        /// stood: empty if the read failed before the attribute was fetched, or null if the
        /// attribute is missing, because Substring on null throws.
        /// </summary>
        private static string AppGuid()
        {
            string productId = string.Empty;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.XmlResolver = new XmlXapResolver();

            XmlReader reader;
            try
            {
                reader = XmlReader.Create("WMAppManifest.xml", settings);
                using (reader)
                {
                    reader.ReadToDescendant("App");
                    productId = reader.GetAttribute("ProductID");
                    // Drops the first and last characters, so "{12AB}" becomes "12AB".
                    productId = productId.Substring(1, productId.Length - 2);

                }
                return productId;
            }
            catch
            {
                return productId;
            }
            
        }

        /// <summary>
        /// Maps the NAC query status to the checkbox. NeedNAC hides the checkbox grid, the box and
        /// the feedback text. NotAllowed shows the box unchecked, and HasBeenIssued shows it
        /// checked. Any other status, or a registry exception, leaves the states set in XAML.
        /// </summary>
        private void SetConsentCheckBox()
        {
            CWinPRTRegistry registry;

            if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.SetConsentCheckBox()");

            try
            {
                registry = new CWinPRTRegistry();
                switch (registry.GetNacQueryStatus())
                {
                    case (int)CWinPRTRegistry.NacQueryStatus.NacQueryNeedNAC:
                        if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.SetConsentCheckBox(): CheckBox hidden.");
                        CheckBoxGrid.Visibility = Visibility.Collapsed;
                        ImprovementCheckBox.Visibility = Visibility.Collapsed;
                        FeedbackTextBlock.Visibility = Visibility.Collapsed;
                        break;
                    case (int)CWinPRTRegistry.NacQueryStatus.NacQueryNotAllowed:
                        if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.SetConsentCheckBox(): CheckBox shown but not checked.");
                        ImprovementCheckBox.IsChecked = false;
                        break;
                    case (int)CWinPRTRegistry.NacQueryStatus.NacQueryHasBeenIssued:
                        if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.SetConsentCheckBox(): CheckBox shown and checked.");
                        ImprovementCheckBox.IsChecked = true;
                        break;
                    default:
                        break;
                }
            }
            catch
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.SetConsentCheckBox(): Failed to get CheckBox visibility information.");
            }
        }

        //get system time and store fue time into registry
        private void SetFueStarted()
        {
            if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.SetFueStarted()");

            try
            {
                CWinPRTRegistry registry = new CWinPRTRegistry();
                registry.StoreFueStart();
            }
            catch
            {
                // A failure is only logged, and the page still loads and shows.
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.SetFueStarted(): Failed to store FUE start information to registry.");
            }            
        }

        private void ConsentPage_Loaded(object sender, RoutedEventArgs e)
        {
            CreateText();
            SetFueStarted();

            // LayoutRoot is made visible only after CreateText has filled in all the text.
            this.LayoutRoot.Visibility = Visibility.Visible;
            ShowAppBar(false, null);
        }

        /// <summary>
        /// Each localized string is split with Regex.Split, where the pattern \{0} matches the
        /// literal text "{0}". For "Accept {0} and {1}." the first split gives "Accept " and " and
        /// {1}.". The second split gives " and " and ".", and the link texts are placed between
        /// these pieces. A resource without {0}, or without {1} after it, makes sSplit[1] throw,
        /// and nothing here catches that.
        /// </summary>
        private void CreateText()
        {
            this.PageTitle.Text = AppResources.NwwpFUEWeCareTitleText;
            string[] sSplit = null;

            sSplit = Regex.Split(AppResources.NwwpFUEByContinuingText, @"\{0}");
            this.ByContinuingText.Text = sSplit[0];
            this.TosLink.Inlines.Clear();
            this.TosLink.Inlines.Add(AppResources.NwwpCommonServiceTermsLinkTextblockText);

            sSplit = Regex.Split(sSplit[1], @"\{1}");
            this.AndText.Text = sSplit[0];
            this.PpLink.Inlines.Clear();
            this.PpLink.Inlines.Add(AppResources.NwwpFUEPrivacyPolicyLinkTextblockText);

            this.EndContentText.Text = sSplit[1];

           
            // The improvement sentence needs only {0`}`; its link text goes between
            // JoinImprovementText and EndText.
            string[] sSplit2 = Regex.Split(AppResources.NwwpFUEJoinNokiaProductImprovementProgramText, @"\{0}");

            this.JoinImprovementText.Text = sSplit2[0];
            this.ImprovementLink.Inlines.Clear();
            this.ImprovementLink.Inlines.Add(AppResources.NwwpFUEJoinNokiaProductImprovementProgramLinkText);
            this.EndText.Text = sSplit2[1];

            this.BackgroundInstallTextBlock.Text = AppResources.NwwpFUEAppsInstalledInBackgroundText;
            this.AcceptButton.Content = AppResources.NwwpFUEContinueButtonText;

        }

        //Open ToU page
        private void ConsentPageToUPPDetail_Click(object sender, RoutedEventArgs e)
        {
            if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageToUPPDetail_Click()");
            // Navigation is passed as the HideAppBar callback, so it runs from that callback
            // rather than at once.
            HideAppBar(delegate(object s, EventArgs a)
                { this.NavigationService.Navigate(new Uri("/FUELib;component/Pages/ToUPPPage.xaml", UriKind.Relative)); }
            );
        }

        //Accept ToU and continue
        private void ConsentPageAccept_Click(object sender, RoutedEventArgs e)
        {
            CWinPRTRegistry registry;
            // hasAccepted becomes true only when the NVI path is taken. It then skips the Exit
            // call in the non-multivariant branch at the end.
            bool hasAccepted = false;

            if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click()");

            try
            {
                registry = new CWinPRTRegistry();
                // Stores the checkbox state with TimeStamp(). If IsChecked is null, the cast
                // throws; that is only logged, and the handler carries on.
                registry.StoreUserConsent((bool)ImprovementCheckBox.IsChecked, TimeStamp());
            }
            catch
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Failed to strore ImprovementCheckBox.IsChecked information.");
            }

            try
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Check if old nvi service is enabled or new nviservice is enabled.");
                registry = new CWinPRTRegistry();
                // If either read throws, the catch logs it and calls Exit.
                int gdr2Generation = registry.GetRegistryValue(gdr2nvipath, rpcIfGenerationValue);
                int octagonGeneration = registry.GetRegistryValue(octagonnvipath, rpcIfGenerationValue);
                if (supportedRpcIfGeneration == gdr2Generation || supportedRpcIfGeneration == octagonGeneration)
                {
                    hasAccepted = true;
                    int nviUpdateState = Multivariant.InitiateGetBootTimeNviUpdateState();
                    if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): InitiateGetBootTimeNviUpdateState() : " + nviUpdateState);
                    // Only the Needed state leads to the restart note page. Any other returned
                    // state calls Exit.
                    if ((int)CWinPRTRegistry.InitiateGetBootTimeNviUpdateOccurred.Needed == nviUpdateState)
                    {
                        if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): restart is launched. ");
                        // The restart note page ends this handler: the multivariant checks below don't run.
                        this.NavigationService.Navigate(new Uri("/FUELib;component/Pages/NotePage.xaml?Restart", UriKind.Relative));
                        return;
                    }
                    else
                    {
                        Exit();
                    }
                }
            }
            catch
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Failed to get nviservice version.");
                Exit();
            }

            // mvstatus stays Off if the status read throws.
            int mvstatus = (int)CWinPRTRegistry.MultivariantFlag.Off;
            
            try
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Check if multivariant is enabled.");
                registry = new CWinPRTRegistry();
                mvstatus = registry.GetMultivariantStatus();
            }
            catch
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Failed to check if multivariant is enabled.");
                Exit();
            }

            // With multivariant On, a missing SIM leads to the NoSim note page and a present SIM
            // leads to Exit. A failed SIM check calls Exit and leaves simPresent false.
            if ((int)CWinPRTRegistry.MultivariantFlag.On == mvstatus)
            {
                bool simPresent = false;
                try
                {
                    if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Check if SIM is present.");
                    registry = new CWinPRTRegistry();
                    simPresent = registry.IsSimPresent();
                }
                catch
                {
                    if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Failed to check if SIM is present.");
                    Exit();
                }
                if (!simPresent)
                {
                    try
                    {
                        HideAppBar(delegate(object s, EventArgs a)
                            { this.NavigationService.Navigate(new Uri("/FUELib;component/Pages/NotePage.xaml?NoSim", UriKind.Relative));}
                        );
                    }
                    catch
                    {
                        if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): Failed to goto NotePage with NoSim.");
                        Exit();
                    }
                }
                else
                {
                    Exit();
                }
            }
            else
            {
                if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.ConsentPageAccept_Click(): multivariant is not enabled.");
                // Exit is reached here only when the NVI generation check did not match.
                if (!hasAccepted)
                {
                    Exit();
                }
            }
        }
        //Open improvement program page
        private void Improvement_Click(object sender, RoutedEventArgs e)
        {
            if ((null != CFueEtwLogging.Instance())) CFueEtwLogging.Instance().FueInfo("ConsentPage.Improvement_Click()");
            HideAppBar(delegate(object s, EventArgs a)
                { this.NavigationService.Navigate(new Uri("/FUELib;component/Pages/ImprovementPage.xaml", UriKind.Relative)); }
            );
        }

        //Time stamp
        private string TimeStamp()
        {
            // Gives milliseconds since the Unix epoch, truncated by the cast; 1.5 seconds after
            // the epoch gives "1500".
            UInt64 unixTime = (UInt64)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds;
            return unixTime.ToString();
        }

        private void Exit()
        {
            Application.Current.Terminate();
        }
    }
}
