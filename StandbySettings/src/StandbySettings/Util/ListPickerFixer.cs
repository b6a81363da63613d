using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace StandbySettings.Util
{
    /*
     * The focus didnt let the scrollviewer scale down a bit. It scaled down
     * only if the listpicker was pressed. It seemed that the focus got lost
     * when coming back to the page. The handler is wrapped in the unloaded
     * and loaded events, so that it is attached every time.
     */
    internal static class ListPickerFixer
    {
        const double EXTRA_BOTTOM_MARGIN = 12;
        /// <summary>
        /// fix ScrollViewer scrollable to picked item (select listpickeritem when selected)
        /// </summary>
        /// <param name="picker"></param>
        public static void RectifyListPickerScrollViewerBehavior(ListPicker picker)
        {
            // Subscribe on every Loaded and unsubscribe on Unloaded, so the handler returns after
            // coming back to the page and at most one subscription is live.
            picker.Loaded += new RoutedEventHandler((o1, e1) =>
                {
                    ((o1 as ListPicker)).SizeChanged += new SizeChangedEventHandler(picker_SizeChanged);
                });

            picker.Unloaded += new RoutedEventHandler((o2, e2) =>
            {
                ((o2 as ListPicker)).SizeChanged -= new SizeChangedEventHandler(picker_SizeChanged);
            });
        }

        static void picker_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if(sender != null)
            EnsureVisibleInScrollViewer(sender as ListPicker);
        }

        /// <summary>
        /// The walk includes the element itself and goes up to the root; it returns null when no
        /// ancestor has the type.
        /// </summary>
        static DependencyObject FindParentOf(DependencyObject element, Type type)
        {
            if (type.IsInstanceOfType(element))
                return element;
            var parent = VisualTreeHelper.GetParent(element);
            if (parent != null)
            {
                return FindParentOf(parent, type);
            }
            else
            {
                return null;
            }
        }

        static void EnsureVisibleInScrollViewer(FrameworkElement element)
        {
            var scrollViewer = FindParentOf(element, typeof(ScrollViewer)) as ScrollViewer;
            if (scrollViewer != null)
            {
                // Forces a layout pass so ExtentHeight and the picker's ActualHeight reflect its
                // new size before measuring.
                scrollViewer.UpdateLayout();
                double maxVert = scrollViewer.ExtentHeight - scrollViewer.ViewportHeight;
                // Top of the picker relative to the viewport's top edge.
                double elemY = element.TransformToVisual(scrollViewer).Transform(new Point(0, 0)).Y;
                if ((elemY + element.ActualHeight > scrollViewer.ViewportHeight))
                {
                    // Scrolls so the picker's bottom sits 12 above the viewport bottom: offset
                    // 100, height 300, viewport 600, elemY 400 gives 100 + 300 - 200 + 12 = 212.
                    double vertPos = (scrollViewer.VerticalOffset + element.ActualHeight - (scrollViewer.ViewportHeight - elemY)) + EXTRA_BOTTOM_MARGIN;
                    // Keep the offset within 0..maxVert.
                    if (vertPos > maxVert)
                        vertPos = maxVert;
                    else if (vertPos < 0)
                        vertPos = 0;

                    scrollViewer.ScrollToVerticalOffset(vertPos);
                }
            }
        }
    }
}
