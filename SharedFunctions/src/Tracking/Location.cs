/*
 * Flattened copy of one geoPlugin JSON response, with each field read from its geoplugin_-prefixed
 * key.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SharedFunctions.Tracking
{
    public class Location
    {
        public string City { get; set; }
        public string Region { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string AreaCode { get; set; }
        public string DmaCode { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public bool InEU { get; set; }
        /// <summary>
        /// EuVATrate, the coordinates, the accuracy radius and the conversion factor are the only
        /// numeric fields; all other service values stay strings, including AreaCode and DmaCode.
        /// </summary>
        public double EuVATrate { get; set; }
        public string ContinentCode { get; set; }
        public string ContinentName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double LocationAccuracyRadius { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencySymbol { get; set; }
        public string CurrencySymbol_UTF8 { get; set; }
        public double CurrencyConversionFactor { get; set; }

        /// <summary>
        /// Missing string keys leave the property null; casting a token that is an object or array
        /// to string throws, and GeolocationService catches what this constructor throws.
        /// </summary>
        public Location(JObject data)
        {
            City = (string)data["geoplugin_city"];
            Region = (string)data["geoplugin_region"];
            RegionCode = (string)data["geoplugin_regionCode"];
            RegionName = (string)data["geoplugin_regionName"];
            AreaCode = (string)data["geoplugin_areaCode"];
            DmaCode = (string)data["geoplugin_dmaCode"];
            CountryCode = (string)data["geoplugin_countryCode"];
            CountryName = (string)data["geoplugin_countryName"];
            // Only the exact string "1" counts as in the EU; "0", a missing key or any other value
            // gives false.
            InEU = ((string)data["geoplugin_inEU"]) == "1";
            // geoPlugin writes numbers with a decimal point whatever the machine's culture. A
            // missing or invalid value gives 0.
            double.TryParse((string)data["geoplugin_euVATrate"], NumberStyles.Float, CultureInfo.InvariantCulture, out double euVat);
            EuVATrate = euVat;
            ContinentCode = (string)data["geoplugin_continentCode"];
            ContinentName = (string)data["geoplugin_continentName"];
            // A genuine 0 coordinate and an absent one both end up as 0, so 0 alone does not mean
            // the position is known.
            double.TryParse((string)data["geoplugin_latitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude);
            Latitude = latitude;
            double.TryParse((string)data["geoplugin_longitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude);
            Longitude = longitude;
            double.TryParse((string)data["geoplugin_locationAccuracyRadius"], NumberStyles.Float, CultureInfo.InvariantCulture, out double accuracy);
            LocationAccuracyRadius = accuracy;
            CurrencyCode = (string)data["geoplugin_currencyCode"];
            CurrencySymbol = (string)data["geoplugin_currencySymbol"];
            CurrencySymbol_UTF8 = (string)data["geoplugin_currencySymbol_UTF8"];
            // The response key is geoplugin_currencyConverter; the property is named
            // CurrencyConversionFactor.
            double.TryParse((string)data["geoplugin_currencyConverter"], NumberStyles.Float, CultureInfo.InvariantCulture, out double conversionFactor);
            CurrencyConversionFactor = conversionFactor;
        }


    }
}
