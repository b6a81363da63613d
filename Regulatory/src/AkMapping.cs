/*
 * Holds one version-to-color pairing: a version, its color, name and hex string.
 */
using System;
using System.Windows.Media;

namespace Regulatory
{
	public class AkMapping
	{
		public Version AkVersion { get; set; }

		public Color Color { get; set; }

		public string Name { get; set; }

        public string ColorHex { get; set; }
	}
}
