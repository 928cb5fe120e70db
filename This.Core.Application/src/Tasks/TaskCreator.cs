/*
 * Runs handlers on the thread pool and keeps a TaskState's busy count, progress and message in
 * step with them. Each RunAsync overload packs the handler, an optional parameter, progress
 * reporters and, for some overloads, a cancellation token into a TaskContext. It then sets
 * IsIndeterminate, calls BeginBusyTask and starts the matching AsyncAwait method with the context
 * as the task state. IsIndeterminate is set false when the handler takes a double reporter and
 * true otherwise. A continuation turns the finished task into a TaskResult and reports it to
 * EndBusyTask through a TaskProgress, so each started task leads to one EndBusyTask call whether
 * it completed, faulted or was cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using This.Tasks;

namespace This.Tasks
{
    public static class TaskCreator
    {
        #region Action methods

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync(TaskState state, Action<TaskProgress<double>, TaskProgress<string>, CancellationToken> handler,
            object cancelTokenKey)
        {
            // The token also goes to StartNew below. If it is cancelled before the task starts,
            // the task becomes Canceled without running the handler, and HandleTaskFinished
            // reports IsCanceled true.
            CancellationToken token = state.CancellationTokens.CancelAndCreateToken(cancelTokenKey);

            var taskContext = new TaskContext<Action<TaskProgress<double>, TaskProgress<string>, CancellationToken>, object>();
            // Both reporters post to the context that TaskProgress captured, so the handler can
            // report from its pool thread while ReportBusyMessage and ReportProgress run on that
            // context.
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.ProgressProgress = new TaskProgress<double>(state.ReportProgress);
            taskContext.CancellationToken = token;
            taskContext.TaskHandler = handler;

            // False because this handler gets a numeric progress reporter; ReportProgress would
            // also clear the flag on the first report.
            state.IsIndeterminate = false;
            // The count is raised before the task starts, so EndBusyTask's decrement always
            // follows a matching increment and IsBusy is already true while the handler runs.
            state.BeginBusyTask();

            // The type argument object must match the TaskContext built above. AsyncAwait1 finds
            // the context with an as-cast, and a mismatch would make it return without calling the
            // handler while the task still ends as successful.
            Task task = Task.Factory.StartNew(AsyncAwait1<object>, taskContext, token);
            // EndBusyTask is wrapped in a TaskProgress because the continuation runs on a pool
            // thread; Report posts the result to the captured context instead.
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            // The continuation has no options, so it runs after success, fault and cancellation
            // alike, and the busy count is always lowered again.
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync<TParameter>(TaskState state, Action<TaskProgress<double>, TaskProgress<string>, CancellationToken, TParameter> handler,
            object cancelTokenKey, TParameter parameter, bool dontCancelPrevious = false)
        {
            // The token chosen here is passed both to the handler and to StartNew, so cancelling
            // it stops the task from starting or lets the handler observe it.
            CancellationToken token = dontCancelPrevious ? state.CancellationTokens.GetOrCreateToken(cancelTokenKey) :
                state.CancellationTokens.CancelAndCreateToken(cancelTokenKey);

            var taskContext = new TaskContext<Action<TaskProgress<double>, TaskProgress<string>, CancellationToken, TParameter>, TParameter>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.ProgressProgress = new TaskProgress<double>(state.ReportProgress);
            taskContext.CancellationToken = token;
            taskContext.TaskHandler = handler;
            taskContext.Parameter = parameter;

            state.IsIndeterminate = false;
            state.BeginBusyTask();

            // TParameter is used both in the context type and in AsyncAwait1a, which is what lets
            // the cast in AsyncAwait1a succeed.
            Task task = Task.Factory.StartNew(AsyncAwait1a<TParameter>, taskContext, token);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync(TaskState state, Action<TaskProgress<double>, TaskProgress<string>> handler)
        {
            // No token is stored, so the context's CancellationToken stays at its default and this
            // task cannot be cancelled through the state's token store.
            var taskContext = new TaskContext<Action<TaskProgress<double>, TaskProgress<string>>, object>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.ProgressProgress = new TaskProgress<double>(state.ReportProgress);
            taskContext.TaskHandler = handler;

            state.IsIndeterminate = false;
            state.BeginBusyTask();

            // StartNew gets no token here, so once queued the task always runs its handler.
            Task task = Task.Factory.StartNew(AsyncAwait2<object>, taskContext);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync<TParameter>(TaskState state, Action<TaskProgress<double>, TaskProgress<string>, TParameter> handler,
            TParameter parameter)
        {
            var taskContext = new TaskContext<Action<TaskProgress<double>, TaskProgress<string>, TParameter>, TParameter>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.ProgressProgress = new TaskProgress<double>(state.ReportProgress);
            taskContext.TaskHandler = handler;
            taskContext.Parameter = parameter;

            state.IsIndeterminate = false;
            state.BeginBusyTask();

            Task task = Task.Factory.StartNew(AsyncAwait2a<TParameter>, taskContext);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync(TaskState state, Action<TaskProgress<string>, CancellationToken> handler,
            object cancelTokenKey)
        {
            CancellationToken token = state.CancellationTokens.CancelAndCreateToken(cancelTokenKey);

            // Only a message reporter is set; the handler has no way to report numeric progress.
            var taskContext = new TaskContext<Action<TaskProgress<string>, CancellationToken>, object>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.CancellationToken = token;
            taskContext.TaskHandler = handler;

            // True because no numeric reporter is given, so a bound UI can show an endless
            // animation until EndBusyTask clears the flag once no tasks remain.
            state.IsIndeterminate = true;
            state.BeginBusyTask();

            Task task = Task.Factory.StartNew(AsyncAwait3<object>, taskContext, token);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync<TParameter>(TaskState state, Action<TaskProgress<string>, CancellationToken, TParameter> handler,
            object cancelTokenKey, TParameter parameter, bool dontCancelPrevious = false)
        {
            CancellationToken token = dontCancelPrevious ? state.CancellationTokens.GetOrCreateToken(cancelTokenKey) :
                state.CancellationTokens.CancelAndCreateToken(cancelTokenKey);

            var taskContext = new TaskContext<Action<TaskProgress<string>, CancellationToken, TParameter>, TParameter>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.CancellationToken = token;
            taskContext.TaskHandler = handler;
            taskContext.Parameter = parameter;

            state.IsIndeterminate = true;
            state.BeginBusyTask();

            // Started with the same token the handler receives, as in the other cancellable
            // overloads.
            Task task = Task.Factory.StartNew(AsyncAwait3a<TParameter>, taskContext, token);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync(TaskState state, Action<TaskProgress<string>> handler)
        {
            var taskContext = new TaskContext<Action<TaskProgress<string>>, object>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.TaskHandler = handler;

            state.IsIndeterminate = true;
            state.BeginBusyTask();

            // AsyncAwait4 receives a context whose type arguments match the one built above, so
            // its handler gets only the message reporter.
            Task task = Task.Factory.StartNew(AsyncAwait4<object>, taskContext);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync<TParameter>(TaskState state, Action<TParameter> handler, TParameter parameter)
        {
            var taskContext = new TaskContext<Action<TParameter>, TParameter>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.TaskHandler = handler;
            taskContext.Parameter = parameter;

            state.IsIndeterminate = true;
            state.BeginBusyTask();

            // AsyncAwait5 calls the handler with the parameter only.
            Task task = Task.Factory.StartNew(AsyncAwait5<TParameter>, taskContext);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        /// <summary>
        /// Create and run <see cref="Task"/>.
        /// </summary>
        public static void RunAsync<TParameter>(TaskState state, Action<TaskProgress<string>, TParameter> handler, TParameter parameter)
        {
            var taskContext = new TaskContext<Action<TaskProgress<string>, TParameter>, TParameter>();
            taskContext.MessageProgress = new TaskProgress<string>(state.ReportBusyMessage);
            taskContext.TaskHandler = handler;
            taskContext.Parameter = parameter;

            state.IsIndeterminate = true;
            state.BeginBusyTask();

            // AsyncAwait4a passes the message reporter and the parameter in that order, matching
            // the handler's signature.
            Task task = Task.Factory.StartNew(AsyncAwait4a<TParameter>, taskContext);
            TaskProgress<TaskResult> endProgress = new TaskProgress<TaskResult>(state.EndBusyTask);
            task.ContinueWith(t => HandleTaskFinished(t, endProgress));
        }

        #endregion

        /// <summary>
        /// Handles finished <see cref="Task"/>.
        /// </summary>
        private static void HandleTaskFinished(Task t, TaskProgress<TaskResult> endProgress)
        {
            // t.Exception is an AggregateException, and only its first inner exception is passed
            // on; it is null when the task did not fault, which makes HasError false. For example,
            // if the handler throws InvalidOperationException, the result is IsCanceled false and
            // HasError true with that exception. If the handler throws OperationCanceledException
            // for the token given to StartNew, the task ends Canceled, so the result is IsCanceled
            // true with a null Exception.
            endProgress.Report(new TaskResult(t.IsCanceled,t.Exception?.InnerException));
        }

        #region Generated AsyncAwait methods

        private static void AsyncAwait1<TParameter>(object state)
        {
            // The as-cast yields null when the state object's type arguments differ. The method
            // then returns quietly and the task counts as completed without error.
            TaskContext<Action<TaskProgress<double>, TaskProgress<string>, CancellationToken>, TParameter> context = state as TaskContext<Action<TaskProgress<double>, TaskProgress<string>, CancellationToken>, TParameter>;
            if (context == null) return;
            // Any exception thrown by the handler faults the task; the continuation then reports
            // it to EndBusyTask.
            context.TaskHandler(context.ProgressProgress, context.MessageProgress, context.CancellationToken);
        }

        private static void AsyncAwait1a<TParameter>(object state)
        {
            TaskContext<Action<TaskProgress<double>, TaskProgress<string>, CancellationToken, TParameter>, TParameter> context = state as TaskContext<Action<TaskProgress<double>, TaskProgress<string>, CancellationToken, TParameter>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.ProgressProgress, context.MessageProgress, context.CancellationToken, context.Parameter);
        }

        private static void AsyncAwait2<TParameter>(object state)
        {
            TaskContext<Action<TaskProgress<double>, TaskProgress<string>>, TParameter> context = state as TaskContext<Action<TaskProgress<double>, TaskProgress<string>>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.ProgressProgress, context.MessageProgress);
        }

        private static void AsyncAwait2a<TParameter>(object state)
        {
            TaskContext<Action<TaskProgress<double>, TaskProgress<string>, TParameter>, TParameter> context = state as TaskContext<Action<TaskProgress<double>, TaskProgress<string>, TParameter>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.ProgressProgress, context.MessageProgress, context.Parameter);
        }

        private static void AsyncAwait3<TParameter>(object state)
        {
            TaskContext<Action<TaskProgress<string>, CancellationToken>, TParameter> context = state as TaskContext<Action<TaskProgress<string>, CancellationToken>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.MessageProgress, context.CancellationToken);
        }

        private static void AsyncAwait3a<TParameter>(object state)
        {
            TaskContext<Action<TaskProgress<string>, CancellationToken, TParameter>, TParameter> context = state as TaskContext<Action<TaskProgress<string>, CancellationToken, TParameter>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.MessageProgress, context.CancellationToken, context.Parameter);
        }

        private static void AsyncAwait4<TParameter>(object state)
        {
            TaskContext<Action<TaskProgress<string>>, TParameter> context = state as TaskContext<Action<TaskProgress<string>>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.MessageProgress);
        }

        private static void AsyncAwait4a<TParameter>(object state)
        {
            TaskContext<Action<TaskProgress<string>, TParameter>, TParameter> context = state as TaskContext<Action<TaskProgress<string>, TParameter>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.MessageProgress, context.Parameter);
        }

        /// <summary>
        /// The same pattern as the other AsyncAwait methods: cast the state, return on mismatch,
        /// otherwise call the handler with the fields this delegate shape takes.
        /// </summary>
        private static void AsyncAwait5<TParameter>(object state)
        {
            TaskContext<Action<TParameter>, TParameter> context = state as TaskContext<Action<TParameter>, TParameter>;
            if (context == null) return;
            context.TaskHandler(context.Parameter);
        }

        #endregion
    }
}
