/*
 * Wraps a native standby-screen service behind return codes and exceptions, and adds static
 * helpers that convert bitmaps to the service's eight-color palette. The constructor checks
 * availability, binds RPC, caches the API version and panel mode, and resolves and authenticates
 * the application GUID. IsFeatureSupported then gates most calls on that cached state. Graphic
 * setters check their options, encode frames through CreateGfxBuffer into one binary buffer
 * (header, palette, packed rows, frame records, keyed variables) and send it under the app GUID or
 * a fixed override identifier. Most service calls try twice, dropping and re-creating the binding
 * when the first attempt reports an invalid binding. Provider listing and launching combine the
 * service's GUID lists with a lazily refreshed cache of installed package metadata, and these and
 * other management calls require an authenticated instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Phone.Storage.SharedAccess;
using Windows.Phone.Management.Deployment;
using Windows.ApplicationModel;
using Microsoft.Phone.Info;
using StandbyScreenPRT;
using System.IO;
using System.IO.IsolatedStorage;

namespace ElneVo
{
    /// <summary>
    /// Provides access to the ElneVo service
    /// </summary>
    public class StandbyScreen
    {
        /// <summary>
        /// Native set of colors supported by the ElneVo drawing engine
        /// </summary>
        private struct PaletteEntry
        {
            /// <summary>
            /// One byte per channel. Palette entries are written to the graphics buffer as three
            /// bytes each, in r, g, b order, so the field order here matches the wire order.
            /// </summary>
            public byte r;
            public byte g;
            public byte b;
            public PaletteEntry(byte r, byte g, byte b)
            {
                this.r = r;
                this.g = g;
                this.b = b;
            }
        };

        // Id of first minimized frame (can't change this because this code is used for backward compatibility)
        private const uint MINIMIZED_FRAMES_ID_START = 1000;
        // Hack for app graphic override
        private const string APP_GRAPHIC_OVERRIDE_GUID = "OVERRIDE-APPG-RAPH-ICOV-ERRIDEAPPGFX";
        // Launch param keys
        private const string LAUNCH_PARAMS_BACKGROUND_PROVIDER = "?GlanceSettingsLaunch=1&GlanceProvider=background";
        /// <summary>
        /// Passed as the argument to Package.Launch by LaunchAppProviderApp. The background string
        /// above is used the same way by LaunchBackgroundProviderApp.
        /// </summary>
        private const string LAUNCH_PARAMS_APPGRAPHIC_PROVIDER = "?GlanceSettingsLaunch=1&GlanceProvider=app";
        // Known variables (system common)
        private const string VARIABLE_NUM_MINIMIZED_FRAMES = "NuMF";
        /// <summary>
        /// Each four-character name in this group is packed into a 32-bit key by GetId32 and
        /// written just before its 32-bit value in the variable block of a graphics buffer. NuMF
        /// and MFDe are written only by the image-set encoder, and ImgX/ImgP only when the draw
        /// scale is not 1x.
        /// </summary>
        private const string VARIABLE_MINIMIZED_FRAME_DELAY = "MFDe";
        private const string VARIABLE_NUM_FRAMES = "NuFr";
        private const string VARIABLE_FRAME_DELAY = "FrDl";
        private const string VARIABLE_HORIZONTAL_ALIGNMENT = "hAlg";
        private const string VARIABLE_VERTICAL_ALIGNMENT = "vAlg";
        private const string VARIABLE_SCALED_IMAGE_DRAW_PATTERN = "ImgP";
        private const string VARIABLE_IMAGE_DRAW_SCALE = "ImgX";
        private const string VARIABLE_APPGRAPHIC_AT_TOP = "FatT";
        private const string VARIABLE_APPGRAPHIC_FRAME_ADVANCE_GESTURE = "FFGe";
        private const string VARIABLE_GRAPHIC_TRANSPARENCY = "GrTr";
        private const string VARIABLE_CONTENT_REFRESH_OPTION = "UpdO";
        // Authentication key for hacked GUIDs
        private const string AUTHENTICATION_KEY = "<API_AUTHENTICATION_KEY>";
        // Constants for current API usage
        private const int CURRENT_API_GENERATION = 2;
        // Error codes
        private const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Status values returned as uint by the StandbyScreenInterface calls, matching Windows
        /// system error codes. Each public method maps the codes it expects to a
        /// StandbyScreenReturnCode and turns any other value into GeneralFailure.
        /// </summary>
        private const int ERROR_NOT_SUPPORTED = 50;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_DATA = 13;
        private const int ERROR_NOT_READY = 21;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_FILE_TOO_LARGE = 223;
        private const int ERROR_NOT_AUTHENTICATED = 1244;
        /// <summary>
        /// This is the only code the methods treat as recoverable. When a call reports it, the
        /// caller drops and re-creates the RPC binding and tries exactly once more.
        /// </summary>
        private const int ERROR_RPC_INVALID_BINDING = 1702;
        // Color palette
        private static readonly PaletteEntry[] _palette = new PaletteEntry[]
        {
            // LCD appearance
            new PaletteEntry(0x00, 0x00, 0x00),    // 0 = black (0x000000)
            new PaletteEntry(0xFF, 0xFF, 0xFF),    // 1 = white (0xFFFFFF)
            // OLED (AMOLED CdO) appearance
            new PaletteEntry(0xFF, 0x00, 0x00),    // 2 = red (0xFF0000)
            new PaletteEntry(0x00, 0xFF, 0x00),    // 3 = green (0x00FF00)
            new PaletteEntry(0x00, 0x00, 0xFF),    // 4 = blue (0x0000FF)
            new PaletteEntry(0xFF, 0xFF, 0x00),    // 5 = yellow (0xFFFF00)
            new PaletteEntry(0x00, 0xFF, 0xFF),    // 6 = cyan (0x00FFFF)
            new PaletteEntry(0xFF, 0x00, 0xFF)     // 7 = magenta (0xFF00FF)
        };
        // Test apps with no restrictions
        private static readonly Guid[] _testApps = new Guid[]
        {
            new Guid("aeae96fd-08d3-45a3-865a-3178a317c978"),
            new Guid("31ebd5b4-23a5-48a3-8f44-a9f791334a0f"),
            new Guid("48376fb9-3565-4159-b27c-581ee38469b5"),
            new Guid("0ddaa913-d930-416f-943c-4c4e1247630e"),
            new Guid("bc79b84a-a01c-46fd-867c-65979e47fa2a")
        };
        /// <summary>
        /// Cache shared by all instances in the process and filled on the first call of
        /// GetCurrentApplicationGuid. Guid.Empty means the manifest has not been read yet.
        /// </summary>
        private static Guid _cachedActualApplicationGuid = Guid.Empty;

        /// <summary>
        /// Identity sent to the service as the owner of app and background graphics, and compared
        /// against provider queries. It is the caller-supplied GUID or the manifest ProductID, and
        /// it is never Guid.Empty once the constructor returns.
        /// </summary>
        private Guid _applicationGuid = Guid.Empty;
        /// <summary>
        /// Native interface object, created in the constructor. The retry loops unbind and rebind
        /// it in place, and the finalizer releases its binding.
        /// </summary>
        private StandbyScreenPRT.StandbyScreenInterface _standbyPRT = null;
        /// <summary>
        /// These three flags are written directly by IsStandbyScreenAvailable in the constructor,
        /// and _backgroundSyncEnabled may then be cleared for narrow panels. IsFeatureSupported
        /// reads them, and several background methods test _backgroundGraphicEnabled on its own.
        /// </summary>
        private bool _backgroundGraphicEnabled = true;
        private bool _appGraphicEnabled = true;
        private bool _backgroundSyncEnabled = true;

        /// <summary>
        /// Read once in the constructor. Every version threshold in IsFeatureSupported compares
        /// against it, so it must be set before any feature check runs. Accepted values stay below
        /// 3000, for example 2060.
        /// </summary>
        private uint _cachedAPIVersion = 0;
        /// <summary>
        /// Installed-package data keyed by product GUID. RefreshCachedApps fills it lazily, and the
        /// provider list and launch methods read names, thumbnail tokens and Package objects from
        /// it. Entries are added but never removed or updated.
        /// </summary>
        private Dictionary<Guid, PackageMetadata> _cachedPackageMetadata = new Dictionary<Guid, PackageMetadata>();
        /// <summary>
        /// Set only when panel properties can be read, which needs version 2060. Otherwise it keeps
        /// the enum's default value, and that value then decides every Mode1bit/Mode3bit test in
        /// IsFeatureSupported and the draw-element filtering.
        /// </summary>
        private DisplayMode _cachedDisplayMode;
        /// <summary>
        /// True for listed test apps or a matching token. The override, provider-management,
        /// manifest, icon and settings-writing methods throw StandbyScreenException when it is
        /// false.
        /// </summary>
        private bool _isAuthenticated = false;

        /// <summary>
        /// StandbyScreen class constructor
        /// Throws StandbyScreenNotAvailableException if standby screen isn't available in this device
        /// </summary>
        /// <param name="applicationGuid">Application GUID (use null to fetch GUID from WMAppManifest.xml)</param>
        /// <param name="APIAuthenticationToken">API authentication token to use GUID other than actual application GUID</param>
        public StandbyScreen(Guid? applicationGuid = null, string APIAuthenticationToken = null)
        {
            // The emulator is refused before any native object is created, so no binding exists
            // that would need releasing.
            if (Microsoft.Devices.Environment.DeviceType == Microsoft.Devices.DeviceType.Emulator)
                throw new NotSupportedException("This method is not supported on emulator");

            _standbyPRT = new StandbyScreenInterface();

            bool available = false;
            // One call returns both availability and the three enable flags. The out arguments
            // write straight into the fields, so the flags are set even if the call then reports
            // failure.
            uint res = _standbyPRT.IsStandbyScreenAvailable(out available, out _appGraphicEnabled, out _backgroundGraphicEnabled, out _backgroundSyncEnabled);
            if (res != ERROR_SUCCESS)
                throw new StandbyScreenException("Failed to query Standby Screen availability");
            if (!available)
                throw new StandbyScreenNotAvailableException("Standby Screen is not available in this device");

            // Binding happens only after the device reports availability. Every later instance
            // call uses this binding and rebinds it on ERROR_RPC_INVALID_BINDING.
            res = _standbyPRT.InitializeRPC();
            if (res != ERROR_SUCCESS)
                throw new StandbyScreenException("Failed to initialize Standby Screen, err = " + res);

            // The version must be cached here, before the IsFeatureSupported call below, because
            // every feature check reads _cachedAPIVersion. GetAPIVersion itself has no feature
            // gate, so it can run at this point.
            StandbyScreenReturnCode s = GetAPIVersion(out _cachedAPIVersion);
            if (s != StandbyScreenReturnCode.Ok)
                throw new StandbyScreenException("Failed to initialize Standby Screen");
            // Versions are grouped in thousands per generation. With generation 2 the limit is (2
            // + 1) * 1000 = 3000, so 2999 passes and 3000 or more throws. Older versions are
            // accepted, and features are then narrowed per version in IsFeatureSupported.
            if (_cachedAPIVersion >= (CURRENT_API_GENERATION + 1) * 1000)
                throw new StandbyScreenIncompatibleVersionException("Incompatible Standby Screen service version");

            // This only checks for version 2060 or later, since the display mode is not known yet.
            // On older services the mode stays at its default and the sync flag stays as reported.
            if (IsFeatureSupported(APIFeature.PanelProperties))
            {
                PanelProperties properties = new PanelProperties();
                s = GetPanelProperties(out properties);
                if (s == StandbyScreenReturnCode.Ok)
                {
                    // The mode cached here drives all later Mode1bit/Mode3bit feature gates. A
                    // panel narrower than 0x2D0 (720) pixels also has synchronized background
                    // turned off, whatever the service reported.
                    _cachedDisplayMode = properties.Mode;
                    // Synchronized background not supported on WVGA devices
                    if (properties.PanelWidthPixels < 0x0000002D0)
                        _backgroundSyncEnabled = false;
                }
            }

            // The manifest GUID is read even when the caller passes a GUID, because the
            // impersonation check at the end compares against it. A missing or malformed manifest
            // entry throws here.
            Guid actualAppGuid = GetCurrentApplicationGuid();
            if (applicationGuid != null)
                _applicationGuid = (Guid)applicationGuid;
            else
                _applicationGuid = actualAppGuid;

            // An explicitly passed Guid.Empty is refused here.
            if (_applicationGuid == Guid.Empty)
                throw new StandbyScreenException("Invalid application GUID");
            
            // Listed test apps are authenticated without a token and may use any GUID. Any token
            // they pass is ignored.
            if (IsTestApp(_applicationGuid) == true)
            {
                _isAuthenticated = true;
            }
            // Check hacked GUID with authentication token
            else if (string.IsNullOrEmpty(APIAuthenticationToken) == false)
            {
                // A non-empty token must match exactly, as an ordinal, case-sensitive comparison.
                // A wrong token throws rather than falling back to unauthenticated use.
                if (APIAuthenticationToken.Equals(AUTHENTICATION_KEY))
                    _isAuthenticated = true;
                else
                    throw new StandbyScreenException("Invalid API authentication token");
            }

            // An unauthenticated caller may use only its own manifest GUID. Passing null or that
            // same GUID with no token gives a working instance, but one whose authenticated-only
            // methods throw.
            if (_isAuthenticated == false && _applicationGuid != actualAppGuid)
                throw new StandbyScreenException("GUID impersonation not allowed without proper API authentication token");
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~StandbyScreen()
        {
            // The binding is released only when the object is finalized. The null test covers a
            // constructor that threw before _standbyPRT was assigned.
            if (_standbyPRT != null)
                _standbyPRT.DeinitializeRPC();
        }

        /// <summary>
        /// ElneVo has a pre-defined set of 8 colors given as <see cref="PaletteColor"/>
        /// With this method you can convert that enumeration to an System.Windows.Media.Color structure
        /// </summary>
        /// <param name="color">Palette color to be converted to a Color structure</param>
        /// <returns>Standard color structure</returns>
        public static Color PaletteColorAsColor(PaletteColor color)
        {
            // The enum's integer value indexes _palette directly, so it must be 0..7. Value 5
            // yields opaque (255, 255, 0), and a value outside the table throws
            // IndexOutOfRangeException from the array access.
            PaletteEntry entry = _palette[(int)color];
            return Color.FromArgb(255, entry.r, entry.g, entry.b);
        }

        /// <summary>
        /// Gets GUID of currently running application
        /// </summary>
        /// <returns>Application GUID</returns>
        public static Guid GetCurrentApplicationGuid()
        {
            // Query and cache actual application GUID
            if (_cachedActualApplicationGuid == Guid.Empty)
            {
                // Figure out the actual application GUID
                XDocument appManifest = XDocument.Load("WMAppManifest.xml");

                // Every App element anywhere in the manifest is considered. SingleOrDefault
                // returns null when there is none, which leads to the exception below, and throws
                // InvalidOperationException when there is more than one.
                XElement manifest = (from manifestElement in appManifest.Descendants("App")
                                     select manifestElement).SingleOrDefault();
                if (manifest == null)
                    throw new StandbyScreenException("Failed to get application Guid");

                XAttribute attribute = manifest.Attribute("ProductID");
                if (attribute == null)
                    throw new StandbyScreenException("Failed to get application Guid");

                // new Guid throws FormatException on a malformed ProductID. The cache then stays
                // empty, so a later call reads the manifest again.
                _cachedActualApplicationGuid = new Guid(attribute.Value);
            }
            return _cachedActualApplicationGuid;
        }

        /// <summary>
        /// Get Standby Screen panel type
        /// </summary>
        /// <returns>Panel type</returns>
        public PanelType GetPanelType()
        {
            PanelType panelType = PanelType.Unknown;

            StandbyScreenPRT.PanelType resPanelType;
            // This is invoked on the type rather than on _standbyPRT, so it does not use this
            // instance's binding and has no rebind-and-retry.
            uint res = StandbyScreenInterface.GetPanelType(out resPanelType);
            // The native enum value is cast across by number, so the native and public PanelType
            // enums must share numbering.
            if (res == ERROR_SUCCESS)
                panelType = (PanelType)resPanelType;

            // When the service gives no answer, the result falls back to fixed lists of
            // device-name prefixes, matched in lower case. The LCD list is tested second and would
            // win on a name in both lists. A name in neither list stays Unknown.
            if (panelType == PanelType.Unknown)
            {
                // None of the available Standby APIs are able to support this
                string deviceName = DeviceStatus.DeviceName.ToLower();
                // Check for models with OLED panel
                if (deviceName.StartsWith("rm-892") ||
                    deviceName.StartsWith("rm-893") ||
                    deviceName.StartsWith("rm-955") ||
                    deviceName.StartsWith("rm-875") ||
                    deviceName.StartsWith("rm-876") ||
                    deviceName.StartsWith("rm-877") ||
                    deviceName.StartsWith("rm-825") ||
                    deviceName.StartsWith("rm-845") ||
                    deviceName.StartsWith("rm-860") ||
                    deviceName.StartsWith("rm-878"))
                    panelType = PanelType.OLED;
                // Check for models with LCD panel
                if (deviceName.StartsWith("rm-821") ||
                    deviceName.StartsWith("rm-885") ||
                    deviceName.StartsWith("rm-887") ||
                    deviceName.StartsWith("rm-846"))
                    panelType = PanelType.LCD;
            }

            return panelType;
        }

        /// <summary>
        /// Get Standby Screen panel properties
        /// </summary>
        /// <param name="properties">Panel properties</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetPanelProperties(out PanelProperties properties)
        {
            // properties is assigned before any check, so callers get a default-constructed value
            // on FeatureNotAvailable or GeneralFailure.
            properties = new PanelProperties();

            // Panel properties available from API version 2060 onwards
            if (!IsFeatureSupported(APIFeature.PanelProperties))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            // At most two attempts. A first call that reports ERROR_RPC_INVALID_BINDING re-creates
            // the binding and loops, and any other non-zero result returns at once. If the second
            // call also reports a bad binding, the loop ends and GeneralFailure is returned. For
            // example, results 1702 then 0 give Ok.
            for (int i = 0; i < 2; i++)
            {
                StandbyScreenPRT.PanelProperties resProperties;
                uint result = _standbyPRT.GetPanelProperties(out resProperties);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        // Native fields map one to one onto the public struct. Mode and Type are
                        // copied as returned, without feature filtering.
                        properties.PanelWidthPixels = resProperties.DisplayPanelWidthPixels;
                        properties.PanelHeightPixels = resProperties.DisplayPanelHeightPixels;
                        properties.PanelWidthMm = resProperties.DisplayPanelWidthMm;
                        properties.PanelHeightMm = resProperties.DisplayPanelHeightMm;
                        properties.Mode = resProperties.DisplayPanelMode;
                        properties.Type = resProperties.DisplayPanelType;
                        return StandbyScreenReturnCode.Ok;
                    // The return values of DeinitializeRPC and InitializeRPC are ignored. The next
                    // attempt shows whether rebinding worked.
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Check if specific API feature is supported by the Standby Screen service
        /// </summary>
        /// <param name="feature">API feature to check</param>
        /// <returns>True if feature is supported; otherwise false</returns>
        public bool IsFeatureSupported(APIFeature feature)
        {
            // Each case returns false when the cached version is below the feature's threshold or
            // the panel mode does not match, and otherwise breaks out to return true. For example,
            // at version 2065 on a Mode1bit panel SystemGraphic (2060) is true but
            // DetailedAppStatus (2070) is false.
            switch (feature)
            {
                // Minimized graphics, alignment, refresh options, stripes, system graphic, date
                // and detailed status all require the 1-bit panel mode in addition to their
                // version.
                case APIFeature.MinimizedAppGraphic:
                    if ((_cachedAPIVersion < 2050) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.ClockAndIndicatorsCustomColor:
                    if (_cachedAPIVersion < 2040)
                        return false;
                    break;
                case APIFeature.LockscreenDetailedTextChangeRegistryEvent:
                    if (_cachedAPIVersion < 2020)
                        return false;
                    break;
                case APIFeature.QueryServiceVersion:
                    if (_cachedAPIVersion < 2010)
                        return false;
                    break;
                case APIFeature.AppGraphicMinimizeTimeout:
                    if ((_cachedAPIVersion < 2000) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.ContentRefreshOption:
                    if ((_cachedAPIVersion < 2000) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.AppGraphicAlignment:
                    if ((_cachedAPIVersion < 2000) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.BackgroundAlignment:
                    if ((_cachedAPIVersion < 2000) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.ForcedBatterySaverSwitchOffTimer:
                    if (_cachedAPIVersion < 1010)
                        return false;
                    break;
                case APIFeature.ProxyGestureRegistryEvent:
                    if ((_cachedAPIVersion < 1020) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                // App graphics also depend on the enable flag from the service and require the
                // 3-bit mode rather than the 1-bit one.
                case APIFeature.AppGraphic:
                    if ((_appGraphicEnabled == false) || (_cachedAPIVersion < 2030) || (_cachedDisplayMode != DisplayMode.Mode3bit))
                        return false;
                    break;
                // Background graphics have no version threshold. Only the enable flag and the
                // 3-bit mode count.
                case APIFeature.BackgroundGraphic:
                    if ((_backgroundGraphicEnabled == false) || (_cachedDisplayMode != DisplayMode.Mode3bit))
                        return false;
                    break;
                case APIFeature.HorizontalStripe:
                    if ((_cachedAPIVersion < 1040) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.BitDepth1BPPTransparency:
                    if (_cachedAPIVersion < 1040)
                        return false;
                    break;
                case APIFeature.NightModeCustomColor:
                    if (_cachedAPIVersion < 1040)
                        return false;
                    break;
                case APIFeature.LockScreenSnapshot:
                    if (_cachedAPIVersion < 1050)
                        return false;
                    break;
                case APIFeature.AlwaysOnInCharger:
                    if (_cachedAPIVersion < 1060)
                        return false;
                    break;
                case APIFeature.SystemGraphic:
                    if ((_cachedAPIVersion < 2060) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.AppGraphicOverride:
                    if ((_cachedAPIVersion < 2060) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.SwitchOffInNightMode:
                    if (_cachedAPIVersion < 2060)
                        return false;
                    break;
                case APIFeature.Date:
                    if ((_cachedAPIVersion < 2060) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.LockScreenSettings:
                    if (_cachedAPIVersion < 2060)
                        return false;
                    break;
                case APIFeature.PanelProperties:
                    if (_cachedAPIVersion < 2060)
                        return false;
                    break;
                case APIFeature.DetailedAppStatus:
                    if ((_cachedAPIVersion < 2070) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                // Synchronized background also depends on _backgroundSyncEnabled, which the
                // constructor may clear for panels narrower than 720 pixels.
                case APIFeature.SynchronizedLockScreenBackground:
                    if ((_backgroundSyncEnabled == false) || (_cachedAPIVersion < 2080) || (_cachedDisplayMode != DisplayMode.Mode1bit))
                        return false;
                    break;
                case APIFeature.LockScreenBackgroundPath:
                    if (_cachedAPIVersion < 2100)
                        return false;
                    break;
                // Enum values without a case here are reported as unsupported.
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Get API version of the Standby Screen service
        /// </summary>
        /// <param name="APIVersion">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetAPIVersion(out uint APIVersion)
        {
            // This runs from the constructor before _cachedAPIVersion is set, so it uses the
            // two-attempt rebind loop without any feature gate. The out value is whatever the last
            // native call wrote.
            APIVersion = 0;
            for (int i = 0; i < 2; i++)
            {
                uint result = _standbyPRT.GetAPIVersion(out APIVersion);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }

            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get internal version string of the Standby Screen service
        /// </summary>
        /// <param name="serviceVersion">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetServiceVersion(out string serviceVersion)
        {
            // The output is empty text on FeatureNotAvailable (version under 2010). There is no
            // retry loop, so an exception from the native call reaches the caller.
            serviceVersion = "";

            if (!IsFeatureSupported(APIFeature.QueryServiceVersion))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            serviceVersion = _standbyPRT.GetServiceVersion();
            return StandbyScreenReturnCode.Ok;
        }

        /// <summary>
        /// Check if Standby Screen is currently running
        /// </summary>
        /// <param name="isActive">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode IsStandbyScreenActive(out bool isActive)
        {
            // A plain query with the two-attempt rebind. On failure isActive keeps whatever the
            // last native call wrote.
            isActive = false;
            for (int i = 0; i < 2; i++)
            {
                uint result = _standbyPRT.IsStandbyScreenActive(out isActive);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }

            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get current lock screen settings
        /// </summary>
        /// <param name="settings">Lock Screen settings structure</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetLockScreenSettings(out LockScreenSettings settings)
        {
            settings = new LockScreenSettings();

            // The five-slot array is allocated before the feature check, so even a
            // FeatureNotAvailable result (version under 2060) carries five false slots, never
            // null.
            settings.QuickStatusSet = new bool[5];

            if (!IsFeatureSupported(APIFeature.LockScreenSettings))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                StandbyScreenPRT.LockScreenSettings resSettings;
                uint result = _standbyPRT.GetLockScreenSettings(out resSettings);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        // A null or empty provider string means no background provider and maps to
                        // Guid.Empty. Any other text must parse as a GUID, and Guid.Parse throws
                        // FormatException uncaught if it does not.
                        if (string.IsNullOrEmpty(resSettings.BackgroundProvider))
                            settings.BackgroundProvider = Guid.Empty;
                        else
                            settings.BackgroundProvider = Guid.Parse(resSettings.BackgroundProvider);
                        settings.BackgroundPath = resSettings.BackgroundPath;
                        settings.DetailedStatusSet = resSettings.DetailedStatusSet;
                        // The five separate native flags fill slots 0..4 in order.
                        settings.QuickStatusSet[0] = resSettings.QuickStatus1Set;
                        settings.QuickStatusSet[1] = resSettings.QuickStatus2Set;
                        settings.QuickStatusSet[2] = resSettings.QuickStatus3Set;
                        settings.QuickStatusSet[3] = resSettings.QuickStatus4Set;
                        settings.QuickStatusSet[4] = resSettings.QuickStatus5Set;
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get current status counter snapshot
        /// </summary>
        /// <param name="snapshot">Status counter data</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetLockScreenSnapshot(out LockScreenSnapshot snapshot)
        {
            snapshot = new LockScreenSnapshot();

            // The arrays are created before the feature check (version 1050), so callers always
            // get three text slots and five badge slots. All slots are copied below regardless of
            // DetailedTextCount and BadgeCount.
            snapshot.DetailedTexts = new string[3];
            snapshot.Badges = new LockScreenBadge[5];

            if (!IsFeatureSupported(APIFeature.LockScreenSnapshot))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                StandbyScreenPRT.LockScreenSnapshot resSnapshot;
                uint result = _standbyPRT.GetLockScreenSnapshot(out resSnapshot);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        snapshot.Layout = resSnapshot.layout;
                        snapshot.AlarmIconURI = resSnapshot.alarmIconURI;
                        snapshot.DrivingModeIconURI = resSnapshot.drivingModeIconURI;
                        snapshot.DetailedTextCount = resSnapshot.detailedTextCount;
                        snapshot.DetailedTexts[0] = resSnapshot.detailedText1;
                        snapshot.DetailedTexts[1] = resSnapshot.detailedText2;
                        snapshot.DetailedTexts[2] = resSnapshot.detailedText3;
                        snapshot.BadgeCount = resSnapshot.badgeCount;
                        snapshot.Badges[0].IconURI = resSnapshot.badge1IconURI;
                        snapshot.Badges[0].Value = resSnapshot.badge1Value;
                        snapshot.Badges[1].IconURI = resSnapshot.badge2IconURI;
                        snapshot.Badges[1].Value = resSnapshot.badge2Value;
                        snapshot.Badges[2].IconURI = resSnapshot.badge3IconURI;
                        snapshot.Badges[2].Value = resSnapshot.badge3Value;
                        snapshot.Badges[3].IconURI = resSnapshot.badge4IconURI;
                        snapshot.Badges[3].Value = resSnapshot.badge4Value;
                        snapshot.Badges[4].IconURI = resSnapshot.badge5IconURI;
                        snapshot.Badges[4].Value = resSnapshot.badge5Value;
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get current Standby Screen settings
        /// </summary>
        /// <param name="settings">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetStandbyScreenSettings(out StandbyScreenSettings settings)
        {
            // There is no feature gate and no retry. The static native call is made directly, and
            // any non-zero result gives GeneralFailure with default-constructed settings.
            settings = new StandbyScreenSettings();

            StandbyScreenPRT.StandbyScreenSettings resSettings;
            uint result = StandbyScreenInterface.GetStandbyScreenSettings(out resSettings);
            if (result == ERROR_SUCCESS)
            {
                settings.Mode = resSettings.mode;
                settings.NightMode = resSettings.nightMode;
                settings.NightModeStartHour = resSettings.nightModeStartHour;
                settings.NightModeStartMinute = resSettings.nightModeStartMinute;
                settings.NightModeEndHour = resSettings.nightModeEndHour;
                settings.NightModeEndMinute = resSettings.nightModeEndMinute;
                settings.SwitchOffTimeout = resSettings.switchOffTimeout;
                settings.BatterySaverSwitchOffTimeout = resSettings.batterySaverSwitchOffTimeout;
                // DrawElements is a bit mask. Bits for features this service or panel cannot draw
                // are cleared next, so callers never see them set even if the service stored them.
                settings.DrawElements = resSettings.drawElements;

                // Filter out draw elements for unsupported features
                if (!IsFeatureSupported(APIFeature.Date))
                    settings.DrawElements &= ~(int)DrawElement.Date;       // Date
                if (!IsFeatureSupported(APIFeature.SystemGraphic))
                    settings.DrawElements &= ~(int)DrawElement.SystemGraphic;       // Glance graphic
                // On any mode other than Mode1bit, 0x78 (the four bits listed) is cleared. For
                // example, a mask of 0x7F becomes 0x07 at this step.
                if (_cachedDisplayMode != DisplayMode.Mode1bit)
                    settings.DrawElements &= ~(0x00000008 |     // Glance graphic (only in monochrome)
                                               0x00000010 |     // Glance text
                                               0x00000020 |     // Glance icon
                                               0x00000040);     // Date (only in monochrome)

                settings.AlwaysOnInCharger = resSettings.alwaysOnInCharger;

                // The stored value is reported only when DetailedAppStatus is supported (version
                // 2070 on Mode1bit). Otherwise false is returned.
                settings.ShowDetailedAppStatus = resSettings.showDetailedAppStatus;
                if (!IsFeatureSupported(APIFeature.DetailedAppStatus))
                    settings.ShowDetailedAppStatus = false;

                settings.SwitchOffInNightMode = resSettings.switchOffInNightMode;

                settings.AppGraphicMinimizeTimeout = resSettings.appGraphicMinimizeTimeout;

                settings.LockScreenBackgroundConversionOptions = resSettings.lockScreenBackgroundConversionOptions;

                // A stored 0 means no custom color and maps to null, so pure black also reads back
                // as null. Other values are 0xRRGGBB: 0x00FF8000 gives opaque (255, 128, 0). The
                // top byte is ignored.
                if (resSettings.nightModeCustomColor == 0)
                    settings.NightModeCustomColor = null;
                else
                    settings.NightModeCustomColor = Color.FromArgb(0xFF, (byte)((resSettings.nightModeCustomColor >> 16) & 0xFF), (byte)((resSettings.nightModeCustomColor >> 8) & 0xFF), (byte)(resSettings.nightModeCustomColor & 0xFF));
                
                // Uses the same 0xRRGGBB decoding and the same 0-means-null rule as the night mode
                // color above.
                if (resSettings.clockAndIndicatorsCustomColor == 0)
                    settings.ClockAndIndicatorsCustomColor = null;
                else
                    settings.ClockAndIndicatorsCustomColor = Color.FromArgb(0xFF, (byte)((resSettings.clockAndIndicatorsCustomColor >> 16) & 0xFF), (byte)((resSettings.clockAndIndicatorsCustomColor >> 8) & 0xFF), (byte)(resSettings.clockAndIndicatorsCustomColor & 0xFF));

                return StandbyScreenReturnCode.Ok;
            }

            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get maximum system graphic size supported by current font
        /// </summary>
        /// <param name="width">Query result</param>
        /// <param name="height">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetMaxSystemGraphicSize(out uint width, out uint height)
        {
            width = 0;
            height = 0;

            // Requires version 2060 on a 1-bit panel. Width and height stay 0 when the feature is
            // missing.
            if (!IsFeatureSupported(APIFeature.SystemGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                uint result = _standbyPRT.GetMaxSystemGraphicSize(out width, out height);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    // ERROR_NOT_READY is reported as StandbyScreenOff rather than as a general
                    // failure.
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Clears system graphic
        /// </summary>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode ClearSystemGraphic()
        {
            // Same gate as the other system-graphic calls. The clear uses the two-attempt rebind
            // and distinguishes access denied and screen off.
            if (!IsFeatureSupported(APIFeature.SystemGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                uint result = _standbyPRT.ClearSystemGraphic();
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_ACCESS_DENIED:
                        return StandbyScreenReturnCode.AccessDenied;
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Set new system graphic image which will be displayed for 'showPeriod' seconds.
        /// If 'persist' is True, the image will remain on the screen indefinitely.
        /// </summary>
        /// <param name="image">Image to be displayed</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="persist">Persist or temporary</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetSystemGraphic(WriteableBitmap image, BitDepth bitDepth, int showPeriod, GraphicPersistency persist, GraphicTransparency transparency = GraphicTransparency.NoTransparency, SystemGraphicRefreshOption refresh = SystemGraphicRefreshOption.ContentRedraw)
        {
            // The feature is checked here and again by the list overload. The single bitmap is
            // wrapped as a one-frame read-only list.
            if (!IsFeatureSupported(APIFeature.SystemGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            List<WriteableBitmap> list = new List<WriteableBitmap>();
            list.Add(image);
            return SetSystemGraphic(list.AsReadOnly(), bitDepth, showPeriod, persist, transparency, refresh);
        }

        /// <summary>
        /// Set new system graphic image frames which will be displayed for 'showPeriod' seconds.
        /// If 'persist' is True, the image will remain on the screen indefinitely.
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="persist">Persist or temporary</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetSystemGraphic(ReadOnlyCollection<WriteableBitmap> frames, BitDepth bitDepth, int showPeriod, GraphicPersistency persist, GraphicTransparency transparency = GraphicTransparency.NoTransparency, SystemGraphicRefreshOption refresh = SystemGraphicRefreshOption.ContentRedraw)
        {
            if (!IsFeatureSupported(APIFeature.SystemGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            // A fixed value written as the FrDl variable for every system graphic. Callers cannot
            // change it.
            const uint frameDelay = 100000;

            // The buffer is built once before the retry loop and reused unchanged for both
            // attempts. System graphics are always left- and bottom-aligned at 1x scale.
            // CreateGfxBuffer throws StandbyScreenException if the frames differ in size.
            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, bitDepth, transparency, HorizontalAlignment.AlignmentLeft, VerticalAlignment.AlignmentBottom, (int)refresh, DrawScale.Scale1X, ScaledImageDrawPattern.SinglePixel))
            {
                for (int i = 0; i < 2; i++)
                {
                    // GetBuffer returns the whole backing array, which may be longer than the data
                    // written, so Length is passed to say how many bytes are valid. persist
                    // becomes a plain bool.
                    uint result = _standbyPRT.SetSystemGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, showPeriod, persist == GraphicPersistency.Persist);
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_SUPPORTED:
                            return StandbyScreenReturnCode.FeatureNotAvailable;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        // Size and content rejections from the service get their own return codes
                        // so callers can tell them from a general failure.
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                        case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Set new system graphic image frames which will be displayed for 'showPeriod' seconds.
        /// If 'persist' is True, the image will remain on the screen indefinitely.
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="persist">Persist or temporary</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetSystemGraphic(StandbyScreenImageSet frames, int showPeriod, GraphicPersistency persist, GraphicTransparency transparency = GraphicTransparency.NoTransparency, AppGraphicRefreshOption refresh = AppGraphicRefreshOption.ContentRedraw)
        {
            if (!IsFeatureSupported(APIFeature.SystemGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            const uint frameDelay = 100000;

            // The image-set encoder copies frame data that is already packed, so no quantization
            // happens here. Scale and pattern take the encoder's defaults, and the refresh option
            // is sent as its integer value.
            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, transparency, HorizontalAlignment.AlignmentLeft, VerticalAlignment.AlignmentBottom, (int)refresh))
            {
                for (int i = 0; i < 2; i++)
                {
                    uint result = _standbyPRT.SetSystemGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, showPeriod, persist == GraphicPersistency.Persist);
                    // This overload has no case for ERROR_NOT_SUPPORTED, so that result ends as
                    // GeneralFailure.
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                         case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Check if current application is the app graphic provider
        /// </summary>
        /// <returns>True if application is the current provider; otherwise false</returns>
        public bool IsCurrentAppGraphicProvider()
        {
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return false;

            // A failed or empty lookup returns Guid.Empty. Since _applicationGuid is never empty,
            // that case always yields false.
            Guid currentProvider = GetCurrentAppGraphicProvider();

            // The comparison uses this instance's GUID, which for an authenticated caller may
            // differ from the manifest's.
            return (currentProvider == _applicationGuid);
        }

        /// <summary>
        /// Get maximum app graphic size supported by current font
        /// </summary>
        /// <param name="width">Query result</param>
        /// <param name="height">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetMaxAppGraphicSize(out uint width, out uint height)
        {
            width = 0;
            height = 0;

            // Same gate as the other app graphic calls: the enable flag, version 2030 and the
            // 3-bit mode.
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                uint result = _standbyPRT.GetMaxAppGraphicSize(out width, out height);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get maximum minimized app graphic size supported by current font
        /// </summary>
        /// <param name="width">Query result</param>
        /// <param name="height">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetMaxMinimizedAppGraphicSize(out uint width, out uint height)
        {
            width = 0;
            height = 0;

            // Each feature check on its own returns FeatureNotAvailable, with width and height
            // left at 0.
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (!IsFeatureSupported(APIFeature.MinimizedAppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                uint result = _standbyPRT.GetMaxMinimizedAppGraphicSize(out width, out height);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Clear app graphic
        /// </summary>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode ClearAppGraphic()
        {
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                // The GUID is sent as text in the default "D" format: 36 lower-case characters
                // with hyphens.
                uint result = _standbyPRT.ClearAppGraphic(_applicationGuid.ToString());
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_ACCESS_DENIED:
                        return StandbyScreenReturnCode.AccessDenied;
                    case ERROR_NOT_SUPPORTED:
                        return StandbyScreenReturnCode.FeatureNotAvailable;
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Clear app graphic override
        /// </summary>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode ClearOverrideAppGraphic()
        {
            // The authentication test throws before any feature test, so an unauthenticated caller
            // gets an exception even on a device without the feature.
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");

            if (!IsFeatureSupported(APIFeature.AppGraphicOverride))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                // The override is cleared through the same native call as ClearAppGraphic, with
                // the fixed override identifier in place of an app GUID.
                uint result = _standbyPRT.ClearAppGraphic(APP_GRAPHIC_OVERRIDE_GUID);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_ACCESS_DENIED:
                        return StandbyScreenReturnCode.AccessDenied;
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get the Guid of current app graphic provider
        /// </summary>
        /// <returns>Application Guid of current app graphic provider</returns>
        public Guid GetCurrentAppGraphicProvider()
        {
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return Guid.Empty;

            for (int i = 0; i < 2; i++)
            {
                // Any exception, including FormatException from a malformed provider string,
                // causes a rebind and one more try. Two failures return Guid.Empty instead of
                // throwing.
                try
                {
                    string providerGuid = _standbyPRT.GetCurrentAppGraphicProvider();
                    // No provider is reported as null or empty text and maps to Guid.Empty.
                    if (string.IsNullOrEmpty(providerGuid))
                        return Guid.Empty;
                    return Guid.Parse(providerGuid);
                }
                catch (Exception)
                {
                    _standbyPRT.DeinitializeRPC();
                    _standbyPRT.InitializeRPC();
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Set new app graphic image which will be displayed for 'showPeriod' seconds.
        /// If 'persist' is True, the image will remain on the screen indefinitely.
        /// </summary>
        /// <param name="image">Image to be displayed</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="persist">Persist or temporary</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="vertAlign">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetAppGraphic(WriteableBitmap image, BitDepth bitDepth, int showPeriod, GraphicPersistency persist, GraphicTransparency transparency = GraphicTransparency.NoTransparency, VerticalAlignment vertAlign = VerticalAlignment.AlignmentBottom, AppGraphicRefreshOption refresh = AppGraphicRefreshOption.ContentOnly)
        {
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            // A vertical alignment other than bottom needs AppGraphicAlignment. Bottom alone
            // passes without that check.
            if ((vertAlign != VerticalAlignment.AlignmentBottom) && !IsFeatureSupported(APIFeature.AppGraphicAlignment))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            // Every refresh option except ContentOnly needs ContentRefreshOption support.
            // The default, ContentOnly, needs no such support.
            if (refresh != AppGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            // Transparency on 1-bit images needs version 1040 or later. The 3-bit depth has no
            // equivalent check here.
            if (bitDepth == BitDepth.Depth1BPP && transparency == GraphicTransparency.UseTransparency && !IsFeatureSupported(APIFeature.BitDepth1BPPTransparency))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            List<WriteableBitmap> list = new List<WriteableBitmap>();
            list.Add(image);
            // The list overload repeats every check above, so they run twice for a single image.
            return SetAppGraphic(list.AsReadOnly(), bitDepth, showPeriod, persist, transparency, vertAlign, refresh);
        }

        /// <summary>
        /// Set new app graphic image frames which will be displayed for 'showPeriod' seconds.
        /// If 'persist' is True, the image will remain on the screen indefinitely.
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="persist">Persist or temporary</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="vertAlign">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetAppGraphic(ReadOnlyCollection<WriteableBitmap> frames, BitDepth bitDepth, int showPeriod, GraphicPersistency persist, GraphicTransparency transparency = GraphicTransparency.NoTransparency, VerticalAlignment vertAlign = VerticalAlignment.AlignmentBottom, AppGraphicRefreshOption refresh = AppGraphicRefreshOption.ContentOnly)
        {
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if ((vertAlign != VerticalAlignment.AlignmentBottom) && !IsFeatureSupported(APIFeature.AppGraphicAlignment))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (refresh != AppGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (bitDepth == BitDepth.Depth1BPP && transparency == GraphicTransparency.UseTransparency && !IsFeatureSupported(APIFeature.BitDepth1BPPTransparency))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            const uint frameDelay = 100000;

            // App graphics are always left-aligned at 1x scale. Only vertical alignment,
            // transparency and refresh come from the caller. The stream is disposed when the using
            // block ends, after the result is known.
            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, bitDepth, transparency, HorizontalAlignment.AlignmentLeft, vertAlign, (int)refresh, DrawScale.Scale1X, ScaledImageDrawPattern.SinglePixel))
            {
                for (int i = 0; i < 2; i++)
                {
                    // The owning app GUID travels with the data, and showPeriod and the persist
                    // flag are passed through.
                    uint result = _standbyPRT.SetAppGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, _applicationGuid.ToString(), showPeriod, persist == GraphicPersistency.Persist);
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_NOT_SUPPORTED:
                            return StandbyScreenReturnCode.FeatureNotAvailable;
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                        case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Set new app graphic image frames which will be displayed for 'showPeriod' seconds.
        /// If 'persist' is True, the image will remain on the screen indefinitely.
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="persist">Persist or temporary</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="vertAlign">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetAppGraphic(StandbyScreenImageSet frames, int showPeriod, GraphicPersistency persist, GraphicTransparency transparency = GraphicTransparency.NoTransparency, VerticalAlignment vertAlign = VerticalAlignment.AlignmentBottom, AppGraphicRefreshOption refresh = AppGraphicRefreshOption.ContentOnly)
        {
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if ((vertAlign != VerticalAlignment.AlignmentBottom) && !IsFeatureSupported(APIFeature.AppGraphicAlignment))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (refresh != AppGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            // For image sets the bit depth comes from the set itself, since the frame data inside
            // it is already packed at that depth.
            if (frames.Bpp == BitDepth.Depth1BPP && transparency == GraphicTransparency.UseTransparency && !IsFeatureSupported(APIFeature.BitDepth1BPPTransparency))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            const uint frameDelay = 100000;

            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, transparency, HorizontalAlignment.AlignmentLeft, vertAlign, (int)refresh, DrawScale.Scale1X, ScaledImageDrawPattern.SinglePixel))
            {
                for (int i = 0; i < 2; i++)
                {
                    uint result = _standbyPRT.SetAppGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, _applicationGuid.ToString(), showPeriod, persist == GraphicPersistency.Persist);
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                        case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Set new app graphic override image which will be displayed for 'showPeriod' seconds.
        /// To clear, call ClearOverrideAppGraphic().
        /// </summary>
        /// <param name="image">Image to be displayed</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="vertAlign">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetOverrideAppGraphic(WriteableBitmap image, BitDepth bitDepth, int showPeriod, GraphicTransparency transparency = GraphicTransparency.NoTransparency, VerticalAlignment vertAlign = VerticalAlignment.AlignmentBottom, AppGraphicRefreshOption refresh = AppGraphicRefreshOption.ContentRedraw)
        {
            // Authentication is checked before any feature test, so an unauthenticated call throws
            // StandbyScreenException on every device.
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (!IsFeatureSupported(APIFeature.AppGraphicOverride))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if ((vertAlign != VerticalAlignment.AlignmentBottom) && !IsFeatureSupported(APIFeature.AppGraphicAlignment))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (refresh != AppGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (bitDepth == BitDepth.Depth1BPP && transparency == GraphicTransparency.UseTransparency && !IsFeatureSupported(APIFeature.BitDepth1BPPTransparency))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            List<WriteableBitmap> list = new List<WriteableBitmap>();
            list.Add(image);
            // The list overload checks authentication and features again before encoding.
            return SetOverrideAppGraphic(list.AsReadOnly(), bitDepth, showPeriod, transparency, vertAlign, refresh);
        }

        /// <summary>
        /// Set new app graphic override image frames which will be displayed for 'showPeriod' seconds.
        /// To clear, call ClearOverrideAppGraphic().
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="vertAlign">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetOverrideAppGraphic(ReadOnlyCollection<WriteableBitmap> frames, BitDepth bitDepth, int showPeriod, GraphicTransparency transparency = GraphicTransparency.NoTransparency, VerticalAlignment vertAlign = VerticalAlignment.AlignmentBottom, AppGraphicRefreshOption refresh = AppGraphicRefreshOption.ContentRedraw)
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (!IsFeatureSupported(APIFeature.AppGraphicOverride))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if ((vertAlign != VerticalAlignment.AlignmentBottom) && !IsFeatureSupported(APIFeature.AppGraphicAlignment))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (refresh != AppGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (bitDepth == BitDepth.Depth1BPP && transparency == GraphicTransparency.UseTransparency && !IsFeatureSupported(APIFeature.BitDepth1BPPTransparency))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            const uint frameDelay = 100000;

            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, bitDepth, transparency, HorizontalAlignment.AlignmentLeft, vertAlign, (int)refresh, DrawScale.Scale1X, ScaledImageDrawPattern.SinglePixel))
            {
                for (int i = 0; i < 2; i++)
                {
                    // Override graphics are sent under the fixed override identifier, and the
                    // persist argument is always false. Only showPeriod comes from the caller.
                    uint result = _standbyPRT.SetAppGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, APP_GRAPHIC_OVERRIDE_GUID, showPeriod, false);
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_SUPPORTED:
                            return StandbyScreenReturnCode.FeatureNotAvailable;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                        case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Set new app graphic override image frames which will be displayed for 'showPeriod' seconds.
        /// To clear, call ClearOverrideAppGraphic().
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="showPeriod">Time for displaying the image, seconds. 0 clears display after persist elapses</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="vertAlign">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetOverrideAppGraphic(StandbyScreenImageSet frames, int showPeriod, GraphicTransparency transparency = GraphicTransparency.NoTransparency, VerticalAlignment vertAlign = VerticalAlignment.AlignmentBottom, AppGraphicRefreshOption refresh = AppGraphicRefreshOption.ContentRedraw)
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (!IsFeatureSupported(APIFeature.AppGraphicOverride))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if ((vertAlign != VerticalAlignment.AlignmentBottom) && !IsFeatureSupported(APIFeature.AppGraphicAlignment))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (refresh != AppGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (frames.Bpp == BitDepth.Depth1BPP && transparency == GraphicTransparency.UseTransparency && !IsFeatureSupported(APIFeature.BitDepth1BPPTransparency))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            const uint frameDelay = 100000;

            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, transparency, HorizontalAlignment.AlignmentLeft, vertAlign, (int)refresh, DrawScale.Scale1X, ScaledImageDrawPattern.SinglePixel))
            {
                for (int i = 0; i < 2; i++)
                {
                    // As in the list overload, the override identifier replaces the app GUID and
                    // persist is always false. Frame data comes pre-packed from the set.
                    uint result = _standbyPRT.SetAppGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, APP_GRAPHIC_OVERRIDE_GUID, showPeriod, false);
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                        case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Check if current application is the background graphic provider
        /// </summary>
        /// <returns>True if application is the current provider; otherwise false</returns>
        public bool IsCurrentBackgroundGraphicProvider()
        {
            if (!IsFeatureSupported(APIFeature.BackgroundGraphic))
                return false;

            // A failed lookup gives Guid.Empty, which never equals _applicationGuid, so the result
            // is false.
            Guid currentProvider = GetCurrentBackgroundGraphicProvider();

            return (currentProvider == _applicationGuid);
        }

        /// <summary>
        /// Get maximum background graphic size supported by current font
        /// </summary>
        /// <param name="width">Query result</param>
        /// <param name="height">Query result</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetMaxBackgroundGraphicSize(out uint width, out uint height)
        {
            width = 0;
            height = 0;

            // Only the service-reported flag is tested here, not the 3-bit mode that
            // IsFeatureSupported(BackgroundGraphic) also requires.
            if (!_backgroundGraphicEnabled)
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                uint result = _standbyPRT.GetMaxBackgroundGraphicSize(out width, out height);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Clear background graphic
        /// </summary>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode ClearBackgroundGraphic()
        {
            // Same flag-only gate as the size query.
            if (!_backgroundGraphicEnabled)
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                // The app's own GUID is sent, so the service clears the background only for this
                // provider identity.
                uint result = _standbyPRT.ClearBackgroundGraphic(_applicationGuid.ToString());
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_NOT_SUPPORTED:
                        return StandbyScreenReturnCode.FeatureNotAvailable;
                    case ERROR_ACCESS_DENIED:
                        return StandbyScreenReturnCode.AccessDenied;
                    case ERROR_NOT_READY:
                        return StandbyScreenReturnCode.StandbyScreenOff;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Get the Guid of current background graphic provider
        /// </summary>
        /// <returns>Application Guid of current background graphic provider</returns>
        public Guid GetCurrentBackgroundGraphicProvider()
        {
            // Flag-only gate. Guid.Empty is returned when background graphics are disabled, when
            // nothing is selected, or after two failed attempts.
            if (!_backgroundGraphicEnabled)
                return Guid.Empty;

            for (int i = 0; i < 2; i++)
            {
                try
                {
                    string providerGuid = _standbyPRT.GetCurrentBackgroundGraphicProvider();
                    if (string.IsNullOrEmpty(providerGuid))
                        return Guid.Empty;
                    return Guid.Parse(providerGuid);
                }
                catch (Exception)
                {
                    _standbyPRT.DeinitializeRPC();
                    _standbyPRT.InitializeRPC();
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Set new background graphic image which will be displayed for 'showPeriod' seconds.
        /// If 'persist' is True, the image will remain on the screen indefinitely.
        /// </summary>
        /// <param name="image">Image to be displayed</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="drawScale">Draw scale</param>
        /// <param name="drawPattern">Draw pattern for scaled image</param>
        /// <param name="horzAlignment">Horizontal alignment</param>
        /// <param name="vertAlignment">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetBackgroundGraphic(WriteableBitmap image, BitDepth bitDepth, DrawScale drawScale = DrawScale.Scale1X, ScaledImageDrawPattern drawPattern = ScaledImageDrawPattern.SinglePixel, HorizontalAlignment horzAlignment = HorizontalAlignment.AlignmentCenter, VerticalAlignment vertAlignment = VerticalAlignment.AlignmentCenter, BackgroundGraphicRefreshOption refresh = BackgroundGraphicRefreshOption.ContentOnly)
        {
            // Unlike the list overload, this entry point applies the full BackgroundGraphic test,
            // including the 3-bit mode.
            if (!IsFeatureSupported(APIFeature.BackgroundGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            // HorizontalStripe needs version 1040 on a 1-bit panel.
            if (drawPattern == ScaledImageDrawPattern.HorizontalStripe)
                if (!IsFeatureSupported(APIFeature.HorizontalStripe))
                    return StandbyScreenReturnCode.FeatureNotAvailable;

            // Any alignment other than center on either axis needs BackgroundAlignment (version
            // 2000, 1-bit).
            if (horzAlignment != HorizontalAlignment.AlignmentCenter || vertAlignment != VerticalAlignment.AlignmentCenter)
                if (!IsFeatureSupported(APIFeature.BackgroundAlignment))
                    return StandbyScreenReturnCode.FeatureNotAvailable;

            if (refresh != BackgroundGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;
                
            List<WriteableBitmap> list = new List<WriteableBitmap>();
            list.Add(image);
            // A frame delay of 1 is passed for the single frame.
            return SetBackgroundGraphic(list.AsReadOnly(), 1, bitDepth, drawScale, drawPattern, horzAlignment, vertAlignment, refresh);
        }

        /// <summary>
        /// Set new background graphic image frames which will be displayed for 'frameTime' milliseconds.
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="frameDelay">Changing period of background image frames in milli seconds. 0 for one time drawing</param>
        /// <param name="bitDepth">Bit depth</param>
        /// <param name="drawScale">Draw scale</param>
        /// <param name="drawPattern">Draw pattern for scaled image</param>
        /// <param name="horzAlignment">Horizontal alignment</param>
        /// <param name="vertAlignment">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetBackgroundGraphic(ReadOnlyCollection<WriteableBitmap> frames, uint frameDelay, BitDepth bitDepth, DrawScale drawScale = DrawScale.Scale1X, ScaledImageDrawPattern drawPattern = ScaledImageDrawPattern.SinglePixel, HorizontalAlignment horzAlignment = HorizontalAlignment.AlignmentCenter, VerticalAlignment vertAlignment = VerticalAlignment.AlignmentCenter, BackgroundGraphicRefreshOption refresh = BackgroundGraphicRefreshOption.ContentOnly)
        {
            // Only the enable flag is tested here. Callers of this overload directly skip the mode
            // check done by the single-image form.
            if (!_backgroundGraphicEnabled)
                return StandbyScreenReturnCode.FeatureNotAvailable;

            if (drawPattern == ScaledImageDrawPattern.HorizontalStripe)
                if (!IsFeatureSupported(APIFeature.HorizontalStripe))
                    return StandbyScreenReturnCode.FeatureNotAvailable;

            if (horzAlignment != HorizontalAlignment.AlignmentCenter || vertAlignment != VerticalAlignment.AlignmentCenter)
            {
                if (!IsFeatureSupported(APIFeature.BackgroundAlignment))
                    return StandbyScreenReturnCode.FeatureNotAvailable;
            }

            if (refresh != BackgroundGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            // Background frames are dithered to the target color depth
            foreach (WriteableBitmap image in frames)
                DitherImage(image, bitDepth, true);

            // The frames were dithered in place just above, so the caller's bitmaps are changed.
            // The encoder's own quantization then maps those exact palette colors to their
            // indices. Transparency is never enabled for backgrounds.
            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, bitDepth, GraphicTransparency.NoTransparency, horzAlignment, vertAlignment, (int)refresh, drawScale, drawPattern))
            {
                for (int i = 0; i < 2; i++)
                {
                    // Background data carries no show period and no persist flag. Only the buffer
                    // and the owning GUID are sent.
                    uint result = _standbyPRT.SetBackgroundGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, _applicationGuid.ToString());
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_NOT_SUPPORTED:
                            return StandbyScreenReturnCode.FeatureNotAvailable;
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                        case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Set new background graphic image frames which will be displayed for 'frameTime' milliseconds.
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="frameDelay">Changing period of background image frames in milli seconds. 0 for one time drawing</param>
        /// <param name="drawScale">Draw scale</param>
        /// <param name="drawPattern">Draw pattern for scaled image</param>
        /// <param name="horzAlignment">Horizontal alignment</param>
        /// <param name="vertAlignment">Vertical alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetBackgroundGraphic(StandbyScreenImageSet frames, uint frameDelay, DrawScale drawScale = DrawScale.Scale1X, ScaledImageDrawPattern drawPattern = ScaledImageDrawPattern.SinglePixel, HorizontalAlignment horzAlignment = HorizontalAlignment.AlignmentCenter, VerticalAlignment vertAlignment = VerticalAlignment.AlignmentCenter, BackgroundGraphicRefreshOption refresh = BackgroundGraphicRefreshOption.ContentOnly)
        {
            if (!_backgroundGraphicEnabled)
                return StandbyScreenReturnCode.FeatureNotAvailable;

            if (drawPattern == ScaledImageDrawPattern.HorizontalStripe)
                if (!IsFeatureSupported(APIFeature.HorizontalStripe))
                    return StandbyScreenReturnCode.FeatureNotAvailable;

            if (horzAlignment != HorizontalAlignment.AlignmentCenter || vertAlignment != VerticalAlignment.AlignmentCenter)
            {
                if (!IsFeatureSupported(APIFeature.BackgroundAlignment))
                    return StandbyScreenReturnCode.FeatureNotAvailable;
            }

            if (refresh != BackgroundGraphicRefreshOption.ContentOnly && !IsFeatureSupported(APIFeature.ContentRefreshOption))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            // The set's frames are already packed, so there is no dithering step here, unlike the
            // bitmap overload. Transparency is again fixed off.
            using (MemoryStream gfxBuffer = CreateGfxBuffer(frames, frameDelay, GraphicTransparency.NoTransparency, horzAlignment, vertAlignment, (int)refresh, drawScale, drawPattern))
            {
                for (int i = 0; i < 2; i++)
                {
                    uint result = _standbyPRT.SetBackgroundGraphic(gfxBuffer.GetBuffer(), gfxBuffer.Length, _applicationGuid.ToString());
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            return StandbyScreenReturnCode.Ok;
                        case ERROR_ACCESS_DENIED:
                            return StandbyScreenReturnCode.AccessDenied;
                        case ERROR_NOT_READY:
                            return StandbyScreenReturnCode.StandbyScreenOff;
                        case ERROR_FILE_TOO_LARGE:
                            return StandbyScreenReturnCode.GraphicTooBig;
                        case ERROR_INVALID_DATA:
                            return StandbyScreenReturnCode.InvalidData;
                        case ERROR_RPC_INVALID_BINDING:
                            _standbyPRT.DeinitializeRPC();
                            _standbyPRT.InitializeRPC();
                            break;
                        default:
                            return StandbyScreenReturnCode.GeneralFailure;
                    }
                }
                return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Convert colored image to 8 color or grayscale (=converts color image to 1-bit or 3-bit image)
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="bitDepth">Target color depth</param>
        /// <param name="conversionThreshold">Conversion threshold (0-255)</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <param name="invert">Invert image prior conversion</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap QuantizeImage(WriteableBitmap image, BitDepth bitDepth, byte conversionThreshold, bool editOriginal, bool invert = false)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");
            
            WriteableBitmap dest = null;
            // With editOriginal false a new blank bitmap of the same size is created. No copy is
            // needed because every pixel is written below.
            if (editOriginal)
                dest = image;
            else
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;
            // Each pixel is read from the source before the same index is written in dest, so
            // editing in place is safe.
            for (int i = 0, len = image.Pixels.Length; i < len; i++)
            {
                GetPixel(image, i, out a, out r, out g, out b);
                // Inversion applies to color only. Alpha is left as is and still decides
                // transparency.
                if (invert)
                {
                    r = (byte)(0xFF - r);
                    g = (byte)(0xFF - g);
                    b = (byte)(0xFF - b);
                }
                // The palette index gives the exact output color. With threshold 127, pixel (255,
                // 200, 200, 50) averages 150 in 1-bit mode, giving index 1, white. In 3-bit mode R
                // and G exceed 127 and B does not, giving index 5, yellow.
                PaletteEntry pixel = _palette[QuantizePixel(a, r, g, b, bitDepth, conversionThreshold)];
                // Alpha collapses to 0 or 0xFF at 128. A pixel with alpha under 128 becomes 0,
                // fully transparent black, because QuantizePixel returns index 0 for it.
                dest.Pixels[i] = ((a < 128) ? (0) : (0xFF << 24)) | (pixel.r << 16) | (pixel.g << 8) | pixel.b;
            }

            return dest;
        }

        /// <summary>
        /// Dither image to 8 color or grayscale (=converts color image to 1-bit or 3-bit image dithering colors)
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="bitDepth">Target color depth</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        /// <seealso cref="https://en.wikipedia.org/wiki/Floyd%E2%80%93Steinberg_dithering"/>
        public static WriteableBitmap DitherImage(WriteableBitmap image, BitDepth bitDepth, bool editOriginal)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");

            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
            {
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
                // The copy matters because dithering reads back neighbour pixels that earlier
                // steps have already adjusted.
                Array.Copy(image.Pixels, dest.Pixels, image.Pixels.Length);
            }

            int width = image.PixelWidth;
            int height = image.PixelHeight;

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;
            PaletteEntry q;

            int re;
            int ge;
            int be;
            int ae;
            int index = 0;
            // Pixels are visited row by row, left to right, and error is pushed only forward
            // (right, and into the next row). Each pixel has therefore received all its shares
            // before it is reached.
            for (int y = 0; y < height; y++)
            {
                index = y * width;

                for (int x = 0; x < width; x++)
                {
                    GetPixel(dest, index, out a, out r, out g, out b);

                    // A fixed threshold of 127 is used here, unlike QuantizeImage, which takes one
                    // from the caller.
                    q = _palette[QuantizePixel(a, r, g, b, bitDepth, 127)];

                    dest.Pixels[index] = ((a < 128) ? (0) : (0xFF << 24)) | (q.r << 16) | (q.g << 8) | q.b;

                    // Get difference between original pixel and quantized pixel
                    re = r - q.r;
                    // Error per channel is the original value minus the chosen value. Gray 100 in
                    // 1-bit mode becomes black with error +100, and the neighbours get 100*7/16 =
                    // 43, 18, 31 and 6. Integer division truncates toward zero, so -100 gives -43.
                    ge = g - q.g;
                    be = b - q.b;
                    // Alpha is dithered too. Alpha 100 rounds to 0 with error +100, and alpha 200
                    // rounds to 255 with error -55. Partial transparency thus becomes a pattern of
                    // opaque and clear pixels.
                    ae = a - ((a < 128) ? (0) : (0xFF));

                    // Error is spread only when there is both a pixel to the right and a row
                    // below. Pixels in the last column or the last row keep their quantized value
                    // and pass nothing on.
                    if (x + 1 < width && y + 1 < height)
                    {
                        GetPixel(dest, index + 1, out a, out r, out g, out b);
                        // Every channel is clamped by LimitByte, so accumulated error cannot wrap
                        // around a byte.
                        a = LimitByte(a + ae * 7 / 16);
                        r = LimitByte(r + re * 7 / 16);
                        g = LimitByte(g + ge * 7 / 16);
                        b = LimitByte(b + be * 7 / 16);
                        // The neighbour is stored unquantized, with the error added. It is
                        // quantized when the loop reaches it.
                        dest.Pixels[index + 1] = (a << 24) | (r << 16) | (g << 8) | b;

                        // The first column has no pixel down-left, so its down-left share is dropped.
                        if (x > 0)
                        {
                            // This pixel is one row down and one column left.
                            GetPixel(dest, index + width - 1, out a, out r, out g, out b);
                            a = LimitByte(a + ae * 3 / 16);
                            r = LimitByte(r + re * 3 / 16);
                            g = LimitByte(g + ge * 3 / 16);
                            b = LimitByte(b + be * 3 / 16);
                            dest.Pixels[index + width - 1] = (a << 24) | (r << 16) | (g << 8) | b;
                        }

                        // Directly below gets the 5/16 share, the largest share in the next row.
                        GetPixel(dest, index + width, out a, out r, out g, out b);
                        a = LimitByte(a + ae * 5 / 16);
                        r = LimitByte(r + re * 5 / 16);
                        g = LimitByte(g + ge * 5 / 16);
                        b = LimitByte(b + be * 5 / 16);
                        dest.Pixels[index + width] = (a << 24) | (r << 16) | (g << 8) | b;

                        // Down-right gets the remaining 1/16. The four shares add up to 16/16.
                        GetPixel(dest, index + 1 + width, out a, out r, out g, out b);
                        a = LimitByte(a + ae / 16);
                        r = LimitByte(r + re / 16);
                        g = LimitByte(g + ge / 16);
                        b = LimitByte(b + be / 16);
                        dest.Pixels[index + 1 + width] = (a << 24) | (r << 16) | (g << 8) | b;
                    }
                    index++;
                }
            }

            return dest;
        }

        /// <summary>
        /// Dither image to 8 color or grayscale (=converts color image to 1-bit or 3-bit image dithering colors)
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="bitDepth">Target color depth</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        /// <seealso cref="https://en.wikipedia.org/wiki/Floyd%E2%80%93Steinberg_dithering"/>
        public static WriteableBitmap PreprocessAppGraphicImage(WriteableBitmap image, BitDepth bitDepth, bool editOriginal)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");

            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
            {
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
                Array.Copy(image.Pixels, dest.Pixels, image.Pixels.Length);
            }

            int width = image.PixelWidth;
            int height = image.PixelHeight >> 1;    // Because we translate the edge data on the odd pixels, we'll iterate two pixels at a time so the Floyd-Steinberg algorithm (FSA) will work properly in both directions
            // An offset of two rows. Error goes to the even row of the next pair, stepping over
            // the duplicated odd row.
            int widthX2 = width << 1;

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;
            PaletteEntry q;

            int re;
            int ge;
            int be;
            int ae;
            int index = 0;
            for (int y = 0; y < height; y++)
            {
                // Each pass starts at even row 2y. For example, width 10 and y 3 give index 60,
                // the start of row 6.
                index = (y << 1) * width;

                for (int x = 0; x < width; x++)
                {
                    GetPixel(dest, index, out a, out r, out g, out b);

                    q = _palette[QuantizePixel(a, r, g, b, bitDepth, 127)];

                    // The quantized color is written to the even row and copied into the odd row
                    // beneath it, so each output row pair is identical. With an odd height the
                    // final row is left untouched, because halving the height rounds down.
                    int color = ((a < 128) ? (0) : (0xFF << 24)) | (q.r << 16) | (q.g << 8) | q.b;
                    dest.Pixels[index] = color;
                    dest.Pixels[index + width] = color;

                    // Get difference between original pixel and quantized pixel
                    re = r - q.r;
                    ge = g - q.g;
                    be = b - q.b;
                    ae = a - ((a < 128) ? (0) : (0xFF));

                    // Error goes to the right neighbour and to the next pair's even row at offsets
                    // widthX2 - 1, widthX2 and widthX2 + 1, with the 7/16, 3/16, 5/16 and 1/16
                    // shares.
                    if (x + 1 < width && y + 1 < height)
                    {
                        GetPixel(dest, index + 1, out a, out r, out g, out b);
                        a = LimitByte(a + ae * 7 / 16);
                        r = LimitByte(r + re * 7 / 16);
                        g = LimitByte(g + ge * 7 / 16);
                        b = LimitByte(b + be * 7 / 16);
                        dest.Pixels[index + 1] = (a << 24) | (r << 16) | (g << 8) | b;

                        GetPixel(dest, index + widthX2 - 1, out a, out r, out g, out b);
                        a = LimitByte(a + ae * 3 / 16);
                        r = LimitByte(r + re * 3 / 16);
                        g = LimitByte(g + ge * 3 / 16);
                        b = LimitByte(b + be * 3 / 16);
                        dest.Pixels[index + widthX2 - 1] = (a << 24) | (r << 16) | (g << 8) | b;

                        GetPixel(dest, index + widthX2, out a, out r, out g, out b);
                        a = LimitByte(a + ae * 5 / 16);
                        r = LimitByte(r + re * 5 / 16);
                        g = LimitByte(g + ge * 5 / 16);
                        b = LimitByte(b + be * 5 / 16);
                        dest.Pixels[index + widthX2] = (a << 24) | (r << 16) | (g << 8) | b;

                        GetPixel(dest, index + 1 + widthX2, out a, out r, out g, out b);
                        a = LimitByte(a + ae / 16);
                        r = LimitByte(r + re / 16);
                        g = LimitByte(g + ge / 16);
                        b = LimitByte(b + be / 16);
                        dest.Pixels[index + 1 + widthX2] = (a << 24) | (r << 16) | (g << 8) | b;
                    }
                    index++;
                }
            }

            return dest;
        }

        /// <summary>
        /// Dither black and white image alpha channel to simulate transparency
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        /// <seealso cref="https://en.wikipedia.org/wiki/Floyd%E2%80%93Steinberg_dithering"/>
        public static WriteableBitmap DitherImageAlpha(WriteableBitmap image, bool editOriginal)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");

            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
            {
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
                Array.Copy(image.Pixels, dest.Pixels, image.Pixels.Length);
            }

            int width = image.PixelWidth;
            int height = image.PixelHeight;

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;
            int ae;
            int index = 0;
            for (int y = 0; y < height; y++)
            {
                index = y * width;

                for (int x = 0; x < width; x++)
                {
                    GetPixel(dest, index, out a, out r, out g, out b);

                    // Only alpha is quantized, to 0 or 0xFF at 128. RGB is kept unchanged, even
                    // for pixels that become transparent.
                    dest.Pixels[index] = ((a < 128) ? (0) : (0xFF << 24)) | (r << 16) | (g << 8) | b;

                    // Get difference between original pixel and quantized pixel
                    ae = a - ((a < 128) ? (0) : (0xFF));

                    // Uses the same forward error spreading and edge rule as DitherImage, applied
                    // to the alpha channel alone.
                    if (x + 1 < width && y + 1 < height)
                    {
                        GetPixel(dest, index + 1, out a, out r, out g, out b);
                        a = LimitByte(a + ae * 7 / 16);
                        dest.Pixels[index + 1] = (a << 24) | (r << 16) | (g << 8) | b;

                        // The first column has no down-left pixel, so that share is dropped there.
                        if (x > 0)
                        {
                            GetPixel(dest, index + width - 1, out a, out r, out g, out b);
                            a = LimitByte(a + ae * 3 / 16);
                            dest.Pixels[index + width - 1] = (a << 24) | (r << 16) | (g << 8) | b;
                        }

                        GetPixel(dest, index + width, out a, out r, out g, out b);
                        a = LimitByte(a + ae * 5 / 16);
                        dest.Pixels[index + width] = (a << 24) | (r << 16) | (g << 8) | b;

                        GetPixel(dest, index + 1 + width, out a, out r, out g, out b);
                        a = LimitByte(a + ae / 16);
                        dest.Pixels[index + 1 + width] = (a << 24) | (r << 16) | (g << 8) | b;
                    }
                    index++;
                }
            }

            return dest;
        }

        /// <summary>
        /// Extracts edges of an image by comparing surrounding pixels against the threshold (see Roberts cross algorithm)
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="conversionThreshold">Threshold to be compared against</param>
        /// <param name="edgeColor">Color of extracted edges</param>
        /// <param name="transparency">Enable or disable transparency</param>
        /// <param name="invert">Invert or absence of edges</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap CreateEdgeImage(WriteableBitmap image, byte conversionThreshold, PaletteColor edgeColor = PaletteColor.ColorWhite, bool transparency = false, bool invert = false)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");

            // A new bitmap holds the result. Its one-pixel border is never written and stays 0,
            // fully transparent black, and an image narrower or shorter than 3 pixels comes back
            // all zero.
            WriteableBitmap edgeImage = new WriteableBitmap(image.PixelWidth, image.PixelHeight);

            int pixel1 = 0;
            int pixel2 = 0;
            int pixel3 = 0;
            int pixel4 = 0;
            int pixel5 = 0;
            int pixel6 = 0;
            int pixel7 = 0;
            int pixel8 = 0;
            int value1 = 0;
            int value2 = 0;
            int value3 = 0;
            int value4 = 0;
            int value5 = 0;
            int value6 = 0;
            int value7 = 0;
            int value8 = 0;
            // Scanning starts at (1, 1), and index tracks y * width + x. The += 2 at the end of
            // each row skips this row's right border and the next row's left border.
            int index = 1 + image.PixelWidth;
            for (int y = 1, yLen = image.PixelHeight; y < yLen - 1; y++)
            {
                for (int x = 1, xLen = image.PixelWidth; x < xLen - 1; x++)
                {
                    // pixel1/pixel2 are the top-right and bottom-left neighbours, 3/4 the top-left
                    // and bottom-right, 5/6 above and below, and 7/8 left and right. The centre
                    // pixel itself is never read.
                    pixel1 = image.Pixels[index - xLen + 1];
                    pixel2 = image.Pixels[index + xLen - 1];
                    pixel3 = image.Pixels[index - xLen - 1];
                    pixel4 = image.Pixels[index + xLen + 1];
                    pixel5 = image.Pixels[index - xLen];
                    pixel6 = image.Pixels[index + xLen];
                    pixel7 = image.Pixels[index - 1];
                    pixel8 = image.Pixels[index + 1];

                    // Each neighbour's brightness is the plain average of R, G and B, with alpha
                    // ignored. For example, (90, 120, 150) gives 120.
                    value1 = (((pixel1 & 0xFF)) + ((pixel1 >> 8) & 0xFF) + ((pixel1 >> 16) & 0xFF)) / 3;
                    value2 = (((pixel2 & 0xFF)) + ((pixel2 >> 8) & 0xFF) + ((pixel2 >> 16) & 0xFF)) / 3;
                    value3 = (((pixel3 & 0xFF)) + ((pixel3 >> 8) & 0xFF) + ((pixel3 >> 16) & 0xFF)) / 3;
                    value4 = (((pixel4 & 0xFF)) + ((pixel4 >> 8) & 0xFF) + ((pixel4 >> 16) & 0xFF)) / 3;
                    value5 = (((pixel5 & 0xFF)) + ((pixel5 >> 8) & 0xFF) + ((pixel5 >> 16) & 0xFF)) / 3;
                    value6 = (((pixel6 & 0xFF)) + ((pixel6 >> 8) & 0xFF) + ((pixel6 >> 16) & 0xFF)) / 3;
                    value7 = (((pixel7 & 0xFF)) + ((pixel7 >> 8) & 0xFF) + ((pixel7 >> 16) & 0xFF)) / 3;
                    value8 = (((pixel8 & 0xFF)) + ((pixel8 >> 8) & 0xFF) + ((pixel8 >> 16) & 0xFF)) / 3;

                    // A pixel is an edge when any opposite pair differs by more than the
                    // threshold. With threshold 40, brightness values 120 and 170 (difference 50)
                    // mark an edge, and 120 and 150 do not. invert swaps which outcome receives
                    // the edge color.
                    if (invert)
                    {
                        if (Math.Abs(value1 - value2) > conversionThreshold || Math.Abs(value3 - value4) > conversionThreshold || Math.Abs(value5 - value6) > conversionThreshold || Math.Abs(value7 - value8) > conversionThreshold)
                            edgeImage.Pixels[index] = ((transparency)?(0):(0xFF) << 24);
                        else
                            edgeImage.Pixels[index] = unchecked((int)0xFF000000) |    // Alpha
                                                      (_palette[(int)edgeColor].r << 16) |
                                                      (_palette[(int)edgeColor].g << 8) |
                                                      (_palette[(int)edgeColor].b);
                    }
                    else
                    {
                        // Edge pixels are opaque and take the palette color. Non-edge pixels are
                        // black, fully transparent when transparency is set and opaque otherwise.
                        if (Math.Abs(value1 - value2) > conversionThreshold || Math.Abs(value3 - value4) > conversionThreshold || Math.Abs(value5 - value6) > conversionThreshold || Math.Abs(value7 - value8) > conversionThreshold)
                            edgeImage.Pixels[index] = unchecked((int)0xFF000000) |    // Alpha
                                                      (_palette[(int)edgeColor].r << 16) |
                                                      (_palette[(int)edgeColor].g << 8) |
                                                      (_palette[(int)edgeColor].b);
                        else
                            edgeImage.Pixels[index] = (((transparency)?(0):(0xFF)) << 24);
                    }
                    index++;
                }
                index += 2;
            }

            return edgeImage;
        }

        /// <summary>
        /// Adjust image constrast
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="contrast">Contrast adjustment -100 .. 100</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap AdjustImageConstrast(WriteableBitmap image, int contrast, bool editOriginal)
        {
            WriteableBitmap dest = null;
            // The new bitmap needs no copy because every pixel is written below.
            if (editOriginal)
                dest = image;
            else
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);

            byte[] lookupTable = new byte[256];
            double pixel = 0;
            // The factor is ((100 + contrast) / 100) squared. Contrast 50 gives 2.25, 0 gives 1
            // (no change), and -100 gives 0, which flattens every channel to 127.
            double newContrast = (100.0 + contrast) / 100.0;
            newContrast *= newContrast;

            // A 256-entry table stretches each value's distance from mid-gray. With factor 2.25,
            // 100 maps to 65 and 200 maps to 290, which is clamped to 255.
            for (int i = 0; i < 256; i++)
            {
                pixel = i;
                pixel /= 255;
                pixel -= 0.5;
                pixel *= newContrast;
                pixel += 0.5;
                pixel *= 255;

                // Clamping before the cast keeps results in 0..255, and the cast then drops the
                // fraction.
                pixel = Math.Min(255, Math.Max(0, pixel));

                lookupTable[i] = (byte)pixel;
            }

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;
            for (int i = 0, len = image.Pixels.Length; i < len; i++)
            {
                int pixel32 = image.Pixels[i];
                a = (byte)((pixel32 >> 24) & 0xFF);
                r = (byte)((pixel32 >> 16) & 0xFF);
                g = (byte)((pixel32 >> 8) & 0xFF);
                b = (byte)(pixel32 & 0xFF);
                
                // Alpha is kept, and only R, G and B go through the table.
                dest.Pixels[i] = (a << 24) | (lookupTable[r] << 16) | (lookupTable[g] << 8) | lookupTable[b];
            }

            return dest;
        }

        /// <summary>
        /// Adjust image brightness
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="brightness">Brightness adjustment -255 .. 255</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap AdjustImageBrightness(WriteableBitmap image, int brightness, bool editOriginal)
        {
            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);

            for (int i = 0, len = image.Pixels.Length; i < len; i++)
            {
                int pixel = image.Pixels[i];
                byte a = (byte)((pixel >> 24) & 0xFF);
                byte r = (byte)((pixel >> 16) & 0xFF);
                byte g = (byte)((pixel >> 8) & 0xFF);
                byte b = (byte)(pixel & 0xFF);

                // The same offset is added to R, G and B and clamped. Brightness 20 turns 250 into
                // 255 and 10 into 30, and -255 makes every pixel black. Alpha is kept.
                dest.Pixels[i] = (a << 24) | (LimitByte(r + brightness) << 16) | (LimitByte(g + brightness) << 8) | LimitByte(b + brightness);
            }

            return dest;
        }

        /// <summary>
        /// Adjust image gamma
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="gamma">Gamma adjustment 0 .. ∞</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap AdjustImageGamma(WriteableBitmap image, double gamma, bool editOriginal)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");
            // Gamma must be positive because its reciprocal is used as the exponent.
            if (gamma <= 0)
                throw new StandbyScreenException("Invalid gamma value");

            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
            {
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
                Array.Copy(image.Pixels, dest.Pixels, image.Pixels.Length);
            }

            byte[] lookupTable = new byte[256];
            // Each entry is 255 * (i/255)^(1/gamma), rounded by adding 0.5. Gamma 2 maps 64 to
            // 128. Gamma above 1 lightens midtones and below 1 darkens them, while 0 and 255 stay
            // fixed.
            for (int i = 0; i < 256; i++)
                lookupTable[i] = (byte)Math.Min(255, (int)((255.0 * Math.Pow(i / 255.0, 1.0 / gamma)) + 0.5));

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;
            for (int i = 0, len = image.Pixels.Length; i < len; i++)
            {
                // Reading from image is fine because dest is either image itself or a full copy of
                // it.
                GetPixel(image, i, out a, out r, out g, out b);
                dest.Pixels[i] = (a << 24) | (lookupTable[r] << 16) | (lookupTable[g] << 8) | lookupTable[b];
            }

            return dest;
        }

        /// <summary>
        /// Performs histogram equalization on an image
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap EqualizeImageHistogram(WriteableBitmap image, bool editOriginal)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");

            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
            {
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
                Array.Copy(image.Pixels, dest.Pixels, image.Pixels.Length);
            }

            // Separate 256-bin histograms for each color channel. Alpha is not counted.
            int[] redSum = new int[256];
            int[] greenSum = new int[256];
            int[] blueSum = new int[256];
            int[] mean = new int[256];

            int pixelCount = dest.Pixels.Length;
            // minimum starts at pixelCount as a sentinel meaning that no mean smaller than the
            // full count has been found yet.
            int minimum = pixelCount;

            for (int i = 0; i < pixelCount; i++)
            {
                int pixel = dest.Pixels[i];
                byte r = (byte)((pixel >> 16) & 0xFF);
                byte g = (byte)((pixel >> 8) & 0xFF);
                byte b = (byte)(pixel & 0xFF);

                redSum[r]++;
                greenSum[g]++;
                blueSum[b]++;
            }

            // Add up previous histogram
            for (int i = 0; i < 256; i++)
            {
                redSum[i] += (i > 0) ? (redSum[i - 1]) : (0);
                greenSum[i] += (i > 0) ? (greenSum[i - 1]) : (0);
                blueSum[i] += (i > 0) ? (blueSum[i - 1]) : (0);
                // mean[i] is the average of the three cumulative counts of channel values at or
                // below i. At i = 255 each sum equals pixelCount, so mean[255] = pixelCount.
                mean[i] = (redSum[i] + greenSum[i] + blueSum[i]) / 3;
                // The smallest non-zero mean becomes the zero point of the rescaled curve.
                if ((mean[i] > 0) && (mean[i] < minimum))
                    minimum = mean[i];
            }

            for (int i = 0; i < pixelCount; i++)
            {
                int pixel = dest.Pixels[i];
                byte a = (byte)((pixel >> 24) & 0xFF);
                byte r = (byte)((pixel >> 16) & 0xFF);
                byte g = (byte)((pixel >> 8) & 0xFF);
                byte b = (byte)(pixel & 0xFF);

                // minimum stays equal to pixelCount when every mean is 0 or the full count, as in
                // an image whose pixels are all the same gray, and such an image turns black.
                // Inside this branch minimum is below pixelCount, so the divisor is positive.
                if (minimum != pixelCount)
                {
                    // The curve is rescaled to 0..255 from the smallest non-zero mean. For
                    // example, with pixelCount 1000, minimum 100 and mean 550, the value is
                    // (450*255)/900, about 127. A mean under the minimum (0) gives 0.
                    r = (byte)((Math.Max(0, mean[r] - minimum) * 0xFF) / (pixelCount - minimum));
                    g = (byte)((Math.Max(0, mean[g] - minimum) * 0xFF) / (pixelCount - minimum));
                    b = (byte)((Math.Max(0, mean[b] - minimum) * 0xFF) / (pixelCount - minimum));
                }
                else
                {
                    r = 0;
                    g = 0;
                    b = 0;
                }

                // Alpha is kept as it was.
                dest.Pixels[i] = (a << 24) | (r << 16) | (g << 8) | b;
            }

            return dest;
        }

        /// <summary>
        /// Post processing of an image essentially making it viewable on the display (used internally by the API)
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="enhanceContrast">Enhance contrast of an image</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap PostProcessImage(WriteableBitmap image, bool enhanceContrast, bool editOriginal)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");

            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
            {
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
                Array.Copy(image.Pixels, dest.Pixels, image.Pixels.Length);
            }

            // Enhance contrast of an image
            if (enhanceContrast)
            {
                // Equalization and then contrast 50 (factor 2.25), both applied in place on dest.
                // The caller's image changes only when editOriginal is true.
                EqualizeImageHistogram(dest, true);
                AdjustImageConstrast(dest, 50, true);
            }

            // Black out every other pixel (if intepretting as edge data)
            for (int y = 0, height = dest.PixelHeight; y < height; y += 2)
                for (int x = 0, width = dest.PixelWidth; x < width; x++)
                    dest.Pixels[y * width + x] = unchecked((int)0xFF000000);

            // After the loop above, rows 0, 2, 4, … are opaque black and the odd rows keep the
            // processed image. For example, height 5 blacks out rows 0, 2 and 4.
            return dest;
        }

        /// <summary>
        /// Apply color overlay (single color) over the whole image
        /// </summary>
        /// <param name="image">Image to be converted</param>
        /// <param name="overlayColor">Overlay color</param>
        /// <param name="editOriginal">Edit original image</param>
        /// <returns>New converted image</returns>
        public static WriteableBitmap ApplyColorOverlay(WriteableBitmap image, Color overlayColor, bool editOriginal)
        {
            if (image == null)
                throw new StandbyScreenException("Invalid image passed as a parameter");

            WriteableBitmap dest = null;
            if (editOriginal)
                dest = image;
            else
            {
                dest = new WriteableBitmap(image.PixelWidth, image.PixelHeight);
                Array.Copy(image.Pixels, dest.Pixels, image.Pixels.Length);
            }

            // The overlay's alpha is ignored, and the color is always written fully opaque.
            int overlayColorInt = unchecked((int)0xFF000000) |  // Alpha
                                  (overlayColor.R << 16) |      // Red
                                  (overlayColor.G << 8) |       // Green
                                  (overlayColor.B);             // Blue

            // A 1-bit dither leaves only white, opaque black and transparent black pixels, so the
            // blue-byte test below selects exactly the white ones.
            DitherImage(dest, BitDepth.Depth1BPP, true);
            for (int i = 0, len = dest.Pixels.Length; i < len; i++)
            {
                int pixel = dest.Pixels[i];
                // White pixels take the overlay color, and black or transparent pixels keep their
                // value.
                if ((pixel & 0xFF) > 0x80)
                    dest.Pixels[i] = overlayColorInt;   // Pixel with overlay color
            }

            // A color whose channels are each 0 or 0xFF is already one of the eight palette
            // colors. Any other value, such as (255, 128, 0), triggers a 3-bit dither so that the
            // result again uses palette colors only.
            if ((overlayColor.R != 0x00 && overlayColor.R != 0xFF) ||
                (overlayColor.G != 0x00 && overlayColor.G != 0xFF) ||
                (overlayColor.B != 0x00 && overlayColor.B != 0xFF))
            {
                // Overlaid image with color, convert back to fixed palette
                DitherImage(dest, BitDepth.Depth3BPP, true);
            }

            return dest;
        }

        /// <summary>
        /// Gets app manifest for the selected application provider
        /// </summary>
        /// <param name="providerGuid">App graphic provider app Guid</param>
        /// <param name="appManifest">XML formatted app manifest</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetAppManifest(Guid providerGuid, out XDocument appManifest)
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");

            appManifest = null;

            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            byte[] appManifestData;
            // When GetProviderFile returns FileNotFound or GeneralFailure, that code is returned
            // and appManifest stays null.
            StandbyScreenReturnCode result = GetProviderFile(ProviderFileType.AppManifest, providerGuid, out appManifestData);
            if (result == StandbyScreenReturnCode.Ok)
            {
                // The payload is decoded as UTF-8 and parsed. Malformed XML throws from
                // XDocument.Parse and is not caught.
                string appManifestString = System.Text.Encoding.UTF8.GetString(appManifestData, 0, appManifestData.Length);
                appManifest = XDocument.Parse(appManifestString);
            }
            return result;
        }

        /// <summary>
        /// Gets background manifest for the selected application provider
        /// </summary>
        /// <param name="providerGuid">App graphic provider app Guid</param>
        /// <param name="backgroundManifest">XML formatted background manifest</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode GetBackgroundManifest(Guid providerGuid, out XDocument backgroundManifest)
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");

            backgroundManifest = null;

            if (!IsFeatureSupported(APIFeature.BackgroundGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            byte[] backgroundManifestData;
            // The same flow as GetAppManifest, but gated on the full BackgroundGraphic feature
            // test.
            StandbyScreenReturnCode result = GetProviderFile(ProviderFileType.BackgroundManifest, providerGuid, out backgroundManifestData);
            if (result == StandbyScreenReturnCode.Ok)
            {
                // Decoded as UTF-8, and an XML parse error propagates to the caller.
                string backgroundManifestString = System.Text.Encoding.UTF8.GetString(backgroundManifestData, 0, backgroundManifestData.Length);
                backgroundManifest = XDocument.Parse(backgroundManifestString);
            }
            return result;
        }

        /// <summary>
        /// Load provider application icon
        /// </summary>
        /// <param name="providerInfo">Content provider info</param>
        /// <returns>Application icon</returns>
        public async Task<BitmapImage> LoadProviderAppIcon(ContentProviderInfo providerInfo)
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");

            // The thumbnail token resolves to its shared file name, and the file is copied into
            // the local folder, replacing any earlier copy.
            string thumbnailFile = SharedStorageAccessManager.GetSharedFileName(providerInfo.ThumbnailToken);
            await SharedStorageAccessManager.CopySharedFileAsync(ApplicationData.Current.LocalFolder, thumbnailFile, NameCollisionOption.ReplaceExisting, providerInfo.ThumbnailToken);

            // The copy is then opened read-only by the same name from the application's isolated
            // store.
            using (IsolatedStorageFileStream stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(thumbnailFile, FileMode.Open, FileAccess.Read))
            {
                BitmapImage appIcon = new BitmapImage();
                // CreateOptions None makes SetSource decode at once instead of delaying creation.
                // This is needed because the stream is closed when the using block ends.
                appIcon.CreateOptions = BitmapCreateOptions.None;
                appIcon.SetSource(stream);
                return appIcon;
            }
        }

        /// <summary>
        /// Set app graphic provider for the selected application
        /// </summary>
        /// <param name="providerGuid">Application Guid to be set as an app graphic provider</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetCurrentAppGraphicProvider(Guid providerGuid)
        {
            // Here the feature check comes before the authentication check. On a device without
            // app graphics, an unauthenticated caller therefore gets FeatureNotAvailable instead
            // of an exception.
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");

            for (int i = 0; i < 2; i++)
            {
                uint result = 0;
                // Guid.Empty is sent as empty text. GetAppGraphicProviderList uses this to reset a
                // provider that is no longer listed.
                if (providerGuid == Guid.Empty)
                    result = _standbyPRT.SetCurrentAppGraphicProvider("");
                else
                    result = _standbyPRT.SetCurrentAppGraphicProvider(providerGuid.ToString());
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_NOT_SUPPORTED:
                        return StandbyScreenReturnCode.FeatureNotAvailable;
                    // ERROR_NOT_AUTHENTICATED from the service is reported as NotAProvider.
                    case ERROR_NOT_AUTHENTICATED:
                        return StandbyScreenReturnCode.NotAProvider;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Queries the list of available app graphic providers
        /// </summary>
        /// <returns>List of available app graphic providers</returns>
        public IEnumerable<ContentProviderInfo> GetAppGraphicProviderList()
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (IsFeatureSupported(APIFeature.AppGraphic) == false)
                return new List<ContentProviderInfo>();

            // The current provider is read first so that the list can be checked against it. The
            // lookup swallows its own failures and yields Guid.Empty.
            Guid currentProvider = GetCurrentAppGraphicProvider();

            // Query app graphic providers
            List<Guid> availableApps = new List<Guid>();
            string result = "";
            // On success, retry stays false and the loop ends. If both attempts throw, the second
            // exception is passed on and the current provider is kept.
            for (int i = 0; i < 2; i++)
            {
                bool retry = false;
                try
                {
                    result = _standbyPRT.GetAppGraphicProviderList();
                }
                catch (Exception)
                {
                    _standbyPRT.DeinitializeRPC();
                    _standbyPRT.InitializeRPC();
                    // On the second failure the exception is rethrown after the rebind, so the
                    // caller sees the original error type.
                    if (i == 1)
                        throw;
                    retry = true;
                }
                if (retry == false)
                    break;
            }

            bool currentProviderExists = false;
            // An empty list string skips parsing and leaves availableApps empty. The current
            // provider, if any, is then reset to the default.
            if (result.Length > 0)
            {
                // Each entry must be a 36-character GUID plus a ';' terminator, 37 characters in
                // all. Two providers give 74 characters, and any length that is not a multiple of
                // 37 throws InvalidDataException.
                if ((result.Length % 37) != 0)
                    throw new System.IO.InvalidDataException("Invalid GUID data");

                // Splitting "guid1;guid2;" yields a trailing empty string, which the test below
                // skips. Guid.Parse still throws on an entry of the right length that is not a
                // GUID.
                string[] providerGuids = result.Split(new char[]{';'});
                foreach (string providerGuid in providerGuids)
                {
                    if (!string.IsNullOrEmpty(providerGuid))
                    {
                        Guid app = Guid.Parse(providerGuid);
                        availableApps.Add(app);
                        // The reset decision below depends on whether the current provider appears
                        // in this list.
                        if (currentProvider.Equals(app))
                            currentProviderExists = true;
                    }
                }
            }

            // Make sure current provider is reverted to default if we cannot find current provider
            if (currentProviderExists == false && !currentProvider.Equals(Guid.Empty))
                SetCurrentAppGraphicProvider(Guid.Empty);

            // Lookup providers from our cache
            List<ContentProviderInfo> candidates = new List<ContentProviderInfo>();
            // updated is shared by all candidates, so RefreshCachedApps runs at most once per
            // call. A GUID still missing after that refresh is left out of the result rather than
            // looked up again.
            bool updated = false;
            foreach (Guid candidate in availableApps)
            {
                while (true)
                {
                    if (_cachedPackageMetadata.ContainsKey(candidate))
                    {
                        PackageMetadata app = _cachedPackageMetadata[candidate];
                        // The name and thumbnail token come from the package cache. The token may
                        // be unset if reading it failed during the refresh.
                        candidates.Add(new ContentProviderInfo(candidate, app.Name, app.ThumbnailToken));
                        break;
                    }
                    if (updated)
                        break;
                    // Not found, need to refresh our cached app data
                    RefreshCachedApps();
                    updated = true;
                }
            }

            return candidates;
        }

        /// <summary>
        /// Set background graphic provider for the selected application
        /// </summary>
        /// <param name="providerGuid">Application Guid to be set as a background graphic provider</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetCurrentBackgroundGraphicProvider(Guid providerGuid)
        {
            // Authentication is checked first here, and the gate is only the background enable
            // flag.
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (!_backgroundGraphicEnabled)
                return StandbyScreenReturnCode.FeatureNotAvailable;

            for (int i = 0; i < 2; i++)
            {
                uint result = 0;
                if (providerGuid == Guid.Empty)
                    result = _standbyPRT.SetCurrentBackgroundGraphicProvider("");
                else
                    result = _standbyPRT.SetCurrentBackgroundGraphicProvider(providerGuid.ToString());
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_NOT_SUPPORTED:
                        return StandbyScreenReturnCode.FeatureNotAvailable;
                    case ERROR_NOT_AUTHENTICATED:
                        return StandbyScreenReturnCode.NotAProvider;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Queries the list of available background graphic providers
        /// </summary>
        /// <returns>List of available background graphic providers</returns>
        public IEnumerable<ContentProviderInfo> GetBackgroundGraphicProviderList()
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (!_backgroundGraphicEnabled)
                return new List<ContentProviderInfo>();

            // Uses the same flow as the app graphic list: read the current provider, fetch and
            // validate the list, reset a provider that is missing, then map GUIDs through the
            // package cache.
            Guid currentProvider = GetCurrentBackgroundGraphicProvider();

            // Query background graphic providers
            List<Guid> availableApps = new List<Guid>();
            string result = "";
            for (int i = 0; i < 2; i++)
            {
                bool retry = false;
                try
                {
                    result = _standbyPRT.GetBackgroundGraphicProviderList();
                }
                catch (Exception)
                {
                    _standbyPRT.DeinitializeRPC();
                    _standbyPRT.InitializeRPC();
                    if (i == 1)
                        throw;
                    retry = true;
                }
                if (retry == false)
                    break;
            }
            
            bool currentProviderExists = false;
            if (result.Length > 0)
            {
                // Applies the same 37-characters-per-entry rule, so any other length throws
                // InvalidDataException.
                if ((result.Length % 37) != 0)
                    throw new System.IO.InvalidDataException("Invalid GUID data");

                string[] providerGuids = result.Split(new char[]{';'});
                foreach (string providerGuid in providerGuids)
                {
                    if (!string.IsNullOrEmpty(providerGuid))
                    {
                        Guid app = Guid.Parse(providerGuid);
                        availableApps.Add(app);
                        if (currentProvider.Equals(app))
                            currentProviderExists = true;
                    }
                }
            }

            // Make sure current provider is reverted to default if we cannot find current provider
            if (currentProviderExists == false && !currentProvider.Equals(Guid.Empty))
                SetCurrentBackgroundGraphicProvider(Guid.Empty);

            // Lookup providers from our cache
            List<ContentProviderInfo> candidates = new List<ContentProviderInfo>();
            // At most one cache refresh per call. Unknown packages are dropped from the result.
            bool updated = false;
            foreach (Guid candidate in availableApps)
            {
                while (true)
                {
                    if (_cachedPackageMetadata.ContainsKey(candidate))
                    {
                        PackageMetadata app = _cachedPackageMetadata[candidate];
                        candidates.Add(new ContentProviderInfo(candidate, app.Name, app.ThumbnailToken));
                        break;
                    }
                    if (updated)
                        break;
                    // Not found, need to refresh our cached app data
                    RefreshCachedApps();
                    updated = true;
                }
            }

            return candidates;
        }

        /// <summary>
        /// Launches the currently selected background graphic provider app
        /// </summary>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode LaunchBackgroundProviderApp()
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (!IsFeatureSupported(APIFeature.BackgroundGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;
            
            // Guid.Empty, whether from no selection or from a failed lookup, returns NotAProvider
            // without launching anything.
            Guid currentProvider = GetCurrentBackgroundGraphicProvider();
            if (currentProvider == Guid.Empty)
                return StandbyScreenReturnCode.NotAProvider;

            bool updated = false;
            // Looks the provider up in the package cache and refreshes the cache once on a miss. A
            // provider still missing after the refresh gives NotAProvider.
            while (true)
            {
                if (_cachedPackageMetadata.ContainsKey(currentProvider))
                {
                    PackageMetadata provider = _cachedPackageMetadata[currentProvider];
                    // Starts the provider package with the fixed settings-launch argument string.
                    // Any exception from Launch is not caught.
                    provider.App.Launch(LAUNCH_PARAMS_BACKGROUND_PROVIDER);
                    return StandbyScreenReturnCode.Ok;
                }
                else
                {
                    if (updated)
                        break;
                    RefreshCachedApps();
                    updated = true;
                }
            }

            return StandbyScreenReturnCode.NotAProvider;
        }

        /// <summary>
        /// Launches the currently selected app graphic provider app
        /// </summary>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode LaunchAppProviderApp()
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");
            if (!IsFeatureSupported(APIFeature.AppGraphic))
                return StandbyScreenReturnCode.FeatureNotAvailable;

            // Same cache lookup and single refresh as the background version, using the app
            // graphic provider and its own launch string.
            Guid currentProvider = GetCurrentAppGraphicProvider();
            if (currentProvider == Guid.Empty)
                return StandbyScreenReturnCode.NotAProvider;

            bool updated = false;
            while (true)
            {
                if (_cachedPackageMetadata.ContainsKey(currentProvider))
                {
                    PackageMetadata provider = _cachedPackageMetadata[currentProvider];
                    provider.App.Launch(LAUNCH_PARAMS_APPGRAPHIC_PROVIDER);
                    return StandbyScreenReturnCode.Ok;
                }
                else
                {
                    if (updated)
                        break;
                    RefreshCachedApps();
                    updated = true;
                }
            }

            return StandbyScreenReturnCode.NotAProvider;
        }

        /// <summary>
        /// Change current Standby Screen settings
        /// </summary>
        /// <param name="settings">New settings</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        public StandbyScreenReturnCode SetStandbyScreenSettings(StandbyScreenSettings settings)
        {
            if (!_isAuthenticated)
                throw new StandbyScreenException("Not authenticated to use this API");

            // Fields are copied one by one into the native struct. The same draw-element and
            // detailed-status filtering as GetStandbyScreenSettings is applied, so options the
            // service or panel cannot honour are never written.
            StandbyScreenPRT.StandbyScreenSettings resSettings = new StandbyScreenPRT.StandbyScreenSettings();
            resSettings.mode = settings.Mode;
            resSettings.nightMode = settings.NightMode;
            resSettings.nightModeStartHour = settings.NightModeStartHour;
            resSettings.nightModeStartMinute = settings.NightModeStartMinute;
            resSettings.nightModeEndHour = settings.NightModeEndHour;
            resSettings.nightModeEndMinute = settings.NightModeEndMinute;
            resSettings.switchOffTimeout = settings.SwitchOffTimeout;
            resSettings.batterySaverSwitchOffTimeout = settings.BatterySaverSwitchOffTimeout;
            resSettings.drawElements = settings.DrawElements;
            // Filter out draw elements for unsupported features
            if (!IsFeatureSupported(APIFeature.Date))
                resSettings.drawElements &= ~(int)DrawElement.Date;       // Date
            if (!IsFeatureSupported(APIFeature.SystemGraphic))
                resSettings.drawElements &= ~(int)DrawElement.SystemGraphic;       // Glance graphic
            // On a panel that is not 1-bit, a requested mask of 0x7F is stored as 0x07 or less.
            if (_cachedDisplayMode != DisplayMode.Mode1bit)
                resSettings.drawElements &= ~(0x00000008 |     // Glance graphic (only in monochrome)
                                              0x00000010 |     // Glance text (only in monochrome)
                                              0x00000020 |     // Glance icon (only in monochrome)
                                              0x00000040);     // Date (only in monochrome)
            resSettings.showDetailedAppStatus = settings.ShowDetailedAppStatus;
            // Detailed status is forced off unless version 2070 on a 1-bit panel supports it.
            if (!IsFeatureSupported(APIFeature.DetailedAppStatus))
                resSettings.showDetailedAppStatus = false;
            resSettings.alwaysOnInCharger = settings.AlwaysOnInCharger;
            resSettings.switchOffInNightMode = settings.SwitchOffInNightMode;
            resSettings.appGraphicMinimizeTimeout = settings.AppGraphicMinimizeTimeout;
            resSettings.lockScreenBackgroundConversionOptions = settings.LockScreenBackgroundConversionOptions;

            // Colors are packed as 0xRRGGBB with alpha dropped, so (255, 128, 0) becomes 0xFF8000.
            // null is stored as 0, and so is opaque black, which then reads back as null.
            if (settings.NightModeCustomColor != null)
            {
                Color color = (Color)settings.NightModeCustomColor;
                resSettings.nightModeCustomColor = ((uint)color.R << 16) | ((uint)color.G << 8) | (uint)color.B;
            }
            else
                resSettings.nightModeCustomColor = 0;

            if (settings.ClockAndIndicatorsCustomColor != null)
            {
                Color color = (Color)settings.ClockAndIndicatorsCustomColor;
                resSettings.clockAndIndicatorsCustomColor = ((uint)color.R << 16) | ((uint)color.G << 8) | (uint)color.B;
            }
            else
                resSettings.clockAndIndicatorsCustomColor = 0;

            // A static call on the type without retry. Any non-zero result gives GeneralFailure.
            uint result = StandbyScreenInterface.SetStandbyScreenSettings(resSettings);
            switch (result)
            {
                case ERROR_SUCCESS:
                    return StandbyScreenReturnCode.Ok;
                default:
                    return StandbyScreenReturnCode.GeneralFailure;
            }
        }

        /// <summary>
        /// Auxiliary method for refreshing our app cache
        /// </summary>
        private void RefreshCachedApps()
        {
            // Enumerates the packages that the installation manager reports. Only packages not
            // already cached are added, so existing entries are never refreshed or removed.
            IEnumerable<Package> packages = InstallationManager.FindPackages();
            foreach (Package package in packages)
            {
                // ProductId must parse as a GUID, or Guid.Parse throws and stops the refresh part
                // way. Entries added before that point are kept.
                Guid app = Guid.Parse(package.Id.ProductId);
                if (!_cachedPackageMetadata.ContainsKey(app))
                {
                    PackageMetadata metadata = new PackageMetadata();
                    metadata.Name = package.Id.Name;
                    metadata.App = package;
                    try
                    {
                        // A failure to read the thumbnail token is swallowed. ThumbnailToken keeps
                        // its default value and the package still appears in the cache.
                        metadata.ThumbnailToken = package.GetThumbnailToken();
                    }
                    catch (Exception) {}
                    _cachedPackageMetadata.Add(app, metadata);
                }
            }
        }

        /// <summary>
        /// Auxiliary method for querying provider files
        /// </summary>
        /// <param name="fileType">Provider file type</param>
        /// <param name="providerGuid">Provider Guid</param>
        /// <param name="buffer">Binary payload</param>
        /// <returns>StandbyScreenReturnCode.Ok if successful</returns>
        private StandbyScreenReturnCode GetProviderFile(ProviderFileType fileType, Guid providerGuid, out byte[] buffer)
        {
            for (int i = 0; i < 2; i++)
            {
                // The native call assigns buffer on every attempt. On FileNotFound the buffer is
                // returned as the service left it.
                uint result = _standbyPRT.GetProviderFile(fileType, providerGuid.ToString(), out buffer);
                switch (result)
                {
                    case ERROR_SUCCESS:
                        return StandbyScreenReturnCode.Ok;
                    case ERROR_FILE_NOT_FOUND:
                    case ERROR_PATH_NOT_FOUND:
                        return StandbyScreenReturnCode.FileNotFound;
                    case ERROR_RPC_INVALID_BINDING:
                        _standbyPRT.DeinitializeRPC();
                        _standbyPRT.InitializeRPC();
                        break;
                    default:
                        return StandbyScreenReturnCode.GeneralFailure;
                }
            }

            // Two bad-binding results end here, with buffer reset to null.
            buffer = null;
            return StandbyScreenReturnCode.GeneralFailure;
        }

        /// <summary>
        /// Check if caller application is on our authentication list
        /// </summary>
        /// <param name="applicationGuid">Application Guid</param>
        /// <returns>True if app is authenticted; otherwise false</returns>
        private static bool IsTestApp(Guid applicationGuid)
        {
            // Linear scan of the fixed list, comparing GUID values.
            for (int i = 0; i < _testApps.Length; i++)
            {
                if (_testApps[i].Equals(applicationGuid))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Create stream buffer with graphics
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="frameDelay">Changing period of background image frames in milli seconds. 0 for one time drawing</param>
        /// <param name="bitDepth">System graphic bit depth</param>
        /// <param name="transparency">Transparency</param>
        /// <param name="horzAlignment">Horizontal image alignment</param>
        /// <param name="vertAlignment">Vertical image alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <param name="drawScale">Draw scale</param>
        /// <param name="drawPattern">Draw pattern for scaled image</param>
        /// <returns>Buffer of graphic data to be used as filedata for PRT API</returns>
        private static MemoryStream CreateGfxBuffer(ReadOnlyCollection<WriteableBitmap> frames, uint frameDelay, BitDepth bitDepth, GraphicTransparency transparency = GraphicTransparency.NoTransparency, HorizontalAlignment horzAlignment = HorizontalAlignment.AlignmentCenter, VerticalAlignment vertAlignment = VerticalAlignment.AlignmentCenter, int refresh = 0, DrawScale drawScale = DrawScale.Scale1X, ScaledImageDrawPattern drawPattern = ScaledImageDrawPattern.SinglePixel)
        {
            // The buffer is written in this order: a 5-byte header, the palette, packed pixel rows
            // for every frame stacked vertically, an image id and frame count, one 12-byte record
            // per frame, a 2-byte variable count and 8-byte variables. BinaryWriter writes
            // everything little-endian.
            int frameWidth = 0;
            int frameHeight = 0;
            int firstFrameWidth = 0;
            int firstFrameHeight = 0;
            int frameCount = 0;
            // This first pass checks sizes. Null frames are skipped, every other frame must match
            // the first one's width and height, and heights are summed. Three 40x20 frames give
            // width 40 and total height 60.
            foreach (WriteableBitmap frame in frames)
            {
                if (frame != null)
                {
                    if (frame.PixelWidth > frameWidth)
                        frameWidth = frame.PixelWidth;

                    frameHeight += frame.PixelHeight;

                    if (frameCount == 0)
                    {
                        firstFrameWidth = frame.PixelWidth;
                        firstFrameHeight = frame.PixelHeight;
                    }
                    else if (firstFrameWidth != frame.PixelWidth || firstFrameHeight != frame.PixelHeight)
                    {
                        throw new StandbyScreenException("Not all frames have same dimensions");
                    }
                    frameCount++;
                }
            }

            int bitsPerPixel = 0;
            // 1-bit data uses one bit per pixel. 3-bit data is stored at 4 bits per pixel, two
            // pixels per byte, which leaves room for index 8 as the transparent entry.
            if (bitDepth == BitDepth.Depth3BPP)
                bitsPerPixel = 4;   // 4 = Power(2, 4-1) = 8 colots
            else
                bitsPerPixel = 1;   // 1 = Power(2, 1-1) = 1 color (=2 colors)

            const int maxHeaderSize = 5;
            // 16 entries for 4-bit data and 2 for 1-bit. In 4-bit mode the palette written below
            // also has 16 entries: the eight colors followed by eight zero entries.
            int paletteSize = (1 << bitsPerPixel);   // 1 bit = 2 colors (16 colors not supported in PRT API)
            // Row stride is rounded up to 32 bits. Width 100 at 1 bit gives 131 & ~31 = 128 bits,
            // 16 bytes. At 4 bits it gives 431 & ~31 = 416 bits, 52 bytes.
            int dataWidth = ((frameWidth * bitsPerPixel) + 31) & ~31;   // Aligned to 32 bits
            dataWidth = (dataWidth >> 3); // dataWidth in bytes now (4 bytes = 32 bit)

            // Add up optional graphic commands, also there is 7 variables always present
            // (hkey.vKeyAppGraphicAtTop, hkey.vKeyAppGraphicFrameAdvanceGesture, hkey.vKeyGraphicAnimationDelay(backward compatibility), hkey.vKeyGraphicAnimationFrameCount(backward compatibility), hkey.vKeyGraphicHorizontalAlignment, hkey.vKeyGraphicVerticalAlignment, hkey.vKeyContentRefreshOption)
            int variableCount = 7;
            // Transparency adds one variable and a scale other than 1x adds two (scale and
            // pattern). The same conditions decide what is written at the end, keeping the count
            // and the data in step.
            if (transparency == GraphicTransparency.UseTransparency)
                variableCount++;
            if (drawScale != DrawScale.Scale1X)
                variableCount += 2;

            // Each variable (identifier 4 bytes + payload 4 bytes) takes 8 bytes
            int bufSize = maxHeaderSize + (paletteSize * 3) + (dataWidth * frameHeight) + 2 + 2 + (frames.Count * 12) + 2 + (variableCount * 8);

            // Init final buffer stream
            MemoryStream buf = new MemoryStream(bufSize);
            // bufSize is only the initial capacity. For one 100x50 1-bit frame with no options it
            // is 5 + 6 + 16*50 + 2 + 2 + 12 + 2 + 56 = 885 bytes.
            BinaryWriter bufWriter = new BinaryWriter(buf);

            // 5 bytes of header (width 2 bytes, frame height 2 bytes, bits per pixel 1 byte)
            bufWriter.Write((ushort)frameWidth);
            // The header height is the total of all frames, not the height of one frame.
            bufWriter.Write((ushort)frameHeight);
            bufWriter.Write((byte)bitsPerPixel);

            // Write palette
            if (bitDepth == BitDepth.Depth1BPP)
            {
                // 1-bit data uses the first two palette entries, black and white.
                for (int i = 0; i < paletteSize; i++)
                {
                    bufWriter.Write(_palette[i].r);
                    bufWriter.Write(_palette[i].g);
                    bufWriter.Write(_palette[i].b);
                }
            }
            else
            {
                // 4-bit data gets all eight palette colors first, so indices 0..7 match
                // QuantizePixel's results.
                for (int i = 0; i < _palette.Length; i++)
                {
                    bufWriter.Write(_palette[i].r);
                    bufWriter.Write(_palette[i].g);
                    bufWriter.Write(_palette[i].b);
                }
                // Each color needs to be written 8 times in 3 bit mode
                // (to support our most common method of converting color to grayscale)
                for (int i = 0; i < 8; i++)
                {
                    bufWriter.Write((byte)0);
                    bufWriter.Write((byte)0);
                    bufWriter.Write((byte)0);
                }
                paletteSize = 8;
            }

            // Write data line by line counting from bottom, converting WriteableBitmap image
            // to match our drawing engine.
            int pixel = 0;
            byte b = 0;
            // 8 pixels per byte at 1 bit, 2 at 4 bits.
            int pixelsPerByte = 8 / bitsPerPixel;
            for (int f = 0; f < frames.Count; f++)
            {
                int offset;
                int shift;

                // Null frames contribute no rows, matching the size pass above.
                if (frames[f] != null)
                {
                    const int threshold = 127;

                    // Rows are written starting at row 0 of the bitmap. x runs over the padded
                    // stride, so each row fills whole 32-bit words, and positions past the image
                    // width stay 0.
                    for (int y = 0; y < frames[f].PixelHeight; y++)
                    {
                        offset = y * frames[f].PixelWidth;
                        b = 0;
                        for (int x = 0; x < (dataWidth * pixelsPerByte); x++)
                        {
                            if (x < frames[f].PixelWidth)
                            {
                                pixel = frames[f].Pixels[offset + x];
                                byte a = (byte)((pixel >> 24) & 0xFF);
                                byte r = (byte)((pixel >> 16) & 0xFF);
                                byte g = (byte)((pixel >> 8) & 0xFF);
                                byte bb = (byte)(pixel & 0xFF);
                                int index = 0;
                                // In 3-bit mode a pixel with alpha under 128 gets index 8, one of
                                // the zero palette entries. In 1-bit mode QuantizePixel gives
                                // index 0, black.
                                if (bitDepth == BitDepth.Depth3BPP && a < 128)
                                    index = 8;
                                else
                                    index = QuantizePixel(a, r, g, bb, bitDepth, threshold);

                                // Pixels fill a byte from its most significant bits. At 1 bit, x =
                                // 0 shifts by 7 and x = 7 by 0. At 4 bits, even x shifts by 4 and
                                // odd x by 0.
                                shift = (8 - bitsPerPixel) - ((x % pixelsPerByte) * bitsPerPixel);
                                b = (byte)(b | (index << shift));
                            }
                            // A byte is written once its last slot is filled. The stride is a
                            // multiple of pixelsPerByte, so no partial byte is left at the end of
                            // a row.
                            if ((x % pixelsPerByte) == (pixelsPerByte - 1))
                            {
                                bufWriter.Write(b);
                                b = 0;
                            }
                        }
                    }
                }
            }

            // Image and frame identifiers are from 0
            bufWriter.Write((ushort)0);
            // The image id is always 0, followed by the number of entries in the frames list.
            bufWriter.Write((ushort)frames.Count);

            uint frameId = 0;

            // Define frame info data
            ushort totalHeight = 0;
            // One 12-byte record per frame: a 32-bit id counting from 0, a zero ushort, the
            // frame's vertical offset in the stacked data, then width and height. Two 40x20 frames
            // get offsets 0 and 20.
            foreach (WriteableBitmap frame in frames)
            {
                bufWriter.Write(frameId);
                bufWriter.Write((ushort)0);
                bufWriter.Write(totalHeight);
                bufWriter.Write((ushort)frame.PixelWidth);
                bufWriter.Write((ushort)frame.PixelHeight);
                totalHeight += (ushort)frame.PixelHeight;
                frameId++;
            }

            // Define variable count (must be exactly the same as 'variableCount')
            bufWriter.Write((ushort)variableCount);

            // Write app graphic variables
            bufWriter.Write(GetId32(VARIABLE_NUM_FRAMES));
            // Each variable is a 32-bit key from GetId32 followed by a 32-bit value. The seven
            // fixed variables come first, in this order, and the optional ones follow.
            bufWriter.Write(frames.Count);
            bufWriter.Write(GetId32(VARIABLE_FRAME_DELAY));
            bufWriter.Write((int)frameDelay);
            bufWriter.Write(GetId32(VARIABLE_CONTENT_REFRESH_OPTION));
            bufWriter.Write(refresh);
            bufWriter.Write(GetId32(VARIABLE_HORIZONTAL_ALIGNMENT));
            bufWriter.Write((int)horzAlignment);
            bufWriter.Write(GetId32(VARIABLE_VERTICAL_ALIGNMENT));
            bufWriter.Write((int)vertAlignment);
            bufWriter.Write(GetId32(VARIABLE_APPGRAPHIC_AT_TOP));
            // The at-top and frame-advance flags are always written as 1.
            bufWriter.Write(1);
            bufWriter.Write(GetId32(VARIABLE_APPGRAPHIC_FRAME_ADVANCE_GESTURE));
            bufWriter.Write(1);
            if (transparency == GraphicTransparency.UseTransparency)
            {
                bufWriter.Write(GetId32(VARIABLE_GRAPHIC_TRANSPARENCY));
                bufWriter.Write(1);
            }
            if (drawScale != DrawScale.Scale1X)
            {
                bufWriter.Write(GetId32(VARIABLE_IMAGE_DRAW_SCALE));
                bufWriter.Write((int)drawScale);
                bufWriter.Write(GetId32(VARIABLE_SCALED_IMAGE_DRAW_PATTERN));
                bufWriter.Write((int)drawPattern);
            }

            // Flush pushes the writer's data into the stream. The stream is returned positioned at
            // its end, and callers read it through GetBuffer and Length.
            bufWriter.Flush();
            return buf;
        }

        /// <summary>
        /// Create stream buffer with graphics
        /// </summary>
        /// <param name="frames">Image frames to be displayed</param>
        /// <param name="frameDelay">Changing period of background image frames in milli seconds. 0 for one time drawing</param>
        /// <param name="transparency">Transparency</param>
        /// <param name="horzAlignment">Horizontal image alignment</param>
        /// <param name="vertAlignment">Vertical image alignment</param>
        /// <param name="refresh">Refresh policy (display refreshing option)</param>
        /// <param name="drawScale">Draw scale</param>
        /// <param name="drawPattern">Draw pattern for scaled image</param>
        /// <returns>Buffer of graphic data to be used as filedata for PRT API</returns>
        private static MemoryStream CreateGfxBuffer(StandbyScreenImageSet frames, uint frameDelay, GraphicTransparency transparency = GraphicTransparency.NoTransparency, HorizontalAlignment horzAlignment = HorizontalAlignment.AlignmentCenter, VerticalAlignment vertAlignment = VerticalAlignment.AlignmentCenter, int refresh = 0, DrawScale drawScale = DrawScale.Scale1X, ScaledImageDrawPattern drawPattern = ScaledImageDrawPattern.SinglePixel)
        {
            // Uses the same layout as the bitmap encoder, but the set supplies its total size, its
            // bit depth and frame data that is already packed. Frame ids also separate normal
            // frames from minimized ones.
            int bitsPerPixel = 0;
            if (frames.Bpp == BitDepth.Depth3BPP)
                bitsPerPixel = 4;   // 4 = Power(2, 4-1) = 8 colots
            else
                bitsPerPixel = 1;   // 1 = Power(2, 1-1) = 1 color (=2 colors)

            int paletteSize = (1 << bitsPerPixel);   // 1 bit = 2 colors (16 colors not supported in PRT API)
            // The stride comes from the set's total width, using the same 32-bit rounding as the
            // bitmap encoder.
            int dataWidth = ((int)frames.TotalWidth * bitsPerPixel + 31) & ~31;   // Aligned to 32 bits
            dataWidth = (dataWidth >> 3);   // dataWidth in bytes now (4 bytes = 32 bit)

            // Add up optional graphic commands, also there are 9 variables always present
            // (frame count, frame delay, minimized frame count, minimized frame delay, content refresh option, horizontal and vertical alignment, app graphic at top, frame advance gesture)
            int variableCount = 9;
            // Nine variables are always present here, two more than in the bitmap encoder because
            // of the minimized frame count and delay.
            if (transparency == GraphicTransparency.UseTransparency)
                variableCount++;
            if (drawScale != DrawScale.Scale1X)
                variableCount += 2;

            // Each variable (identifier 4 bytes + payload 4 bytes) takes 8 bytes
            int bufSize = 5 + (paletteSize * 3) + (dataWidth * (int)frames.TotalHeight) + 2 + 2 + (frames.Frames.Count * 12) + 2 + (variableCount * 8);

            // Init final buffer stream
            MemoryStream buf = new MemoryStream(bufSize);
            // The capacity counts the set's total height, each frame's 12-byte record and the
            // variables.
            BinaryWriter bufWriter = new BinaryWriter(buf);

            // 5 bytes of header (width 2 bytes, frame height 2 bytes, bits per pixel 1 byte)
            bufWriter.Write((ushort)frames.TotalWidth);
            // Both header sizes come from the set rather than from measuring frames.
            bufWriter.Write((ushort)frames.TotalHeight);
            bufWriter.Write((byte)bitsPerPixel);

            // Write palette
            if (frames.Bpp == BitDepth.Depth1BPP)
            {
                for (int i = 0; i < paletteSize; i++)
                {
                    bufWriter.Write(_palette[i].r);
                    bufWriter.Write(_palette[i].g);
                    bufWriter.Write(_palette[i].b);
                }
            }
            else
            {
                for (int i = 0; i < _palette.Length; i++)
                {
                    bufWriter.Write(_palette[i].r);
                    bufWriter.Write(_palette[i].g);
                    bufWriter.Write(_palette[i].b);
                }
                // Each color needs to be written 8 times in 3 bit mode
                // (to support our most common method of converting color to grayscale)
                for (int i = 0; i < 8; i++)
                {
                    bufWriter.Write((byte)0);
                    bufWriter.Write((byte)0);
                    bufWriter.Write((byte)0);
                }
                paletteSize = 8;
            }

            // Write data
            foreach (KeyValuePair<StandbyScreenImageSet.FrameType, StandbyScreenImage> frame in frames.Frames)
                bufWriter.Write(frame.Value.FrameData.Value, 0, (int)frame.Value.FrameData.Key);

            // Image and frame identifiers are from 0
            bufWriter.Write((ushort)0);
            // The frame data above is copied as stored, FrameData.Key bytes from each
            // FrameData.Value in the set's order. The count written here includes both normal and
            // minimized frames.
            bufWriter.Write((ushort)frames.Frames.Count);

            // Normal frames are numbered 0, 1, 2, …, and minimized frames 1000, 1001, … from
            // MINIMIZED_FRAMES_ID_START. Each counter ends as the number of frames of its kind.
            ushort mainFrameId = 0;
            ushort minimizedFrameId = 0;

            // Define frame info data
            ushort totalHeight = 0;
            for (int i = 0; i < frames.Frames.Count; i++)
            {
                StandbyScreenImage frame = frames.Frames[i].Value;
                uint finalFrameId = 0;

                // Records follow the same order as the data, so totalHeight gives each frame's
                // offset. A 40x20 normal frame followed by a 20x10 minimized one gets ids 0 and
                // 1000 at offsets 0 and 20.
                if (frames.Frames[i].Key == StandbyScreenImageSet.FrameType.Normal)
                    finalFrameId = mainFrameId++;
                else
                    finalFrameId = MINIMIZED_FRAMES_ID_START + minimizedFrameId++;

                bufWriter.Write(finalFrameId);
                bufWriter.Write((ushort)0);
                bufWriter.Write(totalHeight);
                bufWriter.Write((ushort)frame.Width);
                bufWriter.Write((ushort)frame.Height);
                totalHeight += (ushort)frame.Height;
            }

            // Define variable count (must be exactly the same as 'variableCount')
            bufWriter.Write((ushort)variableCount);

            // Write app graphic variables
            bufWriter.Write(GetId32(VARIABLE_NUM_FRAMES));
            // NuFr carries only the normal frame count here, and NuMF below carries the minimized
            // count.
            bufWriter.Write((int)mainFrameId);
            bufWriter.Write(GetId32(VARIABLE_FRAME_DELAY));
            bufWriter.Write((int)frameDelay);
            bufWriter.Write(GetId32(VARIABLE_NUM_MINIMIZED_FRAMES));
            bufWriter.Write((int)minimizedFrameId);
            bufWriter.Write(GetId32(VARIABLE_MINIMIZED_FRAME_DELAY));
            // The minimized frame delay is always written as 1.
            bufWriter.Write(1);
            bufWriter.Write(GetId32(VARIABLE_CONTENT_REFRESH_OPTION));
            bufWriter.Write(refresh);
            bufWriter.Write(GetId32(VARIABLE_HORIZONTAL_ALIGNMENT));
            bufWriter.Write((int)horzAlignment);
            bufWriter.Write(GetId32(VARIABLE_VERTICAL_ALIGNMENT));
            bufWriter.Write((int)vertAlignment);
            bufWriter.Write(GetId32(VARIABLE_APPGRAPHIC_AT_TOP));
            bufWriter.Write(1);
            bufWriter.Write(GetId32(VARIABLE_APPGRAPHIC_FRAME_ADVANCE_GESTURE));
            bufWriter.Write(1);
            if (transparency == GraphicTransparency.UseTransparency)
            {
                bufWriter.Write(GetId32(VARIABLE_GRAPHIC_TRANSPARENCY));
                bufWriter.Write(1);
            }
            if (drawScale != DrawScale.Scale1X)
            {
                bufWriter.Write(GetId32(VARIABLE_IMAGE_DRAW_SCALE));
                bufWriter.Write((int)drawScale);
                bufWriter.Write(GetId32(VARIABLE_SCALED_IMAGE_DRAW_PATTERN));
                bufWriter.Write((int)drawPattern);
            }

            bufWriter.Flush();
            return buf;
        }

        /// <summary>
        /// Quatizes a color by using fixed 8 color - NOTE: Does not ignore Alpha channel
        /// </summary>
        /// <param name="a">Alpha component (0..255)</param>
        /// <param name="r">Red component (0..255)</param>
        /// <param name="g">Green component (0..255)</param>
        /// <param name="b">Blue component (0..255)</param>
        /// <param name="bitDepth">Bit depth, ColorDepth1Bit or ColorDepth3Bit</param>
        /// <param name="conversionThreshold">threshold value for computing color index (0..255)</param>
        /// <returns>color (8 colors)</returns>
        internal static int QuantizePixel(byte a, byte r, byte g, byte b, BitDepth bitDepth, byte conversionThreshold)
        {
            // Alpha under 128 always yields index 0, black, whatever the color and depth.
            if (a < 128)
                return 0;

            int result = 0;
            if (bitDepth == BitDepth.Depth1BPP)
            {
                // In 1-bit mode the average of R, G and B is compared with the threshold, and
                // above it gives 1, white. The sum is computed in uint, so up to 765 fits. For
                // example, (200, 100, 60) averages 120 and stays black at threshold 127.
                if (((uint)r + (uint)g + (uint)b) / 3 > conversionThreshold)
                    result = 1;
            }
            else
            {
                // In 3-bit mode each channel is thresholded on its own, and the on/off pattern
                // picks the index: all three give 1 white, R+G 5 yellow, R+B 7 magenta, R alone 2
                // red, G+B 6 cyan, G alone 3 green, B alone 4 blue, none 0 black. For example,
                // (200, 50, 200) at threshold 127 gives 7.
                if (r > conversionThreshold)
                {
                    if (g > conversionThreshold && b > conversionThreshold)
                        result = 1;
                    else if (g > conversionThreshold)
                        result = 5;
                    else if (b > conversionThreshold)
                        result = 7;
                    else
                        result = 2;
                }
                else if (g > conversionThreshold)
                {
                    if (b > conversionThreshold)
                        result = 6;
                    else
                        result = 3;
                }
                else if (b > conversionThreshold)
                    result = 4;
            }
            return result;
        }

        // Auxiliary method for converting unsigned int (32 bit pixel) to individual bytes
        private static void GetPixel(WriteableBitmap image, int offset, out byte a, out byte r, out byte g, out byte b)
        {
            // Pixels are stored as 32-bit ARGB ints, and shifting and masking splits them.
            // 0xFF336699 gives a 255, r 0x33, g 0x66, b 0x99.
            int pixel = image.Pixels[offset];
            a = (byte)((pixel >> 24) & 0xFF);
            r = (byte)((pixel >> 16) & 0xFF);
            g = (byte)((pixel >> 8) & 0xFF);
            b = (byte)(pixel & 0xFF);
        }

        // Auxiliary method for limiting an integer value to byte boundaries (0..255)
        private static byte LimitByte(int toByte)
        {
            // Clamps rather than wraps: -20 gives 0 and 300 gives 255.
            if (toByte < 0)
                return 0;
            if (toByte > 0xFF)
                return 0xFF;
            return (byte)toByte;
        }

        // Auxiliary method for converting string identifier to unsigned int
        private static uint GetId32(string id)
        {
            // A null id gives key 0.
            if (id == null)
                return 0;
            byte[] bytes = new byte[4];
            // Characters are placed in reverse order, so on a little-endian machine the first
            // character lands in the most significant byte: NuFr becomes 'N'<<24 | 'u'<<16 |
            // 'F'<<8 | 'r'. Only the first four characters count, shorter strings are zero-filled
            // in the low bytes, and each char is cut to its low 8 bits.
            for (int i = 0; i < 4; i++)
            {
                if (id.Length > (3 - i))
                    bytes[i] = (byte)(id[3 - i]);
                else
                    bytes[i] = 0;
            }
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
