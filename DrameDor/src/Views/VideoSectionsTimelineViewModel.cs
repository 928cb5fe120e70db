/*
 * Drives a zoomable timeline for marking redaction or highlight sections on a session's video. A
 * selector, held as a left position and a width in zoomed pixels, is turned into milliseconds and
 * written back onto the current section whenever it changes. Display width, zoom level and scroll
 * position all feed SessionLengthZoomed, and its setter recomputes the current section, the
 * thumbnail ticks and the playhead pixel. OnActivate must run first: it loads the session, starts
 * an asynchronous sum of chunk durations that later sets SessionDurationMs, attaches the shared
 * section collection and subscribes to playhead and selection events. Selection goes through
 * SectionSelectedEvent: commands publish to it, and SelectionChanged, the subscriber, moves the
 * selector onto the chosen section while the other sections are projected into SectionsUI for
 * drawing.
 */
using MainDBEntities.Models;
using Serilog;
using SharedFunctions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using This;
using This.Events;
using This.Internal;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.Redact, RegionKeys.ProjectTimelineRegion, typeof(VideoSectionsTimelineView))]
    [UseCasePart(UseCaseKeys.AddHighlights, RegionKeys.ProjectTimelineRegion, typeof(VideoSectionsTimelineView))]
    public class VideoSectionsTimelineViewModel : ViewModelBase
    {
        #region Constants

        /// <summary>
        /// Multiplies the wheel Delta, so a typical 120-unit notch gives a step of 0.12, and DoZoom
        /// then raises ZoomLevel by 12 percent of itself.
        /// </summary>
        private const double wheelZoomSpeed = 0.001;
        /// <summary>
        /// The button parameter passes through unchanged, so a parameter of 1 doubles ZoomLevel
        /// (ZoomLevel + 1 × ZoomLevel).
        /// </summary>
        private const double buttonZoomSpeed = 1;
        private const int selectorMinWidthMs = 100;
        /// <summary>
        /// Number of thumbnail ticks per display width; UpdateThumbnails emits this many plus
        /// three.
        /// </summary>
        private const int thumbsOnScreen = 9;
        /// <summary>
        /// DoZoom caps ZoomLevel at SessionDurationMs / maxZoomMs using integer division, with a
        /// floor of 1, so a 60000 ms session zooms to at most 60x.
        /// </summary>
        private const int maxZoomMs = 1000;
        /// <summary>
        /// A dragged edge closer than this to the playhead jumps exactly onto it.
        /// </summary>
        private const double snapDistance = 10; // in pixels
        /// <summary>
        /// The maximum applies only outside redact mode, the minimum applies in both modes, and the
        /// initial length is cut short at the session end.
        /// </summary>
        private const int maxHighlightLengthMs = 90000;
        private const int initialHighlightLengthMs = 30000;
        private const int minHighlightLengthMs = 3000;

        #endregion Constants

        /// <summary>
        /// Width of the selector in pixels of the whole timeline at the current zoom, not in screen
        /// pixels.
        /// </summary>
        private double selectorWidthZoomed;

        #region Backing Fields

        /// <summary>
        /// Left edge in zoomed pixels from the session start; its on-screen position is this value
        /// minus ScrollPosition.
        /// </summary>
        private double selectorLeftPosZoomed;

        /// <summary>
        /// Offset in zoomed pixels of the visible window's left edge; DoZoom keeps it between 0 and
        /// SessionLengthZoomed - DisplaySpace.
        /// </summary>
        private double scrollPosition;

        /// <summary>
        /// Visible width in pixels. It stays zero until the first layout, and that zero stops
        /// thumbnail generation and selector rescaling.
        /// </summary>
        private double displaySpace;

        /// <summary>
        /// Full timeline width in pixels, kept equal to DisplaySpace × ZoomLevel.
        /// </summary>
        private double sessionLengthZoomed;

        private Session session;

        /// <summary>
        /// Stays 0 until InitTotalDuration finishes on the dispatcher; PixelsToMs and MsToPixels
        /// both scale by it.
        /// </summary>
        private int sessionDurationMs;

        /// <summary>
        /// Last time reported for the playhead, kept so the playhead can be placed again when the
        /// zoomed length changes.
        /// </summary>
        private TimeSpan playHeadIndicatorPositionTime;

        #endregion Backing Fields

        #region Fields

        private readonly IContentService content;
        private readonly ISynchronisationService sync;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;
        private readonly ILogger logger;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// The command lambdas read fields only when they are invoked, so building them before the
        /// services are stored is harmless; VideoSections stays unset until OnActivate.
        /// </summary>
        public VideoSectionsTimelineViewModel(IContentService contentService, ISynchronisationService synchronisationService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, ILogger logger)
        {
            LeftHandleMouseMove = new SimpleCommand((p) => DoMove(p, Handle.Left));
            RightHandleMouseMove = new SimpleCommand((p) => DoMove(p, Handle.Right));
            MiddleHandleMouseMove = new SimpleCommand((p) => DoMove(p, Handle.Middle));
            MouseWheelCommand = new SimpleCommand((p) => DoWheelZoom(p));
            ButtonZoomCommand = new SimpleCommand((p) => DoButtonZoom(p));
            ConfirmCurrentCommand = new SimpleCommand(() => ConfirmCurrent());
            StartNewSectionCommand = new SimpleCommand(() => StartNewSection());
            ChangeStartTimeCommand = new SimpleCommand((p) => ChangeTimeByStep(p, Handle.Left));
            ChangeEndTimeCommand = new SimpleCommand((p) => ChangeTimeByStep(p, Handle.Right));
            CenterOnPlayHeadCommand = new SimpleCommand(() => CenterViewOn(true));
            CenterOnSectionCommand = new SimpleCommand(() => CenterViewOn(false));
            SectionSelectedCommand = new SimpleCommand((r) => SectionSelected(r));
            PlaySelectedSection = new SimpleCommand(PlaySection);
            CancelCommand = new SimpleCommand(DeleteCurrent);
            this.content = contentService;
            this.sync = synchronisationService;
            this.events = eventAggregator;
            this.dispatcher = dispatcher;
            this.logger = logger;
            TimelineThumbnails = new ObservableCollection<Tuple<double, string, BitmapImage>>();
        }

        #endregion Constructor

        #region Commands

        public ICommand LeftHandleMouseMove { get; set; }
        public ICommand RightHandleMouseMove { get; set; }
        public ICommand MiddleHandleMouseMove { get; set; }
        public ICommand MouseWheelCommand { get; set; }
        public ICommand ButtonZoomCommand { get; set; }
        public ICommand ConfirmCurrentCommand { get; set; }
        public ICommand StartNewSectionCommand { get; set; }
        public ICommand ChangeStartTimeCommand { get; set; }
        public ICommand ChangeEndTimeCommand { get; set; }
        public ICommand CenterOnPlayHeadCommand { get; set; }
        public ICommand CenterOnSectionCommand { get; set; }
        public ICommand SectionSelectedCommand { get; set; }
        public ICommand PlaySelectedSection { get; set; }
        public ICommand CancelCommand { get; set; }

        #endregion Commands

        #region macroview Properties

        /// <summary>
        /// Maps zoomed-pixel values onto an overview strip one display wide: with DisplaySpace 800
        /// and zoom 4 (length 3200), ScrollPosition 1600 gives MacroViewLeft 400 and MacroViewWidth
        /// 200.
        /// </summary>
        public double MacroViewLeft => (ScrollPosition / SessionLengthZoomed) * DisplaySpace;
        public double MacroSectionLeft => (SelectorLeftPosZoomed / SessionLengthZoomed) * DisplaySpace;
        public double MacroViewWidth => (DisplaySpace / SessionLengthZoomed) * DisplaySpace;
        public double MacroSectionWidth => (SelectorWidthZoomed / SessionLengthZoomed) * DisplaySpace;

        #endregion macroview Properties

        #region Public Properties

        /// <summary>
        /// Playhead position in zoomed pixels, set by UpdatePlayHead and used as the snap target in
        /// ChangeCurrentSection.
        /// </summary>
        public double PlayHeadIndicatorPosition { get; set; }

        public ObservableCollection<Models.VideoSectionUIModel> VideoSections { get; private set; }

        /// <summary>
        /// Each tuple holds the tick's x position in zoomed pixels, its time label, and an image
        /// that UpdateThumbnails always leaves null.
        /// </summary>
        public ObservableCollection<Tuple<double, string, BitmapImage>> TimelineThumbnails { get; private set; }

        /// <summary>
        /// Left and width in unzoomed display pixels for every section except CurrentSection,
        /// rebuilt by UpdateSectionPositions.
        /// </summary>
        public List<Tuple<double, double, Models.VideoSectionUIModel>> SectionsUI { get; set; }

        public Models.VideoSectionUIModel CurrentSection { get; set; }

        public string CurrentZoomPercent { get; private set; } = "0%";
        public string CurrentSectionLength { get; set; }

        public string CurrentSectionStartTime => CurrentSection?.StartTimeString ?? "--:--";

        public string CurrentSectionEndTime => CurrentSection?.EndTimeString ?? "--:--";

        public string NewSectionButtonText => $"A D D {(IsRedactMode ? "  R E D A C T I O N" : "  H I G H L I G H T")}";

        /// <summary>
        /// StartNewSection sets this to true, and the first change through ChangeCurrentSection
        /// sets it to false.
        /// </summary>
        public bool IsCurrentSectionUntouched { get; set; } = true;

        /// <summary>
        /// Recomputed in UpdateCurrentSection; it is true while the selector's right edge on screen
        /// lies more than 25 px left of the visible right edge.
        /// </summary>
        public bool IsConfirmButtonRight { get; set; } = true;

        public bool IsEditing { get; private set; }

        public bool IsRedactMode { get; set; }

        /// <summary>
        /// While true, UpdatePlayHead publishes the section again once the playhead reaches its
        /// end; it is cleared when no section is current.
        /// </summary>
        public bool IsLooping { get; set; }

        /// <summary>
        /// A new brush is created on every read, from the colour chosen in OnActivate.
        /// </summary>
        public Brush SectionBackgroundBrush => new SolidColorBrush(SectionBackgroundColour);

        public Color SectionBackgroundColour { get; set; }

        public Brush SectionBorderBrush => new SolidColorBrush(SectionBorderColour);

        public Color SectionBorderColour { get; set; }

        #endregion Public Properties

        #region Zoom Properties

        private double zoomLevel = 1;

        #endregion Zoom Properties

        #region Setters

        /// <summary>
        /// Each selector setter calls UpdateCurrentSection, so any assignment at once rewrites
        /// CurrentSection's times. Code that places the selector from a section's own times writes
        /// the backing fields instead, so those times are not rounded through pixels.
        /// </summary>
        public double SelectorWidthZoomed
        {
            get { return selectorWidthZoomed; }
            set
            {
                selectorWidthZoomed = value;
                RaisePropertyChanged(nameof(SelectorWidthZoomed));
                RaisePropertyChanged(nameof(CurrentSectionLength));
                RaisePropertyChanged(nameof(MacroSectionWidth));
                UpdateCurrentSection();
            }
        }

        public double SelectorLeftPosZoomed
        {
            get { return selectorLeftPosZoomed; }
            set
            {
                selectorLeftPosZoomed = value;
                RaisePropertyChanged(nameof(SelectorLeftPosZoomed));
                RaisePropertyChanged(nameof(MacroSectionLeft));
                UpdateCurrentSection();
            }
        }

        public int SessionDurationMs
        {
            get { return sessionDurationMs; }
            set
            {
                sessionDurationMs = value;
                RaisePropertyChanged(nameof(SessionDurationMs));
                RaisePropertyChanged(nameof(CurrentSectionLength));
                RaisePropertyChanged(nameof(MacroSectionLeft));
                RaisePropertyChanged(nameof(MacroSectionWidth));
                RaisePropertyChanged(nameof(MacroViewLeft));
                RaisePropertyChanged(nameof(MacroViewWidth));
                UpdateCurrentSection();
            }
        }

        /// <summary>
        /// On resize, the selector is scaled by new/old width so it keeps the same time span; going
        /// from 800 to 1000 moves a left edge of 200 to 250. The rescale is skipped when either
        /// width is zero, as on first layout. Times written back during the rescale still use the
        /// old zoomed length; the final values come from the SessionLengthZoomed setter that runs
        /// next.
        /// </summary>
        public double DisplaySpace
        {
            get { return displaySpace; }
            set
            {
                if (displaySpace != 0 && value != 0)
                {
                    SelectorLeftPosZoomed *= value / displaySpace;
                    SelectorWidthZoomed *= value / displaySpace;
                }
                displaySpace = value;
                SessionLengthZoomed = DisplaySpace * ZoomLevel;
                RaisePropertyChanged(nameof(CurrentSectionLength));
                RaisePropertyChanged(nameof(MacroSectionLeft));
                RaisePropertyChanged(nameof(MacroSectionWidth));
                RaisePropertyChanged(nameof(MacroViewLeft));
                RaisePropertyChanged(nameof(MacroViewWidth));
                UpdateCurrentSection();
                // SectionsUI is laid out in display pixels, so it must be rebuilt whenever the
                // width changes.
                UpdateSectionPositions(this, null);
            }
        }

        /// <summary>
        /// The playhead is placed again from its stored time rather than its old pixel, so after a
        /// zoom or resize it stays on the same moment.
        /// </summary>
        public double SessionLengthZoomed
        {
            get { return sessionLengthZoomed; }
            set
            {
                sessionLengthZoomed = value;
                RaisePropertyChanged(nameof(SessionLengthZoomed));
                UpdateCurrentSection();
                UpdateThumbnails();
                UpdatePlayHead(playHeadIndicatorPositionTime);
            }
        }

        /// <summary>
        /// Position and width are captured as fractions of the old length before the length
        /// changes, then applied again to the new one. Going from 800 to 1600, a left edge of 200
        /// (0.25) becomes 400. The field zoomLevel is updated only after this, so UpdateThumbnails
        /// runs again at the end with the new value.
        /// </summary>
        public double ZoomLevel
        {
            get
            {
                return zoomLevel;
            }
            set
            {
                var ratioPos = SelectorLeftPosZoomed / SessionLengthZoomed;
                var ratioWidth = SelectorWidthZoomed / SessionLengthZoomed;

                SessionLengthZoomed = DisplaySpace * value;
                SelectorLeftPosZoomed = SessionLengthZoomed * ratioPos;

                SelectorWidthZoomed = SessionLengthZoomed * ratioWidth;
                zoomLevel = value;
                RaisePropertyChanged(nameof(ZoomLevel));
                RaisePropertyChanged(nameof(MacroViewLeft));
                RaisePropertyChanged(nameof(MacroViewWidth));
                UpdateThumbnails();
            }
        }

        /// <summary>
        /// Thumbnail ticks start near the scroll offset when zoomed in, so they are regenerated on
        /// every scroll.
        /// </summary>
        public double ScrollPosition
        {
            get { return scrollPosition; }
            set
            {
                scrollPosition = value;
                RaisePropertyChanged(nameof(ScrollPosition));
                RaisePropertyChanged(nameof(MacroViewLeft));
                RaisePropertyChanged(nameof(MacroViewWidth));
                UpdateThumbnails();
            }
        }

        #endregion Setters

        #region Zoom Methods

        /// <summary>
        /// Turns the selector pixels into milliseconds on CurrentSection: with length 1000 and
        /// duration 60000, left 250 and width 100 give start 15000, end 21000 and a length of 6000
        /// ms. It does nothing before layout or when no section is current.
        /// </summary>
        private void UpdateCurrentSection()
        {
            if (SessionLengthZoomed == 0 || CurrentSection == null) return;
            CurrentSection.StartTime = PixelsToMs(SelectorLeftPosZoomed);
            CurrentSection.EndTime = PixelsToMs(SelectorLeftPosZoomed + SelectorWidthZoomed);
            RaisePropertyChanged(new string[] { nameof(SelectorLeftPosZoomed), nameof(SelectorWidthZoomed), nameof(MacroSectionLeft), nameof(MacroSectionWidth) });
            CurrentSectionLength = $"{TimeSpan.FromMilliseconds(PixelsToMs(SelectorWidthZoomed)).ToShortStringWithFrames()}f";
            RaisePropertyChanged(new string[] { nameof(CurrentSectionLength), nameof(CurrentSectionStartTime), nameof(CurrentSectionEndTime) });
            IsConfirmButtonRight = (selectorLeftPosZoomed + selectorWidthZoomed - ScrollPosition < DisplaySpace - 25) ? true : false;
            RaisePropertyChanged(nameof(IsConfirmButtonRight));
        }

        /// <summary>
        /// Tick count is ZoomLevel × thumbsOnScreen, rounded down to a multiple of 9. With
        /// DisplaySpace 900 and zoom 2.5, length 2250 gives 22, then 18 ticks spaced 125 px apart.
        /// A scroll of 500 gives start index 4 - 1 = 3, so ticks 3 to 14 (375 to 1750 px) cover the
        /// visible 500 to 1400 px.
        /// </summary>
        private void UpdateThumbnails()
        {
            if (DisplaySpace == 0)
                return;

            var totalSquares = (int)(sessionLengthZoomed / DisplaySpace * thumbsOnScreen);
            totalSquares -= totalSquares % thumbsOnScreen;
            int startOffset = 0;
            if (ZoomLevel > 1)
                startOffset = (int)Math.Max(ScrollPosition / sessionLengthZoomed * totalSquares - 1, 0);

            TimelineThumbnails.Clear();
            TimelineThumbnails.AddRange(Enumerable.Range(startOffset, thumbsOnScreen + 3).Select(i =>
                new Tuple<double, string, BitmapImage>(sessionLengthZoomed / totalSquares * i, $"{TimeSpan.FromMilliseconds(PixelsToMs(sessionLengthZoomed / totalSquares * i)).ToShortStringWithFrames()}f", null)));
        }

        /// <summary>
        /// Runs both as the collection's CollectionChanged handler and directly. A removal that
        /// takes out the current section ends editing. Positions use duration and display width,
        /// not zoom: a 15000 to 30000 ms section in a 60000 ms session at width 800 gets left 200
        /// and width 200.
        /// </summary>
        private void UpdateSectionPositions(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e?.Action == NotifyCollectionChangedAction.Remove && !VideoSections.Contains(CurrentSection))
            {
                IsEditing = false;
                RaisePropertyChanged(nameof(IsEditing));
            }
            SectionsUI = VideoSections.Where(r => r != CurrentSection)
                .Select((s, i) => new Tuple<double, double, Models.VideoSectionUIModel>((double)s.StartTime / SessionDurationMs * DisplaySpace, ((double)s.EndTime - (double)s.StartTime) / SessionDurationMs * DisplaySpace, s)).ToList();
            RaisePropertyChanged(nameof(SectionsUI));
        }

        /// <summary>
        /// Durations that are missing or zero are refreshed one chunk at a time off the UI thread.
        /// The sum, with still-missing durations counted as 0, is applied on the dispatcher,
        /// followed by a refresh of thumbnails and section positions. A fault is only logged, and
        /// SessionDurationMs then stays unchanged.
        /// </summary>
        private void InitTotalDuration(List<LocalChunk> chunks)
        {
            Task.Run(async () =>
            {
                if (chunks.Any(c => !c.Chunk.Duration.HasValue || c.Chunk.Duration == 0))
                {
                    foreach (var chunk in chunks.Where(c => !c.Chunk.Duration.HasValue || c.Chunk.Duration == 0))
                    {
                        await content.RefreshChunkDuration(chunk);
                    }
                }
                var total = chunks.Sum(c => c.Chunk.Duration ?? 0);
                await dispatcher.InvokeAsync(() =>
                {
                    SessionDurationMs = total;
                    UpdateThumbnails();
                    UpdateSectionPositions(this, null);
                });
            }).ContinueWith((ex) => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion Zoom Methods

        #region ViewModel Methods

        protected override void OnActivate(UseCasePart part)
        {
            // IsRedactMode is set before the base activation and before anything else reads it, so
            // titles, colours and the max-length rule follow the use case.
            IsRedactMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.Redact;
            base.OnActivate(part);

            session = content.GetSession(sync.GetSelectedSessionId());
            var chunks = content.GetChunks(session.SessionId);

            // This returns at once; the section positions computed below use whatever
            // SessionDurationMs holds until the duration task finishes and recomputes them.
            InitTotalDuration(chunks);

            VideoSections = sync.GetVideoSectionsEditing();
            this.RaisePropertyChanged(nameof(VideoSections));
            VideoSections.CollectionChanged += UpdateSectionPositions;
            UpdateSectionPositions(this, null);

            events.GetEvent<PlayheadMovedEvent>().Subscribe(UpdatePlayHead);
            events.GetEvent<SectionSelectedEvent>().Subscribe(SelectionChanged);

            if (IsRedactMode)
            {
                SectionBackgroundColour = Color.FromRgb(99, 30, 36);
                SectionBorderColour = Colors.IndianRed;
            }
            else
            {
                SectionBackgroundColour = Color.FromRgb(80, 80, 0);
                SectionBorderColour = Color.FromRgb(249, 214, 112);
            }
        }

        /// <summary>
        /// Detaches the collection handler so changes to the shared section collection stop
        /// reaching this view model.
        /// </summary>
        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);
            VideoSections.CollectionChanged -= UpdateSectionPositions;
        }

        #endregion ViewModel Methods

        #region Command Methods

        /// <summary>
        /// The drag's HorizontalChange is applied directly as a zoomed-pixel change; any other
        /// parameter is ignored.
        /// </summary>
        private void DoMove(object param, Handle handle)
        {
            if (param is not DragDeltaEventArgs) return;
            ChangeCurrentSection((param as DragDeltaEventArgs).HorizontalChange, handle);
        }

        /// <summary>
        /// The step is ms-per-frame × p × a multiplier: Shift selects the medium step and takes
        /// precedence over Ctrl (large step), with the small step otherwise. The milliseconds are
        /// truncated to int before conversion to pixels.
        /// </summary>
        private void ChangeTimeByStep(object p, Handle handle)
        {
            if (p is not double) return;
            var v = (double)p;
            var change = App.MillisecondsPerFrame * v;
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                change *= App.FrameSkipmediumStep;
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                change *= App.FrameSkipLargeStep;
            else
                change *= App.FrameSkipSmallStep;

            ChangeCurrentSection(MsToPixels((int)change), handle);
        }

        /// <summary>
        /// Middle moves the whole selector, snapping either edge to the playhead and clamping it to
        /// [0, length]. With playhead 300, left 285 and change 10, the new left edge 295 is within
        /// 10 px, so the change grows to 15 and left lands on 300. Each selector assignment writes
        /// back times at once.
        /// </summary>
        private void ChangeCurrentSection(double changeInPixels, Handle direction)
        {
            IsCurrentSectionUntouched = false;
            var minWidth = MsToPixels(minHighlightLengthMs);
            var maxWidth = MsToPixels(maxHighlightLengthMs);
            if (direction == Handle.Middle)
            {
                // snap functionality
                if (Math.Abs(PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + changeInPixels)) <= snapDistance)
                {
                    changeInPixels += PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + changeInPixels);
                }
                else if (Math.Abs(PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + SelectorWidthZoomed + changeInPixels)) <= snapDistance)
                {
                    changeInPixels += PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + SelectorWidthZoomed + changeInPixels);
                }

                if (SelectorLeftPosZoomed + SelectorWidthZoomed + changeInPixels > sessionLengthZoomed)
                {
                    SelectorLeftPosZoomed = sessionLengthZoomed - SelectorWidthZoomed;
                }
                else if (SelectorLeftPosZoomed + changeInPixels < 0)
                {
                    SelectorLeftPosZoomed = 0;
                }
                else
                {
                    SelectorLeftPosZoomed += changeInPixels;
                }
            }
            if (direction == Handle.Left)
            {
                // snap functionality
                if (Math.Abs(PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + changeInPixels)) <= snapDistance)
                {
                    changeInPixels += PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + changeInPixels);
                }

                // The checks are ordered min width, then max width (highlights only), then the
                // session start. Each limit keeps the right edge fixed: with width 100, minimum 30
                // and change +80, left moves by 70 and width becomes 30.
                if (SelectorWidthZoomed - changeInPixels < minWidth)
                {
                    SelectorLeftPosZoomed = SelectorLeftPosZoomed + (SelectorWidthZoomed - minWidth);
                    SelectorWidthZoomed = minWidth;
                }
                else if (!IsRedactMode && SelectorWidthZoomed - changeInPixels > maxWidth)
                {
                    SelectorLeftPosZoomed = SelectorLeftPosZoomed + (SelectorWidthZoomed - maxWidth);
                    SelectorWidthZoomed = maxWidth;
                }
                else if (SelectorLeftPosZoomed + changeInPixels <= 0)
                {
                    // Clamping at the session start adds the old left offset to the width, so the
                    // right edge does not move.
                    SelectorWidthZoomed += SelectorLeftPosZoomed;
                    SelectorLeftPosZoomed = 0;
                }
                else
                {
                    SelectorWidthZoomed -= changeInPixels;
                    SelectorLeftPosZoomed = SelectorLeftPosZoomed + changeInPixels;
                }
            }
            else if (direction == Handle.Right)
            {
                // snap functionality
                if (Math.Abs(PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + SelectorWidthZoomed + changeInPixels)) <= snapDistance)
                {
                    changeInPixels += PlayHeadIndicatorPosition - (SelectorLeftPosZoomed + SelectorWidthZoomed + changeInPixels);
                }

                // Only the width changes here, so the left edge stays put; limits are checked as
                // min, max (highlights only), then session end.
                if (SelectorWidthZoomed + changeInPixels < minWidth)
                {
                    SelectorWidthZoomed = minWidth;
                }
                else if (!IsRedactMode && SelectorWidthZoomed + changeInPixels > maxWidth)
                {
                    SelectorWidthZoomed = maxWidth;
                }
                else if (SelectorLeftPosZoomed + SelectorWidthZoomed + changeInPixels > sessionLengthZoomed)
                {
                    SelectorWidthZoomed = sessionLengthZoomed - SelectorLeftPosZoomed;
                }
                else
                {
                    SelectorWidthZoomed += changeInPixels;
                }
            }
        }

        /// <summary>
        /// Marking the event handled keeps it from reaching other handlers. The zoom centre is the
        /// fraction of the whole timeline under the mouse: (scroll + mouse X in the view) / zoomed
        /// length.
        /// </summary>
        private void DoWheelZoom(object p)
        {
            if (p is not MouseWheelEventArgs) return;
            var e = p as MouseWheelEventArgs;
            e.Handled = true;

            var mouseDevice = System.Windows.Input.InputManager.Current.PrimaryMouseDevice;
            var target = mouseDevice.DirectlyOver;
            if (target == null || target is not DependencyObject) return;
            if (!(target is VideoSectionsTimelineView))
                target = VisualTreeHelperEx.GetParent<VideoSectionsTimelineView>((DependencyObject)target);
            var zoomCenter = (ScrollPosition + mouseDevice.GetPosition(target).X) / SessionLengthZoomed;

            DoZoom(zoomCenter, e.Delta * wheelZoomSpeed);
        }

        /// <summary>
        /// NaN makes DoZoom centre on the middle of the visible window.
        /// </summary>
        private void DoButtonZoom(object p)
        {
            if (p is not double) return;
            DoZoom(double.NaN, (double)p * buttonZoomSpeed);
        }

        /// <summary>
        /// Zoom is multiplicative, new = old × (1 + amount), clamped to [1, max]. Scroll then moves
        /// by the added scrollable width × centre fraction, so the centre point stays under the
        /// same screen spot. At width 800, going from zoom 1 to 2 with centre 0.5 adds 800 of
        /// scrollable width, so scroll becomes 400 and shows 400 to 1200 of 1600.
        /// </summary>
        private void DoZoom(double zoomCenter, double zoomAmount)
        {
            if (double.IsNaN(zoomCenter) || zoomCenter < 0 || zoomCenter > 1)
            {
                zoomCenter = (displaySpace / 2 + ScrollPosition) / SessionLengthZoomed;
            }
            var sizeBefore = SessionLengthZoomed - DisplaySpace;

            var actualZoomLevel = Math.Max(1, SessionDurationMs / maxZoomMs);
            ZoomLevel = Math.Clamp(ZoomLevel + zoomAmount * ZoomLevel, 1, actualZoomLevel);
            // The middle formula reduces to 1 - 1/zoomLevel, so zoom 4 shows about 75 percent;
            // exactly 1 and the maximum use fixed strings.
            CurrentZoomPercent = ZoomLevel == 1 ? "0%" : ZoomLevel == actualZoomLevel ? "100%" : (1 - actualZoomLevel / zoomLevel / actualZoomLevel).ToString("p0", CultureInfo.InvariantCulture);
            RaisePropertyChanged(nameof(CurrentZoomPercent));
            if (zoomCenter >= 0)
            {
                var newSize = SessionLengthZoomed - DisplaySpace;
                var offset = newSize - sizeBefore;
                ScrollPosition += offset * zoomCenter;
                ScrollPosition = Math.Clamp(ScrollPosition, 0, newSize);
            }
        }

        /// <summary>
        /// Publishing null makes this view model's SelectionChanged clear CurrentSection and end
        /// editing.
        /// </summary>
        private void ConfirmCurrent()
        {
            events.GetEvent<SectionSelectedEvent>().Publish(null);
        }

        /// <summary>
        /// Editing is switched on even when the timeline has no length yet, and in that case no
        /// section is created. The new section starts at the playhead and lasts 30 s, so near the
        /// session end it is cut shorter.
        /// </summary>
        private void StartNewSection()
        {
            IsEditing = true;
            RaisePropertyChanged(nameof(IsEditing));
            if (SessionLengthZoomed <= 0)
            {
                return;
            }
            var start = PixelsToMs(PlayHeadIndicatorPosition);
            var length = initialHighlightLengthMs;
            var end = start + length;
            if (end > SessionDurationMs) end = SessionDurationMs;

            // The title combines the mode word with the value StringUtils.GetNextNumber returns
            // for the existing titles, with "0" standing in for an empty list.
            CurrentSection = new Models.VideoSectionUIModel(Guid.NewGuid(), start, end, session.SessionId, $"{(IsRedactMode ? "Redact" : "Highlight")} {StringUtils.GetNextNumber(VideoSections.Select(vs => vs.Title).DefaultIfEmpty("0").ToArray())}", false, IsRedactMode);

            selectorLeftPosZoomed = MsToPixels(CurrentSection.StartTime);
            selectorWidthZoomed = MsToPixels(CurrentSection.EndTime - CurrentSection.StartTime);

            // CurrentSection is set before the Add, so the CollectionChanged pass through
            // UpdateSectionPositions already leaves it out of SectionsUI.
            VideoSections.Add(CurrentSection);
            IsCurrentSectionUntouched = true;
            UpdateCurrentSection();
            events.GetEvent<SectionSelectedEvent>().Publish(CurrentSection);
        }

        /// <summary>
        /// Handles PlayheadMovedEvent and is also called by the SessionLengthZoomed setter. When
        /// looping, a playhead at or past the section end publishes SkipToTimeEvent for the
        /// section. Milliseconds are truncated to int before conversion.
        /// </summary>
        private void UpdatePlayHead(TimeSpan time)
        {
            if (CurrentSection == null && IsLooping)
                IsLooping = false;
            if (IsLooping && time.TotalMilliseconds >= CurrentSection.EndTime)
                PlaySection();

            playHeadIndicatorPositionTime = time;
            PlayHeadIndicatorPosition = MsToPixels((int)time.TotalMilliseconds);
            RaisePropertyChanged(nameof(PlayHeadIndicatorPosition));
        }

        /// <summary>
        /// A click on a drawn SectionsUI tuple publishes its section instead of selecting it
        /// directly, so every selection passes through SelectionChanged.
        /// </summary>
        private void SectionSelected(object r)
        {
            if (r is not Tuple<double, double, Models.VideoSectionUIModel>) return;
            events.GetEvent<SectionSelectedEvent>().Publish((r as Tuple<double, double, Models.VideoSectionUIModel>).Item3);
        }

        /// <summary>
        /// A non-null section outside VideoSections is ignored. Before layout the section becomes
        /// current but the selector is not placed. Backing fields are written so the section's
        /// stored times are not rewritten from pixels.
        /// </summary>
        private void SelectionChanged(Models.VideoSectionUIModel rm)
        {
            if (rm != null && VideoSections.Contains(rm))
            {
                IsEditing = true;
                RaisePropertyChanged(nameof(IsEditing));
                CurrentSection = rm;
                if (sessionLengthZoomed <= 0)
                {
                    return;
                }
                selectorLeftPosZoomed = MsToPixels(CurrentSection.StartTime);
                selectorWidthZoomed = MsToPixels(CurrentSection.EndTime - CurrentSection.StartTime);

                RaisePropertyChanged(nameof(SelectorWidthZoomed));
                RaisePropertyChanged(nameof(SelectorLeftPosZoomed));
                RaisePropertyChanged(nameof(MacroSectionLeft));
                RaisePropertyChanged(nameof(MacroSectionWidth));

                RaisePropertyChanged(nameof(IsEditing));
                UpdateSectionPositions(this, null);
            }
            else if (rm == null)
            {
                IsEditing = false;
                RaisePropertyChanged(nameof(IsEditing));
                CurrentSection = null;
                UpdateSectionPositions(this, null);
            }
        }

        /// <summary>
        /// Puts the playhead or the selector's left edge at the left edge of the visible window,
        /// not in its middle.
        /// </summary>
        private void CenterViewOn(bool toPlayHead)
        {
            ScrollPosition = toPlayHead ? PlayHeadIndicatorPosition : SelectorLeftPosZoomed;
        }

        /// <summary>
        /// Publishes the current section, which may be null, on SkipToTimeEvent.
        /// </summary>
        private void PlaySection()
        {
            events.GetEvent<SkipToTimeEvent>().Publish(CurrentSection);
        }

        /// <summary>
        /// Removing raises CollectionChanged, and UpdateSectionPositions then clears IsEditing;
        /// CurrentSection itself keeps its value.
        /// </summary>
        private void DeleteCurrent()
        {
            VideoSections.Remove(CurrentSection);
        }

        #endregion Command Methods

        /// <summary>
        /// Truncates toward zero: 333 px of 1000 in a 60000 ms session gives 19980 ms.
        /// </summary>
        private int PixelsToMs(double pixels)
        {
            return (int)((pixels / SessionLengthZoomed) * sessionDurationMs);
        }

        /// <summary>
        /// The inverse of PixelsToMs, without rounding; it divides by sessionDurationMs, so it
        /// needs the duration to be known.
        /// </summary>
        private double MsToPixels(int ms)
        {
            return ((double)ms / sessionDurationMs) * SessionLengthZoomed;
        }
    }
}
