/*
 * Builds drag data from a ListBox when a drag starts. GetDragData cancels the drag if the pointer
 * is over a scroll bar or the event came from a ScrollViewer. Otherwise it maps each selected item
 * to its ListBoxItem container and pairs that container's DataContext with a parent data context.
 * The parent is the DataContext of the nearest ListBoxItem enclosing the container below the
 * ListBox, or the ListBox's own DataContext when there is none. Items without a realized
 * container, or with null data or null parent data, are dropped from SourceData.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace This.Behaviors.DragAndDrop
{
    public class DefaultListBoxUIElementDragHandler : IUIElementDragHandler
    {
        public DropContext GetDragData(FrameworkElement dragElement, MouseEventArgs e)
        {
            var context = new DropContext();
            // Canceling here keeps a press on a scroll bar or on the scroll area itself from being
            // treated as dragging the selected items.
            if (IsMouseOverScrollbar(dragElement, e.GetPosition(dragElement)) ||
                e.OriginalSource is ScrollViewer ) 
            {
                context.IsCanceled = true;
                return context;
            }

            var listBoxItems = GetSelectedVisuals((ListBox)dragElement);
            // Each DropContextSource pairs an item's data with its parent data. A null container,
            // item DataContext or parent context excludes that entry.
            context.SourceData = listBoxItems.Where(i => i != null)
                                             .Select(i => new { i, p = GetParentDataContext((ListBox)dragElement, i) })
                                             .Where(a => a.p != null && a.i.DataContext != null)
                                             .Select(a => new DropContextSource { Data = a.i.DataContext, ParentData = a.p }).ToList();
            context.Effects = DragDropEffects.Move | DragDropEffects.Copy;
            return context;
        }

        public object GetParentDataContext(ListBox listBox, ListBoxItem listBoxItem)
        {
            // Nested lists: an item inside a ListBox hosted in an outer ListBoxItem gets that
            // outer item's DataContext as its parent; otherwise the ListBox's DataContext is used.
            var c = FindContainer<ListBoxItem>(listBox, listBoxItem);
            if (c != null) return c.DataContext;
            return listBox.DataContext;
        }

        private T FindContainer<T>(FrameworkElement self, FrameworkElement source) where T : class
        {
            // The upward walk stops at the ListBox itself, so containers outside the given list
            // are never returned and the caller falls back to the list's context.
            if (source == self) return null;
            if (source == null) return null;
            var p = VisualTreeHelper.GetParent(source) as FrameworkElement;
            if (p == null) return null;
            if (p is T) return p as T;
            return FindContainer<T>(self, p);
        }

        protected IEnumerable<ListBoxItem> GetSelectedVisuals(ListBox dragElement)
        {
            // A null SelectedItems yields an empty list, which leaves SourceData empty.
            if (dragElement.SelectedItems == null) return new List<ListBoxItem>();
            var visuals = new List<ListBoxItem>();
            foreach (var item in dragElement.SelectedItems)
            {
                // Items whose container has not been generated, such as virtualized ones off
                // screen, give null and are skipped.
                var fe = FindVisual(dragElement, item);
                if (fe != null)
                    visuals.Add(fe);
            }
            return visuals;
        }

        protected static bool IsMouseOverScrollbar(object sender, Point mousePosition)
        {
            if (sender is Visual s)
            {
                var hitTest = VisualTreeHelper.HitTest(s, mousePosition);
                if (hitTest == null) return false;

                DependencyObject obj = hitTest.VisualHit;
                // Climbs from the hit element toward the root, using the logical parent for
                // elements that are neither Visual nor Visual3D. Any ScrollBar on the way counts
                // as a hit.
                while (obj != null)
                {
                    if (obj is ScrollBar)
                    {
                        return true;
                    }

                    if (obj is Visual || obj is System.Windows.Media.Media3D.Visual3D)
                    { obj = VisualTreeHelper.GetParent(obj); }
                    else { obj = LogicalTreeHelper.GetParent(obj); }
                }
            }

            return false;
        }

        protected ListBoxItem FindVisual(ItemsControl control, object item)
        {
            if (control == null) return null;
            // The control's own generator is tried first. Then every realized container that is
            // itself an ItemsControl is searched recursively, so items held in nested item
            // containers are found too.
            var visualItem = control.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
            if (visualItem != null) return visualItem;

            foreach (var subItem in control.Items)
            {
                var subItemsControl = control.ItemContainerGenerator.ContainerFromItem(subItem) as ItemsControl;
                if (subItemsControl == null) continue;

                visualItem = FindVisual(subItemsControl, item);
                if (visualItem != null) return visualItem;
            }

            return null;
        }
    }
}
