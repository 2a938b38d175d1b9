using System.Buffers.Binary;
using Mirage.Browser;
using Mirage.Core;

namespace Mirage.Tests;

public sealed class BrowserTests
{
    /// <summary>
    /// SelectedCount is at least 1, even when no rects are given.
    /// </summary>
    private static BrowserRequest Snapshot(string nonce, params ElementRect[] rects) => new()
    {
        Type = "snapshot", Nonce = nonce, Width = 1000, Height = 800, SelectedCount = Math.Max(1, rects.Length), Rects = rects,
    };

    /// <summary>
    /// A 32-character nonce that request validation accepts.
    /// </summary>
    private static readonly string Nonce = new('a', 32);

    [Fact]
    public async Task MessagesRoundTripOverTheFraming()
    {
        var stream = new MemoryStream();
        var request = Snapshot(Nonce, new ElementRect("e1", 10, 20, 100, 50));
        await BrowserProtocol.WriteAsync(stream, request);
        await BrowserProtocol.WriteAsync(stream, new BrowserFrame { Window = 7, Client = new ScreenRect(1, 2, 3, 4), Rects = [new(5, 6, 7, 8)] });
        await BrowserProtocol.WriteAsync(stream, new BrowserReply { Connected = true, Rate = 10, ClearToken = "c1" });
        stream.Position = 0;

        var readRequest = (await BrowserProtocol.ReadAsync<BrowserRequest>(stream))!;
        Assert.Equal(("snapshot", Nonce, 1), (readRequest.Type, readRequest.Nonce, readRequest.SelectedCount));
        Assert.Equal(request.Rects, readRequest.Rects);
        var frame = (await BrowserProtocol.ReadAsync<BrowserFrame>(stream))!;
        Assert.Equal((7L, new ScreenRect(1, 2, 3, 4), new ScreenRect(5, 6, 7, 8)), (frame.Window, frame.Client, frame.Rects.Single()));
        var reply = (await BrowserProtocol.ReadAsync<BrowserReply>(stream))!;
        // State was never set, so it keeps "offline" even with Connected true.
        Assert.Equal((true, 10, "c1", "offline"), (reply.Connected, reply.Rate, reply.ClearToken, reply.State));
        // At the end of the stream ReadAsync returns null rather than throwing.
        Assert.Null(await BrowserProtocol.ReadAsync<BrowserReply>(stream));
    }

    [Fact]
    public async Task FramingRefusesBadLengths()
    {
        // A declared length of 1 and one past MaximumMessageBytes are both refused with
        // InvalidDataException.
        foreach (var length in new[] { 1, BrowserProtocol.MaximumMessageBytes + 1 })
        {
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, length);
            await Assert.ThrowsAsync<InvalidDataException>(() => BrowserProtocol.ReadAsync<BrowserReply>(new MemoryStream([.. header, .. "{}"u8])));
        }
        // Two bytes cannot fill the 4-byte length header, so the read throws EndOfStreamException
        // instead of returning null.
        await Assert.ThrowsAsync<EndOfStreamException>(() => BrowserProtocol.ReadAsync<BrowserReply>(new MemoryStream([8, 0])));
        // Writing is bounded too: a token of MaximumMessageBytes characters pushes the JSON past
        // the limit.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BrowserProtocol.WriteAsync(new MemoryStream(), new BrowserReply { ClearToken = new string('x', BrowserProtocol.MaximumMessageBytes) }));
    }

    [Fact]
    public void RequestValidation()
    {
        // A width of 1000.5 on a 1000-wide page passes, but x 995 + width 10 = 1005 fails. The
        // allowed overhang is under 5.
        Assert.True(Snapshot(Nonce, new ElementRect("e1", 0, 0, 1000.5, 800)).IsValid);
        Assert.False(Snapshot("xyz", new ElementRect("e1", 0, 0, 10, 10)).IsValid);
        Assert.False(Snapshot(new string('g', 32)).IsValid);
        Assert.False(Snapshot(Nonce, new ElementRect("e1", 995, 0, 10, 10)).IsValid);
        // SelectedCount has to match the number of rects, and duplicate element ids are refused.
        Assert.False((Snapshot(Nonce, new ElementRect("e1", 0, 0, 10, 10), new ElementRect("e2", 0, 0, 10, 10)) with { SelectedCount = 1 }).IsValid);
        Assert.False(Snapshot(Nonce, new ElementRect("e1", 0, 0, 10, 10), new ElementRect("e1", 5, 5, 10, 10)).IsValid);
        var tooMany = Enumerable.Range(0, BrowserProtocol.MaximumElements + 1).Select(i => new ElementRect("e" + i, 0, 0, 1, 1)).ToArray();
        Assert.False(Snapshot(Nonce, tooMany).IsValid);
        Assert.Equal("chrome-extension://" + BrowserProtocol.ExtensionId + "/", BrowserProtocol.Origin);
    }
}

public sealed class BrowserExtensionTests
{
    /// <summary>
    /// Goes five levels up from the test output folder to reach the repository root.
    /// </summary>
    private static string Repo(string path) => Path.Combine(AppContext.BaseDirectory, "../../../../..", path);

    [Fact]
    public void ExtensionIdOriginAndHostManifestAgree()
    {
        using var extension = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Repo("src/Mirage/BrowserExtension/manifest.json")));
        // Chrome's id: the first 16 bytes of SHA-256 over the key, each nibble as a letter a-p.
        var hash = System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(extension.RootElement.GetProperty("key").GetString()!));
        var id = string.Concat(Convert.ToHexStringLower(hash)[..32].Select(c => (char)('a' + Convert.ToInt32(c.ToString(), 16))));
        Assert.Equal(BrowserProtocol.ExtensionId, id);
        Assert.Contains("nativeMessaging", extension.RootElement.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));

        using var host = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Repo("src/Mirage.BrowserHost/com.quatevan.mirage.json")));
        Assert.Equal(BrowserProtocol.HostName, host.RootElement.GetProperty("name").GetString());
        // The host manifest has to allow exactly one origin: the extension's own.
        Assert.Equal([BrowserProtocol.Origin], host.RootElement.GetProperty("allowed_origins").EnumerateArray().Select(o => o.GetString()));
        Assert.Contains(BrowserProtocol.HostName, File.ReadAllText(Repo("src/Mirage/BrowserExtension/background.js")));
    }
}
