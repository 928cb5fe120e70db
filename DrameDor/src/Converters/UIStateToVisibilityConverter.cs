/*
 * Shows an element only when the bound UIState has a transition whose Key equals the converter's
 * string parameter, and collapses it otherwise.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using DrameDor.UIStateMachine;

namespace DrameDor.Converters
{

    public class UIStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UIState state && parameter is string key)
            {
                return state.Transitions.Any(t => t.Key == key) ? Visibility.Visible : Visibility.Collapsed;
            }

            // A non-UIState value or a non-string parameter yields UnsetValue, so the binding
            // falls back to its FallbackValue or default.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
