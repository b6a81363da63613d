/*
 * Builds the data for a regulatory and device information page: the release name and its colour,
 * identifier and version lists, country of origin, a label image and SAR values. Values come from
 * registry reads through CNrsRuntime, from small files that LoadDPPFile places in isolated
 * storage, from the app manifest, and from static methods found by reflection. The release info
 * properties are recomputed from the registry on every read. The lists, image, origin and SAR
 * values stay empty until their Load method runs, and that method then raises PropertyChanged so
 * bound views refresh. Theme resources of the running application choose between light and dark
 * greys and between image variants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Media.Imaging;
using Nokia.NPS;

using System.Xml;
using NrsRuntime;

namespace Regulatory
{
    /// <summary>
    /// No change notification is raised for the release info properties, so a binding reads them
    /// only when it first evaluates or re-queries. The list, image, origin and SAR properties are
    /// announced by their Load methods.
    /// </summary>
    public class NrsViewModel : INotifyPropertyChanged
    {
        const String CooFileName = "coo.txt";
        const String SarFileName = "sar.txt";
        /// <summary>
        /// Upper bound in bytes that ReadDPPFile decodes from a text file; anything past it is
        /// ignored. The image loader reads whole files and does not use this limit.
        /// </summary>
        const long MaxLengthDppFile = 4096;

        /// <summary>
        /// Registry key holding the release name, its hex colour and most of the build identifiers
        /// read by LoadIdList.
        /// </summary>
        private const String ReleaseInfoKey = @"Software\OEM\Nokia\Variant";
        private const String ReleaseInfoValue = "swid";
        private const String ReleaseInfoColor = "swid_hex";

        // Nokia SAR
        const String RegistryKeyNokiaSar = @"Software\OEM\Nokia\SAR";
        /// <summary>
        /// DWORD that must equal 1 before SAR_Available can become true.
        /// </summary>
        const String ValueDwordShowsar = "ShowSAR";
        const String ValueStrMaxsaricnirp = "MaxSARICNIRP";
        const String ValueStrMaxsarindia = "MaxSARIndia";

        public System.Windows.Visibility ReleaseInfoVisibility
        {
            get
            {
                NrsRuntime.CNrsRuntime oCRuntime = new NrsRuntime.CNrsRuntime();

                string sReleaseInfo = String.Empty;
                // The element is visible only when the registry release value exists and is not
                // blank after trimming. A missing value leaves the empty default and collapses it.
                if (oCRuntime.FindRegStringValue(ReleaseInfoKey, ReleaseInfoValue))
                    sReleaseInfo = oCRuntime.GetRegStringValue(ReleaseInfoKey, ReleaseInfoValue).Trim();

                if (String.IsNullOrWhiteSpace(sReleaseInfo))
                    return System.Windows.Visibility.Collapsed;
                else
                    return System.Windows.Visibility.Visible;
            }
        }


        public System.Windows.Media.SolidColorBrush ReleaseInfoHeaderBrush
        {
            get
            {
                // The grey level is 0x66 on the light theme and 0x99 on the dark one. The brush is
                // always fully opaque, with equal R, G and B.
                byte nGreyValue = (byte)(UsesLightTheme ? 0x66 : 0x99);
                return new SolidColorBrush(Color.FromArgb(0xFF, nGreyValue, nGreyValue, nGreyValue));
            }
        }

        /// <summary>
        /// Accepts only "#" followed by exactly six hex digits, after surrounding whitespace is
        /// trimmed. For example, " #00A0E0 " gives R 0x00, G 0xA0 and B 0xE0, with alpha forced to
        /// 0xFF. "#FFF", "00A0E0" or an eight-digit form return null.
        /// </summary>
        private System.Windows.Media.Color? ColorFromHex(String hexColor)
        {
            if (String.IsNullOrWhiteSpace(hexColor))
                return null;

            Regex hexMatchPattern = new Regex("^[#][0-9A-Fa-f]{6}$");
            hexColor = hexColor.Trim();

            if (hexMatchPattern.IsMatch(hexColor.Trim()))
            {
                // Hex MSB means byte R
                byte nR = Byte.Parse(hexColor.Substring(1, 2), NumberStyles.HexNumber);
                // Offsets 1, 3 and 5 are in range because the pattern guarantees exactly seven
                // characters after trimming.
                byte nG = Byte.Parse(hexColor.Substring(3, 2), NumberStyles.HexNumber);
                byte nB = Byte.Parse(hexColor.Substring(5, 2), NumberStyles.HexNumber);

                return Color.FromArgb(0xFF, nR, nG, nB);
            }
            else
                return null;
        }

        public System.String ReleaseInfoTextValue
        {
            get
            {
                // The name is chosen in priority order. The registry release value is the default.
                // The firmware check for the two hardware variants replaces it with a fixed name.
                // Otherwise, when the preview flag is off, a mapping found for the running OS
                // version replaces it.
                string sReleaseInfo = string.Empty;
                NrsRuntime.CNrsRuntime nrsRunTime = new NrsRuntime.CNrsRuntime();
                if (nrsRunTime.FindRegStringValue(ReleaseInfoKey, ReleaseInfoValue))
                {
                    sReleaseInfo = nrsRunTime.GetRegStringValue(ReleaseInfoKey, ReleaseInfoValue);
                }

                // Show Cyan on PR15 phones
                bool devOsPreviewEnabled = IsDevOSPreviewEnable(nrsRunTime);
                if (IsMartiniPr15Device(nrsRunTime))
                {
                    sReleaseInfo = "Cyan";
                }
                // Get device and SW version info
                else if (!devOsPreviewEnabled)
                {
                    // Get the version to decide the color
                    Version sysVer = Environment.OSVersion.Version;
                    // A null mapping, meaning the version is not in the table, keeps the registry
                    // value.
                    AkMapping akmapping = AkMappingTable.GetAkMappingForAkVersion(sysVer);

                    if (akmapping != null)
                    {
                        sReleaseInfo = akmapping.Name;
                    }
                }

                // A blank or missing name gives an empty string rather than the prefix alone, so
                // the caller can hide the text.
                return (String.IsNullOrWhiteSpace(sReleaseInfo) ? string.Empty : @"Lumia " + sReleaseInfo);
            }
        }

        // Returns true if the device hardware variant is RM-1045 (Martini) or RM-1087 (Stadium) and the firmware startswith "02061.00066.14353.31".
        private static bool IsMartiniPr15Device(NrsRuntime.CNrsRuntime nrsPrt)
        {
            // Starts false, so a missing hardware variant, a missing firmware value or any other
            // variant yields false.
            bool isMartiniPr15Device = false;
            string sHardwareVariant = string.Empty;
            const String ValueStrPhoneHardwareVariant = "PhoneHardwareVariant";
            const String ValueStrPhoneFirmwareRevision = "PhoneFirmwareRevision";
            const String DeviceManufacturerNameAltKey = @"System\Platform\DeviceTargetingInfo";

            // The phonefirmwarerevision and phonehardwarevariant values are located under the following registry keys:
            // HKEY_LOCAL_MACHINE\\System\\Platform\\DeviceTargetingInfo\"PhoneFirmwareRevision"
            // HKEY_LOCAL_MACHINE\\System\\Platform\\DeviceTargetingInfo\"PhoneHardwareVariant"

            if (nrsPrt.FindRegStringValue(DeviceManufacturerNameAltKey, ValueStrPhoneHardwareVariant))
            {
                sHardwareVariant = nrsPrt.GetRegStringValue(DeviceManufacturerNameAltKey, ValueStrPhoneHardwareVariant);
            }

            // Only check device firmware if the device is RM-1045 or RM-1087
            if (string.Equals(sHardwareVariant, "RM-1045", StringComparison.OrdinalIgnoreCase) || string.Equals(sHardwareVariant, "RM-1087", StringComparison.OrdinalIgnoreCase))
            {
                if (nrsPrt.FindRegStringValue(DeviceManufacturerNameAltKey, ValueStrPhoneFirmwareRevision))
                {
                    string firmwarever = nrsPrt.GetRegStringValue(DeviceManufacturerNameAltKey, ValueStrPhoneFirmwareRevision);

                    // The firmware value is trimmed before the case-insensitive prefix match, so
                    // leading spaces do not prevent a match.
                    if (!String.IsNullOrWhiteSpace(firmwarever) && firmwarever.Trim().StartsWith("02061.00066.14353.31", StringComparison.OrdinalIgnoreCase))
                    {
                        isMartiniPr15Device = true;
                    }
                }
            }

            return isMartiniPr15Device;
        }

        public System.Windows.Media.SolidColorBrush ReleaseInfoTextBrush
        {
            get
            {
                // The colour is decided in layers. A valid hex value from the registry comes
                // first. The fixed cyan for the matched devices overrides it; otherwise, when
                // preview is off, a mapping colour for the OS version overrides it. With none of
                // these, the theme foreground brush is returned.
                Color? ColorAK = null;
                NrsRuntime.CNrsRuntime nrsPrt = new NrsRuntime.CNrsRuntime();

                // Check if Dev OS is preview enabled
                bool devOsPreviewEnabled = IsDevOSPreviewEnable(nrsPrt);

                // Check AK color from the registry
                string sReleaseInfoColor = String.Empty;

                if (nrsPrt.FindRegStringValue(ReleaseInfoKey, ReleaseInfoColor))
                {
                    sReleaseInfoColor = nrsPrt.GetRegStringValue(ReleaseInfoKey, ReleaseInfoColor);
                }

                // Check and set AK color
                Color? regBasedColor = ColorFromHex(sReleaseInfoColor);
                if (regBasedColor != null)
                {
                    // Copies every channel of the parsed colour, alpha included; ColorFromHex
                    // always sets alpha to 0xFF.
                    ColorAK = new Color { A = regBasedColor.Value.A, R = regBasedColor.Value.R, G = regBasedColor.Value.G, B = regBasedColor.Value.B };
                }

                // Make Martini PR15 Cyan even thought the color codes say something else
                bool martiniPr15Device = IsMartiniPr15Device(nrsPrt);
                if (martiniPr15Device)
                {
                    // Opaque cyan: full green and blue, no red.
                    ColorAK = new Color { A = 0xFF, R = 0x00, G = 0xFF, B = 0xFF };
                }
                // Only use AK version to decide the name if the Dev OS preview is disable
                else if (!devOsPreviewEnabled)
                {
                    // Get the version to decide the color
                    Version sysVer = Environment.OSVersion.Version;
                    AkMapping akmapping = AkMappingTable.GetAkMappingForAkVersion(sysVer);

                    if (akmapping != null)
                    {
                        ColorAK = akmapping.Color;
                    }
                }

                // When no colour was chosen, the resource lookup is cast with as, so a resource of
                // another type gives a null brush rather than an exception.
                if (ColorAK != null)
                {
                    return new SolidColorBrush((Color)ColorAK);
                }
                else
                    return Application.Current.Resources["PhoneForegroundBrush"] as System.Windows.Media.SolidColorBrush;
            }
        }

        private List<InfoListItem> _obaList = null;
        public List<InfoListItem> OBAInfoList
        {
            get
            {
                // Each read returns a new list sorted by ItemName. It returns null when nothing
                // was loaded or the list is empty, so the view never gets an empty list.
                return _obaList != null && _obaList.Count > 0 ? _obaList.OrderBy(i => i.ItemName).ToList() : null;
            }
            private set
            {
                _obaList = value; NotifyPropertyChanged("OBAInfoList");
            }
        }

        public System.Windows.Visibility OBAListVisibility
        {
            get
            {
                return (_obaList != null && _obaList.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch. It first adds the name and version pairs reported by
        /// ObaFrameworkAgent, then one entry for each extra type that reports itself as shown.
        /// </summary>
        public void LoadOBAList()
        {
            _obaList = new List<InfoListItem>();
            obaframework.ObaFrameworkAgent obaAgent = new obaframework.ObaFrameworkAgent();

            foreach (var pair in obaAgent.ObaVersions())
            {
                // Keys and values are trimmed before display, so surrounding whitespace in the
                // reported versions never reaches the view.
                _obaList.Add(new InfoListItem { ItemName = pair.Key.Trim(), ItemValue = pair.Value.Trim() });
            }

            BindingFlags invokeFlags;
            List<Type> types = new List<Type>();
            types.Add(typeof(MPG));
            //Add FUE
            types.Add(typeof(Nokia.FUE.Pages.ConsentPage));
            // Add SIM unlock
            types.Add(typeof(Nokia.SimUnlock.SimUnlockVersionProvider));
            foreach (Type type in types)
            {
                // InvokeMethod with a null target and null arguments calls a public static
                // parameterless method by name. Shown must return a bool, and Name and Version
                // must return strings, or the casts fail.
                invokeFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod;
                // A type lacking one of these methods throws MissingMethodException. That
                // exception is caught, so the type is skipped and the remaining types are still
                // checked. Other exceptions are not caught here.
                try
                {
                    if ((bool)type.InvokeMember("Shown", invokeFlags, null, null, null))
                    {
                        string s_Name = (string)type.InvokeMember("Name", invokeFlags, null, null, null);
                        string s_Version = (string)type.InvokeMember("Version", invokeFlags, null, null, null);
                        _obaList.Add(new InfoListItem { ItemName = s_Name.Trim(), ItemValue = s_Version.Trim() });
                    }
                }
                catch (MissingMethodException) { }
            }

            // The list is assigned through the field, not the setter, so both notifications are
            // raised explicitly once the whole list is built.
            NotifyPropertyChanged("OBAInfoList");
            NotifyPropertyChanged("OBAListVisibility");
        }

        private List<CustomConfigurationListItem> _customConfigList = null;
        public List<CustomConfigurationListItem> CustomConfigInfoList
        {
            get
            {
                return _customConfigList;
            }
            private set
            {
                _customConfigList = value; NotifyPropertyChanged("CustomConfigInfoList");
            }
        }

        public System.Windows.Visibility CustomConfigInfoListVisibility
        {
            get
            {
                return (_customConfigList != null && _customConfigList.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// names and values are parallel lists, as are keynames and keyvalues. values and keyvalues
        /// must be at least as long as their partners, or ElementAt throws. Each name yields one
        /// item, in names order. When the name also appears in keynames, the first matching
        /// position supplies KeyValue; otherwise KeyValue stays unset. For example, names ["A","B"]
        /// with keynames ["B"] and keyvalues ["x"] gives A without a key value and B with "x".
        /// </summary>
        public void LoadCustomConfigInfoList(List<string> names, List<string> values, List<string> keynames, List<string> keyvalues)
        {
            _customConfigList = new List<CustomConfigurationListItem>();
            for (int i = 0; i < names.Count; i++)
            {
                int pos = keynames.IndexOf(names.ElementAt(i));
                if (pos >= 0)
                {
                    _customConfigList.Add(new CustomConfigurationListItem
                    {
                        ConfigName = names.ElementAt(i),
                        ConfigValue = values.ElementAt(i),
                        KeyValue = keyvalues.ElementAt(pos)
                    });
                }
                else
                {
                    _customConfigList.Add(new CustomConfigurationListItem
                    {
                        ConfigName = names.ElementAt(i),
                        ConfigValue = values.ElementAt(i),
                    });
                }
            }
            // The field was written directly, so both the list and its visibility are announced
            // here after the loop.
            NotifyPropertyChanged("CustomConfigInfoList");
            NotifyPropertyChanged("CustomConfigInfoListVisibility");
        }

        private List<InfoListItem> _idList = null;
        public List<InfoListItem> IdInfoList
        {
            get
            {
                return _idList;
            }
            private set
            {
                _idList = value; NotifyPropertyChanged("IdInfoList");
            }
        }

        public System.Windows.Visibility IdListVisibility
        {
            get
            {
                return (_idList != null && _idList.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// One identifier lookup: the display name, the primary registry key, an alternate key
        /// tried when the primary gives no valid value, and the value name read under either key.
        /// </summary>
        private struct IdInfoItem
        {
            public string Name { get; set; }
            public string RegKey { get; set; }
            public string AltKey { get; set; }
            public string RegName { get; set; }
        }

        /// <summary>
        /// Device targeting key. It is the alternate location for the manufacturer and operator
        /// names and also holds the preview flag.
        /// </summary>
        const String DeviceManufacturerNameAltKey = @"System\Platform\DeviceTargetingInfo";
        /// <summary>
        /// Rebuilds the list on every call, in a fixed order. RAM comes first, then the registry
        /// identifiers that produced a valid value, then the application version, and last the
        /// build creation date when it exists and converts.
        /// </summary>
        public void LoadIdList()
        {
            NrsRuntime.CNrsRuntime nrsRunTime = new NrsRuntime.CNrsRuntime();
            _idList = new List<InfoListItem>();

            // If total memory is 0.5 or less make it 512MB - ref: NPMANAGER-1487
            List<IdInfoItem> idListReg = new List<IdInfoItem>();

            // GetTotalMemory is divided by 2^20. A quotient of 0.5 or less, zero included, is
            // shown as "512 MB". Anything else is rounded to a whole number and labelled GB. For
            // example, 1572864 gives 1.5, which Math.Round rounds to the even 2, so "2 GB";
            // 2621440 gives 2.5 and also "2 GB".
            double totalMemory = (nrsRunTime.GetTotalMemory() / 1048576.0);
            string ramString = string.Empty;
            if (totalMemory <= 0.5)
            {
                ramString = "512 MB";
            }
            else
            {
                ramString = Math.Round(totalMemory) + " GB";
            }

            _idList.Add(new InfoListItem { ItemName = "RAM", ItemValue = ramString });

            // There will be some RM values which cannot be fetched some times at cold start
            // Ref Bug: NPMANAGER-1427
            const String MLCLabelID = @"MLCLabel";
            const String PreloadedContentLabelID = @"PreloadedContentLabel";

            // The order of these entries is the display order of whichever identifiers end up
            // valid.
            idListReg.Add(new IdInfoItem { Name = "Manufacturer Name", RegKey = @"System\DeviceTargetingInfo", AltKey = DeviceManufacturerNameAltKey, RegName = "PhoneManufacturerModelName" });
            idListReg.Add(new IdInfoItem { Name = "Mobile Operator", RegKey = @"System\DeviceTargetingInfo", AltKey = DeviceManufacturerNameAltKey, RegName = "PhoneMobileOperatorName" });
            idListReg.Add(new IdInfoItem { Name = "Configuration ID", RegKey = ReleaseInfoKey, AltKey = String.Empty, RegName = "ConfigurationID" });
            idListReg.Add(new IdInfoItem { Name = "Core Build ID", RegKey = ReleaseInfoKey, AltKey = String.Empty, RegName = "LabelID" });
            idListReg.Add(new IdInfoItem { Name = "Build ID", RegKey = ReleaseInfoKey, AltKey = String.Empty, RegName = "BuildID" });
            idListReg.Add(new IdInfoItem { Name = "IMEI-SV", RegKey = ReleaseInfoKey, AltKey = String.Empty, RegName = "IMEISV" });
            idListReg.Add(new IdInfoItem { Name = "BSP Release", RegKey = ReleaseInfoKey, AltKey = String.Empty, RegName = "BSPRelease" });
            idListReg.Add(new IdInfoItem { Name = "Active Customer Configuration", RegKey = @"Software\OEM\Nokia\MultiVariant", AltKey = String.Empty, RegName = "CustomerVariantID" });
            idListReg.Add(new IdInfoItem { Name = "Master Configuration Label", RegKey = ReleaseInfoKey, AltKey = String.Empty, RegName = MLCLabelID });
            idListReg.Add(new IdInfoItem { Name = "Preloaded Content Label", RegKey = ReleaseInfoKey, AltKey = String.Empty, RegName = PreloadedContentLabelID });


            foreach (var elem in idListReg)
            {
                InfoListItem itemInfo = new InfoListItem();
                itemInfo.ItemName = elem.Name;
                itemInfo.ItemValue = String.Empty;

                // The primary key is read first. The alternate key is read only if the item is
                // still not valid, so a valid primary value is never replaced.
                if (!itemInfo.IsValid && nrsRunTime.FindRegStringValue(elem.RegKey, elem.RegName))
                {
                    itemInfo.ItemValue = nrsRunTime.GetRegStringValue(elem.RegKey, elem.RegName);
                }

                if (!itemInfo.IsValid && nrsRunTime.FindRegStringValue(elem.AltKey, elem.RegName))
                {
                    itemInfo.ItemValue = nrsRunTime.GetRegStringValue(elem.AltKey, elem.RegName);
                }

                // Identifiers that never became valid are dropped rather than shown empty.
                if (itemInfo.IsValid)
                {
                    _idList.Add(itemInfo);
                }
            }


            // Application Version
            _idList.Add(new InfoListItem { ItemName = "Application Version", ItemValue = ApplicationVersion });

            // Build Creation Date
            InfoListItem buildCreationDate = new InfoListItem();
            buildCreationDate.ItemName = "Build Creation Date";
            buildCreationDate.ItemValue = string.Empty;
            if (nrsRunTime.FindRegStringValue(ReleaseInfoKey, "BuildCreationDate"))
            {
                buildCreationDate.ItemValue = nrsRunTime.GetRegStringValue(ReleaseInfoKey, "BuildCreationDate");
            }

            // The conversion expects the stored value to begin with eight digits for year, month
            // and day. Short strings, non-digits or an impossible date throw, and the catch leaves
            // the item out instead of failing the whole load.
            if (buildCreationDate.IsValid)
            {
                try
                {
                    buildCreationDate.ItemValue = MakeRegionalConvertion(buildCreationDate.ItemValue);
                    _idList.Add(buildCreationDate);
                }
                catch
                { }
            }
            NotifyPropertyChanged("IdInfoList");
            NotifyPropertyChanged("IdListVisibility");
        }

        /// <summary>
        /// Read from the package manifest on every access, taking the Version attribute of the
        /// first App element. Any failure, such as a missing file or malformed XML, is written to
        /// debug output and the empty string is returned.
        /// </summary>
        public string ApplicationVersion
        {
            get
            {
                string result = string.Empty;
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    XmlResolver = new XmlXapResolver()
                };

                try
                {
                    using (var oXmlReader = XmlReader.Create("WMAppManifest.xml", settings))
                    {
                        oXmlReader.ReadToDescendant("App");
                        result = oXmlReader.GetAttribute("Version");
                    }
                }
                catch(Exception e)

                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }

                return result;
            }
        }

        /// <summary>
        /// Takes characters 0-3 as the year, 4-5 as the month and 6-7 as the day. It builds a
        /// DateTime and formats it with the "d" short date pattern of the current thread culture,
        /// so the same stored value displays differently per region. Characters after the eighth
        /// are ignored.
        /// </summary>
        string MakeRegionalConvertion(string date)
        {
            string year = date.Substring(0, 4);
            string month = date.Substring(4, 2);
            string day = date.Substring(6, 2);

            DateTime buildDate = new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));

            return buildDate.Date.ToString("d", Thread.CurrentThread.CurrentCulture);
        }

        #region cooInfo
        /// <summary>
        /// Empty until LoadCountryOfOriginInfo runs. These properties raise nothing on their own.
        /// </summary>
        private String _CountryOfOrigin = null;
        public String CountryOfOrigin
        {
            get => _CountryOfOrigin;
            private set => _CountryOfOrigin = value;
        }

        private System.Windows.Visibility _cooVisibility = System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CountryOfOriginVisibility
        {
            get => _cooVisibility;
            private set => _cooVisibility = value;
        }

        /// <summary>
        /// Only the first non-empty line of the file counts, trimmed. A name that exactly matches
        /// one of the listed countries, case-sensitively, gets text in French, Spanish, Portuguese
        /// or Indonesian for those two-letter UI languages, and English for any other.
        /// </summary>
        public void LoadCountryOfOriginInfo()
        {
            IsolatedStorageFile oIsoStore = IsolatedStorageFile.GetUserStoreForApplication();

            // Reset before reading, so a later call with a missing or blank file clears earlier
            // text and hides it.
            CountryOfOrigin = string.Empty;
            CountryOfOriginVisibility = System.Windows.Visibility.Collapsed;

            String[] lines = ReadDPPFile(CooFileName);

            String coo = (lines != null && lines.Length > 0) ? lines[0].Trim() : null;

            // Safety wrapper for empty file / lines[0]

            if (!String.IsNullOrWhiteSpace(coo))
            {
                // Two-letter ISO code of the UI culture, so regional variants of a language share
                // one text.
                String lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                if (coo.Equals("China"))
                {
                    if (lang.Equals(@"fr")) CountryOfOrigin = @"Fabriqué en Chine";
                    else if (lang.Equals(@"es")) CountryOfOrigin = @"Hecho en China";
                    else if (lang.Equals(@"pt")) CountryOfOrigin = @"Origem: China";
                    else if (lang.Equals(@"id")) CountryOfOrigin = @"Dibuat di China";
                    else CountryOfOrigin = "Made in China";
                }
                else if (coo.Equals("Korea"))
                {
                    if (lang.Equals(@"fr")) CountryOfOrigin = @"Fabriqué en Corée";
                    else if (lang.Equals(@"es")) CountryOfOrigin = @"Hecho en Korea";
                    else if (lang.Equals(@"pt")) CountryOfOrigin = @"Origem: Coréia";
                    else if (lang.Equals(@"id")) CountryOfOrigin = @"Dibuat di Korea";
                    else CountryOfOrigin = "Made in Korea";
                }
                else if (coo.Equals("Finland"))
                {
                    if (lang.Equals(@"fr")) CountryOfOrigin = @"Fabriqué en Finlande";
                    else if (lang.Equals(@"es")) CountryOfOrigin = @"Hecho en Finlandia";
                    else if (lang.Equals(@"pt")) CountryOfOrigin = @"Origem: Finlândia";
                    else if (lang.Equals(@"id")) CountryOfOrigin = @"Made in Finland";
                    else CountryOfOrigin = @"Made in Finland";
                }
                else if (coo.Equals("Hungary"))
                {
                    if (lang.Equals(@"fr")) CountryOfOrigin = @"Fabriqué en Hongrie";
                    else if (lang.Equals(@"es")) CountryOfOrigin = @"Hecho en Hungria";
                    else if (lang.Equals(@"pt")) CountryOfOrigin = @"Origem: Hungria";
                    else if (lang.Equals(@"id")) CountryOfOrigin = @"Made in Hungary";
                    else CountryOfOrigin = @"Made in Hungary";
                }
                else if (coo.Equals("India"))
                {
                    if (lang.Equals(@"fr")) CountryOfOrigin = @"Fabriqué en Inde";
                    else if (lang.Equals(@"es")) CountryOfOrigin = @"Hecho en India";
                    else if (lang.Equals(@"pt")) CountryOfOrigin = @"Origem: Índia";
                    else if (lang.Equals(@"id")) CountryOfOrigin = @"Dibuat di India";
                    else CountryOfOrigin = @"Made in India";
                }
                else if (coo.Equals("Mexico"))
                {
                    if (lang.Equals(@"fr")) CountryOfOrigin = @"Fabriqué en Mexique";
                    else if (lang.Equals(@"es")) CountryOfOrigin = @"Hecho en México";
                    else if (lang.Equals(@"pt")) CountryOfOrigin = @"Origem: México";
                    else if (lang.Equals(@"id")) CountryOfOrigin = @"Made in Mexico";
                    else CountryOfOrigin = @"Made in Mexico";
                }
                else if (coo.Equals("Brazil"))
                {
                    if (lang.Equals(@"fr")) CountryOfOrigin = @"Fabriqué en Brésil";
                    else if (lang.Equals(@"es")) CountryOfOrigin = @"Hecho en Brasil";
                    else if (lang.Equals(@"pt")) CountryOfOrigin = @"Origem: Brasil";
                    else if (lang.Equals(@"id")) CountryOfOrigin = @"Made in Brazil";
                    else CountryOfOrigin = @"Made in Brazil";
                }
                else
                {
                    // An unlisted name is shown exactly as written in the file, so the file can
                    // carry any text.
                    CountryOfOrigin = coo;
                }
                CountryOfOriginVisibility = (!String.IsNullOrWhiteSpace(CountryOfOrigin)) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }

            // The setters raise nothing, so both notifications come from here, even when nothing
            // was found.
            NotifyPropertyChanged("CountryOfOrigin");
            NotifyPropertyChanged("CountryOfOriginVisibility");
        }

        /// <summary>
        /// Makes sure a named file is present in isolated storage. With cleanup, any existing copy
        /// is deleted first so a fresh one is fetched. When the file is absent, NCopyFile is asked
        /// to supply it. The result is a fresh existence check, so a copy that did not appear
        /// yields false.
        /// </summary>
        private Boolean LoadDPPFile(String name, Boolean cleanup = false)
        {
            NrsRuntime.CNrsRuntime rt = new NrsRuntime.CNrsRuntime();
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();

            if (cleanup)
            {
                if (isoStore.FileExists(name))
                    isoStore.DeleteFile(name);
            }

            if (!isoStore.FileExists(name))
            {
                rt.NCopyFile(name);
            }

            return isoStore.FileExists(name);
        }


        private String[] ReadDPPFile(String name, Boolean cleanup = false)
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();

            if (LoadDPPFile(name, cleanup))
            {
                Stream stream = isoStore.OpenFile(name, FileMode.Open);

                // The int cast cannot overflow because the value never exceeds 4096.
                int len = (int)Math.Min(stream.Length, MaxLengthDppFile);
                byte[] bytes = new byte[len];

                stream.Read(bytes, 0, len);

                stream.Close();

                String BOM = "\ufeff";
                String text = Encoding.UTF8.GetString(bytes, 0, len).Replace(BOM, "").Replace("\r", "");

                return text.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region DPP Image
        private BitmapImage _dppImage = null;
        public BitmapImage DPPImageSource
        {
            get
            {
                return _dppImage;
            }
            private set
            {
                _dppImage = value; NotifyPropertyChanged("DPPImageSource");
            }
        }

        /// <summary>
        /// Derived from the field. No notification is raised for this property when the image
        /// changes, so bindings read it only when they evaluate.
        /// </summary>
        public bool DPPImage_Available
        {
            get
            {
                return (_dppImage != null);
            }
        }

        /// <summary>
        /// The theme picks the light or dark base name. Extensions are tried in the order .gif,
        /// .jpg, .png, each with cleanup so any stored copy is replaced, and the first file that
        /// becomes present fixes the name. If none appears, the name keeps no extension and the
        /// existence check below tests that bare name.
        /// </summary>
        public void LoadDPPImage()
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
            String origFileName = UsesLightTheme ? "imagelabel_light" : "imagelabel_dark";

            List<String> supported = new List<String>();
            supported.Add(@".gif"); supported.Add(@".jpg"); supported.Add(@".png");

            foreach (String ext in supported)
            {
                if (LoadDPPFile(origFileName + ext, true))
                {
                    origFileName = origFileName + ext;
                    break;
                }
            }

            if (isoStore.FileExists(origFileName))
            {
                byte[] bytes;
                // A read failure clears the image rather than keeping one from an earlier call.
                try
                {
                    var stream = isoStore.OpenFile(origFileName, FileMode.Open, FileAccess.Read);
                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    stream.Close();
                }
                catch (Exception)
                {
                    DPPImageSource = null;
                    return;
                }

                var image = new BitmapImage();
                // The whole file is buffered in memory first, so the isolated storage stream is
                // already closed before the image is decoded.
                image.SetSource(new MemoryStream(bytes));
                DPPImageSource = image;
            }
            else
            {
                DPPImageSource = null;
            }
        }
        #endregion

        #region SAR
        /// <summary>
        /// Set only by LoadSARInfo, and only when the matching value is non-empty; otherwise any
        /// earlier text stays.
        /// </summary>
        public String MaxSAR_ICNIRP
        {
            get;
            private set;
        }
        public String MaxSAR_India
        {
            get;
            private set;
        }
        public Boolean SAR_Available
        {
            get;
            private set;
        }

        /// <summary>
        /// The sar file, when it can be provided, is the only source; the registry is read only
        /// when it cannot. After trimming, lines of the form "MaxSARICNIRP &lt;value&gt;" or
        /// "MaxSARIndia &lt;value&gt;" supply the values; for example "  MaxSARIndia  1.2 " gives
        /// "1.2". A later matching line overwrites an earlier one.
        /// </summary>
        public void LoadSARInfo()
        {
            NrsRuntime.CNrsRuntime nrsRuntime = new NrsRuntime.CNrsRuntime();
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();

            String maxsaricnirp = String.Empty;
            String maxsarindia = String.Empty;

            //Load from isostorage
            if (LoadDPPFile(SarFileName))
            {
                String[] lines = ReadDPPFile(SarFileName);
                foreach (String line in lines)
                {
                    if (line.Trim().StartsWith("MaxSARICNIRP "))
                        maxsaricnirp = line.Trim().Substring("MaxSARICNIRP ".Length).Trim();
                    else if (line.Trim().StartsWith("MaxSARIndia "))
                        maxsarindia = line.Trim().Substring("MaxSARIndia ".Length).Trim();
                }
            }
            else //Load from registry 
            {
                // Both registry values must exist. If either is missing, both stay empty.
                if (nrsRuntime.FindRegStringValue(RegistryKeyNokiaSar, ValueStrMaxsaricnirp) &&
                    nrsRuntime.FindRegStringValue(RegistryKeyNokiaSar, ValueStrMaxsarindia))
                {
                    maxsaricnirp = nrsRuntime.GetRegStringValue(RegistryKeyNokiaSar, ValueStrMaxsaricnirp);
                    maxsarindia = nrsRuntime.GetRegStringValue(RegistryKeyNokiaSar, ValueStrMaxsarindia);
                }
                else
                {
                    maxsaricnirp = string.Empty;
                    maxsarindia = string.Empty;
                }
            }

            // Requires the ShowSAR DWORD to be 1 and both texts to be non-empty. Either empty
            // value forces false even when the DWORD allows display.
            SAR_Available = nrsRuntime.GetRegDwordValue(RegistryKeyNokiaSar, ValueDwordShowsar) == 1;
            if (String.IsNullOrEmpty(maxsaricnirp))
                SAR_Available = false;
            else
                MaxSAR_ICNIRP = @"Max SAR ICNIRP: " + maxsaricnirp + " W/kg in 10g tissue mass";

            if (String.IsNullOrEmpty(maxsarindia))
                SAR_Available = false;
            else
                MaxSAR_India = @"Max SAR India: " + maxsarindia + " W/kg in 1g tissue mass";

            // The auto-property setters raise nothing, so all three changes are announced here
            // together.
            NotifyPropertyChanged("SAR_Available");
            NotifyPropertyChanged("MaxSAR_ICNIRP");
            NotifyPropertyChanged("MaxSAR_India");
        }
        #endregion

        #region Theme
        /// <summary>
        /// Reads the theme visibility resource on every access. The unboxing cast throws if the
        /// resource is absent or is not a Visibility.
        /// </summary>
        private Boolean UsesLightTheme
        {
            get
            {
                return (Visibility)Application.Current.Resources["PhoneLightThemeVisibility"] == Visibility.Visible;
            }
        }

        private Boolean UsesDarkTheme
        {
            get
            {
                return (Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible;
            }
        }
        #endregion

        #region DevOS
        /// <summary>
        /// Returns true only when the DWORD exists under the device targeting key and equals 1; a
        /// missing value or any other number means false. When it is true, the release name and
        /// colour skip the OS version mapping.
        /// </summary>
        private bool IsDevOSPreviewEnable(CNrsRuntime nrsRunTime)
        {
            const string DevOsPreviewEnableValue = "DevOSPreviewEnable";
            bool devOsPreviewEnabled = false;

            if (nrsRunTime.FindRegDwordValue(DeviceManufacturerNameAltKey, DevOsPreviewEnableValue))
            {
                // If the value read is 1, we treat it that DevOS is enabled:
                devOsPreviewEnabled = nrsRunTime.GetRegDwordValue(DeviceManufacturerNameAltKey, DevOsPreviewEnableValue) == (uint)1;
            }
            return devOsPreviewEnabled;
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        // Used to notify the data context that a data property has changed
        public void NotifyPropertyChanged(String propertyName)
        {
            // Copying to a local means a handler removed on another thread between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
