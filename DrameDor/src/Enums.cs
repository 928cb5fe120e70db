namespace DrameDor
{
    /// <summary>
    /// Region keys by which one may retrieve static XAML user controls, to place them
    /// in the user interface.
    ///
    /// <code>
    /// RegionManager.Regions[RegionKeys.RecordButtonsRegion].Context = "Loading";
    /// </code>
    ///
    /// This can also be achieved by using <c>RegionContext</c> in XAML, however this
    /// approach affords changing the UI from C# code in <c>.cs</c> files and Views.
    /// It is therefore used to trigger UI changes based on events created within
    /// <c>ViewModel</c> classes so that users do not see orphaned popups and controls
    /// which redirect them to menus which are no longer available, nor controls and
    /// popups that have become part of a stale page, and need the UI to refresh
    /// before interacting with them.
    /// </summary>
    public enum RegionKeys
    {
        /// <summary>
        /// Values are used as region names in RegionManager; renaming one breaks any lookup of it
        /// in XAML.
        /// </summary>
        ShellRegion,
        CentralRegion,
        ProjectsRegion,
        ToolBarRegion,
        RightControlsRegion,
        WebcamDisplayRegion,
        RecordButtonsRegion,
        WorkModeTimerRegion,
        StatusBarRegion,
        RecordingRegion,
        LoginRegion,
        OldProjectsRegion,
        ProjectToolBarRegion,
        LoadingAnimationRegion,
        ModalPopupRegion,
        ProjectTimelineRegion,
        RightPanelRegion,
        BannerRegion,
        VideoPlayerRegion,
        VideoBioVideoRegion,
        RenameDialogRegion,
        ProcessingRegion,
        ApplicationPageRegion,
        MerchandiseVideoRegion,
        SettingsViewContentRegion
    }

    /// <summary>
    /// Use cases for main view, comprising severally exclusive togglable user interface
    /// </summary>
    public enum UseCaseKeys
    {
        /// <summary>
        /// None marks no use case; each of the others turns on its own exclusive set of controls.
        /// </summary>
        None,
        Home,
        Login,
        Edit,
        Session,
        Processing,
        ViewProject,
        ListProjects,
        WelcomeScreen,
        HighlightNamePrompt,
        Recording,
        LogOut,
        FullProjectOpenMenu,
        ProjectNamePrompt,
        TaC,
        AddExternalMedia,
        Redact,
        Playback,
        GenericProcessing,
        ShareMenuPopup,
        AddHighlights,
        Feedback,
        RecordBio,
        PlaybackBio,
        RecordBioTutorial,
        PlaybackBioTutorial,
        ProjectRenamePrompt,
        MerchandiseSetup,
        ApplicationPage,
        MerchandisePlayback,
        MerchandisePlaybackTutorial,
        MerchandiseRecord,
        MerchandiseRecordTutorial,
        MerchandiseSetupTutorial,
        Settings,
        UserSettings,
        /// <summary>
        /// UserSettings and AVSettings match the tabs in SettingsTabEnum.
        /// </summary>
        AVSettings
    }
}
