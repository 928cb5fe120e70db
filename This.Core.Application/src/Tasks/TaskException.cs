using System;

namespace This.Tasks
{
    /// <summary>
    /// The exception that is thrown is an error occured in <see cref="TaskState"/>.
    /// </summary>
    public class TaskException : ApplicationException
    {

        /// <summary>
        /// Name of the operation from which exception generated.
        /// </summary>
        public string OperationName
        {
            // OperationName can be set after construction and may be null, because neither
            // constructor checks it.
            get;
            set;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public TaskException(string operationName, string message, Exception innerException)
            : base(message, innerException)
        {
            this.OperationName =operationName;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public TaskException(string operationName, string message)
            : base(message)
        {
            this.OperationName = operationName;
        }
    }
}
