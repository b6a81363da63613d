/*
 * The constructor stacks a ListPicker above a wrapping TextBlock. Initialize copies Items into the
 * picker and remembers the item picked at that point. Picker selection events refresh the info
 * text and are passed on as SelectionChanged with the picked MultiValueItem. GetChanges compares
 * the final pick with the remembered item. Items and InitItemValue must be set before Initialize
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace Nokia.StandbySettings.Controls
{
    /// <summary>
    /// A list picker of MultiValueItems with the picked item's info text below it. Initialize() fills
    /// the picker from Items and selects the item of InitItemValue without raising SelectionChanged;
    /// a later pick raises it.
    /// </summary>
    public class CustomMultiValueControl : UserControl
    {
        public delegate void SelectionChangedDelegate(object sender, MultiValueEventArgs e);

        public event SelectionChangedDelegate SelectionChanged;

        private readonly TextBlock _infoText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// This is the item selected by the last Initialize, or null when no item's Value equals
        /// InitItemValue.
        /// </summary>
        private MultiValueItem _initialItem;

        public CustomMultiValueControl()
        {
            // Items starts empty. The picker only receives its contents when Initialize copies
            // them, so later edits to Items show only after another Initialize.
            Items = new List<MultiValueItem>();
            MultiValue = new ListPicker();
            var panel = new StackPanel();
            panel.Children.Add(MultiValue);
            panel.Children.Add(_infoText);
            Content = panel;
        }

        public ListPicker MultiValue { get; private set; }

        public List<MultiValueItem> Items { get; private set; }

        public int InitItemValue { get; set; }

        public string HeaderText
        {
            get { return MultiValue.Header as string; }
            set { MultiValue.Header = value; }
        }

        public void Initialize()
        {
            // Detaching first means setting SelectedItem below raises no SelectionChanged for
            // subscribers. It also means repeated Initialize calls leave exactly one handler
            // attached.
            MultiValue.SelectionChanged -= MultiValue_SelectionChanged;
            MultiValue.Items.Clear();
            foreach (var item in Items)
            {
                MultiValue.Items.Add(item);
            }

            // With duplicate Values the first match wins. For example, Values 0, 1, 2 and
            // InitItemValue 1 select the second item.
            _initialItem = Items.FirstOrDefault(x => x.Value == InitItemValue);
            if (_initialItem != null)
            {
                MultiValue.SelectedItem = _initialItem;
            }
            ShowInfo();
            MultiValue.SelectionChanged += MultiValue_SelectionChanged;
        }

        /// <summary>
        /// Adds an event of the picked item when it differs from the initial one: format {0} is
        /// the control's name, {1} the item's key.
        /// </summary>
        public void GetChanges(string format, List<string> changes)
        {
            var item = MultiValue.SelectedItem as MultiValueItem;
            // The comparison is by reference. When Initialize found no initial item, _initialItem
            // is null, so any picked item counts as a change.
            if (item != null && item != _initialItem)
            {
                // For example, format "{0}={1}", a control named "Mode" and a picked key "quick"
                // add "Mode=quick".
                changes.Add(String.Format(format, Name, item.Key));
            }
        }

        private void ShowInfo()
        {
            var item = MultiValue.SelectedItem as MultiValueItem;
            // With no selection the info text is cleared, so it never shows the previous item's
            // info.
            _infoText.Text = item == null ? string.Empty : item.Info;
        }

        private void MultiValue_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowInfo();
            if (SelectionChanged != null)
            {
                // Item is null when the picker's selection is not a MultiValueItem.
                SelectionChanged(this, new MultiValueEventArgs(MultiValue.SelectedItem as MultiValueItem));
            }
        }
    }

    public class MultiValueItem
    {
        public MultiValueItem(string key, string text, int value, string info)
        {
            Key = key;
            Text = text;
            Value = value;
            Info = info;
        }

        public string Key { get; private set; }
        public string Text { get; private set; }
        public int Value { get; private set; }
        public string Info { get; private set; }

        public override string ToString()
        {
            // The picker shows each item by this text.
            return Text;
        }
    }

    public class MultiValueEventArgs : EventArgs
    {
        public MultiValueEventArgs(MultiValueItem item)
        {
            Item = item;
        }

        public MultiValueItem Item { get; private set; }
    }
}
