/*
 * Scrolls a ListBox or DataGrid to its selected item when the selection becomes exactly one newly
 * added item with nothing deselected. By default each instance handles only its first
 * SelectionChanged. Setting OnlyFirstOne to false, or the static ScrollAlways to true, removes
 * that limit. For a DataGrid, the scroll is queued at background priority after a layout pass, and
 * other Selectors are never scrolled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;

namespace This.Behaviors
{
    public class ScrollIntoViewBehavior : Behavior<Selector>
    {
        /// <summary>
        /// Set on the first SelectionChanged even when that event scrolls nothing, so with
        /// OnlyFirstOne every later selection is ignored.
        /// </summary>
        private bool over;

        /// <summary>
        /// This is static, so setting it changes the behavior of every instance.
        /// </summary>
        public static bool ScrollAlways { get; set; } = false;

        public bool OnlyFirstOne { get; set; } = true;

        protected override void OnAttached()
        {
            base.OnAttached();

            if(AssociatedObject != null)
                AssociatedObject.SelectionChanged += OnSelectionChanged;
        }

        protected override void OnDetaching()
        {
            if(AssociatedObject != null)
                AssociatedObject.SelectionChanged -= OnSelectionChanged;

            base.OnDetaching();
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ScrollAlways && OnlyFirstOne && over)
                return;
            
            over = true;

            var lb = AssociatedObject as ListBox;
            if (lb != null)
            {
                if (lb == null || lb.SelectedItem == null || lb.SelectedItems.Count != 1)
                    return;
                // Only pure additions scroll. For example, clicking a second item in single
                // selection deselects the first, which puts one entry in RemovedItems, and nothing
                // scrolls.
                if (e.RemovedItems.Count != 0)
                    return;
                lb.ScrollIntoView(AssociatedObject.SelectedItem);
                // Runs a synchronous layout pass right after the scroll request.
                lb.UpdateLayout();
            }
            else
            {
                var datagrid = AssociatedObject as DataGrid;
                if (datagrid != null)
                {
                    if (datagrid == null || datagrid.SelectedItem == null || datagrid.SelectedItems.Count != 1)
                        return;
                    if (e.RemovedItems.Count != 0)
                        return;
                    datagrid.UpdateLayout();
                    // The queued scroll reads SelectedItem again when it runs, so it does nothing
                    // if the selection was cleared in the meantime.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                                                   (Action)(() =>
                                                                            {
                                                                                if (AssociatedObject.SelectedItem != null)
                                                                                    datagrid.ScrollIntoView(AssociatedObject.SelectedItem);
                                                                            }));
                }
            }
        }
    }
}
