// Stand-in: Silverlight's TextBox, ProgressBar and Canvas (System.Windows.Controls), plain: properties store what is set.
using System;
using System.Windows;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class TextBox : Control
    {
        public string Text { get; set; } = "";
        public bool AcceptsReturn { get; set; }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    /// <summary>A panel placing its children at Left/Top (kept, not laid out).</summary>
    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), null);
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), null);

        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
    }
}
