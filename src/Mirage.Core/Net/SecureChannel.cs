using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Mirage.Core.Net;

/// <summary>
/// The record cipher under <see cref="SecureStream"/>: AES-256-GCM, one key and IV per direction.
/// A record is a 2-byte big-endian plaintext length, the ciphertext of that length and a 16-byte
/// tag. The nonce is the IV XOR the big-endian record sequence, so no nonce travels; the header and
/// the direction are authenticated, so a record sent back to its sender, reordered, replayed or
/// cut does not open.
/// </summary>
public static class SecureChannel
{
    public const int MaxPlaintext = 16384;
    public const int HeaderLength = 2;
    public const int TagLength = 16;

    /// <summary>The keys both ends derive for one connection: 32-byte keys, 12-byte IVs.</summary>
    public sealed record Keys(byte[] C2sKey, byte[] C2sIv, byte[] S2cKey, byte[] S2cIv);

    public sealed class Sealer(byte[] key, byte[] iv, byte direction) : IDisposable
    {
        private readonly AesGcm _aes = Create(key, iv);

        /// <summary>Records sealed so far.</summary>
        public long Sequence { get; private set; }

        /// <summary>The whole record: header, ciphertext, tag.</summary>
        public byte[] Seal(ReadOnlySpan<byte> plaintext)
        {
            if (plaintext.Length > MaxPlaintext) throw new SecureChannelException("record too long");
            var record = new byte[HeaderLength + plaintext.Length + TagLength];
            BinaryPrimitives.WriteUInt16BigEndian(record, (ushort)plaintext.Length);
            _aes.Encrypt(Nonce(iv, Sequence), plaintext, record.AsSpan(HeaderLength, plaintext.Length),
                record.AsSpan(HeaderLength + plaintext.Length), Aad(record.AsSpan(0, HeaderLength), direction));
            Sequence++;
            return record;
        }

        public void Dispose() => _aes.Dispose();
    }

    public sealed class Opener(byte[] key, byte[] iv, byte direction) : IDisposable
    {
        private readonly AesGcm _aes = Create(key, iv);

        /// <summary>Records opened so far.</summary>
        public long Sequence { get; private set; }

        /// <summary>The plaintext length a header announces; over 16384 is refused.</summary>
        public static int ReadLength(ReadOnlySpan<byte> header)
        {
            if (header.Length != HeaderLength) throw new SecureChannelException("bad header");
            int n = BinaryPrimitives.ReadUInt16BigEndian(header);
            if (n > MaxPlaintext) throw new SecureChannelException("record too long");
            return n;
        }

        /// <summary>Opens a body (ciphertext and tag) into <paramref name="plaintextOut"/>.</summary>
        public void Open(ReadOnlySpan<byte> header, ReadOnlySpan<byte> body, Span<byte> plaintextOut)
        {
            int n = ReadLength(header);
            if (body.Length != n + TagLength || plaintextOut.Length != n) throw new SecureChannelException("bad record length");
            try
            {
                _aes.Decrypt(Nonce(iv, Sequence), body[..n], body[n..], plaintextOut, Aad(header, direction));
            }
            catch (CryptographicException)
            {
                throw new SecureChannelException("record does not open");
            }
            Sequence++;
        }

        public void Dispose() => _aes.Dispose();
    }

    private static AesGcm Create(byte[] key, byte[] iv)
    {
        if (key.Length != 32 || iv.Length != 12) throw new SecureChannelException("bad key or iv length");
        return new AesGcm(key, TagLength);
    }

    private static byte[] Nonce(byte[] iv, long sequence)
    {
        var nonce = (byte[])iv.Clone();
        Span<byte> seq = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(seq, sequence);
        for (int i = 0; i < 8; i++) nonce[4 + i] ^= seq[i];
        return nonce;
    }

    private static byte[] Aad(ReadOnlySpan<byte> header, byte direction) => [header[0], header[1], direction];
}

public sealed class SecureChannelException(string message) : Exception(message);
