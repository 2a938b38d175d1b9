namespace Mirage.Core.Shn;

/// <summary>The table format's payload scrambling. Applying it twice gives the input back.</summary>
public static class ShnCipher
{
    public static byte[] Transform(ReadOnlySpan<byte> data)
    {
        var output = new byte[data.Length];
        // The key runs from the last byte to the first, starting from the length.
        byte key = (byte)data.Length;
        for (int i = data.Length - 1; i >= 0; i--)
        {
            output[i] = (byte)(data[i] ^ key);
            key = (byte)(((byte)((i & 0x0F) + 0x55)) ^ (byte)(i * 11) ^ key ^ 0xAA);
        }
        return output;
    }
}
