using Shotbox.Settings;

namespace Shotbox;

/// <summary>Einfaches Protokoll in shotbox.log neben den Einstellungen.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppSettings.ConfigDirectory, "shotbox.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARNUNG", message);

    public static void Error(string message, Exception exception) => Write("FEHLER", message + ": " + exception);

    private static void Write(string level, string message)
    {
        try
        {
            // Hotkeys, uploads and the history may log from different threads at once.
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.ConfigDirectory);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // A log that cannot be written must never stop the action that logs.
        }
    }
}
