// Tests of StandBySettingsRegistryWrapper through its own code on the registry stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PhoneStub;
using StandBySettingsRegistryWrapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks the standby-settings registry wrapper's reads and writes of glance values. The base
    /// constructor seeds GlanceApps subkeys 3, 7 and 10000, and key 7 has no Name value. Results
    /// are checked both through the wrapper and directly through PhoneState.
    /// </summary>
    public class RegistryWrapperTests : PhoneTest
    {
        private const string Provider = @"Software\OEM\Nokia\GLANCEPROVIDER\";
        private const string Apps = @"Software\OEM\Nokia\GlanceApps\";

        /// <summary>
        /// The verbatim string needs doubled quotes; the full HKEY_LOCAL_MACHINE paths are read
        /// back through the short paths used below.
        /// </summary>
        public RegistryWrapperTests() : base(@"[HKEY_LOCAL_MACHINE\Software\OEM\Nokia\GlanceApps\3]
""Name""=""Weather""

[HKEY_LOCAL_MACHINE\Software\OEM\Nokia\GlanceApps\7]

[HKEY_LOCAL_MACHINE\Software\OEM\Nokia\GlanceApps\10000]
""Name""=""My text""
")
        {
        }

        [Fact]
        public void SavedInternalGlanceAppIdIsReadBack()
        {
            Assert.True(SBSRegistryWrapper.SaveCurrentInternalGlanceAppId(10000));
            Assert.Equal(10000, SBSRegistryWrapper.GetCurrentInternalGlanceAppId());
            // The id is stored as the OBAProvider dword under the provider key.
            Assert.Equal(10000, PhoneState.GetDword(Provider, "OBAProvider"));
        }

        [Fact]
        public void InternalGlanceAppsAreTheNamedSubkeys()
        {
            List<KeyValuePair<int, string>> apps = SBSRegistryWrapper.GetInternalGlanceApps();
            // Subkey 7 has no Name and is left out; ordering by key keeps the check independent of
            // listing order.
            Assert.Equal(new[] { "3 Weather", "10000 My text" }, apps.OrderBy(a => a.Key).Select(a => a.Key + " " + a.Value));
        }

        [Fact]
        public void SettingsAppGuidIsSaved()
        {
            Assert.True(SBSRegistryWrapper.SaveGlanceSettingsAppGUID("8c44a21d-1308-4bc6-aada-9b1ba1226ad6"));
            Assert.Equal("8c44a21d-1308-4bc6-aada-9b1ba1226ad6", PhoneState.GetString(Provider, "AppGUID"));
        }

        [Fact]
        public void ListingWithoutAppsIsEmptyAndANameThatIsNoNumberEndsIt()
        {
            // A header-only file empties the state, and the next listing sees that with no
            // restart.
            File.WriteAllText(StateFile, "Windows Registry Editor Version 5.00\r\n");
            Assert.Empty(SBSRegistryWrapper.GetInternalGlanceApps());
            PhoneState.Set(Apps + "clock", "Name", "Clock");
            // A subkey named "clock" makes the listing throw FormatException, so subkey names are
            // parsed as integers and one bad name ends the whole listing.
            Assert.Throws<FormatException>(() => SBSRegistryWrapper.GetInternalGlanceApps());
        }
    }
}
