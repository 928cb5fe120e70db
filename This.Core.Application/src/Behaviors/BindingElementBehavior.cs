using System;
using System.Windows;

namespace This.Behaviors
{
    /// <summary>
    /// Фиксит некорректное поведение Binding.
    /// 
    /// Если Binding находится внутри не виндовой контрол (Thumb, ContextMenu и т.д.)
    /// привязка не обновляется вызывая тем самым ошибку.
    /// Для исправления этого, необходимо подписаться на обновление Binding.
    /// </summary>
    public class BindingElementBehavior
    {
        /// <summary>
        /// Default is a fresh object, never the element itself, so the first assignment of any
        /// other value raises the change callback.
        /// </summary>
        public static readonly DependencyProperty BindingProperty = DependencyProperty.RegisterAttached("Binding", typeof(object), typeof(BindingElementBehavior), new FrameworkPropertyMetadata(new object(), OnBindingChanged));

        public static object GetBinding(DependencyObject obj)
        {
            return obj.GetValue(BindingProperty);
        }

        public static void SetBinding(DependencyObject obj, object value)
        {
            obj.SetValue(BindingProperty, value);
        }

        private static void OnBindingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != d && d is FrameworkElement frameworkElement)
            {
                // Writes the element into its own property after pending work settles; the
                // NewValue check stops that write from rescheduling itself forever.
                frameworkElement.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => SetBinding(d, d)));
            }
        }
    }
}
