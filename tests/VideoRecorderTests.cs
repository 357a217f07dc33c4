/*
 * Tests how ffmpeg is located and how a recording is driven, using small shell scripts in place of
 * ffmpeg, so the recorder's command line, its q stop signal and its error reporting are checked
 * without capturing a screen.
 */
using System.Drawing;
using Shotbox.Capture;

namespace Shotbox.Tests;

public class VideoRecorderTests
{
    [Fact]
    public void FindFfmpegPrefersTheConfiguredPathThenSearchesPath()
    {
        var folder = Directory.CreateTempSubdirectory("ffmpeg").FullName;
        var onPath = Path.Combine(folder, "ffmpeg.exe");
        File.WriteAllText(onPath, "");
        var configured = Path.Combine(folder, "eigenes-ffmpeg.exe");
        File.WriteAllText(configured, "");
        // PATH is process-wide, so the finally block restores it for the tests that follow.
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", folder);
            // An existing configured file wins, and an empty setting falls back to ffmpeg.exe
            // found on PATH.
            Assert.Equal(configured, VideoRecorder.FindFfmpeg(configured));
            Assert.Equal(onPath, VideoRecorder.FindFfmpeg(""));

            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "leer"));
            // A missing configured file and a PATH folder without ffmpeg give null.
            Assert.Null(VideoRecorder.FindFfmpeg(Path.Combine(folder, "fehlt.exe")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task RecordingStopsFfmpegWithQAndHandsOverTheVideo()
    {
        // Stands in for ffmpeg: waits for q, then writes its arguments into the output file.
        var ffmpeg = Script("read stop; [ \"$stop\" = q ] || exit 1; for last; do :; done; echo \"$@\" > \"$last\"");

        var recorder = VideoRecorder.Start(ffmpeg, new Rectangle(-1820, 40, 101, 51), 15);
        var video = await recorder.StopAsync();

        Assert.EndsWith(".mp4", video);
        // Width 101 and height 51 arrive as 100x50, and the negative x offset is passed unchanged.
        Assert.Contains("-f gdigrab -framerate 15 -offset_x -1820 -offset_y 40 -video_size 100x50 -i desktop", File.ReadAllText(video));
        File.Delete(video);
    }

    [Fact]
    public async Task FfmpegFailuresAreReportedAsErrors()
    {
        Assert.Throws<InvalidOperationException>(() => VideoRecorder.Start("/kein/ffmpeg", new Rectangle(0, 0, 10, 10), 30));

        var recorder = VideoRecorder.Start(Script("echo 'Unknown input format: gdigrab' >&2; exit 1"), new Rectangle(0, 0, 10, 10), 30);
        // The script's stderr text ends up in the message of the error that StopAsync throws.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(recorder.StopAsync);
        Assert.Contains("gdigrab", error.Message);
    }

    private static string Script(string body)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("ffmpeg").FullName, "ffmpeg");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // The script must be executable to start, and SetUnixFileMode is not supported on Windows,
        // so these tests need a Unix host.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
