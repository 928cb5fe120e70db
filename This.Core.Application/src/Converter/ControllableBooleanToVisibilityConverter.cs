/*
 * Converts booleans to Visibility in one of four ways: false means Collapsed or Hidden, or the
 * inverted forms where true hides. A VisibilityConversionMode passed as the converter parameter
 * overrides Mode for that binding. The multi-value form ANDs all inputs and reuses the
 * single-value conversion. Both ConvertBack methods throw.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace This.Converter
{
    public class ControllableBooleanToVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        public VisibilityConversionMode Mode { get; set; }

        public ControllableBooleanToVisibilityConverter()
        {
            Mode = VisibilityConversionMode.Collapsed;
        }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This is a direct cast, so a null or non-bool value throws instead of falling back.
            var result = (bool)value;

            // The parameter must be an actual enum value; a plain string, such as an unconverted
            // XAML attribute, fails this test and Mode is used.
            var mode = parameter is VisibilityConversionMode ? (VisibilityConversionMode)parameter : Mode;
            switch (mode)
            {
                case VisibilityConversionMode.Collapsed:                    
                    return result ? Visibility.Visible : Visibility.Collapsed;
                case VisibilityConversionMode.Hidden:
                    return result ? Visibility.Visible : Visibility.Hidden;
                case VisibilityConversionMode.InvertedCollapsed:
                    return result ? Visibility.Collapsed : Visibility.Visible;
                case VisibilityConversionMode.InvertedHidden:
                    return result ? Visibility.Hidden : Visibility.Visible;
                default:
                    // Reached only by an enum value outside the four named cases.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An empty array gives UnsetValue, and so does any non-bool element. Example: [true,
            // false] ANDs to false, which gives Collapsed in the default mode.
            if (values.Length == 0)
                return DependencyProperty.UnsetValue;

            bool result = true;
            foreach(object val in values)
            {
                if (val is bool == false)
                    return DependencyProperty.UnsetValue;

                result &= (bool)val;
            }
            return Convert(result, targetType, parameter, culture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
