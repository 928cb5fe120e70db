namespace DrameDor.Models
{
    /// <summary>
    /// Describes the state of user settings popup
    /// for subpopups
    /// </summary>
    public enum SettingsTabEnum
    {
        /// <summary>
        /// Selects which settings sub-popup is shown.
        /// </summary>
        User,
        AV
    }
}
