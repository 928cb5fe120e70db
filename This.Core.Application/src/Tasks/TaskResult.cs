using System;

namespace This.Tasks
{
    public class TaskResult
    {
        #region Properties.

        /// <summary>
        /// Gets a value indicating whether Task was cancelled.
        /// </summary>
        public bool IsCanceled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has error.
        /// </summary>
        public bool HasError { get; private set; }

        /// <summary>
        /// The exception caught inside Task.
        /// </summary>
        public Exception Exception { get; private set; }

        #endregion

        #region Constructors.

        public TaskResult(bool isCanceled, Exception exception)
        {
            IsCanceled = isCanceled;
            Exception = exception;

            // HasError depends on Exception alone. TaskCreator passes null for cancelled tasks,
            // giving IsCanceled true and HasError false.
            HasError = Exception != null;
        }

        #endregion
    }
}
