/*
 * Maps a version to one of three fixed color mappings by comparing its major, minor and build
 * numbers against constants, not by searching the list. Callers get a shared list entry or null,
 * so changing a returned object changes it for every later caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Regulatory
{
	public class AkMappingTable
	{
		/// <summary>
		/// Order matters: the lookup returns entries by index, so index 0 must stay the cyan entry,
		/// 1 the denim entry and 2 the major-10 entry.
		/// </summary>
		private static readonly List<AkMapping> Mappings = new List<AkMapping>
		{
			new AkMapping
			{
				AkVersion = new Version("8.10.12000.000"),
				Color = Color.FromArgb(255, 0, 255, 255),
				Name = "Cyan",
                ColorHex = "#00FFFF"
			},
			new AkMapping
			{
				AkVersion = new Version("8.10.14000.000"),
				Color = Color.FromArgb(255, 21, 96, 189),
				Name = "Denim",
                ColorHex = "#1560BD"
			},
			new AkMapping
			{
				AkVersion = new Version("10.0.12000.000"),
				Color = Color.FromArgb(255, 255, 255, 255),
				Name = ""
			}
		};
	    
	    private const int BLUE_MAJOR_VERSION = 8;
        private const int BLUE_MINOR_VERSION = 10;
        private const int CYAN_AKVERSION = 12000;
        private const int DENIM_AKVERSION = 14000;
		public static AkMapping GetAkMappingForAkVersion(Version version)
		{
			if (version == null)
			{
				return null;
			}

		    // Windows Phone 10
            if (version.Major != BLUE_MAJOR_VERSION || (version.Major == BLUE_MAJOR_VERSION && version.Minor > BLUE_MINOR_VERSION))
		    {
                // Any major other than 8, or major 8 with a minor above 10, lands here; for
                // example 10.0.12000.0 or 8.11.0.0.
                return Mappings[2];
		    }

            // Windows Phone 8.1
		    if (version.Build >= DENIM_AKVERSION)
		    {
		        // From here on only the build is compared, so 8.10.14500.0 gets denim, and so
		        // would a major 8 with a lower minor and the same build.
		        return Mappings[1];
		    }

            // Windows Phone 8.1
            if (version.Build >= CYAN_AKVERSION && version.Build < DENIM_AKVERSION)
            {
                // Builds from 12000 up to 13999 get cyan, e.g. 8.10.12500.0.
                return Mappings[0];
            }

            // Windows Phone 8.0
            if (version.Build < CYAN_AKVERSION)
            {
                // Builds below 12000 get no mapping, e.g. 8.10.10000.0 returns null, as a null
                // version does.
                return null;
            }

            // should not happen!
		    return Mappings.Select(akMapping => new 
                        {akMapping, version = akMapping.AkVersion}).
                     Where(
                            e =>
                            Math.Abs(Math.Ceiling(e.version.Build/1000d) - Math.Round(version.Build/1000d)) < Double.Epsilon &&
                            version.Major == e.version.Major &&
                            version.Minor == e.version.Minor).Select(e => e.akMapping).FirstOrDefault();
		}
	}
}
