/*
 * Filters sequences of objects lazily by their runtime type, using a single object as both the
 * enumerable and its enumerator. The state field drives the lifecycle: 0 means fresh, 1 means
 * returned by GetEnumerator, 2 means the source is open, and -1 means disposed. Items assignable
 * to TType are tested or projected. Nulls and items of other types always pass through unchanged.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;


namespace This
{

    public abstract class Iterator<TSource> : IEnumerable<TSource>, IEnumerator<TSource>
    {
        internal TSource current;
        internal int state;    // 0 = uninitialized, -1 = disposed, >0 = enumerating
        /// <summary>
        /// The creating thread is recorded so that GetEnumerator reuses this instance only on that
        /// thread.
        /// </summary>
        private int threadId;


        public Iterator()
        {
            threadId = Thread.CurrentThread.ManagedThreadId;
        }


        public TSource Current => current;

        object IEnumerator.Current => Current;

        public virtual void Dispose()
        {
            current = default(TSource);
            state = -1;
        }

        /// <summary>
        /// Only the first call on the creating thread, while state is 0, hands out this instance.
        /// Every other call returns a Clone set to state 1, so two loops over the same iterator
        /// never share a position. MoveNext called before GetEnumerator returns false, because
        /// state is still 0.
        /// </summary>
        public IEnumerator<TSource> GetEnumerator()
        {
            // Note: we return "this" if this is the first time GetEnumerator is called
            // on this instance and the caller is on the same thread that created the
            // iterator. It is not worth to add additional state for tracking this
            // since we don't require that threadId is reset to zero when state becomes
            // -1; hence we have no way of knowing whether this is the first time
            // GetEnumerator is called.
            if (threadId != Thread.CurrentThread.ManagedThreadId || state != 0)
            {
                var duplicate = Clone();
                duplicate.state = 1;
                return duplicate;
            }
            state = 1;
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Reset is not supported. To enumerate again, call GetEnumerator for a fresh clone.
        /// </summary>
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
        public abstract Iterator<TSource> Clone();
        public abstract bool MoveNext();
    }

    /// <summary>
    /// Items of type TType that pass the optional predicate are replaced by selector's result, and
    /// everything else is yielded as it is. For example, with TType int and selector x =&gt; x *
    /// 10, the source {1, "a", null} yields {10, "a", null}.
    /// </summary>
    public class SelectIfTypeEnumerableIterator<TType, TResult> : Iterator<object>
    {
        private IEnumerator<object> enumerator;
        private Func<TType, TResult> selector;
        private IEnumerable<object> source;
        private Func<TType, bool> predicate;

        public SelectIfTypeEnumerableIterator(IEnumerable<object> source, Func<TType, TResult> selector)
        {
            this.source = source;
            this.selector = selector;
        }

        public SelectIfTypeEnumerableIterator(IEnumerable<object> source, Func<TType, bool> predicate, Func<TType, TResult> selector)
        {
            this.source = source;
            this.selector = selector;
            this.predicate = predicate;
        }

        /// <summary>
        /// The predicate may be null here. The three-argument constructor keeps it null, so the
        /// clone takes the same no-predicate path.
        /// </summary>
        public override Iterator<object> Clone()
        {
            return new SelectIfTypeEnumerableIterator<TType, TResult>(source, predicate, selector);
        }


        /// <summary>
        /// Disposes the source enumerator, then the base method clears current and sets state to
        /// -1, so any later MoveNext returns false.
        /// </summary>
        public override void Dispose()
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
            }

            enumerator = null;
            base.Dispose();
        }

        public override bool MoveNext()
        {
            // The source is opened lazily on the first MoveNext after GetEnumerator, which moves
            // state from 1 to 2.
            if (state == 1)
            {
                enumerator = source.GetEnumerator();
                state = 2;
            }
            if (state == 2)
            {
                // Without a predicate, each source item produces exactly one output, so a single
                // step needs no loop.
                if (predicate == null)
                {
                    if (enumerator.MoveNext())
                    {
                        object o = enumerator.Current;
                        if (o != null && typeof(TType).IsAssignableFrom(o.GetType()))
                            current = selector((TType)o);
                        else
                            current = o;
                        return true;
                    }
                }
                else
                {
                    // TType items that fail the predicate are skipped by continue, while items of
                    // other types are never filtered. With TType int, predicate x > 1 and selector
                    // x * 10, the source {1, 2, "a"} yields {20, "a"}.
                    while (enumerator.MoveNext())
                    {
                        object o = enumerator.Current;
                        Type type = typeof(TType);
                        if (o != null && type.IsAssignableFrom(o.GetType()))
                        {

                            if (!predicate((TType)o))
                                continue;
                            current = selector((TType)o);

                        }
                        else
                            current = o;
                        return true;
                    }
                }
                // Reaching the end of the source disposes the iterator, so later MoveNext calls
                // return false without touching the finished enumerator.
                Dispose();
            }
            return false;
        }
    }

    /// <summary>
    /// Keeps a TType item only when the predicate is true, and yields it unchanged rather than
    /// projected. Nulls and other types are always kept. With predicate x &gt; 1, the source {1, 2,
    /// "a", null} yields {2, "a", null}.
    /// </summary>
    public class WhereIfTypeEnumerableIterator<TType> : Iterator<object>
    {
        private IEnumerator<object> enumerator;
        private Func<TType, bool> predicate;
        private IEnumerable<object> source;

        public WhereIfTypeEnumerableIterator(IEnumerable<object> source, Func<TType, bool> predicate)
        {
            this.source = source;
            this.predicate = predicate;
        }

        public override Iterator<object> Clone()
        {
            return new WhereIfTypeEnumerableIterator<TType>(source, predicate);
        }
        public override void Dispose()
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
            }

            enumerator = null;
            base.Dispose();
        }

        public override bool MoveNext()
        {
            if (state == 1)
            {
                enumerator = source.GetEnumerator();
                state = 2;
            }
            if (state == 2)
            {
                while (enumerator.MoveNext())
                {
                    object o = enumerator.Current;
                    Type type = typeof(TType);
                    if (o != null && type.IsAssignableFrom(o.GetType()))
                    {

                        if (!predicate((TType)o))
                            continue;

                    }
                    current = o;
                    return true;
                }
                Dispose();
            }
            return false;
        }
    }

}
