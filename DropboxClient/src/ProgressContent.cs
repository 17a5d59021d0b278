using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// An upload body read from a stream of known size in 64 KB pieces, reporting 0-100 as it goes. One file,
/// compiled into the Dropbox and the Google Drive clients.
/// </summary>
class ProgressContent : HttpContent
{
    readonly Stream _stream;
    readonly long _size;
    readonly IProgress<int> _progress;
    readonly CancellationToken _cancel;

    public ProgressContent(Stream stream, long size, IProgress<int> progress, CancellationToken cancel)
    {
        _stream = stream;
        _size = size;
        _progress = progress;
        _cancel = cancel;
        Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        Headers.ContentLength = size;
    }

    protected override async Task SerializeToStreamAsync(Stream target, TransportContext context)
    {
        var buffer = new byte[65536];
        long sent = 0;
        int read;
        while (sent < _size && (read = await _stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, _size - sent), _cancel)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, _cancel);
            sent += read;
            if (_progress != null)
                _progress.Report((int)(sent * 100 / Math.Max(_size, 1)));
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _size;
        return true;
    }
}
