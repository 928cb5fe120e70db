using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Metrics;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SharedFunctions.Tracking
{
    /// <summary>
    /// Sends analytics to Application Insights through a TelemetryClient.
    /// </summary>
    public class AppInsightsAnalyticsProvider : IAnalyticsProvider
    {
        private readonly TelemetryClient telemetryClient;
        private readonly ILogger<AppInsightsAnalyticsProvider> logger;

        public AppInsightsAnalyticsProvider(TelemetryClient telemetryClient, ILogger<AppInsightsAnalyticsProvider> logger)
        {
            
            this.telemetryClient = telemetryClient;
    
            this.logger = logger;
        }

        //smoothest way which we can force this to be synchronous-ish,
        //see Track method in one of our authentication functions
        public async Task<bool> TrackAsync(Dictionary<string,string> props, string userId, string sessionId, bool anonymous = false, string countryCode = null, string city = null)
        {
            await Task.CompletedTask;
            
            if (countryCode != null)
            {
                // Dictionary.Add throws if props already has countryCode or city. props must
                // contain "EventName", or a KeyNotFoundException is thrown.
                props.Add("countryCode", countryCode);
            }

            if (city != null)
            {
                props.Add("city", city);
            }

            // User and session IDs are set on the shared client context, so concurrent calls can
            // attach each other's IDs.
            telemetryClient.Context.User.Id = userId;
            telemetryClient.Context.Session.Id = sessionId;
            telemetryClient.TrackEvent(StringUtils.Sanitise(props["EventName"]), props);

            return true;
        }

        //only used to track things as some sort of measurement which is aggregates, i.e. "signups since last time I looked"
        public async Task<bool> Count(string propertyName, int increment)
        {
            await Task.CompletedTask;

            // Measurement metrics are aggregated before sending, so single increments show up as
            // sums and counts per period.
            var metric = telemetryClient.GetMetric(propertyName, MetricConfigurations.Common.Measurement());
            
            metric.TrackValue(increment);

            return true;
        }

        /// <summary>
        /// No-op that always reports success.
        /// </summary>
        public async Task<bool> Identify(string registeredId, string anonId)
        {
            await Task.CompletedTask;
            return true;
        }
    }
}
