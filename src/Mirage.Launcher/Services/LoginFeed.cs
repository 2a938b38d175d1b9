/*
 * Shares login tickets with a shim through an existing named memory map. Open maps its first 4096
 * bytes, creates a randomly named auto-reset event and publishes the ticket this launch already
 * holds. RunAsync then waits on that event: each signal makes it read the account token from the
 * response area, trade it through the API for a fresh ticket and publish that into the login
 * block. Both areas use an odd/even generation counter, so neither side takes a half-written
 * record. RunAsync disposes the feed when the game exits, the token is cancelled or a wait ends
 * without a signal.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Mirage.Core.Accounts;

namespace Mirage.Launcher.Services;

/// <summary>The launcher holds the account key; this renewed login ticket arrives through the shim.</summary>
internal sealed class LoginFeed : IDisposable
{
    /// <summary>
    /// The response area sits near offset 0 and the login block starts at 2048.
    /// LoginGenerationOffset is that block's own generation field, four bytes into it, and
    /// LoginActiveOffset is the byte Dispose clears.
    /// </summary>
    private const long MapBytes = 4096;
    private const string RequestEventPrefix = "Local\\Mirage.LoginReq.";
    private const long ResponseGenerationOffset = 4;
    private const long AccountTokenLengthOffset = 8;
    private const long AccountTokenOffset = 10;
    private const int MaxAccountTokenBytes = 1024;
    private const long LoginBlockOffset = 2048;
    private const long LoginGenerationOffset = 2052;
    private const long LoginActiveOffset = 2063;

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly EventWaitHandle _event;
    private readonly string _eventName;
    private readonly ApiClient _api;
    private readonly string _account;
    private readonly string _key;
    private readonly byte _world;
    private readonly Action<string> _keyDead;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _write = new();
    /// <summary>
    /// _serial counts publications, and _seq holds the last completed even generation. Because _seq
    /// starts at 2, the first Publish writes 3 and then 4.
    /// </summary>
    private uint _serial;
    private uint _seq = 2;

    private LoginFeed(MemoryMappedFile map, MemoryMappedViewAccessor view, EventWaitHandle ev,
        string eventName, ApiClient api, string account, string key, byte world, Action<string> keyDead)
    {
        _map = map; _view = view; _event = ev; _eventName = eventName;
        _api = api; _account = account; _key = key; _world = world; _keyDead = keyDead;
    }

    /// <summary>
    /// Joins the shim's region. <paramref name="firstTicket"/> is the ticket this launch
    /// already holds, published at once.
    /// </summary>
    public static LoginFeed? Open(string mapName, string account, string key, byte world,
        string firstTicket, int ttlSeconds, ApiClient api, Action<string> keyDead)
    {
        MemoryMappedFile? map = null;
        MemoryMappedViewAccessor? view = null;
        EventWaitHandle? ev = null;
        try
        {
            map = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.ReadWrite);
            view = map.CreateViewAccessor(0, MapBytes, MemoryMappedFileAccess.ReadWrite);
            // Twelve random bytes give a 24-character hex suffix, so each feed gets its own event,
            // and the name is passed into every block Publish builds.
            string eventName = RequestEventPrefix
                + Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
            ev = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);

            var feed = new LoginFeed(map, view, ev, eventName, api, account, key, world, keyDead);
            feed.Publish(firstTicket, ttlSeconds);
            return feed;
        }
        catch (Exception e)
        {
            AppLog.Write("[LA-08]", e);
            // Handles from steps that did succeed are released in reverse order, and null tells
            // the caller that no feed exists.
            ev?.Dispose(); view?.Dispose(); map?.Dispose();
            return null;
        }
    }

    public async Task RunAsync(Task gameExited)
    {
        try
        {
            while (!gameExited.IsCompleted && !_cts.IsCancellationRequested)
            {
                Task<bool> signal = WaitAsync(_event, _cts.Token);
                // If the game exits first, the loop ends without reading a token; a false signal
                // means the wait was cancelled.
                if (await Task.WhenAny(signal, gameExited).ConfigureAwait(false) == gameExited) break;
                if (!await signal.ConfigureAwait(false)) break;

                string? token = CurrentToken();
                // A missing or unreadable token is logged, and the loop goes back to waiting
                // instead of calling the API.
                if (token is null) { AppLog.Write("[LA-04]"); continue; }

                ApiClient.TicketResult r = await _api.LauncherTicketAsync(_key, token, _cts.Token)
                    .ConfigureAwait(false);
                if (r is { Ok: true, Ticket: { } ticket })
                {
                    Publish(ticket, r.Ttl);
                    AppLog.Write("[LA-03]");
                    continue;
                }

                AppLog.Write(r.Error == "unreachable" ? "[LA-05]" : "[LA-04]");
                // For these two errors the owner is told through _keyDead, and an empty ticket
                // with zero TTL replaces the published one. Any other failure leaves the previous
                // ticket in place.
                if (r.Error is "signed_out" or "password_changed")
                {
                    _keyDead(_account);
                    // The shim must not keep reusing a seat the server has already revoked.
                    Publish(null, 0);
                }
                await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { AppLog.Write("[LA-04]", e); }
        finally { Dispose(); }
    }

    // RegisteredWaitHandle rather than Task.Run per wait: a feed can hold its event open for the
    // length of a game, and tying a pool thread to that for every launch would waste it.
    private static Task<bool> WaitAsync(WaitHandle handle, CancellationToken ct)
    {
        // With an infinite timeout, timedOut stays false, so a signal gives true and only
        // cancellation gives false. RunContinuationsAsynchronously keeps the awaiting loop off the
        // callback thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var reg = ThreadPool.RegisterWaitForSingleObject(handle,
            (_, timedOut) => tcs.TrySetResult(!timedOut), null, Timeout.Infinite, executeOnlyOnce: true);
        var cancel = ct.Register(() => { reg.Unregister(null); tcs.TrySetResult(false); });
        // Once the wait ends either way, both registrations are dropped, so the signals of a long
        // game don't pile them up on the feed's token.
        _ = tcs.Task.ContinueWith(_ => { cancel.Unregister(); reg.Unregister(null); }, TaskScheduler.Default);
        return tcs.Task;
    }

    private void Publish(string? ticket, int ttlSeconds)
    {
        lock (_write)
        {
            _serial++;
            // The block carries _seq + 2, the even generation this call ends on. Its TTL is
            // clamped at zero and converted to milliseconds, so ttlSeconds 300 becomes 300000.
            byte[] block = LoginBlock.Build(_seq + 2, _serial, _world,
                1, _account, ticket, _eventName,
                (uint)Environment.TickCount, (uint)Math.Max(0, ttlSeconds) * 1000);

            // Odd generation -> data -> even generation, fenced so a reader never takes a
            // half-written block. The block's own generation bytes are written separately.
            _view.Write(LoginGenerationOffset, _seq + 1);
            Thread.MemoryBarrier();
            // Bytes 0–3 and 8 onward are copied. Bytes 4–7 are the generation field at 2052, and
            // only the surrounding generation writes set them.
            _view.WriteArray(LoginBlockOffset, block, 0, 4);
            _view.WriteArray(
                LoginBlockOffset + 8,
                block,
                8,
                block.Length - 8);
            Thread.MemoryBarrier();
            _seq += 2;
            _view.Write(LoginGenerationOffset, _seq);
            // The local copy holding the ticket is zeroed once it is in the map.
            Array.Clear(block);
        }
    }

    private string? CurrentToken()
    {
        for (int attempt = 0; attempt < 16; attempt++)
        {
            // Any other four-byte header means the region is not in the expected layout, so no
            // token is returned.
            if (_view.ReadByte(0) != (byte)'M' || _view.ReadByte(1) != (byte)'T'
                || _view.ReadByte(2) != (byte)'K' || _view.ReadByte(3) != (byte)'1')
                return null;
            uint gen = _view.ReadUInt32(ResponseGenerationOffset);
            // An odd generation means a write is in progress, so the reader yields and retries, up
            // to 16 times before returning null.
            if ((gen & 1) != 0) { Thread.Yield(); continue; }

            int length = _view.ReadUInt16(AccountTokenLengthOffset);
            // A length of zero or above 1024 is rejected, which keeps the copy inside the response
            // area.
            if (length is <= 0 or > MaxAccountTokenBytes) return null;
            var bytes = new byte[length];
            _view.ReadArray(
                AccountTokenOffset,
                bytes,
                0,
                length);
            Thread.MemoryBarrier();
            // If the generation changed after the copy, a write overlapped it, so the bytes are
            // discarded and read again.
            if (_view.ReadUInt32(ResponseGenerationOffset) != gen) { Thread.Yield(); continue; }
            return Encoding.ASCII.GetString(bytes);
        }
        return null;
    }

    public void Dispose()
    {
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { }
        // Taking the write lock keeps this from interleaving with a Publish. Any failure is
        // ignored so that the handles below are still released.
        try { lock (_write) _view.Write(LoginActiveOffset, (byte)0); } catch { }
        _event.Dispose();
        _view.Dispose();
        _map.Dispose();
    }
}
