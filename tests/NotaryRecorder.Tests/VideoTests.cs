/*
 * End-to-end tests that run the real ffmpeg and ffprobe found on PATH. Each test gets its own temp
 * folder, deleted in Dispose. Clips are generated with lavfi testsrc and sine. The single-file
 * checks prove that no temporary or overlay file is left beside the clip.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;
using Xunit;

namespace NotaryRecorder.Tests;

public class VideoTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("notary_test_").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Reads stderr asynchronously while reading stdout, so that neither pipe fills and blocks the
    /// child. A nonzero exit fails the test with the stderr text.
    /// </summary>
    private static string Run(string program, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errorTask.Result);
        return output;
    }

    private string MakeClip(int seconds)
    {
        var path = Path.Combine(_folder, "clip.mp4");
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"testsrc=duration={seconds}:size=640x480:rate=25",
            "-f", "lavfi", "-i", $"sine=duration={seconds}", "-c:v", "libx264", "-c:a", "aac", "-y", path);
        return path;
    }

    private static double Duration(string path) => double.Parse(
        Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path),
        CultureInfo.InvariantCulture);

    /// <summary>
    /// A gray raw frame holds one byte per pixel: 640x480 gives 307200 bytes.
    /// </summary>
    private static byte[] FirstFrame(string path)
    {
        var frame = Path.GetTempFileName();
        Run("ffmpeg", "-v", "error", "-i", path, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", "-y", frame);
        var bytes = File.ReadAllBytes(frame);
        File.Delete(frame);
        return bytes;
    }

    private sealed class CallbackProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }

    [Fact]
    public async Task StampBurnsTextAndReplacesTheOriginal()
    {
        var clip = MakeClip(2);
        var before = FirstFrame(clip);
        var lastProgress = -1;

        var stamped = await VideoStamper.StampTextAsync(clip, "1234567890", "دفترخانه ۱۲", DateTime.Now,
            false, true, new CallbackProgress(p => lastProgress = p), CancellationToken.None);

        Assert.True(stamped);
        Assert.Equal(100, lastProgress);
        // The duration must stay within 0.05 s of 2 s.
        Assert.Equal(2, Duration(clip), 1);
        var after = FirstFrame(clip);
        Assert.Equal(before.Length, after.Length);
        // Same size, and more than 500 pixels shifted by over 100 gray levels, which shows text
        // was burnt in.
        Assert.True(before.Zip(after).Count(p => Math.Abs(p.First - p.Second) > 100) > 500);
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task CancelledStampThrowsAndKeepsTheOriginal()
    {
        var clip = MakeClip(20);
        var original = File.ReadAllBytes(clip);
        using var cts = new CancellationTokenSource();

        // The first progress report cancels, so the 20 s clip is stopped mid-encode. The original
        // bytes must survive and no temporary file may remain.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => VideoStamper.StampTextAsync(clip, "1234567890",
            "دفترخانه", DateTime.Now, true, false, new CallbackProgress(_ => cts.Cancel()), cts.Token));

        Assert.Equal(original, File.ReadAllBytes(clip));
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task StampOfANonVideoReturnsFalseAndKeepsTheFile()
    {
        var path = Path.Combine(_folder, "notes.mp4");
        File.WriteAllText(path, "not a video");

        // Progress may be null; FFmpeg fails on the text file, so the result is false and the file
        // is untouched.
        var stamped = await VideoStamper.StampTextAsync(path, "1234567890", "دفترخانه", DateTime.Now,
            true, true, null, CancellationToken.None);

        Assert.False(stamped);
        Assert.Equal("not a video", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task StreamingWithUnresolvableDevicesDoesNotStart()
    {
        var output = Path.Combine(_folder, "stream.mp4");
        using var recorder = new StreamingRecorder();

        // The device lookup fails before FFmpeg starts, so nothing is recorded and no output file
        // appears.
        var started = await recorder.StartStreamingAsync("no-camera", "no-mic", output, "1234567890", "دفترخانه",
            VideoEncodingQuality.HD720p, null, default);

        Assert.False(started);
        Assert.False(recorder.IsRecording);
        Assert.False(File.Exists(output));
    }
}
