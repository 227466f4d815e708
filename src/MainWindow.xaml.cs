/*
 * Drives the recording station from one window. On load it applies the saved settings, starts the
 * overlay clock, resolves the camera and microphone ids, restores a stored license and opens a
 * MediaCapture whose frame reader feeds the preview image. Start runs the license or trial check,
 * the disk-space and settings checks, and the national ID dialog. It then records either through
 * LowLagMediaRecording to an MP4 or, when licensed and enabled, through StreamingRecorder, falling
 * back to the normal path if streaming fails. Stop, and closing while recording, finalize the
 * file, optionally stamp it with VideoStamper, check its size and count a trial use. The flags
 * _isRecording, _useStreamingMode, _isInitialized and _isClosingOperation are shared by all these
 * paths and decide which branch each handler takes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace NotaryRecorder
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Floor for free space on the save drive, checked before every recording and used to
        /// colour the free-space label; the messages divide it by 1024 twice, so it is shown as 500
        /// MB.
        /// </summary>
        private const long MinFreeSpaceBytes = 524288000L;

        /// <summary>
        /// Full path of the MP4 being recorded. It is set only after a recording has actually
        /// started and is cleared when a start fails, so the stop and close handlers can use it to
        /// validate, stamp or delete the file.
        /// </summary>
        private string _currentVideoPath;
        /// <summary>
        /// Start time taken just before the file name is built; ProcessVideoAsync passes it to the
        /// stamper as the recording time.
        /// </summary>
        private DateTime _recordingStartTime;
        /// <summary>
        /// Shared by the preview frame reader and the normal recording. It is opened with exclusive
        /// control, so it must be released before StreamingRecorder is given the same camera id.
        /// </summary>
        private MediaCapture _mediaCapture;
        /// <summary>
        /// Non-null only between a successful prepare in StartNormalRecordingAsync and the
        /// StopAsync/FinishAsync pair in the stop, close or release paths.
        /// </summary>
        private LowLagMediaRecording _mediaRecording;
        private MediaFrameReader _frameReader;
        /// <summary>
        /// Reused across frames and recreated only when the incoming frame size changes.
        /// </summary>
        private WriteableBitmap _previewBitmap;
        /// <summary>
        /// True once MediaCapture.InitializeAsync has succeeded. It is cleared by
        /// ReleaseCameraAsync and by initialization errors, and together with _isRecording it gates
        /// the start button and the start handler.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Blocks a second start, device changes, settings changes, camera refresh and
        /// ReleaseCameraAsync while a recording is running.
        /// </summary>
        private bool _isRecording;
        /// <summary>
        /// Chooses the stop branch. It is true only after StreamingRecorder reports a successful
        /// start, and it is reset whenever a recording ends or fails to start.
        /// </summary>
        private bool _useStreamingMode;
        /// <summary>
        /// Once true, the Closing handler lets the window close without asking about an active
        /// recording. It is set just before the handler calls Close itself.
        /// </summary>
        private bool _allowCloseAfterRecordingStop;
        /// <summary>
        /// Set while a close is under way. Preview updates already queued on the dispatcher return
        /// early, and further close requests are cancelled until the current one finishes.
        /// </summary>
        private bool _isClosingOperation;
        private string _currentVideoFolder;
        private DispatcherTimer _clockTimer;
        /// <summary>
        /// Created fresh for each stop. Its token reaches VideoStamper through ProcessVideoAsync,
        /// and it is disposed and nulled when the stop or close sequence ends.
        /// </summary>
        private CancellationTokenSource _processingCts;
        private ProgressWindow _progressWindow;
        private StreamingRecorder _streamingRecorder;
        /// <summary>
        /// Filled from settings and from the device dialog. The encoding profile itself is always
        /// computed by GetOptimalQuality from _settings.
        /// </summary>
        private VideoEncodingQuality _selectedQuality;
        private StorageFile _currentStorageFile;

        /// <summary>
        /// National ID, subject and document id entered in NationalIdWindow for the current
        /// recording. They feed the file name, the overlay label, the status text and the stamper.
        /// </summary>
        private string _currentNationalId = "";
        private string _currentSubject = "";
        private string _currentDocumentId = "";
        /// <summary>
        /// Loaded once at construction and reloaded with AppSettings.Load at several points, so the
        /// trial checks read what is persisted rather than a stale copy.
        /// </summary>
        private AppSettings _settings = AppSettings.Load();
        /// <summary>
        /// Camera and microphone ids start empty until LoadDeviceSettingsAsync resolves them
        /// against the devices actually present.
        /// </summary>
        private string _selectedCameraId = "";
        private string _selectedMicId = "";

        /// <summary>
        /// Win32 call that fills MEMORYSTATUSEX with physical and virtual memory totals and returns
        /// false on failure. The buffer's dwLength must already hold the structure size, which the
        /// MEMORYSTATUSEX constructor sets.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Only event wiring happens here. All device and settings work waits for Loaded, by which
        /// time the named XAML controls exist.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            KeyDown += MainWindow_KeyDown;
        }

        /// <summary>
        /// Treats the machine as low-end if any one of three checks hits: the processor brand name in
        /// the registry contains one of the listed markers, there are two or fewer logical processors,
        /// or total physical RAM is under 4 GiB. The first hit returns true and later checks are
        /// skipped. A failed memory query only logs, and any exception yields false. The result is
        /// recomputed and logged on every call. Example: 8 logical processors, no marker match and
        /// 3 GiB of RAM gives true through the memory check.
        /// </summary>
        private bool IsLowEndSystem()
        {
            try
            {
                var processorName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string ?? "";

                // Case-insensitive substring match, so a marker anywhere in the name counts.
                foreach (var marker in new[] { "G2020", "Celeron", "Pentium", "Atom", "E1-", "E2-", "A4-", "A6-" })
                {
                    if (processorName.Contains(marker, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("سیستم ضعیف تشخیص داده شد: " + processorName);
                        return true;
                    }
                }

                if (Environment.ProcessorCount <= 2)
                {
                    Logger.Info($"تعداد پردازنده منطقی سیستم: {Environment.ProcessorCount}");
                    return true;
                }

                // The constructor has already stored the structure size in dwLength, which
                // GlobalMemoryStatusEx requires.
                var memoryStatus = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(memoryStatus))
                {
                    var totalPhysical = memoryStatus.ullTotalPhys;
                    // 4UL * 1024 * 1024 * 1024 is 4,294,967,296 bytes. The UL suffix keeps the
                    // product in 64-bit arithmetic so it does not overflow int. The log line
                    // divides by 1024 twice to print MB.
                    if (totalPhysical < 4UL * 1024 * 1024 * 1024)
                    {
                        Logger.Info($"RAM سیستم کمتر از ۴ گیگابایت است: {totalPhysical / 1024 / 1024} MB");
                        return true;
                    }
                }
                else
                {
                    Logger.Warning("دریافت اطلاعات RAM سیستم امکان\u200Cپذیر نبود.");
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Warning("خطا در تشخیص سیستم ضعیف: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps the stored quality string to an encoding quality; null counts as "Auto". An
        /// explicit choice always wins, whatever the hardware. "Auto" becomes VGA only when
        /// AutoDetectLowEnd is on and IsLowEndSystem agrees. Every other case, including unknown
        /// strings and "Auto" on capable hardware, gives HD720p. Both recording paths call this at
        /// start time, so a settings change takes effect on the next recording.
        /// </summary>
        private VideoEncodingQuality GetOptimalQuality()
        {
            var quality = _settings.SelectedQuality ?? "Auto";

            if (quality == "Vga")
                return VideoEncodingQuality.Vga;
            if (quality == "HD720p")
                return VideoEncodingQuality.HD720p;
            if (quality == "HD1080p")
                return VideoEncodingQuality.HD1080p;
            if (quality == "Uhd2160p")
                return VideoEncodingQuality.Uhd2160p;

            if (quality == "Auto" && _settings.AutoDetectLowEnd && IsLowEndSystem())
            {
                Logger.Info("کیفیت خودکار برای سیستم ضعیف روی VGA تنظیم شد.");
                return VideoEncodingQuality.Vga;
            }

            return VideoEncodingQuality.HD720p;
        }

        /// <summary>
        /// Shows the quality that GetOptimalQuality would pick, turning the label orange when
        /// "Auto" has been lowered to 480p for weak hardware and grey otherwise. Errors are only
        /// logged, so a label problem never stops startup.
        /// </summary>
        private void UpdateQualityStatus()
        {
            try
            {
                if (QualityStatusLabel == null)
                    return;

                var quality = _settings.SelectedQuality ?? "Auto";
                var qualityText = quality switch
                {
                    "Vga" => "480p (کم)",
                    "HD720p" => "720p (متوسط)",
                    "HD1080p" => "1080p (بالا)",
                    "Uhd2160p" => "4K (فوق\u200Cالعاده)",
                    _ => "خودکار"
                };

                // Same condition as in GetOptimalQuality, so the label agrees with the profile
                // actually used at record time.
                if (quality == "Auto" && _settings.AutoDetectLowEnd && IsLowEndSystem())
                {
                    qualityText = "480p (خودکار - کاهش یافته)";
                    QualityStatusLabel.Foreground = Brushes.Orange;
                }
                else
                {
                    QualityStatusLabel.Foreground = Brushes.Gray;
                }

                QualityStatusLabel.Text = "🎥 کیفیت: " + qualityText;
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در به\u200Cروزرسانی کیفیت", ex);
            }
        }

        /// <summary>
        /// The startup order matters. ApplySettingsToUi sets _currentVideoFolder before the file
        /// list and free space read it. Device ids are resolved before InitializeCameraAsync picks
        /// a camera. The license is restored before the trial status and start button are
        /// evaluated. Being async void, the handler catches everything itself, because an exception
        /// escaping it could not be observed by a caller.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Info("پنجره اصلی بارگذاری شد.");
                ApplySettingsToUi();
                StartClock();
                await LoadDeviceSettingsAsync();
                CheckAndRestoreLicense();
                await InitializeCameraAsync();
                RefreshFilesList(null);
                UpdateFreeSpace();
                UpdateProcessingStatus();
                UpdateQualityStatus();
                ShowTrialStatus();
                UpdateStartButtonState();

                // Only informs the user and sets _selectedQuality. The recording path reaches the
                // same VGA result on its own through GetOptimalQuality.
                if (IsLowEndSystem() && _settings.AutoDetectLowEnd && _settings.SelectedQuality == "Auto")
                {
                    _selectedQuality = VideoEncodingQuality.Vga;
                    Logger.Info("سیستم ضعیف تشخیص داده شد؛ کیفیت خودکار روی VGA قرار گرفت.");
                    MessageBox.Show(
                        "سیستم شما به\u200Cعنوان سیستم ضعیف تشخیص داده شد.\n\nکیفیت ضبط به\u200Cصورت خودکار روی VGA (480p) تنظیم شده است.\nبرای تغییر کیفیت می\u200Cتوانید از تنظیمات دستگاه استفاده کنید.",
                        "تنظیم کیفیت خودکار",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در بارگذاری اولیه برنامه", ex);
                MessageBox.Show("خطا در راه\u200Cاندازی برنامه:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing when the settings already hold a valid activation. Otherwise it reads the
        /// serial and code pair from the registry and copies it into the settings and saves, but
        /// only when both values are present and AppSettings.IsValidActivationCode accepts them.
        /// Every failure is logged and swallowed, so startup continues unlicensed.
        /// </summary>
        private void CheckAndRestoreLicense()
        {
            try
            {
                if (_settings.IsActivated())
                {
                    Logger.Info("لایسنس معتبر است.");
                    return;
                }

                var hardDiskSerial = RegistryHelper.GetValue("HardDiskSerial");
                var activationCode = RegistryHelper.GetValue("ActivationCode");

                if (string.IsNullOrWhiteSpace(hardDiskSerial) || string.IsNullOrWhiteSpace(activationCode))
                    return;

                if (!AppSettings.IsValidActivationCode(hardDiskSerial, activationCode))
                {
                    Logger.Warning("اطلاعات لایسنس ذخیره\u200Cشده در رجیستری معتبر نیست.");
                    return;
                }

                _settings.HardDiskSerial = hardDiskSerial;
                _settings.ActivationCode = activationCode;
                _settings.Save();
                Logger.Info("لایسنس معتبر از رجیستری بازیابی شد.");
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در بازیابی لایسنس از رجیستری", ex);
            }
        }

        /// <summary>
        /// Starts from the stored ids and replaces each one with the first enumerated device when
        /// it is empty or no longer matches a present device. Example: a stored camera id for a
        /// webcam that has been unplugged becomes cameras[0].Id. When no device of a kind is found,
        /// the stored id is kept unchanged. The replacement lives only in the fields; it is not
        /// saved here.
        /// </summary>
        private async Task LoadDeviceSettingsAsync()
        {
            try
            {
                _selectedCameraId = _settings.SelectedCameraId ?? "";
                _selectedMicId = _settings.SelectedMicId ?? "";
                _selectedQuality = AppSettings.StringToQuality(_settings.SelectedQuality);

                var cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                if (cameras.Count > 0)
                {
                    if (string.IsNullOrWhiteSpace(_selectedCameraId) || !cameras.Any(camera => camera.Id == _selectedCameraId))
                    {
                        _selectedCameraId = cameras[0].Id;
                        Logger.Info("دوربین پیش\u200Cفرض انتخاب شد: " + cameras[0].Name);
                    }
                }

                var microphones = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
                if (microphones.Count > 0)
                {
                    if (string.IsNullOrWhiteSpace(_selectedMicId) || !microphones.Any(mic => mic.Id == _selectedMicId))
                    {
                        _selectedMicId = microphones[0].Id;
                        Logger.Info("میکروفون پیش\u200Cفرض انتخاب شد: " + microphones[0].Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در بارگذاری تنظیمات دستگاه\u200Cها", ex);
            }
        }

        /// <summary>
        /// Shows the notary name and resolves the save folder in order: the configured folder, then
        /// Documents\NotaryRecordings, then the system temp folder if the directory cannot be
        /// created. The setting is written back only when the result differs case-insensitively
        /// from what is stored, so a normal start does not rewrite the file. Any other failure also
        /// falls back to the temp folder, so _currentVideoFolder is never left unset by this
        /// method.
        /// </summary>
        private void ApplySettingsToUi()
        {
            try
            {
                var notaryName = _settings.GetDisplayNotaryName();
                TitleLabel.Text = notaryName;
                OverlayNotaryLabel.Text = notaryName;

                var folder = _settings.VideoFolder ?? "";
                if (string.IsNullOrWhiteSpace(folder))
                    folder = GetDefaultVideoFolder();

                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    Logger.Error("ایجاد پوشه ذخیره ناموفق بود.", ex);
                    folder = Path.GetTempPath();
                }

                _currentVideoFolder = folder;

                if (!string.Equals(_settings.VideoFolder, folder, StringComparison.OrdinalIgnoreCase))
                {
                    _settings.VideoFolder = folder;
                    _settings.Save();
                }

                PathLabel.Text = _currentVideoFolder;
                Logger.Info("پوشه ذخیره ویدئو: " + _currentVideoFolder);
                UpdateFreeSpace();
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در ApplySettingsToUi", ex);
                _currentVideoFolder = Path.GetTempPath();
                PathLabel.Text = _currentVideoFolder;
            }
        }

        /// <summary>
        /// Default save location under the user's Documents folder, used whenever no folder is
        /// configured.
        /// </summary>
        private static string GetDefaultVideoFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NotaryRecordings");
        }

        /// <summary>
        /// Stops any earlier timer first so repeated calls cannot stack tick handlers. The label is
        /// updated once immediately so it is not blank for the first second.
        /// </summary>
        private void StartClock()
        {
            _clockTimer?.Stop();
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (sender, e) => UpdateOverlayClock();
            UpdateOverlayClock();
            _clockTimer.Start();
        }

        /// <summary>
        /// Builds the overlay text from the Persian calendar: the year padded to four digits, the
        /// month and day to two, then 24-hour time. If the conversion throws, it falls back to the
        /// Gregorian date in the same layout so the overlay always shows something.
        /// </summary>
        private void UpdateOverlayClock()
        {
            try
            {
                var now = DateTime.Now;
                var persianCalendar = new PersianCalendar();
                var text = $"{persianCalendar.GetYear(now):0000}/{persianCalendar.GetMonth(now):00}/{persianCalendar.GetDayOfMonth(now):00} {now:HH:mm:ss}";
                OverlayDateTimeLabel.Text = text;
            }
            catch (Exception ex)
            {
                Logger.Warning("خطا در نمایش تاریخ شمسی: " + ex.Message);
                OverlayDateTimeLabel.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            }
        }

        /// <summary>
        /// Returns at once when a capture is already open, which is why the refresh and fallback
        /// paths call ReleaseCameraAsync first. It picks the selected camera or the first one and
        /// writes the choice back to _selectedCameraId. It opens audio and video with CPU memory,
        /// so frames arrive as SoftwareBitmap for the preview, and with exclusive control. It then
        /// starts the preview and shows the selected microphone's name. Access-denied errors and
        /// other errors both clear _isInitialized and disable recording; the first kind adds a hint
        /// about the Windows privacy settings.
        /// </summary>
        private async Task InitializeCameraAsync()
        {
            if (_isInitialized && _mediaCapture != null)
                return;

            try
            {
                Logger.Info("شروع راه\u200Cاندازی دوربین...");
                SetConnectionStatus("در حال اتصال...", Brushes.Gray);

                var cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                if (cameras.Count == 0)
                {
                    SetStatus("هیچ دوربینی یافت نشد.");
                    SetConnectionStatus("دوربین یافت نشد", Brushes.Red);
                    StartRecordButton.IsEnabled = false;
                    Logger.Warning("هیچ دوربینی یافت نشد.");
                    return;
                }

                // Falls back to the first camera when the stored id is empty or stale, so a
                // removed device does not block startup.
                var camera = cameras.FirstOrDefault(device => device.Id == _selectedCameraId) ?? cameras[0];
                _selectedCameraId = camera.Id;

                _mediaCapture = new MediaCapture();
                var initSettings = new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = camera.Id,
                    StreamingCaptureMode = StreamingCaptureMode.AudioAndVideo,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl
                };

                await _mediaCapture.InitializeAsync(initSettings);
                // Failed is attached only after initialization succeeds; ReleaseCameraAsync
                // detaches it before disposing.
                _mediaCapture.Failed += MediaCapture_Failed;
                _isInitialized = true;

                await StartPreviewAsync();

                // Placeholder shown when the selected microphone id matches no present device or
                // enumeration fails. A failure here only logs and does not stop the camera setup.
                var microphoneName = "میکروفون انتخاب نشده";
                try
                {
                    var microphones = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
                    var microphone = microphones.FirstOrDefault(mic => mic.Id == _selectedMicId);
                    if (microphone != null)
                        microphoneName = microphone.Name;
                }
                catch (Exception ex)
                {
                    Logger.Warning("دریافت نام میکروفون ناموفق بود: " + ex.Message);
                }

                MicrophoneLabel.Text = "🎙 " + microphoneName;
                SetStatus("آماده ضبط - دفترخانه: " + _settings.GetDisplayNotaryName());
                SetConnectionStatus("متصل ✔", Brushes.Green);
                ShowTrialStatus();
                UpdateStartButtonState();
                Logger.Info("دوربین آماده است: " + camera.Name);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error("دسترسی به دوربین یا میکروفون رد شد.", ex);
                _isInitialized = false;
                SetStatus("دسترسی به دوربین یا میکروفون رد شد.");
                SetConnectionStatus("دسترسی رد شد", Brushes.Red);
                StartRecordButton.IsEnabled = false;
                MessageBox.Show(
                    "دسترسی به دوربین یا میکروفون مجاز نیست.\n\nلطفاً از مسیر Windows Settings → Privacy & Security، دسترسی Camera و Microphone را فعال کنید.",
                    "عدم دسترسی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در راه\u200Cاندازی دوربین", ex);
                _isInitialized = false;
                SetStatus("خطا در راه\u200Cاندازی دوربین");
                SetConnectionStatus("خطا", Brushes.Red);
                StartRecordButton.IsEnabled = false;
                MessageBox.Show("خطا در راه\u200Cاندازی دوربین:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks the first color frame source. On a dictionary, FirstOrDefault yields a default
        /// pair whose Value is null when nothing matches, which is why the null check follows. The
        /// reader is asked for Bgra8 frames. A start status other than Success is logged but not
        /// thrown, so recording can still proceed without a preview.
        /// </summary>
        private async Task StartPreviewAsync()
        {
            if (_mediaCapture == null)
                return;

            var colorSource = _mediaCapture.FrameSources
                .FirstOrDefault(source => source.Value.Info.SourceKind == MediaFrameSourceKind.Color)
                .Value;

            if (colorSource == null)
            {
                Logger.Warning("منبع تصویر رنگی برای پیش\u200Cنمایش یافت نشد.");
                return;
            }

            _frameReader = await _mediaCapture.CreateFrameReaderAsync(colorSource, MediaEncodingSubtypes.Bgra8);
            _frameReader.FrameArrived += FrameReader_FrameArrived;

            var startStatus = await _frameReader.StartAsync();
            if (startStatus != MediaFrameReaderStartStatus.Success)
                Logger.Warning($"شروع پیش\u200Cنمایش ناموفق بود: {startStatus}");
        }

        /// <summary>
        /// Runs on a capture thread, not the UI thread. It takes the latest frame (which may be
        /// null) and converts to premultiplied Bgra8 when the frame differs. It copies the pixels
        /// into a managed array so the frame and any converted bitmap can be freed at once, then
        /// posts the array to the dispatcher at Render priority. Example: a 1280x720 frame gives a
        /// 3,686,400-byte array. Errors are logged per frame and never stop the reader.
        /// </summary>
        private void FrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            try
            {
                using var frame = sender.TryAcquireLatestFrame();
                var softwareBitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
                if (softwareBitmap == null)
                    return;

                var bitmap = softwareBitmap;
                var converted = false;
                try
                {
                    if (softwareBitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
                        softwareBitmap.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
                    {
                        bitmap = SoftwareBitmap.Convert(softwareBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                        converted = true;
                    }

                    var width = bitmap.PixelWidth;
                    var height = bitmap.PixelHeight;
                    var pixels = new byte[width * height * 4];
                    bitmap.CopyToBuffer(pixels.AsBuffer());

                    // The closure captures only the copied array and its size, never the frame, so
                    // it stays valid after the using block disposes the frame.
                    Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                    {
                        try
                        {
                            // Skips frames that arrive while the window is closing or unloaded,
                            // when ReleaseCameraAsync may already have cleared the image source.
                            if (_isClosingOperation || !IsLoaded)
                                return;

                            // A new bitmap is needed only when the size changes, for example after
                            // switching cameras.
                            if (_previewBitmap == null || _previewBitmap.PixelWidth != width || _previewBitmap.PixelHeight != height)
                            {
                                _previewBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                                PreviewImage.Source = _previewBitmap;
                            }

                            _previewBitmap.Lock();
                            try
                            {
                                // The stride is four bytes per pixel times the width, matching the
                                // Bgra8 buffer filled above.
                                _previewBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
                            }
                            finally
                            {
                                _previewBitmap.Unlock();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning("خطا در به\u200Cروزرسانی تصویر پیش\u200Cنمایش: " + ex.Message);
                        }
                    }));
                }
                finally
                {
                    // Only the converted copy is disposed here; the original bitmap belongs to the
                    // frame, which the using declaration disposes.
                    if (converted)
                        bitmap.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("خطا در دریافت فریم دوربین: " + ex.Message);
            }
        }

        private bool IsLicensed()
        {
            return _settings.IsActivated();
        }

        /// <summary>
        /// A licensed install may always record. Otherwise the persisted trial counter must be
        /// valid, and AppSettings.IsTrialExpired must report quota left for the current
        /// RecordCount.
        /// </summary>
        private bool CanStartRecording()
        {
            if (IsLicensed())
                return true;

            if (!_settings.TrialCounterValid)
            {
                Logger.Error("شمارنده آزمایشی معتبر نیست؛ ضبط نسخه رایگان مسدود شد.", null);
                return false;
            }

            return !AppSettings.IsTrialExpired(_settings.RecordCount);
        }

        /// <summary>
        /// Enables Start only when the camera is initialized, nothing is recording and
        /// CanStartRecording allows it. For an unlicensed install with an invalid or exhausted
        /// counter it also reveals the purchase link. This method never hides the link;
        /// ShowTrialStatus does that.
        /// </summary>
        private void UpdateStartButtonState()
        {
            if (StartRecordButton == null)
                return;

            var canStart = _isInitialized && !_isRecording && CanStartRecording();
            StartRecordButton.IsEnabled = canStart;

            if (!IsLicensed())
            {
                if (!_settings.TrialCounterValid || AppSettings.IsTrialExpired(_settings.RecordCount))
                    PurchaseLinkStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sets the status text and the purchase link from the license and trial state. Remaining
        /// uses are max(0, 30 - RecordCount): a count of 27 shows 3 left, while 30 or more, for
        /// example 35, gives 0 and takes the expired branch, which disables Start directly.
        /// </summary>
        private void ShowTrialStatus()
        {
            if (IsLicensed())
            {
                PurchaseLinkStatus.Visibility = Visibility.Collapsed;
                SetStatus("نسخه فعال - بدون محدودیت");
                UpdateStartButtonState();
                return;
            }

            if (!_settings.TrialCounterValid)
            {
                SetStatus("⚠\uFE0F شمارنده نسخه آزمایشی معتبر نیست؛ برای ادامه استفاده لایسنس تهیه کنید.");
                PurchaseLinkStatus.Visibility = Visibility.Visible;
                PurchaseLinkStatus.Text = "🛒 بررسی و خرید لایسنس";
                StartRecordButton.IsEnabled = false;
                return;
            }

            var remaining = Math.Max(0, 30 - _settings.RecordCount);
            if (remaining == 0)
            {
                SetStatus("نسخه آزمایشی به پایان رسیده است. لطفاً لایسنس تهیه کنید.");
                PurchaseLinkStatus.Visibility = Visibility.Visible;
                PurchaseLinkStatus.Text = "🛒 خرید لایسنس از license-shop.example";
                StartRecordButton.IsEnabled = false;
                return;
            }

            SetStatus($"نسخه آزمایشی: {remaining} ضبط از {30} باقی مانده است.");
            PurchaseLinkStatus.Visibility = Visibility.Collapsed;
            UpdateStartButtonState();
        }

        /// <summary>
        /// Counts one trial use after a finalized, valid recording. Licensed installs, an invalid
        /// counter and a counter already at 30 or more are left unchanged. After saving, the
        /// settings are reloaded so the in-memory copy, including TrialCounterValid, is exactly
        /// what Load produces from the stored data, and the status and start button are refreshed
        /// from it.
        /// </summary>
        private void RecordCompletedSuccessfully()
        {
            if (IsLicensed())
            {
                Logger.Info("ضبط نسخه دارای لایسنس انجام شد؛ شمارنده آزمایشی تغییر نکرد.");
                return;
            }

            if (!_settings.TrialCounterValid)
            {
                Logger.Error("شمارنده نامعتبر است؛ امکان افزایش شمارنده وجود ندارد.", null);
                return;
            }

            if (_settings.RecordCount >= 30)
            {
                Logger.Warning("سقف ضبط رایگان قبلاً تکمیل شده است.");
                return;
            }

            _settings.RecordCount++;
            _settings.Save();
            Logger.Info($"یک ضبط موفق ثبت شد. شمارنده جدید: {_settings.RecordCount}");

            _settings = AppSettings.Load();
            ShowTrialStatus();
            UpdateStartButtonState();
        }

        /// <summary>
        /// Failed is raised off the UI thread, so the handling is posted to the dispatcher. Start
        /// is disabled only when nothing is recording; during a recording Stop stays available so
        /// the user can still try to finalize the file.
        /// </summary>
        private void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Logger.Error("خطای دوربین: " + errorEventArgs.Message, null);
                SetStatus("خطای دوربین: " + errorEventArgs.Message);
                SetConnectionStatus("خطای دوربین", Brushes.Red);

                if (!_isRecording)
                    StartRecordButton.IsEnabled = false;

                MessageBox.Show("دوربین دچار خطا شد.\nلطفاً اتصال دوربین را بررسی کنید.", "خطای دوربین", MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        /// <summary>
        /// Returns 0 when the path has no root (a relative path, for example), the drive is not
        /// ready, or DriveInfo throws. CheckFreeSpace treats 0 as too little, while UpdateFreeSpace
        /// shows it as unknown.
        /// </summary>
        private long GetFreeSpace(string path)
        {
            try
            {
                var root = Path.GetPathRoot(path);
                if (string.IsNullOrWhiteSpace(root))
                    return 0;

                var drive = new DriveInfo(root);
                if (drive.IsReady)
                    return drive.AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                Logger.Warning("خطا در بررسی فضای خالی: " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// An unset folder counts as a failure. Otherwise free space below MinFreeSpaceBytes shows
        /// a message with both values in MB and blocks the start.
        /// </summary>
        private bool CheckFreeSpace()
        {
            if (string.IsNullOrWhiteSpace(_currentVideoFolder))
                return false;

            var freeSpace = GetFreeSpace(_currentVideoFolder);
            if (freeSpace < MinFreeSpaceBytes)
            {
                Logger.Warning($"فضای خالی ناکافی: {freeSpace / 1024 / 1024} MB");
                MessageBox.Show(
                    "فضای خالی کافی نیست.\n\nحداقل فضای موردنیاز: " +
                    $"{MinFreeSpaceBytes / 1024 / 1024} مگابایت\n" +
                    $"فضای موجود: {freeSpace / 1024 / 1024} مگابایت",
                    "فضای ناکافی",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gate order: camera ready, trial or license (after reloading settings), free space, then
        /// ValidateSettingsBeforeRecord, which may open the settings dialog and change the folder
        /// or name. Settings are reloaded and the trial re-checked before NationalIdWindow asks for
        /// the document data; cancelling that dialog records nothing. Streaming is used only when
        /// it is enabled and the install is licensed; every other case uses the normal path. Being
        /// async void, the handler reports unexpected exceptions itself.
        /// </summary>
        private async void StartRecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording)
                return;

            Logger.Info("کاربر درخواست شروع ضبط کرد.");

            if (!_isInitialized || _mediaCapture == null)
            {
                MessageBox.Show("دوربین آماده نیست. ابتدا اتصال دوربین را بررسی کنید.", "دوربین آماده نیست", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _settings = AppSettings.Load();

            if (!CanStartRecording())
            {
                // Separates a counter that failed validation, which gets a warning only, from an
                // exhausted quota, which offers to open the purchase page.
                if (!_settings.TrialCounterValid && !IsLicensed())
                {
                    MessageBox.Show(
                        "اطلاعات شمارنده نسخه آزمایشی معتبر نیست.\n\nبرای جلوگیری از ثبت ضبط\u200Cهای غیرمجاز، امکان ضبط نسخه رایگان غیرفعال شده است.\nبرای ادامه استفاده، لایسنس تهیه کنید.",
                        "اعتبارسنجی نسخه آزمایشی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else if (MessageBox.Show(
                             "سهمیه ۳۰ ضبط نسخه آزمایشی شما به پایان رسیده است.\n\nبرای ادامه استفاده باید لایسنس تهیه کنید.\nآیا می\u200Cخواهید سایت خرید باز شود؟",
                             "پایان نسخه آزمایشی",
                             MessageBoxButton.YesNo,
                             MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    OpenPurchaseWebsite();
                }

                ShowTrialStatus();
                return;
            }

            if (!CheckFreeSpace())
                return;

            if (!ValidateSettingsBeforeRecord())
                return;

            // Reloaded again because ValidateSettingsBeforeRecord may have saved new settings
            // through the settings dialog.
            _settings = AppSettings.Load();
            if (!CanStartRecording())
            {
                ShowTrialStatus();
                UpdateStartButtonState();
                return;
            }

            var nationalIdWindow = new NationalIdWindow(_settings) { Owner = this };
            var dialogResult = nationalIdWindow.ShowDialog();
            if (!dialogResult.GetValueOrDefault())
            {
                SetStatus("ضبط لغو شد.");
                Logger.Info("کاربر از وارد کردن اطلاعات سند انصراف داد.");
                return;
            }

            _currentNationalId = nationalIdWindow.NationalId ?? "";
            _currentSubject = nationalIdWindow.Subject ?? "";
            _currentDocumentId = nationalIdWindow.DocumentId ?? "";
            var token = nationalIdWindow.Token ?? "";

            OverlayNationalIdLabel.Text = _currentNationalId;
            // Reset before either path starts; each path sets it only once its recording is
            // running.
            _useStreamingMode = false;

            try
            {
                if (_settings.StreamingMode && IsLicensed())
                {
                    Logger.Info("شروع ضبط با روش Streaming.");
                    await StartStreamingRecordingAsync(token);
                    return;
                }

                Logger.Info("شروع ضبط با روش معمولی.");
                await StartNormalRecordingAsync(token);
            }
            catch (Exception ex)
            {
                Logger.Error("خطای پیش\u200Cبینی\u200Cنشده هنگام شروع ضبط", ex);
                SetStatus("خطا در شروع ضبط.");
                MessageBox.Show("شروع ضبط با خطا مواجه شد:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the base name: the Persian year, month and day with the time as HHmmss (14
        /// digits), then "-" and the national ID, then "-token" and "-documentId" when present.
        /// Every character that is invalid in a file name becomes '_'. Example: ID "1234567890", no
        /// token, document "A/7" gives the 14 digits followed by "-1234567890-A_7".
        /// </summary>
        private static string BuildVideoFileName(DateTime startTime, string nationalId, string token, string documentId)
        {
            var persianCalendar = new PersianCalendar();
            var fileName =
                $"{persianCalendar.GetYear(startTime):0000}{persianCalendar.GetMonth(startTime):00}{persianCalendar.GetDayOfMonth(startTime):00}{startTime:HHmmss}" +
                "-" + nationalId;

            if (!string.IsNullOrWhiteSpace(token))
                fileName = fileName + "-" + token;

            if (!string.IsNullOrWhiteSpace(documentId))
                fileName = fileName + "-" + documentId;

            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidChar, '_');

            return fileName;
        }

        /// <summary>
        /// Tries base.mp4, then base-001.mp4, base-002.mp4 and so on, returning the first path that
        /// does not exist. This only checks existence; the CreateNew open in
        /// StartNormalRecordingAsync is what claims the name.
        /// </summary>
        private static string GetUniqueFilePath(string folder, string baseName)
        {
            var path = Path.Combine(folder, baseName + ".mp4");
            var counter = 1;

            while (File.Exists(path))
            {
                path = Path.Combine(folder, $"{baseName}-{counter:000}.mp4");
                counter++;
            }

            return path;
        }

        /// <summary>
        /// Confirms the folder is writable with a throwaway GUID-named file and falls back to the
        /// temp folder, with a notice, when it is not. It then claims a unique MP4 name, wraps it
        /// as a StorageFile, prepares a low-lag MP4 recording at GetOptimalQuality and starts it.
        /// Recording state is set only after StartAsync succeeds. On any failure it stops and
        /// finishes a prepared recording, deletes the file it created, clears the state and
        /// re-evaluates the Start button.
        /// </summary>
        private async Task StartNormalRecordingAsync(string token)
        {
            string createdFilePath = null;

            try
            {
                if (_mediaCapture == null || !_isInitialized)
                    throw new InvalidOperationException("دوربین آماده ضبط نیست.");

                var folder = _currentVideoFolder ?? GetDefaultVideoFolder();
                Directory.CreateDirectory(folder);

                var writeTestPath = Path.Combine(folder, "notary_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    await File.WriteAllTextAsync(writeTestPath, "test");
                    File.Delete(writeTestPath);
                }
                catch (Exception ex)
                {
                    Logger.Error("پوشه انتخابی قابل نوشتن نیست.", ex);
                    folder = Path.GetTempPath();
                    MessageBox.Show(
                        "امکان ذخیره در پوشه انتخاب\u200Cشده وجود ندارد.\nاز پوشه موقت ویندوز استفاده می\u200Cشود:\n" + folder,
                        "تغییر مسیر ذخیره",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                Directory.CreateDirectory(folder);

                var startTime = DateTime.Now;
                var baseName = BuildVideoFileName(startTime, _currentNationalId, token, _currentDocumentId);
                var fullPath = GetUniqueFilePath(folder, baseName);

                // CreateNew throws if another file took the name since GetUniqueFilePath. It also
                // leaves an empty file on disk, which GetFileFromPathAsync needs because it only
                // opens existing files.
                using (new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                }

                // Set only after this call created the file, so the error path deletes nothing
                // that existed before.
                createdFilePath = fullPath;

                _currentStorageFile = await StorageFile.GetFileFromPathAsync(fullPath);
                var profile = MediaEncodingProfile.CreateMp4(GetOptimalQuality());
                _mediaRecording = await _mediaCapture.PrepareLowLagRecordToStorageFileAsync(profile, _currentStorageFile);
                await _mediaRecording.StartAsync();

                _currentVideoPath = fullPath;
                _recordingStartTime = startTime;
                _isRecording = true;
                _useStreamingMode = false;

                StartRecordButton.IsEnabled = false;
                StopRecordButton.IsEnabled = true;

                SetStatus("📹 در حال ضبط - " + _currentSubject);
                Logger.Info("ضبط معمولی شروع شد: " + fullPath);
                SystemSounds.Beep.Play();
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در شروع ضبط معمولی", ex);
                _isRecording = false;
                _useStreamingMode = false;

                if (_mediaRecording != null)
                {
                    try
                    {
                        // Errors here are ignored so that the cleanup of the partial file and the
                        // state reset below still run.
                        await _mediaRecording.StopAsync();
                        await _mediaRecording.FinishAsync();
                    }
                    catch
                    {
                    }

                    _mediaRecording = null;
                }

                if (!string.IsNullOrWhiteSpace(createdFilePath) && File.Exists(createdFilePath))
                {
                    try
                    {
                        File.Delete(createdFilePath);
                    }
                    catch (Exception deleteEx)
                    {
                        Logger.Warning("حذف فایل ناقص شروع ضبط ممکن نشد: " + deleteEx.Message);
                    }
                }

                _currentVideoPath = null;
                SetStatus("خطا در شروع ضبط.");
                MessageBox.Show("خطا در شروع ضبط معمولی:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStartButtonState();
                StopRecordButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Needs both a camera and a microphone id, which are handed to StreamingRecorder together
        /// with the output path, the national ID and notary name for the overlay, and the quality.
        /// The preview capture is released first because this window holds the camera with
        /// exclusive control. On failure the recorder is stopped and disposed, the user is told,
        /// the camera is reopened and the normal path runs with the same token. That path builds a
        /// new file name from a new start time.
        /// </summary>
        private async Task StartStreamingRecordingAsync(string token)
        {
            var folder = string.IsNullOrWhiteSpace(_currentVideoFolder) ? GetDefaultVideoFolder() : _currentVideoFolder;

            try
            {
                if (string.IsNullOrWhiteSpace(_selectedCameraId) || string.IsNullOrWhiteSpace(_selectedMicId))
                    throw new InvalidOperationException("دوربین یا میکروفون انتخاب\u200Cشده معتبر نیست.");

                Directory.CreateDirectory(folder);

                var startTime = DateTime.Now;
                var baseName = BuildVideoFileName(startTime, _currentNationalId, token, _currentDocumentId);
                var fullPath = GetUniqueFilePath(folder, baseName);

                // ReleaseCameraAsync refuses to run while _isRecording is true; it is still false
                // at this point, so the camera is actually released.
                await ReleaseCameraAsync();

                _streamingRecorder = new StreamingRecorder();
                var started = await _streamingRecorder.StartStreamingAsync(
                    _selectedCameraId,
                    _selectedMicId,
                    fullPath,
                    _currentNationalId,
                    _settings.NotaryName,
                    GetOptimalQuality(),
                    null,
                    default);

                // A false result is turned into an exception so that it takes the same cleanup and
                // fallback route as a thrown error.
                if (!started)
                    throw new InvalidOperationException("FFmpeg نتوانست ضبط Streaming را آغاز کند.");

                _currentVideoPath = fullPath;
                _recordingStartTime = startTime;
                _isRecording = true;
                _useStreamingMode = true;

                StartRecordButton.IsEnabled = false;
                StopRecordButton.IsEnabled = true;

                SetStatus("📹 در حال ضبط Streaming - " + _currentSubject);
                Logger.Info("ضبط Streaming شروع شد: " + fullPath);
                SystemSounds.Beep.Play();
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در شروع ضبط Streaming", ex);

                // A recorder that started part way is stopped only if it reports recording, and it
                // is disposed in any case; errors are logged or ignored so the fallback still
                // runs.
                if (_streamingRecorder != null)
                {
                    try
                    {
                        if (_streamingRecorder.IsRecording)
                            await _streamingRecorder.StopStreamingAsync();
                    }
                    catch (Exception stopEx)
                    {
                        Logger.Warning("خطا در توقف FFmpeg ناقص: " + stopEx.Message);
                    }

                    try
                    {
                        _streamingRecorder.Dispose();
                    }
                    catch
                    {
                    }

                    _streamingRecorder = null;
                }

                _isRecording = false;
                _useStreamingMode = false;
                _currentVideoPath = null;

                MessageBox.Show(
                    "شروع ضبط Streaming ناموفق بود.\n" + ex.Message + "\n\nبرنامه تلاش می\u200Cکند از روش معمولی استفاده کند.",
                    "خطا در Streaming",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // ReleaseCameraAsync cleared _isInitialized, so this really reopens the camera and
                // does not return early.
                await InitializeCameraAsync();

                if (!_isInitialized || _mediaCapture == null)
                {
                    SetStatus("دوربین قابل راه\u200Cاندازی نیست؛ ضبط انجام نشد.");
                    StartRecordButton.IsEnabled = false;
                    StopRecordButton.IsEnabled = false;
                    return;
                }

                await StartNormalRecordingAsync(token);
            }
        }

        /// <summary>
        /// Closes any open progress window first so at most one exists. Show is modeless, so the
        /// awaiting caller keeps running while the window is up.
        /// </summary>
        private void ShowProgressWindow(string title, string message)
        {
            CloseProgressWindow();

            _progressWindow = new ProgressWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            _progressWindow.SetTitle(title);
            _progressWindow.SetMessage(message);
            _progressWindow.CancelRequested += (s, e) => _processingCts?.Cancel();
            _progressWindow.Show();
        }

        /// <summary>
        /// Does nothing when no window is open. An empty message keeps the text that was shown
        /// last.
        /// </summary>
        private void UpdateProgressWindow(int percent, string message = "")
        {
            if (_progressWindow == null)
                return;

            _progressWindow.UpdateProgress(percent);

            if (!string.IsNullOrWhiteSpace(message))
                _progressWindow.SetMessage(message);
        }

        /// <summary>
        /// The field is cleared in finally, so even a Close that throws leaves room for a new
        /// window later.
        /// </summary>
        private void CloseProgressWindow()
        {
            if (_progressWindow == null)
                return;

            try
            {
                _progressWindow.Close();
            }
            catch (Exception ex)
            {
                Logger.Warning("خطا در بستن پنجره پیشرفت: " + ex.Message);
            }
            finally
            {
                _progressWindow = null;
            }
        }

        /// <summary>
        /// Both buttons are disabled at once so neither a click nor the shortcut can re-enter
        /// during the awaits. The path and mode are read before anything is stopped. Streaming: the
        /// recorder's stop result becomes finalized and the camera is reopened for the preview.
        /// Normal: stop and finish always count as finalized, followed by optional stamping. A
        /// trial use is counted only when the file is both finalized and at least 1024 bytes; the
        /// messages separate an invalid file, an unconfirmed finalization and success. The finally
        /// block always clears the recording flags and re-evaluates Start.
        /// </summary>
        private async void StopRecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isRecording)
                return;

            StopRecordButton.IsEnabled = false;
            StartRecordButton.IsEnabled = false;

            _processingCts?.Dispose();
            _processingCts = new CancellationTokenSource();

            // Streaming also requires a live recorder instance. Without one, the normal branch
            // runs and throws when no _mediaRecording exists, which ends in the catch.
            var wasStreaming = _useStreamingMode && _streamingRecorder != null;
            var finalized = false;
            var videoPath = _currentVideoPath;

            try
            {
                Logger.Info($"درخواست توقف ضبط. Streaming={wasStreaming}");

                if (wasStreaming)
                {
                    // A false result does not stop the flow. The file is still checked and kept,
                    // and the user is warned to inspect it.
                    finalized = await _streamingRecorder.StopStreamingAsync();

                    try
                    {
                        _streamingRecorder.Dispose();
                    }
                    finally
                    {
                        _streamingRecorder = null;
                    }

                    _isRecording = false;
                    _useStreamingMode = false;

                    if (!finalized)
                        Logger.Error("پایان\u200Cبندی موفق FFmpeg تأیید نشد.", null);

                    // Brings back the preview capture that StartStreamingRecordingAsync released.
                    await InitializeCameraAsync();
                }
                else
                {
                    if (_mediaRecording == null)
                        throw new InvalidOperationException("ضبط معمولی فعال پیدا نشد.");

                    await _mediaRecording.StopAsync();
                    await _mediaRecording.FinishAsync();
                    _mediaRecording = null;

                    _isRecording = false;
                    _useStreamingMode = false;
                    finalized = true;

                    // Stamping runs only when processing is enabled and the recorded file exists;
                    // it rewrites the file or leaves the original in place.
                    if (!_settings.SkipVideoProcessing && !string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
                    {
                        await ProcessVideoAsync();
                    }
                    else if (_settings.SkipVideoProcessing)
                    {
                        Logger.Info("پردازش ویدئو طبق تنظیمات غیرفعال است.");
                    }
                }

                // Checked after any stamping, so the size test applies to the file finally on
                // disk.
                var isValid = IsValidVideoFile(videoPath);
                if (finalized & isValid)
                    RecordCompletedSuccessfully();

                RefreshFilesList(null);
                UpdateFreeSpace();
                OverlayNationalIdLabel.Text = "";
                SystemSounds.Asterisk.Play();

                if (!isValid)
                {
                    SetStatus("❌ فایل ضبط\u200Cشده معتبر نیست.");
                    MessageBox.Show(
                        "فایل ضبط\u200Cشده ایجاد نشده یا حجم آن معتبر نیست.\n\nمسیر: " + (videoPath ?? "نامشخص"),
                        "خطا در ذخیره فایل",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else if (!finalized)
                {
                    SetStatus("⚠\uFE0F پایان\u200Cبندی صحیح فایل تأیید نشد.");
                    MessageBox.Show(
                        "فایل خروجی ایجاد شده است، اما پایان\u200Cبندی صحیح ضبط تأیید نشد.\nپیش از استفاده رسمی، فایل را باز و تصویر و صدای آن را بررسی کنید.\n\nفایل: " + Path.GetFileName(videoPath),
                        "هشدار ذخیره\u200Cسازی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    // Integer MB: 157,286,400 bytes gives 150 MB, and a file under 1 MB shows 0.
                    var fileSize = new FileInfo(videoPath).Length;
                    var message = wasStreaming ? "ویدئو با Streaming ذخیره شد." : "ویدئو با موفقیت ذخیره شد.";
                    SetStatus("✅ " + message + " " + Path.GetFileName(videoPath));
                    MessageBox.Show(
                        message +
                        "\n\nنام فایل: " + Path.GetFileName(videoPath) +
                        "\nمسیر: " + Path.GetDirectoryName(videoPath) + "\n" +
                        $"حجم: {fileSize / 1024 / 1024} MB",
                        "ضبط کامل شد",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در پایان ضبط", ex);
                SetStatus("خطا در پایان ضبط.");
                MessageBox.Show(
                    "خطا در پایان ضبط:\n" + ex.Message + "\n\nفایل خروجی را حذف نکنید؛ ابتدا سلامت آن را بررسی کنید.",
                    "خطا",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _isRecording = false;
                _useStreamingMode = false;
                _processingCts?.Dispose();
                _processingCts = null;
                StopRecordButton.IsEnabled = false;
                // Start becomes enabled again from the freshly evaluated license, trial and camera
                // state, not from the state before recording.
                ShowTrialStatus();
                UpdateStartButtonState();
            }
        }

        /// <summary>
        /// A null or missing path is invalid, and so is a file under 1024 bytes, such as an
        /// 800-byte stub left by a failed finalization. Any I/O exception also counts as invalid
        /// rather than escaping to the stop or close handlers.
        /// </summary>
        private static bool IsValidVideoFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;

                return new FileInfo(path).Length >= 1024;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stamps the current recording through VideoStamper with the national ID, notary name,
        /// start time, activation state and compression setting. Progress is reported to the
        /// progress window. A false result, a cancellation or an exception all leave the original
        /// file in place and only change the status and message shown. The progress window is
        /// closed in every case.
        /// </summary>
        private async Task ProcessVideoAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentVideoPath) || !File.Exists(_currentVideoPath))
            {
                Logger.Warning("فایل برای پردازش ویدئو وجود ندارد.");
                return;
            }

            try
            {
                ShowProgressWindow("⏳ پردازش ویدئو", "در حال حک اطلاعات روی ویدئو...");

                // Progress<int> is created on the UI thread, so its callbacks are posted back
                // there and may safely touch the progress window.
                var progress = new Progress<int>(percent =>
                    UpdateProgressWindow(percent, $"پردازش ویدئو... {percent}%"));

                var stamped = await VideoStamper.StampTextAsync(
                    _currentVideoPath,
                    _currentNationalId,
                    _settings.NotaryName,
                    _recordingStartTime,
                    _settings.IsActivated(),
                    _settings.MaxCompression,
                    progress,
                    _processingCts?.Token ?? CancellationToken.None);

                if (stamped)
                {
                    Logger.Info("ویدئو با موفقیت پردازش شد.");
                    SetStatus("✅ ویدئو با حک اطلاعات ذخیره شد.");
                    return;
                }

                Logger.Warning("پردازش ویدئو موفق نبود؛ فایل اصلی حفظ شد.");
                SetStatus("⚠\uFE0F ضبط ذخیره شد اما حک اطلاعات ناموفق بود.");
            }
            catch (OperationCanceledException)
            {
                Logger.Warning("پردازش ویدئو لغو شد.");
                SetStatus("⚠\uFE0F پردازش لغو شد؛ فایل ضبط اصلی حفظ شده است.");
                MessageBox.Show("پردازش ویدئو لغو شد.\nفایل ضبط اصلی حفظ شده است.", "پردازش لغو شد", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در پردازش ویدئو", ex);
                SetStatus("⚠\uFE0F خطا در حک اطلاعات؛ فایل اصلی حفظ شد.");
                MessageBox.Show(
                    "پردازش ویدئو با خطا مواجه شد:\n" + ex.Message + "\n\nفایل اصلی ضبط\u200Cشده حفظ شده است.",
                    "خطا در پردازش",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                CloseProgressWindow();
            }
        }

        /// <summary>
        /// Shows whether recordings will be stamped after stopping: orange when processing is
        /// skipped, green when it is on.
        /// </summary>
        private void UpdateProcessingStatus()
        {
            try
            {
                if (ProcessingStatusLabel == null)
                    return;

                if (_settings.SkipVideoProcessing)
                {
                    ProcessingStatusLabel.Text = "⏩ پردازش: غیرفعال";
                    ProcessingStatusLabel.Foreground = Brushes.Orange;
                    ProcessingStatusLabel.ToolTip = "ویدئوها بدون حک متن ذخیره می\u200Cشوند";
                }
                else
                {
                    ProcessingStatusLabel.Text = "⚡ پردازش: فعال";
                    ProcessingStatusLabel.Foreground = Brushes.Green;
                    ProcessingStatusLabel.ToolTip = "ویدئوها پس از ضبط پردازش می\u200Cشوند";
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در به\u200Cروزرسانی وضعیت پردازش", ex);
            }
        }

        /// <summary>
        /// Marshals to the UI thread synchronously with Invoke when called from elsewhere, then
        /// shows or hides the progress overlay inside the preview area.
        /// </summary>
        private void ShowProgress(bool show)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowProgress(show));
                return;
            }

            ProgressGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Same marshaling as ShowProgress. The percent is clamped to the bar's 0-100 range first,
        /// so 130 shows 100 and -5 shows 0. A non-empty status is also written to the status bar.
        /// </summary>
        private void UpdateProgress(int percent, string status = "")
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(percent, status));
                return;
            }

            percent = Math.Clamp(percent, 0, 100);
            ProcessingProgressBar.Value = percent;
            ProgressText.Text = $"{percent}%";

            if (!string.IsNullOrWhiteSpace(status))
                SetStatus(status);
        }

        /// <summary>
        /// Reloads settings and, when no notary name is set, offers the settings dialog; declining
        /// or cancelling aborts the start. It then resolves and creates the save folder, saves it
        /// back and points _currentVideoFolder at it. Free space is checked again on that folder,
        /// which may differ from the one CheckFreeSpace tested earlier. Any failure shows a message
        /// and returns false, so recording never starts on a half-validated setup.
        /// </summary>
        private bool ValidateSettingsBeforeRecord()
        {
            try
            {
                _settings = AppSettings.Load();

                if (string.IsNullOrWhiteSpace(_settings.NotaryName))
                {
                    if (MessageBox.Show(
                            "نام دفترخانه تعریف نشده است.\nآیا می\u200Cخواهید وارد تنظیمات شوید؟",
                            "تنظیمات ناقص",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return false;
                    }

                    var settingsWindow = new SettingsWindow(_settings) { Owner = this };
                    if (!settingsWindow.ShowDialog().GetValueOrDefault())
                        return false;

                    // The dialog's result is replaced at once by a fresh Load, so the values used
                    // from here on are those held in persisted storage.
                    _settings = settingsWindow.Settings;
                    _settings = AppSettings.Load();
                    ApplySettingsToUi();
                    UpdateProcessingStatus();
                    UpdateQualityStatus();
                }

                var folder = _settings.VideoFolder ?? "";
                if (string.IsNullOrWhiteSpace(folder))
                    folder = GetDefaultVideoFolder();

                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    Logger.Error("ایجاد پوشه ذخیره ناموفق بود.", ex);
                    MessageBox.Show("امکان ایجاد پوشه ذخیره وجود ندارد.\n" + ex.Message, "خطای پوشه ذخیره", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                _settings.VideoFolder = folder;
                _currentVideoFolder = folder;
                PathLabel.Text = folder;
                _settings.Save();

                var freeSpace = GetFreeSpace(folder);
                if (freeSpace < MinFreeSpaceBytes)
                {
                    MessageBox.Show(
                        "فضای خالی درایو برای ضبط کافی نیست.\n\n" +
                        $"فضای موجود: {freeSpace / 1024 / 1024} MB\n" +
                        $"حداقل موردنیاز: {MinFreeSpaceBytes / 1024 / 1024} MB",
                        "فضای ناکافی",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در اعتبارسنجی تنظیمات", ex);
                MessageBox.Show("خطا در بررسی تنظیمات:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes directly when already on the UI thread; otherwise it posts asynchronously, so
        /// callers on other threads never block.
        /// </summary>
        private void SetStatus(string text)
        {
            if (Dispatcher.CheckAccess())
            {
                StatusText.Text = text;
                return;
            }

            Dispatcher.BeginInvoke(new Action(() => StatusText.Text = text));
        }

        private void SetConnectionStatus(string text, Brush color)
        {
            if (Dispatcher.CheckAccess())
            {
                ConnectionStatusLabel.Text = text;
                ConnectionStatusLabel.Foreground = color;
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                ConnectionStatusLabel.Text = text;
                ConnectionStatusLabel.Foreground = color;
            }));
        }

        /// <summary>
        /// Opens the purchase page in the default browser through the shell; a failure is logged
        /// and shown, never thrown.
        /// </summary>
        private void OpenPurchaseWebsite()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.license-shop.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در باز کردن سایت خرید", ex);
                MessageBox.Show("خطا در باز کردن سایت:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PurchaseLinkStatus_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OpenPurchaseWebsite();
        }

        /// <summary>
        /// Opens Assets\Eblag.pdf next to the executable with the default viewer, and warns with
        /// the full path when the file is missing.
        /// </summary>
        private void EblagButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pdfPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Eblag.pdf");
                if (!File.Exists(pdfPath))
                {
                    MessageBox.Show("فایل ابلاغیه سازمان در مسیر زیر یافت نشد:\n" + pdfPath, "فایل یافت نشد", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Process.Start(new ProcessStartInfo { FileName = pdfPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در باز کردن ابلاغیه", ex);
                MessageBox.Show("خطا در باز کردن ابلاغیه:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Refused while recording. After the dialog is accepted, the chosen ids and quality go to
        /// the fields and the settings, which are saved immediately. Saying Yes to the restart
        /// question reuses RefreshButton_Click; it is async void, so this handler continues without
        /// waiting for the camera to reopen.
        /// </summary>
        private void DeviceSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording)
            {
                MessageBox.Show("هنگام ضبط امکان تغییر تنظیمات دستگاه وجود ندارد.", "ضبط فعال است", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var deviceWindow = new DeviceSettingsWindow(_settings) { Owner = this };
                if (!deviceWindow.ShowDialog().GetValueOrDefault())
                    return;

                _selectedCameraId = deviceWindow.SelectedCameraId;
                _selectedMicId = deviceWindow.SelectedMicId;
                _selectedQuality = deviceWindow.SelectedQuality;

                _settings.SelectedCameraId = _selectedCameraId;
                _settings.SelectedMicId = _selectedMicId;
                _settings.SelectedQuality = AppSettings.QualityToString(_selectedQuality);
                _settings.Save();

                UpdateQualityStatus();

                if (MessageBox.Show(
                        "تنظیمات دستگاه ذخیره شد.\nآیا می\u200Cخواهید دوربین مجدداً راه\u200Cاندازی شود؟",
                        "تنظیمات ذخیره شد",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    RefreshButton_Click(this, new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در تنظیمات دستگاه", ex);
                MessageBox.Show("خطا در تنظیمات دستگاه:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Release before initialize is required because InitializeCameraAsync returns early while
        /// a capture is open. The file list and free space are refreshed too, since the folder may
        /// have changed with the settings.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording)
            {
                MessageBox.Show("در زمان ضبط امکان بازخوانی دوربین وجود ندارد.", "ضبط فعال است", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                SetStatus("در حال بازخوانی دوربین...");
                await ReleaseCameraAsync();
                await InitializeCameraAsync();
                RefreshFilesList(null);
                UpdateFreeSpace();
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در بازخوانی دوربین", ex);
            }
        }

        /// <summary>
        /// isFirstSetup is computed from the settings before the dialog, so it reflects whether the
        /// folder or name was missing beforehand. After acceptance the folder is resolved and
        /// saved, settings are reloaded and every dependent field and label is refreshed. On first
        /// setup the user may restart: the clock stops, the camera is released, a new process is
        /// launched and the allow flag lets Close pass the Closing handler without a prompt. A
        /// failed launch leaves this window running.
        /// </summary>
        private async void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording)
            {
                MessageBox.Show("برای تغییر تنظیمات ابتدا ضبط را متوقف کنید.", "ضبط فعال است", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var isFirstSetup = string.IsNullOrWhiteSpace(_settings.VideoFolder) || string.IsNullOrWhiteSpace(_settings.NotaryName);

            var settingsWindow = new SettingsWindow(_settings)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (!settingsWindow.ShowDialog().GetValueOrDefault())
                return;

            try
            {
                _settings = settingsWindow.Settings;

                var folder = _settings.VideoFolder ?? "";
                if (string.IsNullOrWhiteSpace(folder))
                    folder = GetDefaultVideoFolder();

                Directory.CreateDirectory(folder);
                _settings.VideoFolder = folder;
                _settings.Save();

                _settings = AppSettings.Load();
                _currentVideoFolder = _settings.VideoFolder;
                await LoadDeviceSettingsAsync();

                ApplySettingsToUi();
                RefreshFilesList(null);
                UpdateFreeSpace();
                UpdateProcessingStatus();
                UpdateQualityStatus();
                ShowTrialStatus();
                UpdateStartButtonState();

                var message = "تنظیمات با موفقیت ذخیره شد.\n\nپوشه ذخیره:\n" + _currentVideoFolder;
                if (_settings.StreamingMode)
                    message += "\n\nحالت Streaming فعال است.";

                if (isFirstSetup && MessageBox.Show(
                        message + "\n\nبرای اعمال کامل تنظیمات اولیه، برنامه باید مجدداً راه\u200Cاندازی شود.\nآیا اکنون برنامه راه\u200Cاندازی مجدد شود؟",
                        "تنظیمات ذخیره شد",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _clockTimer?.Stop();
                    await ReleaseCameraAsync();

                    try
                    {
                        // Environment.ProcessPath can be null, so the main module's file name is
                        // used instead.
                        var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule.FileName;
                        Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                        _allowCloseAfterRecordingStop = true;
                        Close();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("خطا در راه\u200Cاندازی مجدد برنامه", ex);
                        MessageBox.Show("راه\u200Cاندازی مجدد ناموفق بود:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show(message, "تنظیمات ذخیره شد", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                SetStatus("تنظیمات ذخیره شد - " + _settings.GetDisplayNotaryName());
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در ذخیره تنظیمات", ex);
                MessageBox.Show("خطا در ذخیره تنظیمات:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new HelpWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در باز کردن راهنما", ex);
                MessageBox.Show("خطا در باز کردن راهنما:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Recreates a missing folder before asking the shell to open it, so the click always opens
        /// a real directory.
        /// </summary>
        private void PathLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_currentVideoFolder))
                    return;

                if (!Directory.Exists(_currentVideoFolder))
                    Directory.CreateDirectory(_currentVideoFolder);

                Process.Start(new ProcessStartInfo { FileName = _currentVideoFolder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در باز کردن پوشه ذخیره", ex);
                MessageBox.Show("خطا در باز کردن پوشه:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Re-filters the list on every keystroke; an empty box lists all files again.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshFilesList(SearchTextBox.Text);
        }

        private void FilesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FilesListBox.SelectedItem is string fileName)
                OpenVideoFile(fileName);
        }

        private void FileOpen_Click(object sender, RoutedEventArgs e)
        {
            if (FilesListBox.SelectedItem is string fileName)
                OpenVideoFile(fileName);
        }

        /// <summary>
        /// Copies the full path built from the current folder and the selected name; nothing
        /// happens without a selection or a folder.
        /// </summary>
        private void FileCopyPath_Click(object sender, RoutedEventArgs e)
        {
            var fileName = FilesListBox.SelectedItem as string;
            if (fileName == null || string.IsNullOrWhiteSpace(_currentVideoFolder))
                return;

            try
            {
                var fullPath = Path.Combine(_currentVideoFolder, fileName);
                Clipboard.SetText(fullPath);
                SetStatus("مسیر فایل کپی شد.");
                Logger.Info("مسیر فایل کپی شد: " + fullPath);
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در کپی مسیر فایل", ex);
                MessageBox.Show("خطا در کپی مسیر:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A SaveFileDialog stands in for a folder picker. The user picks a location with a
        /// placeholder name, only the directory part of the result is used and nothing is written
        /// at the dialog path. The file keeps its name in the target folder. An existing target is
        /// overwritten only after confirmation; otherwise File.Copy runs without overwrite and
        /// throws if a file appears there meanwhile.
        /// </summary>
        private void FileCopy_Click(object sender, RoutedEventArgs e)
        {
            var fileName = FilesListBox.SelectedItem as string;
            if (fileName == null || string.IsNullOrWhiteSpace(_currentVideoFolder))
                return;

            try
            {
                var dialog = new SaveFileDialog
                {
                    Title = "پوشه مقصد را انتخاب کنید",
                    Filter = "فایل موقت|*.tmp",
                    FileName = "select_folder.tmp",
                    AddExtension = false,
                    CheckFileExists = false,
                    CheckPathExists = true,
                    ValidateNames = false
                };

                if (!dialog.ShowDialog().GetValueOrDefault())
                    return;

                var targetFolder = Path.GetDirectoryName(dialog.FileName);
                if (string.IsNullOrWhiteSpace(targetFolder))
                    return;

                var sourcePath = Path.Combine(_currentVideoFolder, fileName);
                var targetPath = Path.Combine(targetFolder, fileName);

                if (!File.Exists(sourcePath))
                {
                    MessageBox.Show("فایل منبع وجود ندارد.", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var overwrite = false;
                if (File.Exists(targetPath))
                {
                    if (MessageBox.Show(
                            "فایل در پوشه مقصد وجود دارد.\nآیا جایگزین شود؟",
                            "فایل موجود است",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    overwrite = true;
                }

                File.Copy(sourcePath, targetPath, overwrite);
                Logger.Info("فایل کپی شد: " + targetPath);
                MessageBox.Show("فایل با موفقیت کپی شد.\n\n" + targetPath, "کپی فایل", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در کپی فایل", ex);
                MessageBox.Show("خطا در کپی فایل:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The confirmation defaults to No. A file that has already vanished counts as deleted, and
        /// the list and free space are refreshed with the current filter kept.
        /// </summary>
        private void FileDelete_Click(object sender, RoutedEventArgs e)
        {
            var fileName = FilesListBox.SelectedItem as string;
            if (fileName == null || string.IsNullOrWhiteSpace(_currentVideoFolder))
                return;

            var fullPath = Path.Combine(_currentVideoFolder, fileName);

            if (MessageBox.Show(
                    "آیا از حذف فایل «" + fileName + "» مطمئن هستید؟\n\nاین عملیات قابل بازگشت نیست.",
                    "تأیید حذف",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                if (File.Exists(fullPath))
                    File.Delete(fullPath);

                SetStatus("فایل حذف شد.");
                Logger.Info("فایل حذف شد: " + fullPath);
                RefreshFilesList(SearchTextBox.Text);
                UpdateFreeSpace();
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در حذف فایل", ex);
                MessageBox.Show("خطا در حذف فایل:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A file that no longer exists triggers a list refresh so the stale entry disappears; an
        /// existing one opens in the default player through the shell.
        /// </summary>
        private void OpenVideoFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(_currentVideoFolder) || string.IsNullOrWhiteSpace(fileName))
                return;

            try
            {
                var fullPath = Path.Combine(_currentVideoFolder, fileName);
                if (!File.Exists(fullPath))
                {
                    MessageBox.Show("فایل وجود ندارد یا جابه\u200Cجا شده است.", "فایل یافت نشد", MessageBoxButton.OK, MessageBoxImage.Warning);
                    RefreshFilesList(SearchTextBox.Text);
                    return;
                }

                Process.Start(new ProcessStartInfo { FileName = fullPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در باز کردن ویدئو", ex);
                MessageBox.Show("خطا در باز کردن ویدئو:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The list is cleared first, so it is empty after an early return or an error. A missing
        /// folder is recreated. Only top-level MP4 files are listed, filtered by a case-insensitive
        /// substring and sorted by name in descending order. Names built by BuildVideoFileName
        /// start with the Persian date and time, so those appear newest first. Example: filter
        /// "1234" keeps every name containing that text.
        /// </summary>
        private void RefreshFilesList(string filter = null)
        {
            try
            {
                FilesListBox.Items.Clear();

                if (string.IsNullOrWhiteSpace(_currentVideoFolder))
                    return;

                if (!Directory.Exists(_currentVideoFolder))
                    Directory.CreateDirectory(_currentVideoFolder);

                var files = Directory.GetFiles(_currentVideoFolder, "*.mp4", SearchOption.TopDirectoryOnly)
                    .Select(path => Path.GetFileName(path))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Where(name => string.IsNullOrWhiteSpace(filter) || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(name => name)
                    .ToList();

                foreach (var name in files)
                {
                    if (!string.IsNullOrWhiteSpace(name))
                        FilesListBox.Items.Add(name);
                }

                Logger.Info($"تعداد فایل\u200Cهای فهرست\u200Cشده: {files.Count}");
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در به\u200Cروزرسانی فهرست فایل\u200Cها", ex);
            }
        }

        /// <summary>
        /// Shows free space in GB with one decimal, for example 53,687,091,200 bytes as 50.0 GB, in
        /// red below MinFreeSpaceBytes. A missing folder, an unknown value or an error shows "-".
        /// </summary>
        private void UpdateFreeSpace()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_currentVideoFolder) || !Directory.Exists(_currentVideoFolder))
                {
                    FreeSpaceLabel.Text = "فضای خالی: -";
                    return;
                }

                var freeSpace = GetFreeSpace(_currentVideoFolder);
                if (freeSpace <= 0)
                {
                    FreeSpaceLabel.Text = "فضای خالی: -";
                    return;
                }

                var freeGb = freeSpace / 1024d / 1024d / 1024d;
                FreeSpaceLabel.Text = $"فضای خالی: {freeGb:F1} GB";
                FreeSpaceLabel.Foreground = freeSpace < MinFreeSpaceBytes ? Brushes.Red : Brushes.Black;
            }
            catch (Exception ex)
            {
                Logger.Warning("خطا در نمایش فضای خالی: " + ex.Message);
                FreeSpaceLabel.Text = "فضای خالی: -";
            }
        }

        /// <summary>
        /// Refused while recording so an active file is never cut off here. Order: unsubscribe and
        /// stop the frame reader so no more frames are queued; stop and finish any leftover
        /// recording; detach Failed and dispose the capture; dispose a streaming recorder only if
        /// it is idle. Each step logs or ignores its own errors so the later steps still run, and
        /// the preview and _isInitialized are always reset at the end.
        /// </summary>
        private async Task ReleaseCameraAsync()
        {
            if (_isRecording)
            {
                Logger.Warning("درخواست آزادسازی دوربین در زمان ضبط فعال رد شد.");
                return;
            }

            if (_frameReader != null)
            {
                try
                {
                    _frameReader.FrameArrived -= FrameReader_FrameArrived;
                    await _frameReader.StopAsync();
                }
                catch (Exception ex)
                {
                    Logger.Warning("خطا در توقف FrameReader: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        _frameReader.Dispose();
                    }
                    catch
                    {
                    }

                    _frameReader = null;
                }
            }

            if (_mediaRecording != null)
            {
                try
                {
                    await _mediaRecording.StopAsync();
                    await _mediaRecording.FinishAsync();
                }
                catch (Exception ex)
                {
                    Logger.Warning("خطا در پایان\u200Cبندی MediaRecording: " + ex.Message);
                }
                finally
                {
                    _mediaRecording = null;
                }
            }

            if (_mediaCapture != null)
            {
                try
                {
                    _mediaCapture.Failed -= MediaCapture_Failed;
                    _mediaCapture.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Warning("خطا در آزادسازی MediaCapture: " + ex.Message);
                }
                finally
                {
                    _mediaCapture = null;
                }
            }

            if (_streamingRecorder != null && !_streamingRecorder.IsRecording)
            {
                try
                {
                    _streamingRecorder.Dispose();
                }
                catch
                {
                }

                _streamingRecorder = null;
            }

            _previewBitmap = null;
            PreviewImage.Source = null;
            _isInitialized = false;
        }

        /// <summary>
        /// e.Cancel must be decided before the first await, because the window acts on it as soon
        /// as the handler returns at that await. An allowed close or a close without a recording
        /// releases the camera and lets the window close. A repeat request during a close is
        /// cancelled. An active recording prompts: Yes keeps the file, No deletes it, Cancel keeps
        /// recording. For Yes and No this close is cancelled, the recording is stopped, and Close
        /// is called again with the allow flag set.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_allowCloseAfterRecordingStop)
            {
                _clockTimer?.Stop();
                _isClosingOperation = true;
                await ReleaseCameraAsync();
                Logger.Info("برنامه در حال بسته\u200Cشدن است.");
                return;
            }

            if (_isClosingOperation)
            {
                e.Cancel = true;
                return;
            }

            if (!_isRecording)
            {
                _clockTimer?.Stop();
                _isClosingOperation = true;
                await ReleaseCameraAsync();
                Logger.Info("برنامه بدون ضبط فعال در حال بسته\u200Cشدن است.");
                return;
            }

            var choice = MessageBox.Show(
                "ضبط در حال انجام است.\n\nبله: ضبط متوقف و فایل ذخیره شود.\nخیر: ضبط متوقف و فایل حذف شود.\nلغو: برنامه باز بماند و ضبط ادامه پیدا کند.",
                "ضبط فعال است",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);

            if (choice == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            // Cancelled now because stopping is asynchronous. The window is closed again by the
            // explicit Close at the end once the file is settled.
            e.Cancel = true;
            _isClosingOperation = true;
            StartRecordButton.IsEnabled = false;
            StopRecordButton.IsEnabled = false;

            var videoPath = _currentVideoPath;
            var wasStreaming = _useStreamingMode && _streamingRecorder != null;
            var finalized = false;

            try
            {
                if (wasStreaming)
                {
                    finalized = await _streamingRecorder.StopStreamingAsync();
                    _streamingRecorder.Dispose();
                    _streamingRecorder = null;
                }
                else if (_mediaRecording != null)
                {
                    await _mediaRecording.StopAsync();
                    await _mediaRecording.FinishAsync();
                    _mediaRecording = null;
                    finalized = true;
                }

                _isRecording = false;
                _useStreamingMode = false;

                // No deletes whatever file exists, finalized or not.
                if (choice == MessageBoxResult.No)
                {
                    if (!string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
                        File.Delete(videoPath);

                    Logger.Info("کاربر هنگام خروج، فایل ضبط را حذف کرد.");
                }
                else
                {
                    // With Yes, a file that is unfinalized or under 1024 bytes is kept and only
                    // flagged, so the user can inspect it after restarting.
                    var isValid = IsValidVideoFile(videoPath);
                    if (!finalized || !isValid)
                    {
                        MessageBox.Show(
                            "پایان\u200Cبندی یا اعتبار فایل تأیید نشد.\nفایل حذف نشده است؛ پس از اجرای مجدد آن را بررسی کنید.",
                            "هشدار ذخیره\u200Cسازی",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else
                    {
                        // Stamping after the fact applies only to normal recordings; streaming
                        // received its overlay values when it started.
                        if (!wasStreaming && !_settings.SkipVideoProcessing)
                        {
                            _processingCts = new CancellationTokenSource();
                            try
                            {
                                await ProcessVideoAsync();
                            }
                            finally
                            {
                                _processingCts?.Dispose();
                                _processingCts = null;
                            }
                        }

                        // Reached only when the file is finalized and valid, so only such
                        // recordings use up trial quota.
                        RecordCompletedSuccessfully();
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the window stays open. The buttons are restored from the current
                // state and _isClosingOperation is cleared so a later close request is not
                // swallowed.
                Logger.Error("خطا هنگام توقف ضبط برای خروج", ex);
                _isClosingOperation = false;
                StartRecordButton.IsEnabled = _isInitialized && CanStartRecording();
                StopRecordButton.IsEnabled = _isRecording;
                MessageBox.Show(
                    "توقف ضبط هنگام خروج با خطا مواجه شد:\n" + ex.Message + "\n\nبرنامه بسته نمی\u200Cشود تا وضعیت فایل را بررسی کنید.",
                    "خطا",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The flag makes the re-entered Closing handler take its first branch: it releases the
            // camera and the window closes.
            _allowCloseAfterRecordingStop = true;
            _isClosingOperation = false;
            Close();
        }

        /// <summary>
        /// Ctrl+F1 and Ctrl+F2 call the button handlers only when the matching button is enabled,
        /// so the shortcuts obey the same gating as the buttons. The key is marked handled even
        /// when the button is disabled.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            if (e.Key == Key.F1)
            {
                if (StartRecordButton.IsEnabled)
                    StartRecordButton_Click(this, new RoutedEventArgs());

                e.Handled = true;
                return;
            }

            if (e.Key == Key.F2)
            {
                if (StopRecordButton.IsEnabled)
                    StopRecordButton_Click(this, new RoutedEventArgs());

                e.Handled = true;
            }
        }

        /// <summary>
        /// Class rather than struct, so it is passed by reference and marshaled in and out. Fields
        /// follow the native structure's order, and the constructor stores its marshaled size in
        /// dwLength, which GlobalMemoryStatusEx requires before filling the rest.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;

            public MEMORYSTATUSEX()
            {
                dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            }
        }
    }
}
