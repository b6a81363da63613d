// Stand-in: Silverlight's Image, Rectangle and HyperlinkButton: properties store what is set, nothing is drawn.
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }
    }
}

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class Rectangle : Shape
    {
    }
}
