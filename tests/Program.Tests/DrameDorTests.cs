/*
 * Exercises DrameDor's non-UI pieces on their own: the publish-status table, buffered network
 * requests and how their awaitable completes, faults or cancels, the local chunk and video-section
 * models, the time formatting helpers, and the UI state manager's guarded transitions. Each test
 * builds its objects directly. Requests are fed canned HTTP responses from the Response helper,
 * and the download test uses a short clip made by ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DrameDor.Models;
using DrameDor.UIStateMachine;
using DrameDor.Utils;
using MainDBEntities.Models;
using Newtonsoft.Json;
using SharedFunctions;
using This.Events;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// DrameDor's code that runs without WPF.
    /// </summary>
    public class DrameDorTests
    {
        /// <summary>
        /// Wraps a body in a 200 OK response so the request parsers can be fed without a network.
        /// </summary>
        private static HttpResponseMessage Response(string body) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };

        [Fact]
        public void PublishStatusTableGivesEachStatesActions()
        {
            // Each line pairs CanPublish and CanUnPublish for one state: unpublished can only
            // publish, unchanged can only unpublish, and changed can do both.
            Assert.Equal((true, false), (PublishStatus.CanPublish(PublishStatusEnum.Unpublished), PublishStatus.CanUnPublish(PublishStatusEnum.Unpublished)));
            Assert.Equal((false, true), (PublishStatus.CanPublish(PublishStatusEnum.PublishedUnchanged), PublishStatus.CanUnPublish(PublishStatusEnum.PublishedUnchanged)));
            Assert.Equal((true, true), (PublishStatus.CanPublish(PublishStatusEnum.PublishedChanged), PublishStatus.CanUnPublish(PublishStatusEnum.PublishedChanged)));
            Assert.False(PublishStatus.CanPublish(PublishStatusEnum.Publishing) || PublishStatus.CanUnPublish(PublishStatusEnum.Updating));
            Assert.Equal(PublishStatus.Description(PublishStatusEnum.Empty), PublishStatus.Description(PublishStatusEnum.None));
            // An undefined value such as 99 gets no fallback description and throws instead.
            Assert.Throws<KeyNotFoundException>(() => PublishStatus.Description((PublishStatusEnum)99));
        }

        [Fact]
        public async Task TypedRequestCompletesWithTheParsedBodyOrACachedResult()
        {
            var request = new BufferedNetworkRequest<List<Project>>("api/Project", HttpMethod.Get);
            var response = Response("[{\"Title\":\"A\"}]");
            // A JSON array body parses into the list, TryParse reports true, and the response
            // object is kept on the request.
            Assert.True(await request.TryParse(response));
            Assert.Equal("A", (await request.Awaitable)[0].Title);
            Assert.Same(response, request.Response);

            var empty = new BufferedNetworkRequest<Project>("api/Project/1", HttpMethod.Get);
            // A body holding the JSON literal null completes the awaitable with null rather than
            // faulting it.
            await empty.TryParse(Response("null"));
            Assert.Null(await empty.Awaitable);

            // A redundancy result of another type leaves the request pending.
            var cached = new BufferedNetworkRequest<string>("api/Session/Poster/1", HttpMethod.Get);
            Assert.False(cached.TryResolveWith(5));
            Assert.False(cached.Awaitable.IsCompleted);
            // A value of the request's own type completes it with that value.
            Assert.True(cached.TryResolveWith("poster.png"));
            Assert.Equal("poster.png", await cached.Awaitable);
        }

        [Fact]
        public async Task RequestFailuresReachTheAwaiter()
        {
            var bad = new BufferedNetworkRequest<Project>("api/Project/1", HttpMethod.Get);
            // Unparseable text throws out of TryParse itself and the response is not stored, so
            // the awaitable is left for FailPermanently to settle.
            await Assert.ThrowsAsync<JsonReaderException>(() => bad.TryParse(Response("<html>")));
            Assert.Null(bad.Response);
            bad.FailPermanently("gone");
            // FailPermanently faults the awaitable with an InvalidOperationException that carries
            // the given text.
            Assert.Equal("gone", (await Assert.ThrowsAsync<InvalidOperationException>(() => bad.Awaitable)).Message);

            var cancelled = new BufferedNetworkRequest<Project>("api/Project/1", HttpMethod.Get);
            // Cancelling before any response reaches whoever awaits as a TaskCanceledException.
            cancelled.Cancel();
            await Assert.ThrowsAsync<TaskCanceledException>(() => cancelled.Awaitable);

            // The untyped request completes once; a second completion throws, a late cancel does nothing.
            var plain = new BufferedNetworkRequest("api/Project", HttpMethod.Put);
            await plain.TryParse(Response(""));
            await plain.Awaitable;
            await Assert.ThrowsAsync<InvalidOperationException>(() => plain.TryParse(Response("")));
            plain.Cancel();
            Assert.True(plain.Awaitable.IsCompletedSuccessfully);
        }

        [Fact]
        public void LocalChunkStoresTheRecordingAndCountsResearchTime()
        {
            var sessionId = Guid.NewGuid();
            var chunk = new LocalChunk("chunk001.mp4", sessionId, 2, 3, false, TimeSpan.FromSeconds(60), 1d, "Research", true, ChunkTypeEnum.External);
            // The 60 s length is stored on the inner Chunk in milliseconds, and the chunk type as
            // its int value.
            Assert.Equal((sessionId, 60000, (int)ChunkTypeEnum.External), (chunk.Chunk.SessionId, chunk.Chunk.Duration, chunk.Chunk.ChunkType));
            // 60 s less the 53 s that do not count.
            Assert.Equal(7000, chunk.ResearchDuration);
            chunk.InitSize(120000);
            Assert.Equal(0.5, chunk.ProportionalSize);

            var highlight = new LocalChunk("chunk002.mp4", sessionId, 2, 4, true, TimeSpan.FromSeconds(60), 1d, "Talk", true, ChunkTypeEnum.Normal);
            var shortChunk = new LocalChunk("chunk003.mp4", sessionId, 2, 5, false, TimeSpan.FromSeconds(40), 1d, "Research", true, ChunkTypeEnum.Normal);
            // The chunk built with the fifth argument true counts no research time. Neither does
            // the 40 s chunk: it is shorter than the 53 s that do not count, and its result is
            // held at 0 instead of going negative.
            Assert.Equal((0, 0), (highlight.ResearchDuration, shortChunk.ResearchDuration));
        }

        [Fact]
        public void ClonesAreDeepCopiesAndSyncObjectsMustUseTheirOwnClone()
        {
            var session = new Session { SessionId = Guid.NewGuid(), Title = "A" };
            // Clone carries the id over, and renaming the copy leaves the original's title alone.
            var copy = session.Clone();
            copy.Title = "B";
            Assert.Equal((session.SessionId, "A"), (copy.SessionId, session.Title));

            var chunk = new LocalChunk(new Chunk { ChunkId = Guid.NewGuid(), Title = "Research" }, "chunk001.mp4");
            // A LocalChunk refuses the general Clone; CloneSyncObject is the copy to use, and it
            // holds its own Chunk instance.
            Assert.Throws<InvalidOperationException>(() => chunk.Clone());
            var chunkCopy = chunk.CloneSyncObject();
            Assert.NotSame(chunk.Chunk, chunkCopy.Chunk);
            // Wrappers of the same chunk are equal by ChunkId.
            Assert.Equal(chunk, chunkCopy);
            Assert.Equal(chunk.GetHashCode(), chunkCopy.GetHashCode());
            Assert.NotEqual(chunk, new LocalChunk(new Chunk { ChunkId = Guid.NewGuid() }, "chunk001.mp4"));
        }

        [Fact]
        public async Task DownloadedChunkReadsItsDurationBeforeAnnouncingTheFile()
        {
            string clip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            // Makes a real 2 s, 160x120 clip, so the chunk has a file whose duration ffmpeg can
            // read.
            await VideoUtils.RunFfmpeg($@"-f lavfi -i testsrc=size=160x120:rate=10:duration=2 -pix_fmt yuv420p -y ""{clip}""", 30000);
            var chunk = new LocalChunk(new Chunk { ChunkId = Guid.NewGuid() }, clip);
            var downloaded = new TaskCompletionSource<int?>();
            // The handler reads Duration when the event fires, so it sees only what was filled in
            // before the announcement.
            chunk.FileDownloadCompleted += (sender, e) => downloaded.SetResult(((LocalChunk)sender).Chunk.Duration);

            // Setting LocalFileExists to true leads to the event, with the duration already read
            // from the file.
            chunk.LocalFileExists = true;
            // Bounded at 30 s, so a missing event fails the test instead of hanging it.
            int? duration = await downloaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
            File.Delete(clip);
            Assert.InRange(duration.Value, 1900, 2100);
        }

        [Fact]
        public void VideoSectionFromTheBackendTracksAndResetsItsEdits()
        {
            // For the strings checked below: 1500 ms is 1 s plus 500 ms, which at 12 frames a
            // second is frame 6, shown as 07 because counting starts at 1. Likewise 4000 ms is 4 s
            // and frame 0, shown as 01.
            var section = new VideoSection { VideoSectionId = Guid.NewGuid(), SessionId = Guid.NewGuid(), Title = "T", StartTime = 1500, EndTime = 4000 };
            var model = new VideoSectionUIModel(section);
            Assert.True(model.IsExternalHighlight);
            // Frames are counted at the playback rate of 12 per second, from 1.
            Assert.Equal(("1s:07", "4s:01"), (model.StartTimeString, model.EndTimeString));

            model.Title = "renamed";
            // Renaming alone leaves HasChanged false, while moving the end time sets it.
            Assert.False(model.HasChanged);
            model.EndTime = 5000;
            Assert.True(model.HasChanged);
            // Reset restores both times from the section and clears HasChanged.
            model.Reset();
            Assert.Equal((1500, 4000, false), (model.StartTime, model.EndTime, model.HasChanged));
            // Equality goes by VideoSectionId alone, since every other argument differs here.
            Assert.Equal(model, new VideoSectionUIModel(section.VideoSectionId, 0, 1, Guid.Empty, "other", true));
        }

        [Fact]
        public void TimesShowInTheirShortForms()
        {
            // The form shrinks with the length: h:mm:ss when there are hours, m:ss when there are
            // minutes, seconds with an s, and 0 below one second.
            Assert.Equal(("1:02:03", "2:03", "7s", "0"), (new TimeSpan(1, 2, 3).ToShortString(), new TimeSpan(0, 2, 3).ToShortString(),
                TimeSpan.FromSeconds(7).ToShortString(), TimeSpan.FromMilliseconds(900).ToShortString()));
            Assert.Equal("0:45", TimeSpan.FromSeconds(45).ToShortStringWithMinutes());
            // 7500 ms at 30 frames a second is 7 s and 15 frames, shown as 16 because frames count
            // from 1.
            Assert.Equal("7s:16", TimeSpan.FromMilliseconds(7500).ToShortStringWithFrames(30));

            var sorted = new List<string> { "a", "c" };
            // InsertSort places the item before the first entry it precedes: b lands before c, and
            // d, which precedes none, goes to the end.
            sorted.InsertSort("b", (item, other) => string.CompareOrdinal(item, other) < 0);
            sorted.InsertSort("d", (item, other) => string.CompareOrdinal(item, other) < 0);
            Assert.Equal(new[] { "a", "b", "c", "d" }, sorted);
        }

        [Fact]
        public async Task StateManagerRunsTheActionThenEntersTheTarget()
        {
            var manager = new UIStateManager(new EventAggregator());
            bool webcam = false;
            string stateDuringAction = null;
            var pausing = new TaskCompletionSource();
            manager.Initialise(new[]
            {
                new UIState("Initial", new UIStateTransition("StartSession", async () => { stateDuringAction = manager.CurrentState.Key; await Task.Yield(); }, "WorkMode", "Start recording", true, () => webcam)),
                new UIState("WorkMode", new UIStateTransition("Pause", () => pausing.Task, "Paused", "Pause capture")),
                new UIState("Paused")
            }, "Initial");

            Assert.False(manager.CanTransition("StartSession"));
            webcam = true;
            await manager.Transition("StartSession");
            // The action ran while the manager was still in Initial; WorkMode is entered only
            // after the action completes.
            Assert.Equal(("Initial", "WorkMode"), (stateDuringAction, manager.CurrentState.Key));

            // A running transition blocks the others, so a timer and a click cannot both pause.
            var pause = manager.Transition("Pause");
            // Pause's action waits on pausing, so this transition keeps running until SetResult
            // below.
            Assert.False(manager.CanTransition("Pause"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.Transition("Pause"));
            pausing.SetResult();
            await pause;
            Assert.Equal("Paused", manager.CurrentState.Key);
            // Paused defines no Resume, so asking for it throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.Transition("Resume"));

            manager.Reset();
            Assert.Equal("Initial", manager.CurrentState.Key);
            // A condition that never holds makes WaitForCondition give false once it gives up.
            Assert.False(await UIStateManager.WaitForCondition(() => false, 50, 10));
        }
    }
}
