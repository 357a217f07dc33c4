/*
 * Sends each API call through one shared static HttpClient: a call builds a request against
 * BaseUri, attaches the user's key as a bearer token, sends it and passes the response to
 * EnsureSuccessAsync, which turns any non-success status into an UploadException carrying the
 * server's message or a status-based fallback text. Uploads wrap the caller's stream in
 * ProgressStreamContent so progress is reported while the body is written. BaseUri reads the
 * settings object on every access, so a changed server address applies to the next call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Shotbox.Settings;

namespace Shotbox.Net;

/// <summary>
/// Client für die Shotbox-API: Konto prüfen, Dateien hochladen (Stream, mit
/// Fortschritt) und Dateien löschen. Authentifiziert sich über
/// <c>Authorization: Bearer</c> mit dem geheimen API-Schlüssel des Nutzers.
/// </summary>
public sealed class ShotboxClient
{
    // Ein HttpClient wird wiederverwendet. Der Upload-Timeout ist bewusst
    // großzügig, damit auch große Screencasts vollständig übertragen werden.
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(30),
    };

    private readonly AppSettings _settings;

    public ShotboxClient(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Trimming and re-adding the slash leaves exactly one, so relative paths are appended rather
    /// than replacing the last segment: a server address ending in /box or /box/ both resolve
    /// "api/me" to /box/api/me, whereas without the slash it would become /api/me.
    /// </summary>
    private Uri BaseUri => new(_settings.ServerUrl.TrimEnd('/') + "/");

    public async Task<AccountInfo> GetAccountAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUri, "api/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.ApiKey);

        using var response = await Http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<AccountInfo>(cancellationToken)
            ?? throw new UploadException("Unerwartete Antwort des Servers");
    }

    public async Task<UploadResult> UploadAsync(
        Stream content,
        string filename,
        bool convertToGif = false,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any request is built, so an unconfigured client fails with a readable
        // message instead of a network error.
        if (!_settings.IsConfigured)
        {
            throw new UploadException("Serveradresse oder Schlüssel fehlt — bitte in den Einstellungen eintragen.");
        }

        var query = new Dictionary<string, string>
        {
            ["filename"] = filename,
            ["visibility"] = _settings.Visibility,
        };
        if (convertToGif)
        {
            query["gif"] = "1";
        }

        var target = new Uri(BaseUri, "api/upload" + BuildQuery(query));
        // Disposing the request also disposes its content, which disposes the caller's stream when
        // this method ends.
        using var request = new HttpRequestMessage(HttpMethod.Post, target)
        {
            Content = new ProgressStreamContent(content, content.CanSeek ? content.Length : null, progress),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.ApiKey);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        // ResponseContentRead buffers the whole response body before returning, so the JSON read
        // below works on data already received.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<UploadResult>(cancellationToken)
            ?? throw new UploadException("Unerwartete Antwort des Servers");
    }

    /// <summary>Löscht einen Upload nach seiner Kurz-ID.</summary>
    public async Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(BaseUri, "api/uploads/" + id));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.ApiKey);

        using var response = await Http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    private static string BuildQuery(Dictionary<string, string> values)
    {
        // Die Sichtbarkeit enthält zwar keine Sonderzeichen, Dateinamen aber schon —
        // daher wird alles kodieren.
        var pairs = values
            .Where(pair => !string.IsNullOrEmpty(pair.Value))
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
        // Entries with empty values are dropped, e.g. an empty visibility. A filename "a b.png"
        // becomes "filename=a%20b.png". If every value is empty, only "?" remains.
        return "?" + string.Join("&", pairs);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Die Shotbox-API antwortet bei Fehlern mit {"error": "..."}.
        string? message = null;
        try
        {
            // An empty or non-JSON body throws here and is swallowed, leaving message null.
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>();
            message = error?.Error;
        }
        catch (Exception)
        {
            // Keine verwertbare Antwort — unten greift der Fallback.
        }

        // A missing error text falls back to the status: 401, 413 and 404 get fixed texts, and
        // anything else, e.g. 500, becomes "Server antwortete mit 500".
        throw new UploadException(message ?? response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Der API-Schlüssel wird nicht akzeptiert",
            System.Net.HttpStatusCode.RequestEntityTooLarge => "Die Datei ist größer als vom Server erlaubt",
            System.Net.HttpStatusCode.NotFound => "Die Serveradresse stimmt nicht",
            _ => $"Server antwortete mit {(int)response.StatusCode}",
        });
    }

    private sealed record ErrorResponse([property: JsonPropertyName("error")] string Error);
}
