/*
 * Wraps the ffmpeg and ffprobe executables that sit next to the entry assembly to probe and
 * rewrite video files. Every operation builds a command line and goes through StartProcess. That
 * method starts the process, streams stdout and stderr line by line into writers, feeds ffmpeg
 * progress lines into an optional ProgressDetailContainer and kills the process when the timeout
 * expires. Rewriting operations write to a GUID-named temp .mp4 and copy it over the original only
 * when ffmpeg exits with 0.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SharedFunctions
{
    public static class VideoUtils
    {
        public const int LastFramePadding = 25; //we subtract this, because tracking position enjoys sometimes falling off a little bit
        public const int FirstFramePadding = 25; //we add this, because tracking position enjoys sometimes falling off a little bit

        /// <summary>
        /// Captures the hh:mm:ss.cc timestamp from an ffmpeg progress line, e.g. "00:00:01.62" from
        /// "time=00:00:01.62".
        /// </summary>
        static readonly Regex timeProgressRegex = new Regex(@"time=(\d\d:\d\d:\d\d\.\d\d)");
        /// <summary>
        /// Captures the speed with its x suffix, skipping padding, e.g. "104x" from "speed= 104x".
        /// </summary>
        static readonly Regex speedProgressRegex = new Regex(@"speed=\s*(\d*\.?\d*x)");

        //forwarded around just for convenience
        public static async Task<string> RunFfmpeg(string arguments, int timeout, bool useProbe = false)
        {
            return await RunFfmpeg(arguments, useProbe, null, null, null, timeout);
        }

        /// <summary>
        /// Returns the captured stdout whatever the exit code; on timeout it logs and returns only
        /// what was read before the kill. Only TaskCanceledException is caught, so a missing
        /// executable or a start failure propagates.
        /// </summary>
        public static async Task<string> RunFfmpeg(string arguments, bool useProbe = false, ProgressDetailContainer<int> progress = null, ILogger logger = null, string workingDirectory = null,int? timeout = null)
        {
            StringWriter stdOut = new StringWriter();
            StringWriter stdErr = new StringWriter();
            try
            {
                logger?.LogDebug($"Ffmpeg process starting. Command: {arguments}");
               
                // useProbe picks ffprobe.exe instead of ffmpeg.exe; both writers are always
                // passed, so both streams are redirected and drained.
                await StartProcess(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), (useProbe?"ffprobe" : "ffmpeg") + ".exe"), arguments, workingDirectory, timeout, stdOut, stdErr, progress);

            }
            catch (TaskCanceledException)
            {
                logger?.LogError($"Ffmpeg process Timed Out. Command: {arguments}");
                Console.WriteLine("Ffmpeg process Timed Out");
            }

            logger?.LogDebug($"stdErr{stdErr}");
            logger?.LogDebug($"stdOut{stdOut}");

            return stdOut.ToString();
        }

        /// <summary>
        /// True only when ffmpeg exits with 0 within the timeout; both outputs are still drained
        /// into throwaway writers so the process cannot stall on a full pipe.
        /// </summary>
        private static async Task<bool> RunFfmpegSucceeded(string arguments, int timeout)
        {
            try
            {
                return await StartProcess(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ffmpeg.exe"), arguments, null, timeout, new StringWriter(), new StringWriter()) == 0;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns one ffmpeg progress line into container updates. With ExpectedEndValue in
        /// milliseconds, time=00:00:01.62 gives 1620 ms, and an expected 3240 gives PercentDone 50;
        /// the speed is stored and 1620 is reported. Lines not starting with "frame=", or without a
        /// parsable time, change nothing.
        /// </summary>
        private static void ParseProcessOutput(string data, ProgressDetailContainer<int> progress)
        {
           
            if (progress == null)
                return;

            //parse progress
            // frame=   49 fps=0.0 q=0.0 size=    1182kB time=00:00:01.62 bitrate=5973.5kbits/s dup=0 drop=75 speed= 104x
            if (data?.StartsWith("frame=") ?? false)
            {
                Match m = timeProgressRegex.Match(data);
                Match s = speedProgressRegex.Match(data);

                if (TimeSpan.TryParse(m.Groups[1].Value ?? "", CultureInfo.InvariantCulture, out var time))
                {
                    // An ExpectedEndValue of 0 leaves PercentDone unchanged instead of dividing by
                    // zero.
                    if (progress.ExpectedEndValue != 0)
                    {
                        progress.PercentDone =
                            time.TotalMilliseconds / progress.ExpectedEndValue * 100;
                    }

                    progress.CurrentSpeed = s.Groups[1]?.Value ?? "";
                    

                    progress.Report((int)time.TotalMilliseconds);
                }
            }
        }


        public static async Task<TimeSpan> GetVideoDuration(string file, ILogger logger = null)
        {
            // csv with p=0 makes ffprobe print only the number of seconds, such as "45.266667".
            string arguments = @" -i """ + file + @""" -show_entries format=duration -of csv=""p=0""";

            var output = await RunFfmpeg(arguments, true, null, logger,null,30000);
            logger?.LogDebug("file duration result: " + output);
            //45.266667
            if (string.IsNullOrWhiteSpace(output))
            {
                return TimeSpan.Zero;
            }

            // Non-numeric output such as "N/A" makes float.Parse throw; empty output, including a
            // timeout, was already mapped to zero above.
            float seconds = float.Parse(output, CultureInfo.InvariantCulture);

            return TimeSpan.FromSeconds(seconds);
        }


        public static async Task<int> GetVideoBitrate(string file)
        {
            string arguments = @" -i """ + file + @""" -v quiet -select_streams v:0 -show_entries stream=bit_rate -of default=noprint_wrappers=1";

            // This call binds to the (arguments, timeout, useProbe) overload: 30-second timeout,
            // ffprobe.
            string output =  await RunFfmpeg(arguments, 30000, true);
            if (string.IsNullOrWhiteSpace(output) || !output.StartsWith("bit_rate="))
            {
                return -1;
            }

            // Drops the 9-character "bit_rate=" prefix, so "bit_rate=1500000" gives 1500000; -1
            // means no such line, and "N/A" would make int.Parse throw.
            string result = output.Substring(9, output.Length - 9);

            return int.Parse(result,CultureInfo.InvariantCulture);
        }

        

        public static async Task<bool> FileHasAudio(string file)
        {
            string checkAudioArgs =
                @$"-i ""{file}"" -show_streams -select_streams a -of csv=""p=0""";

            // Any non-blank ffprobe output means at least one audio stream; a 5-second timeout
            // also gives empty output and so false.
            var result = await RunFfmpeg(checkAudioArgs, 5000, true);

            return !string.IsNullOrWhiteSpace(result);
        }

        public static async Task AddSilentAudio(string file)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".mp4");

            // anullsrc generates silent 44.1 kHz stereo; the video is copied without re-encoding,
            // and -shortest ends the output with the video.
            string args = @$"-i ""{file}"" -f lavfi -i anullsrc=cl=stereo:r=44100 -c:v copy  -shortest -y ""{tempPath}""";



            // On failure the temp file is removed and the original is left as it was.
            if (!await RunFfmpegSucceeded(args, 30000))
            {
                File.Delete(tempPath);
                return;
            }

            // The short delay comes before overwriting the original with the temp output.
            await Task.Delay(200);
            File.Copy(tempPath, file, true);
        }

        public static async Task ReprocessSound(string file)
        {
            if (!(await FileHasAudio(file)))
            {
                //simply add some silence
                await AddSilentAudio(file);
            }
            else
            {
                //does the sound need fixing?
                await ResyncAudio(file);
            }
        }

        public static async Task ResyncAudio(string file)
        {
            //this also fixes newly inserted intro sounds
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".mp4");

            // Re-encodes only the audio to AAC; aresample with async=1000 stretches, squeezes,
            // pads or trims it to follow its timestamps, while the video is copied.
            string args = @$"-i ""{file}"" -c:a aac -af ""aresample=async=1000"" -c:v copy -y ""{tempPath}""";


            if (!await RunFfmpegSucceeded(args, 30000))
            {
                File.Delete(tempPath);
                return;
            }

            await Task.Delay(200);

            File.Copy(tempPath, file, true);

            File.Delete(tempPath);

            
        }

        public static async Task<string> GetFirstFrameAsJpg(string videoPath, string imageSavePath)
        {
            // -vframes 1 writes one frame and -q:v 5 sets JPEG quality, where lower is better; the
            // return value is ffmpeg's stdout, and the image itself is at imageSavePath.
            string args = $@" -i ""{videoPath}"" -vframes 1 -f image2 -q:v 5 ""{imageSavePath}""";

            return await RunFfmpeg(args,30000);
        }

        public static async Task CropTo(string videoPath, int width, int height, int originalWidth = 640, int originalHeight = 480)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".mp4");
            // Crops around the centre: 640x480 cropped to 480x480 starts at x=(640-480)/2=80, y=0,
            // and odd differences round down. No codec is given, so ffmpeg re-encodes with its
            // defaults for .mp4.
            string args = $@" -i ""{videoPath}"" -filter:v ""crop={width}:{height}:{(originalWidth - width) / 2}:{(originalHeight-height) / 2}"" ""{tempPath}""";

            if (!await RunFfmpegSucceeded(args, 30000))
            {
                File.Delete(tempPath);
                return;
            }

            await Task.Delay(200);

            File.Copy(tempPath, videoPath, true);
            File.Delete(tempPath);
        }

        public static async Task<int> StartProcess(string filename, string arguments, string workingDirectory = null, int? timeout = null, TextWriter outputTextWriter = null, TextWriter errorTextWriter = null,
            ProgressDetailContainer<int> progress = null)
        {
            // A stream is redirected only when a writer is given for it; UseShellExecute must be
            // false for redirection.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    Arguments = arguments,
                    FileName = filename,
                    RedirectStandardOutput = outputTextWriter != null,
                    RedirectStandardError = errorTextWriter != null,
                    UseShellExecute = false,
                    WorkingDirectory = workingDirectory,
                }
            };

            // The timeout is in milliseconds; without one the token is never cancelled and the
            // wait can last indefinitely.
            var cancellationTokenSource = timeout.HasValue ? new CancellationTokenSource(timeout.Value) : new CancellationTokenSource();
            process.Start();

            // The method finishes only after the process exits and every redirected stream reaches
            // end of output.
            var tasks = new List<Task>(3) { process.WaitForExitAsync(cancellationTokenSource.Token) };

            if (outputTextWriter != null)
            {
                // The handler is subscribed before BeginOutputReadLine starts reading, so no line
                // is delivered before someone is listening.
                tasks.Add(new Action<DataReceivedEventHandler>(x =>
                {
                    process.OutputDataReceived += x;
                    process.BeginOutputReadLine();
                }).ReadAsync(x => process.OutputDataReceived -= x, outputTextWriter, cancellationTokenSource.Token, progress));
            }

            if (errorTextWriter != null)
            {
                tasks.Add(new Action<DataReceivedEventHandler>(x =>
                {
                    process.ErrorDataReceived += x;
                    process.BeginErrorReadLine();
                }).ReadAsync(x => process.ErrorDataReceived -= x, errorTextWriter, cancellationTokenSource.Token, progress));
            }

            // When the timeout fires, the tasks are cancelled, the process is killed and
            // TaskCanceledException propagates to RunFfmpeg.
            try
            {
                await Task.WhenAll(tasks);
            }
            catch (TaskCanceledException)
            {
                try
                {
                    // Kill throws InvalidOperationException if the process has already exited;
                    // that case is ignored and the cancellation is still rethrown.
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                throw;
            }
            return process.ExitCode;
        }

        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
        {
            process.EnableRaisingEvents = true;

            var taskCompletionSource = new TaskCompletionSource<object>();

            EventHandler handler = null;
            handler = (sender, args) =>
            {
                process.Exited -= handler;
                taskCompletionSource.TrySetResult(null);
            };
            process.Exited += handler;

            // A default token cannot be cancelled, so no registration is made; a token that is
            // already cancelled runs the callback at once.
            if (cancellationToken != default(CancellationToken))
            {
                cancellationToken.Register(() =>
                {
                    process.Exited -= handler;
                    taskCompletionSource.TrySetCanceled();
                });
            }

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Turns a DataReceived event into a Task: addHandler subscribes and starts reading, and
        /// removeHandler unsubscribes. A null Data marks end of stream and completes the task. Each
        /// other line is written to textWriter and, if progress is given, parsed. Both the stdout
        /// and stderr readers pass the same container, so ffmpeg's progress lines, which arrive on
        /// stderr, are picked up.
        /// </summary>
        public static Task ReadAsync(this Action<DataReceivedEventHandler> addHandler, Action<DataReceivedEventHandler> removeHandler, TextWriter textWriter, CancellationToken cancellationToken = default,
            ProgressDetailContainer<int> progress = null)
        {
            var taskCompletionSource = new TaskCompletionSource<object>();
            DataReceivedEventHandler handler = null;
            handler = (sender, e) =>
            {
                if (e.Data == null)
                {
                    removeHandler(handler);
                    taskCompletionSource.TrySetResult(null);
                }
                else 
                {
                    textWriter.WriteLine(e.Data);
                    if (progress != null)
                    {
                        ParseProcessOutput(e.Data, progress);
                    }
                }
            };
            addHandler(handler);

            if (cancellationToken != default(CancellationToken))
            {
                cancellationToken.Register(() =>
                {
                    removeHandler(handler);
                    taskCompletionSource.TrySetCanceled();
                });
            }

            return taskCompletionSource.Task;
        }
    }
}
