/*
 * Builds a recording name from a start time and a national ID: the Persian-calendar date and the
 * clock time as fourteen digits, a hyphen, then the trimmed ID, with no extension.
 */
using System;
using System.Globalization;
using System.IO;

namespace NotaryRecorder;

/// <summary>
/// فرمت نام فایل به صورت:
/// 14040808070201-کدملی
/// </summary>
public static class FileNameHelper
{
    public static string BuildVideoFileName(DateTime startTime, string nationalId)
    {
        if (string.IsNullOrWhiteSpace(nationalId))
        {
            throw new ArgumentException("کد ملی نمی‌تواند خالی باشد.", nameof(nationalId));
        }

        nationalId = nationalId.Trim();

        if (nationalId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("کد ملی دارای کاراکتر غیرمجاز است.", nameof(nationalId));
        }

        var pc = new PersianCalendar();

        var year = pc.GetYear(startTime);
        var month = pc.GetMonth(startTime);
        var day = pc.GetDayOfMonth(startTime);

        var hour = startTime.Hour;
        var minute = startTime.Minute;
        var second = startTime.Second;

        // Persian year 1404, month 8, day 8 at 07:02:01 gives 14040808070201; the hour is the
        // 24-hour value of startTime itself.
        var date = $"{year:D4}{month:D2}{day:D2}";
        var time = $"{hour:D2}{minute:D2}{second:D2}";

        return $"{date}{time}-{nationalId}";
    }
}
