// Stand-in: Silverlight's plain controls and text elements (what the parts' XAML and code use): properties
// store what is set, children are kept in tree order, events fire when the code, host or a test acts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Markup
{
    /// <summary>Names the property that a XAML element's child elements or text go to.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}

namespace System.Windows.Media
{
    public abstract class Brush : DependencyObject
    {

        /// <summary>XAML brush text: "#AARRGGBB", "#RRGGBB", White, Black or Transparent.</summary>
        public static Brush Parse(string s)
        {
            var named = new Dictionary<string, string> { { "White", "#FFFFFFFF" }, { "Black", "#FF000000" }, { "Transparent", "#00FFFFFF" } };
            string hex;
            if (named.TryGetValue(s, out hex)) s = hex;
            // Only White, Black and Transparent are known names, and only six- or eight-digit hex
            // is read, so a name such as Red throws in Convert.ToUInt32, unlike Silverlight, which
            // knows all its named colors.
            var v = Convert.ToUInt32(s.TrimStart('#'), 16) | (s.Length == 7 ? 0xFF000000 : 0);
            return new SolidColorBrush(Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v));
        }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
        public override string ToString() { return Source; }
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum GridUnitType { Auto, Pixel, Star }

    public class UIElementCollection : PresentationCollection<UIElement>
    {
        internal UIElementCollection(DependencyObject owner) : base(owner) { }
    }

    public class Control : FrameworkElement
    {
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event RoutedEventHandler GotFocus;

        public bool Focus()
        {
            // GotFocus is raised at once and true is returned even for a disabled or hidden
            // control, unlike Silverlight, whose Focus returns false for a control that cannot
            // take focus.
            if (GotFocus != null) GotFocus(this, new RoutedEventArgs { OriginalSource = this });
            return true;
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set { Orphan(content); content = value; Adopt(value); }
        }

        public override IEnumerable<DependencyObject> TreeChildren()
        {
            var node = content as DependencyObject;
            return node == null ? Enumerable.Empty<DependencyObject>() : new[] { node };
        }
    }

    public class UserControl : ContentControl { }

    /// <summary>No layout: the extent and the viewport are the viewer's own height; the offset is kept.</summary>
    public class ScrollViewer : ContentControl
    {
        public double ExtentHeight { get { return ActualHeight; } }
        public double ViewportHeight { get { return ActualHeight; } }
        public double VerticalOffset { get; private set; }
        /// <summary>
        /// Any offset is kept, even a negative one or one past the extent, unlike Silverlight,
        /// which clamps it to the scrollable range.
        /// </summary>
        public void ScrollToVerticalOffset(double offset) { VerticalOffset = offset; }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }

        public override IEnumerable<DependencyObject> TreeChildren() { return Children; }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) : this() { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }

        public static GridLength Parse(string s)
        {
            s = s.Trim();
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return Auto;
            if (s.EndsWith("*")) return new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
            return new GridLength(double.Parse(s, Globalization.CultureInfo.InvariantCulture));
        }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);

        public Grid()
        {
            RowDefinitions = new PresentationCollection<RowDefinition>();
            ColumnDefinitions = new PresentationCollection<ColumnDefinition>();
        }

        public PresentationCollection<RowDefinition> RowDefinitions { get; private set; }
        public PresentationCollection<ColumnDefinition> ColumnDefinitions { get; private set; }

        public static int GetRow(UIElement e) { return (int)e.GetValue(RowProperty); }
        public static void SetRow(UIElement e, int value) { e.SetValue(RowProperty, value); }
        public static int GetColumn(UIElement e) { return (int)e.GetValue(ColumnProperty); }
        public static void SetColumn(UIElement e, int value) { e.SetValue(ColumnProperty, value); }
    }

    [ContentProperty("Inlines")]
    public class TextBlock : FrameworkElement
    {
        public TextBlock() { Inlines = new InlineCollection(this); }
        public InlineCollection Inlines { get; private set; }
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
        public FontWeight FontWeight { get; set; }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
        public double LineHeight { get; set; }
        public LineStackingStrategy LineStackingStrategy { get; set; }

        /// <summary>The inlines' text; setting it replaces them with one run.</summary>
        public string Text
        {
            get { return Inlines.Text; }
            set { Inlines.Clear(); Inlines.Add(new Run { Text = value }); }
        }

        public override IEnumerable<DependencyObject> TreeChildren() { return Inlines; }
    }

    [ContentProperty("Blocks")]
    public class RichTextBox : Control
    {
        public RichTextBox() { Blocks = new BlockCollection(this); }
        public BlockCollection Blocks { get; private set; }
        public bool IsReadOnly { get; set; }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.Wrap;

        public override IEnumerable<DependencyObject> TreeChildren() { return Blocks; }
    }

    public class Button : ButtonBase { }

    public class CheckBox : ToggleButton { }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>Stand-in: the user presses the (enabled) button.</summary>
        public virtual void PerformClick()
        {
            if (IsEnabled && Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                // Setting null raises no event here, unlike Silverlight, which raises
                // Indeterminate.
                var handler = value == true ? Checked : value == false ? Unchecked : null;
                if (handler != null) handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public override void PerformClick()
        {
            if (!IsEnabled) return;
            // From null this gives true, unlike Silverlight, whose toggle turns null into false;
            // there is no IsThreeState here, so true always goes to false.
            IsChecked = isChecked != true;
            base.PerformClick();
        }
    }
}

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public string Name { get; set; }
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
    }

    public abstract class Inline : TextElement
    {
        /// <summary>Text in XAML where inlines go becomes a run.</summary>
        public static Inline Parse(string text) { return new Run { Text = text }; }
        internal abstract string PlainText { get; }
    }

    [ContentProperty("Text")]
    public class Run : Inline
    {
        public string Text { get; set; } = "";
        internal override string PlainText { get { return Text; } }
    }

    public class LineBreak : Inline
    {
        internal override string PlainText { get { return "\n"; } }
    }

    public class InlineCollection : PresentationCollection<Inline>
    {
        internal InlineCollection(DependencyObject owner) : base(owner) { }
        public void Add(string text) { Add(new Run { Text = text }); }
        internal string Text { get { return string.Concat(this.Select(i => i.PlainText)); } }
    }

    [ContentProperty("Inlines")]
    public class Span : Inline
    {
        public Span() { Inlines = new InlineCollection(this); }
        public InlineCollection Inlines { get; private set; }
        internal override string PlainText { get { return Inlines.Text; } }
        public override IEnumerable<DependencyObject> TreeChildren() { return Inlines; }
    }

    public class Hyperlink : Span
    {
        public event RoutedEventHandler Click;
        public Brush MouseOverForeground { get; set; }

        /// <summary>Stand-in: the user taps the link.</summary>
        public void PerformClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public abstract class Block : TextElement { }

    [ContentProperty("Inlines")]
    public class Paragraph : Block
    {
        public Paragraph() { Inlines = new InlineCollection(this); }
        public InlineCollection Inlines { get; private set; }
        public override IEnumerable<DependencyObject> TreeChildren() { return Inlines; }
    }

    public class BlockCollection : PresentationCollection<Block>
    {
        internal BlockCollection(DependencyObject owner) : base(owner) { }
    }
}

namespace System.Windows
{
    public struct FontWeight
    {
        internal int Weight;
        public override string ToString() { return Weight.ToString(); }
        public static FontWeight Parse(string s)
        {
            var p = typeof(FontWeights).GetProperty(s);
            // FontWeights here has only Normal, so a name such as Bold falls to int.Parse and
            // throws, unlike Silverlight, which knows Bold, SemiBold, Light and its other named
            // weights.
            return p != null ? (FontWeight)p.GetValue(null, null) : new FontWeight { Weight = int.Parse(s) };
        }
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight { Weight = 400 }; } }
    }
}
