/*
 * Stores Location objects in the process-wide MemoryCache.Default, keyed by the IP's text form, so
 * every instance shares entries.
 */
using System;
using System.Runtime.Caching;
using System.Net;

namespace SharedFunctions.Tracking
{
    public class LocationCache
    {
        private readonly MemoryCache cache;
        public LocationCache()
        {
            cache = MemoryCache.Default;
        }

        public Location GetLocation(IPAddress ip)
        {
            return cache[ip.ToString()] as Location;
        }

        internal void SetLocation(IPAddress ip, Location location)
        {

            CacheItemPolicy policy = new CacheItemPolicy();
            // Sliding: each read within 48 hours keeps the entry alive for another 48 hours.
            policy.SlidingExpiration = TimeSpan.FromHours(48);
            cache.Set(ip.ToString(), location, policy);
        }
    }
}
