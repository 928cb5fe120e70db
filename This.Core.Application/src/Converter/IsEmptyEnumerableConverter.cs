using System.Linq;
using System.Windows.Data;

namespace This.Converter
{
    /// <summary>
    /// Reports true when the bound sequence has no elements.
    /// </summary>
    [ValueConversion(typeof(System.Collections.IEnumerable), typeof(bool))]
    public class IsEmptyEnumerableConverter : BooleanConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IsEmptyEnumerableConverter"/> class.
        /// </summary>
        public IsEmptyEnumerableConverter()
        {
            this.TrueValue = true;
            this.FalseValue = false;
        }

        /// <summary>
        /// Converts source values to a value for the binding target. The data binding engine calls this method when it propagates the values from source bindings to the binding target.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public override object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
            // A null or non-enumerable value returns raw true, bypassing TrueValue, so a changed
            // TrueValue does not apply here.
            if (enumerable == null)
                return true;

            // OfType<object>() lets the non-generic IEnumerable use Any(); Any() stops at the
            // first element, so long sequences are not walked in full.
            return base.Convert(!enumerable.OfType<object>().Any(), targetType, parameter, culture);
        }
    }
}
