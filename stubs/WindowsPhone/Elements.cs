// Stand-in: Silverlight's element model, plain: properties store what is set; the tree of parents and
// children, names, data context and one-way bindings. No rendering, layout, styles or templates.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace System.Windows
{
    /// <summary>A named value slot; a CLR property of the same name on the owner is what XAML and bindings set.</summary>
    public class DependencyProperty
    {
        public string Name { get; private set; }
        public Type PropertyType { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata = null)
        {
            // The owner type and metadata are ignored, so no default value or change callback is
            // ever applied; in Silverlight the registered metadata supplies both.
            return new DependencyProperty { Name = name, PropertyType = propertyType };
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata = null)
        {
            return Register(name, propertyType, ownerType, defaultMetadata);
        }
    }

    /// <summary>Not used: values default to their type's default.</summary>
    public class PropertyMetadata { }

    public abstract class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        internal DependencyObject TreeParent;
        internal List<BindingExpression> Bindings;

        public Threading.Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

        /// <summary>
        /// Always true here; Silverlight's gives false when called off the UI thread.
        /// </summary>
        public bool CheckAccess() { return true; }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : PhoneStub.Xaml.ConvertValue(null, dp.PropertyType);
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            // Stores any value as given, with no type check, no change callback and no effect on
            // bindings; Silverlight throws for a value of the wrong type, and a local value there
            // replaces a one-way binding.
            values[dp] = value;
        }

        /// <summary>Stand-in: the logical children, in tree order (what the host walks and prints).</summary>
        public virtual IEnumerable<DependencyObject> TreeChildren() { return Enumerable.Empty<DependencyObject>(); }

        internal void Adopt(object child)
        {
            var node = child as DependencyObject;
            if (node == null) return;
            node.TreeParent = this;
            node.RefreshBindings();
        }

        internal static void Orphan(object child)
        {
            var node = child as DependencyObject;
            if (node != null) node.TreeParent = null;
        }

        /// <summary>Re-reads the bindings of this element and all below it (after a data context or parent change).</summary>
        internal void RefreshBindings()
        {
            if (Bindings != null) foreach (var b in Bindings.ToList()) b.Update();
            foreach (var child in TreeChildren().ToList()) child.RefreshBindings();
        }

        internal void AddBinding(BindingExpression expression)
        {
            if (Bindings == null) Bindings = new List<BindingExpression>();
            Bindings.RemoveAll(b => b.Property == expression.Property);
            Bindings.Add(expression);
            expression.Update();
        }
    }

    /// <summary>A collection whose items belong to the owner in the tree.</summary>
    public class PresentationCollection<T> : Collection<T>
    {
        private readonly DependencyObject owner;
        public PresentationCollection() { }
        internal PresentationCollection(DependencyObject owner) { this.owner = owner; }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (owner != null) owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            DependencyObject.Orphan(this[index]);
            base.SetItem(index, item);
            if (owner != null) owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            DependencyObject.Orphan(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this) DependencyObject.Orphan(item);
            base.ClearItems();
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object v; return TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { Wrap = 2, NoWrap = 1 }
    public enum FlowDirection { LeftToRight, RightToLeft }

    public struct Size
    {
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public static bool operator ==(Size a, Size b) { return a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(Size a, Size b) { return !(a == b); }
        public override bool Equals(object o) { return o is Size && (Size)o == this; }
        public override int GetHashCode() { return Width.GetHashCode() ^ Height.GetHashCode(); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0},{1}", Width, Height); }
        public static Size Parse(string s)
        {
            var p = s.Split(',', 'x', ' ').Where(x => x.Length > 0).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Size(p[0], p[1]);
        }
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom) : this() { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public static Thickness Parse(string s)
        {
            var p = s.Split(',', ' ').Where(x => x.Length > 0).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return p.Length == 1 ? new Thickness(p[0]) : p.Length == 2 ? new Thickness(p[0], p[1], p[0], p[1]) : new Thickness(p[0], p[1], p[2], p[3]);
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public event EventHandler<GestureEventArgs> Tap;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;

        /// <summary>No layout: nothing to update.</summary>
        public void UpdateLayout() { }

        /// <summary>No layout: every element sits at the other's origin.</summary>
        public Media.GeneralTransform TransformToVisual(UIElement visual) { return new Media.GeneralTransform(); }

        /// <summary>Stand-in: the user taps the element.</summary>
        public void PerformTap()
        {
            if (Tap != null) Tap(this, new GestureEventArgs { OriginalSource = this });
        }

        /// <summary>Stand-in: the user's finger enters (true) or leaves (false) the element.</summary>
        public void PerformMouse(bool enter)
        {
            var handler = enter ? MouseEnter : MouseLeave;
            if (handler != null) handler(this, new MouseEventArgs { OriginalSource = this });
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        internal Dictionary<string, object> NameScope;

        public FrameworkElement()
        {
            Width = Height = double.NaN;
            Resources = new ResourceDictionary();
        }

        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Mirrors the set Width, or gives 0 while it is unset (NaN); Silverlight computes it from
        /// layout.
        /// </summary>
        public double ActualWidth { get { return double.IsNaN(Width) ? 0 : Width; } }
        public double ActualHeight { get { return double.IsNaN(Height) ? 0 : Height; } }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public FlowDirection FlowDirection { get; set; }
        public ResourceDictionary Resources { get; set; }
        public DependencyObject Parent { get { return TreeParent; } }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;

        /// <summary>The own data context, else the nearest parent's.</summary>
        public object DataContext
        {
            get
            {
                for (DependencyObject e = this; e != null; e = e.TreeParent)
                {
                    var fe = e as FrameworkElement;
                    if (fe != null && fe.hasDataContext) return fe.dataContext;
                }
                return null;
            }
            set
            {
                dataContext = value;
                hasDataContext = true;
                RefreshBindings();
            }
        }

        public object FindName(string name)
        {
            for (DependencyObject e = this; e != null; e = e.TreeParent)
            {
                var fe = e as FrameworkElement;
                object found;
                if (fe != null && fe.NameScope != null && fe.NameScope.TryGetValue(name, out found)) return found;
            }
            // Checks the name tables of this element and its ancestors first, then falls back to
            // searching this element's subtree by Name; Silverlight looks only in the element's
            // own XAML namescope.
            return Find(this, name);
        }

        private static object Find(DependencyObject node, string name)
        {
            var fe = node as FrameworkElement;
            if (fe != null && fe.Name == name) return fe;
            return node.TreeChildren().Select(c => Find(c, name)).FirstOrDefault(f => f != null);
        }

        public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
        {
            var expression = new BindingExpression(this, dp.Name, binding, dp);
            AddBinding(expression);
            return expression;
        }

        /// <summary>Stand-in: the element enters the shown tree (raised for it and then all below it).</summary>
        public void RaiseLoaded()
        {
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
            foreach (var child in TreeChildren().OfType<FrameworkElement>().ToList()) child.RaiseLoaded();
        }

        /// <summary>Stand-in: the element is given a size (no layout here: the size is set).</summary>
        public void RaiseSizeChanged(Size size)
        {
            var old = new Size(ActualWidth, ActualHeight);
            Width = size.Width; Height = size.Height;
            if (SizeChanged != null) SizeChanged(this, new SizeChangedEventArgs { PreviousSize = old, NewSize = size });
        }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; set; }
        public Size PreviousSize { get; set; }
    }

    public enum MessageBoxButton { OK = 0, OKCancel = 1 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    /// <summary>Recorded as shown; answered from PhoneRecord.Answers (0 = OK, 1 = Cancel; none = Back pressed).</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            PhoneStub.PhoneRecord.Add("message box", caption + " | " + messageBoxText + " | " + button);
            switch (PhoneStub.PhoneRecord.NextAnswer())
            {
                case 0: return MessageBoxResult.OK;
                case 1: return button == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.OK;
                default: return button == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.None;
            }
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public class MouseEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            // Returns the logical parent set by Adopt, so a ListBoxItem's parent is the ListBox
            // itself; in Silverlight the visual parent can be a part of a control template, such
            // as the items panel.
            return reference.TreeParent;
        }
    }
}

namespace System.Windows
{
    public class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }
        public string Path { get; private set; }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay = 1, OneTime = 2, TwoWay = 3 }

    /// <summary>One way from the source (or the target's data context) along the path; no converters.</summary>
    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        public string ElementName { get; set; }
        /// <summary>
        /// When unset this is 0, which names no mode and so never counts as two-way; Silverlight's
        /// Binding defaults to OneWay.
        /// </summary>
        public BindingMode Mode { get; set; }
    }

    public class BindingExpression
    {
        private readonly DependencyObject target;
        private readonly DependencyProperty dp;
        private readonly List<INotifyPropertyChanged> watched = new List<INotifyPropertyChanged>();
        internal readonly string Property;

        internal BindingExpression(DependencyObject target, string property, Binding binding, DependencyProperty dp = null)
        {
            this.target = target; Property = property; ParentBinding = binding; this.dp = dp;
        }

        public Binding ParentBinding { get; private set; }

        private object Source(out bool found)
        {
            found = true;
            var b = ParentBinding;
            if (b.Source != null) return b.Source;
            var fe = target as FrameworkElement;
            if (b.ElementName != null) return fe != null ? fe.FindName(b.ElementName) : null;
            DependencyObject from = Property == "DataContext" ? target.TreeParent : target;
            while (from != null && !(from is FrameworkElement)) from = from.TreeParent;
            found = from != null;
            return from == null ? null : ((FrameworkElement)from).DataContext;
        }

        internal void Update()
        {
            foreach (var n in watched) n.PropertyChanged -= OnSourceChanged;
            watched.Clear();
            bool found;
            var value = Source(out found);
            if (!found) return;
            var path = ParentBinding.Path == null ? "" : ParentBinding.Path.Path ?? "";
            foreach (var part in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null) break;
                var n = value as INotifyPropertyChanged;
                if (n != null) { n.PropertyChanged += OnSourceChanged; watched.Add(n); }
                var p = value.GetType().GetProperty(part);
                value = p == null ? null : p.GetValue(value, null);
            }
            var clr = target.GetType().GetProperty(Property);
            if (clr != null && clr.CanWrite) clr.SetValue(target, PhoneStub.Xaml.ConvertValue(value, clr.PropertyType), null);
            else if (dp != null) target.SetValue(dp, PhoneStub.Xaml.ConvertValue(value, dp.PropertyType));
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            Update();
        }
    }
}
