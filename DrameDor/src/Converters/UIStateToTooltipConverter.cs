/*
 * Binding converter that takes, from the bound UI state, the tooltip of the transition whose key
 * equals the parameter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DrameDor.Converters
{
    public class UIStateToTooltipConverter
        : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UIStateMachine.UIState state && parameter is string key)
            {
                // Gives null when no transition has the key. Among duplicate keys, the first match
                // is used.
                return state.Transitions.FirstOrDefault(s => s.Key == key)?.Tooltip;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
