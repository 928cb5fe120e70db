// Stand-in for MaterialDesignThemes.Wpf (not served): HintAssist.Hint, shown here as the
// element's tooltip instead of a floating label.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null, (d, e) => (d as FrameworkElement)?.SetCurrentValue(FrameworkElement.ToolTipProperty, e.NewValue)));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
    }
}
