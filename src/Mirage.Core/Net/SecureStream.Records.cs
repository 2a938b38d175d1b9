using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Mirage.Core.Net;

/// A bi-directional encrypted stream: reads/writes of arbitrary size on the
/// plaintext side, length-prefixed AEAD records on the inner stream. Writers
/// may share the stream, so a write lock serialises the sealer.
public sealed partial class SecureStream : Stream
{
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
        var body = new byte[plainLength + SecureChannel.TagLength];
        await ReadExactAsync(body, ct, allowEmpty: false).ConfigureAwait(false);
        // The buffer only grows, and never below 16384 bytes, the size writers seal at, so
        // ordinary records reuse it.
        if (_plain.Length < plainLength) _plain = new byte[Math.Max(plainLength, SecureChannel.MaxPlaintext)];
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
            for (var pos = 0; pos < buffer.Length; pos += SecureChannel.MaxPlaintext)
            {
                var n = Math.Min(SecureChannel.MaxPlaintext, buffer.Length - pos);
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
            CryptographicOperations.ZeroMemory(_plain);
            _writeLock.Dispose();
        }
        base.Dispose(disposing);
    }
}
