namespace Shotbox.Capture;

/// <summary>Bildschirmvideos über ffmpeg.</summary>
public sealed class VideoRecorder
{
    private const string FfmpegFile = "ffmpeg.exe";

    /// <summary>Der eingetragene Pfad, sonst ffmpeg.exe neben shotbox.exe, sonst im Suchpfad; null, wenn nirgends.</summary>
    public static string? FindFfmpeg(string configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath.Trim()))
        {
            return Path.GetFullPath(configuredPath.Trim());
        }

        var candidates = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var directory in candidates.Where(directory => !string.IsNullOrWhiteSpace(directory)))
        {
            var path = Path.Combine(directory.Trim().Trim('"'), FfmpegFile);
            if (File.Exists(path)) return Path.GetFullPath(path);
        }
        return null;
    }
}
