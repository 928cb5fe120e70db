using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DrameDor.Converters
{
    /// <summary>
    /// Returns visibility property contingent upon an equality check of parameter. 
    /// 
    /// Invert : Return Collapsed if equal, else Visible.
    /// </summary>
    public class EqualityToVisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Invert swaps the two results instead of changing the comparison.
            Visibility NVisible = Invert ? Visibility.Collapsed : Visibility.Visible;
            Visibility NHidden = Invert ? Visibility.Visible : Visibility.Collapsed;

            // Check for nullity:
            if (value == null)
            {
                // Null equals only a null parameter, so a binding with no parameter shows when the
                // value is null.
                return(parameter == null ? NVisible : NHidden);
            }
            else if(value.Equals(parameter))
            {
                return NVisible;
            }

            return NHidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
