using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mirage.Core.Net;

/// A bi-directional encrypted stream: reads/writes of arbitrary size on the
/// plaintext side, length-prefixed AEAD records on the inner stream. Writers
/// may share the stream, so a write lock serialises the sealer.
public sealed class SecureStream : Stream
{
    /// <summary>
    /// Client-to-server records use the C2s key, IV and direction number 1; server-to-client
    /// records use S2c and 2. Both ends must agree on this pairing, or no record will open.
    /// </summary>
    private readonly Stream _inner;
    private readonly SecureChannel.Sealer _out;
    private readonly SecureChannel.Opener _in;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly byte[] _header = new byte[2];

    private byte[] _plain = Array.Empty<byte>();
    private int _plainPos;
    private int _plainLen;
    private bool _dead;

    public long BytesIn { get; private set; }
    public long BytesOut { get; private set; }
    public long RecordsIn => _in.Sequence;
    public long RecordsOut => _out.Sequence;

    public SecureStream(Stream inner, SecureChannel.Keys keys, bool isServer)
    {
        _inner = inner;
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
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// Only the async overloads work, so callers must read and write asynchronously.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException("async only");
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("async only");

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return 0;
        if (_dead) throw new SecureChannelException("dead");
        // This is a loop so that a record which opens to zero bytes is skipped. Returning 0 here
        // would look like end of stream.
        while (_plainPos >= _plainLen)
        {
            if (!await NextRecordAsync(ct).ConfigureAwait(false)) return 0; // EOF at a record boundary
        }
        var n = Math.Min(buffer.Length, _plainLen - _plainPos);
        _plain.AsSpan(_plainPos, n).CopyTo(buffer.Span);
        _plainPos += n;
        BytesIn += n;
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    private async Task<bool> NextRecordAsync(CancellationToken ct)
    {
        // allowEmpty makes a close before any header byte a clean end. A close after one header
        // byte counts as truncation.
        var got = await ReadExactAsync(_header, ct, allowEmpty: true).ConfigureAwait(false);
        if (got == 0) return false;
        int plainLength;
        try { plainLength = SecureChannel.Opener.ReadLength(_header); }
        catch (SecureChannelException) { _dead = true; throw; }
        // The body is the plaintext length plus 16 more bytes on the wire.
        var body = new byte[plainLength + 16];
        await ReadExactAsync(body, ct, allowEmpty: false).ConfigureAwait(false);
        // The buffer only grows, and never below 16384 bytes, the size writers seal at, so
        // ordinary records reuse it.
        if (_plain.Length < plainLength) _plain = new byte[Math.Max(plainLength, 16384)];
        try
        {
            _in.Open(_header, body, _plain.AsSpan(0, plainLength));
        }
        catch (SecureChannelException)
        {
            _dead = true; throw;
        }
        _plainPos = 0;
        _plainLen = plainLength;
        return true;
    }

    private async Task<int> ReadExactAsync(byte[] buf, CancellationToken ct, bool allowEmpty)
    {
        var total = 0;
        while (total < buf.Length)
        {
            var n = await _inner.ReadAsync(buf.AsMemory(total), ct).ConfigureAwait(false);
            if (n == 0)
            {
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
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_dead) throw new SecureChannelException("dead");
            // Writes larger than 16384 bytes are split, and each chunk becomes its own record. A
            // 40000-byte write gives records of 16384, 16384 and 7232.
            for (var pos = 0; pos < buffer.Length; pos += 16384)
            {
                var n = Math.Min(16384, buffer.Length - pos);
                var record = _out.Seal(buffer.Span.Slice(pos, n));
                // Records are written while the lock is held, so they reach the inner stream in
                // the order they were sealed.
                await _inner.WriteAsync(record, ct).ConfigureAwait(false);
                // This counts plaintext bytes, not record bytes. If a write fails, it covers only
                // the chunks already written.
                BytesOut += n;
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _dead = true;
            // The decrypted plaintext is wiped. A read after dispose throws because the stream is
            // dead.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(_plain);
            _writeLock.Dispose();
        }
        base.Dispose(disposing);
    }
}
