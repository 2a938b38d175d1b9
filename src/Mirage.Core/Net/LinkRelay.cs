using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace Mirage.Core.Net;

/// A loopback TCP door (127.0.0.1:P) that the game talks to exactly as it talks to a LAN
/// server — connect, send, receive, nothing more — with every byte carried over a WebSocket
/// to the relay. The game's one address never changes while the path behind it does.
///
/// Every connection the game opens gets its own WebSocket.
public sealed class LinkRelay : IDisposable
{
    /// The loopback port the game should be pointed at.
    public int Port { get; }

    /// Live carried connections.
    public int OpenConnections => Volatile.Read(ref _open);

    private readonly Uri _relay;
    private readonly Action<string>? _log;
    private readonly IReadOnlyDictionary<string, string>? _headers;
    /// <summary>
    /// Port 0 lets the OS choose a free port, and binding to loopback keeps the door unreachable
    /// from other machines.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();
    private int _open;

    private LinkRelay(Uri relay, Action<string>? log, IReadOnlyDictionary<string, string>? headers)
    {
        _relay = relay;
        _log = log;
        _headers = headers;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs without being awaited; Dispose ends it by cancelling and stopping
        // the listener.
        _ = AcceptLoopAsync();
    }

    public static LinkRelay Start(Uri relay, Action<string>? log = null,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        // Only ws and wss are accepted, because ClientWebSocket accepts nothing else.
        if (relay.Scheme is not ("wss" or "ws"))
            throw new ArgumentException("relay must be a ws(s):// address", nameof(relay));
        return new LinkRelay(relay, log, headers);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) { break; } // disposed
            _ = Task.Run(() => CarryAsync(client)); // one carry per game connection, never blocking accept
        }
    }

    private async Task CarryAsync(TcpClient client)
    {
        // The count includes carries still connecting, and the finally below always reverses it.
        Interlocked.Increment(ref _open);
        var ws = new ClientWebSocket();
        try
        {
            ws.Options.SetRequestHeader("X-Mirage-Link", "1");
            if (_headers != null)
                foreach (var (k, v) in _headers) ws.Options.SetRequestHeader(k, v);
            // Keep-alives stop an idle game connection from being dropped along the way.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            string why = "done";
            try
            {
                client.NoDelay = true; // game packets are small and latency-bound
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // Connecting gives up after 15 seconds or when the relay is disposed, whichever
                // comes first.
                connect.CancelAfter(TimeSpan.FromSeconds(15));
                // IPv4 only: a default connect may pick IPv6, and the relay would then see the
                // carry arrive from a different address than the client's other channels.
                using var handler = new SocketsHttpHandler
                {
                    ConnectCallback = ConnectIPv4Async
                };
                using var invoker = new HttpMessageInvoker(handler);
                // This overload sends the upgrade through the handler above, so ConnectIPv4Async
                // makes the socket.
                await ws.ConnectAsync(_relay, invoker, connect.Token);
                var stream = client.GetStream();
                // Linked to the relay's token, so Dispose also stops both pumps.
                using var both = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                var gameToRelay = Task.Run(async () =>
                {
                    var buf = new byte[64 * 1024];
                    while (true)
                    {
                        int n = await stream.ReadAsync(buf, both.Token);
                        if (n == 0) break;
                        // Each read becomes one complete binary message. The game sees a byte
                        // stream, so message boundaries carry no meaning.
                        await ws.SendAsync(buf.AsMemory(0, n), WebSocketMessageType.Binary, true, both.Token);
                    }
                });
                var relayToGame = Task.Run(async () =>
                {
                    var buf = new byte[64 * 1024];
                    while (true)
                    {
                        // A message may arrive in fragments; each fragment is written as it comes,
                        // because only the byte order matters.
                        var got = await ws.ReceiveAsync(buf.AsMemory(), both.Token);
                        if (got.MessageType == WebSocketMessageType.Close) break;
                        if (got.Count > 0) await stream.WriteAsync(buf.AsMemory(0, got.Count), both.Token);
                    }
                });
                // either end going away ends the carry
                if (await Task.WhenAny(gameToRelay, relayToGame) == gameToRelay && ws.State == WebSocketState.Open)
                {
                    // The game is gone: the Close frame goes out before the pumps are stopped,
                    // since cancelling the receive aborts the WebSocket.
                    using var closing = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", closing.Token);
                }
                // This stops whichever pump is still running.
                both.Cancel();
            }
            catch (Exception ex) { why = ex.GetType().Name; }
            finally
            {
                // Tell the relay the carry is over.
                try { if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseOutputAsync(
                    WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (Exception) { }
                // Closing the game socket tells the game the connection is gone.
                client.Dispose();
                Interlocked.Decrement(ref _open);
                // Only carries that ended on an exception are logged, as the exception's type
                // name.
                if (why != "done") _log?.Invoke(why);
            }
        }
        finally { ws.Dispose(); }
    }

    private static async ValueTask<Stream> ConnectIPv4Async(SocketsHttpConnectionContext ctx,
        CancellationToken ct)
    {
        // Only IPv4 (A) records are asked for.
        var ips = await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, AddressFamily.InterNetwork, ct);
        if (ips.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            { NoDelay = true };
        // ConnectAsync tries each address in turn. The returned stream owns the socket, and a
        // failed connect disposes it here.
        try { await s.ConnectAsync(ips, ctx.DnsEndPoint.Port, ct); return new NetworkStream(s, ownsSocket: true); }
        catch { s.Dispose(); throw; }
    }

    /// <summary>
    /// Live carries are cancelled, not awaited; each one closes its own sockets as it unwinds.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
