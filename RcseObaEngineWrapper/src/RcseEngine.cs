/*
 * Wraps a native RCS-e services interface for a Windows Phone client and builds the tile and toast
 * payloads it sends through it. The RcseEngine constructor picks an emulated or IPC-based backend,
 * creates an ItcObserver whose ItcHandler feeds RcseServicesAPI.RcsItcReceived, and starts an
 * RcseServiceActivationHandler over the same backend and observer. Tile updates build Windows
 * Phone tile notification XML, choose the template by the client version read from CRcseEnginePRT,
 * and send it under the client guid. ItcObserver raises live engine messages on the UI dispatcher
 * and pending ones synchronously with silent set. SetItcReceivedObserver hands the observer to the
 * backend, and Dispose detaches it again before closing the backend.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Windows.Storage;
using System.Reflection;
using RcseObaEngineWrapper.Utils;
using RcseObaEnginePRT;
using Microsoft.Phone.Info;

namespace RcseObaEngineWrapper
{
    /// <summary>
    /// Owns the native services backend, the observer and the activation handler for the life of
    /// the instance, and releases them in Dispose. The static members below query client version
    /// and flags without needing an instance.
    /// </summary>
    public sealed class RcseEngine :IDisposable
    {
        internal const int CLIENT_MAJOR_VERSION_VALUE = 2;
        internal const int CLIENT_MINOR_VERSION_VALUE = 1;
        /// <summary>
        /// Number of recorded OBA starts at or above which CheckAppStartForWelcomeToast reports
        /// that the welcome toast should show.
        /// </summary>
        internal const int obaStartWelcomeToastThreshold = 20;

        /// <summary>
        /// Read by the constructor and by IsRCSeEnabled, so it must be set before an engine is
        /// constructed for the emulated backend to be chosen.
        /// </summary>
        public static Boolean testMode = false;
        public RcseServicesAPI SessionAPI;
        internal ItcObserver Observer;
        /// <summary>
        /// Incremented by ItcObserver.PendingItc once for each pending message with non-empty data.
        /// </summary>
        internal static int pendingMsgCount = 0;

        /// <summary>
        /// When null or empty, GetClientGuid falls back to
        /// RcseServiceActivationHandler.RcseHubOfficialGuid for tiles and toast URIs.
        /// </summary>
        public static String ClientAppGuid = String.Empty;
        public static String userIdentity = String.Empty;

        //Native Services interface object to manage all methods called on RCSE result(CRcseObaServices) and response
        internal IRcseServicesInterface rcsNativeServices;
        internal RcseServiceActivationHandler activationHandler;

        #region Public methods

        public RcseEngine()
        {
            // SessionAPI is created first because the observer subscription two steps below binds
            // to its RcsItcReceived method.
            this.SessionAPI = new RcseServicesAPI(this);
            
            AssemblyName assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);

            this.Observer = new ItcObserver();
            // Every ItcObserverArgs raised by the observer, live or pending, reaches SessionAPI
            // through this subscription.
            this.Observer.ItcHandler += new ItcObserver.ItcEventHandler(SessionAPI.RcsItcReceived);

            // A device name containing "virtual" (compared in lower case) or test mode selects the
            // emulated backend; every other device uses the IPC handler. IsRCSeEnabled applies the
            // same test.
            if ((DeviceStatus.DeviceName != null && DeviceStatus.DeviceName.ToLower().Contains("virtual") || RcseEngine.testMode))
            {
                rcsNativeServices = new RcsEngineEmulation();
            }
            else
            {
                rcsNativeServices = new RcseEngineIpcHandler();
            }
            // The activation handler gets the backend only after it has been chosen, and it is
            // started right away, so its work begins inside the constructor.
            this.activationHandler = new RcseServiceActivationHandler(rcsNativeServices, this.Observer);
            this.activationHandler.StartServiceActivationHandler();
        }

        public void SetItcReceivedObserver()
        {
            // Until this runs, the constructor has only given the observer to the activation
            // handler; this call registers it with the native backend as well.
            this.rcsNativeServices.SetObserver(this.Observer);
        }

        public void StartListening()
        {
            RcseDebugger.Log();
            rcsNativeServices.StartListening();
        }

        public void Dispose() 
        {

            RcseDebugger.LogWhen(RcseDebugger.LogTiming.Enter);

            // Both observers are cleared before Close so the backend has no registered callback
            // into this object while it shuts down. The null check covers a constructor that threw
            // before the backend was assigned.
            if (this.rcsNativeServices != null)
            {
                this.rcsNativeServices.SetObserver(null);
                this.rcsNativeServices.SetApplicationModeObserver(null);
                this.rcsNativeServices.Close();
            }

            if (activationHandler != null)
            {
                activationHandler.Dispose();
            }

            RcseDebugger.LogWhen(RcseDebugger.LogTiming.Exit);
        }

        internal RcseServiceActivationHandler GetActivationHandler()
        {
            return activationHandler;
        }

        internal IRcseServicesInterface GetNativeServiceInterface()
        {
            return rcsNativeServices;
        }

        public void ShowToast(String title, String content, String navigationUri = null)
        {
            rcsNativeServices.ShowToast(GetClientGuid(), GetNavigationUri(navigationUri), title, content);
        }

        /// <summary>
        /// Sets only the count on the hub tile. Clients with major version 2 or above get an iconic
        /// tile whose wide rows are cleared; older clients get a flip tile that uses the local
        /// Background.png image.
        /// </summary>
        public void UpdateTile(int count)
        {
            RcseDebugger.Log("count: " + count.ToString());

            if (RcseEngine.IsLegacyClient() == false)
            {
                RcseDebugger.Log("Blackbird client is in use");

                rcsNativeServices.UpdateTile(GetClientGuid(),
                                             IconicTemplateForTileUpdate(count));
            }
            else
            {
                RcseDebugger.Log("legacy rcse client is in use");

                String localImageName = "Background.png";

                rcsNativeServices.UpdateTile(GetClientGuid(),
                                             LegacyFlipTemplateForTileUpdateLocalImages(localImageName, count));
            }
        }

        /// <summary>
        /// Same version split as the count-only overload, but the iconic tile also shows the sender
        /// (or "Group Chat") and the message. Legacy clients still get only the count on the flip
        /// tile, and the name and message are dropped.
        /// </summary>
        public void UpdateTile(int count, string remoteName, string message, bool isGroupChat)
        {
            RcseDebugger.Log("count: " + count.ToString());

            if (RcseEngine.IsLegacyClient() == false)
            {
                RcseDebugger.Log("Blackbird client is in use");

                rcsNativeServices.UpdateTile(GetClientGuid(),
                                             IconicTemplateForTileUpdate(count, remoteName, message, isGroupChat));
            }
            else
            {
                RcseDebugger.Log("legacy rcse client is in use");

                String localImageName = "Background.png";

                rcsNativeServices.UpdateTile(GetClientGuid(),
                                             LegacyFlipTemplateForTileUpdateLocalImages(localImageName, count));
            }
        }

        /// <summary>
        /// Sends up to two secondary tiles: the chat tile always, and the contact tile only for
        /// one-to-one chats.
        /// </summary>
        public void UpdateSubTile(String remoteNumber, string remoteName, string message, int count, bool isGroupChat = false)
        {
            RcseDebugger.Log("remoteNumber: " + remoteNumber);

            // Update Chat Tile
            rcsNativeServices.UpdateTile(GetClientGuid(),
                                         FlipTemplateForTileUpdateChat(remoteNumber, remoteName, message, count, isGroupChat));
            
            
            // Update Contact Tile: Blackbird will support a contact card, but for the time being simply include the message text
            string contactFlipTile = FlipTemplateForTileUpdateContact(remoteNumber, remoteName, message, count, isGroupChat);
            // FlipTemplateForTileUpdateContact returns an empty string for group chat, so this
            // check is what skips the second update in that case.
            if (!String.IsNullOrEmpty(contactFlipTile))
            {
                rcsNativeServices.UpdateTile(GetClientGuid(),
                                             contactFlipTile);
            }
        }

        /// <summary>
        /// Reports enabled without asking the native side when on an emulator or in test mode;
        /// otherwise the answer comes from RcseEngineIpcHandler.
        /// </summary>
        public static Boolean IsRCSeEnabled()
        {
            RcseDebugger.Log();

            if ((DeviceStatus.DeviceName != null && DeviceStatus.DeviceName.ToLower().Contains("virtual") || RcseEngine.testMode))
            {
                RcseDebugger.Log("Test mode / emulator, return true");
                return true;
            }

            return RcseEngineIpcHandler.IsRCSeEnabled();
        }

        /// <summary>
        /// Example: client version 2.0 returns true, while 2.1 and 1.x return false. A major
        /// version above 2 makes IsBBOBA, IsLegacyClient and IsMSGPLUSOBA all return false.
        /// </summary>
        public static Boolean IsBBOBA()
        {
            int majorVersion = 0;
            int minorVersion = 0;
            ReferToClientVersions(out majorVersion, out minorVersion);

            // BBOBA when client major version is 2 and minor version is below 1
            if (majorVersion == RcseEngine.CLIENT_MAJOR_VERSION_VALUE
                && minorVersion < RcseEngine.CLIENT_MINOR_VERSION_VALUE)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: client version 1.5 returns true, and any version with major 2 or above returns
        /// false. UpdateTile uses this to choose between the iconic and legacy flip templates.
        /// </summary>
        public static Boolean IsLegacyClient()
        {
            int majorVersion = 0;
            int minorVersion = 0;
            ReferToClientVersions(out majorVersion, out minorVersion);

            // Legacy client when client major version is below 2
            if (majorVersion < RcseEngine.CLIENT_MAJOR_VERSION_VALUE)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: versions 2.1 and 2.4 return true, while 2.0 and 3.0 return false, since the
        /// major version must equal 2 exactly.
        /// </summary>
        public static Boolean IsMSGPLUSOBA()
        {
            int majorVersion = 0;
            int minorVersion = 0;
            ReferToClientVersions(out majorVersion, out minorVersion);

            //BBOBA to Msgplus when client version is equal to or above 2.1.0.0
            if (majorVersion == RcseEngine.CLIENT_MAJOR_VERSION_VALUE
               && minorVersion >= RcseEngine.CLIENT_MINOR_VERSION_VALUE)
            {
                return true;
            }
            return false;
        }

        public static bool IsJoynBrandingOn()
        {
            return CRcseEnginePRT.IsJoynBrandingOn();
        }

        /// <summary>
        /// Every version check calls into CRcseEnginePRT again, so the values are never cached on
        /// this side.
        /// </summary>
        private static void ReferToClientVersions(out int majorVersion, out int minorVersion)
        {
            majorVersion = CRcseEnginePRT.QueryClientMajorVersion();
            minorVersion = CRcseEnginePRT.QueryClientMinorVersion();
        }

        /// <summary>
        /// Returns true when the flag query returns 1. When the query returns -1, it returns true
        /// only if the client version is exactly 2.1, so 2.2 gives false. Any other result also
        /// gives false.
        /// </summary>
        public static Boolean IsStrippedNavigationUriFormat()
        {
            Boolean isStripped = false;

            int result = CRcseEnginePRT.StrippedNavigationUriFormat();

            if (result == 1)
            {
                //1 if prt flag file is existing
                isStripped = true;
            }
            else
            {

                if (result == -1
                    && CRcseEnginePRT.QueryClientMajorVersion() == CLIENT_MAJOR_VERSION_VALUE
                    && CRcseEnginePRT.QueryClientMinorVersion() == CLIENT_MINOR_VERSION_VALUE)

                {
                    //-1 if prt query function failed - use Client major and minor version values
                    isStripped = true;
                }
            }
            return isStripped;
        }

        //FT special method to remove this key as a workaround
        public static Boolean RemoveRCSeEnabledKey()
        {
            RcseDebugger.Log();

            // The result comes straight from the native call, with no retry; it is logged and
            // returned as is.
            Boolean removeOk = CRcseEnginePRT.RemoveRCSeEnabledKey();

            RcseDebugger.Log("Remove ok:" + removeOk);

            return removeOk;
        }

        /// <summary>
        /// The count only advances while RCS-e is enabled and the application has not been marked
        /// as started. It is read after the increment, so the call that brings the stored count to
        /// 20 itself returns true, and so does every later call until the application counts as
        /// started.
        /// </summary>
        public Boolean CheckAppStartForWelcomeToast()
        {
            Boolean shouldDisplayWelcomeToast = false;

            if (IsRCSeEnabled() && !CRcseEnginePRT.HasApplicationBeenStarted())
            {
                CRcseEnginePRT.IncrementObaStartTimes();

                if (CRcseEnginePRT.GetObaStartTimes() >= obaStartWelcomeToastThreshold)
                {
                    shouldDisplayWelcomeToast = true;
                }
            }
            return shouldDisplayWelcomeToast;
        }

        #endregion


        #region Private methods

        //Native Services templates,counter can only be updated using IconicTemplate or FlipTemplate 
        //using Standard or Fliptemplate only flipcontents can be updated not the tile counter.
        //FliptempIateWithLocalalImages
        private static String LegacyFlipTemplateForTileUpdateLocalImages(String imageName, int count)
        {
            // Sets the background and small background to the same local image and the count, and
            // clears the title and back-side fields so no earlier text stays on the hub tile.
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<wp:Notification xmlns:wp=\"WPNotification\" Version=\"2.0\">");
            xml.AppendLine("<wp:Tile Id=\"RcseHubToken\" Template=\"FlipTile\">");
            xml.AppendLine(String.Format("<wp:BackgroundImage>{0}</wp:BackgroundImage>", imageName));
            xml.AppendLine(String.Format("<wp:Count>{0}</wp:Count>", count));
            xml.AppendLine("<wp:Title Action=\"Clear\"></wp:Title>");
            xml.AppendLine("<wp:BackBackgroundImage Action=\"Clear\"></wp:BackBackgroundImage>");
            xml.AppendLine("<wp:BackContent Action=\"Clear\"></wp:BackContent>");
            xml.AppendLine("<wp:BackTitle Action=\"Clear\"></wp:BackTitle>");
            xml.AppendLine(String.Format("<wp:SmallBackgroundImage>{0}</wp:SmallBackgroundImage>", imageName));
            xml.AppendLine("</wp:Tile>");
            xml.AppendLine("</wp:Notification>");
            return xml.ToString();
        }

        //Standard Template With LocalImages
        private static String StandardTemplateForTileUpdateLocalImages(String imageName, int count)
        {
            // Builds a tile payload with a background image and count and blank title and back
            // fields, under a fixed tile id that differs from the hub tile id used by the other
            // templates.
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<wp:Notification xmlns:wp=\"WPNotification\">");
            xml.AppendLine("<wp:Tile Id=\"Tile for Standard\">");
            xml.AppendLine(String.Format("<wp:BackgroundImage>{0}</wp:BackgroundImage>", imageName));
            xml.AppendLine(String.Format("<wp:Count>{0}</wp:Count>", count));
            xml.AppendLine("<wp:Title> </wp:Title>");
            xml.AppendLine("<wp:BackBackgroundImage></wp:BackBackgroundImage>");
            xml.AppendLine("<wp:BackContent></wp:BackContent>");
            xml.AppendLine("</wp:Tile>");
            xml.AppendLine("</wp:Notification>");
            return xml.ToString();
        }

        //FlipTempIate
        private static String FlipTemplateForTileUpdate(int count)
        {
            // Updates only the hub flip tile's count and clears its back content, leaving the
            // other tile fields as they were.
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<wp:Notification xmlns:wp=\"WPNotification\" Version=\"2.0\">");
            xml.AppendLine("<wp:Tile Id=\"RcseHubToken\" Template=\"FlipTile\">");
            xml.AppendLine(String.Format("<wp:Count>{0}</wp:Count>", count));
            xml.AppendLine("<wp:BackContent Action=\"Clear\"></wp:BackContent>");
            xml.AppendLine("</wp:Tile>");
            xml.AppendLine("</wp:Notification>");
            return xml.ToString();
        }

        //IconicTemplate
        private static String IconicTemplateForTileUpdate(int count)
        {
            // Clears all three wide rows, so sender and message text written by the overload that
            // fills them does not stay beside the new count.
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<wp:Notification xmlns:wp=\"WPNotification\" Version=\"2.0\">");
            xml.AppendLine("<wp:Tile Id=\"RcseHubToken\" Template=\"IconicTile\">");
            xml.AppendLine(String.Format("<wp:Count>{0}</wp:Count>", count));
            xml.AppendLine(String.Format("<wp:WideContent1 Action=\"Clear\"></wp:WideContent1>"));
            xml.AppendLine(String.Format("<wp:WideContent2 Action=\"Clear\"></wp:WideContent2>"));
            xml.AppendLine(String.Format("<wp:WideContent3 Action=\"Clear\"></wp:WideContent3>"));
            xml.AppendLine("</wp:Tile>");
            xml.AppendLine("</wp:Notification>");
            return xml.ToString();
        }

        // Remove invalid characters
        private static String GetEscapedString(string input)
        {
            // Any exception thrown by HtmlEncode is logged and becomes an empty string, so the
            // tile is still built with that field blank rather than failing.
            try
            {
                return System.Net.HttpUtility.HtmlEncode(input);
            }
            catch(Exception e) 
            {
                RcseDebugger.Log(e.Message);
                return String.Empty;
            }
        }

        // Include remote username and message in Iconic Tile content
        private static String IconicTemplateForTileUpdate(int count, string remoteName, string message, bool isGroupChat = false)
        {
            StringBuilder xml = new StringBuilder();

            string escapedRemoteName = GetEscapedString(remoteName);
            string escapedMessage = GetEscapedString(message);

            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<wp:Notification xmlns:wp=\"WPNotification\" Version=\"2.0\">");
            xml.AppendLine("<wp:Tile Id=\"RcseHubToken\" Template=\"IconicTile\">");
            xml.AppendLine(String.Format("<wp:Count>{0}</wp:Count>", count));
            if (isGroupChat)
            {

                // For group chat the first row is the fixed label, and the sender moves into the
                // message rows as "name: text".
                xml.AppendLine("<wp:WideContent1>Group Chat</wp:WideContent1>");
                
                // The raw, unencoded name and message are joined here; string concatenation turns
                // a null part into nothing, so a null name gives ": text".
                string sGroupChatMsg = remoteName + ": " + message;
                // Wide tile rows take 33 characters each here. The split counts the text before it is
                // HTML-encoded, and each row is encoded on its own, so no entity is cut in half.
                // Example: a 40-character "name: text" goes 33 to WideContent2 and the
                // last 7 to WideContent3.
                if (sGroupChatMsg.Length <= 33)
                {
                    // Single WideContent
                    xml.AppendLine(String.Format(@"<wp:WideContent2>{0}</wp:WideContent2>", GetEscapedString(sGroupChatMsg)));
                    // Clears the third row so a longer message from an earlier update does not
                    // leave its second half showing.
                    xml.AppendLine(String.Format(@"<wp:WideContent3 Action=""Clear""></wp:WideContent3>")); 
                }
                else
                {
                    // Two WideContents
                    xml.AppendLine(String.Format(@"<wp:WideContent2>{0}</wp:WideContent2>", GetEscapedString(sGroupChatMsg.Substring(0, 33))));
                    // Everything past the 33rd character goes into the third row, with no upper
                    // limit applied here.
                    xml.AppendLine(String.Format(@"<wp:WideContent3>{0}</wp:WideContent3>", GetEscapedString(sGroupChatMsg.Substring(33)))); 
                }
            }
            else
            {
                // For one-to-one chat the first row carries the sender's name, encoded on its own.
                xml.AppendLine(String.Format("<wp:WideContent1>{0}</wp:WideContent1>", escapedRemoteName));
                // The test and the split count the message before it is HTML-encoded, and each row is
                // encoded on its own, so no entity is cut in half. A null message throws here,
                // before any tile is sent.
                if (message.Length <= 33)
                {
                    // Single WideContent
                    xml.AppendLine(String.Format(@"<wp:WideContent2>{0}</wp:WideContent2>", escapedMessage));
                    // Clears the third row so a longer message from an earlier update does not
                    // leave its second half showing.
                    xml.AppendLine(String.Format(@"<wp:WideContent3 Action=""Clear""></wp:WideContent3>")); // remove default text
                }
                else
                {
                    // Two WideContents
                    xml.AppendLine(String.Format(@"<wp:WideContent2>{0}</wp:WideContent2>", GetEscapedString(message.Substring(0, 33))));
                    // Everything past the 33rd character goes into the third row, with no upper
                    // limit applied here.
                    xml.AppendLine(String.Format(@"<wp:WideContent3>{0}</wp:WideContent3>", GetEscapedString(message.Substring(33))));
                }
            }
            xml.AppendLine("</wp:Tile>");
            xml.AppendLine("</wp:Notification>");
            return xml.ToString();
        }


        // FlipTile for origination on the team (Chat Tile)
        private static String FlipTemplateForTileUpdateChat(String remoteID, string remoteName, string message, int count, bool isGroupChat = false)
        {
            StringBuilder xml = new StringBuilder();

            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<wp:Notification xmlns:wp=\"WPNotification\" Version=\"2.0\">");

            string escapedRemoteName = GetEscapedString(remoteName);
            string escapedMessage = GetEscapedString(message);

            if (isGroupChat)
            {
                // The tile id is a page path whose query carries remoteID, so each group
                // conversation gets its own secondary tile. remoteID is inserted without encoding,
                // unlike the name and message.
                xml.AppendLine(String.Format("<wp:Tile Id=\"/MainPage.xaml?RcseIncomingGroupChatMessage={0}\" Template=\"FlipTile\">", remoteID));
                
                // The back side of both tile sizes shows "name: message" so the sender is visible
                // for group chat.
                xml.AppendLine(String.Format("<wp:BackContent>{0}: {1}</wp:BackContent>", escapedRemoteName, escapedMessage));
                xml.AppendLine(String.Format("<wp:WideBackContent>{0}: {1}</wp:WideBackContent>", escapedRemoteName, escapedMessage));
            }
            else
            {
                // The RcseIncomingChat query key sets one-to-one chat tiles apart from group tiles
                // that share the same remoteID.
                xml.AppendLine(String.Format("<wp:Tile Id=\"/MainPage.xaml?RcseIncomingChat={0}\" Template=\"FlipTile\">", remoteID));
                
                // For one-to-one chat only the message goes on the back side; the sender is known
                // from the tile itself.
                xml.AppendLine(String.Format("<wp:BackContent>{0}</wp:BackContent>", escapedMessage));
                xml.AppendLine(String.Format("<wp:WideBackContent>{0}</wp:WideBackContent>", escapedMessage));
            }

            // The count is written after the back content on both paths, and it is the only field
            // set here that is not text.
            xml.AppendLine(String.Format("<wp:Count>{0}</wp:Count>", count));
            xml.AppendLine("</wp:Tile>");
            xml.AppendLine("</wp:Notification>");

            return xml.ToString();
        }

        // FlipTile for Contact card integration (improved experience in Blackbird) (Contact Tile)
        private static String FlipTemplateForTileUpdateContact(String remoteID, string remoteName, string message, int count, bool isGroupChat = false)
        {
            // Do nothing in case of group chat
            if (isGroupChat)
            {
                // The empty string is the signal UpdateSubTile checks to skip the contact tile
                // update.
                return String.Empty;
            }

            StringBuilder xml = new StringBuilder();

            string escapedRemoteName = GetEscapedString(remoteName);
            string escapedMessage = GetEscapedString(message);

            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<wp:Notification xmlns:wp=\"WPNotification\" Version=\"2.0\">");

            // Currently simply use main page
            xml.AppendLine(String.Format("<wp:Tile Id=\"/MainPage.xaml?RcseContactCard={0}\" Template=\"FlipTile\">", remoteID));
            
            // Contact Card is currently not supported by itself, see FT-657.
            // Just show the remote part message for the time being
            xml.AppendLine(String.Format("<wp:BackContent>{0}</wp:BackContent>", escapedMessage));
            // The wide and normal back sides carry the same message text.
            xml.AppendLine(String.Format("<wp:WideBackContent>{0}</wp:WideBackContent>", escapedMessage));
            
            // This tile takes the same count as the chat tile sent just before it in
            // UpdateSubTile.
            xml.AppendLine(String.Format("<wp:Count>{0}</wp:Count>", count));
            xml.AppendLine("</wp:Tile>");
            xml.AppendLine("</wp:Notification>");

            return xml.ToString();
        }

        //Function to set the legacy Guid for tile notifications
        private static String GetClientGuid()
        {
            // An app-supplied ClientAppGuid takes precedence; the hub's official guid is used only
            // while it is null or empty.
            if (String.IsNullOrEmpty(RcseEngine.ClientAppGuid) == true)
            {
                RcseDebugger.Log("RcseServiceActivationHandler.RcseHubOfficialGuid: " + RcseServiceActivationHandler.RcseHubOfficialGuid);
                return RcseServiceActivationHandler.RcseHubOfficialGuid;
            }
            else
            {
                RcseDebugger.Log("RcseEngine.ClientAppGuid: " + RcseEngine.ClientAppGuid);
                return RcseEngine.ClientAppGuid;
            }
        }

        private static String GetNavigationUri(String navigationUriFromClient)
        {
            // In the stripped format the caller's URI is sent unchanged, and null becomes an empty
            // string.
            if (IsStrippedNavigationUriFormat() == true)
            {
                RcseDebugger.Log("Use stripped navigation uri");

                if (String.IsNullOrEmpty(navigationUriFromClient))
                {
                    return String.Empty;
                }
                else
                {
                    return navigationUriFromClient;
                }
            }
            else
            {
                if (String.IsNullOrEmpty(navigationUriFromClient))
                {
                    return "app://" + GetClientGuid() + "/_default";
                }
                else
                {
                    return "app://" + GetClientGuid() + "/_default#" + navigationUriFromClient;
                }
            }
            
        }
        #endregion
    }

    internal class CRcseEngineNative
    {
        public CRcseEngineNative()
        {
        }
    }

    /// <summary>
    /// Receives engine messages through IRcseEngineNativeObserver and raises them as ItcHandler
    /// events. Live messages are marked silent = false and pending ones silent = true.
    /// </summary>
    public class ItcObserver : IRcseEngineNativeObserver
    {
        public class ItcObserverArgs : EventArgs
        {
            /// <summary>
            /// Name of the command the engine sent with the message.
            /// </summary>
            public string commandName = "";
            /// <summary>
            /// Message payload as received from the engine.
            /// </summary>
            public string data = "";
            /// <summary>
            /// True for messages delivered through PendingItc and false for live ones, so
            /// subscribers can tell the two apart.
            /// </summary>
            public bool silent = false;
        }

        /// <summary>
        /// A public delegate field rather than an event, so holders can also replace or invoke it
        /// directly. RcseEngine subscribes SessionAPI.RcsItcReceived to it.
        /// </summary>
        public ItcEventHandler ItcHandler;
        public delegate void ItcEventHandler(object sender, ItcObserverArgs e);

        public ItcObserver() 
        { 
        }

        public void ReceivedItc(string commandName, string receivedData)
        {
            // Messages with empty data are dropped unless they carry the shutdown command, which
            // passes through with its empty data.
            if (receivedData.Length > 0
                || commandName == RcseIpcData.KRcseObaShutdownCommandName)
            {
                    try
                    {
                        // The data is copied into a StringBuilder, and the lambda builds a new
                        // string from that copy when it runs later.
                        StringBuilder data = new StringBuilder(receivedData);

                        // Handling is queued on the UI dispatcher, so subscribers run on the UI
                        // thread after this method has returned, not on the engine's calling
                        // thread.
                        System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                try
                                {
                                    ItcReceivedFromEngine(commandName, data.ToString());
                                }
                                catch (Exception)
                                {
                                    // An exception from a subscriber is logged and dropped so it
                                    // does not escape the dispatcher callback.
                                    RcseDebugger.Log("Failed to handle ipc!!");
                                }
                            });
                    }
                    catch (Exception)
                    {

                    }
            }

        }

        public void PendingItc(string commandName, string pendingData)
        {
            // Only non-empty data is counted and forwarded. Unlike ReceivedItc, no command is
            // exempt.
            if (pendingData.Length > 0)
            {
                RcseEngine.pendingMsgCount++;
                // Runs the handler synchronously on the caller's thread, not through the
                // dispatcher.
                ItcReceivedPendingFromEngine(commandName, pendingData);
            }
        }
        private void ItcReceivedFromEngine(string commandName, string data)
        {
            ItcObserverArgs e = new ItcObserverArgs();
            e.commandName = commandName;
            e.data = data;
            e.silent = false;
            // With no subscriber the message is built and dropped without error.
            if (ItcHandler != null)
            {
                ItcHandler(this, e);
            }
        }

        private void ItcReceivedPendingFromEngine(string commandName, string data)
        {
            ItcObserverArgs e = new ItcObserverArgs();
            e.commandName = commandName;
            e.data = data;
            e.silent = true;
            // The same null check applies to pending messages.
            if (ItcHandler != null)
            {
                ItcHandler(this, e);
            }
        }

    }
}
