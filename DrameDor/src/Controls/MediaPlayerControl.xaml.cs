/*
 * A WPF user control that plays a playlist of LocalChunk files one after another through LibVLC,
 * as a single timeline measured in milliseconds. Dependency properties bring in the playlist,
 * volume, seek requests and hotkeys. A timeline position is split into a chunk index, an offset
 * (the summed durations of the earlier chunks) and a fraction within the current chunk's media.
 * libvlc events are handed to the UI thread through the app's dispatcher wrapper. The LibVLC
 * instance is created when the video view loads and must exist before InitPlayer builds the
 * MediaPlayer; CleanUp tears both down, and a later load rebuilds them.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;
using This;
using DrameDor.Models;
using DrameDor.Utils;

namespace DrameDor.Controls
{
    /// <summary>
    /// Interaction logic for MediaPlayerControl.xaml
    /// </summary>
    public partial class MediaPlayerControl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        private MediaPlayer? mediaPlayer;
        private LibVLC? libVLC;
        private bool isPlaying = false;
        /// <summary>
        /// Resolved from the service locator on the first full-screen toggle and reused after that.
        /// </summary>
        private WindowWrapper<FullScreenWindow>? fullScreenWindow;
        /// <summary>
        /// The parent and the child index are recorded on entering full screen so the control can
        /// be put back in the same place on leaving it.
        /// </summary>
        private DependencyObject? visualParent;
        private int parentChildIndex = 0;
        /// <summary>
        /// Index into VideoPlaybackSource of the chunk loaded in the player; the timeline offset
        /// and the chunk navigation are all relative to it.
        /// </summary>
        int sourceIndexPlaying = 0;
        private bool isFullScreen = false;
        private bool isBuffering = false;
        private DateTime playerClickedLast;
        /// <summary>
        /// Sum of the durations of the chunks before sourceIndexPlaying, in milliseconds; it is
        /// refreshed only by UpdateProgressOffset.
        /// </summary>
        private int cachedProgressOffset;
        /// <summary>
        /// Timeline milliseconds to restore when the next chunk starts playing; null means no
        /// restore is pending.
        /// </summary>
        private double? savedTimeAtLoad = null;
        /// <summary>
        /// Static, so it is shared by every instance: the last timeline position, which a newly
        /// built control uses as its starting point.
        /// </summary>
        private static double? savedTime = 0;
        /// <summary>
        /// Static hash of the last playlist seen; -1 before any playlist has been set.
        /// </summary>
        private static int lastSource = -1;
        /// <summary>
        /// Backing value of ProgressValue; position ticks write it directly so that they don't
        /// trigger a seek.
        /// </summary>
        private double progressValue = 0;
        /// <summary>
        /// Set when a chunk is started while paused and no restore is pending; OnPlayStarted then
        /// seeks to 0 so the first frame is shown.
        /// </summary>
        private bool findingFirstFrame = false;
        /// <summary>
        /// Tells OnVideoViewLoaded that CleanUp has removed the handlers and they must be added
        /// again.
        /// </summary>
        private bool cleanedUp = false;
        public MediaPlayerControl()
        {
            // Copies the shared static time; OnVideoPlaybackSourceChanged clears it if the new
            // playlist differs from the last one.
            savedTimeAtLoad = savedTime;
            InitializeComponent();

            MouseEnter += OnMouseEnterPlayer;
            MouseLeave += OnMouseLeavePlayer;
            KeyDown += OnKeyPressed;
            Unloaded += CleanUp;
            DataContextChanged += OnDataContextChanged;
            // Application exit runs the same teardown as Unloaded, so the player is released even
            // if the control never unloads.
            Application.Current.Exit += CleanUp;
            Focus();
        }

        public LocalChunk[] VideoPlaybackSource
        {
            get { return (LocalChunk[])GetValue(VideoPlaybackSourceProperty); }
            set { SetValue(VideoPlaybackSourceProperty, value); }
        }

        public static readonly DependencyProperty VideoPlaybackSourceProperty =
            DependencyProperty.Register(nameof(VideoPlaybackSource), typeof(LocalChunk[]), typeof(MediaPlayerControl),
                new PropertyMetadata(System.Array.Empty<LocalChunk>(), new PropertyChangedCallback(OnVideoPlaybackSourceChanged)));

        /// <summary>
        /// Moves the download subscriptions from the old playlist to the new one, sets the timeline
        /// length, and then positions playback through OnPlaylistChanged. An empty or null playlist
        /// deinitialises the player instead.
        /// </summary>
        private static void OnVideoPlaybackSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is LocalChunk[] old && old is not null && d is MediaPlayerControl mPlayer)
            {
                foreach (var source in old)
                {
                    source.FileDownloadCompleted -= mPlayer.OnChunkLoaded;
                }
            }

            var newSource = (LocalChunk[])e.NewValue;
            if (d is MediaPlayerControl mediaPlayer)
            {
                if (newSource is not null && newSource.Any())
                {
                    // The player can only be built once libVLC exists; before the view has loaded,
                    // OnVideoViewLoaded builds it.
                    if (mediaPlayer.libVLC != null)
                    {
                        mediaPlayer.InitPlayer();
                    }
                    var newHash = GetSourceHash(newSource);
                    // A different playlist drops the resume time, so OnPlaylistChanged starts at
                    // the first chunk rather than at the old position.
                    if (newHash != lastSource)
                    {
                        mediaPlayer.savedTimeAtLoad = null;
                        lastSource = newHash;
                        mediaPlayer.UpdateProgressOffset();
                    }
                    // Only chunks still downloading are watched; OnChunkLoaded removes its own
                    // subscription when the file arrives.
                    foreach (var source in newSource.Where(c => !c.LocalFileExists))
                    {
                        source.FileDownloadCompleted += mediaPlayer.OnChunkLoaded;
                    }
                    // Timeline length is the sum of all chunk durations; for example 5000, 4000
                    // and 6000 give 15000 ms.
                    mediaPlayer.progress.Maximum = newSource.Sum(c => c.Chunk!.Duration)!.Value;
                    mediaPlayer.RaisePropertyChanged(nameof(TotalTimeString));
                    mediaPlayer.RaisePropertyChanged(nameof(TotalTimeOnlyFrames));
                    // The value is written back only when the element sequences differ, so an
                    // equal array isn't set again.
                    if (!newSource.SequenceEqual(mediaPlayer.VideoPlaybackSource))
                    {
                        mediaPlayer.VideoPlaybackSource = newSource;
                    }
                    mediaPlayer.OnPlaylistChanged(mediaPlayer, new RoutedEventArgs());
                    mediaPlayer.Focus();
                }
                else
                {
                    mediaPlayer.DeInitPlayer();
                }
            }
        }
        public BitmapSource SessionThumbnail
        {
            get { return (BitmapSource)GetValue(SessionThumbnailProperty); }
            set { SetValue(SessionThumbnailProperty, value); }
        }

        public static readonly DependencyProperty SessionThumbnailProperty =
            DependencyProperty.Register(nameof(SessionThumbnail), typeof(BitmapSource), typeof(MediaPlayerControl),
                new PropertyMetadata(null, new PropertyChangedCallback(OnSessionThumbnailChanged)));

        private static void OnSessionThumbnailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MediaPlayerControl mPlayer &&
                e.NewValue is BitmapSource thumbnail)
            {
            }
        }


        public Thickness VideoPanelMargin
        {
            get { return (Thickness)GetValue(VideoPanelMarginProperty); }
            set { SetValue(VideoPanelMarginProperty, value); }
        }

        public static readonly DependencyProperty VideoPanelMarginProperty =
            DependencyProperty.Register(nameof(VideoPanelMargin), typeof(Thickness), typeof(MediaPlayerControl), new PropertyMetadata(new Thickness(0, 0, 0, 0)));

        public bool IsReducedControlsMode
        {
            get { return (bool)GetValue(IsReducedControlsModeProperty); }
            set { SetValue(IsReducedControlsModeProperty, value); }
        }

        public static readonly DependencyProperty IsReducedControlsModeProperty =
            DependencyProperty.Register(nameof(IsReducedControlsMode), typeof(bool), typeof(MediaPlayerControl), new PropertyMetadata(false));

        public int? SkipTo
        {
            get { return (int?)GetValue(SkipToProperty); }
            set { SetValue(SkipToProperty, value); }
        }

        public static readonly DependencyProperty SkipToProperty =
            DependencyProperty.Register(nameof(SkipTo), typeof(int?), typeof(MediaPlayerControl), new PropertyMetadata(null, OnSkipToChanged));

        /// <summary>
        /// Any new integer seeks to that many timeline milliseconds and starts playback if it was
        /// paused; the callback fires only when the value changes.
        /// </summary>
        private static void OnSkipToChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MediaPlayerControl mPlayer &&
                e.NewValue is int skipTo)
            {
                mPlayer.ProgressValue = skipTo;
                if (!mPlayer.IsPlaying)
                {
                    mPlayer.TogglePlayVideo(d, null!);
                }
            }
        }
        public double Volume
        {
            get { return (double)GetValue(VolumeProperty); }
            set { SetValue(VolumeProperty, value); }
        }

        public static readonly DependencyProperty VolumeProperty =
            DependencyProperty.Register(nameof(Volume), typeof(double), typeof(MediaPlayerControl), new PropertyMetadata(100.00, OnVolumeChanged));

        /// <summary>
        /// The value is truncated to an integer for libvlc, for example 55.9 becomes 55. It reaches
        /// the player only if one exists; InitPlayer copies Volume when it creates a player.
        /// </summary>
        private static void OnVolumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MediaPlayerControl mPlayer &&
                e.NewValue is double volume)
            {
                if (mPlayer.mediaPlayer is not null)
                {
                    mPlayer.mediaPlayer.Volume = (int)volume;

                }
            }
        }
        public Key ExternalHotkeyTrigger
        {
            get { return (Key)GetValue(ExternalHotkeyTriggerProperty); }
            set { SetValue(ExternalHotkeyTriggerProperty, value); }
        }

        public static readonly DependencyProperty ExternalHotkeyTriggerProperty =
            DependencyProperty.Register(nameof(ExternalHotkeyTrigger), typeof(Key), typeof(MediaPlayerControl), new PropertyMetadata(Key.None, OnExternalHotkeyTriggerChanged));

        /// <summary>
        /// WPF calls this only when the value changes, so pressing the same key twice needs the
        /// property to be set to a different value, such as Key.None, in between.
        /// </summary>
        private static void OnExternalHotkeyTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MediaPlayerControl mPlayer &&
                e.NewValue is Key key)
            {
                mPlayer.ProcessHotkey(key);
            }
        }
        public static readonly DependencyProperty CurrentlyPlayingProperty =
            DependencyProperty.Register(nameof(CurrentlyPlaying), typeof(LocalChunk), typeof(MediaPlayerControl), new PropertyMetadata(null));
        public LocalChunk CurrentlyPlaying
        {
            get { return (LocalChunk)GetValue(CurrentlyPlayingProperty); }
            set { SetValue(CurrentlyPlayingProperty, value); }
        }
        public static readonly DependencyProperty PlayHeadPositionProperty =
            DependencyProperty.Register(nameof(PlayHeadPosition), typeof(TimeSpan), typeof(MediaPlayerControl),
                new PropertyMetadata(TimeSpan.Zero));

        public TimeSpan PlayHeadPosition
        {
            get { return (TimeSpan)GetValue(PlayHeadPositionProperty); }
            set { SetValue(PlayHeadPositionProperty, value); }
        }
        /// <summary>
        /// Timeline milliseconds are the chunk offset plus libvlc's fraction times the media
        /// length. For example, an offset of 10000, a Position of 0.25 and a Length of 8000 give
        /// 12000 ms. When Position is NaN, only the offset is returned.
        /// </summary>
        public TimeSpan CurrentPosition
        {
            get
            {
                if (mediaPlayer is null)
                {
                    return TimeSpan.Zero;
                }
                else if (float.IsNaN(mediaPlayer.Position))
                {
                    return TimeSpan.FromMilliseconds(cachedProgressOffset);
                }
                else
                {
                    return TimeSpan.FromMilliseconds(cachedProgressOffset + (mediaPlayer.Position * mediaPlayer.Length));
                }
            }
            set
            {
                var tempValue = value;
                // Counts the chunks whose cumulative duration is still passed. With durations
                // 5000, 4000 and 6000 and a value of 7000: 7000-5000=2000 counts, then 2000-4000
                // stops, so the index is 1. An exact boundary such as 5000 stays in the earlier
                // chunk.
                var sourceIndex = VideoPlaybackSource.TakeWhile(c => (tempValue -= TimeSpan.FromMilliseconds(c.Chunk!.Duration ?? 0)) > TimeSpan.Zero).Count();
                if (sourceIndex != sourceIndexPlaying && VideoPlaybackSource.Length > sourceIndex && VideoPlaybackSource.Any())
                {
                    SwitchMediaSource(VideoPlaybackSource[sourceIndex], false);
                }
                // Converts to milliseconds within the chunk; in the example, 7000 minus the offset
                // of 5000 gives 2000, which becomes a fraction of the media length.
                var currentPos = value.TotalMilliseconds - UpdateProgressOffset();
                RaisePropertyChanged(nameof(TotalTimeString));
                RaisePropertyChanged(nameof(TotalTimeOnlyFrames));
                // A zero Length is skipped so the division cannot produce NaN or infinity.
                if (mediaPlayer is not null && mediaPlayer.Length != 0)
                {
                    mediaPlayer.Position = (float)(currentPos / mediaPlayer.Length);
                }
            }
        }
        public double ProgressValue
        {
            get
            {
                return progressValue;
            }
            // Seeks the player, notifies the bindings and stores the value in the shared static
            // time. OnPositionChanged bypasses this setter so that playback ticks don't seek.
            set
            {
                progressValue = value;
                CurrentPosition = TimeSpan.FromMilliseconds(value);
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(CurrentPosition));
                RaisePropertyChanged(nameof(CurrentPositionString));
                RaisePropertyChanged(nameof(CurrentPositionOnlyFrames));
                PlayHeadPosition = CurrentPosition;
                savedTime = value;
            }
        }

        public string CurrentPositionString => CurrentPosition.ToShortStringWithMinutes();
        /// <summary>
        /// Gives the 1-based frame within the current second. For example, 12500 ms at 30 frames
        /// per second gives 500/1000*30+1 = 16.
        /// </summary>
        public int CurrentPositionOnlyFrames => (int)((ProgressValue % 1000) / 1000 * App.PlaybackFramesPerSecond) + 1;
        public string TotalTimeString => TimeSpan.FromMilliseconds(progress.Maximum).ToShortStringWithMinutes();
        public int TotalTimeOnlyFrames => (int)((progress.Maximum % 1000) / 1000 * App.PlaybackFramesPerSecond) + 1;
        public string CurrentChunkName => CurrentlyPlaying is null ? "" : CurrentlyPlaying.DisplayTitle;
        public bool IsBuffering
        {
            get
            {
                return isBuffering;
            }
            set
            {
                isBuffering = value;
                buffering.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                RaisePropertyChanged(nameof(ControlsVisibility));
            }
        }
        public bool IsPlaying
        {
            get
            {
                return isPlaying;
            }
            // Only updates the buttons and the bindings. The player itself is paused or resumed by
            // the callers, and OnPlayStarted reads this flag to decide whether to pause again.
            set
            {
                isPlaying = value;
                playButtonCanvas.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                pauseButtonCanvas.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                Focus();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(CurrentPosition));
                RaisePropertyChanged(nameof(CurrentPositionString));
                RaisePropertyChanged(nameof(CurrentPositionOnlyFrames));
            }
        }
        public Visibility ControlsVisibility => IsBuffering ? Visibility.Collapsed : Visibility.Visible;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// When resuming, the flag is set before unpausing, so the position ticks and OnPlayStarted
        /// already see the UI as playing. When pausing, the player is paused before the flag is
        /// cleared.
        /// </summary>
        public void TogglePlayVideo(object sender, RoutedEventArgs e)
        {
            Focus();
            if (IsPlaying)
            {
                mediaPlayer?.SetPause(true);
                IsPlaying = false;
            }
            else
            {
                IsPlaying = true;
                videoView.MediaPlayer?.SetPause(false);
            }
        }

        /// <summary>
        /// Pauses and rewinds to timeline 0, which also switches back to the first chunk through
        /// CurrentPosition.
        /// </summary>
        public void StopVideo(object sender, EventArgs e)
        {
            mediaPlayer?.SetPause(true);
            IsPlaying = false;
            ProgressValue = 0;
        }

        public void FrameForward(object sender, RoutedEventArgs e)
        {
            FrameSkip(1);
        }

        public void FrameBack(object sender, RoutedEventArgs e)
        {
            FrameSkip(-1);
        }
        /// <summary>
        /// Shift takes precedence over Ctrl; without either key the small step is used. The result
        /// is clamped to the range 0 to the timeline length, so a step past either end stops at
        /// that end.
        /// </summary>
        public void FrameSkip(int direction)
        {
            if (direction == 0) return;
            var factor = direction;
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                factor *= App.FrameSkipmediumStep;
            }
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                factor *= App.FrameSkipLargeStep;
            }
            else
            {
                factor *= App.FrameSkipSmallStep;
            }

            ProgressValue = Math.Clamp(ProgressValue + App.MillisecondsPerFrame * factor, 0, progress.Maximum);
            RaisePropertyChanged(nameof(CurrentPosition));
            RaisePropertyChanged(nameof(CurrentPositionString));
            RaisePropertyChanged(nameof(CurrentPositionOnlyFrames));
        }

        /// <summary>
        /// Does nothing if a player already exists. It needs libVLC from OnVideoViewLoaded. The
        /// three event subscriptions made here are removed in DeInitPlayer.
        /// </summary>
        public void InitPlayer()
        {
            if (mediaPlayer is null)
            {
                try
                {
                    mediaPlayer = new MediaPlayer(libVLC!)
                    { EnableHardwareDecoding = false };
                    mediaPlayer.EndReached += OnVideoFinished;
                    mediaPlayer.PositionChanged += OnPositionChanged;
                    mediaPlayer.Playing += OnPlayStarted;
                    mediaPlayer.Volume = (int)Volume;
                    videoView.MediaPlayer = mediaPlayer;
                }
                catch { }
            }
        }

        public void DeInitPlayer()
        {
            if (mediaPlayer is not null)
            {
                // The view is detached before the handlers are removed, so the view stops using
                // the player before the player is stopped and disposed.
                if (videoView?.MediaPlayer is not null)
                {
                    videoView.MediaPlayer = null;
                }
                mediaPlayer.EndReached -= OnVideoFinished;
                mediaPlayer.PositionChanged -= OnPositionChanged;
                mediaPlayer.Playing -= OnPlayStarted;
                // Stop and Dispose run off the UI thread after a short delay, on the player taken
                // here. The field is cleared at once, so InitPlayer can create a new player in
                // between without the old one's disposal taking it away.
                var player = mediaPlayer;
                mediaPlayer = null;
                ThreadPool.QueueUserWorkItem(async _ =>
                {
                    await Task.Delay(100);
                    try
                    {
                        // Stop is called only in the Playing or Buffering states; any exception
                        // during Stop or Dispose is swallowed on the pool thread.
                        var state = player.State;
                        if (state == VLCState.Playing || state == VLCState.Buffering)
                        {
                            player.Stop();
                        }
                        player.Dispose();
                    }
                    catch
                    {

                    }
                });
            }
        }

        private void OnKeyPressed(object sender, System.Windows.Input.KeyEventArgs e)
        {
            ProcessHotkey(e.Key);

        }

        /// <summary>
        /// Each key is checked independently. Escape only leaves full screen and never enters it.
        /// Up and Down move to the next or previous chunk and move the timeline to that chunk's
        /// start.
        /// </summary>
        private void ProcessHotkey(System.Windows.Input.Key key)
        {
            if (key == Key.Escape && isFullScreen)
            {
                ToggleFullScreen(this, new RoutedEventArgs());
            }
            if (key == Key.Space)
            {
                TogglePlayVideo(this, new RoutedEventArgs());
            }
            if (key == Key.OemComma || key == Key.Left)
            {
                FrameSkip(-1);
            }
            if (key == Key.OemPeriod || key == Key.Right)
            {
                FrameSkip(1);
            }
            if (key == Key.Up)
            {
                if (sourceIndexPlaying < VideoPlaybackSource.Length - 1)
                {
                    SwitchMediaSource(VideoPlaybackSource[sourceIndexPlaying + 1], true);
                }
            }
            if (key == Key.Down)
            {
                if (sourceIndexPlaying > 0)
                {
                    SwitchMediaSource(VideoPlaybackSource[sourceIndexPlaying - 1], true);
                }
            }
            if (key == Key.Attn)
            {
                if (sourceIndexPlaying > 0)
                {
                    SwitchMediaSource(VideoPlaybackSource[sourceIndexPlaying - 1], true);
                }
            }
        }

        private void OnMouseLeavePlayer(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RaisePropertyChanged(nameof(ControlsVisibility));
        }

        private void OnMouseEnterPlayer(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RaisePropertyChanged(nameof(ControlsVisibility));
        }

        private void OnVideoFinished(object? sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                //https://code.videolan.org/videolan/LibVLCSharp/-/blob/3.x/DEBUGGING.md
                //If using libvlc from SDK.WPF, it invokes SetWindowsHookEx to install a Windows hook that has to be executed in the main thread 
                //otherwise it will not be able to trigger mouse-related events appropriately!
                //So all functions that to be called from non-UI threads will be invoked by UI Thread.
                App.Current.InjectedDispatcherWrapper.Invoke(() =>
                {
                    // The index is advanced before the bounds check; past the last chunk,
                    // StopVideo rewinds the timeline to 0.
                    sourceIndexPlaying++;
                    if (VideoPlaybackSource.Length > sourceIndexPlaying)
                    {
                        var nextSource = VideoPlaybackSource[sourceIndexPlaying];
                        SwitchMediaSource(nextSource, true);
                    }
                    else
                    {
                        StopVideo(sender!, e);
                    }
                });
            });

        }

        /// <summary>
        /// A chunk that isn't downloaded yet shows the buffering state and pauses; OnChunkLoaded
        /// starts it later. With updateProgress set, the timeline moves to the chunk's start plus 1
        /// ms.
        /// </summary>
        private void SwitchMediaSource(LocalChunk chunk, bool updateProgress = false)
        {
            sourceIndexPlaying = VideoPlaybackSource.IndexOf(chunk);
            if (!chunk.LocalFileExists)
            {
                IsBuffering = true;
                mediaPlayer?.SetPause(true);
            }
            else
            {
                IsBuffering = false;

                if (mediaPlayer is not null)
                {
                    mediaPlayer.Stop();
                    mediaPlayer.Play(GetMedia(chunk));
                    // If playback is paused and no resume time is pending, OnPlayStarted is told
                    // to show the first frame.
                    if (!IsPlaying && !savedTimeAtLoad.HasValue)
                    {
                        findingFirstFrame = true;
                    }
                }
                if (updateProgress)
                {
                    // The extra 1 ms keeps the CurrentPosition lookup on this chunk. With
                    // durations 5000 and 4000, switching to index 1 gives 5001, and 5001-5000=1 is
                    // still above 0, so the index resolves to 1. A value of exactly 5000 would
                    // resolve to index 0.
                    ProgressValue = UpdateProgressOffset() + 1;
                }
            }
            CurrentlyPlaying = chunk;
            RaisePropertyChanged(nameof(CurrentChunkName));
            RaisePropertyChanged(nameof(CurrentPosition));

        }

        /// <summary>
        /// Runs once per chunk because the handler removes itself. Durations that are still missing
        /// count as 0 in the total. Playback starts only if the chunk that arrived is the current
        /// one.
        /// </summary>
        private void OnChunkLoaded(object? sender, EventArgs e)
        {
            var chunk = sender as LocalChunk;
            chunk!.FileDownloadCompleted -= OnChunkLoaded;
            var index = VideoPlaybackSource.IndexOf(chunk);
            progress.Maximum = VideoPlaybackSource.Sum(c => c.Chunk!.Duration ?? 0);
            RaisePropertyChanged(nameof(TotalTimeString));
            RaisePropertyChanged(nameof(TotalTimeOnlyFrames));
            if (index == sourceIndexPlaying && mediaPlayer is not null)
            {
                mediaPlayer.Play(GetMedia(VideoPlaybackSource[sourceIndexPlaying]));
                if (!IsPlaying && !savedTimeAtLoad.HasValue)
                {
                    findingFirstFrame = true;
                }
                IsBuffering = false;
            }
        }

        private void OnPositionChanged(object? sender, EventArgs e)
        {
            // Ignores position ticks while paused or while the UI is paused. This stops stale
            // ticks from overwriting a seek the user just made. The update is queued, not waited
            // for: the UI thread may be waiting on libvlc in Stop.
            if ((mediaPlayer?.IsPlaying ?? false) && IsPlaying)
            {
                _ = App.Current.InjectedDispatcherWrapper.InvokeAsync(() =>
                {
                    progressValue = CurrentPosition.TotalMilliseconds;
                    savedTime = progressValue;
                    PlayHeadPosition = CurrentPosition;
                    RaisePropertyChanged(nameof(ProgressValue));
                    RaisePropertyChanged(nameof(CurrentPosition));
                    RaisePropertyChanged(nameof(CurrentPositionString));
                    RaisePropertyChanged(nameof(CurrentPositionOnlyFrames));
                });
            }
        }
        /// <summary>
        /// For index 0 the sum covers no chunks and is 0; with durations 5000 and 4000, index 2
        /// gives 9000.
        /// </summary>
        private int UpdateProgressOffset()
        {
            cachedProgressOffset = VideoPlaybackSource.Take(sourceIndexPlaying).Sum(c => c.Chunk!.Duration)!.Value;
            return cachedProgressOffset;
        }

        /// <summary>
        /// Every click toggles playback, and a second click within 400 ms also toggles full screen.
        /// A double click therefore leaves the play state as it was and switches the window mode.
        /// </summary>
        private void MediaElementMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TogglePlayVideo(this, new RoutedEventArgs());
            var doubleClicked = (DateTime.UtcNow - playerClickedLast).TotalMilliseconds < 400;
            if (doubleClicked)
            {
                ToggleFullScreen(this, new RoutedEventArgs());
            }
            playerClickedLast = DateTime.UtcNow;

        }
        /// <summary>
        /// Moves this control into the full-screen window and, on the next call, back to the same
        /// place in its parent.
        /// </summary>
        public void ToggleFullScreen(object sender, RoutedEventArgs e)
        {
            fullScreenWindow ??= This.ServiceLocation.ServiceLocator.Current.GetInstance<WindowWrapper<FullScreenWindow>>();
            if (!isFullScreen)
            {
                // A Panel keeps the child's index so it can be reinserted at the same position; a
                // ContentControl only has its Content cleared. Other parent types are not
                // detached.
                visualParent = Parent;
                if (visualParent is Panel panel)
                {
                    parentChildIndex = panel.Children.IndexOf(this);
                    panel.Children.Remove(this);
                }
                else if (visualParent is ContentControl content)
                {
                    content.Content = null;
                }
                // The control has been removed from its parent before this line, so it can be set
                // as the window's content.
                fullScreenWindow.WindowInstance.Content = this;
                fullScreenWindow.WindowInstance.Show();
            }
            else
            {
                // The window content is cleared before reinsertion, since the control can have
                // only one logical parent at a time.
                fullScreenWindow.WindowInstance.Content = null;
                fullScreenWindow.WindowInstance.Hide();
                if (visualParent is Panel panel)
                {
                    panel.Children.Insert(parentChildIndex, this);
                }
                else if (visualParent is ContentControl content)
                {
                    content.Content = this;
                }
            }
            isFullScreen = !isFullScreen;
            Focus();
        }

        /// <summary>
        /// Folds the elements in order with HashCode.Combine, so the same chunks in a different
        /// order usually hash differently; an empty array gives 0.
        /// </summary>
        private static int GetSourceHash(LocalChunk[] source) => source.Aggregate(0, (total, next) => HashCode.Combine(total, next));

        /// <summary>
        /// Same playlist as last time with a resume time: seeks to that time. Otherwise playback
        /// starts at the first chunk.
        /// </summary>
        private void OnPlaylistChanged(object sender, RoutedEventArgs e)
        {
            if (savedTimeAtLoad is not null && lastSource == GetSourceHash(VideoPlaybackSource))
            {
                ProgressValue = savedTimeAtLoad.Value;
                Focus();
            }
            else if (VideoPlaybackSource.Any())
            {
                SwitchMediaSource(VideoPlaybackSource[0], true);
            }
        }

        private void OnPlayStarted(object? sender, EventArgs e)
        {
            // Queued like the position ticks, so libvlc's thread never waits on the UI thread.
            _ = App.Current.InjectedDispatcherWrapper.InvokeAsync(() =>
            {
                // A chunk started while the UI is paused, for example by a seek or a switch, is
                // paused again straight away so that only a frame is shown.
                if (!IsPlaying)
                {
                    mediaPlayer!.Pause();
                }
                if (findingFirstFrame)
                {
                    findingFirstFrame = false;
                    mediaPlayer!.Position = 0;
                }
                else if (savedTimeAtLoad is not null)
                {
                    // savedTimeAtLoad is timeline milliseconds, so the earlier chunks' offset comes off.
                    mediaPlayer!.Position = (float)((savedTimeAtLoad - cachedProgressOffset) / mediaPlayer.Length)!;
                    savedTimeAtLoad = null;
                }
                else
                {
                    // Re-applies the timeline position within the new media. For example, a
                    // ProgressValue of 7000, an offset of 5000 and a Length of 4000 give 0.5.
                    mediaPlayer!.Position = (float)((ProgressValue - cachedProgressOffset) / mediaPlayer.Length);
                }
            });
        }

        private Media GetMedia(LocalChunk chunk)
        {

            // Builds the media from the local file path with no extra options; the chunk must
            // already be downloaded.
            return new Media(libVLC!, new Uri(chunk.LocalFilePath!), System.Array.Empty<string>());
        }

        /// <summary>
        /// A null DataContext is treated like an unload and triggers the full teardown.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is null)
            {
                CleanUp(null, null!);
            }
        }

        /// <summary>
        /// Shared by Unloaded, application exit and the DataContext change. It removes every
        /// handler the constructor added and marks the control so that a later load adds them
        /// again.
        /// </summary>
        private void CleanUp(object? sender, EventArgs e)
        {
            MouseEnter -= OnMouseEnterPlayer;
            MouseLeave -= OnMouseLeavePlayer;
            KeyDown -= OnKeyPressed;
            Unloaded -= CleanUp;
            DataContextChanged -= OnDataContextChanged;
            Application.Current.Exit -= CleanUp;
            cleanedUp = true;
            DeInitPlayer();
            libVLC?.Dispose();
        }

        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void OnVideoViewLoaded(object sender, RoutedEventArgs e)
        {
            // Initialises the LibVLCSharp core and creates a new LibVLC on every load, replacing
            // the one CleanUp disposed.
            LibVLCSharp.Shared.Core.Initialize();
            libVLC = new LibVLC();
            // Loaded again after an unload: the handlers that CleanUp removed are taken again.
            if (cleanedUp)
            {
                cleanedUp = false;
                MouseEnter += OnMouseEnterPlayer;
                MouseLeave += OnMouseLeavePlayer;
                KeyDown += OnKeyPressed;
                Unloaded += CleanUp;
                DataContextChanged += OnDataContextChanged;
                Application.Current.Exit += CleanUp;
            }
            // Restores the player on the chunk it was on before, without moving the timeline.
            if (VideoPlaybackSource is not null && VideoPlaybackSource.Length > sourceIndexPlaying)
            {
                InitPlayer();
                videoView.Visibility = Visibility.Visible;
                var toPlay = VideoPlaybackSource[sourceIndexPlaying];
                SwitchMediaSource(toPlay, false);
            }
        }

        /// <summary>
        /// Mirrors the control's visibility onto the click panel.
        /// </summary>
        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool visible)
            {
                VideoClickPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
