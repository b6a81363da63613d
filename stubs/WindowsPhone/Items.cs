// Stand-in: Silverlight's items controls (ItemsControl, ListBox): one container per item of ItemsSource, in
// order, rebuilt when a collection that notifies changes; a tapped ListBoxItem is selected (single selection).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;

namespace System.Windows.Controls
{
    /// <summary>Shows an item: its template's content with the item as data context, or the item itself.</summary>
    public class ContentPresenter : ContentControl
    {
    }

    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;
        private readonly List<DependencyObject> containers = new List<DependencyObject>();

        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged) ((INotifyCollectionChanged)itemsSource).CollectionChanged -= OnItemsChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged) ((INotifyCollectionChanged)itemsSource).CollectionChanged += OnItemsChanged;
                Generate();
            }
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Generate();
        }

        private void Generate()
        {
            // Any change to a notifying collection throws away every container and builds new
            // ones, so selection and other container state are lost; Silverlight updates only the
            // containers of the changed items.
            foreach (var old in containers) Orphan(old);
            containers.Clear();
            if (itemsSource == null) return;
            foreach (var item in itemsSource)
            {
                var container = GetContainerForItemOverride();
                var fe = container as FrameworkElement;
                if (fe != null) fe.DataContext = item;
                var content = container as ContentControl;
                if (content != null) content.Content = ItemTemplate != null ? ItemTemplate.LoadContent() : item;
                containers.Add(container);
                Adopt(container);
                PrepareContainerForItemOverride(container, item);
            }
        }

        protected virtual DependencyObject GetContainerForItemOverride()
        {
            return new ContentPresenter();
        }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
        }

        public override IEnumerable<DependencyObject> TreeChildren()
        {
            return containers.ToList();
        }
    }

    public class ListBox : ItemsControl
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListBoxItem();
        }

        /// <summary>Single selection: selecting one item deselects the others.</summary>
        internal void Selected(ListBoxItem item)
        {
            foreach (var other in TreeChildren().OfType<ListBoxItem>())
                if (other != item) other.IsSelected = false;
        }
    }

    public class ListBoxItem : ContentControl
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(ListBoxItem), null);

        public ListBoxItem()
        {
            Tap += (sender, e) => IsSelected = true;
        }

        /// <summary>A two-way binding of IsSelected writes the new value back to its source.</summary>
        public bool IsSelected
        {
            get { return GetValue(IsSelectedProperty) is bool && (bool)GetValue(IsSelectedProperty); }
            set
            {
                if (value == IsSelected) return;
                SetValue(IsSelectedProperty, value);
                if (Bindings != null)
                    foreach (var b in Bindings.Where(b => b.Property == "IsSelected" && b.ParentBinding.Mode == BindingMode.TwoWay).ToList())
                    {
                        var source = b.ParentBinding.Source ?? DataContext;
                        var property = source == null ? null : source.GetType().GetProperty(b.ParentBinding.Path.Path);
                        if (property != null) property.SetValue(source, value, null);
                    }
                if (value && TreeParent is ListBox) ((ListBox)TreeParent).Selected(this);
            }
        }
    }
}
