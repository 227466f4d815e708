/*
 * Checks FileNameHelper's name format and refusals, the RegistryHelper set/get/delete contract on
 * an emptied registry, and Logger's daily file and its age-and-extension rule in ClearLogs.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace NotaryRecorder.Tests;

public class HelperTests
{
    public HelperTests() => Registry.CurrentUser.DeleteSubKeyTree("Software", false);

    [Fact]
    public void FileNameUsesPersianDateTimeAndNationalId()
    {
        // 2025-10-30 is 1404/08/08 in the Persian calendar.
        var name = FileNameHelper.BuildVideoFileName(new DateTime(2025, 10, 30, 7, 2, 1), " 1234567890 ");

        // 1404, 08 and 08, then 07, 02 and 01, then "-" and the trimmed ID.
        Assert.Equal("14040808070201-1234567890", name);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("12/34")]
    public void FileNameRefusesBlankOrInvalidNationalId(string nationalId)
    {
        // A blank ID and an ID with "/" both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => FileNameHelper.BuildVideoFileName(DateTime.Now, nationalId));
    }

    [Fact]
    public void RegistryHelperSetsGetsAndDeletesValues()
    {
        // On an empty store, reading and deleting both report false. Deleting reports true only
        // when the value is present, so the second delete is false again.
        Assert.False(RegistryHelper.TryGetValue("ActivationCode", out _));
        Assert.False(RegistryHelper.TryDeleteValue("ActivationCode"));

        Assert.True(RegistryHelper.TrySetValue("ActivationCode", "ABC"));
        Assert.Equal("ABC", RegistryHelper.GetValue("ActivationCode"));

        Assert.True(RegistryHelper.TryDeleteValue("ActivationCode"));
        Assert.Null(RegistryHelper.GetValue("ActivationCode"));
        Assert.False(RegistryHelper.TryDeleteValue("ActivationCode"));
    }

    [Fact]
    public void RegistryHelperRefusesBlankNamesAndNullValues()
    {
        // Blank names and null values are refused with false rather than an exception.
        Assert.False(RegistryHelper.TrySetValue(" ", "x"));
        Assert.False(RegistryHelper.TrySetValue("HardDiskSerial", null));
        Assert.False(RegistryHelper.TryGetValue("", out _));
        Assert.False(RegistryHelper.TryDeleteValue(""));
    }

    [Fact]
    public void LoggerWritesToTheDaysFile()
    {
        var message = "test " + Guid.NewGuid();
        Logger.Error(message, new InvalidOperationException("boom"));

        // One file per day, named log_yyyy-MM-dd.txt, holding "[ERROR] message" and "Type:
        // message" for the exception.
        var logFile = Path.Combine(Logger.GetLogDirectory(), $"log_{DateTime.Now:yyyy-MM-dd}.txt");
        var text = File.ReadAllText(logFile);
        Assert.Contains("[ERROR] " + message, text);
        Assert.Contains("InvalidOperationException: boom", text);
    }

    [Fact]
    public void ClearLogsDeletesOnlyOldTextFiles()
    {
        var directory = Logger.GetLogDirectory();
        var oldText = Path.Combine(directory, $"old_{Guid.NewGuid():N}.txt");
        var oldOther = Path.Combine(directory, $"old_{Guid.NewGuid():N}.log");
        var newText = Path.Combine(directory, $"new_{Guid.NewGuid():N}.txt");
        foreach (var path in new[] { oldText, oldOther, newText })
            File.WriteAllText(path, "x");
        // Back-dated 8 days. Only the old ".txt" file is expected to go, so ClearLogs selects by
        // both age and extension.
        File.SetLastWriteTimeUtc(oldText, DateTime.UtcNow.AddDays(-8));
        File.SetLastWriteTimeUtc(oldOther, DateTime.UtcNow.AddDays(-8));

        Logger.ClearLogs();

        Assert.False(File.Exists(oldText));
        Assert.True(File.Exists(oldOther));
        Assert.True(File.Exists(newText));
        // Removes the files that ClearLogs is expected to keep.
        File.Delete(oldOther);
        File.Delete(newText);
    }
}
