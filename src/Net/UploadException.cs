namespace Shotbox.Net;

/// <summary>
/// Fehler beim Kontaktieren oder Arbeiten des Servers, mit einer Meldung, die im
/// Dialog direkt gezeigt werden kann.
/// </summary>
public sealed class UploadException : Exception
{
    /// <summary>
    /// Carries only a message; the dialog shows it as is, so it must already be readable for the
    /// user.
    /// </summary>
    public UploadException(string message) : base(message)
    {
    }
}
