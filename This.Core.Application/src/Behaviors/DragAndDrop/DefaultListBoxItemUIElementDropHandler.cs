/*
 * Fills a DropContext while something is dragged over a ListBoxItem. FillContext casts the drop
 * element to ListBoxItem and finds the ListBox that owns it. While the drag is still moving, it
 * nudges that ListBox's scroll position. It then records whether the pointer is at the item's top
 * edge, bottom edge or middle, along with the item's and the list's data contexts. Scrolling is
 * throttled through the lastScroll timestamp, which is shared across calls on the same instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace This.Behaviors.DragAndDrop
{
    public class DefaultListBoxItemUIElementDropHandler : IUIElementDropHandler
    {
        /// <summary>
        /// Time of the last scroll attempt; starting at MinValue lets the first drag-over scroll at
        /// once.
        /// </summary>
        private DateTime lastScroll = DateTime.MinValue;

        public virtual void FillContext(FrameworkElement dropElement, DragEventArgs e, DropContext context, bool finalDrop)
        {
            var item = (ListBoxItem)dropElement;
            var listBox = (ListBox)ItemsControl.ItemsControlFromItemContainer(item);

            if(!finalDrop) 
                AutoScrollOnDrag(listBox, e);

            context.DragTarget = GetTargetType(dropElement, e, item);
            context.TargetData = item.DataContext;
            context.ParentTargetData = listBox.DataContext;
        }

        protected static DragTargetType GetTargetType(FrameworkElement dropElement, DragEventArgs e, ListBoxItem listBoxItem)
        {
            var p = e.GetPosition(listBoxItem);
            // A 4-pixel band at each edge picks Above or Below. For an item 20 high, Y 3 gives
            // Above, Y 17 gives Below and Y 10 gives Self.
            if (p.Y <= 4)
                return DragTargetType.Above;
            else if (p.Y >= dropElement.ActualHeight - 4)
                return DragTargetType.Below;
            else
                return DragTargetType.Self;
        }

        protected void AutoScrollOnDrag(ListBox sender, DragEventArgs e)
        {
            // At most one attempt per 200 ms. The timestamp is updated even when the pointer is
            // not near an edge, so that case also starts a new 200 ms wait.
            if (DateTime.Now - lastScroll <= TimeSpan.FromMilliseconds(200)) return;

            lastScroll = DateTime.Now;
            var scrollViewer = FindVisualChild<ScrollViewer>(sender);
            if (scrollViewer == null)
            {
                return;
            }

            // Within 10 units of the list's top or bottom edge, each attempt shifts the vertical
            // offset by 3. A pointer at Y 5 scrolls up; in a list 300 high, a pointer at Y 295
            // scrolls down.
            double tolerance = 10d;
            double mousePosition = e.GetPosition(sender).Y;
            double offset = 3;

            if (mousePosition < tolerance) // Top of visible list?
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - offset); //Scroll up.
            }
            else if (mousePosition > sender.ActualHeight - tolerance) //Bottom of visible list?
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + offset); //Scroll down.
            }
        }

        public static TChildItem FindVisualChild<TChildItem>(DependencyObject obj) where TChildItem : DependencyObject
        {
            // Depth-first search: each child is tested before its own subtree, and the first match
            // found is returned. If nothing matches, the result is null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is TChildItem) return (TChildItem)child;

                TChildItem childOfChild = FindVisualChild<TChildItem>(child);
                if (childOfChild != null) return childOfChild;
            }

            return null;
        }
    }
}
