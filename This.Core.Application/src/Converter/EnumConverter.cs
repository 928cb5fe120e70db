using System;
using System.Windows.Data;

namespace This.Converter
{
    /// <summary>
    /// Lets a boolean target such as a radio button track whether the bound enum equals the
    /// converter parameter.
    /// </summary>
    public class EnumConverter<T> : IValueConverter
    {
        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null || value == null)
                return false;

            return value.Equals(parameter);
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null || value == null)
                return default(T);

            // The target value must be a bool; any other non-null type throws on this cast.
            var check = (bool)value;

            foreach (object val in Enum.GetValues(typeof(T)))
            {
                if (val.Equals(parameter) && check)
                {
                    return val;
                }
            }

            // An unchecked target or a parameter not in T leaves the source as it is, so the
            // radio button that is unchecked when another is picked doesn't overwrite its choice.
            return Binding.DoNothing;
        }
    }
}
