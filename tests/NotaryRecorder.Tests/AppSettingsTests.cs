/*
 * Checks AppSettings through the registry: the trial counter kept in two places, its validation,
 * the migration of a counter left in the settings key, the trial limit, refusal of activation
 * codes and the mapping of quality text. The assembly attribute turns off parallel tests because
 * every test shares one registry store. The constructor empties Software before each test.
 */
using Microsoft.Win32;
using Windows.Media.MediaProperties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NotaryRecorder.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// The settings key; the migration test plants an old RecordCount here.
    /// </summary>
    private const string SettingsPath = @"Software\rahkarnotary\NotaryRecorder";
    /// <summary>
    /// The counter is kept under both this path and CounterPath2. The tests expect that a changed
    /// or missing copy in either place makes the counter invalid.
    /// </summary>
    private const string CounterPath1 = @"Software\Fendebex\NotaryRecorder\Counter";
    private const string CounterPath2 = @"Software\Fendebex\MediaCounter";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with no keys under Software;
    /// false means no error when the key is missing.
    /// </summary>
    public AppSettingsTests() => Registry.CurrentUser.DeleteSubKeyTree("Software", false);

    /// <summary>
    /// Goes through Load and Save, so the counter is written the way the program writes it.
    /// </summary>
    private static void SaveCount(int count)
    {
        var settings = AppSettings.Load();
        settings.RecordCount = count;
        settings.Save();
    }

    [Fact]
    public void EmptyStoreGivesValidCounterOfZero()
    {
        var settings = AppSettings.Load();

        Assert.True(settings.TrialCounterValid);
        Assert.Equal(0, settings.RecordCount);
    }

    [Fact]
    public void SaveThenLoadKeepsCounterAndSettings()
    {
        var settings = AppSettings.Load();
        settings.NotaryName = "دفترخانه ۱۲";
        settings.VideoFolder = "/tmp/videos";
        settings.StreamingMode = true;
        settings.MaxCompression = false;
        settings.RecordCount = 7;
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.True(loaded.TrialCounterValid);
        Assert.Equal(7, loaded.RecordCount);
        Assert.Equal("دفترخانه ۱۲", loaded.NotaryName);
        Assert.Equal("/tmp/videos", loaded.VideoFolder);
        Assert.True(loaded.StreamingMode);
        Assert.False(loaded.MaxCompression);
    }

    [Theory]
    [InlineData(CounterPath1, "Count")]
    [InlineData(CounterPath1, "Checksum")]
    [InlineData(CounterPath2, "Count")]
    [InlineData(CounterPath2, "Checksum")]
    public void ChangedCounterValueInvalidatesCounter(string path, string name)
    {
        SaveCount(5);
        using (var key = Registry.CurrentUser.OpenSubKey(path, true))
            key.SetValue(name, name == "Count" ? 1 : "00", RegistryValueKind.String);

        Assert.False(AppSettings.Load().TrialCounterValid);
    }

    [Theory]
    [InlineData(CounterPath1)]
    [InlineData(CounterPath2)]
    public void CounterInOnlyOnePlaceInvalidatesCounter(string removedPath)
    {
        SaveCount(5);
        Registry.CurrentUser.DeleteSubKeyTree(removedPath, true);

        Assert.False(AppSettings.Load().TrialCounterValid);
    }

    [Fact]
    public void RecordCountLeftInSettingsIsMigrated()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(SettingsPath))
            key.SetValue("RecordCount", 12, RegistryValueKind.DWord);

        // A DWord RecordCount found only in the settings key is read as the count.
        Assert.Equal(12, AppSettings.Load().RecordCount);

        Registry.CurrentUser.DeleteSubKeyTree(SettingsPath, true);
        // With the settings key deleted, the count is still 12 and valid, so the first Load must
        // have written it somewhere else.
        var reloaded = AppSettings.Load();
        Assert.True(reloaded.TrialCounterValid);
        Assert.Equal(12, reloaded.RecordCount);
    }

    [Fact]
    public void TrialExpiresAtThirtyRecordings()
    {
        // The boundary is 30: 29 recordings are still within the trial.
        Assert.False(AppSettings.IsTrialExpired(29));
        Assert.True(AppSettings.IsTrialExpired(30));
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("NR-00000000")]
    public void BlankOrWrongActivationCodeIsRefused(string code)
    {
        // Blank, whitespace and wrong codes are refused both by the static check and by
        // IsActivated.
        Assert.False(AppSettings.IsValidActivationCode("SERIAL-123", code));
        Assert.False(new AppSettings { HardDiskSerial = "SERIAL-123", ActivationCode = code }.IsActivated());
    }

    [Fact]
    public void UnknownQualityTextMapsToAuto()
    {
        // Unknown text maps to Auto, and an out-of-range enum value turns into "Auto".
        Assert.Equal(VideoEncodingQuality.Auto, AppSettings.StringToQuality("8K"));
        Assert.Equal(VideoEncodingQuality.HD1080p, AppSettings.StringToQuality("HD1080p"));
        Assert.Equal("Uhd2160p", AppSettings.QualityToString(VideoEncodingQuality.Uhd2160p));
        Assert.Equal("Auto", AppSettings.QualityToString((VideoEncodingQuality)99));
    }
}
