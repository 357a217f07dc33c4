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
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", folder);
            Assert.Equal(configured, VideoRecorder.FindFfmpeg(configured));
            Assert.Equal(onPath, VideoRecorder.FindFfmpeg(""));

            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "leer"));
            Assert.Null(VideoRecorder.FindFfmpeg(Path.Combine(folder, "fehlt.exe")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
