using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Regulatory
{
    public class ConfigurationListBox : ListBox
    {
        /// <summary>
        /// Need to make sure we update the 'SelectedState' of individual items on property changes.
        /// This override is necessary for the same.
        /// </summary>
        /// <param name="element">ListBox container</param>
        /// <param name="item">Container item</param>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ListBoxItem listBoxItem = element as ListBoxItem;
            Binding binding = new Binding()
            {
                Mode = BindingMode.TwoWay,
                Source = item,
                Path = new PropertyPath("IsOn"),
            };

            // Containers that are not ListBoxItem get no binding.
            if (null != listBoxItem)
            {
                listBoxItem.SetBinding(ListBoxItem.IsSelectedProperty, binding);
            }
        }
    }
}
