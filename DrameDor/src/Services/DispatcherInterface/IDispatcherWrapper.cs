using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DrameDor.Services.DispatcherInterface
{
    public interface IDispatcherWrapper
    {
        /// <summary>
        /// Exposed so code needing the raw Dispatcher can use it; the wrapper lets services be
        /// tested without WPF.
        /// </summary>
        Dispatcher InternalDispatcher { get; }
        Task InvokeAsync(Action callback);
        /// <summary>
        /// Completes when the callback's task does, so an async callback is awaited to its end.
        /// </summary>
        Task InvokeAsync(Func<Task> callback);
        void Invoke(Action callback);
        /// <summary>
        /// Priority controls where the callback sits in the dispatcher queue.
        /// </summary>
        void Invoke(Action callback, DispatcherPriority priority);
    }
}
