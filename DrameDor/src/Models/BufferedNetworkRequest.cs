/*
 * Represents an HTTP request that is queued and sent later. The caller awaits Awaitable, while
 * another component sends the request and settles the outcome through TryParse, TryResolveWith,
 * FailPermanently or Cancel. The non-generic base completes a result-less TaskCompletionSource.
 * The generic subclass keeps its own TaskCompletionSource<T> and overrides all four settling
 * methods, so only the typed task is completed. Retry settings, the authorisation flag, progress
 * and the cancellation token are plain state for whatever sends the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharedFunctions;
using ILogger = Serilog.ILogger;

namespace DrameDor.Models
{
    public class BufferedNetworkRequest
    {
        public Task Awaitable { get; }
        public string Url { get; }
        public HttpContent Content { get; }
        public HttpMethod HttpMethod { get; }
        public bool RetryOnFail { get; set; } = true;
        public List<HttpStatusCode> RetryOnStatus { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public ProgressDetailContainer<long> Progress { get; set; }
        public bool RequiresAuthorisation { get; set; }
        public HttpResponseMessage Response { get; set; }
        public virtual Func<object> CancelAndReturnIfNotNull { get;set; }


        public int RetryCount { get; set; }
        public int MaxRetries { get; set; } = 10;

        /// <summary>
        /// The task is settled once: SetResult and SetException throw if it is already complete, so
        /// a second TryParse, TryResolveWith or FailPermanently call fails, while Cancel uses
        /// TrySetCanceled and is ignored after completion.
        /// </summary>
        readonly TaskCompletionSource completionSource;

        public BufferedNetworkRequest(string url, HttpMethod httpMethod, HttpContent content = null, bool requiresAuth = true, bool retryOnFail = true, CancellationToken cancellation = default, ProgressDetailContainer<long> progress = null)
        {
            Url = url;
            HttpMethod = httpMethod;
            Content = content;
            RequiresAuthorisation = requiresAuth;
            RetryOnFail = retryOnFail;
            RetryOnStatus = new List<HttpStatusCode>();
            CancellationToken = cancellation;
            Progress = progress;
            completionSource = new TaskCompletionSource();
            Awaitable = completionSource.Task;
        }

        public virtual void FailPermanently(string reason, Exception e = null)
        {
            completionSource.SetException(new InvalidOperationException(reason, e));
        }

        public virtual void Cancel()
        {
            completionSource.TrySetCanceled(CancellationToken);
        }

        public virtual async Task<bool> TryParse(HttpResponseMessage response, ILogger logger = null)
        {
            await ValueTask.CompletedTask;
            Response = response;
            // The base ignores the body and only stores the response before signalling completion.
            completionSource.SetResult();
            return true;
        }

        public virtual bool TryResolveWith(object result)
        {
            completionSource.SetResult();
            return true;
        }

        public override string ToString()
        {
            return $"{Url} - {HttpMethod}";
        }
    }

    public class BufferedNetworkRequest<T> : BufferedNetworkRequest
    {
        /// <summary>
        /// Hides the base Awaitable; a caller holding this object through the base type sees the
        /// base task, which the overrides below never complete.
        /// </summary>
        public new Task<T> Awaitable { get; }

        readonly TaskCompletionSource<T> completionSource;

        public BufferedNetworkRequest(string url, HttpMethod httpMethod, HttpContent content = null, bool requiresAuth = true, bool retryOnFail = true, CancellationToken cancellation = default) : base(url, httpMethod, content, requiresAuth, retryOnFail, cancellation)
        {
            completionSource = new TaskCompletionSource<T>();
            Awaitable = completionSource.Task;
        }

        public override async Task<bool> TryParse(HttpResponseMessage response, ILogger logger = null)
        {
            // Stream results are handed over unread, so the caller consumes the body itself;
            // anything else is read as text and deserialised as JSON, and a JSON body of null
            // gives default(T).
            if (typeof(Stream).IsAssignableFrom(typeof(T)))
            {
                completionSource.SetResult((T) (object) (await response.Content.ReadAsStreamAsync()));
            }
            else
            {
                var jsonString = await response.Content.ReadAsStringAsync();
                completionSource.SetResult(JsonConvert.DeserializeObject<T>(jsonString) ?? default(T));
            }

            Response = response;
            return true;
        }

        public override bool TryResolveWith(object result)
        {
            // Returns false and leaves the task pending when the value is null or not a T, so the
            // caller can settle it another way.
            if (result != null && result is T resultT)
            {
                completionSource.SetResult(resultT);
                return true;
            }

            return false;
        }

        public override void FailPermanently(string reason, Exception e = null)
        {
            // Invalid JSON reaches the awaiter as the JsonReaderException that ApiFileService catches.
            completionSource.SetException(e is JsonReaderException ? e : new InvalidOperationException(reason, e));
        }

        public override void Cancel()
        {
            completionSource.TrySetCanceled(CancellationToken);
        }
    }
}
