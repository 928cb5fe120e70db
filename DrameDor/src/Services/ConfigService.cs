/*
 * Keeps the user settings as one in-memory JSON object. On load, the stored file is replaced by
 * the default appsettings.json shipped beside the executable when the file is missing or its
 * ConfigVersion is below 10. The file lives in the packaged app's local folder when that path is
 * available, and under LocalApplicationData\DrameDor otherwise. Its name includes the build
 * configuration. Get reads typed values and writes back defaults for keys it cannot find, while
 * Set and GetSettingsFile save the whole object to disk at once.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using DrameDor.Configuration;

namespace DrameDor.Services
{
    public class ConfigService : IConfigService
    {
        /// <summary>
        /// Replaced in the constructor by the assembly's configuration attribute; if that attribute
        /// is absent this becomes null and the file name is "usersettings..json".
        /// </summary>
        public static string AssemblyConfiguration { get; private set; } = "Release";

        public static string AppSettingsPath { get; private set; }

        public const int ConfigVersion = 10;

        private readonly ILogger logger;
        private readonly INotificationService notification;
        private readonly JObject json;

        private readonly string userSettingsPath;

        public ConfigService(ILogger logger, INotificationService notificationService)
        {
            // When this call yields null, the constructor uses the LocalApplicationData folder
            // below instead.
            AppSettingsPath = SharedFunctions.ExceptionUtils.OutsourceException(GetWindowsStorageAppdata);
            if (AppSettingsPath == null)
            {
                AppSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameDor");
            }
            // The folder holding the entry assembly, which is where the default appsettings.json
            // is read from.
            var basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            this.logger = logger;
            this.notification = notificationService;

            logger.Debug("Starting configservice");

            AssemblyConfiguration = typeof(ConfigService).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;

            var userSettingsFileName = "usersettings." + AssemblyConfiguration + ".json";
            userSettingsPath = Path.Combine(AppSettingsPath, userSettingsFileName);


            Directory.CreateDirectory(Path.GetDirectoryName(this.userSettingsPath));
            if (!File.Exists(this.userSettingsPath)) File.Copy(Path.Combine(basePath, "appsettings.json"), this.userSettingsPath, true); // copy default usersettings

            var jsonString = File.ReadAllText(this.userSettingsPath); // read usersettings
            this.json = JsonConvert.DeserializeObject<JObject>(jsonString);
            bool correctConfig = false;
            try
            {
                // A missing version reads as 0, so it counts as outdated; a stored 9 leads to the
                // defaults overwriting every user value, after which the version is set to 10.
                correctConfig = Get<int>(ConfigKeys.ConfigVersion) >= ConfigVersion;
            }
            catch { }
            if (!correctConfig)
            {
                File.Copy(Path.Combine(basePath, "appsettings.json"), this.userSettingsPath, true); // overwrite usersettings
                jsonString = File.ReadAllText(this.userSettingsPath); // read usersettings
                this.json = JsonConvert.DeserializeObject<JObject>(jsonString);
                Set(ConfigKeys.ConfigVersion, ConfigVersion);
            }

        }

        public string GetAppSettingsPath()
        {
            return ConfigService.AppSettingsPath;
        }

        public string GetSettingsFile()
        {
            // Saves first, so callers receive a file that matches the in-memory values.
            Save();
            return this.userSettingsPath;
        }

        /// <summary>
        /// Get the value of a config value
        /// </summary>
        public T Get<T>(Configuration.ConfigKeys key, T defaultValue = default)
        {
            try
            {
                if (json.ContainsKey(key.ToString()))
                {
                    T result = json[key.ToString()].ToObject<T>();
                    logger.Debug($"Config item loaded: {result}, {key}");
                    return result;
                }
                else
                {
                    Set(key, defaultValue);
                    logger.Error($"Config value for {key} not found in use config file, returning {defaultValue} and setting value");
                    return defaultValue;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"Error while retrieving the config value {key}");
                return defaultValue;
            }
        }

        /// <summary>
        /// Set the value of a config value
        /// </summary>
        public void Set<T>(ConfigKeys key, T value)
        {
            try
            {
                // Non-string values are stored as their serialized JSON text, so the number 10 is
                // kept as the string "10" and converted back by Get.
                json[key.ToString()] = typeof(T) == typeof(string) ? (string)(object)value : JsonConvert.SerializeObject(value, Formatting.Indented);
                Save();
            }
            catch (Exception e)
            {
                logger.Error(e, $"Error while saving the config value {key}");
            }
        }

        /// <summary>
        /// Saves the current configuration object to a file
        /// </summary>
        public void Save()
        {
            // Each save rewrites the whole file from the in-memory object.
            var serializedConfig = JsonConvert.SerializeObject(this.json, Formatting.Indented);
            File.WriteAllText(this.userSettingsPath, serializedConfig);
        }

        /// <summary>
        /// Reads the packaged app's local folder; the DebuggerStepThrough attribute stops the
        /// debugger from stepping into it.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private static string GetWindowsStorageAppdata() => Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "DrameDor");
    }
}
