using DrameDor.Configuration;

namespace DrameDor.Services
{
    /// <summary>
    /// Settings are read and written by ConfigKeys, not by free strings.
    /// </summary>
    public interface IConfigService
    {
        string GetAppSettingsPath();
        /// <summary>
        /// The default value is returned when the key has no stored value.
        /// </summary>
        T Get<T>(ConfigKeys key, T defaultValue = default);
        string GetSettingsFile();

        /// <summary>
        /// Sets the value of a configuration key
        /// </summary>
        void Set<T>(ConfigKeys key, T value);

        /// <summary>
        /// Force a save of app settings to disk
        /// </summary>
        void Save();
    }
}
