/*
 * Hands values reported from any thread to a handler on a synchronization context. The context is
 * TaskProgressStatics.DefaultContext, taken at construction, so Report can be called from pool
 * threads while the handler runs wherever that context posts.
 */
using System;
using System.Threading;

namespace This.Tasks
{
    /// <summary>
    /// Object for ReportProgress
    /// </summary>
    public class TaskProgress<T>
    {
        #region Fields.

        private readonly SynchronizationContext synchronizationContext;
        private readonly SendOrPostCallback invokeHandler;
        private Action<T> handler;

        #endregion

        #region Properties.

        public bool IsModified { get; set; }

        #endregion

        #region Constructors.

        /// <summary>
        /// Ctor.
        /// </summary>
        public TaskProgress(Action<T> handler)
        {
            this.handler = handler;
            this.synchronizationContext = TaskSynchronization.TaskProgressStatics.DefaultContext;
            // The callback delegate is created once here instead of on every Report.
            this.invokeHandler = InvokeHandler;
        }

        #endregion

        #region Public methods.

        public void Report(T args)
        {
            // IsModified is set on the reporting thread before posting, so it is already true
            // before the handler runs; nothing in this class resets it.
            IsModified = true;
            this.synchronizationContext.Post(this.invokeHandler, args);
        }

        #endregion

        #region Private methods.

        private void InvokeHandler(object state)
        {
            // The value posted in Report is always a T, so this cast matches it.
            T args = (T)state;
            if (this.handler != null)
                this.handler(args);
        }

        #endregion

    }
}
