using System.Text.Json.Serialization;

namespace Shotbox.Net;

/// <summary>
/// Antwort des Shotbox-Servers auf einen Upload. Die Feldnamen folgen dem JSON der
/// Shotbox-API (camelCase).
/// </summary>
public sealed record UploadResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("directUrl")] string DirectUrl,
    [property: JsonPropertyName("thumbnailUrl")] string? ThumbnailUrl,
    [property: JsonPropertyName("gifUrl")] string? GifUrl);
