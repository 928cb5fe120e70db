namespace This.Data
{
    /// <summary>
    /// Validate an object.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ObjectValidator<T> : IObjectValidator<T>, IObjectValidator
    {
        /// <summary>
        /// Called for apply validating.
        /// </summary>
        /// <param name="item">item to validate.</param>
        /// <returns>Validating error.</returns>
        public abstract ValidationResult Validate(T item);

        ValidationResult IObjectValidator.Validate(object item)
        {
            // The cast throws InvalidCastException when item is not a T.
            return Validate((T)item);
        }
    }
}
