using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Mirage.Core.Attestation;
using Mirage.Core.Patching;
using Mirage.Integrity;

namespace Mirage.Tests;

public sealed class IntegrityTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("client").FullName;
    /// <summary>
    /// The first character resource path, checked alongside the tables.
    /// </summary>
    private static readonly string CharacterFile = CharacterResourcePaths.Paths.First();

    public void Dispose() => Directory.Delete(_dir, true);

    private PatchFile Put(string path, string content) => TestFiles.Put(_dir, path, content);

    private PatchManifest Client() => new()
    {
        CreatedUtc = DateTimeOffset.UnixEpoch, Version = "7",
        Files = [Put("ressystem/a.shn", "a"), Put("ressystem/b.shn", "b"), Put(CharacterFile, "kf"), Put("Game.exe", "exe"), Put("readme.txt", "r")],
    };

    /// <summary>
    /// Files are ordered by path, ignoring case. Each adds its lowercased path bytes, then its raw
    /// hash bytes, so the result does not depend on path case or list order.
    /// </summary>
    private static string Fold(IEnumerable<PatchFile> files)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var f in files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            h.AppendData(Encoding.UTF8.GetBytes(f.Path.ToLowerInvariant()));
            h.AppendData(Convert.FromHexString(f.Sha256));
        }
        return Convert.ToHexStringLower(h.GetHashAndReset());
    }

    [Fact]
    public async Task InspectionReportsFindingsFoldsAndGameHash()
    {
        var manifest = Client();
        // This file is listed but never written to disk, so it is reported with Found null.
        manifest.Files.Add(new PatchFile { Path = "ressystem/missing.shn", Size = 1, Sha256 = new string('0', 64) });
        var changed = Put("ressystem/changed.shn", "old");
        // The manifest holds the hash of "old" while the disk holds "new", so the file counts as a
        // problem.
        File.WriteAllText(Path.Combine(_dir, "ressystem", "changed.shn"), "new");
        manifest.Files.Add(changed);

        var report = await new IntegrityModule(new HttpClient()).InspectAsync(_dir, manifest, CancellationToken.None, 5, "guard");

        // Only checked files are reported. Game.exe and readme.txt are listed but left out.
        Assert.Equal([CharacterFile, "ressystem/a.shn", "ressystem/b.shn", "ressystem/changed.shn", "ressystem/missing.shn"],
            report.Files.Select(f => f.Path).Order(StringComparer.OrdinalIgnoreCase));
        Assert.Equal(["ressystem/changed.shn", "ressystem/missing.shn"], report.Problems.Select(f => f.Path).Order());
        Assert.Null(report.Files.Single(f => f.Path == "ressystem/missing.shn").Found);
        Assert.Equal(Hashing.Sha256Hex("exe"u8), report.GameSha256);
        Assert.Equal(CharacterResourceFold.FromManifest(manifest), report.CharacterResourceSha256);
        // The resource hash folds the tables as they are found on disk: the missing one is left
        // out and the changed one counts with the hash of "new".
        var tables = manifest.Files.Where(f => CheckedFiles.IsTable(f.Path) && f.Path != "ressystem/missing.shn")
            .Select(f => f == changed ? new PatchFile { Path = f.Path, Sha256 = Hashing.Sha256Hex("new"u8) } : f);
        Assert.Equal(Fold(tables), report.ResourceSha256);
        // The manifest hash covers the manifest bytes as given, including the two added entries.
        Assert.Equal(Hashing.Sha256Hex(manifest.ToBytes()), report.ManifestSha256);
        Assert.Equal((5, "guard"), (report.LauncherHealthAgeSeconds, report.LauncherGuardChecksum));
    }

    [Fact]
    public void CheckedFilesPickTablesAndCharacterFilesOnly()
    {
        Assert.True(CheckedFiles.IsChecked("RESSYSPVP/x.SHN"));
        Assert.True(CheckedFiles.IsChecked(CharacterFile.ToUpperInvariant()));
        Assert.False(CheckedFiles.IsChecked("ressystem/sub/x.shn"));
        Assert.False(CheckedFiles.IsChecked("ressystem/x.txt"));
        Assert.False(CheckedFiles.IsChecked("Game.exe"));
    }

    /// <summary>
    /// Stands in for the attestation server, which is not in the repo: an HTTP listener on
    /// 127.0.0.1 that reads the posted request, compares its hashes with the ones the test
    /// computed from its own files and answers attested or refused.
    /// </summary>
    private sealed class AttestServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Uri Address { get; }

        public AttestServer(string resource, string game)
        {
            Address = new Uri($"http://127.0.0.1:{FreePort()}/");
            _listener.Prefixes.Add(Address.ToString());
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var request = await JsonSerializer.DeserializeAsync<AttestRequest>(context.Request.InputStream, JsonSerializerOptions.Web);
                    bool good = context.Request.Url!.AbsolutePath == "/api/attest" && request!.ResourceSha256 == resource
                        && request.GameSha256 == game && request.Nonce.Length == 24;
                    var answer = good
                        ? new AttestResponse { Attested = true, Policy = AttestPolicy.Allow, Token = "token-1" }
                        : new AttestResponse { Attested = false, Reason = AttestReason.ResourceMismatch, Policy = AttestPolicy.Block };
                    await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer, JsonSerializerOptions.Web);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port. The probe is stopped so the test listener can bind it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task AttestationIsGrantedRefusedOrUnreachable()
    {
        var manifest = Client();
        // The server expects the fold of the manifest's tables and the hash of the Game.exe
        // content.
        using var server = new AttestServer(Fold(manifest.Files.Where(f => CheckedFiles.IsTable(f.Path))), Hashing.Sha256Hex("exe"u8));
        var module = new IntegrityModule(new HttpClient { BaseAddress = server.Address });

        var granted = await module.AttestAsync(await module.InspectAsync(_dir, manifest, CancellationToken.None), CancellationToken.None);
        Assert.Equal((true, AttestPolicy.Allow, "token-1"), (granted.Attested, granted.Policy, granted.Token));

        // Changing one table changes the resource hash, so the server refuses.
        File.WriteAllText(Path.Combine(_dir, "ressystem", "b.shn"), "changed");
        var refused = await module.AttestAsync(await module.InspectAsync(_dir, manifest, CancellationToken.None), CancellationToken.None);
        Assert.Equal((false, AttestReason.ResourceMismatch, AttestPolicy.Block), (refused.Attested, refused.Reason, refused.Policy));

        // Nothing listens on a port that was just freed. The request fails, and the module answers
        // NotConfigured with Refuse and no token.
        var nobody = new IntegrityModule(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{FreePort()}/") });
        var failed = await nobody.AttestAsync(await nobody.InspectAsync(_dir, manifest, CancellationToken.None), CancellationToken.None);
        Assert.Equal((false, AttestReason.NotConfigured, AttestPolicy.Refuse, null), (failed.Attested, failed.Reason, failed.Policy, failed.Token));
        // 64 hex characters are one SHA-256 value.
        Assert.Equal(64, IntegrityModule.IdentityHash().Length);
    }
}
