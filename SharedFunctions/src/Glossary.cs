/*
 * Central store of user-facing text: menu and dialog labels, tooltips, notifications and
 * confirmation prompts. Most entries are const strings. The three warnings at the end are static
 * fields, two of them built by interpolating the const item names, so changing Event, Project or
 * Widget also changes those prompts.
 */
namespace SharedFunctions
{
    public static class Glossary
    {
        //group name
        public const string Project = "Video Bibliography";
        /// <summary>
        /// Written out literally, so changing Project does not update it.
        /// </summary>
        public const string ProjectEmptyMessage = "Video Bibliography Is Empty";
        //item name
        public const string Event = "Event";
        /// <summary>
        /// The long names pair with Event and Session; command texts below such as NewSession say
        /// "Research Event", matching EventLongName, not Session.
        /// </summary>
        public const string EventLongName = "Research Event";
        public const string Session = "Session";
        public const string SessionLongName = "Desktop Session";
        public const string Segment = "Segment";
        /// <summary>
        /// The constant named Widget holds the displayed word "Portal", and DeleteProjectWarning
        /// appends "s" to it to make "Portals".
        /// </summary>
        public const string Widget = "Portal";

        public const string DefaultProjectName = "Test Video Bibliography";
        public const string PublishProject = "Publish Video Bibliography";
        public const string UploadExternal = "Upload External Media";
        public const string NewSession = "Add Research Event";
        public const string DeleteSession = "Delete selected Research Event";
        public const string NewProject = "Create new Video Bibliography";
        public const string NewProjectAndRecord = "Create new Video Bibliography and begin recording";
        public const string DeleteProject = "Delete this Video Bibliography";
        public const string NewProjectFromExternal = "Create new Video Bibliography from external media";
        public const string EnterProjectName = "New Video Bibliography";
        public const string EmptyProjectNameValidationMessage = "Enter valid a name for your Video Bibliography";
        public const string FileMenuName = "Projects";
        public const string StartRecording = "Start recording";
        public const string CancelRegionSelect = "Cancel region selection";
        public const string EnterHighlightName = "Name Highlight";
        public const string EnterSessionName = "Name Session";
        public const string PublishingFinished = "Published!";
        public const string UpdatingFinished = "Updated!";
        public const string FeedBack = "Give us Feedback";


        //tooltips
        public const string PositionTooltip = "Current position in event stream";
        /// <summary>
        /// Tooltip texts for the player controls and the sharing options; they are plain constants
        /// with no formatting placeholders.
        /// </summary>
        public const string LengthTooltip = "Total event stream length";
        public const string PlayPauseTooltip = "Play/Pause";
        public const string FrameBackTooltip = "Skip back one frame";
        public const string FrameForwardToolTip = "Skip forward one frame";
        public const string VolumeControlTooltip = "Sound volume";
        public const string SegmentNameTooltip = "Segment name";
        public const string FullscreenTooltip = "Toggle fullscreen/windowed";
        public const string OpenProjectInBrowserTooltip = "Open your project in a web browser";
        public const string ProjectLinkUsageTooltip = "Best for sharing and embedding in basic wordpress plans, medium, etc";
        public const string EmbedHtmlUsagerTooltip = "Best for embedding in websites (HTML)";

        public const string RecordingFinishedNotification = "Desktop Session added";


        /// <summary>
        /// Uses the short Event name, giving "Are you sure you want to delete this Event and all
        /// its contents?".
        /// </summary>
        public static string DeleteSessionWarning =  $"Are you sure you want to delete this {Event} and all its contents?";
        
        public static string DeleteProjectWarning =
            $"This will PERMANENTLY delete all copies of this {Project} and all its contents, including the public project page and all embedded {Widget}s, are you sure?";

        /// <summary>
        /// The "\n\n" leaves a blank line before the question in the dialog text.
        /// </summary>
        public static string BackDialogWarning = "If you leave this screen without confirming the changes you set up will NOT be saved. \n\nAre you sure?";
    }
}
