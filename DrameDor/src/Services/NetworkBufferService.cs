/*
 * Queues HTTP requests in three priority channels and drains them on five dedicated threads that
 * loop forever: one serves only the high queue, and four serve high, then normal, then background.
 * Callers enqueue through DoRequest and await the request's Awaitable, which a worker completes by
 * parsing, resolving or failing the request. Each response goes through a chain that picks one of
 * three outcomes: parse it, retry the same request on the next pass, or fail it permanently. After
 * every attempt the worker updates shared API and ping reachability flags, which set the idle
 * delay and choose the connection or server error notification.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using This.Events;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;

namespace DrameDor.Services
{
    public class NetworkBufferService
    {
        /// <summary>
        /// Declared in ascending order, so the &lt;= comparisons in ProcessRequests treat a lower
        /// minimum as accepting more queues.
        /// </summary>
        public enum Priority { Background, Normal, High }
        /// <summary>
        /// Number of general workers started alongside the high-only worker with index 0.
        /// </summary>
        private const int maxConcurrency = 4;
        /// <summary>
        /// Minimum gap between reachability probes in CheckAndReportNetworkStatus.
        /// </summary>
        private const int recheckConnectionMs = 1000;
        private const int httpClientTimeoutMinutes = 10;
        private readonly AuthorisationService auth;
        private readonly IEventAggregator events;
        private readonly IConfigService config;
        private readonly INotificationService notifications;
        private readonly ILogger logger;
        private readonly HttpClient client;
        /// <summary>
        /// Used for requests with RequiresAuthorisation false; OnLoggedIn only sets the bearer
        /// token on client, so this client never sends one.
        /// </summary>
        private readonly HttpClient noAuthClient;
        /// <summary>
        /// Unbounded channels, so TryWrite in DoRequest does not have to wait for space and
        /// enqueuing never blocks the caller.
        /// </summary>
        private readonly Channel<BufferedNetworkRequest> backgroundQueue;
        private readonly Channel<BufferedNetworkRequest> normalQueue;
        private readonly Channel<BufferedNetworkRequest> priorityQueue;
        public string ApiUrl { get; private set; }

        public NetworkBufferService(
            AuthorisationService authorisationService, 
            IEventAggregator eventAggregator, 
            IConfigService configService,
            INotificationService notificationService,
            ILogger logger)
        {
            this.auth = authorisationService;
            this.events = eventAggregator;
            this.config = configService;
            this.notifications = notificationService;
            this.logger = logger;
            // Both clients use this as BaseAddress, so request URLs are resolved relative to it.
            ApiUrl = config.Get<string>(ConfigKeys.StoneApiUrl);

            backgroundQueue = Channel.CreateUnbounded<BufferedNetworkRequest>();
            normalQueue = Channel.CreateUnbounded<BufferedNetworkRequest>();
            priorityQueue = Channel.CreateUnbounded<BufferedNetworkRequest>();


            client = new HttpClient();
            client.BaseAddress = new Uri(ApiUrl);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = TimeSpan.FromMinutes(httpClientTimeoutMinutes);
            noAuthClient = new HttpClient();
            noAuthClient.BaseAddress = new Uri(ApiUrl);
            noAuthClient.DefaultRequestHeaders.Accept.Clear();
            noAuthClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            noAuthClient.Timeout = TimeSpan.FromMinutes(httpClientTimeoutMinutes);
            // The token is attached only when a login event arrives; requests sent earlier on
            // client go without an Authorization header.
            events.GetEvent<LoggedInEvent>().Subscribe(OnLoggedIn);
            // Creates the first pair of error notifications before any worker can reach
            // CheckAndReportNetworkStatus.
            RefreshNotifications();
            // Must exist before the workers start, since ProcessRequests writes to it first thing.
            threadStatus = new ConcurrentDictionary<int, string>();
            // Index 0 gets minimum priority High, so it only ever reads priorityQueue and keeps
            // high-priority work moving while the other workers are busy.
            Thread thread = new Thread(async () => await ProcessRequests(Priority.High, 0));
            thread.Start();
            // Starts workers 1 to 4 with minimum Background, so each takes high, normal and
            // background work in that order.
            for (var i = 1; i <= maxConcurrency; i++)
            {
                // Copies the loop variable so each thread captures its own index.
                var index = i;
                thread = new Thread(async () => await ProcessRequests(Priority.Background, index));
                thread.Start();
            }
        }

        /// <summary>
        /// Routes the request into the channel matching its priority and returns its Awaitable,
        /// which finishes when a worker resolves or fails it; any value other than Background or
        /// High goes to the normal queue.
        /// </summary>
        public Task DoRequest(BufferedNetworkRequest request, Priority priority = Priority.Normal)
        {
            if (priority == Priority.Background)
            {
                backgroundQueue.Writer.TryWrite(request);

            }
            else if (priority == Priority.High)
            {
                priorityQueue.Writer.TryWrite(request);
            }
            else
            {
                normalQueue.Writer.TryWrite(request);
            }
            return request.Awaitable;
        }

        /// <summary>
        /// Same routing as the non-generic overload, returning the typed Awaitable so callers
        /// receive the parsed T.
        /// </summary>
        public Task<T> DoRequest<T>(BufferedNetworkRequest<T> request, Priority priority = Priority.Normal)
        {
            if (priority == Priority.Background)
            {
                backgroundQueue.Writer.TryWrite(request);

            }
            else if (priority == Priority.High)
            {
                priorityQueue.Writer.TryWrite(request);
            }
            else
            {
                normalQueue.Writer.TryWrite(request);
            }
            return request.Awaitable;
        }

        /// <summary>
        /// Worker loop; request carries over between iterations whenever a response calls for a
        /// retry, so the same request is sent again on the next pass instead of a new one being
        /// dequeued.
        /// </summary>
        private async Task ProcessRequests(Priority minimumPriority, int threadIndex)
        {
            threadStatus.TryAdd(threadIndex, "Starting");
            try
            {
                BufferedNetworkRequest request = null;
                while (true)
                {
                    // Only dequeues when idle, in the order priority, normal, background. Example:
                    // with minimumPriority Background and only the normal queue non-empty, the
                    // priority read fails, the normal read succeeds and the background read is
                    // skipped. With minimumPriority High the normal and background reads never
                    // run.
                    if (request == null)
                        if (!priorityQueue.Reader.TryRead(out request))
                            if (minimumPriority <= Priority.Normal && !normalQueue.Reader.TryRead(out request))
                                if (minimumPriority <= Priority.Background)
                                    backgroundQueue.Reader.TryRead(out request);
                    // Records the URL being handled, or null when idle, under this worker's index.
                    threadStatus[threadIndex] = request?.Url;
                    if (request == null)
                    {
                        // Idle poll: 200 ms while both reachability flags are true, otherwise 2000
                        // ms.
                        await Task.Delay(wasAPIResponding && wasGoogleReachable ? 200 : 2000);
                        continue;
                    }
                    // Checked before every send, including retries of a request held over from the
                    // previous pass.
                    if (request.CancellationToken.IsCancellationRequested)
                    {
                        request.Cancel();
                        request = null;
                        continue;
                    }
                    // If the request can produce its result without the network and TryResolveWith
                    // accepts it, the request is dropped and no HTTP call is made.
                    if(request.CancelAndReturnIfNotNull != null)
                        if(request.TryResolveWith(request.CancelAndReturnIfNotNull()))
                        {
                            logger.Debug($"Skipped processing {request.Url} due to redundancy condition");
                            request = null;
                            continue;
                        }
                    HttpClient currentClient = request.RequiresAuthorisation ? client : noAuthClient;

                    logger.Debug($"Processing request {request}");
                    HttpResponseMessage response = null;
                    try
                    {
                        // Result waits for the call and wraps any failure in an
                        // AggregateException, handled below; an unsupported method leaves response
                        // null.
                        switch(request.HttpMethod.Method)
                        {
                            case "POST":
                                response = currentClient.PostAsync(request.Url, request.Content).Result;
                                break;
                            case "PUT":
                                response = currentClient.PutAsync(request.Url, request.Content).Result;
                                break;
                            case "DELETE":
                                response = currentClient.DeleteAsync(request.Url).Result;
                                break;
                            case "GET":
                                response = currentClient.GetAsync(request.Url).Result;
                                break;
                            default:
                                request.FailPermanently($"Httpmethod {request.HttpMethod.Method} is not supported");
                                break;
                        }
                    }
                    catch (AggregateException e)
                    {
                        // Every inner exception is marked handled, so nothing is rethrown. An
                        // HttpRequestException leaves response null and the request is judged by
                        // the network-failure branches below, while a TaskCanceledException, which
                        // HttpClient also raises on timeout, fails it at once and clears request.
                        e.Handle(x =>
                        {
                            logger.Debug(x, $"Exception in network request: {x.GetType()} {x.Message}");
                            if (x is HttpRequestException)
                            {
                                return true;
                            }
                            else if (x is TaskCanceledException)
                            {
                                request.FailPermanently("Cancelled", x);
                                request = null;
                                return true; ;
                            }
                            else
                            {
                                logger.Error(x, x.Message);
                                return true;
                            }
                        });

                    }

                    // A 401 is checked with a HEAD to the auth endpoint; only a second 401 raises
                    // AuthenticationFailedEvent, so a 401 caused by the request itself does not
                    // force sign-in again. A network failure in that check leaves the request to
                    // its retries below.
                    if (response?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        var httpRequest = new HttpRequestMessage(HttpMethod.Head, "api/Stream/AuthCheck");
                        try
                        {
                            var secondResponse = await client.SendAsync(httpRequest);
                            if (secondResponse.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                logger.Debug($"Authentication failed, attempting to reauthenticate");
                                events.GetEvent<AuthenticationFailedEvent>().Publish(null);
                            }
                        }
                        catch (HttpRequestException x)
                        {
                            logger.Debug(x, $"Exception in authentication check: {x.Message}");
                        }
                    }
                    // On a successful status, a false result from TryParse keeps the request so it
                    // is sent again on the next pass; if parsing throws, the request fails with
                    // the response body in the message.
                    if (response?.IsSuccessStatusCode == true)
                    {   
                        try
                        {
                            if (await request.TryParse(response, logger))
                                request = null;
                        }
                        catch (Exception x)
                        {
                            logger.Error(x, x.Message);
                            request.Response = response;
                            request.FailPermanently($"HttpRequest ({request}) returned invalid data: {await response.Content.ReadAsStringAsync()}", x);
                            request = null;
                        }
                    }
                    else if (response != null && request?.RetryOnStatus?.Contains(response.StatusCode) == true)
                    {
                        //Retry
                        logger.Debug($"Retrying request ({request})");
                    }
                    else if (response?.StatusCode == HttpStatusCode.BadRequest)
                    {
                        request.Response = response;
                        request.FailPermanently("HttpRequest failed with bad request");
                        logger.Warning($"HttpRequest ({request}) failed with a bad request status. This probably means the content being requested does not exist. It will not be retried");
                        request = null;
                    }
                    else if (response == null && request?.RetryOnFail == false || request?.RetryCount >= request?.MaxRetries)
                    {
                        request.Response = response;
                        request.FailPermanently("HttpRequest failed with network error");
                        logger.Warning($"HttpRequest ({request}) failed with network error. This probably means there is a connectivity error. It will not be retried");
                        request = null;
                    }
                    else if(response != null)
                    {
                        request.Response = response;
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            logger.Debug($"HttpRequest ({request}) returned failure response {response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
                        else
                            logger.Warning($"HttpRequest ({request}) returned failure response {response.StatusCode}: {await response.Content.ReadAsStringAsync()}\nRequest details: url={request.Url} content={request.Content}");
                        request.RetryCount++;
                    }

                    // A missing response forces a reachability probe, still limited to one per
                    // recheckConnectionMs; the probe updates the flags used for the delay below.
                    var connectionIsWorking = await CheckAndReportNetworkStatus(response == null);
                    
                    if (response != null && request != null)
                    {
                        logger.Debug($"Request ({request}) completed with response {response?.StatusCode}");
                    }
                    else if (request != null)
                    {
                        logger.Debug($"HttpRequest ({request}) failed with network error. This probably means there is a connectivity error. It will not be retried");
                    }
                    currentClient = null;
                    response = null;
                    // Pause between attempts, including retries of the same request: 200 ms when
                    // both flags are true, otherwise 2000 ms.
                    await Task.Delay(wasAPIResponding && wasGoogleReachable ? 200 : 2000);
                }
            }
            catch (Exception x)
            {
                // Any exception escaping the loop is logged here and ends this worker's loop.
                logger.Error(x, $"Unexpected error during network transfer: {x.Message}");
            }
        }
        /// <summary>
        /// Handles LoggedInEvent by putting the current access token from the authorisation service
        /// on client; noAuthClient is left untouched.
        /// </summary>
        private void OnLoggedIn(string userId)
        {
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.Result.AccessToken);
        }

        /// <summary>
        /// Sends a HEAD to the IsAlive endpoint through the authorised client and pings the
        /// configured connectivity address with a 300 ms timeout, storing each outcome in its flag.
        /// Any exception, including a missing or unparsable address, counts as unreachable. Returns
        /// true only when both checks succeed.
        /// </summary>
        private async Task<bool> IsConnectionWorking()
        {
            var url = "api/Stream/IsAlive";
            try
            {
                var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                wasAPIResponding = response.IsSuccessStatusCode;
            }
            catch
            {
                wasAPIResponding = false;
            }
            var pingSender = new Ping();
            var options = new PingOptions();
            options.DontFragment = true;
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            int timeout = 300;
            try
            {
                PingReply reply = pingSender.Send(IPAddress.Parse(config.Get<string>(ConfigKeys.ConnectivityCheckAddress)), timeout, buffer, options);
                wasGoogleReachable = reply.Status == IPStatus.Success;
            }
            catch
            {
                wasGoogleReachable = false;
            }
            return wasAPIResponding && wasGoogleReachable;
        }

        /// <summary>
        /// Shared by all workers; written by IsConnectionWorking and read for the loop delays and
        /// the choice of notification.
        /// </summary>
        bool wasGoogleReachable = false;
        bool wasAPIResponding = false;
        /// <summary>
        /// Time of the last probe, used to allow at most one probe per recheckConnectionMs.
        /// </summary>
        private DateTime lastCheckedConnection;
        /// <summary>
        /// The error notification currently shown, or null while the API is considered reachable.
        /// </summary>
        private Notification currentNotification;
        private Notification connectionErrorNotification;
        private Notification serverErrorNotification;
        private readonly ConcurrentDictionary<int, string> threadStatus;

        /// <summary>
        /// Probes only when forced or when a flag is false, and only if the last probe is more than
        /// recheckConnectionMs old, so the flags can be up to a second stale. A responding API
        /// takes precedence over the ping result: it clears any shown error, announces recovery and
        /// creates new notification objects for the next outage. Otherwise the connection error is
        /// chosen when the ping fails, else the server error, and the chosen notification is
        /// renewed so it stays visible.
        /// </summary>
        private async Task<bool> CheckAndReportNetworkStatus(bool forceCheck)
        {
            if ((forceCheck || !wasAPIResponding || !wasGoogleReachable)  && lastCheckedConnection < DateTime.Now - TimeSpan.FromMilliseconds(recheckConnectionMs))
            {
                await IsConnectionWorking();
                lastCheckedConnection = DateTime.Now;
            }
            if (wasAPIResponding)
            {
                if (currentNotification != null)
                {
                    connectionErrorNotification.HasProgress = false;
                    serverErrorNotification.HasProgress = false;
                    notifications.Notify("Connection issue resolved", NotificationType.Success);
                    currentNotification = null;
                    RefreshNotifications();
                }
                return true;
            }
            else if(!wasGoogleReachable)
            {
                // Switching from the server error to the connection error stops the server
                // notification's spinner.
                if(currentNotification == serverErrorNotification)
                    serverErrorNotification.HasProgress = false;
                currentNotification = connectionErrorNotification;
                notifications.RenewNotification(currentNotification);
            }
            else
            {
                currentNotification = serverErrorNotification;
            }
            if(currentNotification != null)
                notifications.RenewNotification(currentNotification);
            return wasAPIResponding && wasGoogleReachable;
        }

        /// <summary>
        /// Stops the spinners of the previous pair and creates a new pair, each with a progress
        /// spinner, so a later outage shows new objects rather than the ones already resolved.
        /// </summary>
        private void RefreshNotifications()
        {
            if(connectionErrorNotification != null) connectionErrorNotification.HasProgress = false;
            connectionErrorNotification = new Notification(NotificationType.Failure, "Internet disconnected", "The internet appears to be disconnected, please check all cables and if necessary restart your modem. If the connection issues can be resolved while DrameDor is still running, it will reconnect and no work will be lost.", null, true);
            if (serverErrorNotification != null) serverErrorNotification.HasProgress = false;
            serverErrorNotification = new Notification(NotificationType.Failure, "Server unreachable", "The DrameDor server is not responding, if this state does not resolve please contact the developers through the in application help system or at support@helpdesk.example. If the connection issues can be resolved while DrameDor is still running, it will reconnect and no work will be lost.", null, true);
        }
    }
}
