/*
 * Reads disk serial numbers with a WMI query on Win32_DiskDrive. It returns the first non-empty
 * serial of a disk reported as fixed hard disk media, in the order WMI lists them. Failing that,
 * it returns the first non-empty serial seen. If no serial is found or the query fails, it returns
 * a fixed placeholder text.
 */
using System;
using System.Management;

namespace NotaryRecorder;

public static class HardwareHelper
{
    /// <summary>
    /// برمی‌گرداند سریال هارد دیسک داخلی (نه هارد USB).
    /// در صورت نبودن MediaType از اولین دیسک دارای Serial استفاده می‌کند.
    /// </summary>
    public static string GetHardDiskSerial()
    {
        string? fallbackSerial = null;

        try
        {
            using var searcher =
                new ManagementObjectSearcher("SELECT SerialNumber, MediaType FROM Win32_DiskDrive");

            using var results = searcher.Get();

            foreach (ManagementObject disk in results)
            {
                // Each disk object is disposed after use, and an error while reading one disk
                // skips only that disk.
                using (disk)
                {
                    try
                    {
                        string? serial =
                            disk["SerialNumber"]?.ToString()?.Trim();

                        if (string.IsNullOrWhiteSpace(serial))
                            continue;

                        // ذخیره سریال معتبر اول (fallback)
                        fallbackSerial ??= serial;

                        // اگر MediaType دردسترس باشد و هارد ثابت باشد، همان را برگردان
                        string? mediaType =
                            disk["MediaType"]?.ToString()?.Trim();

                        // The match ignores case. A disk with no MediaType never matches here and
                        // can only serve as the fallback.
                        if (string.Equals(
                                mediaType,
                                "Fixed hard disk media",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return serial;
                        }
                    }
                    catch
                    {
                        // ادامه به دیسک بعدی
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        return fallbackSerial ?? "نامشخص";
    }
}
