/*
 * Keeps the recorder's settings as per-user registry values and guards a free-trial recording
 * counter that is stored in two registry locations, each copy with a SHA-256 checksum. Load reads
 * the settings key and then calls LoadTrialCounter, which cross-checks both counter copies and
 * sets TrialCounterValid. Save writes every setting, but it rewrites the two counter copies and
 * the RecordCount value only while the counter is still valid. Activation compares the stored code
 * with one derived from the stored disk serial, in a hash-based format or in an older rolling-hash
 * format. Static helpers map quality names to VideoEncodingQuality values.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Security.Cryptography;

namespace NotaryRecorder
{
    public class AppSettings
    {
        public string VideoFolder { get; set; } = "";
        public string NotaryName { get; set; } = "";
        public string HardDiskSerial { get; set; } = "";
        public string ActivationCode { get; set; } = "";
        public int RecordCount { get; set; }
        /// <summary>
        /// Becomes false when LoadTrialCounter finds missing, mismatched or badly checksummed
        /// counter copies, or when Save fails to write them. While it is false, Save skips the
        /// counter keys and RecordCount, so later increments in memory are not persisted.
        /// </summary>
        public bool TrialCounterValid { get; private set; } = true;
        public string SelectedCameraId { get; set; } = "";
        public string SelectedMicId { get; set; } = "";
        /// <summary>
        /// Holds a name that StringToQuality understands; any other name resolves to Auto.
        /// </summary>
        public string SelectedQuality { get; set; } = "Auto";

        // Last document entry defaults
        public string LastDocumentId { get; set; } = "";
        public string LastSubject { get; set; } = "";
        public string LastCertificateType { get; set; } = "Normal";
        public string LastExtraField { get; set; } = "";
        public string LastNationalId { get; set; } = "";

        // Performance (low-end machine support)
        public const int FreeRecordLimit = 30;
        public bool AutoDetectLowEnd { get; set; } = true;
        public bool MaxCompression { get; set; } = true;
        public bool SkipVideoProcessing { get; set; }
        public bool StreamingMode { get; set; }

        /// <summary>
        /// Settings key under HKEY_CURRENT_USER; CreateSubKey in Save creates it on first save.
        /// </summary>
        private const string RegistryPath = @"Software\rahkarnotary\NotaryRecorder";

        /// <summary>
        /// The two counter locations must both exist and agree on count and checksum for the
        /// counter to count as valid.
        /// </summary>
        private const string CounterPath1 = @"Software\Fendebex\NotaryRecorder\Counter";
        private const string CounterPath2 = @"Software\Fendebex\MediaCounter";
        /// <summary>
        /// Mixed into both the counter checksum and the activation hash, so changing it breaks
        /// every stored checksum and every issued new-format activation code.
        /// </summary>
        private const string Salt = "YOUR_SALT_HERE";

        /// <summary>
        /// A missing settings key leaves the constructor defaults. A read error is logged, and the
        /// partly filled object is still returned.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings settings = new AppSettings();

            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        settings.VideoFolder = key.GetValue("VideoFolder", "")?.ToString() ?? "";
                        settings.NotaryName = key.GetValue("NotaryName", "")?.ToString() ?? "";
                        settings.HardDiskSerial = key.GetValue("HardDiskSerial", "")?.ToString() ?? "";
                        settings.ActivationCode = key.GetValue("ActivationCode", "")?.ToString() ?? "";
                        
                        object? recObj = key.GetValue("RecordCount");
                        // A non-numeric or negative stored count is ignored and leaves 0.
                        // LoadTrialCounter replaces it anyway whenever the counter copies
                        // validate.
                        if (recObj != null && int.TryParse(recObj.ToString(), out int parsedCount) && parsedCount >= 0)
                        {
                            settings.RecordCount = parsedCount;
                        }
                        
                        settings.SelectedCameraId = key.GetValue("SelectedCameraId", "")?.ToString() ?? "";
                        settings.SelectedMicId = key.GetValue("SelectedMicId", "")?.ToString() ?? "";
                        settings.SelectedQuality = key.GetValue("SelectedQuality", "Auto")?.ToString() ?? "Auto";
                        settings.LastDocumentId = key.GetValue("LastDocumentId", "")?.ToString() ?? "";
                        settings.LastSubject = key.GetValue("LastSubject", "")?.ToString() ?? "";
                        settings.LastCertificateType = key.GetValue("LastCertificateType", "Normal")?.ToString() ?? "Normal";
                        settings.LastExtraField = key.GetValue("LastExtraField", "")?.ToString() ?? "";
                        settings.LastNationalId = key.GetValue("LastNationalId", "")?.ToString() ?? "";
                        
                        // Flags are stored as DWord 0/1 and compared as text. SkipVideoProcessing
                        // and StreamingMode are true only for exactly "1", while AutoDetectLowEnd
                        // and MaxCompression are true unless exactly "0". A missing value
                        // therefore gives true for the latter pair, and a stored 2 gives true
                        // there but false for the former pair.
                        object? skipObj = key.GetValue("SkipVideoProcessing", 0);
                        settings.SkipVideoProcessing = (skipObj?.ToString() == "1");

                        object? autoLeObj = key.GetValue("AutoDetectLowEnd", 1);
                        settings.AutoDetectLowEnd = (autoLeObj?.ToString() != "0");
                        object? maxCompObj = key.GetValue("MaxCompression", 1);
                        settings.MaxCompression = (maxCompObj?.ToString() != "0");

                        object? streamObj = key.GetValue("StreamingMode", 0);
                        settings.StreamingMode = (streamObj?.ToString() == "1");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در بارگذاری تنظیمات از رجیستری", ex);
            }

            // Runs even when reading the settings key failed, because it opens its own keys. It
            // may overwrite RecordCount and always decides TrialCounterValid.
            LoadTrialCounter(settings);
            return settings;
        }

        /// <summary>
        /// Any failure is logged and rethrown as a new Exception that carries only the original
        /// message. Failures of the trial counter write are the exception: they are swallowed
        /// inside.
        /// </summary>
        public void Save()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath) ?? throw new Exception("امکان ایجاد کلید تنظیمات در رجیستری وجود ندارد."))
                {
                    key.SetValue("VideoFolder", VideoFolder ?? "", RegistryValueKind.String);
                    key.SetValue("NotaryName", NotaryName ?? "", RegistryValueKind.String);
                    key.SetValue("HardDiskSerial", HardDiskSerial ?? "", RegistryValueKind.String);
                    key.SetValue("ActivationCode", ActivationCode ?? "", RegistryValueKind.String);
                    key.SetValue("SelectedCameraId", SelectedCameraId ?? "", RegistryValueKind.String);
                    key.SetValue("SelectedMicId", SelectedMicId ?? "", RegistryValueKind.String);
                    key.SetValue("SelectedQuality", SelectedQuality ?? "Auto", RegistryValueKind.String);
                    key.SetValue("LastDocumentId", LastDocumentId ?? "", RegistryValueKind.String);
                    key.SetValue("LastSubject", LastSubject ?? "", RegistryValueKind.String);
                    key.SetValue("LastCertificateType", LastCertificateType ?? "Normal", RegistryValueKind.String);
                    key.SetValue("LastExtraField", LastExtraField ?? "", RegistryValueKind.String);
                    key.SetValue("LastNationalId", LastNationalId ?? "", RegistryValueKind.String);
                    key.SetValue("SkipVideoProcessing", SkipVideoProcessing ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("AutoDetectLowEnd", AutoDetectLowEnd ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("MaxCompression", MaxCompression ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("StreamingMode", StreamingMode ? 1 : 0, RegistryValueKind.DWord);

                    // The counter copies are written before RecordCount. If SaveTrialCounter
                    // throws, the settings-key count keeps its old value, the counter is marked
                    // invalid, and the error is not rethrown, so the other settings still count as
                    // saved.
                    if (TrialCounterValid)
                    {
                        try
                        {
                            SaveTrialCounter(RecordCount);
                            key.SetValue("RecordCount", RecordCount, RegistryValueKind.DWord);
                        }
                        catch (Exception ex)
                        {
                            TrialCounterValid = false;
                            Logger.Error("خطا در ذخیره شمارنده نسخه آزمایشی", ex);
                        }
                    }
                    
                    Logger.Info("تنظیمات با موفقیت در رجیستری ذخیره شد.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در ذخیره تنظیمات در رجیستری", ex);
                throw new Exception("خطا در ذخیره تنظیمات در رجیستری: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: first-run migration, then presence of both copies, then
        /// numeric parsing, then checksums and equality. Each failure sets TrialCounterValid false
        /// and returns early without touching RecordCount.
        /// </summary>
        private static void LoadTrialCounter(AppSettings settings)
        {
            try
            {
                using RegistryKey? currentKey = Registry.CurrentUser.OpenSubKey(CounterPath1);
                using RegistryKey? legacyKey = Registry.CurrentUser.OpenSubKey(CounterPath2);

                bool hasCurrent = currentKey != null;
                bool hasLegacy = legacyKey != null;
                object? currentCountValue = currentKey?.GetValue("Count");
                object? currentChecksumValue = currentKey?.GetValue("Checksum");
                object? legacyCountValue = legacyKey?.GetValue("Count");
                object? legacyChecksumValue = legacyKey?.GetValue("Checksum");
                bool currentMissingBoth = currentCountValue == null && currentChecksumValue == null;
                bool legacyMissingBoth = legacyCountValue == null && legacyChecksumValue == null;

                // With neither counter key present, this counts as a first run. The count is
                // migrated from RecordCount in the settings key, or is 0 when that value is
                // absent, and both copies are then created.
                if (!hasCurrent && !hasLegacy)
                {
                    int migratedCount = 0;
                    using (RegistryKey? appKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    {
                        if (appKey != null)
                        {
                            object? recObj = appKey.GetValue("RecordCount");
                            // TryParse leaves migratedCount at 0 when recObj is null. A value that
                            // is present but bad makes the counter invalid instead of resetting it
                            // to zero.
                            if (recObj != null && (!int.TryParse(recObj.ToString(), out migratedCount) || migratedCount < 0))
                            {
                                settings.TrialCounterValid = false;
                                Logger.Error("مقدار شمارنده قدیمی معتبر نیست.");
                                return;
                            }
                        }
                    }

                    settings.RecordCount = migratedCount;
                    // If this write throws, the outer catch marks the counter invalid, even though
                    // RecordCount was already set to the migrated value.
                    SaveTrialCounter(migratedCount);
                    Logger.Info("شمارنده نسخه آزمایشی با موفقیت مهاجرت داده شد.");
                    return;
                }

                // Any partial state is rejected with no repair: only one key present, or either
                // key missing Count or Checksum.
                if ((hasCurrent != hasLegacy) || currentMissingBoth || legacyMissingBoth ||
                    currentCountValue == null || currentChecksumValue == null ||
                    legacyCountValue == null || legacyChecksumValue == null)
                {
                    settings.TrialCounterValid = false;
                    Logger.Error("مغایرت یا نقص در اطلاعات شمارنده نسخه آزمایشی.");
                    return;
                }

                // Going through ToString lets a count stored either as a DWord or as a numeric
                // string parse.
                if (!int.TryParse(currentCountValue.ToString(), out int currentCount) ||
                    !int.TryParse(legacyCountValue.ToString(), out int legacyCount) ||
                    currentCount < 0 || legacyCount < 0)
                {
                    settings.TrialCounterValid = false;
                    Logger.Error("مقدار عددی شمارنده نسخه آزمایشی معتبر نیست.");
                    return;
                }

                string currentChecksum = currentChecksumValue.ToString() ?? "";
                string legacyChecksum = legacyChecksumValue.ToString() ?? "";
                bool currentValid = TryValidateCounter(currentCount, currentChecksum);
                bool legacyValid = TryValidateCounter(legacyCount, legacyChecksum);
                // Both copies must pass their own checksum and hold the same number. For example,
                // current 5 and legacy 4, each correctly checksummed, still fail.
                bool sameCounter = currentCount == legacyCount;

                if (!currentValid || !legacyValid || !sameCounter)
                {
                    settings.TrialCounterValid = false;
                    Logger.Error("اعتبارسنجی شمارنده نسخه آزمایشی ناموفق بود.");
                    return;
                }

                // This is the only path that copies the counter into RecordCount and confirms
                // validity.
                settings.RecordCount = currentCount;
                settings.TrialCounterValid = true;
                Logger.Info($"شمارنده نسخه آزمایشی معتبر است. تعداد ضبط: {currentCount}");
            }
            catch (Exception ex)
            {
                // Any registry error here, such as denied access, leaves the counter invalid
                // rather than resetting it.
                settings.TrialCounterValid = false;
                Logger.Error("خطا در بررسی شمارنده نسخه آزمایشی", ex);
            }
        }

        /// <summary>
        /// Writes the same count and checksum to both locations, current first. It throws on a
        /// negative count or when either key cannot be created. If it stops after the first key,
        /// the copies can differ, and the next LoadTrialCounter rejects that state.
        /// </summary>
        private static void SaveTrialCounter(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "شمارنده نمی‌تواند منفی باشد.");
            }

            string checksum = GenerateCounterChecksum(count);

            using (RegistryKey currentKey = Registry.CurrentUser.CreateSubKey(CounterPath1) ?? throw new Exception("ایجاد محل اول شمارنده ناموفق بود."))
            using (RegistryKey legacyKey = Registry.CurrentUser.CreateSubKey(CounterPath2) ?? throw new Exception("ایجاد محل دوم شمارنده ناموفق بود."))
            {
                currentKey.SetValue("Count", count, RegistryValueKind.DWord);
                currentKey.SetValue("Checksum", checksum, RegistryValueKind.String);
                legacyKey.SetValue("Count", count, RegistryValueKind.DWord);
                legacyKey.SetValue("Checksum", checksum, RegistryValueKind.String);
                Logger.Info($"شمارنده در دو محل رجیستری ذخیره شد: {count}");
            }
        }

        /// <summary>
        /// A blank checksum or a negative count never validates. The hex comparison ignores case,
        /// so lowercase stored checksums also match.
        /// </summary>
        private static bool TryValidateCounter(int count, string storedChecksum)
        {
            if (count < 0 || string.IsNullOrWhiteSpace(storedChecksum))
            {
                return false;
            }

            string expected = GenerateCounterChecksum(count);
            return string.Equals(storedChecksum, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string GenerateCounterChecksum(int count)
        {
            // For count 7 the hashed text is the version prefix, "|7|", then the salt, so each
            // count has its own checksum.
            string raw = "NotaryRecorder-TrialCounter-v1|" + count.ToString() + "|" + Salt;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder();
                // Thirty-two hash bytes become 64 uppercase hex characters.
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Falls back to a fixed trial label when no notary name is set.
        /// </summary>
        public string GetDisplayNotaryName()
        {
            if (!string.IsNullOrWhiteSpace(NotaryName))
            {
                return NotaryName;
            }

            return "نسخه رایگان آزمایشی";
        }
        /// <summary>
        /// Uses the serial saved in settings, not one read freshly from the disk.
        /// </summary>
        public bool IsActivated()
        {
            return IsValidActivationCode(HardDiskSerial, ActivationCode);
        }

        /// <summary>
        /// The code is trimmed but the serial is not, so surrounding whitespace in the serial
        /// changes the expected code. Either format is accepted, compared without regard to case.
        /// </summary>
        public static bool IsValidActivationCode(string serial, string activationCode)
        {
            if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(activationCode))
            {
                return false;
            }

            string cleanCode = activationCode.Trim();
            string expected = GenerateActivationCode(serial);
            if (!string.IsNullOrEmpty(expected) && string.Equals(cleanCode, expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Backward compatibility: codes in the older format are still accepted.
            string legacyExpected = GenerateLegacyActivationCode(serial);
            return !string.IsNullOrEmpty(legacyExpected) && string.Equals(cleanCode, legacyExpected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The result is "NR-" plus the first 8 SHA-256 bytes of serial and salt as 16 uppercase
        /// hex digits, 19 characters in all. It returns empty on any hashing error, which
        /// IsValidActivationCode treats as no match.
        /// </summary>
        public static string GenerateActivationCode(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
            {
                return "";
            }

            try
            {
                string input = serial + Salt;
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < 8; i++)
                    {
                        sb.Append(hashBytes[i].ToString("X2"));
                    }
                    return "NR-" + sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در تولید کد فعال‌سازی", ex);
                return "";
            }
        }

        /// <summary>
        /// Rolling hash: multiply by 31, add the character code, then mask to 31 bits so the value
        /// stays non-negative. The multiplication wraps in the default unchecked context. For "AB":
        /// 65, then 65*31+66 = 2081, giving "NR-00000821" because X8 pads to eight hex digits.
        /// </summary>
        public static string GenerateLegacyActivationCode(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
            {
                return "";
            }

            int hash = 0;
            string input = serial;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                hash = ((hash * 31) + c) & 0x7FFFFFFF;
            }

            string hexHash = hash.ToString("X8");
            return "NR-" + hexHash;
        }

        /// <summary>
        /// Uses FreeRecordLimit: a count of 29 still allows recording, while 30 or more is expired.
        /// </summary>
        public static bool IsTrialExpired(int recordCount)
        {
            return recordCount >= FreeRecordLimit;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. "hd720p", null or an empty string all fall through
        /// to Auto.
        /// </summary>
        public static Windows.Media.MediaProperties.VideoEncodingQuality StringToQuality(string qualityString)
        {
            return qualityString switch
            {
                "Vga" => Windows.Media.MediaProperties.VideoEncodingQuality.Vga,
                "HD720p" => Windows.Media.MediaProperties.VideoEncodingQuality.HD720p,
                "HD1080p" => Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p,
                "Uhd2160p" => Windows.Media.MediaProperties.VideoEncodingQuality.Uhd2160p,
                _ => Windows.Media.MediaProperties.VideoEncodingQuality.Auto
            };
        }

        /// <summary>
        /// Inverse of StringToQuality for its four named levels. Any other enum value is stored as
        /// "Auto", so round-tripping it does not restore the original value.
        /// </summary>
        public static string QualityToString(Windows.Media.MediaProperties.VideoEncodingQuality quality)
        {
            return quality switch
            {
                Windows.Media.MediaProperties.VideoEncodingQuality.Vga => "Vga",
                Windows.Media.MediaProperties.VideoEncodingQuality.HD720p => "HD720p",
                Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p => "HD1080p",
                Windows.Media.MediaProperties.VideoEncodingQuality.Uhd2160p => "Uhd2160p",
                _ => "Auto"
            };
        }

        /// <summary>
        /// Resets the same defaults a new instance has, then persists them. If Save throws, the
        /// exception propagates and the log line below is skipped.
        /// </summary>
        public void ClearSavedDocumentDefaults()
        {
            LastDocumentId = "";
            LastSubject = "";
            LastCertificateType = "Normal";
            LastExtraField = "";
            LastNationalId = "";
            Save();
            Logger.Info("اطلاعات پیش‌فرض سند پاکسازی شد.");
        }

        /// <summary>
        /// LastCertificateType and LastExtraField are not checked, so those values alone do not
        /// count as saved defaults.
        /// </summary>
        public bool HasSavedDocumentDefaults()
        {
            return !string.IsNullOrWhiteSpace(LastDocumentId) ||
                   !string.IsNullOrWhiteSpace(LastSubject) ||
                   !string.IsNullOrWhiteSpace(LastNationalId);
        }
    }
}
