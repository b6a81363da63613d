/*
 * Maps an OS version to a named color release by comparing its build number with fixed thresholds.
 * It returns one entry of a static table, or null, and logs each decision through the shared ETW
 * logger when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FirmwareUpdateNotifierLogger;

namespace FirmwareUpdateNotifier
{
    public class AkMappingTable
    {

        /// <summary>
        /// A version number containing this AK version is represented as
        /// ' 8.10.Xxxxx.xxx ', where Xxxxx stands for AK version. This is
        /// maintained here as the AK String is always prefixed with the
        /// XX, XX.
        /// </summary>
        private const int CYAN_AKVERSION = 12000;
        /// <summary>
        /// Both thresholds are compared with Version.Build, so builds from 12000 up to 13999 fall
        /// in the lower range.
        /// </summary>
        private const int DENIM_AKVERSION = 14000;

        /// <summary>
        /// Entries are returned by position, index 0 for the lower threshold and index 1 for the
        /// upper, so reordering this list changes which entry each build range gets.
        /// </summary>
        static readonly List<AkMapping> Mappings = new List<AkMapping> {
             //New colored versions
            new AkMapping { AkVersion = new Version("8.10.12000.000"), Color = System.Windows.Media.Color.FromArgb(255,0,255,255), Name = "Cyan" , ColorHex = "#00FFFF"},
            new AkMapping { AkVersion = new Version("8.10.14000.000"), Color = System.Windows.Media.Color.FromArgb(255,21,96,189), Name = "Denim" , ColorHex = "#1560BD"},
            // Older versions without color
            new AkMapping { AkVersion = new Version("10.0.12000.000"), Color = System.Windows.Media.Color.FromArgb(255,255,255,255), Name = "" , ColorHex = "#000000"}  // White color means no color info
        };

        /// <summary>
        /// Returns null for a null version or any build below 12000, and the checks before the
        /// query compare only Build, ignoring major and minor. For example, 8.10.14353.x yields
        /// index 1, 8.10.13000.x yields index 0 and 8.10.9651.x yields null.
        /// </summary>
        public static AkMapping GetAkMappingForAkVersion(Version version)
        {
            LogMessage("GetAkMappingForAkVersion " + (version != null ? version.Build.ToString() : "null"));

            if (version == null)
            {
                LogMessage("can't get AkMapping, version is null");
                return null;
            }

            if (version.Build >= DENIM_AKVERSION) //14xaay, 14 = Denim
            {
                LogMessage("Denim akmapping returned");
                return Mappings[1];
            }

            if ((version.Build >= CYAN_AKVERSION) && (version.Build < DENIM_AKVERSION)) //12xyaa, 12 = Cyan
            {
                LogMessage("Cyan akmapping returned");
                return Mappings[0];
            }

            if (version.Build < CYAN_AKVERSION) //Black
            {
                LogMessage("Black akmapping, null returned");
                return null;
            }

            return (from mapping in Mappings
                            where Math.Abs(Math.Ceiling(mapping.AkVersion.Build/1000.0) - Math.Round(version.Build/1000.0)) < double.Epsilon
                                  && version.Major == mapping.AkVersion.Major && version.Minor == mapping.AkVersion.Minor
                        select mapping).FirstOrDefault();
        }

        /// <summary>
        /// Logging is skipped silently when no logger instance exists, and error selects ObaError
        /// instead of ObaInfo.
        /// </summary>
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
    }
}
