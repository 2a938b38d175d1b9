/*
 * Frames JSON messages on a stream as a 4-byte little-endian length followed by a UTF-8 JSON body.
 * ReadAsync and WriteAsync share the same serializer options and the 16 KiB body limit, so one
 * side's output stays readable by the other. BrowserRequest carries a page size plus element
 * rectangles, and IsValid bounds every field. PipeName joins the current user's SID and session id
 * into a name unique to that user session.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirage.Browser;

internal static class BrowserProtocol
{
    public const string HostName = "com.quatevan.mirage";
    public const string ExtensionId = "lahpklpdlmapblhpdojfeflechomjbpf";
    public const string Origin = "chrome-extension://" + ExtensionId + "/";
    public const int MaximumElements = 16;
    public const int MaximumMessageBytes = 16 * 1024;
    public const int MaximumAgeMs = 750;

    /// <summary>
    /// Rebuilt on each access from the current identity and process.
    /// </summary>
    public static string PipeName => @"Mirage.Browser." + WindowsIdentity.GetCurrent().User!.Value + "." + Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; MaxDepth caps nesting at 12
    /// levels.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 12 };

    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken token = default)
    {
        byte[] header = new byte[4];
        // Reading one byte first lets a clean end of stream return default, while a stream ending
        // mid-header makes ReadExactlyAsync throw.
        if (await stream.ReadAsync(header.AsMemory(0, 1), token) == 0)
        {
            return default;
        }

        await stream.ReadExactlyAsync(header.AsMemory(1), token);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Two bytes is the smallest object, "{}"; header bytes 10 00 00 00 give a length of 16.
        if (length < 2 || length > MaximumMessageBytes)
        {
            throw new InvalidDataException("Invalid message length.");
        }

        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        // A body of JSON null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(body, Json) ?? throw new InvalidDataException("Empty message.");
    }

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token = default)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // Checked before the header is written, so an oversized message sends no bytes.
        if (body.Length > MaximumMessageBytes)
        {
            throw new InvalidDataException("Message too large.");
        }

        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(body, token);
        await stream.FlushAsync(token);
    }
}

internal sealed record ElementRect(string Id, double X, double Y, double Width, double Height);

internal sealed record BrowserRequest
{
    public string Type { get; init; } = "idle";
    public string Nonce { get; init; } = "";
    public double Width { get; init; }
    public double Height { get; init; }
    public int SelectedCount { get; init; }
    public ElementRect[] Rects { get; init; } = [];

    /// <summary>
    /// Each rectangle may overrun the page by 1, so Width 800 accepts X 700 with width 101; ids
    /// must be distinct.
    /// </summary>
    public bool IsValid =>
        Nonce is { Length: 32 } hex && hex.All(Uri.IsHexDigit) &&
        double.IsFinite(Width) && double.IsFinite(Height) && Width > 0 && Width <= 32768 && Height > 0 && Height <= 32768 &&
        SelectedCount is >= 0 and <= BrowserProtocol.MaximumElements &&
        Rects is not null &&
        Rects.Length <= SelectedCount &&
        Rects.All(r => r is { Id.Length: > 0 and <= 32 } &&
                       double.IsFinite(r.X) && double.IsFinite(r.Y) && double.IsFinite(r.Width) && double.IsFinite(r.Height) &&
                       r.X >= 0 && r.Y >= 0 && r.Width > 0 && r.Height > 0 &&
                       r.X + r.Width <= Width + 1 && r.Y + r.Height <= Height + 1) &&
        Rects.Select(r => r.Id).Distinct().Count() == Rects.Length;
}
