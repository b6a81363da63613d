// Stand-in: the standby-screen service's native interface (StandbyScreenPRT), a device service kept in
// the phone state under Software\PhoneStub\StandbyScreenInterface (values: stubs/README.md). ElneVo
// compiles it, as its structs carry ElneVo's enums. Win32 codes: 0 done, 2/3 absent, 5 access denied,
// 13 invalid data, 21 standby screen off, 223 too large, 1244 not a provider, 1702 stale RPC binding
// (none bound, or the value "Generation" changed since InitializeRPC: the service restarted).
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using ElneVo;
using PhoneStub;

namespace StandbyScreenPRT
{
    public enum PanelType
    {
        Unknown,
        LCD,
        OLED
    }

    public struct PanelProperties
    {
        public uint DisplayPanelWidthPixels, DisplayPanelHeightPixels, DisplayPanelWidthMm, DisplayPanelHeightMm;
        public DisplayMode DisplayPanelMode;
        public ElneVo.PanelType DisplayPanelType;
    }

    public struct LockScreenSettings
    {
        public string BackgroundProvider, BackgroundPath;
        public bool DetailedStatusSet, QuickStatus1Set, QuickStatus2Set, QuickStatus3Set, QuickStatus4Set, QuickStatus5Set;
    }

    public struct LockScreenSnapshot
    {
        public LockScreenLayout layout;
        public string alarmIconURI, drivingModeIconURI;
        public uint detailedTextCount;
        public string detailedText1, detailedText2, detailedText3;
        public uint badgeCount;
        public string badge1IconURI, badge1Value, badge2IconURI, badge2Value, badge3IconURI, badge3Value, badge4IconURI, badge4Value, badge5IconURI, badge5Value;
    }

    public struct StandbyScreenSettings
    {
        public StandbyScreenMode mode;
        public NightMode nightMode;
        public int nightModeStartHour, nightModeStartMinute, nightModeEndHour, nightModeEndMinute;
        public int switchOffTimeout, batterySaverSwitchOffTimeout, drawElements;
        public bool alwaysOnInCharger, showDetailedAppStatus, switchOffInNightMode;
        public int appGraphicMinimizeTimeout, lockScreenBackgroundConversionOptions;
        public uint nightModeCustomColor, clockAndIndicatorsCustomColor;
    }

    public sealed class StandbyScreenInterface
    {
        private const string Key = @"Software\PhoneStub\StandbyScreenInterface";
        private const string OverrideId = "OVERRIDE-APPG-RAPH-ICOV-ERRIDEAPPGFX";
        private const uint Done = 0, FileNotFound = 2, PathNotFound = 3, AccessDenied = 5, InvalidData = 13, NotReady = 21, TooLarge = 223, NotAProvider = 1244, InvalidBinding = 1702;
        private static readonly string[] Shown = { "Data", "ShowPeriod", "Persist" };

        private int? _binding;

        private static bool Flag(string name)
        {
            return (PhoneState.GetDword(Key, name) ?? 0) != 0;
        }

        private bool Bound
        {
            get { return _binding != null && _binding == (PhoneState.GetDword(Key, "Generation") ?? 0); }
        }

        // String results have no code: a stale binding throws.
        private void Need()
        {
            if (!Bound)
                throw new InvalidOperationException("The RPC binding is invalid (1702)");
        }

        private uint State()
        {
            return !Bound ? InvalidBinding : !Flag("Active") ? NotReady : Done;
        }

        public uint IsStandbyScreenAvailable(out bool available, out bool appGraphic, out bool backgroundGraphic, out bool backgroundSync)
        {
            available = Flag("Available");
            appGraphic = Flag("AppGraphicEnabled");
            backgroundGraphic = Flag("BackgroundGraphicEnabled");
            backgroundSync = Flag("BackgroundSyncEnabled");
            return Done;
        }

        public uint InitializeRPC()
        {
            _binding = PhoneState.GetDword(Key, "Generation") ?? 0;
            return Done;
        }

        public uint DeinitializeRPC()
        {
            _binding = null;
            return Done;
        }

        public uint GetAPIVersion(out uint version)
        {
            version = 0;
            int? value = PhoneState.GetDword(Key, "APIVersion");
            if (!Bound)
                return InvalidBinding;
            if (value == null)
                return FileNotFound;
            version = (uint)value;
            return Done;
        }

        public string GetServiceVersion()
        {
            Need();
            return PhoneState.GetString(Key, "ServiceVersion");
        }

        public uint IsStandbyScreenActive(out bool active)
        {
            active = Bound && Flag("Active");
            return Bound ? Done : InvalidBinding;
        }

        public static uint GetPanelType(out PanelType type)
        {
            type = PanelType.Unknown;
            string value = PhoneState.GetString(Key + @"\PanelProperties", "DisplayPanelType");
            if (value == null)
                return FileNotFound;
            type = (PanelType)Enum.Parse(typeof(PanelType), value, true);
            return Done;
        }

        public uint GetPanelProperties(out PanelProperties properties)
        {
            properties = default(PanelProperties);
            return Bound ? Read("PanelProperties", out properties) : InvalidBinding;
        }

        public uint GetLockScreenSettings(out LockScreenSettings settings)
        {
            settings = default(LockScreenSettings);
            return Bound ? Read("LockScreenSettings", out settings) : InvalidBinding;
        }

        public uint GetLockScreenSnapshot(out LockScreenSnapshot snapshot)
        {
            snapshot = default(LockScreenSnapshot);
            return Bound ? Read("LockScreenSnapshot", out snapshot) : InvalidBinding;
        }

        public static uint GetStandbyScreenSettings(out StandbyScreenSettings settings)
        {
            return Read("Settings", out settings);
        }

        public static uint SetStandbyScreenSettings(StandbyScreenSettings settings)
        {
            foreach (FieldInfo field in typeof(StandbyScreenSettings).GetFields())
            {
                object value = field.GetValue(settings);
                PhoneState.Set(Key + @"\Settings", field.Name, value is Enum ? value.ToString() : value);
            }
            return Done;
        }

        // A struct from the values of Key\<name> named as its fields; enums by name or number.
        private static uint Read<T>(string name, out T value) where T : struct
        {
            string key = Key + "\\" + name;
            object boxed = default(T);
            value = default(T);
            if (!PhoneState.KeyExists(key))
                return FileNotFound;
            foreach (FieldInfo field in typeof(T).GetFields())
            {
                Type type = field.FieldType;
                string text = PhoneState.GetString(key, field.Name);
                if (text == null)
                    continue;
                if (type == typeof(string))
                    field.SetValue(boxed, text);
                else if (type.IsEnum)
                    field.SetValue(boxed, Enum.Parse(type, text, true));
                else if (type == typeof(bool))
                    field.SetValue(boxed, PhoneState.GetDword(key, field.Name) != 0);
                else if (type == typeof(uint))
                    field.SetValue(boxed, unchecked((uint)PhoneState.GetDword(key, field.Name).Value));
                else
                    field.SetValue(boxed, PhoneState.GetDword(key, field.Name).Value);
            }
            value = (T)boxed;
            return Done;
        }

        public uint GetMaxSystemGraphicSize(out uint width, out uint height)
        {
            return MaxSize("MaxSystemGraphic", out width, out height);
        }

        public uint GetMaxAppGraphicSize(out uint width, out uint height)
        {
            return MaxSize("MaxAppGraphic", out width, out height);
        }

        public uint GetMaxMinimizedAppGraphicSize(out uint width, out uint height)
        {
            return MaxSize("MaxMinimizedAppGraphic", out width, out height);
        }

        public uint GetMaxBackgroundGraphicSize(out uint width, out uint height)
        {
            return MaxSize("MaxBackgroundGraphic", out width, out height);
        }

        private uint MaxSize(string name, out uint width, out uint height)
        {
            int? w = PhoneState.GetDword(Key, name + "Width"), h = PhoneState.GetDword(Key, name + "Height");
            width = height = 0;
            if (State() != Done)
                return State();
            if (w == null || h == null)
                return FileNotFound;
            width = (uint)w;
            height = (uint)h;
            return Done;
        }

        public uint ClearSystemGraphic()
        {
            return Clear("SystemGraphic", null);
        }

        public uint SetSystemGraphic(byte[] data, long length, int showPeriod, bool persist)
        {
            return Store("SystemGraphic", null, data, length, showPeriod, persist);
        }

        public uint ClearAppGraphic(string guid)
        {
            return Clear("AppGraphic", guid);
        }

        public uint SetAppGraphic(byte[] data, long length, string guid, int showPeriod, bool persist)
        {
            return Store("AppGraphic", guid, data, length, showPeriod, persist);
        }

        public uint ClearBackgroundGraphic(string guid)
        {
            return Clear("BackgroundGraphic", guid);
        }

        public uint SetBackgroundGraphic(byte[] data, long length, string guid)
        {
            return Store("BackgroundGraphic", guid, data, length, null, null);
        }

        // Only the kind's current provider (or the app graphic override) may set or clear an app's graphic.
        private uint Access(string kind, string guid)
        {
            Guid current, caller;
            if (State() != Done || guid == null || guid == OverrideId)
                return State();
            return Guid.TryParse(PhoneState.GetString(Key, "Current" + kind + "Provider"), out current) && Guid.TryParse(guid, out caller) && current == caller ? Done : AccessDenied;
        }

        private uint Clear(string kind, string guid)
        {
            uint result = Access(kind, guid);
            if (result == Done)
                foreach (string name in Shown)
                    PhoneState.Delete(Key + "\\" + kind + (guid == null ? "" : "\\" + guid), name);
            return result;
        }

        // The last graphic given, kept at Key\<kind>[\<guid>]: "Data" (the buffer), "ShowPeriod", "Persist".
        private uint Store(string kind, string guid, byte[] data, long length, int? showPeriod, bool? persist)
        {
            uint result = Access(kind, guid);
            if (result == Done)
                result = Check(kind, data, length);
            if (result != Done)
                return result;
            string key = Key + "\\" + kind + (guid == null ? "" : "\\" + guid);
            PhoneState.Set(key, "Data", data.Take((int)length).ToArray());
            if (showPeriod != null)
                PhoneState.Set(key, "ShowPeriod", showPeriod.Value);
            if (persist != null)
                PhoneState.Set(key, "Persist", persist.Value);
            return Done;
        }

        // Reads the buffer's header (width, height, bits per pixel), palette, rows and frame table:
        // 13 where it is cut short, 223 where a frame (ids from 1000: minimized) passes the largest size.
        private static uint Check(string kind, byte[] data, long length)
        {
            if (data == null || length < 5 || length > data.Length || (data[4] != 1 && data[4] != 4))
                return InvalidData;
            int bpp = data[4];
            long table = 5 + 3 * (1 << bpp) + (long)((((BitConverter.ToUInt16(data, 0) * bpp) + 31) & ~31) >> 3) * BitConverter.ToUInt16(data, 2);
            if (length < table + 4 || length < table + 4 + 12 * BitConverter.ToUInt16(data, (int)table + 2) + 2)
                return InvalidData;
            for (int i = 0, count = BitConverter.ToUInt16(data, (int)table + 2); i < count; i++)
            {
                int frame = (int)table + 4 + 12 * i;
                string name = (BitConverter.ToUInt32(data, frame) >= 1000 ? "MaxMinimized" : "Max") + kind;
                int? w = PhoneState.GetDword(Key, name + "Width"), h = PhoneState.GetDword(Key, name + "Height");
                if (BitConverter.ToUInt16(data, frame + 8) > (w ?? int.MaxValue) || BitConverter.ToUInt16(data, frame + 10) > (h ?? int.MaxValue))
                    return TooLarge;
            }
            return Done;
        }

        public string GetCurrentAppGraphicProvider()
        {
            Need();
            return PhoneState.GetString(Key, "CurrentAppGraphicProvider");
        }

        public string GetCurrentBackgroundGraphicProvider()
        {
            Need();
            return PhoneState.GetString(Key, "CurrentBackgroundGraphicProvider");
        }

        public uint SetCurrentAppGraphicProvider(string guid)
        {
            return SetProvider("AppGraphic", guid);
        }

        public uint SetCurrentBackgroundGraphicProvider(string guid)
        {
            return SetProvider("BackgroundGraphic", guid);
        }

        // "" resets to the default provider (none); otherwise the app must be in the kind's provider list.
        private uint SetProvider(string kind, string guid)
        {
            if (!Bound)
                return InvalidBinding;
            if (guid.Length == 0)
                PhoneState.Delete(Key, "Current" + kind + "Provider");
            else if (!PhoneState.KeyExists(Key + "\\" + kind + "Providers\\" + guid))
                return NotAProvider;
            else
                PhoneState.Set(Key, "Current" + kind + "Provider", guid);
            return Done;
        }

        public string GetAppGraphicProviderList()
        {
            Need();
            return string.Concat(PhoneState.SubKeys(Key + @"\AppGraphicProviders").Select(guid => guid + ";"));
        }

        public string GetBackgroundGraphicProviderList()
        {
            Need();
            return string.Concat(PhoneState.SubKeys(Key + @"\BackgroundGraphicProviders").Select(guid => guid + ";"));
        }

        // A provider's file: the value named as the file type in its key of the provider list.
        internal uint GetProviderFile(ProviderFileType fileType, string guid, out byte[] buffer)
        {
            bool app = fileType == ProviderFileType.AppManifest || fileType == ProviderFileType.AppPreviewImage;
            string key = Key + (app ? @"\AppGraphicProviders\" : @"\BackgroundGraphicProviders\") + guid;
            object file = PhoneState.Get(key, fileType.ToString());
            buffer = null;
            if (!Bound)
                return InvalidBinding;
            if (!PhoneState.KeyExists(key))
                return PathNotFound;
            if (file == null)
                return FileNotFound;
            buffer = file as byte[] ?? Encoding.UTF8.GetBytes(PhoneState.GetString(key, fileType.ToString()));
            return Done;
        }
    }
}
