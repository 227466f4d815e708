/*
 * Records straight from the camera and the microphone with FFmpeg (dshow), burning in the national
 * ID, the notary name, the Persian start date and the running clock while it records, so that the
 * file needs no stamping after Stop. The devices are named from their DeviceInformation ids. Start
 * reports true once FFmpeg is running; Stop asks FFmpeg to finish with "q" and reports whether it
 * ended cleanly and left the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.MediaProperties;

namespace NotaryRecorder
{
    /// <summary>
    /// Start launches FFmpeg and waits up to StartupCheckDelay; Stop sends "q" and waits up to
    /// StopTimeout. Between the two, _process holds the live FFmpeg and IsRecording is true.
    /// Dispose or a failed start kills FFmpeg and deletes the overlay text file.
    /// </summary>
    public class StreamingRecorder : IDisposable
    {
        /// <summary>
        /// How long FFmpeg must stay up after starting before the start counts as a success.
        /// </summary>
        private static readonly TimeSpan StartupCheckDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// How long Stop waits for FFmpeg to exit after "q" before it kills the process and reports
        /// false.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Null before a start, after a failed start and after Dispose. Stop leaves it set, so
        /// Dispose is what releases it.
        /// </summary>
        private Process _process;
        private string _outputPath;
        /// <summary>
        /// The temporary overlay text file; DeleteTextFile removes it and clears this field, so a
        /// second call does nothing.
        /// </summary>
        private string _textPath;

        public bool IsRecording { get; private set; }

        /// <summary>
        /// Returns false if already recording, if a device name cannot be found, if FFmpeg quits
        /// within StartupCheckDelay or if launching throws. A cancellation cleans up and rethrows.
        /// </summary>
        public async Task<bool> StartStreamingAsync(
            string cameraId,
            string micId,
            string outputPath,
            string nationalId,
            string notaryName,
            VideoEncodingQuality quality,
            IProgress<string>? status = null,
            CancellationToken token = default)
        {
            // A second start while recording is refused without touching the running process.
            if (IsRecording)
                return false;

            string cameraName;
            string micName;
            try
            {
                // The WinRT device API exists on Windows only; elsewhere it cannot name the devices.
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException("Windows.Devices.Enumeration");
                // The exception filter lets a cancellation through to the caller; nothing needs
                // cleaning yet, because no process or file exists.
                cameraName = (await DeviceInformation.CreateFromIdAsync(cameraId).AsTask(token)).Name;
                micName = (await DeviceInformation.CreateFromIdAsync(micId).AsTask(token)).Name;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Error("نام دوربین یا میکروفون برای Streaming پیدا نشد.", ex);
                return false;
            }

            // Any other quality, such as HD720p or Auto, falls to 1280x720.
            var (width, height) = quality switch
            {
                VideoEncodingQuality.Vga => (640, 480),
                VideoEncodingQuality.HD1080p => (1920, 1080),
                VideoEncodingQuality.Uhd2160p => (3840, 2160),
                _ => (1280, 720)
            };

            _outputPath = outputPath;
            // Split(' ')[0] keeps only the date part of "yyyy/MM/dd HH:mm:ss", because the second
            // drawtext draws the clock live. A null name or ID becomes an empty line.
            _textPath = VideoStamper.WriteTextFile(
                (notaryName ?? "") + "\n" + (nationalId ?? "") + "\n" + VideoStamper.FormatPersianDateTime(DateTime.Now).Split(' ')[0]);
            // Scaling comes first so that fontsize h/24 follows the output height; at 720 lines
            // that is 30 px. The colon inside localtime is escaped so that drawtext does not read
            // it as an option separator.
            var filter =
                $"scale={width}:{height},drawtext=font=Tahoma:textfile={Path.GetFileName(_textPath)}:fontcolor=white:fontsize=h/24:line_spacing=6:box=1:boxcolor=black@0.5:boxborderw=8:x=w-tw-20:y=h-th-20" +
                @",drawtext=font=Tahoma:text='%{localtime\:%X}':fontcolor=white:fontsize=h/24:box=1:boxcolor=black@0.5:boxborderw=8:x=20:y=h-th-20";

            // Standard input is redirected so that Stop can send "q". The temp working directory
            // lets the filter name the text file without a path.
            var startInfo = new ProcessStartInfo
            {
                FileName = VideoStamper.GetFfmpegPath(),
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Each ArgumentList entry reaches FFmpeg as one argument, so device names with spaces
            // need no quoting. "-n" makes FFmpeg refuse an existing output, so it exits within the
            // startup check.
            foreach (var argument in new[]
                     {
                         "-hide_banner", "-f", "dshow", "-rtbufsize", "256M", "-i", $"video={cameraName}:audio={micName}",
                         "-vf", filter, "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p",
                         "-c:a", "aac", "-b:a", "128k", "-f", "mp4", "-n", outputPath
                     })
            {
                startInfo.ArgumentList.Add(argument);
            }

            // Lets a failed start delete only a file this attempt created, and never an older file
            // that "-n" left alone.
            var existedBefore = File.Exists(outputPath);
            try
            {
                _process = new Process { StartInfo = startInfo };
                // Runs on a pool thread for each stderr line; status may be null.
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                        status?.Report(e.Data);
                };
                _process.Start();
                _process.BeginErrorReadLine();

                // WhenAny does not throw for a cancelled task, so the token is checked right after
                // it.
                await Task.WhenAny(_process.WaitForExitAsync(token), Task.Delay(StartupCheckDelay, token));
                token.ThrowIfCancellationRequested();

                if (_process.HasExited)
                {
                    Logger.Error($"FFmpeg ضبط Streaming بلافاصله با کد {_process.ExitCode} پایان یافت.");
                    EndFailedStart(existedBefore);
                    return false;
                }

                // The only place IsRecording becomes true.
                IsRecording = true;
                Logger.Info("FFmpeg ضبط Streaming را آغاز کرد: " + outputPath);
                return true;
            }
            catch (OperationCanceledException)
            {
                EndFailedStart(existedBefore);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("اجرای FFmpeg برای Streaming ناموفق بود.", ex);
                EndFailedStart(existedBefore);
                return false;
            }
        }

        public async Task<bool> StopStreamingAsync()
        {
            if (_process == null)
                return false;

            // Cleared first, so the recorder reads as stopped even when stopping fails.
            IsRecording = false;
            try
            {
                if (!_process.HasExited)
                {
                    // FFmpeg reads "q" from standard input as a request to finish the file.
                    // Without the flush, the buffered "q" might never reach it.
                    await _process.StandardInput.WriteAsync("q");
                    await _process.StandardInput.FlushAsync();
                }

                using var timeout = new CancellationTokenSource(StopTimeout);
                try
                {
                    await _process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    Logger.Error("FFmpeg در زمان مقرر پایان نیافت و متوقف شد.");
                    VideoStamper.KillProcess(_process);
                    return false;
                }

                // A clean stop needs exit code 0 and the output file to exist.
                return _process.ExitCode == 0 && File.Exists(_outputPath);
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در توقف FFmpeg", ex);
                VideoStamper.KillProcess(_process);
                return false;
            }
        }

        /// <summary>
        /// After a Stop, FFmpeg has already exited, so KillProcess does nothing and only the handle
        /// is released.
        /// </summary>
        public void Dispose()
        {
            IsRecording = false;
            if (_process != null)
            {
                VideoStamper.KillProcess(_process);
                _process.Dispose();
                _process = null;
            }

            DeleteTextFile();
        }

        private void EndFailedStart(bool existedBefore)
        {
            IsRecording = false;
            // KillProcess and ?.Dispose also handle a null _process, which is the case when the
            // exception came before the process was created.
            VideoStamper.KillProcess(_process);
            _process?.Dispose();
            _process = null;
            DeleteTextFile();

            try
            {
                if (!existedBefore && File.Exists(_outputPath))
                    File.Delete(_outputPath);
            }
            catch (Exception ex)
            {
                Logger.Warning("حذف فایل ناقص Streaming ممکن نشد: " + ex.Message);
            }
        }

        /// <summary>
        /// Failures are swallowed, so that cleanup never throws.
        /// </summary>
        private void DeleteTextFile()
        {
            try
            {
                if (!string.IsNullOrEmpty(_textPath) && File.Exists(_textPath))
                    File.Delete(_textPath);
            }
            catch
            {
            }

            _textPath = null;
        }
    }
}
