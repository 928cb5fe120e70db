/*
 * Multi-binding converter that multiplies the first two bound doubles, subtracts an optional
 * offset given as the parameter, and floors the result at the smallest positive double.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DrameDor.Converters
{
    public class MultiplyConverter
        : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // When every bound value is null or unset, Epsilon stands in so that a size or margin
            // is never zero.
            if (values == null ||
                    !values.Any(value => value != null && value != DependencyProperty.UnsetValue))
            {
                return double.Epsilon;
            }

            double boundVal1, boundVal2, offset;
            offset = 0;
            // A missing or unparsable parameter leaves offset at 0, because TryParse writes 0 on
            // failure.
            double.TryParse(parameter?.ToString(), out offset);
            if (values[0] is double val1)
            {
                boundVal1 = val1;
                if (values[1] is double val2)
                {
                    boundVal2 = val2;
                    // Example: 200.0 times 0.5 with parameter "10" gives 90, while parameter "150"
                    // gives -50, which becomes Epsilon.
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
