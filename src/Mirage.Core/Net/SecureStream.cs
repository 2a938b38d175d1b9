using System.Runtime.CompilerServices;

namespace Mirage.Core.Net;

/// <summary>
/// A <see cref="Stream"/> that encrypts everything written to it and decrypts
/// everything read from it, one sealed record at a time.
///
/// Deliberately tiny and synchronous in shape. One write lock (a frame is
/// writable from any thread), one read position (reads are sequential by
/// definition of a stream), and a dead flag that stops both directions at once.
/// </summary>
public sealed partial class SecureStream : Stream
{
    private readonly Stream _inner;
    private readonly SecureChannel.Sealer _out;
    private readonly SecureChannel.Opener _in;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly byte[] _header = new byte[SecureChannel.HeaderLength];
    private byte[] _plain = [];
    private int _plainPos, _plainLen;
    private bool _dead;

    public long BytesIn { get; private set; }
    public long BytesOut { get; private set; }
    public long RecordsIn => _in.Sequence;
    public long RecordsOut => _out.Sequence;

    public SecureStream(Stream inner, SecureChannel.Keys keys, bool isServer)
    {
        _inner = inner;
        // Each side seals with its own direction's key, IV and trailing argument, and opens with
        // the other side's. A client opener therefore matches a server sealer, so the two peers
        // must pass opposite values of isServer.
        _out = isServer
            ? new SecureChannel.Sealer(keys.S2cKey, keys.S2cIv, 2)
            : new SecureChannel.Sealer(keys.C2sKey, keys.C2sIv, 1);
        _in = isServer
            ? new SecureChannel.Opener(keys.C2sKey, keys.C2sIv, 1)
            : new SecureChannel.Opener(keys.S2cKey, keys.S2cIv, 2);
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    // Synchronous paths exist only because the base class demands them; the
    // whole pipeline is async.
    public override int Read(byte[] buffer, int offset, int count)
        => throw new NotSupportedException("async only");
    public override void Write(byte[] buffer, int offset, int count)
        => throw new NotSupportedException("async only");

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // An empty buffer returns 0 before the dead check, so it never throws. Any other 0 means
        // end of stream.
        if (buffer.Length == 0) return 0;
        if (_dead) throw new SecureChannelException("dead");

        // This is a loop because a record that decodes to zero bytes leaves nothing to copy, so
        // the next record is pulled.
        while (_plainPos >= _plainLen)
        {
            if (!await NextRecordAsync(ct).ConfigureAwait(false))
                return 0; // clean end of stream
        }

        // Copy only what fits. The rest of the record stays in _plain for the next call.
        int copy = Math.Min(buffer.Length, _plainLen - _plainPos);
        _plain.AsSpan(_plainPos, copy).CopyTo(buffer.Span);
        _plainPos += copy;
        BytesIn += copy;
        return copy;
    }

    // Without this the base class bounces every read through a scratch array:
    // an allocation and a copy per call.
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
}
