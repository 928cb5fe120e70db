/*
 * Turns an equality test into TrueValue or FalseValue, which default to true and false. The
 * single-value form compares the bound value with Value, or with the converter parameter when
 * Value is null. The multi-value form tests whether every element equals the first.
 */
using System.Linq;
using System.Windows;

namespace This.Converter
{
    public class IsEqualConverter : BooleanConverter
    {
        public object Value { get; set; }

        public IsEqualConverter()
        {
            this.TrueValue = true;
            this.FalseValue = false;
        }

        public override object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object compare = Value ?? parameter;

            // With nothing to compare against, the test becomes whether the bound value is itself
            // null.
            if (compare == null)
                return base.Convert(value == null, targetType, parameter, culture);

            return base.Convert(compare.Equals(value), targetType, parameter, culture);
        }

        public override object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null)
                return DependencyProperty.UnsetValue;

            // An empty array passes All and yields TrueValue; object.Equals lets null elements
            // compare safely.
            bool result = values.All(item => object.Equals(item, values.FirstOrDefault()));
            return base.Convert(result, targetType, parameter, culture);
        }
    }
}
