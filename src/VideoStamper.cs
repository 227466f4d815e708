/*
 * Burns the notary name, the national ID and the recording's start time (Persian calendar) into a
 * finished MP4 with FFmpeg, and a trial mark when the program is not activated. FFmpeg writes to a
 * temporary file beside the original, which replaces the original only after a clean exit; a
 * failure or a cancellation deletes the temporary file and leaves the original as it was.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NotaryRecorder
{
    public static class VideoStamper
    {
        /// <summary>
        /// ffmpeg.exe beside the program when it is there, else the ffmpeg found on PATH.
        /// </summary>
        internal static string GetFfmpegPath()
        {
            // AppContext.BaseDirectory is the program's own folder.
            var localPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            return File.Exists(localPath) ? localPath : "ffmpeg";
        }

        /// <summary>
        /// Writes the overlay lines to a UTF-8 file in the temp folder, so that colons, quotes and
        /// Persian letters reach drawtext intact; FFmpeg runs there and names the file alone.
        /// </summary>
        internal static string WriteTextFile(string text)
        {
            // The GUID keeps concurrent stamps and recordings from sharing a file.
            var path = Path.Combine(Path.GetTempPath(), "notary_text_" + Guid.NewGuid().ToString("N") + ".txt");
            // Written without a byte-order mark, so the file holds only the overlay text's bytes.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// For example, 2025-10-30 07:02:01 gives "1404/08/08 07:02:01"; the hour uses the 24-hour
        /// clock.
        /// </summary>
        internal static string FormatPersianDateTime(DateTime time)
        {
            var persianCalendar = new PersianCalendar();
            return $"{persianCalendar.GetYear(time):0000}/{persianCalendar.GetMonth(time):00}/{persianCalendar.GetDayOfMonth(time):00} {time:HH:mm:ss}";
        }

        /// <summary>
        /// Returns false for a missing file or a failed encode, and true once the original is
        /// replaced. Progress runs 0–99 during the encode and reaches 100 only after the
        /// replacement.
        /// </summary>
        public static async Task<bool> StampTextAsync(
            string videoPath,
            string nationalId,
            string notaryName,
            DateTime recordingStartTime,
            bool isActivated,
            bool maxCompression,
            IProgress<int> progress,
            CancellationToken token)
        {
            // A request that is already cancelled throws before any file is written.
            token.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
                return false;

            // Because the temporary file sits beside the original, the final move stays on one
            // volume. Its ".tmp" extension is why "-f mp4" is passed.
            var tempPath = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(videoPath)) ?? ".",
                Path.GetFileNameWithoutExtension(videoPath) + ".stamp_" + Guid.NewGuid().ToString("N") + ".tmp");
            var textPath = WriteTextFile(
                (notaryName ?? "") + "\n" + (nationalId ?? "") + "\n" + FormatPersianDateTime(recordingStartTime));
            // The trial text file is written only when the program is not activated.
            var trialPath = isActivated ? null : WriteTextFile("نسخه آزمایشی");

            // The details sit bottom-right at h/24, and the trial mark sits top-left at h/16. On a
            // 480-line video that is 20 px and 30 px.
            var filter = $"drawtext=font=Tahoma:textfile={Path.GetFileName(textPath)}:fontcolor=white:fontsize=h/24:line_spacing=6:box=1:boxcolor=black@0.5:boxborderw=8:x=w-tw-20:y=h-th-20";
            if (trialPath != null)
                filter += $",drawtext=font=Tahoma:textfile={Path.GetFileName(trialPath)}:fontcolor=yellow:fontsize=h/16:box=1:boxcolor=black@0.5:boxborderw=8:x=20:y=20";

            var startInfo = new ProcessStartInfo
            {
                FileName = GetFfmpegPath(),
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // "-progress pipe:1" writes key=value lines to stdout, and "-nostats" keeps the stats
            // line off stderr. CRF 28 gives a smaller, lower-quality file than 23. Audio is copied
            // untouched, and "+faststart" places the index at the start of the file.
            foreach (var argument in new[]
                     {
                         "-hide_banner", "-nostdin", "-nostats", "-progress", "pipe:1", "-i", Path.GetFullPath(videoPath),
                         "-vf", filter, "-c:v", "libx264", "-preset", "veryfast", "-crf", maxCompression ? "28" : "23",
                         "-pix_fmt", "yuv420p", "-c:a", "copy", "-movflags", "+faststart", "-f", "mp4", "-y", tempPath
                     })
            {
                startInfo.ArgumentList.Add(argument);
            }

            Process process = null;
            try
            {
                process = new Process { StartInfo = startInfo };
                // The stderr handler writes this value and the stdout handler reads it. Until the
                // header is seen it stays 0, and no progress is reported.
                double durationSeconds = 0;
                var durationPattern = new Regex(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
                var stderrTail = new StringBuilder();

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                        return;

                    var match = durationPattern.Match(e.Data);
                    // Only the first match counts. For example, "Duration: 01:02:03.50" gives 3600
                    // + 120 + 3.5 = 3723.5 s.
                    if (durationSeconds <= 0 && match.Success)
                    {
                        durationSeconds = int.Parse(match.Groups[1].Value) * 3600 +
                                          int.Parse(match.Groups[2].Value) * 60 +
                                          double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                    }

                    lock (stderrTail)
                    {
                        stderrTail.AppendLine(e.Data);
                        // Trimming from the front keeps the last 4000 characters for the error
                        // log; at 4100 characters, the first 100 go.
                        if (stderrTail.Length > 4000)
                            stderrTail.Remove(0, stderrTail.Length - 4000);
                    }
                };
                process.OutputDataReceived += (sender, e) =>
                {
                    // -progress writes key=value lines; out_time_us is the position in microseconds.
                    if (e.Data == null || !e.Data.StartsWith("out_time_us=", StringComparison.Ordinal) || durationSeconds <= 0)
                        return;

                    // For example, out_time_us=1000000 on a 2 s clip reports 50. The clamp stops
                    // the bar at 99 until the file is replaced.
                    if (long.TryParse(e.Data.Substring("out_time_us=".Length), out var microseconds))
                        progress?.Report((int)Math.Clamp(microseconds / 1e6 / durationSeconds * 100, 0, 99));
                };

                process.Start();
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                // On cancellation the registration kills FFmpeg, and WaitForExitAsync throws
                // OperationCanceledException; the using ends the registration once the wait is
                // over.
                using (token.Register(() => KillProcess(process)))
                {
                    await process.WaitForExitAsync(token);
                }

                // A missing or empty output counts as a failure even when the exit code is 0.
                if (process.ExitCode != 0 || !File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
                {
                    Logger.Error($"FFmpeg حک اطلاعات با کد {process.ExitCode} پایان یافت:\n{stderrTail}");
                    DeleteFile(tempPath);
                    return false;
                }

                // An exception here falls into the general catch, which deletes the temporary
                // file.
                File.Move(tempPath, videoPath, true);
                progress?.Report(100);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cleans up, then rethrows so the caller sees the cancellation rather than a false
                // result.
                KillProcess(process);
                DeleteFile(tempPath);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در اجرای FFmpeg برای حک اطلاعات", ex);
                KillProcess(process);
                DeleteFile(tempPath);
                return false;
            }
            finally
            {
                // The overlay files are deleted on every path; DeleteFile ignores the null
                // trialPath of an activated run.
                process?.Dispose();
                DeleteFile(textPath);
                DeleteFile(trialPath);
            }
        }

        /// <summary>
        /// Ends FFmpeg and waits for it, so that the files it held can be deleted afterwards.
        /// </summary>
        internal static void KillProcess(Process process)
        {
            // Kill(true) ends the whole process tree. A process that never started makes HasExited
            // throw, and that lands in the catch as a warning.
            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("پایان دادن به FFmpeg ممکن نشد: " + ex.Message);
            }
        }

        /// <summary>
        /// Null or empty paths are ignored, and failures are only logged, so the catch and finally
        /// blocks that call this do not throw.
        /// </summary>
        private static void DeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Warning("حذف فایل موقت ممکن نشد: " + ex.Message);
            }
        }
    }
}
