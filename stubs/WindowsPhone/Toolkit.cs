// Stand-in: the phone toolkit's ListPicker, ToggleSwitch and TimePicker (Microsoft.Phone.Controls), and the
// selection event: plain; a pick, toggle or time set by the code, host or a test raises the control's event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }
}

namespace Microsoft.Phone.Controls
{
    /// <summary>A picker that always shows one of its items: the first item added is selected (raising SelectionChanged).</summary>
    public class ListPicker : Control
    {
        private int selectedIndex = -1;

        public ListPicker()
        {
            var items = new ObservableCollection<object>();
            items.CollectionChanged += ItemsChanged;
            Items = items;
        }

        public Collection<object> Items { get; private set; }
        public object Header { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate FullModeItemTemplate { get; set; }
        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("value");
                if (value == selectedIndex) return;
                var removed = selectedIndex < 0 ? new object[0] : new[] { Items[selectedIndex] };
                selectedIndex = value;
                if (SelectionChanged != null) SelectionChanged(this, new SelectionChangedEventArgs(removed, value < 0 ? new object[0] : new[] { Items[value] }));
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex < 0 ? null : Items[selectedIndex]; }
            set
            {
                int index = Items.IndexOf(value);
                if (index < 0) throw new InvalidOperationException("SelectedItem must always be set to a valid value.");
                SelectedIndex = index;
            }
        }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset) selectedIndex = -1;
            else if (selectedIndex >= Items.Count) selectedIndex = Items.Count - 1;
            if (selectedIndex < 0 && Items.Count > 0) SelectedIndex = 0;
        }
    }

    /// <summary>An on/off switch: a tap toggles it; a change of IsChecked raises Checked or Unchecked.</summary>
    public class ToggleSwitch : ContentControl
    {
        private bool? isChecked = false;

        public ToggleSwitch()
        {
            Tap += (s, e) => { if (IsEnabled) IsChecked = isChecked != true; };
        }

        public object Header { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate ContentTemplate { get; set; }
        public event EventHandler<RoutedEventArgs> Checked;
        public event EventHandler<RoutedEventArgs> Unchecked;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                var handler = value == true ? Checked : Unchecked;
                if (handler != null) handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public class DateTimeValueChangedEventArgs : EventArgs
    {
        public DateTimeValueChangedEventArgs(DateTime? oldDateTime, DateTime? newDateTime) { OldDateTime = oldDateTime; NewDateTime = newDateTime; }
        public DateTime? OldDateTime { get; private set; }
        public DateTime? NewDateTime { get; private set; }
    }

    /// <summary>A time field: the user's pick sets Value, which raises ValueChanged.</summary>
    public class TimePicker : Control
    {
        private DateTime? value;

        public object Header { get; set; }
        public event EventHandler<DateTimeValueChangedEventArgs> ValueChanged;

        public DateTime? Value
        {
            get { return value; }
            set
            {
                if (this.value == value) return;
                var old = this.value;
                this.value = value;
                if (ValueChanged != null) ValueChanged(this, new DateTimeValueChangedEventArgs(old, value));
            }
        }
    }
}
