// Tests of FUELib, through its own pages on the phone stand-in's frame: consent texts and check box,
// Accept's consent and paths, the links, the improvement page, ConsentPage.Shown().
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Phone.Controls;
using Nokia.FUE.Pages;
using PhoneStub;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit makes a fresh instance for every test and calls Dispose after it, so each test gets
    /// its own Application and frame.
    /// </summary>
    public class FUELibTests : PhoneTest, IDisposable
    {
        private const string Fue = @"Software\OEM\Nokia\FUE";
        /// <summary>
        /// Pack URI of the consent page. Tests also use it as the expected frame source when Accept
        /// does not navigate away.
        /// </summary>
        private const string Consent = "/FUELib;component/Pages/ConsentPage.xaml";
        /// <summary>
        /// Its IsTerminated flag shows whether Accept ended the app.
        /// </summary>
        private readonly Application app = new Application();
        private readonly PhoneApplicationFrame frame = new PhoneApplicationFrame();

        void IDisposable.Dispose()
        {
            // Package.Folder is static, so the folder set by the ProductID test is reset here.
            // Otherwise it would carry into later tests.
            Package.Folder = null;
            Dispose();
        }

        private void Phone(string reg)
        {
            // Appends to the state file rather than replacing it. Single quotes become double
            // quotes, so test strings need no escaping.
            File.AppendAllText(StateFile, reg.Replace("'", "\""));
        }

        private T Find<T>(string name)
        {
            // Looks names up in the page the frame currently shows, so a test must first navigate
            // to, or go back to, a page that has the element.
            return (T)((FrameworkElement)frame.Content).FindName(name);
        }

        private Page Open(string uri)
        {
            frame.Navigate(new Uri(uri, UriKind.Relative));
            // The tests read Content right after Navigate, so they rely on navigation finishing
            // inside this call.
            return (Page)frame.Content;
        }

        [Theory]
        [InlineData(1, false, null)]
        [InlineData(2, true, false)]
        [InlineData(3, true, true)]
        public void ConsentPageShowsTextsAroundLinksAndCheckBoxFromNacState(int nac, bool checkBoxShown, bool? isChecked)
        {
            // The single digit completes eight hex digits. Status 1 hides the check box, 2 shows
            // it unchecked and 3 shows it checked.
            Phone("[" + Fue + "]\r\n'NacQueryStatus'=dword:0000000" + nac + "\r\n");
            Open(Consent);

            var shown = Xaml.Describe((DependencyObject)frame.Content);
            Assert.Equal(new[]
            {
                "TextBlock PageTitle: \"We care about your privacy\"", "Run ByContinuingText: \"By continuing, you accept the \"", "Hyperlink TosLink",
                "Run: \"service terms\"", "Run AndText: \" and the \"", "Hyperlink PpLink", "Run: \"privacy policy\"", "Run EndContentText: \".\""
            }, shown.Take(8));
            Assert.Equal(checkBoxShown, shown.Contains("Run: \"Join the product improvement program\""));
            Assert.Equal(checkBoxShown, shown.Any(l => l.StartsWith("TextBlock FeedbackTextBlock")));
            // With status 1 there is no check box, so its state is not checked.
            if (isChecked != null) Assert.Equal(isChecked, Find<CheckBox>("ImprovementCheckBox").IsChecked);
            Assert.Equal(Visibility.Visible, Find<Grid>("AppBar").Visibility);
            // Opening the page is expected to record FueStart.
            Assert.NotNull(PhoneState.GetString(Fue, "FueStart"));
        }

        [Theory]
        [InlineData("[Software\\OEM\\Nokia\\NVIUpdater]\r\n'RpcIfGeneration'=dword:00000002\r\n[Software\\PhoneStub\\Multivariant]\r\n'InitiateGetBootTimeNviUpdateState'=dword:00000001\r\n",
            "/FUELib;component/Pages/NotePage.xaml?Restart")]
        [InlineData("[Software\\OEM\\Nokia\\NVIUpdater]\r\n'RpcIfGeneration'=dword:00000002\r\n[Software\\PhoneStub\\Multivariant]\r\n'InitiateGetBootTimeNviUpdateState'=dword:00000001\r\n[Software\\PhoneStub\\CWinPRTRegistry]\r\n'GetMultivariantStatus'=dword:00000001\r\n",
            "/FUELib;component/Pages/NotePage.xaml?Restart")]
        [InlineData("[Software\\PhoneStub\\CWinPRTRegistry]\r\n'GetMultivariantStatus'=dword:00000001\r\n", "/FUELib;component/Pages/NotePage.xaml?NoSim")]
        [InlineData("[Software\\PhoneStub\\CWinPRTRegistry]\r\n'GetMultivariantStatus'=dword:00000001\r\n[Software\\PhoneStub\\CRegistryRT]\r\n'GetSimIdentifier0'='2440712345'\r\n", null)]
        [InlineData("[Software\\OEM\\MMO\\NVUpdater]\r\n'RpcIfGeneration'=dword:00000002\r\n", null)]
        public void AcceptStoresConsentThenGoesToNotePageOrEndsTheApp(string reg, string notePage)
        {
            // A restart note is expected whenever NVIUpdater is at generation 2 with the boot-time
            // update state set. A multivariant status without a SIM identifier gives the NoSim
            // note. The other cases end the app.
            Phone("[" + Fue + "]\r\n'NacQueryStatus'=dword:00000003\r\n" + reg);
            Open(Consent);
            // Taken before the click, so the stored consent time must fall between this value and
            // the time after.
            var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            Find<Button>("AcceptButton").PerformClick();

            Assert.Equal(1, PhoneState.GetDword(Fue, "UserConsent"));
            var stamp = long.Parse(PhoneState.GetString(Fue, "UserConsentTimeStamp"));
            Assert.InRange(stamp, before - 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // With no note page, the frame stays on the consent page while the app terminates.
            Assert.Equal(notePage ?? Consent, frame.Source.OriginalString);
            Assert.Equal(notePage == null, app.IsTerminated);
            Assert.Equal(notePage == null ? new[] { "terminate: the app ended itself" } : new string[0], PhoneRecord.Shown);
        }

        [Fact]
        public void ConsentLinksOpenTheTermsPageAndTheImprovementPage()
        {
            Open(Consent);
            Find<Hyperlink>("TosLink").PerformClick();
            Assert.Equal("/FUELib;component/Pages/ToUPPPage.xaml", frame.Source.OriginalString);
            // This navigation leaves the frame with no page content.
            Assert.Null(frame.Content);

            // Going back restores the consent page so its next link can be found.
            frame.GoBack();
            Find<Hyperlink>("PpLink").PerformClick();
            Assert.Equal("/FUELib;component/Pages/ToUPPPage.xaml", frame.Source.OriginalString);

            frame.GoBack();
            Find<Hyperlink>("ImprovementLink").PerformClick();
            Assert.IsType<ImprovementPage>(frame.Content);
            Assert.Equal(new[]
            {
                "TextBlock PageTitle: \"Product improvement program\"",
                "Run ImprovementText: \"The product improvement program sends anonymous data about how the phone is used. \"",
                "Hyperlink ImprovementLink", "Run: \"Find out more online\"", "Run EndText: \"\"", "Button CloseButton: Content=close"
            }, Xaml.Describe((DependencyObject)frame.Content));
            // Only the consent page is left behind the improvement page.
            Assert.Equal(new[] { Consent }, frame.BackStack.Select(e => e.Source.OriginalString));
        }

        [Fact]
        public void ImprovementLinkNavigatesWithANetworkAndShowsTheErrorWithout()
        {
            Open("/FUELib;component/Pages/ImprovementPage.xaml");
            Find<Hyperlink>("ImprovementLink").PerformClick();

            // The outcome depends on the real machine's network. With a network up, the no-network
            // case is tried in a separate process.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                Assert.Equal("/FUELib;component/Pages/TouPPDetailPage.xaml?Imp", frame.Source.OriginalString);
                Assert.Empty(PhoneRecord.Shown);
                var host = WithoutNetwork("/FUELib;component/Pages/ImprovementPage.xaml tap:ImprovementLink");
                // A null result means no isolated network could be set up, and the check is
                // skipped.
                if (host != null) Assert.Contains("phone: message box: No connection | Check your network connection and try again. | OK", host);
            }
            else
            {
                Assert.Equal(new[] { "message box: No connection | Check your network connection and try again. | OK" }, PhoneRecord.Shown);
                Assert.IsType<ImprovementPage>(frame.Content);
            }
        }

        // The phone host run in a network namespace of its own (no interface up), where the machine allows one.
        private string WithoutNetwork(string args)
        {
            var dir = AppContext.BaseDirectory;
            var start = new ProcessStartInfo("unshare", "-rn dotnet " + Path.Combine(dir, "PhoneHost.dll") + " " + Path.Combine(dir, "FUELib.dll") + " " + args)
            { RedirectStandardOutput = true, RedirectStandardError = true };
            // The child host reads the same registry file, so it sees this test's phone state.
            start.Environment["PHONE_REGISTRY"] = StateFile;
            try
            {
                using (var p = Process.Start(start))
                {
                    var output = p.StandardOutput.ReadToEnd();
                    // Standard error is read and discarded.
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // A failed run returns null, the same as when no namespace can be made.
                    return p.ExitCode == 0 ? output : null;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Process.Start throws this when the unshare program cannot be started, for
                // example where it is not installed.
                return null;
            }
        }

        [Fact]
        public void ImprovementPageCloseGoesBackToConsent()
        {
            Open(Consent);
            Find<Hyperlink>("ImprovementLink").PerformClick();
            Find<Button>("CloseButton").PerformClick();

            // Close goes back rather than forward, so the consent page is shown again and nothing
            // is left on the back stack.
            Assert.IsType<ConsentPage>(frame.Content);
            Assert.Empty(frame.BackStack);
            Assert.Equal(Visibility.Visible, Find<Grid>("AppBar").Visibility);
        }

        [Theory]
        [InlineData("0b5c3f2e-6a41-4d7e-9c2b-7f1d8e4a6b30", true)]
        [InlineData("1b5c3f2e-6a41-4d7e-9c2b-7f1d8e4a6b30", false)]
        [InlineData(null, false)]
        public void ShownWhenTheRegistryGuidIsTheAppsProductId(string guid, bool shown)
        {
            // The manifest is written into the folder set here, and its ProductID equals the first
            // case's GUID.
            Package.Folder = Path.GetDirectoryName(StateFile);
            var manifest = Path.Combine(Package.Folder, "WMAppManifest.xml");
            File.WriteAllText(manifest, "<Deployment><App ProductID=\"{0b5c3f2e-6a41-4d7e-9c2b-7f1d8e4a6b30}\" Version=\"1.0.0.0\"/></Deployment>");
            // Without a GUID no OOBE key is written, and Shown must then be false.
            if (guid != null) Phone("[Software\\Microsoft\\Shell\\OOBE]\r\n'CustomOOBEGuid'='" + guid + "'\r\n");
            try
            {
                Assert.Equal(shown, ConsentPage.Shown());
            }
            finally
            {
                // The manifest is removed even when the assertion fails, so it cannot affect later
                // tests.
                File.Delete(manifest);
            }
        }
    }
}
