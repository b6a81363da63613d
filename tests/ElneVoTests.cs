// Tests of ElneVo through its own code on the phone's stand-ins: one per job, then the rules the
// jobs rest on. The tests' app is the ProductID of tests/WMAppManifest.xml; tests behind the
// authentication check open the API under one of ElneVo's test-app GUIDs, as ElneVo lets test apps do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using ElneVo;
using PhoneStub;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test builds its own StandbyScreen over the registry text that Phone writes to
    /// StateFile, and it checks results through PhoneState, which reads the same values back. No
    /// API object is shared between tests.
    /// </summary>
    public class ElneVoTests : PhoneTest
    {
        /// <summary>
        /// Registry key that holds the service's values. Graphics are written to its subkeys:
        /// SystemGraphic, AppGraphic\{guid} and BackgroundGraphic\{guid}.
        /// </summary>
        private const string Service = @"Software\PhoneStub\StandbyScreenInterface";
        /// <summary>
        /// The GUID that GetCurrentApplicationGuid is expected to return. Phone also registers it
        /// as a provider of both graphics and as the current provider of each.
        /// </summary>
        private static readonly Guid Own = new Guid("8c44a21d-1308-4bc6-aada-9b1ba1226ad6");
        /// <summary>
        /// Passed to the constructor wherever a test calls a checked method, such as writing
        /// settings, listing providers or setting the override graphic.
        /// </summary>
        private static readonly Guid TestApp = new Guid("aeae96fd-08d3-45a3-865a-3178a317c978");
        /// <summary>
        /// A second provider GUID. It is not accepted as a constructor argument. Once a test makes
        /// it the current app-graphic provider, calls made under Own are refused.
        /// </summary>
        private static readonly Guid Weather = new Guid("36f6b388-89e7-4a02-a2ea-e5afc589a694");
        /// <summary>
        /// 0xFF000000 is above int.MaxValue, so it needs unchecked to become a negative int. White
        /// is -1, which is 0xFFFFFFFF: opaque white.
        /// </summary>
        private const int Black = unchecked((int)0xFF000000), White = -1;
        private const StandbyScreenReturnCode Ok = StandbyScreenReturnCode.Ok, NotAvailable = StandbyScreenReturnCode.FeatureNotAvailable;

        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts from API version 2060 on
        /// a 3-bit panel. A test that needs another state calls Phone again.
        /// </summary>
        public ElneVoTests()
        {
            // Files looked up by relative path then resolve against the test output folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Phone(2060, "Mode3bit");
        }

        // A running standby-screen service of this API version and display mode; the tests' app provides both graphics.
        private void Phone(int version, string mode, int width = 720, string more = "")
        {
            // WriteAllText replaces the whole state, so a second Phone call in a test discards the
            // first. Dword values in .reg text are hex, so version 2060 becomes 80c and width 720
            // becomes 2d0. The fixed values give a 64x32 app graphic limit and a 1280-pixel,
            // 62x110 mm panel. The text in more is appended last, so it can add keys or repeat a
            // value to override it.
            File.WriteAllText(StateFile, "Windows Registry Editor Version 5.00\r\n\r\n" + $@"[{Service}]
""Available""=dword:1
""AppGraphicEnabled""=dword:1
""BackgroundGraphicEnabled""=dword:1
""BackgroundSyncEnabled""=dword:1
""APIVersion""=dword:{version:x}
""ServiceVersion""=""2.6.0""
""Active""=dword:1
""MaxSystemGraphicWidth""=dword:40
""MaxSystemGraphicHeight""=dword:20
""MaxAppGraphicWidth""=dword:40
""MaxAppGraphicHeight""=dword:20
""MaxMinimizedAppGraphicWidth""=dword:40
""MaxMinimizedAppGraphicHeight""=dword:8
""CurrentAppGraphicProvider""=""{Own}""
""CurrentBackgroundGraphicProvider""=""{Own}""

[{Service}\PanelProperties]
""DisplayPanelWidthPixels""=dword:{width:x}
""DisplayPanelHeightPixels""=dword:500
""DisplayPanelWidthMm""=dword:3e
""DisplayPanelHeightMm""=dword:6e
""DisplayPanelMode""=""{mode}""
""DisplayPanelType""=""OLED""

[{Service}\AppGraphicProviders\{Own}]

[{Service}\BackgroundGraphicProviders\{Own}]
" + more);
        }

        /// <summary>
        /// The alpha is shifted into the sign bit, so any alpha of 128 or more gives a negative
        /// int. Argb(255, 0, 0, 0) therefore equals Black.
        /// </summary>
        private static int Argb(int a, int r, int g, int b)
        {
            return (a << 24) | (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// The height is the pixel count divided by the width. For example, Bitmap(2, White, Black)
        /// is 2x1 and six pixels at width 3 give 3x2.
        /// </summary>
        private static WriteableBitmap Bitmap(int width, params int[] pixels)
        {
            WriteableBitmap image = new WriteableBitmap(width, pixels.Length / width);
            pixels.CopyTo(image.Pixels, 0);
            return image;
        }

        /// <summary>
        /// Opens the "Data" value of a graphic's subkey from its start, so callers must read the
        /// header, palette and pixels in order before calling Frames and Variables.
        /// </summary>
        private static BinaryReader Shown(string graphic)
        {
            return new BinaryReader(new MemoryStream((byte[])PhoneState.Get(Service + "\\" + graphic, "Data")));
        }

        // Frame records ("id 0 y width height") and then the variables ("name=value") of an encoded graphic.
        private static string[] Frames(BinaryReader data)
        {
            // The reader must already sit just after the pixel rows. Enumerable.Range reads the
            // frame count once, then ToArray runs each record's reads in order, and string
            // concatenation evaluates them left to right.
            Assert.Equal(0, data.ReadUInt16());
            return Enumerable.Range(0, data.ReadUInt16()).Select(i => data.ReadUInt32() + " " + data.ReadUInt16() + " " + data.ReadUInt16() + " " + data.ReadUInt16() + " " + data.ReadUInt16()).ToArray();
        }

        private static string[] Variables(BinaryReader data)
        {
            // Each variable name is stored as four bytes in reverse, so reversing them yields
            // names such as "NuFr". The value that follows is a 32-bit signed integer.
            return Enumerable.Range(0, data.ReadUInt16()).Select(i => new string(data.ReadBytes(4).Reverse().Select(b => (char)b).ToArray()) + "=" + data.ReadInt32()).ToArray();
        }

        [Fact]
        public void OpeningReadsTheServiceAndTheManifest()
        {
            StandbyScreen api = new StandbyScreen();
            uint version;
            Assert.Equal(Ok, api.GetAPIVersion(out version));
            // The registry holds dword 80c, which reads back as 2060.
            Assert.Equal(2060u, version);
            Assert.Equal(Own, StandbyScreen.GetCurrentApplicationGuid());
        }

        [Fact]
        public void QueriesReportTheServiceAndThePanel()
        {
            StandbyScreen api = new StandbyScreen();
            string serviceVersion;
            bool active;
            PanelProperties panel;
            Assert.Equal(Ok, api.GetServiceVersion(out serviceVersion));
            Assert.Equal("2.6.0", serviceVersion);
            Assert.Equal(Ok, api.IsStandbyScreenActive(out active));
            Assert.True(active);
            Assert.Equal(PanelType.OLED, api.GetPanelType());
            Assert.Equal(Ok, api.GetPanelProperties(out panel));
            // The values come from Phone's hex dwords: 500 is 1280, 3e is 62 and 6e is 110.
            Assert.Equal("720x1280 62x110 Mode3bit OLED", panel.PanelWidthPixels + "x" + panel.PanelHeightPixels + " " + panel.PanelWidthMm + "x" + panel.PanelHeightMm + " " + panel.Mode + " " + panel.Type);
            Assert.True(api.IsFeatureSupported(APIFeature.AppGraphic));
        }

        [Fact]
        public void SettingsAreWrittenAndReadBack()
        {
            // Writing settings is a checked call; under Own it throws, as the authentication test
            // shows.
            StandbyScreen api = new StandbyScreen(TestApp);
            // 0x7F sets the low seven draw-element bits, and only 0x07 is expected back.
            StandbyScreenSettings settings = new StandbyScreenSettings { Mode = StandbyScreenMode.AlwaysOn, NightMode = NightMode.Scheduled, NightModeStartHour = 22, DrawElements = 0x7F, NightModeCustomColor = Color.FromArgb(0xFF, 0xFF, 0x80, 0x00) };
            Assert.Equal(Ok, api.SetStandbyScreenSettings(settings));
            StandbyScreenSettings read;
            Assert.Equal(Ok, api.GetStandbyScreenSettings(out read));
            Assert.Equal(StandbyScreenMode.AlwaysOn, read.Mode);
            Assert.Equal(NightMode.Scheduled, read.NightMode);
            Assert.Equal(22, read.NightModeStartHour);
            // The glance graphic, text, icon and date are monochrome only: a 3-bit panel drops them.
            Assert.Equal(0x07, read.DrawElements);
            Assert.Equal(Color.FromArgb(0xFF, 0xFF, 0x80, 0x00), read.NightModeCustomColor);
            // A colour that was never set reads back as null, not as a default colour.
            Assert.Null(read.ClockAndIndicatorsCustomColor);
        }

        [Fact]
        public void LockScreenSettingsAndSnapshotAreRead()
        {
            Phone(2060, "Mode3bit", more: $@"
[{Service}\LockScreenSettings]
""BackgroundProvider""=""{Weather}""
""BackgroundPath""=""C:\\Data\\bg.jpg""
""QuickStatus2Set""=dword:1

[{Service}\LockScreenSnapshot]
""layout""=""LayoutEA""
""detailedTextCount""=dword:1
""detailedText1""=""Meeting 10:00""
""badgeCount""=dword:1
""badge1IconURI""=""mail.png""
""badge1Value""=""3""
");
            StandbyScreen api = new StandbyScreen();
            LockScreenSettings settings;
            LockScreenSnapshot snapshot;
            Assert.Equal(Ok, api.GetLockScreenSettings(out settings));
            Assert.Equal(Weather, settings.BackgroundProvider);
            Assert.Equal(@"C:\Data\bg.jpg", settings.BackgroundPath);
            // The registry value QuickStatus2Set maps to index 1 of the five flags, so the value
            // names count from 1 while the array counts from 0.
            Assert.Equal(new[] { false, true, false, false, false }, settings.QuickStatusSet);
            Assert.Equal(Ok, api.GetLockScreenSnapshot(out snapshot));
            Assert.Equal(LockScreenLayout.LayoutEA, snapshot.Layout);
            Assert.Equal("1 Meeting 10:00 1 mail.png 3", snapshot.DetailedTextCount + " " + snapshot.DetailedTexts[0] + " " + snapshot.BadgeCount + " " + snapshot.Badges[0].IconURI + " " + snapshot.Badges[0].Value);
        }

        [Fact]
        public void SystemGraphicIsSetAndCleared()
        {
            // At version 2060 the system graphic is a feature of the 1-bit mode only.
            Phone(2060, "Mode1bit");
            StandbyScreen api = new StandbyScreen();
            Assert.Equal(Ok, api.SetSystemGraphic(Bitmap(2, White, Black), BitDepth.Depth1BPP, 10, GraphicPersistency.Persist));
            Assert.Equal(10, PhoneState.GetDword(Service + @"\SystemGraphic", "ShowPeriod"));
            Assert.Equal(Ok, api.ClearSystemGraphic());
            // Clearing removes the Data value itself rather than writing an empty one.
            Assert.Null(PhoneState.Get(Service + @"\SystemGraphic", "Data"));
        }

        [Fact]
        public void AppGraphicIsSetUnderTheAppsGuid()
        {
            StandbyScreen api = new StandbyScreen();
            WriteableBitmap image = Bitmap(2, White, Black);
            // Refresh options other than ContentOnly, the default, need ContentRefreshOption, which a 3-bit panel lacks.
            Assert.Equal(NotAvailable, api.SetAppGraphic(image, BitDepth.Depth3BPP, 10, GraphicPersistency.Persist, refresh: AppGraphicRefreshOption.ContentRedraw));
            Assert.Equal(Ok, api.SetAppGraphic(image, BitDepth.Depth3BPP, 10, GraphicPersistency.Persist));
            Assert.NotNull(PhoneState.Get(Service + @"\AppGraphic\" + Own, "Data"));
            Assert.True(api.IsCurrentAppGraphicProvider());
            uint width, height;
            // On this 3-bit, version 2060 phone, the minimized size is reported as not available
            // instead of being read from the 40x8 registry limits.
            Assert.Equal(NotAvailable, api.GetMaxMinimizedAppGraphicSize(out width, out height));
            // Even under a test app, the override graphic is not available in this state.
            Assert.Equal(NotAvailable, new StandbyScreen(TestApp).SetOverrideAppGraphic(image, BitDepth.Depth3BPP, 10, refresh: AppGraphicRefreshOption.ContentOnly));
            Assert.Equal(Ok, api.ClearAppGraphic());
            Assert.Null(PhoneState.Get(Service + @"\AppGraphic\" + Own, "Data"));
        }

        [Fact]
        public void BackgroundGraphicIsDitheredAndSet()
        {
            StandbyScreen api = new StandbyScreen();
            // Both pixels are opaque greys, at 200 and 90.
            WriteableBitmap image = Bitmap(2, Argb(255, 200, 200, 200), Argb(255, 90, 90, 90));
            Assert.Equal(Ok, api.SetBackgroundGraphic(image, BitDepth.Depth1BPP));
            // Dithering works on the passed image itself: 200 becomes white and 90 becomes black
            // in image.Pixels.
            Assert.Equal(new[] { White, Black }, image.Pixels);
            Assert.NotNull(PhoneState.Get(Service + @"\BackgroundGraphic\" + Own, "Data"));
            Assert.True(api.IsCurrentBackgroundGraphicProvider());
        }

        [Fact]
        public async System.Threading.Tasks.Task ProvidersAreListedChosenReadAndLaunched()
        {
            // The icon file sits beside the state file. The package key below gives only its file
            // name as Thumbnail.
            string icon = StateFile + ".png";
            File.WriteAllBytes(icon, new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 2, 0, 0, 0, 3, 8, 6, 0, 0, 0 });
            // Weather is added both as an app-graphic provider with an inline manifest and as an
            // installed package. The doubled braces in the interpolated string produce literal
            // braces around the package GUID.
            Phone(2060, "Mode3bit", more: $@"
[{Service}\AppGraphicProviders\{Weather}]
""AppManifest""=""<AppGraphic Title=\""Weather\"" />""

[Software\PhoneStub\InstallationManager\Packages\{{{Weather}}}]
""Name""=""Weather""
""Thumbnail""=""{Path.GetFileName(icon)}""
");
            StandbyScreen api = new StandbyScreen(TestApp);
            // The tests' app is a provider but no installed package: it is left out.
            List<ContentProviderInfo> providers = api.GetAppGraphicProviderList().ToList();
            Assert.Equal(new[] { Weather + " Weather" }, providers.Select(p => p.Guid + " " + p.Name));
            Assert.Equal(Ok, api.SetCurrentAppGraphicProvider(Weather));
            Assert.Equal(Weather, api.GetCurrentAppGraphicProvider());
            // TestApp has no key under AppGraphicProviders, so choosing it is refused and Weather
            // stays current.
            Assert.Equal(StandbyScreenReturnCode.NotAProvider, api.SetCurrentAppGraphicProvider(TestApp));
            XDocument manifest;
            Assert.Equal(Ok, api.GetAppManifest(Weather, out manifest));
            Assert.Equal("Weather", (string)manifest.Root.Attribute("Title"));
            BitmapImage appIcon = await api.LoadProviderAppIcon(providers[0]);
            // The icon size comes from the written bytes, which are expected to load as 2 pixels
            // wide and 3 high.
            Assert.Equal("2x3", appIcon.PixelWidth + "x" + appIcon.PixelHeight);
            Assert.Equal(Ok, api.LaunchAppProviderApp());
            // The launch target is the current provider chosen above, Weather, in braces, followed
            // by the settings-launch query.
            Assert.Equal("launch: {" + Weather + "}?GlanceSettingsLaunch=1&GlanceProvider=app", PhoneRecord.Shown.Single());
            File.Delete(icon);
        }

        [Fact]
        public void ImagesAreQuantizedToThePalette()
        {
            // Three pixels in one row: a magenta-like opaque colour, an opaque grey of 100, and a
            // white with alpha 100.
            WriteableBitmap image = Bitmap(3, Argb(255, 200, 50, 200), Argb(255, 100, 100, 100), Argb(100, 255, 255, 255));
            // Each channel over the threshold sets its bit at 3 bpp; alpha under 128 is transparent black.
            Assert.Equal(new[] { Argb(255, 255, 0, 255), Black, 0 }, StandbyScreen.QuantizeImage(image, BitDepth.Depth3BPP, 127, false).Pixels);
            // At 1 bpp the channel average is compared, after inversion here (150 -> 105, 100 -> 155).
            Assert.Equal(new[] { Black, White, 0 }, StandbyScreen.QuantizeImage(image, BitDepth.Depth1BPP, 127, false, true).Pixels);
        }

        [Fact]
        public void HistogramEqualizingKeepsAChannelUnderTheMinimumDark()
        {
            // Pure red's green and blue (0) sit under the smallest non-zero level of the shared curve.
            WriteableBitmap image = Bitmap(3, Argb(255, 255, 0, 0), Argb(255, 100, 100, 100), Argb(255, 200, 200, 200));
            // The 100 grey drops to black and the 200 grey lands at 127, while pure red is
            // unchanged.
            Assert.Equal(new[] { Argb(255, 255, 0, 0), Black, Argb(255, 127, 127, 127) }, StandbyScreen.EqualizeImageHistogram(image, false).Pixels);
        }

        [Fact]
        public void DitherKeepsTheFirstColumnsErrorOffItsRowsEnd()
        {
            // Row 0 is 100, 0, 100: the first pixel's error reaches the third through the second only (100+18 stays dark).
            int grey = Argb(255, 100, 100, 100);
            // Row 1 is all black, so no error comes back up from it. Every one of the six pixels
            // must end black.
            Assert.Equal(Enumerable.Repeat(Black, 6), StandbyScreen.DitherImage(Bitmap(3, grey, Black, grey, Black, Black, Black), BitDepth.Depth1BPP, false).Pixels);
            // Alpha is dithered separately. Row 0 again has the two part-transparent pixels at
            // columns 0 and 2, and the check reads only the third pixel's alpha byte.
            WriteableBitmap alpha = StandbyScreen.DitherImageAlpha(Bitmap(3, Argb(100, 255, 255, 255), 0, Argb(100, 255, 255, 255), 0, 0, 0), false);
            Assert.Equal(0, alpha.Pixels[2] >> 24);
        }

        [Fact]
        public void ImageSetIsEncodedWithMainAndMinimizedFrames()
        {
            // At 1 bpp, the 16 white pixels at width 8 form an 8x2 main frame, and the 8 black
            // pixels form an 8x1 minimized frame.
            StandbyScreenAppGraphicSet set = new StandbyScreenAppGraphicSet(BitDepth.Depth1BPP);
            set.AddFrame(Bitmap(8, Enumerable.Repeat(White, 16).ToArray()));
            set.AddMinimizedFrame(Bitmap(8, Enumerable.Repeat(Black, 8).ToArray()));
            Assert.Equal(Ok, new StandbyScreen().SetAppGraphic(set, 10, GraphicPersistency.Persist, refresh: AppGraphicRefreshOption.ContentOnly));
            BinaryReader data = Shown(@"AppGraphic\" + Own);
            // The header is width, height and bits per pixel. The height of 3 is the main frame's
            // 2 rows plus the minimized frame's 1.
            Assert.Equal("8x3 1", data.ReadUInt16() + "x" + data.ReadUInt16() + " " + data.ReadByte());
            // The palette is two RGB entries, black then white, so a set bit means white.
            Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255 }, data.ReadBytes(6));
            // Rows are padded to 32 bits; the frames are stacked.
            Assert.Equal(new byte[] { 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0, 0, 0, 0 }, data.ReadBytes(12));
            // The main frame has id 0 at y 0 and size 8x2. The minimized frame has id 1000 and
            // starts at y 2, just below it.
            Assert.Equal(new[] { "0 0 0 8 2", "1000 0 2 8 1" }, Frames(data));
            // The variables are compared in their stored order. NuMF and MFDe appear only because
            // a minimized frame was added.
            Assert.Equal(new[] { "NuFr=1", "FrDl=100000", "NuMF=1", "MFDe=1", "UpdO=1", "hAlg=1", "vAlg=2", "FatT=1", "FFGe=1" }, Variables(data));
            // Nothing may follow the variable table.
            Assert.Equal(data.BaseStream.Length, data.BaseStream.Position);
        }

        [Fact]
        public void BitmapIsEncodedInFourBitPixels()
        {
            // Opaque red, opaque green, and a fully transparent pixel.
            WriteableBitmap image = Bitmap(3, Argb(255, 255, 0, 0), Argb(255, 0, 255, 0), Argb(0, 255, 255, 255));
            Assert.Equal(Ok, new StandbyScreen().SetAppGraphic(image, BitDepth.Depth3BPP, 10, GraphicPersistency.Persist, GraphicTransparency.UseTransparency, refresh: AppGraphicRefreshOption.ContentOnly));
            BinaryReader data = Shown(@"AppGraphic\" + Own);
            // At 3 bpp each pixel takes a 4-bit slot, so the header reports 4.
            Assert.Equal("3x1 4", data.ReadUInt16() + "x" + data.ReadUInt16() + " " + data.ReadByte());
            // Eight palette colours and eight empty entries; a transparent pixel takes index 8.
            Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255, 255, 0, 0 }, data.ReadBytes(48).Take(9));
            // High nibble first: red is palette index 2, green is 3 and transparent is 8, followed
            // by a zero pad nibble. The 12 bits are padded to 32, giving 4 bytes.
            Assert.Equal(new byte[] { 0x23, 0x80, 0, 0 }, data.ReadBytes(4));
            Assert.Equal(new[] { "0 0 0 3 1" }, Frames(data));
            // Compared with the image-set test, GrTr=1 comes from UseTransparency. NuMF and MFDe
            // are missing because there is no minimized frame.
            Assert.Equal(new[] { "NuFr=1", "FrDl=100000", "UpdO=1", "hAlg=1", "vAlg=2", "FatT=1", "FFGe=1", "GrTr=1" }, Variables(data));
        }

        [Fact]
        public void AuthenticationNeedsATestAppOrTheToken()
        {
            // A wrong token with no GUID is refused, and so is a GUID that is not a test app.
            Assert.Throws<StandbyScreenException>(() => new StandbyScreen(null, "not the token"));
            Assert.Throws<StandbyScreenException>(() => new StandbyScreen(Weather));
            // A test app is let in before any token is looked at.
            new StandbyScreen(TestApp, "not the token").GetAppGraphicProviderList();
            // The tests' own app opens without any token. Each checked call below then throws
            // instead of returning a code.
            StandbyScreen own = new StandbyScreen(Own);
            Assert.Throws<StandbyScreenException>(() => own.SetStandbyScreenSettings(new StandbyScreenSettings()));
            Assert.Throws<StandbyScreenException>(() => own.GetAppGraphicProviderList());
            Assert.Throws<StandbyScreenException>(() => own.ClearOverrideAppGraphic());
            XDocument manifest;
            Assert.Throws<StandbyScreenException>(() => own.GetAppManifest(Weather, out manifest));
        }

        [Theory]
        [InlineData(@"[Software\PhoneStub\Environment]" + "\n\"DeviceType\"=\"Emulator\"", typeof(NotSupportedException))]
        [InlineData(@"[Software\PhoneStub\StandbyScreenInterface]" + "\n\"Available\"=dword:0", typeof(StandbyScreenNotAvailableException))]
        [InlineData(@"[Software\PhoneStub\StandbyScreenInterface]" + "\n\"APIVersion\"=dword:bb8", typeof(StandbyScreenIncompatibleVersionException))]
        public void OpeningRefusesEmulatorMissingServiceAndNewerGeneration(string state, Type refusal)
        {
            // Version 2999 opens normally. Each case appends one section that overrides a single
            // value: the device type, Available set to 0, or APIVersion bb8, which is 3000.
            Phone(2999, "Mode3bit", more: "\n" + state + "\n");
            Assert.Throws(refusal, () => new StandbyScreen());
        }

        [Theory]
        [InlineData(2050, "Mode1bit", 720, APIFeature.AppGraphic, true)]       // below 2060 the panel is not read: the mode stays 3-bit
        [InlineData(2050, "Mode1bit", 720, APIFeature.SystemGraphic, false)]
        [InlineData(2060, "Mode1bit", 720, APIFeature.SystemGraphic, true)]
        [InlineData(2060, "Mode1bit", 720, APIFeature.AppGraphic, false)]
        [InlineData(2060, "Mode1bit", 720, APIFeature.SynchronizedLockScreenBackground, false)]
        [InlineData(2080, "Mode1bit", 720, APIFeature.SynchronizedLockScreenBackground, true)]
        [InlineData(2080, "Mode1bit", 480, APIFeature.SynchronizedLockScreenBackground, false)]
        [InlineData(2060, "Mode3bit", 720, APIFeature.LockScreenSettings, true)]
        [InlineData(2060, "Mode3bit", 720, APIFeature.LockScreenBackgroundPath, false)]
        public void FeaturesFollowVersionAndDisplayMode(int version, string mode, int width, APIFeature feature, bool supported)
        {
            // The width matters only for SynchronizedLockScreenBackground, which at version 2080
            // on a 1-bit panel holds at 720 but not at 480.
            Phone(version, mode, width);
            Assert.Equal(supported, new StandbyScreen().IsFeatureSupported(feature));
        }

        [Fact]
        public void PanelTypeFallsBackToTheDeviceName()
        {
            Phone(2060, "Mode3bit", more: "\n[Software\\PhoneStub\\DeviceStatus]\n\"DeviceName\"=\"RM-821_eu\"\n");
            // With the panel type value removed, the type is taken from DeviceName, and this name
            // is expected to map to LCD.
            PhoneState.Delete(Service + @"\PanelProperties", "DisplayPanelType");
            Assert.Equal(PanelType.LCD, new StandbyScreen().GetPanelType());
        }

        [Fact]
        public void StaleBindingIsRenewedOnceAndRetried()
        {
            StandbyScreen api = new StandbyScreen();
            bool active;
            PhoneState.Set(Service, "Generation", 1);   // the service restarted: error 1702
            // The call still returns Ok and the right value: the stale binding is renewed and the
            // call made again.
            Assert.Equal(Ok, api.IsStandbyScreenActive(out active));
            Assert.True(active);
            PhoneState.Set(Service, "Generation", 2);
            // A second restart is handled the same way on a later call, so each call gets its own
            // renewal.
            Assert.Equal(Ok, api.ClearAppGraphic());
            // The service version is read without the retry.
            PhoneState.Set(Service, "Generation", 3);
            string serviceVersion;
            // Here the stale binding surfaces as an exception instead of a return code.
            Assert.Throws<InvalidOperationException>(() => api.GetServiceVersion(out serviceVersion));
        }

        [Fact]
        public void ServiceRefusalsBecomeReturnCodes()
        {
            StandbyScreen api = new StandbyScreen();
            // 0x41 is 65 pixels, one over MaxAppGraphicWidth (dword 40, which is 64).
            WriteableBitmap image = new WriteableBitmap(0x41, 1);
            Assert.Equal(StandbyScreenReturnCode.GraphicTooBig, api.SetAppGraphic(image, BitDepth.Depth1BPP, 10, GraphicPersistency.Persist, refresh: AppGraphicRefreshOption.ContentOnly));
            // Once another app is the current provider, Own may no longer clear the app graphic.
            PhoneState.Set(Service, "CurrentAppGraphicProvider", Weather.ToString());
            Assert.Equal(StandbyScreenReturnCode.AccessDenied, api.ClearAppGraphic());
            // With the service inactive, even a size query returns StandbyScreenOff.
            PhoneState.Set(Service, "Active", 0);
            uint width, height;
            Assert.Equal(StandbyScreenReturnCode.StandbyScreenOff, api.GetMaxAppGraphicSize(out width, out height));
        }
    }
}
