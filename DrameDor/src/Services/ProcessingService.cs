/*
 * Turns recorded frames, audio and imported media into session chunks stored under
 * ProcessingDirectory, in SegmentNNN and SegmentNNN/ChunkNNN folders that are created hidden on
 * demand. Capture code saves JPEG frames and audio into chunk folders. ProcessVideoChunk then
 * picks the segment's output MP4 name, and FinaliseChunk measures it, builds a LocalChunk, hands
 * it to the content service and publishes processing and upload events. AddExternalMedia
 * re-encodes an outside file with ffmpeg into 30-second chunks, creates a session for them and
 * adds each chunk. The directory-clearing methods remove leftover files from the processing
 * folders.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using MainDBEntities.Models;
using This.Events;
using Serilog;
using SharedFunctions;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;
using File = System.IO.File;
using FileAttributes = System.IO.FileAttributes;
using System.Reflection;

namespace DrameDor.Services
{
    /// <summary>
    /// This class processes video chunks after they are recorded
    /// </summary>
    public class ProcessingService
    {
        private readonly ILogger logger;
        private readonly IConfigService config;
        private readonly ISynchronisationService sync;
        private readonly IContentService content;
        private readonly INotificationService notification;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;

        /// <summary>
        /// DrameDor only records video, meaning that sound uses a different method, and must be synced forwards or backwards. This is an integer in milliseconds to sync to
        /// </summary>
        public const int AudioSyncOffsetMs = -600;

        /// <summary>
        /// In workMode this is the offset to sync the origina recording of video back to bio audio
        /// </summary>
        public const int VideoBioAudioOffsetMs = -400;

        // Configconstants
        public string ProcessingDirectory { get; }

        public ConcurrentDictionary<int, DateTime> AudioSyncPoints { get; set; }
        public ConcurrentDictionary<int, DateTime> CaptureSyncPoints { get; set; }
        public double TalkModeCaptureFps { get; set; }
        public double WorkModePlaybackFps { get; set; }
        public double WorkModeCaptureFps { get; set; }
        public ProgressDetailContainer<int> Progress { get; }

        private readonly EncoderParameters encoderParameters;
        private readonly ImageCodecInfo imageCodec;
        private readonly string imageExtension;

        public ProcessingService(IConfigService configService, ISynchronisationService synchronisationService, IContentService contentService, INotificationService notificationService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, ILogger logger)
        {
            this.logger = logger;
            config = configService;
            sync = synchronisationService;
            content = contentService;
            notification = notificationService;
            events = eventAggregator;
            this.dispatcher = dispatcher;

            // Frame rates come from configuration as floats and are widened to double;
            // FinaliseChunk divides by the capture rates, so a capture rate of zero gives an
            // infinite or NaN ratio rather than an exception.
            TalkModeCaptureFps = config.Get<float>(ConfigKeys.TalkModeCaptureFramesPerSecond);
            WorkModePlaybackFps = config.Get<float>(ConfigKeys.WorkModePlaybackFramesPerSecond);
            WorkModeCaptureFps = config.Get<float>(ConfigKeys.WorkModeCaptureFramesPerSecond);
            var processingDir = config.Get<string>(ConfigKeys.ProcessingPath);
            // An empty or whitespace setting falls back to a Processing folder under the app
            // settings path; otherwise environment variables such as %TEMP% in the configured path
            // are expanded.
            if (string.IsNullOrWhiteSpace(processingDir))
            {
                ProcessingDirectory = Path.Combine(config.GetAppSettingsPath(), "Processing");
            }
            else
            {
                ProcessingDirectory = Environment.ExpandEnvironmentVariables(processingDir);
            }

            this.logger.Debug($"Processing directory set to {ProcessingDirectory}");

            // When the folder cannot be created, this notifies the user and throws
            // InvalidOperationException, so the service fails to construct instead of running
            // without a workspace.
            EnsureHiddenDirectoryExists(ProcessingDirectory);

            encoderParameters = new EncoderParameters(1);
            // Every frame saved through the first SaveCaptureImage overload uses JPEG quality 90,
            // on a scale of 0 to 100.
            encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
            imageCodec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
            // FilenameExtension is a semicolon-separated pattern list that starts with a wildcard,
            // so taking the four characters after it yields an extension like ".JPG".
            imageExtension = imageCodec.FilenameExtension.Substring(1, 4);
            Progress = new ProgressDetailContainer<int>();
        }

        /// <summary>
        /// This method saves the current screen as a image in the correct directory,
        /// where the file will be named with a file converter friendly incremented index
        /// It provides additional protection against 
        /// trying to read or write from the directory with a lock, as it is
        /// potentially being accessed from several processes in parallel.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="segmentIndex"></param>
        /// <param name="chunkIndex"></param>
        /// <param name="fileIndex"></param>
        public void SaveCaptureImage(Bitmap image, int segmentIndex, int chunkIndex, int fileIndex)
        {
            // Each call checks for the SegmentNNN/ChunkNNN folder and creates it when needed, so
            // frames can arrive before the chunk is otherwise prepared; indexes are zero-padded,
            // e.g. segment 2, chunk 7, frame 15 saves to Segment002/Chunk007/000015.JPG.
            EnsureHiddenDirectoryExists(Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}", $"Chunk{chunkIndex:d3}"));
            // Locking on the bitmap keeps this save from running while another thread that locks
            // the same bitmap is using it; GDI+ save errors are logged and the frame is dropped
            // rather than thrown.
            lock (image)
            {
                try
                {
                    image.Save(Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}", $"Chunk{chunkIndex:d3}", $"{fileIndex:d6}" + imageExtension), imageCodec, encoderParameters);
                }
                catch (ExternalException e)
                {
                    logger.Error(e, "Failed to save desktop capture image");
                }
            }
        }

        public void SaveCaptureImage(Bitmap image, int segmentIndex, int chunkIndex, int fileIndex, ImageCodecInfo codec, EncoderParameters parameters)
        {
            // Writes the frame directly into the segment folder, named by fileIndex alone, with
            // the extension taken from the caller's codec.
            EnsureHiddenDirectoryExists(Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}", $"Chunk{chunkIndex:d3}"));
            try
            {
                lock (image)
                {
                    image.Save(Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}", $"{fileIndex:d6}" + codec.FilenameExtension.Substring(1, 4)), codec, parameters);
                }
            }
            catch (ExternalException e)
            {
                logger.Error(e, "Failed to save desktop capture image");
            }
        }

        /// <summary>
        /// Existing folders are left as they are, so the hidden attribute is applied only to
        /// folders this method creates; access and I/O errors notify the user and then surface as
        /// InvalidOperationException.
        /// </summary>
        public void EnsureHiddenDirectoryExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    var directoryInfo = new DirectoryInfo(path);
                    directoryInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                notification.Notify("Unable to access directory", NotificationType.Failure, ex.Message, ex);
                throw new InvalidOperationException($"Unable to access directory {path}", ex);
            }
        }

        /// <summary>
        /// Loops indefinitely waiting for chunks to be completed for processing.
        /// Once the chunk that is being worked on is finished we can proceed with
        /// loading all the frames and merging them into a video.
        /// </summary>
        /// <param name="segmentIndex"></param>
        /// <param name="chunkIndex"></param>
        /// <param name="isWorkMode"></param>
        /// <param name="chunkName"></param>
        /// <param name="chunkType"></param>
        /// <returns></returns>
        public async Task ProcessVideoChunk(int segmentIndex, int chunkIndex, bool isWorkMode, string chunkName,ChunkTypeEnum chunkType = ChunkTypeEnum.Normal)
        {
            //New chunk has been fully recorded, so can be expanded on main window
            events.GetEvent<ChunkProcessingStartedEvent>().Publish(chunkName);

            // Work-mode chunks may be unnamed, but talk-mode chunks need a name; this check runs
            // after the started event has already been published.
            if (!isWorkMode && string.IsNullOrWhiteSpace(chunkName))
            {
                throw new InvalidOperationException("Must supply name for highlights");
            }

            // Work mode plays back at its own configured rate, which FinaliseChunk compares with
            // the capture rate; talk mode plays at the rate it captured.
            double frameRate = isWorkMode ? WorkModePlaybackFps : TalkModeCaptureFps;

            var imageDirectoryPath = Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}");

            //Video outputs
            string videoOutputPath;

            // Only the output path is decided here: the chunk type picks a fixed file name in the
            // segment folder, while normal chunks use their zero-padded index, e.g. chunk 4 gives
            // chunk004.mp4.
            if (chunkType == ChunkTypeEnum.VideoBio)
            {
                videoOutputPath = Path.Combine(imageDirectoryPath, "VideoBio.mp4");
            }
            else if (chunkType == ChunkTypeEnum.Merchandise)
            {
                videoOutputPath = Path.Combine(imageDirectoryPath, "Merchandise.mp4");
                // The merchandise video is cropped in place through VideoUtils before it is
                // measured and registered.
                await VideoUtils.CropTo(videoOutputPath, 320, 480, 640, 480);
            }
            else
            {
                videoOutputPath = Path.Combine(imageDirectoryPath, $"chunk{chunkIndex:d3}.mp4");
            }
            await FinaliseChunk(videoOutputPath, frameRate, isWorkMode, segmentIndex, chunkIndex, chunkName, chunkType);
        }

        public async Task FinaliseChunk(string path, double frameRate, bool isWorkMode, int segmentIndex, int chunkIndex, string chunkName, ChunkTypeEnum chunkType = ChunkTypeEnum.Normal)
        {
            logger.Debug($"Segment {segmentIndex}, chunk {chunkIndex} finalising.");


            await Task.Delay(200); //to prevent as yet undiagnosed random crashes due to LibVlc resource issues
            var duration = await VideoUtils.GetVideoDuration(path);
            // minimumVideoLengthMs is 1, so any video over one millisecond gets its sound
            // reprocessed and is registered below, while zero-length results skip both steps.
            if (duration.TotalMilliseconds > minimumVideoLengthMs)
            {
                await VideoUtils.ReprocessSound(path);
            }

            // In talk mode the capture rate is divided by itself, giving 1; in work mode, e.g.
            // playback at 30 fps over capture at 2 fps gives 15, the factor by which playback runs
            // faster than capture.
            double undercrankRatio = frameRate / (isWorkMode ? WorkModeCaptureFps : TalkModeCaptureFps);
            // Normal and external chunks belong to the selected session; video bios and
            // merchandise videos are filed under the current user's id instead.
            var chunk = new LocalChunk(path, chunkType is ChunkTypeEnum.Normal or ChunkTypeEnum.External ? sync.GetSelectedSessionId() : sync.GetCurrentUserId(), segmentIndex, chunkIndex, !isWorkMode, duration, undercrankRatio, chunkName, true, chunkType);
            //New chunk has been fully processed, and can be added to main window timeline and also uploaded to remote server
            events.GetEvent<ChunkProcessingFinishedEvent>().Publish(chunk);

            // The finished event above fires even for chunks discarded here, and the
            // uploading-finished event at the end fires in both cases.
            if (duration.TotalMilliseconds > minimumVideoLengthMs)
            {
                if (chunkType == ChunkTypeEnum.VideoBio)
                {
                    content.AddNewVideoBio(chunk);
                }
                else if (chunkType == ChunkTypeEnum.Merchandise)
                {
                    content.AddNewMerchandiseVideo(chunk);
                }
                else
                {
                    content.AddChunk(chunk);
                    var session = content.GetSession(chunk.Chunk.SessionId);
                    // A session without a poster takes it from this chunk: the first frame is
                    // extracted as a JPEG beside the video and uploaded without being awaited, and
                    // faults of that upload are only logged.
                    if (string.IsNullOrWhiteSpace(session.Poster))
                    {
                        try
                        {
                            // The path is built with a forward slash and the extension computed in
                            // the constructor, e.g. Segment003/000001.JPG.
                            var targetPath = Path.GetDirectoryName(path) + "/000001" + imageExtension;
                            await VideoUtils.GetFirstFrameAsJpg(chunk.LocalFilePath, targetPath);
                            var bmp = ImageUtils.CreateNonLockingBitmap(targetPath);
                            content.SetSessionPoster(bmp, session.SessionId).ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
                            logger.Debug("Started upload of session poster");
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "Failed to generate poster");
                        }
                    }
                }
            }
            else
            {
                logger.Information($"Chunk {chunk.Chunk.SegmentIndex},{chunkIndex:d3} was too short ({duration.TotalSeconds}s). This chunk has been discarded and was not uploaded");
            }


            events.GetEvent<ChunkUploadingFinishedEvent>().Publish(chunk);
        }

        public void SetSessionName(string name)
        {
            // Both session setters act on the selected session and do nothing when it is not
            // found; the save runs unawaited, and only its faults are logged.
            var session = content.GetSession(sync.GetSelectedSessionId());
            if (session != null)
            {
                session.Title = name;
                content.Save(session).ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        public void SaveResearchDuration(int seconds)
        {
            var session = content.GetSession(sync.GetSelectedSessionId());
            if (session != null)
            {
                session.OriginalResearchDurationSeconds = seconds;
                content.Save(session).ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Constant used to ignore small chunks due to reboot rapid recording
        /// </summary>
        private readonly double minimumVideoLengthMs = 1d;

        public const string SessionMetadataFileName = "currentSession.json";

        public async Task SaveAudioFile(int segmentIndex, int chunkIndex, InMemoryRandomAccessStream audioStream)
        {
            logger.Debug("Starting save audio");
            EnsureHiddenDirectoryExists(Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}", $"Chunk{chunkIndex:d3}"));
            // File.Create overwrites any audio.mp3 already in the chunk folder; the copy starts
            // from the stream's current position.
            using (var file = File.Create(Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}", $"Chunk{chunkIndex:d3}", "audio.mp3")))
            {
                await audioStream.AsStreamForWrite().CopyToAsync(file);
            }

            logger.Debug("Done saving audio");
        }

        /// <summary>
        /// This is the only area where we are confident that no background operations are writing to the processing directory
        /// </summary>
        /// <returns></returns>
        public async Task RecoverFromCrash()
        {
            // Removes everything under ProcessingDirectory, then publishes ContentLoadedEvent with
            // a null payload.
            await FileUtils.ClearDirectory(new DirectoryInfo(ProcessingDirectory));
            events.GetEvent<ContentLoadedEvent>().Publish(null);
        }

        public async Task ClearDirectory(int segmentIndex = -1, string extension = null)
        {
            // A negative segment index, which is the default, clears the whole processing folder;
            // otherwise only SegmentNNN for that index is cleared, and the optional extension is
            // passed on to FileUtils.
            if (segmentIndex < 0)
            {
                await FileUtils.ClearDirectory(new DirectoryInfo(ProcessingDirectory), extension);
            }
            else
            {
                await FileUtils.ClearDirectory(new DirectoryInfo(Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}")), extension);
            }
        }

        public async Task<Session> AddExternalMedia(string filePath, string title, BitmapSource thumbnail, Guid projectId, bool isOwnContent, bool isAudioOnly)
        {
            logger.Information("Adding external media: " + title);
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Path: " + filePath);
            }

            // All imports use the same External folder, which is emptied before encoding and
            // deleted at the end.
            var outputDirectory = Path.Combine(ProcessingDirectory, "External");
            EnsureHiddenDirectoryExists(outputDirectory);
            await FileUtils.ClearDirectory(new DirectoryInfo(outputDirectory));


            logger.Debug("Processing external media file");
            var duration = await VideoUtils.GetVideoDuration(filePath);
            await Task.Run(async () =>
            {
                var hasAudio = await VideoUtils.FileHasAudio(filePath);

                // ffmpeg scales the input to fit 1280x720, pads the rest with black, encodes H.264
                // video with 96k AAC audio and splits the output into 30-second files
                // chunk000.mp4, chunk001.mp4 and so on, each with timestamps restarting at zero.
                var encodingArgs = @"-y -i """ + filePath + @""" -vf scale=1280:720:force_original_aspect_ratio=decrease,pad=1280:720:-1:-1:color=black -acodec aac -vcodec libx264 -b:a 96k -pix_fmt yuv420p -f segment -segment_time 30 -reset_timestamps 1 """ + outputDirectory + @"/chunk%03d.mp4"" ";
                // Audio-only input is paired with a looping still image from the app's Images
                // folder, and -shortest ends the video when the audio runs out.
                if (isAudioOnly)
                {
                    var imagePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images", "ExternalAudioBackground.png");
                    encodingArgs = @"-y -loop 1 -i """ + imagePath + @""" -i """ + filePath + @""" -vf scale=1280:720:force_original_aspect_ratio=decrease,pad=1280:720:-1:-1:color=black -acodec aac -b:a 96k -vcodec libx264 -g 1 -shortest -fflags +shortest -max_interleave_delta 100M -pix_fmt yuv420p -f segment -segment_time 30 -reset_timestamps 1 """ + outputDirectory + @"""/chunk%03d.mp4 ";
                }

                // Progress during encoding is measured in milliseconds of source duration.
                Progress.ExpectedEndValue = (int)duration.TotalMilliseconds;
                var processingOutput = await VideoUtils.RunFfmpeg(encodingArgs, false, Progress, new Serilog.Extensions.Logging.SerilogLoggerFactory(logger).CreateLogger("VideoUtils"));
            });
            Progress.Reset();

            logger.Debug("Done processing external media file");
            var session = await content.NewSession(projectId, null, false);
            var fileInfo = new FileInfo(filePath);
            // Sessions are ordered by the earlier of the file's last-write and creation times,
            // taken as Unix seconds and cast to int.
            session.Index = (int)Math.Min(new DateTimeOffset(fileInfo.LastWriteTime).ToUnixTimeSeconds(), new DateTimeOffset(fileInfo.CreationTime).ToUnixTimeSeconds());
            session.Title = title;
            session.IsExternalUpload = true;
            session.UserClaimsCopyright = isOwnContent;
            session.IsAudioOnly = isAudioOnly;
            session.OriginalResearchDurationSeconds = (int)duration.TotalSeconds;
            await content.Save(session);

            await Task.Delay(2000);//to remove possible race condition
            var chunkIndex = 1;
            var files = new DirectoryInfo(outputDirectory).EnumerateFiles().ToList();
            // Each chunk is worth 100 progress units; e.g. with 3 files the value after the second
            // chunk is 200 of 300, about 66.7 percent, and the last chunk reaches 100 percent.
            Progress.ExpectedEndValue = 100 * files.Count;
            Progress.CurrentStateName = "Uploading";
            Progress.CurrentStateDescription = "Uploading processed file to server";
            double processedDuration = 0d;
            foreach (var file in files)
            {
                var chunkDuration = await VideoUtils.GetVideoDuration(file.FullName);
                processedDuration += chunkDuration.TotalSeconds;
                // Each imported chunk is placed in segment 1 with an undercrank ratio of 1,
                // numbered from 1 in enumeration order and titled with the media title.
                var newChunk = new LocalChunk(file.FullName, session.SessionId, 1, chunkIndex, false, chunkDuration, 1d, title, true, ChunkTypeEnum.External);
#pragma warning disable 4014
                try
                {
                    content.AddChunk(newChunk, false);
                }
                catch
                {
                    content.AddChunk(newChunk, false);
                }

#pragma warning restore 4014
                // Progress is updated through the dispatcher, so in the application's wrapper
                // these writes run on the UI thread.
                dispatcher.Invoke(() =>
                    {
                        Progress.Report(chunkIndex * 100);//allow 100% for finished
                        Progress.PercentDone = (double)Progress.LastValue / Progress.ExpectedEndValue * 100;
                    }
                );
                chunkIndex++;
            }

            // The stored duration is replaced by the sum of the chunk durations measured after
            // encoding.
            session.OriginalResearchDurationSeconds = (int)processedDuration;
            await content.Save(session);
            await content.SetSessionPoster(thumbnail, session.SessionId);
            events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Changed, content.GetProject(projectId), content.GetProject(projectId)));
            // The encoded chunk files are deleted here, after the session is saved and the project
            // update is published.
            Directory.Delete(outputDirectory, true);
            Progress.Reset();
            return session;
        }

        public string GetSegementDir(int segmentIndex)
        {
            // The folder is created hidden if it does not exist, so callers can write into the
            // returned path straight away.
            var path = Path.Combine(ProcessingDirectory, $"Segment{segmentIndex:d3}");
            EnsureHiddenDirectoryExists(path);
            return path;
        }
    }
}
