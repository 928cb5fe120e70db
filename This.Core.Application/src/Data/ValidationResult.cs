/*
 * Collects validation errors and reports whether any exist. ValidationError chains its
 * constructors, from message only to message plus attempted value plus property name.
 * ValidationResult copies the errors it is given into a list, or flattens several results into one
 * list, and joins their non-empty messages into a single string.
 */
using System.Collections.Generic;
using System.Linq;
using This.Internal;

namespace This.Data
{
    public class ValidationError
    {
        public object AttemptedValue { get; private set; }
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Settable within the assembly, so code there can attach a property name after
        /// construction.
        /// </summary>
        public string PropertyName { get; internal set; }

        public ValidationError(object attemptedValue, string error, string propertyName) 
            : this(attemptedValue, error)
        {
            PropertyName = propertyName;
        }

        public ValidationError(object attemptedValue, string error) 
            :this(error)
        {
            AttemptedValue = attemptedValue;
        }

        public ValidationError(string error)
        {
            ErrorMessage = error;
        }
    }

    public class ValidationResult
    {
        public IEnumerable<ValidationError> Errors { get; private set; }

        public ValidationResult(IEnumerable<ValidationError> errors)
        {
            Guard.ThrowArgumentNullException(errors);

            Errors = errors.ToList();
        }

        /// <summary>
        /// Concatenates the errors of every given result in order; two results with two errors each
        /// give four.
        /// </summary>
        public ValidationResult(IEnumerable<ValidationResult> results)
        {
            Guard.ThrowArgumentNullException(results);

            Errors = results.SelectMany(r => r.Errors).ToList();
        }

        public ValidationResult()
        {
            Errors = new List<ValidationError>();
        }

        public bool IsValid
        {
            get
            {
                // A null Errors counts as valid as well as an empty one.
                return Errors == null || !Errors.Any();
            }
        }

        public override string ToString()
        {
            if (IsValid)
                return string.Empty;

            // Errors with a null or empty message are left out, so the text can be empty even when
            // IsValid is false.
            return string.Join(" ", Errors.Where(e => !string.IsNullOrEmpty(e.ErrorMessage)).Select(e => e.ErrorMessage));
        }
    }
}
