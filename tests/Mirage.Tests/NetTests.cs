using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Mirage.Core.Eos;
using Mirage.Core.Net;

namespace Mirage.Tests;

public sealed class NetTests
{
    /// <summary>
    /// Both ends share one Keys: two 32-byte keys with 12-byte nonces. isServer picks which pair
    /// seals and which opens, so a side cannot read its own records back (the reflected case
    /// below).
    /// </summary>
    private static readonly SecureChannel.Keys Keys = new(
        RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(12),
        RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(12));

    private static async Task<(NetworkStream A, NetworkStream B)> ConnectedPair()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped once the single
        // connection is accepted.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (client.GetStream(), server.GetStream());
    }

    [Fact]
    public async Task SecureStreamCarriesALargeWriteBothWays()
    {
        var (a, b) = await ConnectedPair();
        using var client = new SecureStream(a, Keys, isServer: false);
        using var server = new SecureStream(b, Keys, isServer: true);
        // 40000 bytes are written in one call and must arrive as 3 records each way.
        var data = RandomNumberGenerator.GetBytes(40000);

        await client.WriteAsync(data);
        var got = new byte[data.Length];
        await server.ReadExactlyAsync(got);
        await server.WriteAsync(got);
        var back = new byte[data.Length];
        await client.ReadExactlyAsync(back);

        Assert.Equal(data, back);
        Assert.Equal(3, client.RecordsOut);
        Assert.Equal(3, server.RecordsIn);
        Assert.Equal(3, client.RecordsIn);
        // BytesIn counts payload bytes only, matching the 40000 written rather than the larger
        // wire size.
        Assert.Equal(40000, server.BytesIn);
    }

    private static async Task<byte[]> Sealed(params string[] writes)
    {
        var wire = new MemoryStream();
        using var client = new SecureStream(wire, Keys, isServer: false);
        foreach (var w in writes) await client.WriteAsync(Encoding.ASCII.GetBytes(w));
        return wire.ToArray();
    }

    [Fact]
    public async Task TamperedReplayedOrReflectedRecordsKillTheStream()
    {
        var one = await Sealed("hello");
        var flipped = (byte[])one.Clone();
        // A single flipped bit inside the sealed record must fail authentication.
        flipped[4] ^= 1;
        // The same record sent twice: the first copy reads fine, the second must be refused.
        var replayed = one.Concat(one).ToArray();

        // Each case is (wire bytes, read as server, one good record read first). The third case
        // reads a client's record as a client.
        foreach (var (wire, asServer, goodFirst) in new[] { (flipped, true, false), (replayed, true, true), (one, false, false) })
        {
            using var reader = new SecureStream(new MemoryStream(wire), Keys, asServer);
            var buf = new byte[5];
            if (goodFirst) await reader.ReadExactlyAsync(buf);
            await Assert.ThrowsAsync<SecureChannelException>(async () => await reader.ReadAsync(buf));
            // After a failure the stream is dead both ways, and writing throws too.
            await Assert.ThrowsAsync<SecureChannelException>(async () => await reader.WriteAsync(buf));
        }

        using var clean = new SecureStream(new MemoryStream(one), Keys, isServer: true);
        var text = new byte[5];
        await clean.ReadExactlyAsync(text);
        Assert.Equal("hello", Encoding.ASCII.GetString(text));
        // Input ending on a record boundary reads as a clean end (0).
        Assert.Equal(0, await clean.ReadAsync(text));

        using var cut = new SecureStream(new MemoryStream(one[..^3]), Keys, isServer: true);
        // A record cut 3 bytes short must throw instead of passing for end of stream.
        await Assert.ThrowsAsync<SecureChannelException>(async () => await cut.ReadAsync(text));
    }

    /// <summary>
    /// Stands in for the relay server, which is not in the repo: a WebSocket listener on
    /// 127.0.0.1 that echoes what the launcher end sends and notes how the connection ended;
    /// with closeFirst it closes the connection itself on the first message.
    /// </summary>
    private sealed class EchoRelay : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly bool _closeFirst;
        public readonly TaskCompletionSource<WebSocketMessageType> Ended = new();
        public Uri Address { get; }

        public EchoRelay(bool closeFirst = false)
        {
            _closeFirst = closeFirst;
            // A throwaway TcpListener finds a free port, then frees it so HttpListener can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Address = new Uri($"ws://127.0.0.1:{port}/");
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            var context = await _listener.GetContextAsync();
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buf = new byte[4096];
            try
            {
                while (true)
                {
                    var got = await ws.ReceiveAsync(buf, CancellationToken.None);
                    if (got.MessageType == WebSocketMessageType.Close)
                    {
                        // Close arrived first, so the launcher end started the close. Answering
                        // with CloseOutputAsync completes the handshake.
                        Ended.TrySetResult(WebSocketMessageType.Close);
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    if (_closeFirst)
                    {
                        // Completes only when the launcher end answers the Close.
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        Ended.TrySetResult(WebSocketMessageType.Close);
                        return;
                    }
                    await ws.SendAsync(buf.AsMemory(0, got.Count), WebSocketMessageType.Binary, true, CancellationToken.None);
                }
            }
            catch (WebSocketException) { Ended.TrySetResult(WebSocketMessageType.Binary); }
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task LinkRelayCarriesBytesAndClosesCleanly()
    {
        using var relay = new EchoRelay();
        using var link = LinkRelay.Start(relay.Address);
        using var game = new TcpClient();
        await game.ConnectAsync(IPAddress.Loopback, link.Port);
        var stream = game.GetStream();
        await stream.WriteAsync("ping"u8.ToArray());
        var back = new byte[4];
        // WaitAsync turns a hang into a timeout failure instead of a stuck run.
        await stream.ReadExactlyAsync(back).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("ping", Encoding.ASCII.GetString(back));

        // Closing the game's socket must make the link send a WebSocket Close, not just drop the
        // connection.
        game.Close();
        Assert.Equal(WebSocketMessageType.Close, await relay.Ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // The relay closing first gets its Close answered, and the game's socket is closed.
        using var closing = new EchoRelay(closeFirst: true);
        using var link2 = LinkRelay.Start(closing.Address);
        using var game2 = new TcpClient();
        await game2.ConnectAsync(IPAddress.Loopback, link2.Port);
        await game2.GetStream().WriteAsync("bye"u8.ToArray());
        Assert.Equal(WebSocketMessageType.Close, await closing.Ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A read of 0 shows the link closed the game's TCP socket after the relay closed.
        Assert.Equal(0, await game2.GetStream().ReadAsync(back).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void EacFramesAndMessagesRoundTripAndRefuseBadInput()
    {
        var frame = EacFrame.Build(EacChannel.Ping, [1, 2, 3]);
        // Four bytes of a six-byte frame are NeedMore, not Malformed. A 3-byte payload takes 6
        // bytes in all.
        Assert.Equal(EacFrame.ReadStatus.NeedMore, EacFrame.TryRead(frame.AsSpan(0, 4), out _, out _, out _));
        Assert.Equal(EacFrame.ReadStatus.Complete, EacFrame.TryRead(frame, out var type, out var payload, out var used));
        Assert.Equal((EacChannel.Ping, 6), (type, used));
        Assert.Equal(new byte[] { 1, 2, 3 }, payload.ToArray());
        // Malformed input is refused outright rather than answered with NeedMore.
        Assert.Equal(EacFrame.ReadStatus.Malformed, EacFrame.TryRead(new byte[] { 0x08, 0x02, 1 }, out _, out _, out _));
        // MaxPayload itself is the largest allowed size.
        Assert.Throws<ArgumentException>(() => EacFrame.Build(1, new byte[EacFrame.MaxPayload + 1]));

        var puid = new string('a', 32);
        Assert.True(EacFrame.TryRead(EacChannel.BuildClientHello("tok", puid), out _, out var hello, out _) == EacFrame.ReadStatus.Complete);
        Assert.True(EacChannel.TryParseClientHello(hello, out var token, out var id));
        Assert.Equal(("tok", puid), (token, id));
        Assert.False(EacChannel.TryParseClientHello("K tok\nP ABC\n"u8, out _, out _));
        Assert.False(EacChannel.TryParseTokenUpdate("K a\nb\n"u8, out _));
        // Spaces and newlines become '_'. The builders apply this too, as "kick now" shows below.
        Assert.Equal("a_b_c", EacChannel.CleanText("a b\nc"));

        EacFrame.TryRead(EacService.BuildRegister(7, puid, "1.2.3.4"), out _, out var reg, out _);
        Assert.True(EacService.TryParseRegister(reg, out var rid, out var rpuid, out var ip));
        Assert.Equal((7u, puid, "1.2.3.4"), (rid, rpuid, ip));
        // One trailing byte makes the parse fail, so the payload must be used up exactly.
        Assert.False(EacService.TryParseRegister([.. reg, 0], out _, out _, out _));
        EacFrame.TryRead(EacService.BuildActionRequired(7, 1, 2, "kick now"), out _, out var action, out _);
        Assert.True(EacService.TryParseActionRequired(action, out _, out var a, out var r, out var text));
        Assert.Equal((1u, 2u, "kick_now"), (a, r, text));
    }

    [Fact]
    public void DownloadLimiterCapsPerAddress()
    {
        var now = DateTimeOffset.UnixEpoch;
        // Two downloads at once, 1000 bytes per hour. The clock is injected so the hour can be
        // advanced without waiting.
        var limiter = new DownloadLimiter(2, 1000, clock: () => now);
        var ip = IPAddress.Parse("203.0.113.5");

        var first = limiter.TryStart(ip, 400, out _, out _);
        var second = limiter.TryStart(ip, 400, out _, out _);
        Assert.Null(limiter.TryStart(ip, 1, out var refusal, out _));
        Assert.Equal(DownloadLimiter.Refusal.Concurrent, refusal);
        first!.Dispose();
        // A second Dispose is a no-op: one download stays active. Bytes already granted still
        // count (800).
        first.Dispose();
        Assert.Equal((800L, 1), limiter.Usage(ip));
        // 800 used + 400 asked exceeds 1000. Both starts happened at the same instant, so the
        // retry is the full hour.
        Assert.Null(limiter.TryStart(ip, 400, out refusal, out var retry));
        Assert.Equal((DownloadLimiter.Refusal.Hourly, TimeSpan.FromHours(1)), (refusal, retry));
        now += TimeSpan.FromHours(1);
        Assert.NotNull(limiter.TryStart(ip, 400, out _, out _));

        // These two IPv6 addresses draw on one budget. The second is refused after the first used
        // all 1000.
        limiter.TryStart(IPAddress.Parse("2001:db8::1"), 1000, out _, out _);
        Assert.Null(limiter.TryStart(IPAddress.Parse("2001:db8::ffff"), 10, out refusal, out _));
        Assert.Equal(DownloadLimiter.Refusal.Hourly, refusal);
        // Loopback is exempt: five 5000-byte starts, never disposed, pass both limits.
        for (int i = 0; i < 5; i++) Assert.NotNull(limiter.TryStart(IPAddress.Loopback, 5000, out _, out _));

        // Ranges are clamped to the length: 900-5000 of 1000 is 100, "200-" is 800, "-5" is 5. A
        // multi-range request counts as the whole 1000.
        Assert.Equal(100, DownloadLimiter.RequestedBytes("bytes=900-5000", 1000));
        Assert.Equal(800, DownloadLimiter.RequestedBytes("bytes=200-", 1000));
        Assert.Equal(5, DownloadLimiter.RequestedBytes("bytes=-5", 1000));
        Assert.Equal(1000, DownloadLimiter.RequestedBytes("bytes=0-1,5-6", 1000));
    }
}
