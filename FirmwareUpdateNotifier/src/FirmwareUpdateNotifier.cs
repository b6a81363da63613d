using System;
using System.IO;
using Microsoft.Phone.DeviceManufacturers;
using Microsoft.Phone.Shell;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Regulatory.Resources;
using FWUpdateRegistryRT;
using FirmwareUpdateNotifierLogger;
using System.Globalization;

namespace FirmwareUpdateNotifier
{
    public class FirmwareUpdateNotifier : ServiceAgent
    {
        // Workaround related registry key and values
        // Product on ONRD needs to have the following:
        // Key name:    HKLM\System\Accessibility
        // Value name:  ScreenMagnifier
        // Value type:  DWORD
        // Value:       0
        private const string WorkaroundKey = "System\\Accessibility";
        private const string WorkaroundValue = "ScreenMagnifier";
        private const string WorkaroundDoneKey = @"Software\OEM\Nokia\Variant";
        private const string WorkaroundDoneValue = "MagnifierModification";

        // Release info related registry values
        // Product on ONRD needs to have the following:
        // Key name:    HKLM\Software\OEM\Nokia\Variant
        // Value name:  swid
        // Value type:  REG_SZ
        // Value:       <was "Blue"> -> "Black", "Asia Black", "Cyan", ...or whatever string will be used as a release name
        // Value name:  swid_hex
        // Value type:  REG_SZ
        // Value:       "000000" - "FFFFFF"
        // this value is the specific color shown when the app is launched
        private const string ReleaseInfoKey = @"Software\OEM\Nokia\Variant";
        private const string ReleaseInfoValue = "swid";
        private const string ReleaseInfoValueHex = "swid_hex";

        // Firmware update notifier related registry values
        // Product on ONRD needs to have the following:
        // Key name:    HKLM\Software\OEM\Nokia\Variant
        // Value name:  last_seen_swid
        // Value type:  REG_SZ
        // Value:       <was "Blue"> -> "Black", "Asia Black", "Cyan", ...
        // Above value is set automatically after the first boot after the AK upgrade.
        // Value name:  last_seen_build_id
        // Value type:  REG_SZ
        // Value:       "8.10.7858.120"
        // Sw version is used as an OCL tag.
        // Above value is set automatically after the first boot after the AK upgrade.
        // Value name:  last_seen_swid_hex
        // Value type:  REG_SZ
        // Value:       "000000" - "FFFFFF"
        // This value is the current device hexcolor
        // Above value is set automatically after the first boot after the AK upgrade.
        // General point: If those automatically set keys / value pair are not present,
        // we can assume that we're in the version before AK upgrade and we don't pop-up
        // the toast.

        private const string FirmwareupdatenotifierKey = @"Software\OEM\Nokia\Variant";
        private const string FirmwareupdatenotifierValue = "last_seen_swid";
        private const string FirmwareupdatenotifierValueHex = "last_seen_swid_hex";
        private const string FirmwareupdatenotifierBuildIdKey = @"Software\OEM\Nokia\Variant";
        private const string FirmwareupdatenotifierBuildIdValue = "last_seen_build_id";

        private const string DeviceManufacturerNameKey = @"System\DeviceTargetingInfo";
        private const string DeviceManufacturerNameAltKey = @"System\Platform\DeviceTargetingInfo";
        private const string DeviceManufacturerNameValue = "PhoneManufacturerModelName";
        private const string PhoneHardwareVariant = "PhoneHardwareVariant";
        private const string PhoneFirmwareRevision = "PhoneFirmwareRevision";

        private const string AnalyticsConsentStatusKey = @"Software\OEM\Nokia\Analytics";
        private const string AnalyticsConsentStatusValue = "ConsentStatus";

        private const string FeedbackUiConfigKey = @"Software\OEM\Nokia\Feedback";
        private const string FeedbackUiConfigValue = "UiConfig";

        private string _localizedWelcomeMessage = string.Empty;
        private string _currentSwid = String.Empty;
        private string _lastSeenSwid = String.Empty;
        private string _currentSwidHex = string.Empty;
        private string _lastSeenSwidHex = string.Empty;
        private string _currentBuildId = String.Empty;
        private string _lastSeenBuildId = String.Empty;

        private readonly CRegistryRT _regTool;
        private readonly System.UnhandledExceptionEventHandler _exhandler;

        private const String NetworkPlusId = "62f172d1-f552-4749-871c-2afd1c95c245";

        // multisim toasts
        private bool _multiSimFirstTime;
        private bool _smartDualEnabled;

        // sim identifiers
        private string _previousSim1Identifier = string.Empty;
        private string _previousSim2Identifier = string.Empty;
        private string _currentSim1Identifier = string.Empty;
        private string _currentSim2Identifier = string.Empty;

        private const String MultiSimFirstTimeValue = "MultiSimNotifyDone";
        private const String MultiSimIdentifierKey = @"Software\OEM\Nokia\NetworkSettings";
        private const String MultiSim1IdentifierValue = "Sim1CustomHexIdentifier";
        private const String MultiSim2IdentifierValue = "Sim2CustomHexIdentifier";
        private const String MultiSimEnabledValue = "SDStatus";

        private const string DevOsPreviewEnableValue = "DevOSPreviewEnable";
        private bool _isDeveloperPreviewEnabled;

        /// <summary>
        /// Any SIM identifier that differs from the stored one is written back straight away, but
        /// the previous values stay in the fields so the toast checks that follow can still see the
        /// change.
        /// </summary>
        private void UpdateSimStatesFromRegistry()
        {
            // get current state
            _multiSimFirstTime = _regTool.GetRegistryValue(MultiSimIdentifierKey, MultiSimFirstTimeValue) != 1; // if value is 1 composer has been run

            // get previous sim cards
            _previousSim1Identifier = _regTool.GetRegistryString(MultiSimIdentifierKey, MultiSim1IdentifierValue);
            _previousSim2Identifier = _regTool.GetRegistryString(MultiSimIdentifierKey, MultiSim2IdentifierValue);

            // get current sim cards
            _currentSim1Identifier = _regTool.GetSimIdentifier(0);
            _currentSim2Identifier = _regTool.GetSimIdentifier(1);

            // smart dual mode enabler
            var smartDual = _regTool.GetRegistryValue(MultiSimIdentifierKey, MultiSimEnabledValue);
            // Only values 1 to 3 count as enabled, and any other value leaves smart dual off.
            _smartDualEnabled = smartDual == 1 || smartDual == 2 || smartDual == 3; // 1: SIM1, 2: SIM2, 3: SIM1&SIM2

            // if previous content doesn't match current content then set it
            if (_previousSim1Identifier != _currentSim1Identifier)
            {
                _regTool.SetRegistryString(MultiSimIdentifierKey, MultiSim1IdentifierValue, _currentSim1Identifier);
            }

            if (_previousSim2Identifier != _currentSim2Identifier)
            {
                _regTool.SetRegistryString(MultiSimIdentifierKey, MultiSim2IdentifierValue, _currentSim2Identifier);
            }
        }

        /// <summary>
        /// The flag is written before the toast is shown, so the toast appears once only, and only
        /// when both SIM slots report an identifier.
        /// </summary>
        private bool ShowFirstTimeToast()
        {
            // first time scenario, show toast we set value 1 to ensure that next time it is shown
            if (_multiSimFirstTime)
            {
                if (_currentSim1Identifier != String.Empty && _currentSim2Identifier != String.Empty)
                {
                    _regTool.SetRegistryValue(MultiSimIdentifierKey, MultiSimFirstTimeValue, 1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This toast fires on a change in either slot while smart dual is on, including a card
        /// being removed.
        /// </summary>
        private bool ShowDualSimToast()
        {
            // if smartdual has been activated.
            if (_smartDualEnabled)
            {
                // sim 1 card changed
                if (_previousSim1Identifier != _currentSim1Identifier)
                {
                    return true;
                }
                // sim 2 card changed
                if (_previousSim2Identifier != _currentSim2Identifier)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both slots must be filled now. A previous empty slot counts as newly available, so
        /// inserting a second card triggers this toast.
        /// </summary>
        private bool ShowMultiSimToast()
        {
            if (_currentSim1Identifier != String.Empty && _currentSim2Identifier != String.Empty)
            {
                if (_previousSim1Identifier == String.Empty || _previousSim2Identifier == String.Empty)
                {
                    // previous values were empty, but now we have sims available for first time
                    return true;
                }
                if (_previousSim1Identifier != _currentSim1Identifier)
                {
                    // sim 1 card changed
                    return true;
                }
                if (_previousSim2Identifier != _currentSim2Identifier)
                {
                    // sim 2 card changed
                    return true;
                }
            }
            return false;
        }

        private void ShowSettingsCellularToast(string message)
        {
            // The settings deep link uses the same Network+ id as the toast source, so the toast
            // is attributed to that app.
            ToastHelper.InvokeToast(new Guid(NetworkPlusId), "ms-settings-cellular:", message, String.Empty);
        }

        private void ShowNetworkPlusToast(string message)
        {
            var appUriBuilder = new StringBuilder();
            appUriBuilder.Append("app://");
            appUriBuilder.Append(NetworkPlusId);
            appUriBuilder.Append("/_default");

            ToastHelper.InvokeToast(new Guid(NetworkPlusId), appUriBuilder.ToString(), message, String.Empty);
        }

        private string GetLocalizedWelcomeMessage()
        {
            return AppResources.NwwpAdditionalInfoWelcomeToLumiaToastText;
        }

        /// <summary>
        /// Current values are always persisted, even when no toast was shown, so the next run
        /// compares against this boot.
        /// </summary>
        private void UpdateLastSeenIDs()
        {
            _lastSeenSwid = _currentSwid;
            _regTool.SetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValue, _lastSeenSwid);
            _lastSeenBuildId = _currentBuildId;
            _regTool.SetRegistryString(FirmwareupdatenotifierBuildIdKey, FirmwareupdatenotifierBuildIdValue, _lastSeenBuildId);
            _lastSeenSwidHex = _currentSwidHex;
            _regTool.SetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValueHex, _lastSeenSwidHex);
            LogMessage("Last known swid, swid_hex, AK version updated in registry");
        }

        /// <summary>
        /// This method returns true only for hardware variants RM-1045 or RM-1087 whose firmware
        /// revision starts with the given prefix. Any read failure is swallowed and gives false.
        /// </summary>
        private bool IsMartiniPr15Device()
        {
            bool isPr15Device = false;
            string martiniDeviceValue = string.Empty;

            try
            {
                //Read the Variant from the OS
                martiniDeviceValue = _regTool.GetRegistryString(DeviceManufacturerNameAltKey, PhoneHardwareVariant);

                if (!String.IsNullOrWhiteSpace(martiniDeviceValue))
                {
                    //Checking the Varinat for Martini Device.
                    if (string.Equals(martiniDeviceValue, "RM-1045", StringComparison.OrdinalIgnoreCase) || string.Equals(martiniDeviceValue, "RM-1087", StringComparison.OrdinalIgnoreCase))
                    {
                        //Reading the FW Revision from the device as this will be available usually at OOBE.
                        string firmwareRevision = _regTool.GetRegistryString(DeviceManufacturerNameAltKey, PhoneFirmwareRevision);

                        //Checking if the FW is Martini PR1.5 to avoid the Post OTA toast for the same.
                        if (!string.IsNullOrWhiteSpace(firmwareRevision) && firmwareRevision.Trim().StartsWith("02061.00066.14353.31", StringComparison.OrdinalIgnoreCase))
                        {
                            isPr15Device = true;                           
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return isPr15Device;
        }
        private void ReadSwIDsFromRegistry()
        {
            var osVersion = Environment.OSVersion.Version;
            LogMessage("version " + osVersion.Build.ToString());
            AkMapping akMapping = AkMappingTable.GetAkMappingForAkVersion(osVersion);
            if (akMapping != null)
            {
                LogMessage("Got current AK version");
                _currentSwid = akMapping.Name;
                _currentSwidHex = akMapping.ColorHex;
                LogMessage("current release: " + _currentSwid);
                LogMessage("current HexColor: " + _currentSwidHex);
            }
            else
            {
                LogMessage("current AK version null");
            }
            // The last-seen values come from registry strings that DoTheWork treats as missing
            // when they are null or whitespace.
            _lastSeenSwid = _regTool.GetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValue);
            _lastSeenSwidHex = _regTool.GetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValueHex);
            // The full version string is stored, for example 8.10.14000.120, so a change in
            // revision alone also counts as an ak change.
            _currentBuildId = Environment.OSVersion.Version.ToString();
            _lastSeenBuildId = _regTool.GetRegistryString(FirmwareupdatenotifierBuildIdKey, FirmwareupdatenotifierBuildIdValue);

            // Only a value of exactly 1 counts as developer preview.
            _isDeveloperPreviewEnabled = (_regTool.GetRegistryValue(DeviceManufacturerNameAltKey, DevOsPreviewEnableValue) == 1);
        }

        private void ShowToast()
        {
            var newVersionToast = new ShellToast();

            // There is no toast when the current swid is empty, which is the case for builds below
            // 12000 that map to no colour.
            if (_localizedWelcomeMessage != string.Empty && _currentSwid != string.Empty)
            {
                // The localized text carries a {0} placeholder that is filled with the release
                // name, for example "Cyan".
                newVersionToast.Title = _localizedWelcomeMessage.Replace("{0}", _currentSwid);
                newVersionToast.Content = string.Empty; // Empty. Using Title and NavigationUri to show only one clickable line in the toast.
                newVersionToast.NavigationUri = new Uri("/UpdateInfo.xaml", UriKind.Relative);
                newVersionToast.Show();
            }
        }

        /// <summary>
        /// The method accepts only "#RRGGBB". For "#1560BD" it returns ARGB 255,21,96,189. Any
        /// other form returns null. A null argument would throw inside Regex.IsMatch.
        /// </summary>
        private Color? ColorFromHex(string hexColor)
        {
            var regex = new Regex("^[#][0-9A-Fa-f]{6}$");
            if (regex.IsMatch(hexColor))
            {
                var r = byte.Parse(hexColor.Substring(1, 2), NumberStyles.HexNumber);
                var g = byte.Parse(hexColor.Substring(3, 2), NumberStyles.HexNumber);
                var b = byte.Parse(hexColor.Substring(5, 2), NumberStyles.HexNumber);
                return Color.FromArgb(255, r, g, b);
            }
            return null;
        }

        private void DoTheWork()
        {
            ReadSwIDsFromRegistry();

            Boolean firstBoot = false;

            // Only colorChanged decides whether a toast is shown. The other two flags are logged
            // only.
            Boolean bspChanged   = !String.Equals(_lastSeenSwid, _currentSwid);
            Boolean akChanged    = !String.Equals(_lastSeenBuildId, _currentBuildId);
            Boolean colorChanged = !String.Equals(_lastSeenSwidHex, _currentSwidHex);

            //Check if the last_seen_swid and last_seen_build_id are missing from HKLM\Software\OEM\Nokia\Variant
            //which means the FUN component has not been executed, corresponding values will be missing

            if (String.IsNullOrWhiteSpace(_lastSeenSwid))
            {
                LogMessage("_lastSeenSwid is NullOrWhiteSpace");
            }
            if (String.IsNullOrWhiteSpace(_lastSeenBuildId))
            {
                LogMessage("_lastSeenBuildId is NullOrWhiteSpace");
            }
            if (String.IsNullOrWhiteSpace(_lastSeenSwidHex))
            {
                LogMessage("_lastSeenSwidHex is NullOrWhiteSpace");
            }

            // When all three last-seen values are absent, the notifier has never run on this
            // device, so this boot is treated as the first one and no toast is shown.
            if (String.IsNullOrWhiteSpace(_lastSeenSwid) && String.IsNullOrWhiteSpace(_lastSeenBuildId) && String.IsNullOrWhiteSpace(_lastSeenSwidHex))
            {
                firstBoot = true;
            }

            // Workaround usually needed for Product1 only
            if (firstBoot
                || (_regTool.GetRegistryValue(WorkaroundDoneKey, WorkaroundDoneValue) != 1))
            {
                // This write goes through RegistryQuery, not _regTool.
                RegistryQuery.SetRegistryValue(WorkaroundKey, WorkaroundValue, 0);
                _regTool.SetRegistryValue(WorkaroundDoneKey, WorkaroundDoneValue, 1);
            }
            LogMessage(String.Format("bspChanged :{0}, akChanged :{1}, colorChanged :{2}", bspChanged, akChanged, colorChanged));

            AkMapping akMapping = AkMappingTable.GetAkMappingForAkVersion(Environment.OSVersion.Version);
            bool martiniFlag = IsMartiniPr15Device();

            //Dont launch toast in below cases
            //1)Developer preview build
            //2)First boot
            //3)Martini PR1.5 device
            if (_isDeveloperPreviewEnabled || firstBoot || martiniFlag )
            {
                if (_isDeveloperPreviewEnabled)
                {
                    LogMessage("developer preview build");
                }

                if (firstBoot)
                {
                    LogMessage("first boot");
                }

                if (martiniFlag)
                {
                    LogMessage("Martini 1.5 build");
                }

                LogMessage("no need to launch toast");
            }
            else
            {
                if (akMapping != null)
                {
                    LogMessage("AKversion: " + akMapping.AkVersion.Build.ToString());
                    LogMessage("Name: " + akMapping.Name);

                    if (colorChanged)
                    {
                        _localizedWelcomeMessage = GetLocalizedWelcomeMessage();
                        ShowToast();
                        LogMessage("Color changed , Toast launched");
                    }
                }
            }

            // This must follow the toast decision. Written earlier, it would make colorChanged
            // false on every later boot.
            UpdateLastSeenIDs();

            // This must run before the three toast checks, because they read the fields it fills.
            UpdateSimStatesFromRegistry();

            // Show Network+ Toast
            if (ShowFirstTimeToast())
            {
                ShowNetworkPlusToast(AppResources.NwwpNetworkNewSIMCardToastNewCardTextText);
            }
            else if (ShowDualSimToast())
            {
                ShowNetworkPlusToast(AppResources.NwwpNetworkNewSIMCardToastReplaceTextText);
            }

            //Show Toast in cellular settings
            if (ShowMultiSimToast())
            {
                ShowSettingsCellularToast(AppResources.NwwpCallsToastNewSIM);
            }

            // Copy NGP for cellular settings
            string srcFileName = PhoneStub.PhoneDrive.Map(@"C:\Data\PROGRAMS\{2377FE1B-C10F-47DA-92F3-FC517345A3C0}\Install\ngp-configuration.ngp");
            string dstPath = PhoneStub.PhoneDrive.Map(@"C:\data\shareddata\oem\public\ngp");
            string dstFileName = System.IO.Path.Combine(@dstPath, "ngp-configuration.ngp");
            // The directory is created first because File.Copy does not create missing folders.
            // Overwrite is true, so every run replaces the copy. A missing source file throws, and
            // the boot handler catches it.
            if (!Directory.Exists(@dstPath))
            {
                Directory.CreateDirectory(@dstPath);
            }
            System.IO.File.Copy(@srcFileName, @dstFileName, true);
        }

        protected override void OnBoot()
        {
            try
            {
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaInfo("OnBoot");
                }
                DoTheWork();
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().MemStats();
                }
            }
            catch (Exception ex)
            {
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaError("Exception in OnBoot():" + ex.Message);
                    CEtwLogging.Instance().MemStats();
                }
            }
            // When the framework wrapper drives the call, ObaFwkActive is true and NotifyComplete
            // is skipped here.
            if (!ObaFwkActive)//| Non OBA
            {
                NotifyComplete();
            }
            // The handler added in the constructor is removed on every exit path so it does not
            // outlive this run.
            if (_exhandler != null)
            {
                AppDomain.CurrentDomain.UnhandledException -= _exhandler;
            }
        }

        protected override void OnRestartAfterUnexpectedTermination()
        {
            try
            {
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaInfo("OnRestartAfterUnexpectedTermination");
                }
                DoTheWork();
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaInfo("OnRestartAfterCrash: calling NotifyComplete");
                }
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().MemStats();
                }
            }
            catch (Exception ex)
            {
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaError("Exception in OnRestartAfterUnexpectedTermination:" + ex.Message);
                    CEtwLogging.Instance().MemStats();
                }
            }
            if (!ObaFwkActive)//| Non OBA
            {
                NotifyComplete();
            }
            if (_exhandler != null)
            {
                AppDomain.CurrentDomain.UnhandledException -= _exhandler;
            }
        }

        protected override void OnRestartAfterUpdate()
        {
            try
            {
                LogMessage("OnRestartAfterUpdate");
                // The registry repair runs before DoTheWork and only after an update, so an
                // exception in it also skips DoTheWork.
                FixRegistry();
                DoTheWork();
                LogMessage("OnRestartAfterUpdate: calling NotifyComplete");
                LogMemory();
            }
            catch (Exception ex)
            {
                // The error is logged only when the logger exists, but LogMessage already checks
                // for that itself.
                if (CEtwLogging.Instance() != null)
                {
                    LogMessage("Exception in OnRestartAfterUpdate:" + ex.Message, true);
                    LogMemory();
                }
            }
            if (!ObaFwkActive)//| Non OBA
            {
                NotifyComplete();
            }
            if (_exhandler != null)
            {
                AppDomain.CurrentDomain.UnhandledException -= _exhandler;
            }
        }

        private static void LogMemory()
        {
            if (CEtwLogging.Instance() != null)
            {
                CEtwLogging.Instance().MemStats();
            }
        }

        private static void LogMessage(string message, bool error = false)
        {
            if (CEtwLogging.Instance() == null)
            {
                return;
            }

            if (!error)
                CEtwLogging.Instance().ObaInfo(message);
            else
                CEtwLogging.Instance().ObaError(message);
        }

        /// <summary>
        /// The model name is read from the primary key, with the alternate key used only when it is
        /// empty. The fix applies only to model "RM-940_nam_att_200" running an OS below 8.10. It
        /// forces ConsentStatus to "0" and UiConfig to "1", and values already correct are left
        /// alone.
        /// </summary>
        private void FixRegistry()
        {
            // Determine the product type
            var productType = _regTool.GetRegistryString(DeviceManufacturerNameKey, DeviceManufacturerNameValue);
            if (String.IsNullOrEmpty(productType))
            {
                productType = _regTool.GetRegistryString(DeviceManufacturerNameAltKey, DeviceManufacturerNameValue);
            }

            // If we have a pre-Blue RM-940 operator variant, fix some of the operator tailoring values
            if (!String.IsNullOrEmpty(productType) && productType == "RM-940_nam_att_200"
                && Environment.OSVersion.Version.CompareTo(new Version(8, 10)) < 0)
            {
                LogMessage("FixRegistry: Pre-Blue ExampleCarrier Bandid detected! Proceed to check if registry configuration needs to be fixed.");

                var analyticsConsentStatus = _regTool.GetRegistryString(AnalyticsConsentStatusKey, AnalyticsConsentStatusValue);
                if (String.IsNullOrEmpty(analyticsConsentStatus) || !analyticsConsentStatus.Equals("0"))
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Analytics\\ConsentStatus needs fixing");
                    if (_regTool.SetRegistryString(AnalyticsConsentStatusKey, AnalyticsConsentStatusValue, "0"))
                    {
                        LogMessage("FixRegistry: Software\\OEM\\Nokia\\Analytics\\ConsentStatus fixed to value \"0\"");
                    }
                    else
                    {
                        LogMessage("FixRegistry: Couldn't fix Software\\OEM\\Nokia\\Analytics\\ConsentStatus value", true);
                    }
                }
                else
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Analytics\\ConsentStatus, no fix needed");
                }

                analyticsConsentStatus = _regTool.GetRegistryString(FeedbackUiConfigKey, FeedbackUiConfigValue);
                if (String.IsNullOrEmpty(analyticsConsentStatus) || !analyticsConsentStatus.Equals("1"))
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Feedback\\UiConfig needs fixing");
                    if (_regTool.SetRegistryString(FeedbackUiConfigKey, FeedbackUiConfigValue, "1"))
                    {
                        LogMessage("FixRegistry: Software\\OEM\\Nokia\\Feedback\\UiConfig fixed to value \"1\"");
                    }
                    else
                    {
                        LogMessage("FixRegistry: Couldn't fix Software\\OEM\\Nokia\\Feedback\\UiConfig value", true);
                    }
                }
                else
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Feedback\\UiConfig, no fix needed");
                }
            }
        }
        /// <summary>
        /// The default constructor. This function subscribes to
        /// unhandled exceptions in managed code.
        /// </summary>
        public FirmwareUpdateNotifier()
        {
            _exhandler = ObaUnhandledExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += _exhandler;
            ObaFwkActive = false;
            _regTool = new CRegistryRT();
        }

        /// <summary>
        /// This function deals with unhandled exceptions thrown from any 
        /// dll part of this OBA. Exceptions are caught and logged, and the
        /// OBA reports an error, but continues running. 
        /// </summary>
        /// <param name="sender">Source of the unhandled exception</param>
        /// <param name="args">>Parameters of the unhandled exception</param>
        static void ObaUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception excep = (Exception)args.ExceptionObject;
            LogMessage("Unhandled exception:" + excep.Message);
            LogMemory();
        }

        /// <summary>
        /// Returns the version of the OBA in major.minor.sub.build format.
        /// </summary>
        /// <returns>version of the OBA</returns>
        public static String Version()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// This function returns the name of the OBA.
        /// </summary>
        /// <returns>name of the OBA</returns>
        public static String Name()
        {
            return "Firmware Update Notifier";
        }

        /// <summary>
        /// Provides the implementing agent with information about
        /// whether it should show up in the settings UI. This is only
        /// relevant to OBA agents, which have a UI.
        /// </summary>
        /// <returns>
        /// This OBA has visibility inside the OTA user interface.
        /// </returns>
        public static Boolean Shown()
        {
            return true;
        }

        public Boolean ObaFwkActive { get; set; }

        /// <summary>
        /// The flag is set before OnBoot so that OnBoot skips NotifyComplete. Only
        /// AccessViolationException is caught here, and OnBoot handles other exceptions itself.
        /// </summary>
        public void ObaFwkOnBoot()
        {
            try
            {
                LogMessage("ObaFwkOnBoot -->");
                ObaFwkActive = true;

                OnBoot();
            }
            catch (AccessViolationException e)
            {
                LogMessage("ObaFwkOnBoot: " + e.ToString());
            }
            LogMessage("ObaFwkOnBoot <<<");
        }

        /// <summary>
        /// The flag is set first for the same reason as in ObaFwkOnBoot.
        /// </summary>
        public void ObaFwkOnRestartAfterUnexpectedTermination()
        {
            ObaFwkActive = true;
            OnRestartAfterUnexpectedTermination();
        }

        public void ObaFwkOnRestartAfterUpdate()
        {
            ObaFwkActive = true;
            OnRestartAfterUpdate();
        }
    }
}
