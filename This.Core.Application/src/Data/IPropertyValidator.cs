/*
 * Validates a single property value given its item and descriptor; the generic form does not
 * inherit the untyped interface.
 */
using System.ComponentModel;

namespace This.Data
{
    public interface IPropertyValidator
    {
        ValidationResult Validate(object item, object value, PropertyDescriptor propertyDescriptor);
    }

    public interface IPropertyValidator<T, TProperty>
    {
        ValidationResult Validate(T item, TProperty value, PropertyDescriptor propertyDescriptor);
    }
}
