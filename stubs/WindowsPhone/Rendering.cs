// Stand-in: what StandbySettings names of Silverlight's drawing (points, transforms, named colours, line stacking, SaveJpeg), plain: no layout or rendering.
using System;
using System.IO;

namespace System.Windows
{
    public enum LineStackingStrategy { MaxHeight, BlockLineHeight }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace System.Windows.Media
{
    /// <summary>No layout: the identity.</summary>
    public class GeneralTransform
    {
        public Point Transform(Point point) { return point; }
    }

    public class Transform : GeneralTransform { }

    public static class Colors
    {
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
    }
}

namespace System.Windows.Media.Imaging
{
    public static class Extensions
    {
        /// <summary>
        /// Nothing is rendered here, so no image data is coded: writes a JPEG's frame header of the
        /// target size between its start and end markers (BitmapImage reads the size back).
        /// </summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            targetStream.Write(new byte[]
            {
                0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x11, 0x08,
                (byte)(targetHeight >> 8), (byte)targetHeight, (byte)(targetWidth >> 8), (byte)targetWidth,
                0x03, 0x01, 0x11, 0x00, 0x02, 0x11, 0x00, 0x03, 0x11, 0x00, 0xFF, 0xD9
            }, 0, 23);
        }
    }
}
