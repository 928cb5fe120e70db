/*
 * Hosts the video player for several playback and editing use cases and keeps it fed with the
 * chunks to play. On activation it reads the stored volume, subscribes to aggregator events and
 * sets the mode flags and panel margin. It then loads the playback source, either from a single
 * chunk passed as the use case parameter or from the selected session's chunks. RefreshPlayer
 * orders the chunks, raises change notifications and downloads any chunk whose local file is
 * missing. Setting the player position or the current chunk publishes an event, so other view
 * models can follow playback. Player visibility depends on having a source and on no modal prompt
 * being shown.
 */
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using Serilog;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using This.Events;
using This.Modularity;
using This.ViewModels;

namespace DrameDor.Views
{
    /// <summary>
    /// Each attribute registers this view model for one use case in a region with a view type, so
    /// the same logic backs both the standard and the bio/merchandise player views.
    /// </summary>
    [UseCasePart(UseCaseKeys.Redact, RegionKeys.VideoPlayerRegion, typeof(VideoPlayerView))]
    [UseCasePart(UseCaseKeys.AddHighlights, RegionKeys.VideoPlayerRegion, typeof(VideoPlayerView))]
    [UseCasePart(UseCaseKeys.Playback, RegionKeys.VideoPlayerRegion, typeof(VideoPlayerView))]
    [UseCasePart(UseCaseKeys.PlaybackBio, RegionKeys.VideoBioVideoRegion, typeof(VideoBioPlaybackView))]
    [UseCasePart(UseCaseKeys.MerchandisePlayback, RegionKeys.MerchandiseVideoRegion, typeof(VideoBioPlaybackView))]
    [UseCasePart(UseCaseKeys.MerchandisePlaybackTutorial, RegionKeys.MerchandiseVideoRegion, typeof(VideoBioPlaybackView))]
    [UseCasePart(UseCaseKeys.PlaybackBioTutorial, RegionKeys.VideoBioVideoRegion, typeof(VideoBioPlaybackView))]
    public class VideoPlayerViewModel : ViewModelBase
    {
        
        /// <summary>
        /// Backing field for CurrentlyPlayingChunk; assign through the property so
        /// ChunkPlaybackStartedEvent is published.
        /// </summary>
        private LocalChunk currentlyPlayingChunk;
        private readonly IEventAggregator events;
        private readonly IContentService content;
        private readonly ISynchronisationService sync;
        private readonly IConfigService config;
        private readonly IDispatcherWrapper dispatcher;
        private readonly ILogger logger;
        /// <summary>
        /// Backing field for MediaPlayerPosition; every set through the property is published as
        /// PlayheadMovedEvent.
        /// </summary>
        private TimeSpan mediaPlayerPosition;
        private SessionUIWrapper currentSession;

        public Key HotkeyPressed { get; set; }
        /// <summary>
        /// Null means no pending jump; SkipTo sets a value and clears it again straight away.
        /// </summary>
        public Nullable<Int32> SkipToTimestamp { get; set; }
        /// <summary>
        /// Holds one element when a chunk is passed as the use case parameter, the session's
        /// ordered chunks after RefreshPlayer, and null while files are being replaced.
        /// </summary>
        public LocalChunk[] VideoPlaybackSource { get; private set; }
        public Guid SelectedSessionId { get; set; }
        public bool IsRedactOrHighlightMode { get; set; }
        public bool IsMerchMode { get; set; }
        /// <summary>
        /// Bottom margin of 35 in redact or highlight mode leaves room below the video, unless a
        /// chunk with a non-empty id was passed in.
        /// </summary>
        public Thickness VideoPanelMargin { get; set; }


        /// <summary>
        /// True while a modal prompt is shown, which collapses the player through PlayerVisibility.
        /// </summary>
        private Boolean isVideoPlayerHidden;
        private Double audioVolume;

        /// <summary>
        /// Null until a session selection event has loaded the session wrapper.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource SessionThumbnail => currentSession?.Poster;

        public VideoPlayerViewModel(IEventAggregator eventAggregator, IContentService contentService, ISynchronisationService synchronisationService, IConfigService configService, IDispatcherWrapper dispatcher, ILogger logger) 
        {
            events = eventAggregator;
            content = contentService;
            sync = synchronisationService;
            config = configService;
            this.dispatcher = dispatcher;
            this.logger = logger;

        }

        protected override void OnActivate(UseCasePart part)
        {
            // Defaults to 100 when nothing is stored; assigning through the property also writes
            // the value back to config.
            AudioVolume = config.Get<Double>(ConfigKeys.PlaybackAudioVolume, 100);
            base.OnActivate(part);
            events.GetEvent<KeyDownEvent>().Subscribe(ProcessHotkey);
            events.GetEvent<SkipToTimeEvent>().Subscribe(section => SkipTo(section));
            events.GetEvent<SessionSelectionChangedEvent>().Subscribe(guid => SessionSelectionChanged(guid));
            events.GetEvent<ModalPromptToggledEvent>().Subscribe(OnModalToggled);
            events.GetEvent<ReplacingFilesEvent>().Subscribe(OnFileRefreshing);

            IsRedactOrHighlightMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.Redact || (UseCaseKeys)part.UseCase.Key == UseCaseKeys.AddHighlights;
            IsMerchMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.MerchandisePlayback || (UseCaseKeys)part.UseCase.Key == UseCaseKeys.MerchandisePlaybackTutorial;
            RaisePropertyChanged("IsRedactOrHighlightMode");

            if (IsRedactOrHighlightMode)
            {
                VideoPanelMargin = new Thickness(0, 0, 0, 35);
            }
            else
            {
                VideoPanelMargin = new Thickness(0, 0, 0, 0);
            }
            
            // A chunk parameter bypasses session lookup, so SelectedSessionId is left unchanged.
            if (part.UseCase.Parameter is LocalChunk chunk)
            {
                VideoPlaybackSource = new[] { chunk };
                // With an empty ChunkId the source is assigned, but no change notification or
                // download is started here.
                if(chunk.Chunk.ChunkId != Guid.Empty)
                {
                    // refreshItems false keeps the single chunk, raises the notifications and
                    // downloads it if missing; the task is not awaited, so faults are only logged
                    // by the OnlyOnFaulted continuation.
                    RefreshPlayer(refreshItems: false).ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), 
                        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    // The margin is reset to zero even in redact or highlight mode.
                    VideoPanelMargin = new Thickness(0, 0, 0, 0);
                }
            }
            else if (!IsMerchMode)
            {
                // Merchandise mode without a chunk parameter skips this, leaving the source unset.
                SelectedSessionId = sync.GetSelectedSessionId();
                RefreshPlayer().ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), 
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            
            RaisePropertyChanged("VideoPanelMargin");
        }

        public LocalChunk CurrentlyPlayingChunk
        {
            get
            {
                return currentlyPlayingChunk;
            }
            set
            {
                currentlyPlayingChunk = value;
                RaisePropertyChanged("CurrentlyPlayingChunk");
                // Published after the change notification, with the new value.
                events.GetEvent<ChunkPlaybackStartedEvent>().Publish(CurrentlyPlayingChunk);
            }
        }

        public TimeSpan MediaPlayerPosition 
        {
            get
            {
                return mediaPlayerPosition;
            }
            set
            {
                mediaPlayerPosition = value;
                // VideoSectionsListViewModel uses these events to work out which section is
                // currently playing.
                events.GetEvent<PlayheadMovedEvent>().Publish(value);
            }
        }

        private void ProcessHotkey(Key key)
        {
            // Raised on every key, so pressing the same key twice still reaches the bound view.
            HotkeyPressed = key;
            RaisePropertyChanged("HotkeyPressed");
        }

        private void SkipTo(VideoSectionUIModel section)
        {
            if(section != null)
               SkipTo(section.StartTime);
        }        
        /// <summary>
        /// Pulses the value: bindings see e.g. 5000 and then null, so a second skip to the same
        /// 5000 ms still counts as a change.
        /// </summary>
        private void SkipTo(Int32 positionMs)
        {
            SkipToTimestamp = positionMs;
            RaisePropertyChanged("SkipToTimestamp");
            SkipToTimestamp = null;
            RaisePropertyChanged("SkipToTimestamp");
        }

        /// <summary>
        /// Null or empty source gives Collapsed, because the null-conditional Any() yields null,
        /// which is not true.
        /// </summary>
        public Visibility PlayerVisibility => VideoPlaybackSource?.Any() == true && isVideoPlayerHidden == false ? Visibility.Visible : Visibility.Collapsed;

        public async System.Threading.Tasks.Task RefreshPlayer(Boolean refreshItems = true)
        {
            // A full refresh with no session selected does nothing, not even raise notifications.
            if (refreshItems == true && SelectedSessionId == Guid.Empty)
            {
                return;
            }

            if (refreshItems)
            {
                VideoPlaybackSource = content
                .GetChunks(SelectedSessionId)
                .OrderBy(c => c.Chunk.SegmentIndex)
                .ThenBy(c => c.Chunk.ChunkIndex)
                .ToArray();
            }

            RaisePropertyChanged("VideoPlaybackSource");
            RaisePropertyChanged("PlayerVisibility");

            // Taken as an array before awaiting; downloads run one after another, and an exception
            // stops the rest and faults the returned task.
            var notDownloaded = VideoPlaybackSource.Where(c => !c.LocalFileExists).ToArray();
            foreach(var chunk in notDownloaded)
            {
                await content.DownloadChunkFile(chunk);
            }
        }

        private void SessionSelectionChanged(Guid arg)
        {
            // Repeated events for the same session are ignored, so the thumbnail and chunk list
            // are not reloaded.
            if(SelectedSessionId == arg)
            {
                return;
            }
            SelectedSessionId = arg;
            currentSession = content.GetLocalSessionUIWrapper(SelectedSessionId);
            RaisePropertyChanged<System.Windows.Media.Imaging.BitmapSource>(() => SessionThumbnail);
            // The reload is started through the dispatcher wrapper; its outcome is not awaited by
            // this method.
            dispatcher.Invoke(async () =>
            {
                await RefreshPlayer();
            });
        }

        private void OnModalToggled(Boolean modalShowing)
        {
            isVideoPlayerHidden = modalShowing;
            RaisePropertyChanged(() => PlayerVisibility);
        }

        private void OnFileRefreshing(Boolean replacing)
        {
            if (replacing)
            {
                // Only VideoPlaybackSource is notified here; PlayerVisibility is not re-raised.
                VideoPlaybackSource = null;
                RaisePropertyChanged(() => VideoPlaybackSource);
            }
            else
            {
                // Replacing finished: reload the session's chunks, which returns early when no
                // session is selected.
                RefreshPlayer(refreshItems: true).ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), 
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        public Double AudioVolume
        {
            get
            {
                return audioVolume;
            }
            set
            {
                audioVolume = value;
                RaisePropertyChanged(() => AudioVolume);
                // Every change is persisted, including the initial load in OnActivate.
                config.Set(ConfigKeys.PlaybackAudioVolume, value);
            }
        }
    }   
}
