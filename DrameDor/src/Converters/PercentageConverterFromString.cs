/*
 * Multi-binding converter with the same logic as the multiply converter: the first two bound
 * doubles are multiplied, the parameter's offset is subtracted, and the result is floored at
 * Epsilon.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DrameDor.Converters
{
    class PercentageConverterFromString
        : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Epsilon is also returned when no bound value is set, so a bound size is never zero.
            if (values == null ||
                    !values.Any(value => value != null && value != DependencyProperty.UnsetValue))
            {
                return double.Epsilon;
            }

            double boundVal1, boundVal2, offset;
            offset = 0;
            // The offset stays 0 when the parameter is null or is not a number.
            double.TryParse(parameter?.ToString(), out offset);
            if (values[0] is double val1)
            {
                boundVal1 = val1;
                if (values[1] is double val2)
                {
                    boundVal2 = val2;
                    // Example: 0.25 times 400 with parameter "20" gives 80. A value that is not a
                    // boxed double, such as an int, falls through to Epsilon.
                    var res = boundVal1 * boundVal2 - offset;
                    if (res <= 0)
                    {
                        return double.Epsilon; //cannot have a control with 0px or less sizes/margins...
                    }
                    return res;
                }
            }
            return double.Epsilon;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
