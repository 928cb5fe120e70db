/*
 * Keeps one CancellationTokenSource per key, so work started under a key can later be cancelled
 * through that same key. Cancel removes the entry, after which GetOrCreateToken or CreateToken
 * store a fresh, uncancelled source.
 */
using System.Collections.Generic;
using System.Threading;

namespace This.Tasks
{
    public class CancellationTokenStore
    {
        private readonly IDictionary<object, CancellationTokenSource> tokenSources;

        public CancellationTokenStore()
        {
            this.tokenSources = new Dictionary<object, CancellationTokenSource>();
        }

        /// <summary>
        /// Replaces any source already stored under the key without cancelling it. Use
        /// CancelAndCreateToken to cancel the earlier token first.
        /// </summary>
        public CancellationToken CreateToken(object key)
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            this.tokenSources[key] = tokenSource;
            return tokenSource.Token;
        }

        public CancellationToken GetOrCreateToken(object key)
        {
            CancellationTokenSource tokenSource;
            if (!this.tokenSources.TryGetValue(key, out tokenSource))
            {
                tokenSource = new CancellationTokenSource();
                this.tokenSources[key] = tokenSource;
            }

            return tokenSource.Token;
        }

        /// <summary>
        /// Cancels, disposes and removes the source, in that order. An unknown key is ignored.
        /// </summary>
        public void Cancel(object key)
        {
            CancellationTokenSource tokenSource;
            if (this.tokenSources.TryGetValue(key, out tokenSource))
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                this.tokenSources.Remove(key);
            }
        }

        public CancellationToken CancelAndCreateToken(object key)
        {
            this.Cancel(key);
            return this.CreateToken(key);
        }
    }
}
