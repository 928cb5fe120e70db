/*
 * Lets a TaskState pass a failed task's exception to a supplied callback; with no callback,
 * HandleException does nothing unless overridden.
 */
using System;

namespace This.Tasks
{
    public class TaskStateExceptionPolicy
    {
        private readonly Action<TaskState, Exception> action;

        public TaskStateExceptionPolicy()
        {

        }

        public TaskStateExceptionPolicy(Action<TaskState, Exception> action)
        {
            this.action = action;
        }

        public virtual void HandleException(TaskState state, Exception exception)
        {
            if (this.action != null)
                this.action(state, exception);
        }
    }
}
