/*
 * Names every setting that the configuration service reads and writes through Get and Set, with
 * the caller's type argument deciding how each value is typed. Each member is one key.
 */
namespace DrameDor.Configuration
{
    /// <summary>
    /// Members have no explicit values, so they are numbered from zero in declaration order.
    /// Inserting a key before existing ones renumbers every later key.
    /// </summary>
    public enum ConfigKeys
    {
        WorkModeCaptureFramesPerSecond,
        WorkModePlaybackFramesPerSecond,
        TalkModeCaptureFramesPerSecond,
        StoneApiUrl,
        LocalStoneApiUrl,
        LocalSaveDirectory,
        AllowOfflineMode,
        TalkTimeLimit,
        DeleteFilesOnExit,
        ProcessingPath,
        AuthUrl,
        Website,
        AppId,
        SelectedAudioDevice,
        SelectedMonitor,
        ConfigVersion,
        SelectedMicrophone,
        RecordControlsXPos,
        RecordControlsYPos,
        WebcamHeightPercent,
        WebcamXPos,
        WebcamYPos,
        HasShared,
        SelectedCamera,
        LocalChangesDirectory,
        RecordSystemAudio,
        ShirtLogoSize,
        ShirtLogoPosition,
        PlaybackAudioVolume,
        ConditionsAgreed,
        /// <summary>
        /// The address that the connectivity check pings.
        /// </summary>
        ConnectivityCheckAddress
    }
}
