/*
 * Maps booleans to two configurable outputs, TrueValue and FalseValue, which are dependency
 * properties so they can be set or bound in XAML. The single-value Convert picks one by the bool.
 * The multi-value Convert combines all values with And, the default, or Or. Non-bool input yields
 * FalseValue. ConvertBack returns its input unchanged, and the multi-value ConvertBack throws.
 * Subclasses override Convert and pass it booleans they compute.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace This.Converter
{
    public class BooleanConverter : DependencyObject, IValueConverter, IMultiValueConverter
    {
        public ModeState Mode { get; set; }

        public enum ModeState { Or = 1, And = 2 }

        /// <summary>
        /// Registers both properties once per type, each with a null default, before any instance
        /// exists.
        /// </summary>
        static BooleanConverter()
        {
            FrameworkPropertyMetadata metaData = new FrameworkPropertyMetadata();
            metaData.DefaultValue = default(object);
            metaData.AffectsMeasure = false;
            metaData.Inherits = false;
            TrueValueProperty = DependencyProperty.Register("TrueValue", typeof(object), typeof(BooleanConverter), metaData);

            metaData = new FrameworkPropertyMetadata();
            metaData.DefaultValue = default(object);
            metaData.AffectsMeasure = false;
            metaData.Inherits = false;
            FalseValueProperty = DependencyProperty.Register("FalseValue", typeof(object), typeof(BooleanConverter), metaData);
        }

        public static readonly DependencyProperty TrueValueProperty;
        public static readonly DependencyProperty FalseValueProperty;

        public BooleanConverter()
        {
            this.Mode = ModeState.And;
        }

        public object TrueValue
        {
            get { return this.GetValue(TrueValueProperty); }
            set { this.SetValue(TrueValueProperty, value); }
        }

        public object FalseValue
        {
            get { return this.GetValue(FalseValueProperty); }
            set { this.SetValue(FalseValueProperty, value); }
        }

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // null and any non-bool value fall to FalseValue, not an exception.
            if (value is bool == false)
                return this.FalseValue;

            return (bool)value ? this.TrueValue : this.FalseValue;
        }

        public virtual object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        /// <summary>
        /// For an empty array, And returns TrueValue because no element fails, and Or returns
        /// FalseValue. A Mode other than And or Or, such as an explicit 0, returns FalseValue.
        /// </summary>
        public virtual object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null)
                return this.FalseValue;
            if (this.Mode == ModeState.And)
            {
                foreach (object value in values)
                {
                    if (value is bool == false)
                        return this.FalseValue;

                    bool val = (bool)value;
                    if (val == false)
                        return this.FalseValue;
                }
                return this.TrueValue;
            }
            else if (this.Mode == ModeState.Or)
            {
                foreach (object value in values)
                {
                    // Order matters in Or mode: [true, "x"] gives TrueValue, but ["x", true] gives
                    // FalseValue.
                    if (value is bool == false)
                        return this.FalseValue;

                    bool val = (bool)value;
                    if (val == true)
                        return this.TrueValue;
                }
                return this.FalseValue;
            }

            return this.FalseValue;
        }

        public virtual object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
