/*
 * Validates whole objects, with a typed overload hiding the untyped one.
 */
namespace This.Data
{
    public interface IObjectValidator
    {
        ValidationResult Validate(object item);
    }

    public interface IObjectValidator<T>: IObjectValidator
    {
        new ValidationResult Validate(T item);
    }
}
