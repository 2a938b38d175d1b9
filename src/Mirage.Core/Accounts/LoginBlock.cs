using System.Buffers.Binary;
using System.Text;

namespace Mirage.Core.Accounts;

/// <summary>
/// The login block the launcher writes for the game at offset 2048 of the shared session map:
/// "MLB1", generation (u32 at 4), serial (u32 at 8), world (12), version 1 (13), 0 (14), active
/// flag (15), tick ms (u32 at 16), ticket life ms (u32 at 20), then the account, the ticket and the
/// request event name, each as a u16 length and its UTF-8 bytes. Little-endian; at most 2048 bytes.
/// </summary>
public static class LoginBlock
{
    public const int MaxLength = 2048;
    public const int ActiveOffset = 15;
    public const int HeaderLength = 24;

    public static byte[] Build(uint generation, uint serial, byte world, byte active, string account,
        string? ticket, string requestEventName, uint tickMs, uint ttlMs)
    {
        byte[][] fields = [Encoding.UTF8.GetBytes(account), Encoding.UTF8.GetBytes(ticket ?? ""), Encoding.UTF8.GetBytes(requestEventName)];
        int length = HeaderLength + fields.Sum(f => 2 + f.Length);
        if (length > MaxLength)
            throw new ArgumentException($"A login block is at most {MaxLength} bytes.");
        var block = new byte[length];
        "MLB1"u8.CopyTo(block);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(4), generation);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(8), serial);
        block[12] = world;
        block[13] = 1;
        block[ActiveOffset] = active;
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(16), tickMs);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(20), ttlMs);
        int at = HeaderLength;
        foreach (var f in fields)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(at), (ushort)f.Length);
            f.CopyTo(block, at + 2);
            at += 2 + f.Length;
        }
        return block;
    }
}
