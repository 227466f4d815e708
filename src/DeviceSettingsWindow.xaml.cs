/*
 * Lets the user pick a camera, a microphone and a video quality, starting from the values in an
 * AppSettings object and writing them back on save. When the window loads, capture devices are
 * listed into two lists whose order matches the combo box items, so a combo box index is also a
 * list index. The saved settings are applied only after that listing. The three SelectionChanged
 * handlers keep the public Selected properties and the status lines in step with the combo boxes.
 * The save button copies those properties into the settings, saves them and closes with a true
 * dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Windows.Devices.Enumeration;
using Windows.Media.MediaProperties;

namespace NotaryRecorder;

/// <summary>
/// پنجره تنظیمات دستگاه‌ها (دوربین و میکروفون)
/// </summary>
public partial class DeviceSettingsWindow : Window
{
    /// <summary>
    /// Shared with the caller: the save button writes the chosen values into this same object.
    /// </summary>
    private AppSettings _settings;

    /// <summary>
    /// Stays empty when no camera is listed, because the placeholder item is never selected and the
    /// box is disabled.
    /// </summary>
    public string SelectedCameraId { get; private set; } = "";
    public string SelectedMicId { get; private set; } = "";
    public VideoEncodingQuality SelectedQuality { get; private set; }

    /// <summary>
    /// Filled by LoadDevicesAsync in the same order as the combo box items; the selection handlers
    /// and LoadSavedSettings use that to map an index to a device Id.
    /// </summary>
    private List<DeviceInformation> _cameras = new List<DeviceInformation>();
    private List<DeviceInformation> _microphones = new List<DeviceInformation>();

    public DeviceSettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        Loaded += DeviceSettingsWindow_Loaded;
    }

    private async void DeviceSettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Must finish before LoadSavedSettings, which looks up the saved Ids in the lists this
        // fills.
        await LoadDevicesAsync();
        LoadSavedSettings();
    }

    private async System.Threading.Tasks.Task LoadDevicesAsync()
    {
        try
        {
            // بارگذاری دوربین‌ها
            var cameras = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            _cameras = cameras.ToList();
            
            // Clearing can raise SelectionChanged with index -1, which the handler's range check
            // ignores.
            CameraComboBox.Items.Clear();
            if (_cameras.Count > 0)
            {
                foreach (var camera in _cameras)
                {
                    CameraComboBox.Items.Add(camera.Name);
                }
                // Selecting the first camera also runs CameraComboBox_SelectionChanged, so
                // SelectedCameraId holds the first camera's Id even if no saved camera matches
                // later.
                CameraComboBox.SelectedIndex = 0;
                CameraStatus.Text = $"📷 دوربین: {_cameras[0].Name}";
            }
            else
            {
                // This placeholder has no entry in _cameras, so it stays unselected and the box is
                // disabled.
                CameraComboBox.Items.Add("هیچ دوربینی یافت نشد");
                CameraComboBox.IsEnabled = false;
                CameraStatus.Text = "📷 دوربین: یافت نشد";
            }

            // بارگذاری میکروفون‌ها
            var microphones = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
            _microphones = microphones.ToList();
            
            MicComboBox.Items.Clear();
            if (_microphones.Count > 0)
            {
                foreach (var mic in _microphones)
                {
                    MicComboBox.Items.Add(mic.Name);
                }
                MicComboBox.SelectedIndex = 0;
                MicStatus.Text = $"🎤 میکروفون: {_microphones[0].Name}";
            }
            else
            {
                MicComboBox.Items.Add("هیچ میکروفونی یافت نشد");
                MicComboBox.IsEnabled = false;
                MicStatus.Text = "🎤 میکروفون: یافت نشد";
            }

            Logger.Info($"تعداد دوربین‌ها: {_cameras.Count}, تعداد میکروفون‌ها: {_microphones.Count}");
        }
        catch (Exception ex)
        {
            Logger.Error("خطا در بارگذاری دستگاه‌ها", ex);
            // LoadSavedSettings still runs after this message; a list that was not refilled keeps
            // its earlier contents.
            MessageBox.Show("خطا در بارگذاری دستگاه‌ها:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadSavedSettings()
    {
        try
        {
            // بارگذاری دوربین ذخیره شده
            if (!string.IsNullOrWhiteSpace(_settings.SelectedCameraId))
            {
                // A saved Id that matches no current device leaves the first device selected, as
                // set during loading.
                var index = _cameras.FindIndex(c => c.Id == _settings.SelectedCameraId);
                if (index >= 0)
                {
                    // The handler also fires here unless this index is already selected; the
                    // assignment below sets the Id either way.
                    CameraComboBox.SelectedIndex = index;
                    SelectedCameraId = _settings.SelectedCameraId;
                    CameraStatus.Text = $"📷 دوربین: {_cameras[index].Name}";
                }
            }

            // بارگذاری میکروفون ذخیره شده
            if (!string.IsNullOrWhiteSpace(_settings.SelectedMicId))
            {
                var index = _microphones.FindIndex(m => m.Id == _settings.SelectedMicId);
                if (index >= 0)
                {
                    MicComboBox.SelectedIndex = index;
                    SelectedMicId = _settings.SelectedMicId;
                    MicStatus.Text = $"🎤 میکروفون: {_microphones[index].Name}";
                }
            }

            // بارگذاری کیفیت ذخیره شده
            var qualityString = _settings.SelectedQuality ?? "Auto";
            // Quality is first taken from the stored text. Selecting a different item below runs
            // QualityComboBox_SelectionChanged, which sets it again from that item's Tag.
            SelectedQuality = AppSettings.StringToQuality(qualityString);
            
            // پیدا کردن و انتخاب آیتم مربوطه در ComboBox
            bool itemFound = false;
            foreach (ComboBoxItem item in QualityComboBox.Items)
            {
                // Tags hold the same text as the stored setting, so a stored HD720p selects the
                // 720p item.
                if (item.Tag?.ToString() == qualityString)
                {
                    QualityComboBox.SelectedItem = item;
                    itemFound = true;
                    break;
                }
            }
            
            // اگر آیتم پیدا نشد، Auto را انتخاب می‌کنیم
            if (!itemFound)
            {
                // Unrecognised stored text falls back to the Auto item, and the status line then
                // shows the automatic label, because GetQualityDisplayName maps unknown text the
                // same way.
                foreach (ComboBoxItem item in QualityComboBox.Items)
                {
                    if (item.Tag?.ToString() == "Auto")
                    {
                        QualityComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            
            var qualityDisplayName = GetQualityDisplayName(qualityString);
            QualityStatus.Text = $"⚙️ کیفیت: {qualityDisplayName}";

            Logger.Info($"تنظیمات ذخیره شده بارگذاری شد: Camera={SelectedCameraId}, Mic={SelectedMicId}, Quality={qualityString}");
        }
        catch (Exception ex)
        {
            Logger.Error("خطا در بارگذاری تنظیمات ذخیره شده", ex);
        }
    }

    private string GetQualityDisplayName(string qualityString) =>
        qualityString switch
        {
            "Vga" => "کم (480p)",
            "HD720p" => "متوسط (720p)",
            "HD1080p" => "بالا (1080p)",
            "Uhd2160p" => "فوق‌العاده (4K)",
            _ => "خودکار"
        };

    private void CameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            var index = CameraComboBox.SelectedIndex;
            // The range check skips the -1 index raised when items are cleared or nothing is
            // selected.
            if (index >= 0 && index < _cameras.Count)
            {
                SelectedCameraId = _cameras[index].Id;
                CameraStatus.Text = $"📷 دوربین: {_cameras[index].Name}";
            }
        }
        catch
        {
        }
    }

    private void MicComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            var index = MicComboBox.SelectedIndex;
            if (index >= 0 && index < _microphones.Count)
            {
                SelectedMicId = _microphones[index].Id;
                MicStatus.Text = $"🎤 میکروفون: {_microphones[index].Name}";
            }
        }
        catch
        {
        }
    }

    private void QualityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (QualityComboBox.SelectedItem is ComboBoxItem item)
            {
                var qualityString = item.Tag?.ToString() ?? "Auto";
                // Tags hold the stored quality texts; a missing or unknown Tag gives Auto.
                SelectedQuality = AppSettings.StringToQuality(qualityString);

                // The IsSelected item in the XAML can raise this handler while InitializeComponent
                // is still building the window, before QualityStatus is assigned.
                if (QualityStatus != null)
                {
                    var content = item.Content?.ToString() ?? "خودکار";
                    QualityStatus.Text = $"⚙️ کیفیت: {content}";
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("خطا در تغییر کیفیت", ex);
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ذخیره تنظیمات
            _settings.SelectedCameraId = SelectedCameraId;
            _settings.SelectedMicId = SelectedMicId;
            // Stored as text so that LoadSavedSettings can match it to a Tag next time.
            _settings.SelectedQuality = AppSettings.QualityToString(SelectedQuality);
            _settings.Save();

            Logger.Info($"تنظیمات دستگاه ذخیره شد: دوربین={SelectedCameraId}, میکروفون={SelectedMicId}, کیفیت={SelectedQuality}");
            
            // If Save throws, the window stays open with the error shown. The settings object
            // already holds the new values by then.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Logger.Error("خطا در ذخیره تنظیمات دستگاه", ex);
            MessageBox.Show("خطا در ذخیره تنظیمات:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Also reached with the Escape key through IsCancel; the settings object is left
        // unchanged.
        DialogResult = false;
        Close();
    }
}
