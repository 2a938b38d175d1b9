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
public sealed class SecureStream : Stream
{
    private readonly Stream _inner;
    private readonly SecureChannel.Sealer _out;
    private readonly SecureChannel.Opener _in;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly byte[] _header = new byte[2];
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

    private async Task<bool> NextRecordAsync(CancellationToken ct)
    {
        // The end of the stream exactly on a record boundary is a clean close. Ending anywhere
        // inside a header or body is truncation.
        if (await ReadExactAsync(_header, ct, allowEmpty: true).ConfigureAwait(false) == 0)
            return false;
        int n;
        // A length the opener rejects marks the stream dead for both directions.
        try { n = SecureChannel.Opener.ReadLength(_header); }
        catch (SecureChannelException) { _dead = true; throw; }

        // A body is the declared length plus 16 more bytes, so n = 100 reads 116 bytes.
        var body = new byte[n + 16];
        await ReadExactAsync(body, ct, allowEmpty: false).ConfigureAwait(false);

        // No early exit before the channel has a chance to fail: a declared
        // length with nothing behind it is exactly the thing the tag catches.
        if (_plain.Length < n) _plain = new byte[Math.Max(n, 1 << 14)];
        // Open decrypts into the reused buffer. The buffer only grows, to at least 16 KiB, the
        // writer's record size. A failed open marks the stream dead.
        try { _in.Open(_header, body, _plain.AsSpan(0, n)); }
        catch (SecureChannelException) { _dead = true; throw; }
        // The position resets only after a successful open, so failed records are never served.
        _plainPos = 0;
        _plainLen = n;
        return true;
    }

    private async Task<int> ReadExactAsync(byte[] buf, CancellationToken ct, bool allowEmpty)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = await _inner.ReadAsync(buf.AsMemory(total), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // allowEmpty only forgives an end before the first byte of the buffer.
                if (total == 0 && allowEmpty) return 0;
                _dead = true;
                throw new SecureChannelException("truncated");
            }
            total += n;
        }
        return total;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return;
        // The lock is held across all chunks of one buffer. Another writer's records therefore
        // never interleave with them, and the seal order matches the wire order.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is checked under the lock, so a write queued before the stream died stops here.
            if (_dead) throw new SecureChannelException("dead");
            // 40000 bytes go out as records of 16384, 16384 and 7232.
            for (int pos = 0; pos < buffer.Length; pos += 16384)
            {
                int n = Math.Min(16384, buffer.Length - pos);
                byte[] rec = _out.Seal(buffer.Span.Slice(pos, n));
                await _inner.WriteAsync(rec, ct).ConfigureAwait(false);
                // This counts plaintext bytes, not bytes on the wire.
                BytesOut += n;
            }
        }
        finally { _writeLock.Release(); }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _dead = true;
            // Clears the last decrypted record from memory.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(_plain);
            _writeLock.Dispose();
        }
        base.Dispose(disposing);
    }
}
