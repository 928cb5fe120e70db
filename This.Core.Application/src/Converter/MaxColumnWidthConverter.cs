/*
 * Computes a maximum column width by removing a fraction of an available width. It expects a
 * double width, optionally followed by a bool that turns the limit on. A shape or type it doesn't
 * accept, or a false flag, returns int.MaxValue, meaning no limit. ConvertBack returns null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace This.Converter
{
    public class MaxColumnWidthConverter : IMultiValueConverter, IValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 1 || (values != null && values.Length > 2))
                return int.MaxValue;

            if ((values[0] is double) == false)
                return int.MaxValue;

            // A second value that isn't a bool is ignored, and the limit still applies.
            if (values != null && values.Length == 2 && values[1] is bool)
            {                
                if ((bool)values[1] == false)
                    return int.MaxValue;
            }

            double result = (double)values[0];
            // The fraction must be a double from 0 to 1; anything else, including a string, uses
            // 0.2. Example: width 500 with 0.2 gives 400.
            double removeVal = parameter is double && (double)parameter >= 0.0d && (double)parameter <= 1.0 ? (double)parameter : 0.2;
            return result - removeVal * result;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(new object[] { value }, targetType, parameter, culture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {            
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }        
    }
}
