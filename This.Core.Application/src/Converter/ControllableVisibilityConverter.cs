/*
 * Shows or hides an element depending on whether the bound value equals Value. Invert flips the
 * result of that match, and Mode, or a VisibilityConversionMode parameter, picks the Visibility
 * mapping. The multi-value form requires every value to pass the match. Both ConvertBack methods
 * throw.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace This.Converter
{
    public class ControllableVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        public VisibilityConversionMode Mode { get; set; }

        /// <summary>
        /// Compared with the bound value through Equals in both directions; null matches only null.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Applied before the mode, so Invert set to true with InvertedCollapsed gives the same
        /// output as Collapsed without Invert.
        /// </summary>
        public bool Invert { get; set; }

        public ControllableVisibilityConverter()
        {
            Mode = VisibilityConversionMode.Collapsed;
        }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isVisible = GetIsVisible(value);
            return ToVisibility(isVisible, parameter);
        }

        private object ToVisibility(bool isVisible, object parameter)
        {
            var mode = parameter is VisibilityConversionMode ? (VisibilityConversionMode)parameter : Mode;

            switch (mode)
            {
                case VisibilityConversionMode.Collapsed:                    
                    return isVisible ? Visibility.Visible : Visibility.Collapsed;
                case VisibilityConversionMode.Hidden:                    
                    return isVisible ? Visibility.Visible : Visibility.Hidden;
                case VisibilityConversionMode.InvertedCollapsed:
                    return isVisible ? Visibility.Collapsed : Visibility.Visible;
                case VisibilityConversionMode.InvertedHidden:
                    return isVisible ? Visibility.Hidden : Visibility.Visible;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns !Invert when the value matches Value and the opposite otherwise; two nulls count
        /// as a match.
        /// </summary>
        private bool GetIsVisible(object value)
        {
            bool result = Invert == false;
            if (value == null && Value == null)
                return result;
            // Equals is tried from both sides, so a match reported by either object's Equals
            // counts.
            if (value != null && value.Equals(Value))
                return result;
            if (Value != null && Value.Equals(value))
                return result;

            return !result;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each value is tested against Value separately. Example: with Value "A" and values
            // ["A", "B"], the results AND to false, which gives Collapsed in the default mode.
            if(values.Length == 0)
                return DependencyProperty.UnsetValue;

            bool result = true;
            foreach (object val in values)
            {
                result &= GetIsVisible(val);              
            }
            // The combined bool is mapped to a Visibility directly, without comparing it with Value again.
            return ToVisibility(result, parameter);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
