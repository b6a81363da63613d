using System.Security;
using System.Windows.Media;

#pragma warning disable 1591

namespace FirmwareUpdateNotifier
{
    public class AkMapping
    {
        public System.Version AkVersion { get; set; }
        public Color Color { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ColorHex keeps the leading '#' and six hex digits, which is the shape ColorFromHex
        /// accepts.
        /// </summary>
        public string ColorHex { get; set; } // ColorHex contains color data in HTML hexadicimal string representation (#000000 - #FFFFFF)
    }
}
