/*
 * Converts a batch of video files one after another by running FFmpeg as a child process, first to
 * read each file's streams and then to encode it. ConvertAsync moves the work onto a thread-pool
 * task. ConvertCore validates the request and locates FFmpeg, then handles each item in turn: it
 * probes the file, builds a command line from the chosen format, quality and resolution, encodes
 * into a temporary file and renames that file into place. Progress goes out through IProgress as
 * per-file state changes, throttled percentages parsed from FFmpeg's progress stream, and an
 * overall batch percentage. A shared summary counts successes, failures and cancellations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VfcNxt
{
    internal sealed class VideoConversionEngine
    {
        /// <summary>
        /// Matches the header's total length as hours:minutes:seconds, with optional fractional
        /// seconds; Probe adds the parts up into seconds.
        /// </summary>
        private static readonly Regex DurationRegex = new Regex(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures the codec text of the first video stream line up to its first comma, then the
        /// first WxH pair (2 to 5 digits per side) later on that same line.
        /// </summary>
        private static readonly Regex VideoRegex = new Regex(@"Stream\s+#\d+:\d+(?:\[[^\]]*\])?(?:\([^\)]*\))?:\s*Video:\s*([^,\r\n]+).*?(\d{2,5})x(\d{2,5})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only presence matters here: any audio stream line sets HasAudio.
        /// </summary>
        private static readonly Regex AudioRegex = new Regex(@"Stream\s+#\d+:\d+.*?:\s*Audio:", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The token can cancel the task before it starts; once ConvertCore runs, cancellation
        /// between files throws, while cancellation during a probe or encode is recorded in the
        /// returned summary.
        /// </summary>
        public Task<VideoConversionSummary> ConvertAsync(VideoConversionRequest request, IProgress<VideoConversionUpdate> progress, CancellationToken cancellationToken)
        {
            return Task.Run(delegate { return ConvertCore(request, progress, cancellationToken); }, cancellationToken);
        }

        private VideoConversionSummary ConvertCore(VideoConversionRequest request, IProgress<VideoConversionUpdate> progress, CancellationToken token)
        {
            // A missing item list or format is rejected. A missing quality or resolution is
            // replaced with its default, and that default is written back into the caller's
            // request object.
            if (request == null) throw new ArgumentNullException("request");
            if (request.Items == null || request.Items.Count == 0) throw new ArgumentException("No files were provided.");
            if (request.Format == null) throw new ArgumentException("No output format was selected.");
            if (request.Quality == null) request.Quality = VideoQualityPreset.Default;
            if (request.Resolution == null) request.Resolution = VideoResolution.Default;

            VideoConversionSummary summary = new VideoConversionSummary();
            summary.Total = request.Items.Count;

            if (progress != null) progress.Report(VideoConversionUpdate.Global("Preparing the video engine…"));
            // Setup messages from the locator are forwarded as global updates with Index -1.
            string engineBase = FfmpegLocator.EnsureFfmpeg(delegate(string message)
            {
                if (progress != null) progress.Report(VideoConversionUpdate.Global(message));
            });
            // The folder that holds the engine becomes the working directory of every FFmpeg
            // process; a path with no directory part falls back to the current directory.
            string engineDir = Path.GetDirectoryName(engineBase) ?? Environment.CurrentDirectory;

            string ffmpeg = FfmpegLocator.EnsureFfmpeg(null);

            // The quality index is the preset's position in VideoQualityPreset.All, matched by
            // reference, so a preset instance that is not in the list leaves it at 1; BuildFilter
            // and the format's argument builders read this index.
            int qualityIndex = 1;
            for (int i = 0; i < VideoQualityPreset.All.Count; i++)
            {
                if (ReferenceEquals(VideoQualityPreset.All[i], request.Quality)) { qualityIndex = i; break; }
            }

            for (int i = 0; i < request.Items.Count; i++)
            {
                // Cancellation between files throws out of ConvertCore; cancellation during a
                // probe or conversion is caught below, counted, and ends the loop with a summary.
                token.ThrowIfCancellationRequested();
                VideoItem item = request.Items[i];
                // This is the number of items already finished in any way, and it is the base of
                // this item's overall percentage. Example: one of four files finished and this one
                // half done gives Overall(1, 0.5, 4) = 38.
                int completedBefore = summary.Succeeded + summary.Failed + summary.Canceled;

                // A missing input fails the item without starting FFmpeg; FirstError keeps only
                // the earliest error message of the batch.
                if (!File.Exists(item.InputPath))
                {
                    summary.Failed++;
                    if (summary.FirstError == null) summary.FirstError = "File not found.";
                    ReportFailure(progress, item, "File not found.", completedBefore, summary);
                    continue;
                }

                // Analyzing is reported before the probe, so the item shows activity while FFmpeg
                // reads the file.
                if (progress != null) progress.Report(new VideoConversionUpdate { Index = item.Index, State = VideoItemState.Analyzing, OverallPercent = Overall(completedBefore, 0, summary.Total), Completed = completedBefore, Total = summary.Total });

                VideoProbe probe;
                // Probe throws on cancellation or timeout. A file with no video returns normally
                // with HasVideo false.
                try { probe = Probe(ffmpeg, engineDir, item.InputPath, token); }
                catch (OperationCanceledException)
                {
                    summary.Canceled++;
                    summary.WasCanceled = true;
                    // The canceled item counts as completed for the overall percentage; the loop
                    // then stops, and the remaining items are neither processed nor counted.
                    if (progress != null) progress.Report(new VideoConversionUpdate { Index = item.Index, State = VideoItemState.Canceled, Error = "Conversion canceled.", Percent = 100, OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                    break;
                }
                catch (Exception ex)
                {
                    summary.Failed++;
                    string readError = CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = readError;
                    ReportFailure(progress, item, readError, completedBefore, summary);
                    continue;
                }

                // probe.Error holds a reason classified from FFmpeg's output whenever no video
                // stream was found.
                if (!probe.HasVideo)
                {
                    summary.Failed++;
                    string reason = probe.Error ?? "This file has no video stream.";
                    if (summary.FirstError == null) summary.FirstError = reason;
                    ReportFailure(progress, item, reason, completedBefore, summary);
                    continue;
                }

                string outputDirectory;
                try
                {
                    // A blank OutputFolder writes each result next to its input. The folder is
                    // created if needed, and a failure to create it fails only this item.
                    outputDirectory = string.IsNullOrWhiteSpace(request.OutputFolder) ? Path.GetDirectoryName(item.InputPath) : request.OutputFolder;
                    if (string.IsNullOrWhiteSpace(outputDirectory)) outputDirectory = Environment.CurrentDirectory;
                    Directory.CreateDirectory(outputDirectory);
                }
                catch (Exception ex)
                {
                    summary.Failed++;
                    string folderError = "Cannot write to the output folder: " + CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = folderError;
                    ReportFailure(progress, item, folderError, completedBefore, summary);
                    continue;
                }

                // The final name is chosen before encoding so it can be shown in the Converting
                // update; it avoids existing files and the input path itself.
                string outputPath = GetUniqueOutputPath(item.InputPath, outputDirectory, request.Format.Extension, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                // FFmpeg writes to a separate name in the same folder: a dot, the chosen base
                // name, eight hex characters of a new GUID, and the format's extension. The real
                // output name appears only after a successful, non-empty encode.
                string partialPath = Path.Combine(outputDirectory, "." + Path.GetFileNameWithoutExtension(outputPath) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + request.Format.Extension);

                if (progress != null) progress.Report(new VideoConversionUpdate
                {
                    Index = item.Index,
                    State = VideoItemState.Converting,
                    Percent = 0,
                    OutputPath = outputPath,
                    Width = probe.Width,
                    Height = probe.Height,
                    DurationSeconds = probe.DurationSeconds,
                    CodecText = probe.CodecText,
                    HasAudio = probe.HasAudio,
                    OverallPercent = Overall(completedBefore, 0, summary.Total),
                    Completed = completedBefore,
                    Total = summary.Total
                });

                try
                {
                    string arguments = BuildArguments(item.InputPath, partialPath, request.Format, qualityIndex, request.Resolution, probe);
                    double duration = probe.DurationSeconds;
                    // The throttle turns FFmpeg's raw progress into at most one update every 220
                    // ms or so for this item, plus the final one.
                    ProgressThrottle throttle = new ProgressThrottle(progress, item.Index, duration, completedBefore, summary.Total);

                    // A timeout of 0 means no time limit, so a conversion runs until FFmpeg exits
                    // or the token is canceled.
                    ProcessOutcome outcome = RunProcess(ffmpeg, engineDir, arguments, token, 0, delegate(VideoProgressInfo info)
                    {
                        throttle.Report(info);
                    }, duration);

                    // Turning the kill into an exception routes it to the cancel handler below,
                    // which deletes the partial file.
                    if (outcome.Canceled) throw new OperationCanceledException(token);

                    // Success needs a zero exit code and a non-empty partial file; otherwise the
                    // error message is drawn from FFmpeg's stderr.
                    if (outcome.ExitCode != 0 || !File.Exists(partialPath) || new FileInfo(partialPath).Length <= 0)
                    {
                        throw new InvalidOperationException(DescribeConversionFailure(outcome.Stderr, outcome.TimedOut));
                    }

                    try
                    {
                        // If the chosen name appeared during the encode, the move throws
                        // IOException and a new unique name is picked once. A second failure falls
                        // through to the general handler and fails the item.
                        File.Move(partialPath, outputPath);
                    }
                    catch (IOException)
                    {
                        string retryOutput = GetUniqueOutputPath(item.InputPath, outputDirectory, request.Format.Extension, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        File.Move(partialPath, retryOutput);
                        outputPath = retryOutput;
                    }

                    summary.Succeeded++;
                    // This is set only while still null, so it holds the folder of the first
                    // successful file.
                    if (summary.LastOutputFolder == null) summary.LastOutputFolder = outputDirectory;

                    int completedAfter = completedBefore + 1;
                    if (progress != null) progress.Report(new VideoConversionUpdate
                    {
                        Index = item.Index,
                        State = VideoItemState.Done,
                        Percent = 100,
                        OutputPath = outputPath,
                        Width = probe.Width,
                        Height = probe.Height,
                        DurationSeconds = probe.DurationSeconds,
                        CodecText = probe.CodecText,
                        HasAudio = probe.HasAudio,
                        OverallPercent = Overall(completedAfter, 0, summary.Total),
                        Completed = completedAfter,
                        Total = summary.Total
                    });
                }
                catch (OperationCanceledException)
                {
                    // The partial file is removed so a canceled encode leaves no hidden output
                    // behind.
                    TryDelete(partialPath);
                    summary.Canceled++;
                    summary.WasCanceled = true;
                    if (progress != null) progress.Report(new VideoConversionUpdate { Index = item.Index, State = VideoItemState.Canceled, Error = "Conversion canceled.", Percent = 100, OverallPercent = Overall(completedBefore + 1, 0, summary.Total), Completed = completedBefore + 1, Total = summary.Total });
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception, including errors from argument building or from the
                    // move, deletes the partial file and fails only this item; the loop then
                    // continues.
                    TryDelete(partialPath);
                    summary.Failed++;
                    string clean = CleanError(ex.Message);
                    if (summary.FirstError == null) summary.FirstError = clean;
                    ReportFailure(progress, item, clean, completedBefore, summary);
                }
            }

            // After a cancel the overall percentage reflects only finished items (2 of 5 gives
            // 40); otherwise it is forced to 100.
            int totalCompleted = summary.Succeeded + summary.Failed + summary.Canceled;
            if (progress != null) progress.Report(new VideoConversionUpdate { OverallPercent = summary.WasCanceled ? Overall(totalCompleted, 0, summary.Total) : 100, Completed = totalCompleted, Total = summary.Total });
            return summary;
        }

        /// <summary>
        /// A failed item counts as completed, so overall progress still advances by one file.
        /// </summary>
        private static void ReportFailure(IProgress<VideoConversionUpdate> progress, VideoItem item, string error, int completedBefore, VideoConversionSummary summary)
        {
            if (progress != null) progress.Report(new VideoConversionUpdate
            {
                Index = item.Index,
                State = VideoItemState.Failed,
                Error = error,
                Percent = 100,
                OverallPercent = Overall(completedBefore + 1, 0, summary.Total),
                Completed = completedBefore + 1,
                Total = summary.Total
            });
        }

        /// <summary>
        /// Adds the current file's fraction, clamped to 0..1, to the finished count, scales to
        /// percent, rounds and clamps to 0..100. Math.Round rounds halves to even: 1.5 of 4 gives
        /// 37.5 and then 38, while 2.5 of 4 gives 62.5 and then 62. A zero or negative total
        /// returns 0.
        /// </summary>
        private static int Overall(int completedFiles, double fraction, int total)
        {
            if (total <= 0) return 0;
            double value = (completedFiles + Math.Max(0, Math.Min(1, fraction))) * 100.0 / total;
            return (int)Math.Max(0, Math.Min(100, Math.Round(value)));
        }

        private static string BuildArguments(string input, string output, VideoOutputFormat format, int quality, VideoResolution resolution, VideoProbe probe)
        {
            StringBuilder sb = new StringBuilder();
            // -y lets FFmpeg overwrite without asking, and -nostdin stops it from reading the
            // console, since stdin is not redirected.
            sb.Append("-hide_banner -nostdin -y -i ").Append(Quote(input)).Append(' ');
            // Only the first video stream is kept. The first audio stream is mapped with the
            // optional marker ?, so inputs without audio still convert; formats without audio drop
            // it with -an.
            sb.Append("-map 0:v:0 ");
            if (format.HasAudio) sb.Append("-map 0:a:0? ");
            else sb.Append("-an ");
            // Subtitles, data streams and chapters are dropped, while global metadata is copied
            // from the input.
            sb.Append("-sn -dn -map_metadata 0 -map_chapters -1 ");

            string filter = BuildFilter(format, quality, resolution);
            // The filter is quoted because the GIF graph contains semicolons and brackets.
            if (!string.IsNullOrEmpty(filter)) sb.Append("-vf ").Append(Quote(filter)).Append(' ');
            // A format with FixedFps forces that output frame rate, written with invariant-culture
            // digits.
            if (format.FixedFps > 0) sb.Append("-r ").Append(format.FixedFps.ToString(CultureInfo.InvariantCulture)).Append(' ');

            sb.Append("-c:v ").Append(format.VideoCodec).Append(' ');
            // Codec options come from the format for the chosen quality index; blank results add
            // nothing.
            string video = format.BuildVideoArguments(quality);
            if (!string.IsNullOrWhiteSpace(video)) sb.Append(video).Append(' ');

            if (format.HasAudio)
            {
                sb.Append("-c:a ").Append(format.AudioCodec).Append(' ');
                string audio = format.BuildAudioArguments(quality);
                if (!string.IsNullOrWhiteSpace(audio)) sb.Append(audio).Append(' ');
            }

            if (!string.IsNullOrWhiteSpace(format.ExtraOutputArguments)) sb.Append(format.ExtraOutputArguments).Append(' ');
            // The container is named explicitly with -f instead of being inferred from the output
            // file name.
            sb.Append("-f ").Append(format.Muxer).Append(' ');
            // -progress pipe:1 sends key=value progress lines to stdout, where RunProcess hands
            // them to ParseProgress; -nostats removes the periodic stats line from stderr.
            sb.Append("-progress pipe:1 -nostats ");
            sb.Append(Quote(output));
            return sb.ToString();
        }

        /// <summary>
        /// A format's FixedFilter wins outright. For animations, quality index 0 gives 15 fps and
        /// 480 lines, 1 gives 12 fps and 360, and higher gives 10 fps and 240. A selected
        /// resolution replaces that height but is capped at 720. Other formats scale only when a
        /// resolution height is set, and otherwise return null so no -vf is added.
        /// </summary>
        private static string BuildFilter(VideoOutputFormat format, int quality, VideoResolution resolution)
        {
            if (!string.IsNullOrEmpty(format.FixedFilter)) return format.FixedFilter;

            int animationFps = 15;
            int animationHeight = 240;
            if (quality <= 0) { animationFps = 15; animationHeight = 480; }
            else if (quality == 1) { animationFps = 12; animationHeight = 360; }
            else { animationFps = 10; animationHeight = 240; }

            if (format.IsAnimation)
            {
                // Example: a GIF at quality 1 with a 1080 resolution becomes fps=12 and
                // scale=-2:720.
                int height = resolution != null && resolution.Height > 0 ? Math.Min(resolution.Height, 720) : animationHeight;
                // The GIF graph splits the frames, builds a 256-colour palette from one copy and
                // applies it to the other with Bayer dithering, all in one run; the -2 width keeps
                // the aspect ratio with an even number of pixels.
                if (format.Id == "gif")
                    return "fps=" + animationFps.ToString() + ",scale=-2:" + height.ToString() + ":flags=lanczos,split[a][b];[a]palettegen=max_colors=256:stats_mode=full[p];[b][p]paletteuse=dither=bayer:bayer_scale=3";
                return "fps=" + animationFps.ToString() + ",scale=-2:" + height.ToString() + ":flags=lanczos";
            }

            if (resolution != null && resolution.Height > 0)
                return "scale=-2:" + resolution.Height.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        private static VideoProbe Probe(string ffmpeg, string engineDirectory, string input, CancellationToken token)
        {
            // FFmpeg given only an input prints its stream listing and then stops. The exit code
            // is not checked; only the printed text is parsed.
            string arguments = "-hide_banner -nostdin -i " + Quote(input);
            // The probe gets a 20-second limit and no progress callback.
            ProcessOutcome outcome = RunProcess(ffmpeg, engineDirectory, arguments, token, 20000, null, 0);
            if (outcome.Canceled) throw new OperationCanceledException(token);
            if (outcome.TimedOut) throw new InvalidOperationException("Timed out while reading this video.");

            string text = (outcome.Stderr ?? string.Empty) + "\n" + (outcome.Stdout ?? string.Empty);
            VideoProbe probe = new VideoProbe();

            Match durationMatch = DurationRegex.Match(text);
            if (durationMatch.Success)
            {
                int h = int.Parse(durationMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                int m = int.Parse(durationMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                double s = double.Parse(durationMatch.Groups[3].Value, CultureInfo.InvariantCulture);
                // Example: Duration: 01:02:03.5 gives 3600 + 120 + 3.5 = 3723.5 seconds. With no
                // match the duration stays 0, and conversion percentages then stay at 0 until
                // FFmpeg reports the end.
                probe.DurationSeconds = (h * 3600) + (m * 60) + s;
            }

            Match videoMatch = VideoRegex.Match(text);
            if (videoMatch.Success)
            {
                probe.HasVideo = true;
                probe.CodecText = CleanCodec(videoMatch.Groups[1].Value);
                int width;
                int height;
                // Width and height are set only if both parse; otherwise they stay 0 while
                // HasVideo is still true.
                if (int.TryParse(videoMatch.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
                    && int.TryParse(videoMatch.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out height))
                {
                    probe.Width = width;
                    probe.Height = height;
                }
            }

            probe.HasAudio = AudioRegex.IsMatch(text);
            // Without a video stream, the text is scanned case-insensitively for common FFmpeg
            // error phrases to give a clearer reason. The checks run in order, so a missing-file
            // phrase takes precedence over the others.
            if (!probe.HasVideo)
            {
                string lower = text.ToLowerInvariant();
                if (lower.Contains("no such file") || lower.Contains("cannot find the file")) probe.Error = "File not found.";
                else if (lower.Contains("permission denied") || lower.Contains("access is denied")) probe.Error = "Access denied while reading this file.";
                else if (lower.Contains("invalid data") || lower.Contains("moov atom not found") || lower.Contains("could not find codec parameters") || lower.Contains("unsupported codec")) probe.Error = "Unsupported or damaged video file.";
                else probe.Error = "This file has no video stream.";
            }
            return probe;
        }

        private static string CleanCodec(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Keep only the codec name before profile data.
            string first = value.Trim();
            // Example: " h264 (High) " becomes H264.
            int space = first.IndexOf(' ');
            if (space > 0) first = first.Substring(0, space);
            return first.ToUpperInvariant();
        }

        private static string DescribeConversionFailure(string stderr, bool timedOut)
        {
            if (timedOut) return "The conversion timed out.";
            // Picks the last stderr line that contains an error-like word, falls back to the last
            // non-empty line and then to a fixed message, and passes the result through
            // CleanError.
            string[] raw = (stderr ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> lines = raw.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            List<string> error = lines.Where(l => l.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("unable", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("unknown encoder", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("no such", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            string message = error.Count > 0 ? error[error.Count - 1] : (lines.Count > 0 ? lines[lines.Count - 1] : null);
            if (string.IsNullOrWhiteSpace(message)) message = "FFmpeg could not produce a valid output file.";
            return CleanError(message);
        }

        private static string CleanError(string message)
        {
            // Line breaks become spaces, and messages longer than 320 characters are cut to 317
            // plus an ellipsis, so errors display on one line.
            if (string.IsNullOrWhiteSpace(message)) return "Conversion failed.";
            string clean = message.Replace("\r", " ").Replace("\n", " ").Trim();
            if (clean.Length > 320) clean = clean.Substring(0, 317) + "…";
            return clean;
        }

        /// <summary>
        /// Tries the input's base name with the new extension, then the same name with "
        /// (converted)", then numbered names from 2 upward, skipping any that exist, are reserved,
        /// or resolve to the input. Example: clip.mov to .mp4, in a folder that already holds
        /// clip.mp4 and clip (converted).mp4, yields clip (2).mp4. The chosen name is added to
        /// reserved.
        /// </summary>
        private static string GetUniqueOutputPath(string inputPath, string outputDirectory, string extension, HashSet<string> reserved)
        {
            string baseName = Path.GetFileNameWithoutExtension(inputPath);
            string candidate = Path.Combine(outputDirectory, baseName + extension);
            string fullInput = Path.GetFullPath(inputPath);

            if (SamePath(candidate, fullInput) || File.Exists(candidate) || reserved.Contains(candidate))
            {
                candidate = Path.Combine(outputDirectory, baseName + " (converted)" + extension);
            }

            int n = 2;
            while (File.Exists(candidate) || reserved.Contains(candidate) || SamePath(candidate, fullInput))
            {
                candidate = Path.Combine(outputDirectory, baseName + " (" + n.ToString() + ")" + extension);
                n++;
            }

            reserved.Add(candidate);
            return candidate;
        }

        private static bool SamePath(string a, string b)
        {
            // Paths are compared case-insensitively after full-path resolution; a path that cannot
            // be resolved counts as different.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static string Quote(string value)
        {
            if (value == null) value = string.Empty;
            // Wraps the value in double quotes and escapes embedded quotes with a backslash, so
            // paths with spaces stay one argument.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Starts the executable with stdout and stderr redirected and read on background tasks,
        /// then polls every 100 ms for exit, cancellation or timeout. A timeoutMs of 0 means no
        /// limit. Cancellation or timeout kills the process and sets the matching flag. Stdout
        /// lines reach ParseProgress only when a callback is given, and stderr is collected for
        /// error reporting.
        /// </summary>
        private static ProcessOutcome RunProcess(string executable, string workingDirectory, string arguments, CancellationToken token, int timeoutMs, Action<VideoProgressInfo> progress, double duration)
        {
            ProcessOutcome outcome = new ProcessOutcome();
            StringBuilder stderr = new StringBuilder();
            object sync = new object();

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = executable;
            psi.Arguments = arguments;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.WorkingDirectory = workingDirectory;

            using (Process process = new Process { StartInfo = psi })
            {
                // Checked before Start so a canceled token never launches a process; this path
                // throws instead of setting Canceled.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                process.Start();

                // Both streams are drained continuously so FFmpeg does not block on a full pipe
                // buffer.
                Task stdoutTask = Task.Run(delegate
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        if (progress != null) ParseProgress(line, duration, progress);
                    }
                });

                Task stderrTask = Task.Run(delegate
                {
                    string line;
                    while ((line = process.StandardError.ReadLine()) != null)
                    {
                        // The lock keeps the final read of the builder from overlapping with this
                        // task's appends.
                        lock (sync)
                        {
                            stderr.AppendLine(line);
                            // Once the buffer passes 262144 characters the oldest 131072 are
                            // dropped, keeping the most recent output, where the final errors
                            // appear.
                            if (stderr.Length > 262144) stderr.Remove(0, 131072);
                        }
                    }
                });

                Stopwatch watch = Stopwatch.StartNew();
                bool done = false;
                while (!done)
                {
                    if (token.IsCancellationRequested)
                    {
                        TryKill(process);
                        outcome.Canceled = true;
                        break;
                    }
                    if (timeoutMs > 0 && watch.ElapsedMilliseconds > timeoutMs)
                    {
                        TryKill(process);
                        outcome.TimedOut = true;
                        break;
                    }
                    done = process.WaitForExit(100);
                }

                // After a kill, the exit is awaited for at most 1.5 seconds more; a normal exit is
                // awaited without a limit.
                if (!done) process.WaitForExit(1500);
                else process.WaitForExit();

                // A process still running after a kill reports exit code -1, as does any error
                // reading the code.
                try { outcome.ExitCode = process.HasExited ? process.ExitCode : -1; }
                catch { outcome.ExitCode = -1; }

                // Each reader task gets up to 2 seconds to finish so a stuck pipe cannot hang the
                // caller; their exceptions are ignored.
                try { stdoutTask.Wait(2000); } catch { }
                try { stderrTask.Wait(2000); } catch { }

                lock (sync) outcome.Stderr = stderr.ToString();
            }
            return outcome;
        }

        /// <summary>
        /// Reads one key=value line of FFmpeg's -progress output. progress=end reports 100 and
        /// Done. The out_time, out_time_us and out_time_ms keys give the encoded position in
        /// seconds, and the percentage is that position over the duration, capped at 99 until the
        /// end line arrives; other keys are ignored. Example: out_time_us=45000000 with a 90-second
        /// duration gives 45 seconds and 50.
        /// </summary>
        private static void ParseProgress(string line, double duration, Action<VideoProgressInfo> progress)
        {
            if (line == null) return;
            if (line.StartsWith("progress=end", StringComparison.OrdinalIgnoreCase))
            {
                progress(new VideoProgressInfo { Percent = 100, Done = true });
                return;
            }

            double seconds = 0;
            bool found = false;
            if (line.StartsWith("out_time=", StringComparison.OrdinalIgnoreCase))
            {
                TimeSpan ts;
                if (TimeSpan.TryParse(line.Substring("out_time=".Length).Trim(), CultureInfo.InvariantCulture, out ts))
                {
                    seconds = ts.TotalSeconds;
                    found = true;
                }
            }
            else if (line.StartsWith("out_time_us=", StringComparison.OrdinalIgnoreCase))
            {
                long us;
                if (long.TryParse(line.Substring("out_time_us=".Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out us))
                {
                    seconds = us / 1000000.0;
                    found = true;
                }
            }
            else if (line.StartsWith("out_time_ms=", StringComparison.OrdinalIgnoreCase))
            {
                long ms;
                if (long.TryParse(line.Substring("out_time_ms=".Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms))
                {
                    seconds = ms / 1000000.0;
                    found = true;
                }
            }
            if (!found) return;

            int percent = duration > 0 ? (int)Math.Max(0, Math.Min(99, Math.Round(seconds * 100 / duration))) : 0;
            progress(new VideoProgressInfo { Seconds = seconds, Percent = percent, Done = false });
        }

        /// <summary>
        /// Errors from a process that already exited or cannot be killed are swallowed.
        /// </summary>
        private static void TryKill(Process process)
        {
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1500); } }
            catch { }
        }

        /// <summary>
        /// Deletion failures are ignored, so cleanup never replaces the error being reported.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Forwards parsed progress for one file as Converting updates. It recomputes the
        /// percentage from seconds and the probed duration, and drops updates that arrive within
        /// 220 ms of the last one sent, unless the update is the final Done report.
        /// </summary>
        private sealed class ProgressThrottle
        {
            private readonly IProgress<VideoConversionUpdate> _progress;
            private readonly int _index;
            private readonly double _duration;
            private readonly int _completedBefore;
            private readonly int _total;
            /// <summary>
            /// TickCount of the last forwarded update; it starts at 0.
            /// </summary>
            private int _lastTick;

            public ProgressThrottle(IProgress<VideoConversionUpdate> progress, int index, double duration, int completedBefore, int total)
            {
                _progress = progress;
                _index = index;
                _duration = duration;
                _completedBefore = completedBefore;
                _total = total;
            }

            public void Report(VideoProgressInfo info)
            {
                int percent = info.Percent;
                // Example: 30 seconds into a 120-second file gives 25. The cap at 99 keeps the
                // file below complete until FFmpeg reports the end.
                if (_duration > 0 && info.Seconds > 0) percent = (int)Math.Max(0, Math.Min(99, Math.Round(info.Seconds * 100 / _duration)));
                if (info.Done) percent = 100;

                int now = Environment.TickCount;
                // Report runs on the stdout reader task, so this timing check and the update are
                // made on that thread.
                if (!info.Done && now - _lastTick < 220) return;
                _lastTick = now;

                if (_progress != null) _progress.Report(new VideoConversionUpdate
                {
                    Index = _index,
                    State = VideoItemState.Converting,
                    Percent = percent,
                    OverallPercent = Overall(_completedBefore, Math.Max(0, Math.Min(1, percent / 100.0)), _total),
                    Completed = _completedBefore,
                    Total = _total
                });
            }
        }

        /// <summary>
        /// Stream facts read by Probe. A zero width, height or duration means the value could not
        /// be parsed; Error is set only when no video stream was found.
        /// </summary>
        internal sealed class VideoProbe
        {
            public bool HasVideo { get; set; }
            public bool HasAudio { get; set; }
            public string Error { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public double DurationSeconds { get; set; }
            public string CodecText { get; set; }
        }

        /// <summary>
        /// One parsed progress line: Seconds is the encoded position, Percent runs from 0 to 100,
        /// and Done is true only for progress=end.
        /// </summary>
        private sealed class VideoProgressInfo
        {
            public double Seconds { get; set; }
            public int Percent { get; set; }
            public bool Done { get; set; }
        }

        /// <summary>
        /// Result of one FFmpeg run; ExitCode is -1 when the process had not exited or its code
        /// could not be read.
        /// </summary>
        private sealed class ProcessOutcome
        {
            public int ExitCode { get; set; }
            public bool Canceled { get; set; }
            public bool TimedOut { get; set; }
            public string Stdout { get; set; }
            public string Stderr { get; set; }
        }
    }
}
