/*
 * Holds the string names of UI states and of the transitions between them, in two classes that are
 * used only as containers of names. Each value is the same text as its member name.
 */
namespace DrameDor
{
    public class UIStateKeys
    {
        /// <summary>
        /// The private constructor prevents instances, so members are reached only through the
        /// class name.
        /// </summary>
        private UIStateKeys() { }
        public const string Paused = "Paused";
        public static string Focusing = "Focusing";
        public const string WorkMode = "WorkMode";
        public const string TalkMode = "TalkMode";
        public const string Cropping = "Cropping";
        public const string Renaming = "Renaming";
        public const string Initial = "Initial";
        public const string RenameSession = "RenameSession";
        public const string None = "None";
        public const string VideoBioPlayback = "VideoBioPlayback";
        public const string VideoBioRecord = "VideoBioRecord";
        public const string ReviewNewVideoBio = "ReviewNewVideoBio";
        public const string HighlightPrepare = "HighlightPrepare";
    }

    public class UIStateTransitionKeys
    {
        /// <summary>
        /// The private constructor prevents instances, so these names are reached only through the
        /// class name.
        /// </summary>
        private UIStateTransitionKeys() { }
        public const string Pause = "Pause";
        public const string Resume = "Resume";
        public const string StartHighlight = "StartHighlight";
        public const string StopHighlight = "StopHighlight";
        public const string CancelHighlight = "CancelHighlight";
        public const string SetCrop = "SetCrop";
        public const string SetFocus = "SetFocus";
        public const string EndRegionSelect = "EndRegionSelect";
        public const string StartHighlightPreparation = "StartHighlightPreparation";
        public const string Trash = "Trash";
        public const string Retake = "Retake";
        public const string ConfirmRename = "ConfirmRename";
        public const string ConfirmRenameAndRedact = "ConfirmRenameAndRedact";
        public const string Exit = "Exit";
        public const string StartSession = "StartSession";
        public const string Back = "Back";
        public const string ConfirmVideoBio = "ConfirmVideoBio";
        public const string Abort = "Abort";
        public const string CancelRegionSelect = "CancelRegionSelect";
    }
}
