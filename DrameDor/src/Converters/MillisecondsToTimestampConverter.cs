/*
 * Binding converter that turns an int count of milliseconds into a short timestamp string, with
 * frames added when the parameter asks for it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DrameDor.Utils;

namespace DrameDor.Converters
{
    public class MillisecondsToTimestampConverter
        : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool extended = false;

            if (parameter is bool b)
            {
                extended = b;
            }
            // A string parameter turns frames on only when it reads "true" in any letter case; any
            // other string turns them off.
            if (parameter is string s)
            {
                extended = s?.ToLower() == "true";
            }

            if (value is int millis)
            {
                if (extended)
                {
                    return TimeSpan.FromMilliseconds(millis).ToShortStringWithFrames();

                }
                else
                {
                    return TimeSpan.FromMilliseconds(millis).ToShortString();
                }
            }
            // Any value that is not a boxed int, including long or double, yields UnsetValue, so
            // the binding falls back to its fallback value.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
