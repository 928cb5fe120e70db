/*
 * Typed base for property validators. The untyped interface method casts item and value to T and
 * TProperty and forwards to the abstract Validate, so a mismatched type throws
 * InvalidCastException.
 */
using System.ComponentModel;

namespace This.Data
{
    /// <summary>
    /// Validate property.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="TProperty"></typeparam>
    public abstract class PropertyValidator<T, TProperty> : IPropertyValidator<T, TProperty>, IPropertyValidator
    {

        /// <inheritdoc />
        public abstract ValidationResult Validate(T item, TProperty value, PropertyDescriptor propertyDescriptor);

        ValidationResult IPropertyValidator.Validate(object item, object value, PropertyDescriptor propertyDescriptor)
        {
            return Validate((T)item, (TProperty)value, propertyDescriptor);
        }
    }
}
