/*
 * Deep copies objects with a Json.NET round trip. ISyncObject instances are refused by Clone and
 * must go through CloneSyncObject, which also calls EnableSync on the copy.
 */
using System;
using Newtonsoft.Json;
using DrameDor.Models;

namespace DrameDor.Utils
{
    public static class GeneralUtils
    {
        public static T Clone<T>(this T source)
        {
            if (source is ISyncObject)
            {
                throw new InvalidOperationException("Unable to use basic clone on an ISyncObject, please use CloneSyncObject");
            }

            // Only what Json.NET serializes with default settings reaches the copy.
            string serialized = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<T>(serialized);
        }
        public static T CloneSyncObject<T>(this T source) where T : ISyncObject
        {

            string serialized = JsonConvert.SerializeObject(source);
            T ret = JsonConvert.DeserializeObject<T>(serialized);
            ret.EnableSync();
            return ret;
        }

    }
}
