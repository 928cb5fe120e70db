/*
 * Attached Focus property that moves keyboard focus to an element once it is set to true. An
 * element that is not loaded yet is focused from its Loaded event; a loaded one is focused at
 * once. After loading, focus is asked for right away and again at Render priority, and the handler
 * unhooks itself so it runs once.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace This.Behaviors
{
    public class SetFocusBehavior
    {
        public static readonly DependencyProperty FocusProperty = DependencyProperty.RegisterAttached("Focus",
              typeof(bool), typeof(SetFocusBehavior), new FrameworkPropertyMetadata(false, OnFocusChanged));

        public static bool GetFocus(DependencyObject obj)
        {
            return (bool)obj.GetValue(FocusProperty);
        }

        public static void SetFocus(DependencyObject obj, bool value)
        {
            obj.SetValue(FocusProperty, value);
        }

        private static void OnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to true acts. Since the callback fires only on change, the value must
            // go back to false before setting true again can refocus.
            if (!true.Equals(e.NewValue)) return;
            if (d is FrameworkElement fe && !fe.IsLoaded)
                fe.Loaded += OnLoaded;
            else if (d is FrameworkElement f)
                f.Focus();
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element)) return;
            element.Focus();
            // The queued second request runs after the dispatcher has handled work of higher
            // priority than Render.
            element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                                      new Action(() => element.Focus()));
            element.Loaded -= OnLoaded;
        }
    }
}
