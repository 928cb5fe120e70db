using System.Collections.Generic;
using System.Threading.Tasks;

namespace SharedFunctions.Tracking
{
    /// <summary>
    /// An analytics back end: events with properties, aggregated counts and user identification.
    /// </summary>
    public interface IAnalyticsProvider
    {
        Task<bool> TrackAsync(Dictionary<string, string> props, string userId, string sessionId, bool anonymous = false, string countryCode = null, string city = null);

        Task<bool> Count(string propertyName, int increment);

        Task<bool> Identify(string registeredId, string anonId);
    }
}
