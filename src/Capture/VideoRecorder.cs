using System.Diagnostics;
using System.Drawing;
using System.Globalization;

namespace Shotbox.Capture;

/// <summary>Bildschirmvideos über ffmpeg: ein Bereich des Virtuellen Bildschirms als MP4 (H.264).</summary>
public sealed class VideoRecorder
{
    private const string FfmpegFile = "ffmpeg.exe";

    private readonly Process _ffmpeg;
    private readonly Task<string> _errors;
    private readonly string _outputPath;

    private VideoRecorder(Process ffmpeg, string outputPath)
    {
        _ffmpeg = ffmpeg;
        _outputPath = outputPath;
        // Read from the start, so a full error pipe can never block ffmpeg.
        _errors = ffmpeg.StandardError.ReadToEndAsync();
    }

    /// <summary>Der eingetragene Pfad, sonst ffmpeg.exe neben shotbox.exe, sonst im Suchpfad; null, wenn nirgends.</summary>
    public static string? FindFfmpeg(string configuredPath)
    {
        // settings.json may hold null here despite the type.
        var configured = (configuredPath ?? "").Trim();
        if (configured != "" && File.Exists(configured))
        {
            return Path.GetFullPath(configured);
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

    public static VideoRecorder Start(string ffmpegPath, Rectangle region, int frameRate)
    {
        var outputPath = Path.Combine(Path.GetTempPath(), $"shotbox-{Guid.NewGuid():N}.mp4");
        var info = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        // H.264 with yuv420p needs an even width and height.
        foreach (var argument in new[]
                 {
                     "-hide_banner", "-loglevel", "error", "-f", "gdigrab",
                     "-framerate", frameRate.ToString(CultureInfo.InvariantCulture),
                     "-offset_x", region.X.ToString(CultureInfo.InvariantCulture),
                     "-offset_y", region.Y.ToString(CultureInfo.InvariantCulture),
                     "-video_size", $"{region.Width & ~1}x{region.Height & ~1}", "-i", "desktop",
                     "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-y", outputPath,
                 })
        {
            info.ArgumentList.Add(argument);
        }

        try
        {
            return new VideoRecorder(Process.Start(info)!, outputPath);
        }
        catch (Exception ex)
        {
            Log.Error("ffmpeg konnte nicht gestartet werden", ex);
            throw new InvalidOperationException("ffmpeg konnte nicht gestartet werden: " + ex.Message, ex);
        }
    }

    /// <summary>Beendet die Aufnahme wie ein Druck auf q und liefert den Pfad des fertigen Videos.</summary>
    public async Task<string> StopAsync()
    {
        try
        {
            await _ffmpeg.StandardInput.WriteAsync('q');
            _ffmpeg.StandardInput.Close();
        }
        catch (IOException)
        {
            // ffmpeg has already ended; its exit code below tells why.
        }

        await _ffmpeg.WaitForExitAsync();
        var exitCode = _ffmpeg.ExitCode;
        var errors = (await _errors).Trim();
        _ffmpeg.Dispose();
        if (exitCode == 0 && File.Exists(_outputPath))
        {
            return _outputPath;
        }

        Log.Warn($"ffmpeg endete mit {exitCode}: {errors}");
        File.Delete(_outputPath);
        throw new InvalidOperationException($"ffmpeg endete mit Fehler {exitCode}. {errors.Split('\n')[^1]}".Trim());
    }
}
