// Tests of RcseObaEngineWrapper: toasts, tile payloads, version checks, the welcome-toast counter, engine messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PhoneStub;
using RcseObaEnginePRT;
using RcseObaEngineWrapper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Exercises the RCSe engine wrapper against engine values written into the phone state under
    /// CRcseEnginePRT. It checks toast and tile lines recorded in PhoneRecord.Shown, the static
    /// version queries, the welcome-toast counter and ITC delivery. The constructor resets the
    /// statics testMode, ClientAppGuid and pendingMsgCount, because they outlive each engine
    /// instance and the assembly runs its tests one at a time. Engine replaces the whole state
    /// file, so each call drops earlier engine values. Engine calls made between engine operations
    /// take effect on the next call without a restart, as the mid-test version changes show.
    /// </summary>
    public class RcseTests : PhoneTest
    {
        /// <summary>
        /// The XML namespace of the tile payloads that Tiles parses.
        /// </summary>
        private static readonly XNamespace wp = "WPNotification";
        /// <summary>
        /// The hub's app GUID, which toasts target while no client GUID is set.
        /// </summary>
        private static readonly string Hub = RcseServiceActivationHandler.RcseHubOfficialGuid;

        public RcseTests()
        {
            // The statics are shared across instances and tests, so each test starts from "no test
            // mode, no client GUID, no pending messages".
            RcseEngine.testMode = false;
            RcseEngine.ClientAppGuid = String.Empty;
            RcseEngine.pendingMsgCount = 0;
        }

        // The engine's values in the phone state, e.g. "ClientMajorVersion", 2.
        private void Engine(params object[] values)
        {
            string body = "[Software\\PhoneStub\\CRcseEnginePRT]\r\n";
            // Values come in name/value pairs: each value must be an int and the count must be
            // even. For example, ("ClientMajorVersion", 2) writes
            // "ClientMajorVersion"=dword:00000002.
            for (int i = 0; i < values.Length; i += 2)
                body += "\"" + values[i] + "\"=dword:" + ((int)values[i + 1]).ToString("x8") + "\r\n";
            // The file is overwritten, not appended, so Engine() with no arguments leaves only an
            // empty engine section.
            File.WriteAllText(StateFile, "Windows Registry Editor Version 5.00\r\n\r\n" + body);
        }

        private static List<XElement> Tiles()
        {
            // Hub and sub tiles are recorded as "tile: app ..." followed by a line break and the
            // XML payload. Parsing starts after the first line break and keeps the Tile element.
            // Lines that start "tile: /" do not match the prefix.
            return PhoneRecord.Shown.Where(l => l.StartsWith("tile: app "))
                .Select(l => XDocument.Parse(l.Substring(l.IndexOf('\n') + 1)).Root.Element(wp + "Tile")).ToList();
        }

        [Fact]
        public void Toast_TargetsClientOrHubGuid_WithNavigationUriStrippedOrNot()
        {
            // Stripped format is off and no client GUID is set, so the first two toasts target the
            // hub: its default page, plus "#" and the page when one is given.
            Engine("ClientMajorVersion", 2, "ClientMinorVersion", 1, "StrippedNavigationUriFormat", 0);
            using (var engine = new RcseEngine())
            {
                engine.ShowToast("Ann", "hi", "/MainPage.xaml?RcseIncomingChat=1");
                engine.ShowToast("Ann", "hi");
                // This rewrite drops the version values too; only the stripped flag remains.
                Engine("StrippedNavigationUriFormat", 1);
                // With stripped format and the client's own GUID, the page is passed as given, and
                // a toast without a page gets an empty target.
                RcseEngine.ClientAppGuid = "{own}";
                engine.ShowToast("Ann", "hi", "/MainPage.xaml?RcseIncomingChat=1");
                engine.ShowToast("Ann", "hi");
            }
            Assert.Equal(new[] {
                "toast: Ann | hi | app://" + Hub + "/_default#/MainPage.xaml?RcseIncomingChat=1 (app " + Hub + ")",
                "toast: Ann | hi | app://" + Hub + "/_default (app " + Hub + ")",
                "toast: Ann | hi | /MainPage.xaml?RcseIncomingChat=1 (app {own})",
                "toast: Ann | hi |  (app {own})" }, PhoneRecord.Shown);
        }

        [Fact]
        public void HubTile_IsIconicFromClient2_AndFlipWithImageBefore()
        {
            // A 2.0 client gets Iconic tiles; the later 1.9 client gets a Flip tile.
            Engine("ClientMajorVersion", 2, "ClientMinorVersion", 0);
            using (var engine = new RcseEngine())
            {
                engine.UpdateTile(4);
                engine.UpdateTile(5, "Ann", "hi", false);
                Engine("ClientMajorVersion", 1, "ClientMinorVersion", 9);
                engine.UpdateTile(6, "Ann", "hi", false);
            }
            var tiles = Tiles();
            // All three updates address the same hub tile id.
            Assert.Equal(new[] { "IconicTile", "IconicTile", "FlipTile" }, tiles.Select(t => (string)t.Attribute("Template")));
            Assert.All(tiles, t => Assert.Equal("RcseHubToken", (string)t.Attribute("Id")));
            Assert.Equal(new[] { "4", "5", "6" }, tiles.Select(t => t.Element(wp + "Count").Value));
            // A count-only update writes an empty WideContent1, the sender update writes the
            // sender, and the Flip tile has no such element, so the cast yields null.
            Assert.Equal(new[] { "", "Ann", null }, tiles.Select(t => (string)t.Element(wp + "WideContent1")));
            // Only the Flip tile carries the background image, and it is the third tile.
            Assert.Equal("Background.png", tiles[2].Element(wp + "BackgroundImage").Value);
        }

        [Fact]
        public void SubTiles_ChatAndContact_GroupChatOnlyItsChatTile()
        {
            using (var engine = new RcseEngine())
            {
                // A phone-number chat produces two tiles, chat and contact card, with the same
                // text and count. "a < b" coming back intact shows the text was escaped in the
                // XML.
                engine.UpdateSubTile("+3581", "Ann", "a < b", 2);
                // With the group flag set, only the group chat tile is produced, and its back text
                // puts the sender before the message.
                engine.UpdateSubTile("g7", "Ann", "hi", 3, true);
            }
            var tiles = Tiles();
            Assert.Equal(new[] { "/MainPage.xaml?RcseIncomingChat=+3581", "/MainPage.xaml?RcseContactCard=+3581",
                "/MainPage.xaml?RcseIncomingGroupChatMessage=g7" }, tiles.Select(t => (string)t.Attribute("Id")));
            Assert.Equal(new[] { "a < b", "a < b", "Ann: hi" }, tiles.Select(t => t.Element(wp + "BackContent").Value));
            Assert.Equal(new[] { "2", "2", "3" }, tiles.Select(t => t.Element(wp + "Count").Value));
        }

        [Theory]
        [InlineData(1, 9, true, false, false, false)]
        [InlineData(2, 0, false, true, false, false)]
        [InlineData(2, 1, false, false, true, true)]
        public void VersionChecks_FollowClientVersion(int major, int minor, bool legacy, bool bboba, bool msgPlus, bool strippedWhenUnknown)
        {
            Engine("ClientMajorVersion", major, "ClientMinorVersion", minor);
            // Version table: 1.9 is legacy only; 2.0 is the BB variant; 2.1 is MSGPLUS and uses
            // the stripped format when no stripped value is stored.
            Assert.Equal(new[] { legacy, bboba, msgPlus, strippedWhenUnknown },
                new[] { RcseEngine.IsLegacyClient(), RcseEngine.IsBBOBA(), RcseEngine.IsMSGPLUSOBA(), RcseEngine.IsStrippedNavigationUriFormat() });
            // Explicit values of 1 turn on stripped format and branding for every client version
            // in the table.
            Engine("ClientMajorVersion", major, "ClientMinorVersion", minor, "StrippedNavigationUriFormat", 1, "IsJoynBrandingOn", 1);
            Assert.True(RcseEngine.IsStrippedNavigationUriFormat());
            Assert.True(RcseEngine.IsJoynBrandingOn());
        }

        [Fact]
        public void EnabledKey_RemovedOnce_ThenNotEnabled()
        {
            Engine("RCSeEnabled", 1);
            Assert.True(RcseEngine.IsRCSeEnabled());
            // The removal reports true only when it removed the key; the second call finds nothing
            // and returns false.
            Assert.True(RcseEngine.RemoveRCSeEnabledKey());
            Assert.False(RcseEngine.IsRCSeEnabled());
            Assert.False(RcseEngine.RemoveRCSeEnabledKey());
        }

        [Fact]
        public void WelcomeToast_FromTheTwentiethStart_UntilAppStarted()
        {
            // The counter starts at 18, and each check adds one before deciding.
            Engine("RCSeEnabled", 1, "ObaStartTimes", 18);
            using (var engine = new RcseEngine())
            {
                // The counts 19, 20 and 21 give false, true and true, so the toast is due from the
                // twentieth start on.
                Assert.Equal(new[] { false, true, true },
                    new[] { engine.CheckAppStartForWelcomeToast(), engine.CheckAppStartForWelcomeToast(), engine.CheckAppStartForWelcomeToast() });
                // Three checks from 18 leave 21 stored.
                Assert.Equal(21, CRcseEnginePRT.GetObaStartTimes());
                // Once the app has been started, the toast is no longer due, even at 30.
                Engine("RCSeEnabled", 1, "ObaStartTimes", 30, "HasApplicationBeenStarted", 1);
                Assert.False(engine.CheckAppStartForWelcomeToast());
                // Without RCSeEnabled the check answers false, and the unchanged 30 shows it did
                // not count this start.
                Engine("ObaStartTimes", 30);
                Assert.False(engine.CheckAppStartForWelcomeToast());
                Assert.Equal(30, CRcseEnginePRT.GetObaStartTimes());
            }
        }

        [Fact]
        public void Itc_ThroughSessionAPI_WaitingSilentAndCounted_EmptyDroppedButShutdown()
        {
            var got = new List<string>();
            using (var engine = new RcseEngine())
            {
                // The handler records the command, the data and the silent flag, so the assertion
                // sees all three.
                engine.SessionAPI.ItcReceived += (s, e) => got.Add(e.commandName + "=" + e.data + (e.silent ? " silent" : ""));
                // Messages sent before StartListening still reach the handler, marked silent; the
                // empty one is dropped.
                CRcseObaServices.SendItc("Chat", "early");
                CRcseObaServices.SendItc("Chat", "");
                engine.StartListening();
                CRcseObaServices.SendItc("Chat", "live");
                CRcseObaServices.SendItc("Chat", "");
                // The shutdown command is delivered although its data is empty; empty data from
                // other commands is dropped.
                CRcseObaServices.SendItc(RcseIpcData.KRcseObaShutdownCommandName, "");
            }
            Assert.Equal(new[] { "Chat=early silent", "Chat=live", RcseIpcData.KRcseObaShutdownCommandName + "=" }, got);
            // Of everything sent, only the non-empty message that arrived before listening is
            // counted as pending.
            Assert.Equal(1, RcseEngine.pendingMsgCount);
        }

        [Fact]
        public void Emulation_OnVirtualDeviceOrTestMode_ShowsToastAndAppliesHubTileItself()
        {
            Engine("ClientMajorVersion", 2, "ClientMinorVersion", 1);
            // The device name marks the device as virtual; this appended section sits under the
            // engine section.
            File.AppendAllText(StateFile, "[Software\\PhoneStub\\DeviceStatus]\r\n\"DeviceName\"=\"Virtual Phone\"\r\n");
            // The virtual device counts as enabled even without an RCSeEnabled value.
            Assert.True(RcseEngine.IsRCSeEnabled());
            using (var engine = new RcseEngine())
            {
                engine.ShowToast("Ann", "hi");
                engine.UpdateTile(2, "Ann", "hi", false);
                // In emulation the sub-tile update records nothing; the expected list below has no
                // line for it.
                engine.UpdateSubTile("+3581", "Ann", "hi", 2);
            }
            Engine();
            // Test mode alone, with an empty engine section, also gives the emulated toast line
            // with no app suffix.
            RcseEngine.testMode = true;
            using (var engine = new RcseEngine())
                engine.ShowToast("Ann", "hi", "/MainPage.xaml?RcseIncomingChat=+3581");
            // Emulated toasts keep the page as given. The hub tile is recorded as a readable
            // IconicTileData line instead of XML.
            Assert.Equal(new[] { "toast: Ann | hi | ", "tile: / IconicTileData Count=2, WideContent1=Ann, WideContent2=hi, WideContent3=",
                "toast: Ann | hi | /MainPage.xaml?RcseIncomingChat=+3581" }, PhoneRecord.Shown);
        }

        [Fact]
        public void IconicRows_SplitAt33BeforeEncoding_PayloadStaysWellFormed()
        {
            Engine("ClientMajorVersion", 2, "ClientMinorVersion", 1);
            // 27 x's plus "&<y" makes 30 raw characters; XML escaping would make it longer.
            string message = new string('x', 27) + "&<y";
            using (var engine = new RcseEngine())
            {
                // The true flag puts "Ann: " before the text: 5 + 30 = 35 characters. The split at
                // 33 leaves "Ann: " + 27 x's + "&" in row 2 and "<y" in row 3.
                engine.UpdateTile(1, "Ann", message, true);
                // Without the prefix, 34 characters split into the message plus "123" (33) and
                // "4". The payload still parses, so the split is done on raw text before escaping.
                engine.UpdateTile(1, "Ann", message + "1234", false);
            }
            var tiles = Tiles();
            Assert.Equal(new[] { "Ann: " + new string('x', 27) + "&", "<y" },
                new[] { tiles[0].Element(wp + "WideContent2").Value, tiles[0].Element(wp + "WideContent3").Value });
            Assert.Equal(new[] { message + "123", "4" },
                new[] { tiles[1].Element(wp + "WideContent2").Value, tiles[1].Element(wp + "WideContent3").Value });
        }
    }
}
