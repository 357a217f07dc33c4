using System.Text.Json.Serialization;

namespace Shotbox.Net;

/// <summary>Antwort von <c>GET /api/me</c> — prüft Schlüssel und Verbindung.</summary>
public sealed record AccountInfo(
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("siteName")] string SiteName,
    [property: JsonPropertyName("maxUploadBytes")] long MaxUploadBytes);
