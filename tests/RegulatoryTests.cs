// Tests of Regulatory, through its App and pages on the phone stand-in's frame: the full and the
// outside view from the phone state, protocol launches, links, UpdateInfo, TestPage, SpecialPhoneReset, the OBA list.
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Nokia.Analytics;
using PhoneStub;
using Regulatory;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the Regulatory app's pages through App.RootFrame against phone values appended to the
    /// state file. Device files go in a folder whose name is stored as the CNrsRuntime NCopyFile
    /// value. The constructor sets Package.Folder to the built app, creates that folder and records
    /// its name before creating the App. Tests read results from the page tree (Xaml.Describe,
    /// FindName), from PhoneRecord.Shown and AnalyticsHandle.Sent, and from the view model's lists.
    /// The explicit Dispose clears Package.Folder and deletes the file folder before the base
    /// cleanup removes the state file and store.
    /// </summary>
    public class RegulatoryTests : PhoneTest, IDisposable
    {
        private const string Variant = @"Software\OEM\Nokia\Variant";
        /// <summary>
        /// The base state: release name, hex and build id, developer preview on, SAR shown with two
        /// values, and a memory figure. Single quotes become double quotes in State.
        /// </summary>
        private const string Phone = @"
[Software\OEM\Nokia\Variant]
'swid'='Denim'
'swid_hex'='#1560BD'
'BuildID'='02540.00019'
[System\Platform\DeviceTargetingInfo]
'DevOSPreviewEnable'=dword:00000001
[Software\OEM\Nokia\SAR]
'ShowSAR'=dword:00000001
'MaxSARICNIRP'='1.23'
'MaxSARIndia'='0.98'
[Software\PhoneStub\CNrsRuntime]
'GetTotalMemory'=dword:00200000
";
        /// <summary>
        /// The device file area; only its folder name, not its full path, goes into the state.
        /// </summary>
        private readonly string files;
        private readonly Regulatory.App app;

        public RegulatoryTests()
        {
            Package.Folder = Path.Combine(AppContext.BaseDirectory, "Regulatory");
            files = StateFile + ".files";
            Directory.CreateDirectory(files);
            // State appends to the file the base constructor created; this section keeps the
            // NCopyFile value for every test.
            State("[Software\\PhoneStub\\CNrsRuntime]\r\n'NCopyFile'='" + Path.GetFileName(files) + "'\r\n");
            app = new Regulatory.App();
        }

        void IDisposable.Dispose()
        {
            // Package.Folder is static, so it is cleared before the next test class could see it.
            Package.Folder = null;
            Directory.Delete(files, true);
            // The base Dispose runs last and deletes the state file and the isolated store folder.
            Dispose();
        }

        private void State(string reg)
        {
            // Appending lets sections add up across calls, and a later section can override an
            // earlier value.
            File.AppendAllText(StateFile, reg.Replace("'", "\""));
        }

        /// <summary>A file on the phone's file area, which the app copies with NCopyFile.</summary>
        private void PhoneFile(string name, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(files, name), content);
        }

        /// <summary>The start of a PNG of the given size (what a bitmap reads of it).</summary>
        private static byte[] Png(int width, int height)
        {
            // The PNG signature is followed by the IHDR chunk's length (13) and type; the width
            // and height are big-endian 32-bit fields at offsets 16 and 20.
            var png = new byte[24];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
            // Only the low byte of each field is set, so sizes above 255 cannot be made here; 48
            // and 32 fit.
            png[19] = (byte)width;
            png[23] = (byte)height;
            return png;
        }

        private FrameworkElement Open(string uri)
        {
            // Navigation completes inside Navigate, so Content already holds the new page.
            App.RootFrame.Navigate(new Uri(uri, UriKind.Relative));
            return App.RootFrame.Content as FrameworkElement;
        }

        private T Find<T>(string name)
        {
            // The cast throws if the named element is missing or of another type.
            return (T)((FrameworkElement)App.RootFrame.Content).FindName(name);
        }

        private System.Collections.Generic.List<string> Shown()
        {
            // One line per element in tree order, which lets tests use Contains and positional
            // slices.
            return Xaml.Describe((DependencyObject)App.RootFrame.Content);
        }

        [Fact]
        public void FullViewShowsReleaseIdsCountryImageAndSarFromThePhone()
        {
            State(Phone);
            // The file has a byte-order mark and a trailing CRLF, yet the French output shows the
            // country was still recognised.
            PhoneFile("coo.txt", Encoding.UTF8.GetBytes("\ufeffChina\r\n"));
            PhoneFile("imagelabel_dark.png", Png(48, 32));
            var culture = CultureInfo.CurrentUICulture;
            // The culture only covers the page load, and the finally restores it even when
            // navigation throws.
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            try
            {
                Open("/MainPage.xaml");
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
            }

            var shown = Shown();
            Assert.Contains("TextBlock ReleaseInfoText: \"Lumia Denim\"", shown);
            // The stored hex #1560BD becomes the text colour with full alpha: FF, 15, 60, BD.
            Assert.Equal(Color.FromArgb(0xFF, 0x15, 0x60, 0xBD), ((SolidColorBrush)Find<TextBlock>("ReleaseInfoText").Foreground).Color);
            Assert.Contains("TextBlock CountryOfOrigin: \"Fabriqué en Chine\"", shown);
            Assert.Contains("Image DPPImage: Source=bitmap 48x32", shown);
            Assert.Contains("TextBlock MaxSARIndia: \"Max SAR India: 0.98 W/kg in 1g tissue mass\"", shown);
            Assert.Contains("HyperlinkButton PoliciesAndAgreements: Content=Policies and agreements", shown);
            // Seven lines from "More information" on cover RAM (0x00200000 shown as "2 GB"), build
            // id and application version, in that order.
            var ids = string.Join("|", shown.SkipWhile(l => !l.Contains("More information")).Take(7));
            Assert.Equal("TextBlock: \"More information\"|TextBlock: \"RAM\"|TextBlock: \"2 GB\"|TextBlock: \"Build ID\"|TextBlock: \"02540.00019\"|TextBlock: \"Application Version\"|TextBlock: \"1.0.0.0\"", ids);
        }

        [Theory]
        [InlineData(true, "1", "DPPImage SARPanel")]
        [InlineData(false, "1", "SARPanel")]
        [InlineData(true, "0", "DPPImage")]
        [InlineData(false, "0", "TitlePanel PrivacyLinkPanel EnhancementsInfoPanel MoreInfoPanel")]
        public void OutsideLaunchShowsOnlyLabelImageAndSarElseTheFullView(bool image, string showSar, string visible)
        {
            // The second SAR section overrides ShowSAR. An outside launch shows only the label
            // image and SAR panel when either exists, and the full view when neither does.
            State(Phone + "[Software\\OEM\\Nokia\\SAR]\r\n'ShowSAR'=dword:0000000" + showSar + "\r\n");
            if (image) PhoneFile("imagelabel_dark.png", Png(48, 32));

            Open("/MainPage.xaml?launch=outside");

            var panels = new[] { "TitlePanel", "PrivacyLinkPanel", "EnhancementsInfoPanel", "MoreInfoPanel", "DPPImage", "SARPanel" };
            // Visible panels are joined in array order, which the expected strings follow.
            Assert.Equal(visible, string.Join(" ", panels.Where(p => Find<UIElement>(p).Visibility == Visibility.Visible)));
        }

        [Fact]
        public void SarFileWinsOverTheRegistryAndMartiniPr15ShowsCyan()
        {
            // This hardware variant and firmware make the page show the older release and its
            // colour, although the Variant key names the newer one.
            State(Phone + @"[System\Platform\DeviceTargetingInfo]
'PhoneHardwareVariant'='RM-1045'
'PhoneFirmwareRevision'='02061.00066.14353.31001'
");
            // Values in sar.txt, one "name value" pair per line, replace the registry's 1.23.
            PhoneFile("sar.txt", Encoding.UTF8.GetBytes("MaxSARICNIRP 1.50\nMaxSARIndia 1.10\n"));

            Open("/MainPage.xaml");

            var shown = Shown();
            Assert.Contains("TextBlock MaxSARICNIRP: \"Max SAR ICNIRP: 1.50 W/kg in 10g tissue mass\"", shown);
            Assert.Contains("TextBlock ReleaseInfoText: \"Lumia Cyan\"", shown);
            Assert.Equal(Color.FromArgb(0xFF, 0, 0xFF, 0xFF), ((SolidColorBrush)Find<TextBlock>("ReleaseInfoText").Foreground).Color);
        }

        /// <summary>
        /// Each launch URI goes to its target. "purged" means the back stack is empty afterwards,
        /// which is true for the feedback and policies targets only.
        /// </summary>
        [Theory]
        [InlineData("nokiafeedback://app/?survey=7", "/NPSSurvey;component/NetPromoterScore.xaml?survey=7", true)]
        [InlineData("nokiafeedback://consent", "/NPSSurvey;component/NetPromoterScore.xaml?launchNACConsent=true", true)]
        [InlineData("nokiafeedback://device/?id=3", "/NPSSurvey;component/NotificationPage.xaml?id=3", true)]
        [InlineData("nokiacommonui://reboot/?v=1.0", "/FUELib;component/Pages/NotePage.xaml?Reboot", false)]
        [InlineData("nokiacommonui://policies?legalnotice=eu", "/Regulatory;component/privacy.xaml?purgeBackStack&legalnotice=eu", true)]
        [InlineData("nokiacommonui://policies", "/Regulatory;component/privacy.xaml?purgeBackStack", true)]
        [InlineData("nokiacommonui://colorvariant", "/Regulatory;component/ColorVariantPage.xaml", false)]
        [InlineData("regui:ShowPage?Des=/regui;component/MainPage.xaml?operator=CMCC&path=SMS", "/regui;component/MainPage.xaml?operator=CMCC&path=SMS", false)]
        public void ProtocolLaunchGoesToItsTarget(string launch, string target, bool purged)
        {
            State(Phone);

            // The launch URI is escaped so its own "?" and "&" stay inside the encodedLaunchUri
            // value.
            Open("/Protocol?encodedLaunchUri=" + Uri.EscapeDataString(launch));

            Assert.Equal(target, App.RootFrame.Source.OriginalString);
            // CanGoBack false means the back stack was cleared.
            Assert.Equal(purged, !App.RootFrame.CanGoBack);
        }

        [Fact]
        public void MainPageLinksOpenUpdateInfoAndPoliciesAndRecolourOnTouch()
        {
            State(Phone);
            Open("/MainPage.xaml");
            var policies = Find<HyperlinkButton>("PoliciesAndAgreements");

            // Pressing takes the accent colour; releasing returns to the foreground colour.
            policies.PerformMouse(true);
            Assert.Equal(Application.Current.Resources["PhoneAccentColor"], ((SolidColorBrush)policies.Foreground).Color);
            policies.PerformMouse(false);
            Assert.Equal(Application.Current.Resources["PhoneForegroundColor"], ((SolidColorBrush)policies.Foreground).Color);
            policies.PerformClick();
            Assert.Equal("/privacy.xaml", App.RootFrame.Source.OriginalString);

            App.RootFrame.PressBack();
            // Back returns to the main page before the tap on the release panel.
            Find<UIElement>("ReleaseInfoPanel").PerformTap();
            Assert.Equal("/UpdateInfo.xaml", App.RootFrame.Source.OriginalString);
            Assert.Contains("browser: http://www.vendor.example/mobile/device-update", PhoneRecord.Shown);
        }

        [Fact]
        public void PrivacyLinksOpenTheBrowserOrTheImprovementPage()
        {
            State(Phone);
            // The legal notice parameter picks the open-source link's region, and the second
            // browser line ends in it.
            Open("/privacy.xaml?legalnotice=eu");
            Assert.Equal("policies and agreements", Find<TextBlock>("PageTitle").Text);
            // Indexes follow document order: 1 opens the privacy policy, 2 the improvement page
            // and 4 the open-source page.
            var links = Xaml.Elements((DependencyObject)App.RootFrame.Content).OfType<Hyperlink>().ToList();

            links[1].PerformClick();
            links[4].PerformClick();
            Assert.Equal(new[] { "browser: http://www.vendor.example/mobile/privacypolicy", "browser: http://www.vendor.example/mobile/opensource/eu" }, PhoneRecord.Shown);
            // The privacy-policy click is also sent to analytics under the page's name as the code
            // spells it.
            Assert.Contains("Regulatory | PoliciesAndAgreemenetsPage | user activity PrivacyPolicy_Click", AnalyticsHandle.Sent);

            links[2].PerformClick();
            Assert.Equal("/nip.xaml", App.RootFrame.Source.OriginalString);
            var nipLink = Xaml.Elements((DependencyObject)App.RootFrame.Content).OfType<Hyperlink>().Single();
            nipLink.PerformClick();
            Assert.Equal("browser: http://www.microsoft.com/mobile/privacy", PhoneRecord.Shown.Last());
        }

        /// <summary>
        /// UpdateInfo opens the browser as soon as it loads. Back then returns to the main page or,
        /// when UpdateInfo was the first page, ends the app.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateInfoOpensTheBrowserAndBackLeavesIt(bool fromMainPage)
        {
            State(Phone);
            if (fromMainPage) Open("/MainPage.xaml");
            Open("/UpdateInfo.xaml");
            Assert.Equal("browser: http://www.vendor.example/mobile/device-update", PhoneRecord.Shown.Last());

            App.RootFrame.PressBack();

            if (fromMainPage) Assert.Equal("/MainPage.xaml", App.RootFrame.Source.OriginalString);
            else Assert.Equal("terminate: the app ended itself", PhoneRecord.Shown.Last());
        }

        [Fact]
        public void TestPageLaunchesBootAgentsAndShowsTheMemoryLog()
        {
            State(Phone);
            // Each log line is "used limit". The "broken" line is skipped, and the limit comes
            // from the last valid line.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var log = new StreamWriter(store.CreateFile("memlog.txt")))
                log.Write("300 1000\n200 1000\nbroken\n500 1000\n");
            Open("/TestPage.xaml");
            foreach (var button in new[] { "LaunchOnBootForTestButton", "LaunchOnRestartAfterUpdateForTestButton", "LaunchOnRestartAfterUnexpectedTerminationForTestButton" })
                Find<Button>(button).PerformClick();
            Assert.Equal(new[] { "boot agents: launch on boot (test)", "boot agents: launch on restart after update (test)", "boot agents: launch on restart after unexpected termination (test)" },
                PhoneRecord.Shown.Where(l => l.StartsWith("boot agents:")));

            // The tests tick the timer twice before the memory figures are read.
            DispatcherTimer.TickStarted();
            DispatcherTimer.TickStarted();

            // Of 300, 200 and 500 the maximum is 500 and the minimum 200; the limit is 1000.
            Assert.Equal(new[] { "500", "200", "1000" }, new[] { "MaxMem", "MinMem", "MemLimit" }.Select(n => Find<TextBlock>(n).Text));
            // The list shows the used values newest first: 500, 200, 300.
            Assert.Equal(new object[] { 500UL, 200UL, 300UL }, Find<ListBox>("MemoryList").TreeChildren().Cast<ListBoxItem>().Select(i => i.Content));
        }

        /// <summary>
        /// Only an IMSI beginning 24407 lists "Operator B". Tapping index 1 writes "key-b" to
        /// mvsim.mxl; without a tap an empty configuration is written.
        /// </summary>
        [Theory]
        [InlineData("244070123456789", 1, "key-b")]
        [InlineData("244070123456789", -1, "")]
        [InlineData("358400123456789", -1, "")]
        public void SpecialPhoneResetListsConfigurationsAndResetsToTheChosenOne(string imsi, int chosen, string written)
        {
            State(Phone + @"[Software\PhoneStub\CNrsRuntime]
'ReadSIMInformation'='" + imsi + @"'
[Software\OEM\Nokia\MultiVariant]
'MvSim'='MV-A'
[Software\OEM\Nokia\MultiVariant\CustomerConfigurations]
'A'='Operator A'
'B'='Operator B'
[Software\OEM\Nokia\MultiVariant\CustomerConfigurations\MVSIMTarget]
'A'='key-a'
'B'='key-b'
");
            Open("/SpecialPhoneReset.xaml");
            var shown = string.Join("|", Shown());
            Assert.Contains("TextBlock currentConfig: \"MV-A\"", shown);
            Assert.Equal(imsi.StartsWith("24407"), shown.Contains("TextBlock: \"Operator B\""));

            // A negative index skips the tap, so nothing is chosen.
            if (chosen >= 0) ((UIElement)Find<ListBox>("listOfConfig").TreeChildren().ElementAt(chosen)).PerformTap();
            Find<Button>("resetButton").PerformClick();
            // Cancel after reset adds nothing to the record, which then holds only the reset and
            // the termination.
            Find<Button>("cancelButton").PerformClick();

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = new StreamReader(store.OpenFile("mvsim.mxl", FileMode.Open)))
                Assert.Equal(written, file.ReadToEnd());
            // The reset line quotes the configuration written to the file, then the app ends
            // itself.
            Assert.Equal(new[] { "reset: special phone reset, configuration \"" + written + "\"", "terminate: the app ended itself" }, PhoneRecord.Shown);
            Assert.Equal(Visibility.Visible, Find<UIElement>("resetting").Visibility);
        }

        [Fact]
        public void ObaListHoldsTheBootAgentsAndTheShownPackagesSortedByName()
        {
            State(Phone + @"[Software\PhoneStub\MPG]
'Name'='Feedback survey'
'Version'='2.0.1'
[Software\PhoneStub\SimUnlockVersionProvider]
'Name'='SIM unlock'
[Software\Microsoft\Shell\OOBE]
'CustomOOBEGuid'='5c2144d7-5f6b-4db9-8cf5-0b0ffb2b3cae'
");
            Open("/MainPage.xaml");

            // SIM unlock has a name but no version and is left out. The firmware notifier and
            // first-use entries carry their assemblies' versions, and the list is sorted by name.
            Assert.Equal(new[] { "Feedback survey 2.0.1", "Firmware Update Notifier " + typeof(FirmwareUpdateNotifier.FirmwareUpdateNotifier).Assembly.GetName().Version, "Lumia First Use Experience " + typeof(Nokia.FUE.Pages.ConsentPage).Assembly.GetName().Version },
                App.ViewModel.OBAInfoList.Select(i => i.ItemName + " " + i.ItemValue));
        }

        [Fact]
        public void HalfAGigabyteOfMemoryShowsAs512MB()
        {
            // 0x00080000 is a quarter of 0x00200000, which shows as "2 GB", so it shows as "512
            // MB".
            State(Phone.Replace("dword:00200000", "dword:00080000"));

            // The list is built directly, without opening a page.
            App.ViewModel.LoadIdList();

            Assert.Equal("512 MB", App.ViewModel.IdInfoList.First(i => i.ItemName == "RAM").ItemValue);
        }

        [Fact]
        public void LabelImageChangeIsNotifiedUnderItsPropertyName()
        {
            State(Phone);
            PhoneFile("imagelabel_dark.png", Png(48, 32));
            var changed = new System.Collections.Generic.List<string>();
            App.ViewModel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Loading the label image raises exactly one change, under DPPImageSource.
            App.ViewModel.LoadDPPImage();

            Assert.Equal(new[] { "DPPImageSource" }, changed);
        }
    }
}
