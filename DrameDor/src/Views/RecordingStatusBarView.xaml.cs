/*
 * Drives the recording status bar. It keeps the titles of chunks that are being processed and
 * those being uploaded, and reports whether each list is non-empty and whether the current UI
 * state is a recording state. Chunk events move a title from processing to uploading and then
 * remove it. UI state change events swap in the state manager that the recording flags are read
 * from. Event subscriptions are taken in the constructor, dropped on deactivation and taken again
 * on the next activation, and both lists are emptied on every activation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Controls;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.UIStateMachine;
using DrameDor.Utils;

namespace DrameDor.Views {
    public partial class RecordingStatusBarView : UserControl { public RecordingStatusBarView() { InitializeComponent(); } }

    [UseCasePart(UseCaseKeys.Session, RegionKeys.StatusBarRegion, typeof(RecordingStatusBarView))]
    public class RecordingStatusBarViewModel : ViewModelBase {
        private readonly IEventAggregator events;
        private readonly WindowWrapper<RecordWindow> window;
        private readonly List<SubscriptionToken> subscriptionTokens;

        /// <summary>
        /// Titles are matched by value, and List.Remove drops only the first match, so a title
        /// added twice needs two finishing events before IsUploading or IsProcessing turns false.
        /// </summary>
        protected readonly List<string> currentlyUploading = new List<string>();
        protected readonly List<string> currentlyProcessing = new List<string>();

        public bool IsUploading => currentlyUploading?.Any() ?? false;

        public bool IsProcessing => currentlyProcessing?.Any() ?? false;

        /// <summary>
        /// Only the TalkMode and WorkMode state keys count as recording. With no state manager yet,
        /// or a null state, the key is null and the result is false.
        /// </summary>
        public bool IsRecording =>
            CurrentState?.Key switch {
                "TalkMode" => true,
                "WorkMode" => true,
                _ => false
            };

        public UIStateManager StateManager { get; private set; }

        public UIState CurrentState => StateManager?.CurrentState;

        public bool CanMinimise => CurrentState?.Key == "WorkMode";

        public RecordingStatusBarViewModel(IEventAggregator eventAggregator, WindowWrapper<RecordWindow> window) {
            events = eventAggregator;
            this.window = window;
            subscriptionTokens = new List<SubscriptionToken>
            {
                events.GetEvent<ChunkUploadingFinishedEvent>().Subscribe(UploadingDone),
                events.GetEvent<ChunkProcessingFinishedEvent>().Subscribe(ProcessingDone),
                events.GetEvent<ChunkProcessingStartedEvent>().Subscribe(RecordingDone),
                events.GetEvent<UIStateChangedEvent>().Subscribe(StateChanged),
            };
        }

        protected override void OnActivate(UseCasePart part) {
            // The status bar doesn't want to show or track previous state values
            currentlyUploading.Clear();
            currentlyProcessing.Clear();
            // The constructor has already filled the token list, so nothing is added on the first
            // activation. The four subscriptions are taken again only after OnDeactivate has
            // cleared the list, which keeps each handler from being registered twice.
            if (subscriptionTokens.Count == 0) {
                subscriptionTokens.Add(events.GetEvent<ChunkUploadingFinishedEvent>().Subscribe(UploadingDone));
                subscriptionTokens.Add(events.GetEvent<ChunkProcessingFinishedEvent>().Subscribe(ProcessingDone));
                subscriptionTokens.Add(events.GetEvent<ChunkProcessingStartedEvent>().Subscribe(RecordingDone));
                subscriptionTokens.Add(events.GetEvent<UIStateChangedEvent>().Subscribe(StateChanged));
            }
            // make sure we're 'reset'ish when we come into record mode
            App.Current.MainWindow.Hide();
            base.OnActivate(part);
        }

        protected override void OnDeactivate(UseCasePart part) {
            // Subscriptions are disposed here and taken again on the next activation of the
            // same instance.
            subscriptionTokens.ForEach(s => s.Dispose());
            subscriptionTokens.Clear();
            base.OnDeactivate(part);
        }

        // number of chunks currently being processed, to display loading icon in status bar
        private void RecordingDone(string title) {
            currentlyProcessing.Add(title);
            RaisePropertyChanged(nameof(IsProcessing));
        }

        private void ProcessingDone(LocalChunk chunk) {
            // Moving the title from one list to the other can flip both flags in a single event,
            // so both notifications are raised below.
            currentlyProcessing.Remove(chunk.Chunk.Title);
            currentlyUploading.Add(chunk.Chunk.Title);

            // as soon as it's recorded, it starts to upload, so the icon should move along one
            RaisePropertyChanged(nameof(IsUploading));
            RaisePropertyChanged(nameof(IsProcessing));
        }

        private void UploadingDone(LocalChunk chunk) {
            currentlyUploading.Remove(chunk.Chunk.Title);
            RaisePropertyChanged(nameof(IsUploading));
        }

        private void StateChanged(UIStateManager manager) {
            // The manager is stored rather than its state, so CurrentState, CanMinimise and
            // IsRecording always read the manager's latest state. The notifications tell bindings
            // to read them again.
            StateManager = manager;
            RaisePropertyChanged(nameof(CurrentState));
            RaisePropertyChanged(nameof(CanMinimise));
            RaisePropertyChanged(nameof(IsRecording));
            RaisePropertyChanged(nameof(IsUploading));
        }
    }
}
