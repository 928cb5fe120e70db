/*
 * Wraps optional callbacks that TaskState runs when a task begins and after it ends with its
 * TaskResult. A null callback is skipped, so the parameterless form does nothing unless
 * OnBeginTask or OnEndTask is overridden.
 */
using System;

namespace This.Tasks
{
    public class TaskStatePolicy
    {
        private readonly Action<TaskState, TaskResult> endAction;
        private readonly Action<TaskState> beginAction;

        public TaskStatePolicy()
        {

        }

        public TaskStatePolicy(Action<TaskState> beginAction, Action<TaskState, TaskResult> endAction)
        {
            this.beginAction = beginAction;
            this.endAction = endAction;
        }


        public virtual void OnBeginTask(TaskState state)
        {
            if (this.beginAction != null)
                this.beginAction(state);        
        }

        public virtual void OnEndTask(TaskState state, TaskResult result)
        {
            if (this.endAction != null)
                this.endAction(state, result);
        }
    }
}
