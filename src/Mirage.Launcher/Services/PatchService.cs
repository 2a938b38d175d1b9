using System.IO;
using System.Net;
using System.Security;
using System.Net.Http.Headers;
using Mirage.Core.Patching;
using Mirage.Integrity;

namespace Mirage.Launcher.Services;

public sealed partial class PatchService : IDisposable
{
    private readonly LauncherConfig _cfg;
    private readonly HttpClient _http;
    private readonly Func<string> _patchBase;
    private readonly string _clientDir;
    private readonly SlicePass.VersionStore? _sliceVersions;
    private readonly IReadOnlyList<string> _trustedKeys;

    /// <summary>
    /// Follows the configured patch URL, which is read again whenever it is used.
    /// </summary>
    public PatchService(LauncherConfig cfg) : this(cfg, () => cfg.PatchBaseUrl, cfg.ClientDirectory, null)
    {
    }

    // Read again on each use, so a relay started meanwhile is followed.
    private Uri PatchBase => new(_patchBase().TrimEnd('/') + "/");

    /// Validators kept across attempts, keyed by path. The ETag belongs to one
    /// version of the server's file, the content hash to ours; a response that
    /// no longer carries the first means the object changed between the two
    /// requests, and a range of the new object grafted onto the old one's
    /// prefix is a file that matches neither hash.
    private readonly Dictionary<string, (string Version, RangeConditionHeaderValue? IfRange)> _parts =
        new(StringComparer.OrdinalIgnoreCase);

    // One frozen game version's update: the manifest is verified against the
    // given trusted keys, and the files land in that version's directory.
    public PatchService(LauncherConfig cfg, Func<string> baseUrl, string clientDirectory,
        SlicePass.VersionStore? sliceVersions, IReadOnlyList<string>? trustedKeys = null)
    {
        _trustedKeys = trustedKeys ?? cfg.ManifestPublicKeyPems;
        _cfg = cfg;
        // There is no overall client timeout. The manifest fetch and each read carry their own, so
        // a large file is limited by silence, not by how long it takes.
        _http = ApiClient.CreateHttpClient(cfg, Timeout.InfiniteTimeSpan);
        _patchBase = baseUrl;
        _clientDir = clientDirectory;
        _sliceVersions = sliceVersions;
    }

    /// <summary>
    /// True only when the last pass went through the whole manifest.
    /// </summary>
    public bool LastPassComplete { get; private set; }

    public Task<PatchManifest> RunAsync(IProgress<PatchProgress> progress, CancellationToken ct)
        => RunAsync(progress, null, ct);

    public async Task<PatchManifest> RunAsync(
        IProgress<PatchProgress> progress, PauseGate? pause, CancellationToken ct)
    {
        // Cleared first, so any exception in the pass leaves it false.
        LastPassComplete = false;
        progress.Report(new PatchProgress(PatchPhase.Fetching, 0, 0, 0, 0, 0, "manifest.json"));
        var manifest = await FetchManifestAsync(ct);

        // For a versioned update only the files this manifest marks as checked are hashed. The set
        // compares paths case-insensitively, like _parts.
        Func<string, bool> isChecked = _sliceVersions is not null
            ? manifest.Files.Where(SliceManifest.IsChecked).Select(f => f.Path).ToHashSet(
                StringComparer.OrdinalIgnoreCase).Contains
            : CheckedFiles.IsChecked;

        var plan = await PatchPlanner.PlanAsync(manifest, _clientDir, Hashing.Sha256FileAsync,
            new Progress<(int Done, int Total)>(p => progress.Report(
                new PatchProgress(PatchPhase.Checking, p.Done, p.Total, 0, 0, 0))),
            ct, isChecked, InstalledFiles.Load(_clientDir));
        LastHashedFiles = plan.HashedFiles;

        // Starts from what the plan confirmed. Downloaded files are added one by one, so a save
        // mid-pass holds only finished files.
        var record = new Dictionary<string, string>(plan.Confirmed, StringComparer.OrdinalIgnoreCase);
        if (plan.IsUpToDate)
        {
            // A pass that only confirmed what is installed still writes the
            // record, so it can never have been written stale.
            InstalledFiles.Save(_clientDir, record);
            CompletePass(manifest);
            progress.Report(new PatchProgress(PatchPhase.Done, plan.TotalFiles, plan.TotalFiles, 0, 0, 0));
            return manifest;
        }

        // Before any download: whether the disk fits is known from the plan,
        // not afterwards.
        if (_sliceVersions is not null)
        {
            LastBytesToDownload = SlicePass.BytesNeeded(plan);
            SlicePass.EnsureRoom(LastBytesToDownload,
                new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_clientDir))!).AvailableFreeSpace);
        }

        long bytesDone = 0;
        int filesDone = 0;
        var window = new SpeedWindow();
        LastBytesToDownload = plan.BytesToDownload;

        var lastSave = System.Diagnostics.Stopwatch.StartNew();
        foreach (var file in plan.ToDownload)
        {
            ct.ThrowIfCancellationRequested();
            var startBytes = bytesDone;
            // Paused is not cancelled: the socket was cancelled from inside and
            // the download restarts where the part file says it stopped. The
            // record is saved first, so a closed launcher resumes too.
            while (true)
            {
                if (pause is not null && pause.IsPaused)
                {
                    InstalledFiles.Save(_clientDir, record);
                    await pause.WaitAsync(ct);
                    // Restarting the window keeps the paused time out of the next speed reading.
                    window = new SpeedWindow();
                }
                // The token is read again on every attempt. The catch below swallows a failure
                // only when this token fired and the caller's did not.
                var pauseToken = pause?.Token ?? CancellationToken.None;
                try
                {
                    await DownloadOneAsync(file, (onDisk, read) =>
                    {
                        // Progress is rebuilt from startBytes on every callback, so an attempt
                        // that restarts from a shorter prefix moves the bar back instead of
                        // counting bytes twice.
                        bytesDone = startBytes + onDisk;
                        if (read > 0) window.Add(read);
                        progress.Report(new PatchProgress(PatchPhase.Downloading, filesDone,
                            plan.ToDownload.Count, bytesDone, plan.BytesToDownload,
                            window.BytesPerSecond, file.Path));
                    }, ct, pauseToken);
                    break;
                }
                catch (Exception) when (pauseToken.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    // restart from the kept prefix
                }
            }

            // A piece's directory is extracted the moment its part is whole.
            if (_sliceVersions is not null && SliceManifest.IsUnpacked(file))
                await InstallPieceAsync(file, ct);

            // Set to the exact size whatever the callbacks reported, so the next file starts from
            // a correct total.
            bytesDone = startBytes + file.Size;
            // The hash is recorded only after the download and any piece install finished, so the
            // record never lists a file that is not complete.
            record[file.Path] = file.Sha256;
            progress.Report(new PatchProgress(PatchPhase.Downloading, ++filesDone,
                plan.ToDownload.Count, bytesDone, plan.BytesToDownload,
                window.BytesPerSecond, file.Path));

            // The record is what keeps an interrupted update from re-hashing
            // everything, but it is only useful if it is written DURING the
            // pass - not once at the end, which an abort never reaches.
            if (lastSave.Elapsed > TimeSpan.FromSeconds(5))
            {
                InstalledFiles.Save(_clientDir, record);
                lastSave.Restart();
            }
        }

        InstalledFiles.Save(_clientDir, record);
        CompletePass(manifest);
        progress.Report(new PatchProgress(PatchPhase.Done, plan.TotalFiles, plan.TotalFiles,
            bytesDone, plan.BytesToDownload, 0));
        return manifest;
    }

    /// <summary>
    /// For a versioned update, removes stale packs and pieces and remembers
    /// the manifest's version; then marks the pass complete.
    /// </summary>
    private void CompletePass(PatchManifest manifest)
    {
        if (_sliceVersions is not null)
        {
            if (SlicePass.RemoveStalePacks(_clientDir, manifest)
                + PieceExtractor.RemoveStale(_clientDir, manifest) > 0)
                AppLog.Write("[NC-07]");
            // The version is remembered only after the stale files are gone.
            _sliceVersions.Remember(manifest.Version);
        }

        LastPassComplete = true;
    }

    private async Task InstallPieceAsync(PatchFile file, CancellationToken ct)
    {
        // On invalid data the part is re-fetched once and installed again.
        try
        {
            await Task.Run(() => PieceExtractor.Install(_clientDir, file), ct).ConfigureAwait(false);
        }
        catch (InvalidDataException e)
        {
            AppLog.Write("[NC-13]", e);
            // CancellationToken.None as the pause token: a pause cannot interrupt the re-fetch. If
            // the second install fails too, its exception propagates.
            await DownloadOneAsync(file, (_, _) => { }, ct, CancellationToken.None).ConfigureAwait(false);
            await Task.Run(() => PieceExtractor.Install(_clientDir, file), ct).ConfigureAwait(false);
        }
        AppLog.Write("[NC-14]");
    }

    public long LastBytesToDownload { get; private set; }

    // The number of files hashed in the last pass.
    public int LastHashedFiles { get; private set; }

    /// <summary>
    /// The game executable is verified after the update. A missing entry or
    /// file is a verification failure.
    /// </summary>
    public async Task<bool> VerifyExecutableAsync(PatchManifest manifest, CancellationToken ct)
    {
        var entry = manifest.Files.FirstOrDefault(f =>
            f.Path.Equals(manifest.GameExecutable, StringComparison.OrdinalIgnoreCase));
        // A manifest that does not list the executable fails verification rather than passing it.
        if (entry is null) return false;

        var path = SafePath.Combine(_clientDir, entry.Path);
        if (!File.Exists(path)) return false;
        return string.Equals(await Hashing.Sha256FileAsync(path, ct), entry.Sha256,
            StringComparison.OrdinalIgnoreCase);
    }

    private async Task<PatchManifest> FetchManifestAsync(CancellationToken ct)
    {
        // A patch server can accept the TCP connection and then say nothing;
        // the launcher would stay on "Preparing for update" with no way
        // forward.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        byte[] bytes;
        string sig;
        // One 20 s budget covers both requests together.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            bytes = await _http.GetByteArrayAsync(new Uri(PatchBase, "manifest.json"), timeout.Token);
            sig = await _http.GetStringAsync(new Uri(PatchBase, "manifest.sig"), timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new HttpRequestException("The patch server did not answer in time.");
        }

        // A versioned update is trusted by SlicePass.Trust alone. The checks below run only on the
        // other path.
        if (_sliceVersions is not null)
            return SlicePass.Trust(bytes, sig, _trustedKeys, _sliceVersions.Read());

        // A manifest implausibly large, or signed by a key this build does
        // not hold, ends here - before the download list is built.
        if (bytes.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("Manifest is implausibly large.");
        if (!ManifestSigner.Verify(bytes, sig, _trustedKeys))
            throw new SecurityException("The update manifest failed signature verification. Nothing was changed.");

        var manifest = PatchManifest.FromBytes(bytes);
        SlicePass.CheckEntries(manifest, allowServerObjects: false);

        return manifest;
    }

    // How long a response may stay silent before the attempt fails.
    internal static readonly TimeSpan ReadIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Average speed over the last two seconds; the first reports zero.</summary>
    private sealed class SpeedWindow
    {
        private readonly Queue<(long Timestamp, long Bytes)> _samples = new();
        private long _sum;

        public void Add(long bytes)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            _samples.Enqueue((now, bytes));
            _sum += bytes;
            // Samples older than two seconds leave the sum. Frequency * 2 is two seconds in
            // Stopwatch ticks.
            var horizon = now - System.Diagnostics.Stopwatch.Frequency * 2;
            while (_samples.Count > 0 && _samples.Peek().Timestamp < horizon)
                _sum -= _samples.Dequeue().Bytes;
        }

        public double BytesPerSecond
        {
            get
            {
                if (_samples.Count < 2) return 0;
                // For example, 64 KiB at t = 0 and 64 KiB at t = 0.5 s give 128 KiB / 0.5 s = 256
                // KiB/s.
                var span = (double)(_samples.Last().Timestamp - _samples.Peek().Timestamp)
                    / System.Diagnostics.Stopwatch.Frequency;
                return span > 0.05 ? _sum / span : 0; // too soon is not a speed
            }
        }
    }

    /// <summary>One HTTP attempt, into <paramref name="tmp"/>. Returns the file's total size.</summary>
    private async Task<long> FetchAsync(PatchFile file, Uri url, string tmp, long kept,
        Action<long, int> onProgress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // An earlier attempt left verified bytes on disk; RFC 7233 ranges
        // continue from them instead of starting over.
        if (kept > 0)
        {
            // For example, kept = 1,048,576 asks for "bytes=1048576-", the rest of the object.
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(kept, null);
            // ...and only if the object is still the one those bytes came from.
            if (_parts[file.Path].IfRange is { } validator)
                request.Headers.IfRange = validator;
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        HttpResponseMessage response;
        try
        {
            timeout.CancelAfter(ReadIdleTimeout);
            // Headers arrive first, under the idle timeout: a server that has
            // nothing to say is a failed mirror like any other.
            response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException($"{file.Path}: the patch server sent no answer for " +
                $"{ReadIdleTimeout.TotalSeconds:N0} s.");
        }
        using var _ = response;
        response.EnsureSuccessStatusCode();
        // Resuming needs both sides: a range was asked for and the server answered 206. A 206 to a
        // request without a range counts as a mismatch below, the same as a wrong Content-Range.
        var resume = kept > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // A header that echoes back something else would silently join a
            // wrong range onto the file.
            var range = response.Content.Headers.ContentRange;
            if (!resume || range is null || range.From != kept || range.Length != file.Size)
            {
                // The part file is deleted as well, so the next attempt starts from zero rather
                // than from the same mismatched prefix.
                Forget(file, tmp);
                throw new IOException($"{file.Path}: the server sent another part than asked for.");
            }
        }
        if (kept > 0)
        {
            if (resume)
                AppLog.Write("[MX-22]");
            else
            {
                AppLog.Write("[MX-23]");
                // A 200 after a range request carries the whole object from byte 0, so the prefix
                // is dropped and FileMode.Create below truncates the part file.
                kept = 0;
                onProgress(0, 0); // the retained count leaves the bar as well
            }
        }
        // Stored only after the response is accepted, so the next attempt's If-Range names the
        // object whose bytes are now on disk.
        _parts[file.Path] = (file.Sha256, ValidatorOf(response));

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        // One download per part: the .part file is not shared.
        await using var sink = new FileStream(tmp,
            resume ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 64 * 1024,
            useAsync: true);
        var buffer = new byte[64 * 1024];
        // Only what is actually ON disk counts: each read adds what arrived,
        // a failed attempt restarts from the same number.
        var done = kept;
        while (true)
        {
            // A mirror that stops talking mid-file is the same failure as
            // one that connects but says nothing.
            timeout.CancelAfter(ReadIdleTimeout);
            int read;
            try
            {
                read = await body.ReadAsync(buffer, timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IOException($"{file.Path}: no data for " +
                    $"{ReadIdleTimeout.TotalSeconds:N0} s (stalled connection).");
            }
            if (read == 0) break;
            done += read;
            // Checked before the write, so this loop never puts more than file.Size bytes into the
            // part file.
            if (done > file.Size)
                throw new InvalidDataException($"{file.Path} is larger than the manifest says.");
            // The write is not cancellable, so every byte counted in done is really on disk when a
            // pause or stall ends the attempt.
            await sink.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None);
            onProgress(done, read);
        }
        if (done != file.Size)
            throw new IOException($"{file.Path} was cut short ({done} of {file.Size} bytes).");
        return done;
    }

    // What an attempt salvaged is only reusable while this process still
    // holds the file the salvage came from, and only if that digest still
    // describes what the manifest expects: a prefix that is already wrong
    // would fail the completed download, and the retry would start the same
    // prefix again.
    private long KeptBytes(PatchFile file, string tmp)
    {
        if (_parts.TryGetValue(file.Path, out var part)
            && string.Equals(part.Version, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var info = new FileInfo(tmp);
                // Longer than the object is not a prefix to resume from.
                if (info.Exists && info.Length <= file.Size) return info.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        // On a digest mismatch or an unreadable or missing part file, the entry goes too, so a
        // later response cannot reuse its validator.
        _parts.Remove(file.Path);
        return 0;
    }

    /// <summary>
    /// The validator the download was named by, in the form If-Range is
    /// compared with: the object's own strong ETag when it gave one, its
    /// Last-Modified only without one. Weak validators cannot justify a byte
    /// merge, so a response with neither carries no validator to preserve.
    /// </summary>
    private static RangeConditionHeaderValue? ValidatorOf(HttpResponseMessage response)
    {
        var etag = response.Headers.ETag;
        // A weak ETag is skipped and falls through to Last-Modified.
        if (etag is { IsWeak: false }) return new RangeConditionHeaderValue(etag);
        if (response.Content.Headers.LastModified is { } modified)
            return new RangeConditionHeaderValue(modified);
        return null;
    }

    // A kept prefix is only usable while the object it came from is what the
    // server would send now; anything that changed the digest throws it away.
    private void Forget(PatchFile file, string tmp)
    {
        _parts.Remove(file.Path);
        TryDelete(tmp);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    public void Dispose() => _http.Dispose();
}
