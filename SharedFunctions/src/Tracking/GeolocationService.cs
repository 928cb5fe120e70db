/*
 * Looks up an IP address's location from the geoPlugin JSON service and caches results in memory.
 * GetLocation checks the cache first and calls the service only on a miss. A result is cached only
 * when the body reports status "200" and a Location is built, so failed lookups return null and
 * are retried on the next call.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace SharedFunctions.Tracking
{
    public class GeolocationService
    {
        /// <summary>
        /// Static, so all instances share one cache; the first constructed instance creates it.
        /// </summary>
        private static LocationCache cache;
        private readonly HttpClient client;
        private readonly ILogger<GeolocationService> logger;

        public GeolocationService(IHttpClientFactory clientFactory, ILogger<GeolocationService> logger)
        {
            if (cache == null)
            {
                cache = new LocationCache();
            }

            client = clientFactory.CreateClient();
            client.BaseAddress = new Uri("http://www.geoplugin.net/");
            this.logger = logger;
        }

        public async Task<Location> GetLocation(IPAddress ip)
        {
            var result = cache.GetLocation(ip);

            if (result == null)
            {
                // Network and JSON parse errors here are outside the try and propagate to the
                // caller.
                var response = await client.GetAsync($"json.gp?ip={ip}");

                if (response.IsSuccessStatusCode)
                {
                    JObject requestObject = JObject.Parse(await response.Content.ReadAsStringAsync());
                    if ((string)requestObject["geoplugin_status"] == "200")
                    {
                        try
                        {
                            result = new Location(requestObject);
                            cache.SetLocation(ip, result);
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e.Message, e);
                        }
                    }
                }
            }
            return result;
        }
    }
}
