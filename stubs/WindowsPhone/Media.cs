// Stand-in: Silverlight's colour and bitmaps (System.Windows.Media[.Imaging]): plain ARGB storage, no rendering.
using System;
using System.IO;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public static bool operator ==(Color x, Color y)
        {
            return x.A == y.A && x.R == y.R && x.G == y.G && x.B == y.B;
        }

        public static bool operator !=(Color x, Color y)
        {
            return !(x == y);
        }

        public override bool Equals(object o)
        {
            return o is Color && this == (Color)o;
        }

        public override int GetHashCode()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        /// <summary>
        /// Only None is defined here, while Silverlight's enum also has DelayCreation and
        /// IgnoreImageCache.
        /// </summary>
        None
    }

    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        public override string ToString() { return "bitmap " + PixelWidth + "x" + PixelHeight; }

        /// <summary>Reads the image's size from its PNG, GIF or JPEG header; the bitmap is not decoded.</summary>
        public virtual void SetSource(Stream streamSource)
        {
            var data = new MemoryStream();
            streamSource.CopyTo(data);
            byte[] b = data.ToArray();
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                PixelWidth = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                PixelHeight = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return;
            }
            if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            {
                PixelWidth = b[6] | (b[7] << 8);
                PixelHeight = b[8] | (b[9] << 8);
                return;
            }
            // JPEG: walk the markers to the first start-of-frame (C0..CF other than C4, C8, CC).
            for (int i = 2; b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && i + 8 < b.Length; i += 2 + ((b[i + 2] << 8) | b[i + 3]))
            {
                int m = b[i + 1];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    PixelHeight = (b[i + 5] << 8) | b[i + 6];
                    PixelWidth = (b[i + 7] << 8) | b[i + 8];
                    return;
                }
            }
            throw new NotSupportedException("Image format not recognised");
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        /// <summary>No rendering: a blank (transparent) bitmap of the element's size.</summary>
        public WriteableBitmap(UIElement element, Transform transform)
            : this((int)((FrameworkElement)element).ActualWidth, (int)((FrameworkElement)element).ActualHeight)
        {
        }

        /// <summary>Premultiplied ARGB, one int per pixel, row by row.</summary>
        public int[] Pixels { get; private set; }
    }

    public class BitmapImage : BitmapSource
    {
        /// <summary>
        /// This defaults to None here and has no effect when set; on Silverlight a BitmapImage
        /// defaults to DelayCreation.
        /// </summary>
        public BitmapCreateOptions CreateOptions { get; set; }
    }
}
