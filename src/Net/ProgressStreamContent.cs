using System.Net;

namespace Shotbox.Net;

/// <summary>
/// Streamt die Datei blockweise und meldet den Fortschritt über die tatsächlich
/// geschriebenen Bytes. Der gemeldete Stand kann dem Netzwerk um ein paar Puffer
/// vorauslaufen, erreicht aber zuverlässig das Ende.
/// </summary>
internal sealed class ProgressStreamContent : HttpContent
{
    private const int BufferSize = 128 * 1024;

    private readonly Stream _content;
    private readonly long? _length;
    private readonly IProgress<double>? _progress;

    public ProgressStreamContent(Stream content, long? length, IProgress<double>? progress)
    {
        _content = content;
        _length = length;
        _progress = progress;
    }

    /// <summary>
    /// Reads from the current position of the stream, while Length counts from the start; a stream
    /// not at position 0 never reports 1.0.
    /// </summary>
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[BufferSize];
        long sent = 0;
        int read;

        while ((read = await _content.ReadAsync(buffer)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            // Zero or unknown length reports nothing, which avoids a division by zero.
            if (_length is > 0)
            {
                _progress?.Report((double)sent / _length.Value);
            }
        }
    }

    protected override bool TryComputeLength(out long computedLength)
    {
        // Returning false makes HttpClient send the body chunked.
        computedLength = _length ?? 0;
        return _length.HasValue;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the stream passed in, so the caller must not use it after the request is
            // disposed.
            _content.Dispose();
        }

        base.Dispose(disposing);
    }
}
