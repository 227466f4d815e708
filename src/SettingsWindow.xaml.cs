/*
 * The general settings dialog: notary name, save folder, processing options and activation. It
 * starts from the values in an AppSettings object and writes them back into that same object on
 * save. A non-blank activation code must be accepted by AppSettings.IsValidActivationCode for this
 * machine's serial; an accepted pair is also written through RegistryHelper so that
 * MainWindow.CheckAndRestoreLicense can restore it. A blank code leaves the activation as it was.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace NotaryRecorder;

/// <summary>
/// پنجره تنظیمات عمومی و فعال‌سازی
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's object; it holds the saved values once Save succeeds.
    /// </summary>
    public AppSettings Settings { get; }

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        Settings = settings;

        NotaryNameTextBox.Text = settings.NotaryName;
        VideoFolderTextBox.Text = settings.VideoFolder;
        SkipVideoProcessingCheckBox.IsChecked = settings.SkipVideoProcessing;
        MaxCompressionCheckBox.IsChecked = settings.MaxCompression;
        AutoDetectLowEndCheckBox.IsChecked = settings.AutoDetectLowEnd;
        StreamingModeCheckBox.IsChecked = settings.StreamingMode;
        SerialTextBox.Text = HardwareHelper.GetHardDiskSerial();
        ActivationCodeTextBox.Text = settings.ActivationCode;
        ActivationStatus.Text = settings.IsActivated() ? "✅ نسخه فعال است" : "⚠️ نسخه آزمایشی";
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "انتخاب پوشه ذخیره ویدئوها" };
        if (!string.IsNullOrWhiteSpace(VideoFolderTextBox.Text))
            dialog.InitialDirectory = VideoFolderTextBox.Text;

        if (dialog.ShowDialog(this) == true)
            VideoFolderTextBox.Text = dialog.FolderName;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var notaryName = NotaryNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(notaryName))
        {
            MessageBox.Show("نام دفترخانه را وارد کنید.", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var serial = SerialTextBox.Text;
        var activationCode = ActivationCodeTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(activationCode) && !AppSettings.IsValidActivationCode(serial, activationCode))
        {
            MessageBox.Show("کد فعال‌سازی معتبر نیست.", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            Settings.NotaryName = notaryName;
            Settings.VideoFolder = VideoFolderTextBox.Text.Trim();
            Settings.SkipVideoProcessing = SkipVideoProcessingCheckBox.IsChecked == true;
            Settings.MaxCompression = MaxCompressionCheckBox.IsChecked == true;
            Settings.AutoDetectLowEnd = AutoDetectLowEndCheckBox.IsChecked == true;
            Settings.StreamingMode = StreamingModeCheckBox.IsChecked == true;

            if (!string.IsNullOrWhiteSpace(activationCode))
            {
                Settings.HardDiskSerial = serial;
                Settings.ActivationCode = activationCode;
                RegistryHelper.SetValue("HardDiskSerial", serial);
                RegistryHelper.SetValue("ActivationCode", activationCode);
            }

            Settings.Save();
            Logger.Info($"تنظیمات ذخیره شد: دفترخانه={notaryName}, پوشه={Settings.VideoFolder}");

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Logger.Error("خطا در ذخیره تنظیمات", ex);
            MessageBox.Show("خطا در ذخیره تنظیمات:\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
