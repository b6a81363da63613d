// Tests of StandbySettings through its pages on the app's root frame. The API's token check stays in
// force: the tests begin behind it, opening App.StandbyScreenApi under one of ElneVo's test-app GUIDs. The app
// is the tests' own (the ProductID of tests/WMAppManifest.xml). Branches that need a phone OS build of GDR3
// (pinboards, the service update) run on a phone state with such a build.
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ElneVo;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Nokia.Analytics;
using Nokia.StandbySettings;
using Nokia.StandbySettings.Controls;
using PhoneStub;
using StandbySettings.Pages;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs each settings page against a simulated phone and checks what it writes back to the
    /// phone state, tiles, launches and analytics. The constructor resets shared state and writes
    /// the default phone state: AlwaysOn mode, with Weather as the app-graphic provider. A test may
    /// call Phone again to replace that state, or Gdr3 to switch the OS build, before Start builds
    /// the app and navigates. Assertions then read PhoneState, PhoneRecord.Shown and
    /// AnalyticsHandle.Sent. Pages that draw tile images in the background are synchronised through
    /// Until, TileImagesWritten and NoTileImages.
    /// </summary>
    public class StandbySettingsTests : PhoneTest
    {
        private const string Service = @"Software\PhoneStub\StandbyScreenInterface";
        private const string Settings = Service + @"\Settings";
        private const string Glance = @"Software\OEM\Nokia\GLANCEPROVIDER";
        private static readonly Guid TestApp = new Guid("aeae96fd-08d3-45a3-865a-3178a317c978");
        private static readonly Guid Weather = new Guid("36f6b388-89e7-4a02-a2ea-e5afc589a694");
        private readonly Guid own;

        public StandbySettingsTests()
        {
            // Relative paths such as the state file and the manifest resolve against the test
            // output folder, whatever directory the runner starts in.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // The GUID of the tests' own app, which the pages write as the provider when they make
            // this app the source of the app graphic.
            own = StandbyScreen.GetCurrentApplicationGuid();
            // Clears any API left open by an earlier test, so each test starts with the check in
            // force until Start opens the API.
            App.StandbyScreenApi = null;
            // The analytics log is static; clearing it lets each test assert only on the events it
            // caused.
            AnalyticsHandle.Sent.Clear();
            // Tile images are written into this folder, and NoTileImages lists it, so it has to
            // exist before any page runs.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) store.CreateDirectory("Shared/ShellContent");
            Phone("AlwaysOn", Weather);
        }

        // A standby-screen service (API 2060, colour panel) with this app and Weather as providers, a
        // lock-screen glance app, a WVGA screen; the settings' mode and the current app-graphic provider given.
        private void Phone(string mode, Guid provider, string more = "")
        {
            // WriteAllText replaces the whole state, so a later call in a test discards the
            // constructor's default. Registry-file dwords are hex: nightModeStartHour 16 is 22,
            // which the start-time picker shows as 22:00. The text in more is appended after these
            // sections, which is how tests add keys and values.
            File.WriteAllText(StateFile, "Windows Registry Editor Version 5.00\r\n\r\n" + $@"[{Service}]
""Available""=dword:1
""AppGraphicEnabled""=dword:1
""APIVersion""=dword:80c
""Active""=dword:1
""MaxAppGraphicWidth""=dword:60
""MaxAppGraphicHeight""=dword:30
""CurrentAppGraphicProvider""=""{provider}""

[{Service}\PanelProperties]
""DisplayPanelWidthPixels""=dword:2d0
""DisplayPanelHeightPixels""=dword:500
""DisplayPanelMode""=""Mode3bit""

[{Settings}]
""mode""=""{mode}""
""nightMode""=""Off""
""nightModeStartHour""=dword:16
""nightModeEndHour""=dword:7
""switchOffTimeout""=dword:64
""drawElements""=dword:7

[{Service}\AppGraphicProviders\{own}]
[{Service}\AppGraphicProviders\{Weather}]
[Software\PhoneStub\InstallationManager\Packages\{Weather}]
""Name""=""Weather""

[Software\OEM\Nokia\GlanceApps\0]
""Name""=""Lock screen""

[Software\PhoneStub\DeviceExtendedProperties]
""PhysicalScreenResolution""=""480,800""
" + more);
        }

        private static void Gdr3()
        {
            // Raises the reported OS version so that the build-dependent branches are taken.
            PhoneState.Set(@"Software\PhoneStub\Device", "OSVersion", "8.0.10492.0");
            PhoneState.Start("Tests");
        }

        // The app starts; behind the check the test opens the API as one of ElneVo's test apps.
        private static PhoneApplicationFrame Start(string page, bool behindCheck = true)
        {
            // Services start before the API is opened, so the app itself never holds the token.
            // With behindCheck false, App.StandbyScreenApi stays null from the constructor.
            new App().StartServices();
            if (behindCheck) App.StandbyScreenApi = new StandbyScreen(TestApp);
            App.RootFrame.Navigate(new Uri(page, UriKind.Relative));
            return App.RootFrame;
        }

        private static T Find<T>(PhoneApplicationFrame frame, string name)
        {
            // Looks the name up on the page now shown by the frame. A name that is not found gives
            // null for a reference type, and a wrong T throws on the cast.
            return (T)((FrameworkElement)frame.Content).FindName(name);
        }

        private static void Pick(PhoneApplicationFrame frame, string control, string key)
        {
            var values = Find<CustomMultiValueControl>(frame, control);
            // Setting SelectedItem drives the page's selection handler just as a user pick would.
            // First throws if no item has the key, so a mistyped key fails the test loudly.
            values.MultiValue.SelectedItem = values.Items.First(i => i.Key == key);
        }

        private static void Until(Func<bool> done)
        {
            // Polls for up to about five seconds (500 checks, 10 ms apart).
            for (int i = 0; i < 500 && !done(); i++) Thread.Sleep(10);
            // Checks once more after the loop, so a condition that becomes true on the last wait
            // still passes, while a timeout fails here.
            Assert.True(done());
        }

        // MyTextPage updates its graphic and tile images in the background; the wide tile image comes last.
        private static void TileImagesWritten()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                Until(() => store.FileExists("Shared/ShellContent/WideBackgroundImage.jpg"));
            // Waiting only for the file would let a test assert before the tile update that uses
            // the images has run.
            Thread.Sleep(50); // the tile's own update follows its images

        }

        private static void NoTileImages()
        {
            // Removes the images left by an earlier visit, so the next TileImagesWritten waits for
            // freshly written ones instead of passing at once.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (var name in store.GetFileNames("Shared/ShellContent/*")) store.DeleteFile("Shared/ShellContent/" + name);
        }

        [Fact]
        public void MainPage_StartedWithTheCheckInForce_HidesTheControls()
        {
            // No API is opened here, so the page runs with the token check in force.
            var frame = Start("/Pages/MainPage.xaml", behindCheck: false);

            Assert.Null(App.StandbyScreenApi);
            Assert.Equal(Visibility.Collapsed, Find<ScrollViewer>(frame, "GlanceScrollViewer").Visibility);
            // The mode is still the seeded value, so the page wrote nothing to the settings.
            Assert.Equal("AlwaysOn", PhoneState.GetString(Settings, "mode"));
        }

        [Fact]
        public void MainPage_SettingsUnread_HidesTheControlsAndWritesNoSettings()
        {
            // Renaming the section header moves the seeded settings values under another key, so
            // the Settings key does not exist when the page starts.
            File.WriteAllText(StateFile, File.ReadAllText(StateFile).Replace("[" + Settings + "]", "[" + Service + @"\Unread]"));
            var frame = Start("/Pages/MainPage.xaml");

            Assert.Equal(Visibility.Collapsed, Find<ScrollViewer>(frame, "GlanceScrollViewer").Visibility);
            // Failing to read the settings must not create the key by writing defaults.
            Assert.False(PhoneState.KeyExists(Settings));
        }

        [Fact]
        public void MainPage_ModePicker_WritesTheModeAndKeepsTheLastActiveOne()
        {
            var frame = Start("/Pages/MainPage.xaml");
            // "ON" is the item the page shows for the seeded AlwaysOn mode.
            Assert.Equal("ON", Find<CustomMultiValueControl>(frame, "StandbyScreenModeList").MultiValue.SelectedItem.ToString());

            Pick(frame, "StandbyScreenModeList", "Quick");

            // The "Quick" item is stored as the ForcedBatterySaverSwitchOffTimer mode, and the
            // app's own tile is updated with its name.
            Assert.Equal("ForcedBatterySaverSwitchOffTimer", PhoneState.GetString(Settings, "mode"));
            Assert.Contains(PhoneRecord.Shown, s => s.StartsWith("tile: / FlipTileData") && s.Contains("BackContent=Quick Standby Screen"));
            Pick(frame, "StandbyScreenModeList", "Off");
            Assert.Equal("Off", PhoneState.GetString(Settings, "mode"));
            StandbyScreenMode kept;
            // Choosing Off stores the previous active mode, here the Quick one, so a later switch
            // back on can restore it.
            Assert.True(IsolatedStorageSettings.ApplicationSettings.TryGetValue("GlanceActiveMode", out kept));
            Assert.Equal(StandbyScreenMode.ForcedBatterySaverSwitchOffTimer, kept);
            // Off also drops the pinboard: no provider, no internal glance app.
            Assert.Equal(Visibility.Collapsed, Find<StackPanel>(frame, "ContentSettingsPanel").Visibility);
            Assert.Equal(Guid.Empty, App.StandbyScreenApi.GetCurrentAppGraphicProvider());
            // -1 in OBAProvider is what the page writes when no internal glance app is chosen.
            Assert.Equal(-1, PhoneState.GetDword(Glance, "OBAProvider"));
        }

        [Fact]
        public void MainPage_ChargingToggle_WritesAlwaysOnInCharger()
        {
            // The charging toggle's panel is visible in SwitchOffTimer mode, which is why this
            // test replaces the default AlwaysOn state.
            Phone("SwitchOffTimer", Weather);
            var frame = Start("/Pages/MainPage.xaml");
            var toggle = Find<ToggleSwitch>(frame, "AlwaysOnCharging");
            Assert.Equal(Visibility.Visible, Find<StackPanel>(frame, "AlwaysOnChargingPanel").Visibility);

            toggle.PerformTap();
            Assert.Equal(1, PhoneState.GetDword(Settings, "alwaysOnInCharger"));
            Assert.Equal("ON (CHARGING)", toggle.Content);
            // A second tap writes 0, so the toggle flips the value rather than only setting it.
            toggle.PerformTap();
            Assert.Equal(0, PhoneState.GetDword(Settings, "alwaysOnInCharger"));
        }

        [Fact]
        public void MainPage_NightModePicker_WritesTheModeAndColour()
        {
            var frame = Start("/Pages/MainPage.xaml");

            Pick(frame, "NightModeSelector", "SetTimeRed");
            // A night-mode item carries both a schedule and a colour: SetTimeRed gives Scheduled
            // with 0xFF0000.
            Assert.Equal("Scheduled", PhoneState.GetString(Settings, "nightMode"));
            Assert.Equal(0xFF0000, PhoneState.GetDword(Settings, "nightModeCustomColor"));
            Assert.Equal(Visibility.Visible, Find<StackPanel>(frame, "SetTimePanel").Visibility);

            Pick(frame, "NightModeSelector", "SetTimeBlue");
            Assert.Equal(0x0000FF, PhoneState.GetDword(Settings, "nightModeCustomColor"));
            Pick(frame, "NightModeSelector", "Off");
            Assert.Equal("Off", PhoneState.GetString(Settings, "nightMode"));
            // Off also resets the colour to 0, not only the mode.
            Assert.Equal(0, PhoneState.GetDword(Settings, "nightModeCustomColor"));
        }

        [Fact]
        public void MainPage_NightModeColour_ShowsAsItsItemOnTheNextStart()
        {
            // The extra section adds values to the Settings key. Colour ff00 is 0x00FF00, which
            // the picker maps back to its green item.
            Phone("AlwaysOn", Weather, $"[{Settings}]\r\n\"nightMode\"=\"Scheduled\"\r\n\"nightModeCustomColor\"=dword:ff00\r\n");
            var frame = Start("/Pages/MainPage.xaml");

            Assert.Equal("Night (Green)", Find<CustomMultiValueControl>(frame, "NightModeSelector").MultiValue.SelectedItem.ToString());
            Assert.Equal(Visibility.Visible, Find<StackPanel>(frame, "SetTimePanel").Visibility);
        }

        [Fact]
        public void MainPage_TimePickers_WriteTheNightModeTimes()
        {
            var frame = Start("/Pages/MainPage.xaml");
            var start = Find<CustomTimeValueControl>(frame, "StartTime");
            // 22:00 comes from the seeded nightModeStartHour, 0x16.
            Assert.Equal(DateTime.Today.AddHours(22), start.TimeValue.Value);

            start.TimeValue.Value = DateTime.Today.AddHours(23).AddMinutes(15);
            Find<CustomTimeValueControl>(frame, "EndTime").TimeValue.Value = DateTime.Today.AddHours(6).AddMinutes(45);

            // Hours and minutes are stored as four separate dwords; the minutes are absent from
            // the seeded state, so these values come from the pickers.
            Assert.Equal(new int?[] { 23, 15, 6, 45 }, new[] { "nightModeStartHour", "nightModeStartMinute", "nightModeEndHour", "nightModeEndMinute" }.Select(v => PhoneState.GetDword(Settings, v)));
        }

        [Fact]
        public void MainPage_PinboardPicker_SetsTheProviderAndTheInternalGlanceApp()
        {
            Gdr3();
            var frame = Start("/Pages/MainPage.xaml");
            var pinboards = Find<ListPicker>(frame, "PinboardContentList");
            // The pinboard list fills in the background and is enabled only when it is ready, so
            // the test waits before reading it.
            Until(() => pinboards.IsEnabled);
            Assert.Equal(new[] { "OFF", "Weather", "Lock screen", "Glance Screen" }, pinboards.Items.Select(i => i.ToString()));
            Assert.Equal("Weather", pinboards.SelectedItem.ToString());

            // Index 2 is "Lock screen". It makes this app the provider and writes 0 to
            // OBAProvider.
            pinboards.SelectedIndex = 2;
            Assert.Equal(own.ToString(), PhoneState.GetString(Service, "CurrentAppGraphicProvider"));
            Assert.Equal(0, PhoneState.GetDword(Glance, "OBAProvider"));
            // That pick navigated to LockScreenPage, so the test goes back before picking on
            // MainPage again.
            frame.GoBack(); // the pick opened the lock-screen page
            pinboards.SelectedIndex = 0;
            // OFF both clears the provider to Guid.Empty and writes -1 to OBAProvider.
            Assert.Equal(Guid.Empty, App.StandbyScreenApi.GetCurrentAppGraphicProvider());
            Assert.Equal(-1, PhoneState.GetDword(Glance, "OBAProvider"));
        }

        [Fact]
        public void MainPage_OpenAppButton_OpensTheSelectedProvidersTarget()
        {
            Gdr3();
            var frame = Start("/Pages/MainPage.xaml");
            var pinboards = Find<ListPicker>(frame, "PinboardContentList");
            Until(() => pinboards.IsEnabled);

            Assert.Equal("Pin to Start", Find<Button>(frame, "OpenAppButton").Content);
            // With Weather selected, the button launches Weather by its GUID.
            Find<Button>(frame, "OpenAppButton").PerformClick();
            Assert.Contains("launch: " + Weather, PhoneRecord.Shown.First(s => s.StartsWith("launch:")));
            pinboards.SelectedIndex = 2;
            // The Lock screen item opens the page that explains the lock-screen route.
            Assert.Equal("/Pages/LockScreenPage.xaml", frame.Source.OriginalString);
            frame.GoBack();
            NoTileImages();
            // The Glance Screen item opens MyTextPage, which writes tile images; the old ones are
            // removed first so the wait below sees the new ones.
            pinboards.SelectedIndex = 3;
            Assert.Equal("/Pages/MyTextPage.xaml", frame.Source.OriginalString);
            TileImagesWritten();
            // The event's suffix, 10000, is the same number MyTextPage writes to OBAProvider for
            // this app.
            Assert.Contains("user activity OpenAppButton_10000", string.Join("\n", AnalyticsHandle.Sent));
        }

        [Fact]
        public void MainPage_ServiceUpdate_RestartReboots()
        {
            Gdr3();
            PhoneState.Set(@"Software\PhoneStub\ServiceUpdater", "UpdateReady", 1);
            // Answers are consumed by message boxes in order, and the value is the chosen button's
            // index: 0 is "Restart".
            PhoneRecord.Answers.Enqueue(0);

            var frame = Start("/Pages/MainPage.xaml");

            Assert.Equal("message box: Restart required! | Standby Screen new release requires phone restart before you can change settings | Restart, Later | Alert", PhoneRecord.Shown[0]);
            Assert.Contains("reboot: system reboot", PhoneRecord.Shown);
            Assert.Equal("/Pages/RebootPage.xaml", frame.Source.OriginalString);
        }

        [Fact]
        public void MainPage_ServiceUpdate_LaterStaysWithoutSettings()
        {
            Gdr3();
            PhoneState.Set(@"Software\PhoneStub\ServiceUpdater", "UpdateReady", 1);
            // Index 1 is "Later". The page stays, loads no settings and marks a reboot as pending.
            PhoneRecord.Answers.Enqueue(1);

            var frame = Start("/Pages/MainPage.xaml");

            Assert.StartsWith("message box: Restart required!", PhoneRecord.Shown[0]);
            Assert.DoesNotContain("reboot: system reboot", PhoneRecord.Shown);
            Assert.Equal("/Pages/MainPage.xaml", frame.Source.OriginalString);
            Assert.Empty(Find<CustomMultiValueControl>(frame, "StandbyScreenModeList").Items);
            Assert.Equal(Visibility.Collapsed, Find<ScrollViewer>(frame, "GlanceScrollViewer").Visibility);
            Assert.Equal(1, PhoneState.GetDword(@"Software\PhoneStub\DeviceToolkitClient", "RebootPending"));
        }

        [Fact]
        public void MainPage_ServiceUpdateFailing_ShowsTheFailedDialogAndTheSettings()
        {
            Gdr3();
            // No answer is queued, since the failure dialog has only "Close".
            PhoneState.Set(@"Software\PhoneStub\ServiceUpdater", "UpdateFails", 1);

            var frame = Start("/Pages/MainPage.xaml");

            Assert.Equal("message box: Unable to install service! | Check network connection and if you have recently reinstalled Glance Screen from the store, restart your phone before trying again. | Close | Error", PhoneRecord.Shown[0]);
            // After a failed update the settings still load.
            Assert.NotEmpty(Find<CustomMultiValueControl>(frame, "StandbyScreenModeList").Items);
        }

        [Fact]
        public void MainPage_LeavingByBack_ReportsTheChangedSettingsAndClosesTheApp()
        {
            var frame = Start("/Pages/MainPage.xaml");
            Pick(frame, "StandbyScreenModeList", "Timeout");
            // The toggle is tapped between the two picks, yet its event is expected last.
            // Analytics are reported when the page is left by Back, not as each change happens.
            Find<ToggleSwitch>(frame, "AlwaysOnCharging").PerformTap();
            Pick(frame, "NightModeSelector", "SetTimeRed");

            frame.PressBack();

            Assert.Equal(new[] { "StandbyScreenModeList_Timeout", "NightModeSelector_SetTimeRed", "AlwaysOnChargingMode_1" },
                AnalyticsHandle.Sent.Where(s => s.Contains("| MainPage | user activity")).Select(s => s.Substring(s.LastIndexOf(' ') + 1)));
            Assert.EndsWith("| session stop", AnalyticsHandle.Sent.Last());
            Assert.Contains("back: app closed", PhoneRecord.Shown);
        }

        [Fact]
        public void LockScreenPage_Link_LaunchesLockScreenSettings()
        {
            var frame = Start("/Pages/LockScreenPage.xaml");
            // Single throws unless the paragraph holds exactly one Hyperlink.
            var link = Find<Paragraph>(frame, "LockScreenSettingsLaunchParagraph").Inlines.OfType<Hyperlink>().Single();
            Assert.StartsWith("Standby screen can be accessed from your lock screen.", Find<TextBlock>(frame, "IntroText").Text);

            link.PerformClick();

            Assert.Contains("launch: ms-settings-lock:", PhoneRecord.Shown);
        }

        [Fact]
        public void MyTextPage_GlanceOff_PromptTurnsItOnWithTheLastModeAndSetsTheProvider()
        {
            Phone("Off", Weather);
            // The mode stored by an earlier switch to Off, which the prompt restores.
            IsolatedStorageSettings.ApplicationSettings.Add("GlanceActiveMode", StandbyScreenMode.SwitchOffTimer);
            // 0 answers OK to the prompt.
            PhoneRecord.Answers.Enqueue(0);

            Start("/Pages/MyTextPage.xaml");
            TileImagesWritten();

            Assert.Equal("message box: Glancing... | OFF (MOVEMENT) | OK, Cancel | None", PhoneRecord.Shown[0]);
            Assert.Equal("SwitchOffTimer", PhoneState.GetString(Settings, "mode"));
            Assert.Equal(own.ToString(), PhoneState.GetString(Service, "CurrentAppGraphicProvider"));
            // Turning Glance on from this page also makes this app the provider and writes 10000
            // to OBAProvider.
            Assert.Equal(10000, PhoneState.GetDword(Glance, "OBAProvider"));
            Assert.Contains("user activity MyTextSetAsProvider_yes", string.Join("\n", AnalyticsHandle.Sent));
        }

        [Fact]
        public void MyTextPage_ProviderPrompt_SetsThisAppAsProvider()
        {
            // In the default state Weather is the provider, so MyTextPage asks to take its place;
            // 0 accepts.
            PhoneRecord.Answers.Enqueue(0);

            Start("/Pages/MyTextPage.xaml");
            TileImagesWritten();

            Assert.Equal("message box: Add title! | On next phone restart, add \"MyText\" to a new line and save the text file! | OK, Cancel | None", PhoneRecord.Shown[0]);
            Assert.Equal(own.ToString(), PhoneState.GetString(Service, "CurrentAppGraphicProvider"));
            Assert.Equal(10000, PhoneState.GetDword(Glance, "OBAProvider"));
        }

        [Fact]
        public void MyTextPage_ProviderPromptCancelled_LeavesTheProvider()
        {
            PhoneRecord.Answers.Enqueue(1);

            Start("/Pages/MyTextPage.xaml");
            TileImagesWritten();

            Assert.Equal(Weather.ToString(), PhoneState.GetString(Service, "CurrentAppGraphicProvider"));
            // The default state has no OBAProvider value, and cancelling writes none.
            Assert.Null(PhoneState.GetDword(Glance, "OBAProvider"));
            Assert.Contains("user activity MyTextTurnOnGlance_no", string.Join("\n", AnalyticsHandle.Sent));
        }

        // Behind the check the API acts as the test app, so here the test app is the current provider.
        [Fact]
        public void MyTextPage_AsProvider_SetsTheAppGraphicFromTheText()
        {
            // OBAProvider 2710 is hex for 10000, the value the page itself writes, so glance
            // already points at this app and no prompt is expected.
            Phone("AlwaysOn", TestApp, $"[{Glance}]\r\n\"OBAProvider\"=dword:2710\r\n");
            var saved = IsolatedStorageSettings.ApplicationSettings;
            saved.Add("MyTextContent", "Hello glance");
            // Saved text, size and style are the page's inputs for drawing the graphic.
            saved.Add("MyTextSize", MyTextPage.TextSize.Small);
            saved.Add("MyTextStyle", MyTextPage.TextStyle.Note);

            Start("/Pages/MyTextPage.xaml");
            TileImagesWritten();

            Assert.DoesNotContain(PhoneRecord.Shown, s => s.StartsWith("message box"));
            Assert.NotNull(PhoneState.Get(Service + @"\AppGraphic\" + TestApp, "Data"));
            // The drawn graphic is stored under the provider's key, with Persist set to 1.
            Assert.Equal(1, PhoneState.GetDword(Service + @"\AppGraphic\" + TestApp, "Persist"));
        }

        [Fact]
        public void MyTextPage_AsProviderWithNoText_ClearsTheAppGraphic()
        {
            // Existing graphic data with no saved text: the page removes the Data value instead of
            // drawing an empty graphic.
            Phone("AlwaysOn", TestApp, $"[{Glance}]\r\n\"OBAProvider\"=dword:2710\r\n[{Service}\\AppGraphic\\{TestApp}]\r\n\"Data\"=hex:01\r\n");

            Start("/Pages/MyTextPage.xaml");
            TileImagesWritten();

            Assert.Null(PhoneState.Get(Service + @"\AppGraphic\" + TestApp, "Data"));
        }

        [Fact]
        public void MyTextPage_PinToStart_PinsTheTextTile()
        {
            // Answer 1 cancels the provider prompt, because Weather is the provider here.
            PhoneRecord.Answers.Enqueue(1);
            var frame = Start("/Pages/MyTextPage.xaml");
            TileImagesWritten();
            Find<TextBox>(frame, "TextBoxContent").Text = "Pinned";
            // The pin action is the first button on the page's application bar.
            var pin = (ApplicationBarIconButton)((PhoneApplicationPage)frame.Content).ApplicationBar.Buttons[0];

            pin.PerformClick();

            Assert.Contains("pin: /Pages/MyTextPage.xaml (wide)", PhoneRecord.Shown);
            // The pinned tile's title is "Word art text", not the typed text, and it uses the wide
            // image from the shared folder.
            Assert.Contains(PhoneRecord.Shown, s => s.StartsWith("tile: /Pages/MyTextPage.xaml FlipTileData") && s.Contains("Title=Word art text")
                && s.Contains("WideBackgroundImage=isostore:/Shared/ShellContent/WideBackgroundImage.jpg"));
            // After pinning, the button is disabled so the tile cannot be pinned twice.
            Assert.False(pin.IsEnabled);
            Assert.Equal("Word art text", Find<TextBlock>(frame, "MyTextLabel").Text);
        }

        [Fact]
        public void MyTextPage_LeavingByBack_SavesTheTextAndSize()
        {
            // Cancels the provider prompt on the first visit.
            PhoneRecord.Answers.Enqueue(1);
            var frame = Start("/Pages/MainPage.xaml");
            frame.Navigate(new Uri("/Pages/MyTextPage.xaml", UriKind.Relative));
            TileImagesWritten();
            Find<TextBox>(frame, "TextBoxContent").Text = "Note to self";
            Pick(frame, "TextSizeSelector", "Large");

            // Going back is what saves the text and size. The page is then reopened with its old
            // images removed, so the wait covers the new visit's writes.
            frame.GoBack();
            NoTileImages();
            frame.Navigate(new Uri("/Pages/MyTextPage.xaml", UriKind.Relative));
            TileImagesWritten();

            Assert.Equal("Note to self", Find<TextBox>(frame, "TextBoxContent").Text);
            Assert.Equal("Large", Find<CustomMultiValueControl>(frame, "TextSizeSelector").MultiValue.SelectedItem.ToString());
            Assert.Contains("user activity MyTextSize_Large", string.Join("\n", AnalyticsHandle.Sent));
        }

        [Fact]
        public void RebootPage_CancelsBack()
        {
            var frame = Start("/Pages/MainPage.xaml");
            frame.Navigate(new Uri("/Pages/RebootPage.xaml", UriKind.Relative));

            // RebootPage cancels Back, so the frame stays on it and the app does not close.
            frame.PressBack();

            Assert.Equal("/Pages/RebootPage.xaml", frame.Source.OriginalString);
            Assert.DoesNotContain("back: app closed", PhoneRecord.Shown);
        }

        [Fact]
        public void App_Lifecycle_RunsTheAnalyticsSession()
        {
            // RebootPage is used so no page prompts or tile work adds events during the lifecycle
            // calls.
            Start("/Pages/RebootPage.xaml");
            PhoneApplicationService.Current.RaiseDeactivated();
            PhoneApplicationService.Current.RaiseActivated();
            PhoneApplicationService.Current.RaiseClosing();

            // Takes the text after the last " | " separator, three characters long. For the one
            // RaiseActivated call, the expected list has two "activate" entries.
            Assert.Equal(new[] { "session start", "deactivate", "activate", "activate", "session stop" },
                AnalyticsHandle.Sent.Select(s => s.Substring(s.LastIndexOf(" | ") + 3)));
            Assert.EndsWith("AppClosingScreen | session stop", AnalyticsHandle.Sent.Last());
        }
    }
}
