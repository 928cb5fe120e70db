/*
 * Converts mouse wheel turns into horizontal scrolling for an element that contains a
 * ScrollViewer. Setting the attached property to true hooks PreviewMouseWheel on the element, and
 * setting it to false unhooks it. Each wheel event finds the first ScrollViewer among the
 * element's visual descendants, shifts its horizontal offset by the scaled delta, and marks the
 * event handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DrameDor.Controls.Behaviours {
    public static class ScrollViewerHelper {
        public static readonly DependencyProperty ShiftWheelScrollsHorizontallyProperty =
            DependencyProperty.RegisterAttached("ShiftWheelScrollsHorizontally",
                typeof(bool),
                typeof(ScrollViewerHelper),
                new PropertyMetadata(false, UseHorizontalScrollingChangedCallback));

        private static void UseHorizontalScrollingChangedCallback(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e) {
            if (!(d is UIElement element))
                throw new System.InvalidOperationException("Attached property must be used with UIElement.");
            if ((bool)e.NewValue) {
                element.PreviewMouseWheel += OnPreviewMouseWheel;
            } else {
                element.PreviewMouseWheel -= OnPreviewMouseWheel;
            }
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs args) {
            // The search starts at the sender's children, not the sender itself. If no
            // ScrollViewer is found, the event is left unhandled and normal wheel handling
            // applies.
            var scrollViewer = (((UIElement)sender).FindDescendant<ScrollViewer>());
            if (scrollViewer == null)
                return;
            var multiplier = 0.8;
            // Both branches subtract Delta times 0.8 from the offset. For example, Delta 120 moves
            // the offset left by 96, and Delta -120 moves it right by 96.
            if (args.Delta < 0) {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + (-args.Delta * multiplier));
            } else {
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - (args.Delta * multiplier));
            }
            // Marking the tunnelling event handled stops the ScrollViewer from also doing its
            // usual vertical wheel scroll.
            args.Handled = true;
        }

        public static void SetShiftWheelScrollsHorizontally(UIElement element, bool value) =>
            element.SetValue(ShiftWheelScrollsHorizontallyProperty, value);

        public static bool GetShiftWheelScrollsHorizontally(UIElement element) =>
            (bool)element.GetValue(ShiftWheelScrollsHorizontallyProperty);
        /// <summary>
        /// Depth-first: each child is tested, then its whole subtree is searched before the next
        /// sibling. The first match is returned.
        /// </summary>
        static T FindDescendant<T>(this DependencyObject d) where T : DependencyObject {
            if (d == null)
                return null;
            var childrenCount = VisualTreeHelper.GetChildrenCount(d);
            for (var i = 0; i < childrenCount; i++) {
                var child = VisualTreeHelper.GetChild(d, i);
                var dependencyObject = child as T
                                       ?? FindDescendant<T>(child);
                if (dependencyObject != null) return dependencyObject;
            }
            // Return null if the element is not found
            return null;
        }
    }
}
