using System;
using System.Text;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// A converter for value stored in <see cref="ObjectExtensionDescriptor{T}"/>
    /// </summary>
    internal abstract class PropertyValueConverter
    {
        /// <summary>
        /// Property type.
        /// </summary>
        public Type PropertyType { get; private set; }

        /// <summary>
        /// Create a new instance for <see cref="PropertyValueConverter"/>.
        /// </summary>
        /// <param name="propertyType">Property type.</param>
        public PropertyValueConverter(Type propertyType) {
            // The owning descriptor reports PropertyType as the type the converter produces, not
            // the origin type.
            PropertyType = propertyType;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">which the value need to convert.</param>
        /// <returns>
        /// A converted object. 
        /// </returns>
        public object Convert(object value)
        {
            return OnConvertInternal(value);
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">which the value need to convert back.</param>
        /// <returns>
        /// A converted object. 
        /// </returns>
        public object ConvertBack(object value)
        {
            return OnConvertBackInternal(value);
        }

        /// <summary>
        /// Called for convert value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected abstract object OnConvertInternal(object value);    

        /// <summary>
        /// Called for convert value back.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected abstract object OnConvertBackInternal(object value);
    }


    /// <summary>
    /// A converter for value stored in <see cref="ObjectExtensionDescriptor{T}"/>
    /// </summary>
    /// <typeparam name="TPropertyIn"></typeparam>
    /// <typeparam name="TPropertyOut"></typeparam>
    internal class PropertyValueConverter<TPropertyIn, TPropertyOut> : PropertyValueConverter
    {
        private IValueConverter<TPropertyIn, TPropertyOut> valueConverter;


        /// <summary>
        /// Create a new instance for <see cref="PropertyValueConverter{TPropertyIn, TPropertyOut}"/>.
        /// </summary>
        /// <param name="valueConverter"></param>
        public PropertyValueConverter(IValueConverter<TPropertyIn,TPropertyOut> valueConverter) : base(typeof(TPropertyOut))
        {
            Guard.ThrowArgumentNullException(valueConverter);
            this.valueConverter = valueConverter;
        }




        /// <inheritdoc />
        protected sealed override object OnConvertInternal(object value)
        {
            //May throw invalid cast if the value not TPropertyIn
            return OnConvert((TPropertyIn)value);
        }

        /// <inheritdoc />
        protected sealed override object OnConvertBackInternal(object value)
        {
            // The bound value must already be a TPropertyOut, or the cast throws
            // InvalidCastException.
            return OnConvertBack((TPropertyOut)value);
        }

        /// <summary>
        /// Called for convert value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual TPropertyOut OnConvert(TPropertyIn value)
        {
            return valueConverter.Convert(value);
        }

        /// <summary>
        /// Called for convert value back.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual TPropertyIn OnConvertBack(TPropertyOut value)
        {
            return valueConverter.ConvertBack(value);
        }
    }
}
