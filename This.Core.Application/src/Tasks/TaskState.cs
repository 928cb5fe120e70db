/*
 * Holds the shared busy status that TaskCreator drives: a running-task count, progress, busy
 * message and indeterminate flag, all raised as property changes for binding. BeginBusyTask and
 * EndBusyTask are meant to be called in pairs. When the count returns to zero, EndBusyTask resets
 * progress; it also requeries WPF commands, runs TaskPolicy hooks, logs errors and passes them to
 * ExceptionPolicy. Cancellation tokens live in a store, created on first use, that callers address
 * by keys of their choice.
 */
using System;
using System.Windows.Input;

using This.Logging;
using This.ViewModels;

namespace This.Tasks
{
    /// <summary>
    /// Description of TaskState.
    /// </summary>
    public class TaskState : NotificationObject
    {
        #region Fields.

        private double progress;
        private string busyMessage;
        private bool isIndeterminate;
        private bool reportsAsApplicationMessage;
        /// <summary>
        /// Changed only under taskCountLock; IsBusy and IsReady are derived from it instead of
        /// being stored.
        /// </summary>
        private int runningTasks;
        private readonly object taskCountLock = new Object();
        private readonly ILoggerFacade logger;
        private readonly Lazy<CancellationTokenStore> lazyCancellationTokens;

        #endregion

        #region Properties.

        public TaskSynchronization Synchronization { get; private set; }

        public TaskStateExceptionPolicy ExceptionPolicy { get; set; }

        public TaskStatePolicy TaskPolicy { get; set; }
        
        /// <summary>
        /// Starts at 1 and is incremented on every BeginBusyTask but never on end, so it identifies
        /// the most recently started task rather than a running one.
        /// </summary>
        public long TaskToken { get; set; } = 1;

        #endregion

        #region Constructors.

        /// <summary>
        /// Ctor.
        /// </summary>
        public TaskState() : base()
        {
            this.logger = LoggerManagerFacade.CreateLogger(this.GetType());
            this.ExceptionPolicy = new TaskStateExceptionPolicy();
            this.Synchronization = new TaskSynchronization();

            // The store is created with its parameterless constructor on first access to
            // CancellationTokens, so a TaskState that never uses tokens never builds one.
            this.lazyCancellationTokens = new Lazy<CancellationTokenStore>();
        }

        #endregion

        #region Events.

        public event EventHandler IsBusyChanged;

        #endregion

        #region Public methods.

        /// <summary>
        /// Does the application busy?
        /// </summary>
        public bool IsBusy
        {
            // Because this is derived, its change notifications are raised by hand in
            // BeginBusyTask and EndBusyTask.
            get { return this.RunningTasks > 0; }
        }

        /// <summary>
        /// Does the application ready to do new work?
        /// </summary>
        public bool IsReady
        {
            get { return !this.IsBusy; }
        }

        /// <summary>
        /// Gets or sets the progress of operation.
        /// </summary>
        public double Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                this.SetProperty(value, out this.progress, () => this.Progress);
            }
        }

        /// <summary>
        /// Gets or sets the busy message.
        /// </summary>
        public string BusyMessage
        {
            get
            {
                return this.busyMessage;
            }
            set
            {
                this.SetProperty(value, out this.busyMessage, () => this.BusyMessage);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this operation is indeterminate.
        /// </summary>
        /// <remarks>
        /// If indeterminate then interface can show infinite animation.
        /// </remarks>
        public bool IsIndeterminate
        {
            get
            {
                return this.isIndeterminate;
            }
            set
            {
                this.SetProperty(value, out this.isIndeterminate, () => this.IsIndeterminate);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether application reports about task as about standart operation.
        /// </summary>
        public bool ReportsAsApplicationMessage
        {
            get
            {
                return this.reportsAsApplicationMessage;
            }
            set
            {
                this.SetProperty(value, out this.reportsAsApplicationMessage, () => this.ReportsAsApplicationMessage);
            }
        }

        /// <summary>
        /// Gets the number of running tasks.
        /// </summary>
        public int RunningTasks
        {
            get { return this.runningTasks; }
            // The setter raises no notification itself; callers raise them after leaving the lock.
            private set
            {
                if (this.runningTasks == value)
                    return;

                this.runningTasks = value;

            }
        }

        /// <summary>
        /// Gets the cancellation tokens.
        /// </summary>
        public CancellationTokenStore CancellationTokens
        {
            get { return this.lazyCancellationTokens.Value; }
        }

        /// <summary>
        /// Declares begin of new task.
        /// </summary>
        public void BeginBusyTask()
        {
            // The lock makes the increment and the matching decrement in EndBusyTask atomic when
            // several threads start or end tasks.
            lock (this.taskCountLock)
            {
                this.RunningTasks++;
            }

            // Update identifier of the current task
            TaskToken++;

            // Notifications are raised outside the lock so that handlers never run while it is
            // held.
            this.RaisePropertyChanged(() => this.RunningTasks);
            this.RaisePropertyChanged(() => this.IsBusy);
            this.RaisePropertyChanged(() => this.IsReady);

            if (this.IsBusyChanged != null)
                this.IsBusyChanged(this, EventArgs.Empty);


            // The policy runs after the property and event notifications, so it sees IsBusy
            // already true.
            if (this.TaskPolicy != null)
                this.TaskPolicy.OnBeginTask(this);
        }

        /// <summary>
        /// Declare end of running task.
        /// </summary>
        public void EndBusyTask(TaskResult result)
        {
            lock (this.taskCountLock)
            {
                this.RunningTasks--;
            }

            this.RaisePropertyChanged(() => this.RunningTasks);
            this.RaisePropertyChanged(() => this.IsBusy);
            this.RaisePropertyChanged(() => this.IsReady);

            if (this.IsBusyChanged != null)
                this.IsBusyChanged(this, EventArgs.Empty);

            // Resets happen only when the last running task ends. With two tasks, the first end
            // leaves the count at 1 and keeps progress; the second drops it to 0 and clears
            // progress and the indeterminate flag.
            if (!this.IsBusy)
            {
                this.IsIndeterminate = false;

                this.Progress = 0;
            }

            // Makes WPF re-evaluate CanExecute, so commands that depend on IsReady can enable
            // again.
            CommandManager.InvalidateRequerySuggested();

            // The end hook runs before the error is logged and before ExceptionPolicy sees it.
            if (this.TaskPolicy != null)
                this.TaskPolicy.OnEndTask(this, result);

            if (result.HasError && this.logger.IsErrorEnabled)
                this.logger.Error(result.Exception, "Task error occured.");

            // ExceptionPolicy has a public setter and may be null, so it is called only when set;
            // the error has already been logged either way.
            if (result.HasError)
                this.ExceptionPolicy?.HandleException(this, result.Exception);
        }

        public void ReportBusyMessage(string message)
        {
            this.BusyMessage = message;
        }

        public void ReportProgress(double progress)
        {
            // A numeric report always turns the indeterminate display off before storing the
            // value.
            if (this.IsIndeterminate)
                this.IsIndeterminate = false;

            this.Progress = progress;
        }

        #endregion
    }
}
