/*
 * Runs delegates on a synchronization context captured once, the same one TaskProgress uses. Every
 * Send overload calls Post, so it returns before the handler runs. Arguments travel as the post
 * state, either directly or packed into a Tuple, and are unpacked in the posted callback. A null
 * handler is checked only inside the callback and is then skipped.
 */
using System;
using System.Threading;

namespace This.Tasks
{
    public class TaskSynchronization
    {
        #region Properties.

        public SynchronizationContext Context { get; private set; }

        #endregion

        #region Constructors.

        /// <summary>
        /// Ctor.
        /// </summary>
        public TaskSynchronization()
        {
            this.Context = TaskProgressStatics.DefaultContext;
        }

        #endregion

        #region Public methods.

        public void Send(Action handler)
        {
            Context.Post(
                state => {
                    if (handler != null)
                        handler();
                }
                , null);
        }

        /// <summary>
        /// The argument is passed as the post state instead of being captured, so the callback
        /// casts it back to T.
        /// </summary>
        public void Send<T>(T args,Action<T> handler)
        {
            Context.Post(
                state => {
                    T state2 = (T)state;
                    if (handler != null)
                        handler(state2);
                }
                , args);
        }

        /// <summary>
        /// Two or three arguments are packed into one Tuple because Post carries only a single
        /// state object.
        /// </summary>
        public void Send<T1, T2>(T1 arg1, T2 arg2, Action<T1,T2> handler)
        {
            Context.Post(
                state => {
                    Tuple<T1, T2> state2 = (Tuple<T1, T2>)state;
                    if (handler != null)
                        handler(state2.Item1,state2.Item2);
                }
                , Tuple.Create(arg1,arg2));
        }

        public void Send<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, Action<T1, T2, T3> handler)
        {
            Context.Post(
                state => {
                    Tuple<T1, T2, T3> state2 = (Tuple<T1, T2, T3 >)state;
                    if (handler != null)
                        handler(state2.Item1, state2.Item2, state2.Item3);
                }
                , Tuple.Create(arg1, arg2, arg3));
        }

        #endregion

        #region Nested classes.

        internal static class TaskProgressStatics
        {
            /// <summary>
            /// Set when the class is initialized, no later than its first use, to
            /// SynchronizationContext.Current on that thread. If that thread has no context, a
            /// plain SynchronizationContext is used, whose Post queues work to the thread pool. For
            /// example, first use on a WPF UI thread captures the dispatcher context, and every
            /// later TaskProgress and TaskSynchronization posts there.
            /// </summary>
            internal static readonly SynchronizationContext DefaultContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        #endregion
    }
}
