/*
 * Lets services run callbacks on a WPF UI thread through IDispatcherWrapper. DispatcherWrapper
 * forwards each call to a real Dispatcher. TestDispatcherWrapper runs Invoke callbacks inline on
 * the caller's thread and InvokeAsync callbacks on the thread pool, so code can run without a
 * dispatcher loop.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DrameDor.Services.DispatcherInterface
{
    /// <summary>
    ///     Wrapper around the WPF <see cref="Dispatcher" /> class
    /// </summary>
    public class DispatcherWrapper : IDispatcherWrapper
    {
        private readonly Dispatcher dispatcher;

        /// <summary>
        ///     Initializes a new instance of the <see cref="DispatcherWrapper" /> class
        /// </summary>
        /// <param name="dispatcher">Wrapped <see cref="Dispatcher" /> instance.</param>
        public DispatcherWrapper(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public Dispatcher InternalDispatcher => dispatcher;

        /// <inheritdoc />
        public async Task InvokeAsync(Action callback)
        {
            await dispatcher.InvokeAsync(callback).Task;
        }

        /// <inheritdoc />
        public async Task InvokeAsync(Func<Task> callback)
        {
            // The outer await finishes once the dispatcher has run the callback and handed back
            // its Task; the inner await waits for that Task, so the caller resumes only after the
            // asynchronous work ends and sees its exceptions.
            await await dispatcher.InvokeAsync(callback).Task;
        }

        /// <inheritdoc />
        public void Invoke(Action callback)
        {
            dispatcher.Invoke(callback);
        }

        /// <inheritdoc />
        public void Invoke(Action callback, DispatcherPriority priority)
        {
            dispatcher.Invoke(callback, priority);
        }
    }

    public class TestDispatcherWrapper : IDispatcherWrapper
    {
        /// <summary>
        /// Dispatcher.CurrentDispatcher returns, or creates, the dispatcher of whichever thread
        /// reads this property.
        /// </summary>
        public Dispatcher InternalDispatcher => Dispatcher.CurrentDispatcher;

        public void Invoke(Action callback)
        {
            callback.Invoke();
        }

        public void Invoke(Action callback, DispatcherPriority priority)
        {
            callback.Invoke();
        }

        public async Task InvokeAsync(Action callback)
        {
            await Task.Run(() => callback.Invoke());
        }

        public async Task InvokeAsync(Func<Task> callback)
        {
            await Task.Run(callback);
        }
    }
}
