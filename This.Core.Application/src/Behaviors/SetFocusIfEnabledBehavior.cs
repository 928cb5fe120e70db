/*
 * Attached IsEnabled property that focuses its element when the value becomes true. If the element
 * is not loaded, the focus call waits for Loaded; otherwise it runs at once. On Loaded, Focus is
 * called immediately and once more through the dispatcher at Render priority, and the Loaded
 * handler then removes itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace This.Behaviors
{
    public class SetFocusIfEnabledBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled",
              typeof(bool), typeof(SetFocusIfEnabledBehavior), new FrameworkPropertyMetadata(false, OnValueChanged));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // False and unchanged values are ignored. Setting true twice in a row refocuses only
            // if the value went back to false in between.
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
            // The repeat call waits until dispatcher work above Render priority has run.
            element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                                      new Action(() => element.Focus()));
            element.Loaded -= OnLoaded;
        }
    }
}
