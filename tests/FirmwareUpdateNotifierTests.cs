// Tests of FirmwareUpdateNotifier, run as the phone runs its boot agents: release toast, SIM toasts, registry fix, AK bands.
using System;
using System.IO;
using System.Linq;
using FirmwareUpdateNotifier;
using Microsoft.Phone.DeviceManufacturers;
using PhoneStub;
using Regulatory.Resources;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the firmware-update boot agent through ServiceAgentManager's three test launch entry
    /// points. Each test writes a phone state as .reg text, runs the agent, then reads toasts from
    /// PhoneRecord.Shown and stored values from PhoneState. Each test first calls Phone, which
    /// overwrites the state file the base constructor created and then restarts PhoneState, so the
    /// agent sees only that state. Boot launches cover the release toast and the SIM toasts. The
    /// restart-after-update launch covers the registry change on one model below 8.10, and the
    /// restart-after-unexpected-termination launch covers the configuration file copy. The AK band
    /// test queries AkMappingTable directly.
    /// </summary>
    public class FirmwareUpdateNotifierTests : PhoneTest
    {
        /// <summary>
        /// The key holding the last-seen release name, hex colour and build that the agent compares
        /// with the current release; the last_seen_* assertions read it.
        /// </summary>
        private const string Variant = @"Software\OEM\Nokia\Variant";
        /// <summary>
        /// The key where the SIM-related values live: MultiSimNotifyDone, SDStatus and the two
        /// per-slot identifiers.
        /// </summary>
        private const string Sims = @"Software\OEM\Nokia\NetworkSettings";
        private const string NetworkPlus = "62f172d1-f552-4749-871c-2afd1c95c245";

        // The phone's OS build and its state; the phone starts on them.
        private void Phone(string os, string reg)
        {
            // Single quotes are swapped for double quotes in one Replace over the OSVersion line
            // and the caller's text, so no value passed in can hold a literal single quote. For
            // example, os "8.10.14000.120" becomes "OSVersion"="8.10.14000.120" under
            // Software\PhoneStub\Device.
            File.WriteAllText(StateFile, "Windows Registry Editor Version 5.00\r\n\r\n" + ("[Software\\PhoneStub\\Device]\r\n'OSVersion'='" + os + "'\r\n" + reg).Replace("'", "\""));
            // The restart reloads the state from the rewritten file; without it the agent would
            // still see the empty state the base constructor started with.
            PhoneState.Start("Tests");
        }

        private static string[] Toasts()
        {
            // Only toast lines are kept, so other record lines such as the agent's completion line
            // do not break the Empty and Equal checks.
            return PhoneRecord.Shown.Where(l => l.StartsWith("toast: ")).ToArray();
        }

        private static string LastSeen(string colour, string hex, string build)
        {
            // The section ends in a line break so callers can append further sections directly;
            // Phone turns its single quotes into double quotes.
            return "[" + Variant + "]\r\n'last_seen_swid'='" + colour + "'\r\n'last_seen_swid_hex'='" + hex + "'\r\n'last_seen_build_id'='" + build + "'\r\n";
        }

        [Fact]
        public void FirstBootWritesLastSeenValuesAndShowsNoReleaseToast()
        {
            // No Variant values exist yet, which is what makes this a first boot.
            Phone("8.10.14000.120", "");
            ServiceAgentManager.LaunchOnBootForTest();

            Assert.Empty(Toasts());
            Assert.Equal("Denim", PhoneState.GetString(Variant, "last_seen_swid"));
            Assert.Equal("#1560BD", PhoneState.GetString(Variant, "last_seen_swid_hex"));
            Assert.Equal("8.10.14000.120", PhoneState.GetString(Variant, "last_seen_build_id"));
            // The first boot also leaves ScreenMagnifier at 0 and MagnifierModification at 1.
            Assert.Equal(0, PhoneState.GetDword(@"System\Accessibility", "ScreenMagnifier"));
            Assert.Equal(1, PhoneState.GetDword(Variant, "MagnifierModification"));
            Assert.Contains("boot agent: FirmwareUpdateNotifier.FirmwareUpdateNotifier complete", PhoneRecord.Shown);
        }

        [Fact]
        public void LaterBootWithAnotherColourShowsReleaseToastOpeningUpdateInfo()
        {
            // The stored hex differs from the current release's hex and the build is older, so the
            // release counts as changed.
            Phone("8.10.14000.120", LastSeen("Cyan", "#00FFFF", "8.10.12000.100"));
            ServiceAgentManager.LaunchOnBootForTest();

            // The title is the resource text with {0} replaced by the current release name; the
            // Contains check makes sure the placeholder was really there, so the next equality
            // cannot pass on an unchanged resource.
            var title = AppResources.NwwpAdditionalInfoWelcomeToLumiaToastText.Replace("{0}", "Denim");
            Assert.Contains("Denim", title);
            // Exactly one toast is expected, in the form "toast: title | content | target": empty
            // content and the UpdateInfo page as target.
            Assert.Equal(new[] { "toast: " + title + " |  | /UpdateInfo.xaml" }, Toasts());
            Assert.Equal("#1560BD", PhoneState.GetString(Variant, "last_seen_swid_hex"));
        }

        [Fact]
        public void OnlyAColourChangeShowsTheReleaseToast()
        {
            // Only the hex matches the current release; the stored name and build differ. So the
            // decision to show the toast rests on the hex alone, while name and build are still
            // rewritten.
            Phone("8.10.14000.120", LastSeen("Blue", "#1560BD", "8.10.14000.100"));
            ServiceAgentManager.LaunchOnBootForTest();

            Assert.Empty(Toasts());
            Assert.Equal("Denim", PhoneState.GetString(Variant, "last_seen_swid"));
            Assert.Equal("8.10.14000.120", PhoneState.GetString(Variant, "last_seen_build_id"));
        }

        [Theory]
        [InlineData("'DevOSPreviewEnable'=dword:00000001")]
        [InlineData("'PhoneHardwareVariant'='RM-1087'\r\n'PhoneFirmwareRevision'=' 02061.00066.14353.31001'")]
        public void DeveloperPreviewAndExcludedFirmwareSuppressTheReleaseToast(string deviceInfo)
        {
            // The stale values would show the toast; each DeviceTargetingInfo case added here
            // (developer preview on, or the listed hardware variant with that firmware revision)
            // must stop it.
            Phone("8.10.14000.120", LastSeen("Cyan", "#00FFFF", "8.10.12000.100")
                + "\r\n[System\\Platform\\DeviceTargetingInfo]\r\n" + deviceInfo + "\r\n");
            ServiceAgentManager.LaunchOnBootForTest();

            Assert.Empty(Toasts());
            // The hex is updated even when the toast is suppressed.
            Assert.Equal("#1560BD", PhoneState.GetString(Variant, "last_seen_swid_hex"));
        }

        [Theory]
        // first time with two SIMs: the Network+ toast and the cellular one; the flag is written
        [InlineData("", "AA01", "BB02", "new,cellular", "1 AA01 BB02")]
        // smart dual on and the first SIM changed
        [InlineData("'MultiSimNotifyDone'=dword:1\r\n'SDStatus'=dword:3\r\n'Sim1CustomHexIdentifier'='AA01'\r\n'Sim2CustomHexIdentifier'='BB02'", "CC03", "BB02", "replace,cellular", "1 CC03 BB02")]
        // smart dual on and the second card removed: only the Network+ toast
        [InlineData("'MultiSimNotifyDone'=dword:1\r\n'SDStatus'=dword:2\r\n'Sim1CustomHexIdentifier'='AA01'\r\n'Sim2CustomHexIdentifier'='BB02'", "AA01", "", "replace", "1 AA01 ")]
        // a value outside 1-3 leaves smart dual off
        [InlineData("'MultiSimNotifyDone'=dword:1\r\n'SDStatus'=dword:4\r\n'Sim1CustomHexIdentifier'='AA01'", "CC03", "", "", "1 CC03 ")]
        // a new second SIM: the cellular toast only
        [InlineData("'MultiSimNotifyDone'=dword:1\r\n'Sim1CustomHexIdentifier'='AA01'", "AA01", "BB02", "cellular", "1 AA01 BB02")]
        // one SIM the first time: no first-time toast and the flag stays unset
        [InlineData("", "AA01", "", "", "0 AA01 ")]
        public void SimToastsAndTheValuesTheyWrite(string settings, string sim1, string sim2, string toasts, string written)
        {
            // The Variant values equal the current release, so no release toast mixes into the SIM
            // toasts. The two CRegistryRT values carry the per-slot SIM identifiers; an empty one
            // stands for an empty slot, and they come back as the stored identifiers in the
            // written string.
            Phone("8.10.14000.120", LastSeen("Denim", "#1560BD", "8.10.14000.120")
                + "\r\n[" + Sims + "]\r\n" + settings + "\r\n"
                + "\r\n[Software\\PhoneStub\\CRegistryRT]\r\n'GetSimIdentifier0'='" + sim1 + "'\r\n'GetSimIdentifier1'='" + sim2 + "'\r\n");
            ServiceAgentManager.LaunchOnBootForTest();

            // Tokens map to expected lines: "new" and "replace" give the two Network texts
            // targeting the app's default page, and anything else gives the cellular-settings
            // toast; all are sent from NetworkPlus. RemoveEmptyEntries turns "" into no expected
            // toasts. Order matters, because Assert.Equal compares the sequences.
            var expected = toasts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t =>
                t == "new" ? "toast: " + AppResources.NwwpNetworkNewSIMCardToastNewCardTextText + " |  | app://" + NetworkPlus + "/_default | from app " + NetworkPlus
                : t == "replace" ? "toast: " + AppResources.NwwpNetworkNewSIMCardToastReplaceTextText + " |  | app://" + NetworkPlus + "/_default | from app " + NetworkPlus
                : "toast: " + AppResources.NwwpCallsToastNewSIM + " |  | ms-settings-cellular: | from app " + NetworkPlus);
            Assert.Equal(expected, Toasts());
            // A missing flag reads as 0 through ?? (the one-SIM first-time case gives "0 AA01 ").
            // A missing identifier concatenates as empty, which leaves a trailing space.
            Assert.Equal(written, (PhoneState.GetDword(Sims, "MultiSimNotifyDone") ?? 0) + " "
                + PhoneState.GetString(Sims, "Sim1CustomHexIdentifier") + " " + PhoneState.GetString(Sims, "Sim2CustomHexIdentifier"));
        }

        /// <summary>
        /// Both DeviceTargetingInfo key locations are honoured. Only model RM-940_nam_att_200 on an
        /// OS below 8.10 gets ConsentStatus 0 and UiConfig 1; an 8.10 build or another model keeps
        /// the seeded "2 0".
        /// </summary>
        [Theory]
        [InlineData("System\\DeviceTargetingInfo", "RM-940_nam_att_200", "8.0.10521.155", "0 1")]
        [InlineData("System\\Platform\\DeviceTargetingInfo", "RM-940_nam_att_200", "8.0.10521.155", "0 1")]
        [InlineData("System\\DeviceTargetingInfo", "RM-940_nam_att_200", "8.10.12359.845", "2 0")]
        [InlineData("System\\DeviceTargetingInfo", "RM-940_eu_euro1_200", "8.0.10521.155", "2 0")]
        public void FixRegistryAfterUpdateOnTheNamedModelBelow810(string key, string model, string os, string values)
        {
            // Both values start as strings ("2" and "0"), and the assertion reads them back as
            // strings.
            Phone(os, "[" + key + "]\r\n'PhoneManufacturerModelName'='" + model + "'\r\n\r\n"
                + "[Software\\OEM\\Nokia\\Analytics]\r\n'ConsentStatus'='2'\r\n\r\n[Software\\OEM\\Nokia\\Feedback]\r\n'UiConfig'='0'\r\n");
            ServiceAgentManager.LaunchOnRestartAfterUpdateForTest();

            Assert.Equal(values, PhoneState.GetString(@"Software\OEM\Nokia\Analytics", "ConsentStatus") + " "
                + PhoneState.GetString(@"Software\OEM\Nokia\Feedback", "UiConfig"));
        }

        [Fact]
        public void NgpConfigurationIsCopiedOnThePhoneDrive()
        {
            // A fresh temp folder plays the phone's C drive, so no test run sees files left by
            // another.
            var drive = Path.Combine(Path.GetTempPath(), "phone-c-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(drive, "Data", "PROGRAMS", "{2377FE1B-C10F-47DA-92F3-FC517345A3C0}", "Install");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "ngp-configuration.ngp"), "ngp 1");
            try
            {
                // Backslashes are doubled because .reg string values treat a backslash as an
                // escape character.
                Phone("8.10.14000.120", "[Software\\PhoneStub\\PhoneDrive]\r\n'C'='" + drive.Replace("\\", "\\\\") + "'\r\n");
                ServiceAgentManager.LaunchOnRestartAfterUnexpectedTerminationForTest();

                // The file keeps its name and content in the shared ngp folder.
                Assert.Equal("ngp 1", File.ReadAllText(Path.Combine(drive, "Data", "shareddata", "oem", "public", "ngp", "ngp-configuration.ngp")));
            }
            finally
            {
                // The folder is removed even when an assertion fails.
                Directory.Delete(drive, true);
            }
        }

        /// <summary>
        /// Band edges: 8.10.11999.0 maps to nothing; 8.10.12000.0 up to 8.10.13999.845 maps to one
        /// release; 8.10.14000.0 and above, as 15000 shows, map to the other. Version compares
        /// component by component, so 8.10.13999.845 sorts below 8.10.14000.0.
        /// </summary>
        [Theory]
        [InlineData("8.10.11999.0", null)]
        [InlineData("8.10.12000.0", "Cyan #00FFFF")]
        [InlineData("8.10.13999.845", "Cyan #00FFFF")]
        [InlineData("8.10.14000.0", "Denim #1560BD")]
        [InlineData("8.10.15000.0", "Denim #1560BD")]
        public void AkMappingBands(string version, string release)
        {
            var mapping = AkMappingTable.GetAkMappingForAkVersion(new Version(version));
            // A missing mapping stays null instead of becoming a string, so the null case can be
            // compared.
            Assert.Equal(release, mapping == null ? null : mapping.Name + " " + mapping.ColorHex);
        }
    }
}
