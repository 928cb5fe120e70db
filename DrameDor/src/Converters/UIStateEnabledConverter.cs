/*
 * Binding converter that tells whether the transition named by the string parameter is enabled in
 * the bound UI state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DrameDor.Converters
{
    public class UIStateEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UIStateMachine.UIState state && parameter is string key)
            {
                // A key with no matching transition counts as enabled. With duplicate keys, the
                // first one wins.
                return state.Transitions.FirstOrDefault(t => t.Key == key)?.IsEnabled() ?? true;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
