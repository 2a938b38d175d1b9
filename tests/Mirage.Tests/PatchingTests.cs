using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Mirage.Core.Patching;
using Mirage.Core.Runtime;

namespace Mirage.Tests;

public sealed class PatchingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("patch").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private PatchFile Put(string path, string content) => TestFiles.Put(_dir, path, content);

    private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("{\"version\":\"1\"}");

    [Fact]
    public void SignedManifestVerifiesOnlyWithItsKeyBytesAndContext()
    {
        var (priv, pub) = ManifestSigner.GenerateKeyPair();
        var (_, other) = ManifestSigner.GenerateKeyPair();
        var sig = ManifestSigner.Sign(Bytes, priv);

        Assert.True(ManifestSigner.Verify(Bytes, sig, pub));
        Assert.False(ManifestSigner.Verify(Bytes, sig, other));
        var changed = (byte[])Bytes.Clone();
        changed[3] ^= 1;
        Assert.False(ManifestSigner.Verify(changed, sig, pub));
        // A bad PEM among good keys is passed over, not thrown.
        Assert.True(ManifestSigner.Verify(Bytes, sig, new[] { "not a key", other, pub }));

        // The context string is bound into the signature. Verifying with another context, or none,
        // fails.
        var withContext = ManifestSigner.Sign(Bytes, priv, "release\n");
        Assert.True(ManifestSigner.Verify(Bytes, withContext, new[] { pub }, "release\n"));
        Assert.False(ManifestSigner.Verify(Bytes, withContext, new[] { pub }, "slice\n"));
        Assert.False(ManifestSigner.Verify(Bytes, withContext, pub));
    }

    [Fact]
    public void ManifestRoundTripsAndNeedsItsDate()
    {
        var m = new PatchManifest
        {
            CreatedUtc = DateTimeOffset.UnixEpoch, Version = "3",
            Files = [new PatchFile { Path = "packs/a.zip", Sha256 = "ab", Size = 2, Url = "u", Group = "g", Entries = 1, UnpackedSize = 9 }],
        };
        var back = PatchManifest.FromBytes(m.ToBytes());
        // Comparing re-serialized bytes checks that every field, Group included, survives the
        // round trip.
        Assert.Equal(m.ToBytes(), back.ToBytes());
        Assert.Contains("\"createdUtc\"", Encoding.UTF8.GetString(m.ToBytes()));
        // Without createdUtc the manifest is refused.
        Assert.Throws<JsonException>(() => PatchManifest.FromBytes("{\"version\":\"1\"}"u8));
    }

    [Fact]
    public async Task PlanFindsWhatToDownload()
    {
        var good = Put("good.dat", "good");
        var recorded = Put("recorded.dat", "rec");
        // Each Put records the hash of its content; the file is then overwritten on disk.
        // recorded.dat keeps its size (3) but changes content.
        File.WriteAllText(Path.Combine(_dir, "recorded.dat"), "REC");
        var changed = Put("changed.dat", "aaaa");
        File.WriteAllText(Path.Combine(_dir, "changed.dat"), "bbbb");
        var wrongSize = Put("size.dat", "12345");
        File.WriteAllText(Path.Combine(_dir, "size.dat"), "1");
        var missing = new PatchFile { Path = "sub/missing.dat", Size = 3, Sha256 = new string('0', 64) };
        var m = new PatchManifest { CreatedUtc = DateTimeOffset.UnixEpoch, Files = [good, recorded, changed, wrongSize, missing] };
        var installed = new Dictionary<string, string> { ["recorded.dat"] = recorded.Sha256 };

        // Runs with and without a progress sink; the timeout turns a hang into a failure.
        foreach (var progress in new IProgress<(int, int)>?[] { null, new Progress<(int, int)>() })
        {
            // recorded.dat is excluded from hashing by the predicate and is confirmed from the
            // installed hash alone. A size mismatch or a missing file needs no hash. So only
            // good.dat and changed.dat are hashed (2).
            var plan = await PatchPlanner.PlanAsync(m, _dir, Hashing.Sha256FileAsync, progress, default, p => p != "recorded.dat", installed)
                .WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(["changed.dat", "size.dat", "sub/missing.dat"], plan.ToDownload.Select(f => f.Path));
            // Sums the manifest sizes, not the sizes on disk.
            Assert.Equal(4 + 5 + 3, plan.BytesToDownload);
            Assert.Equal(2, plan.HashedFiles);
            Assert.Equal(["good.dat", "recorded.dat"], plan.Confirmed.Keys.Order());
        }
    }

    /// <summary>
    /// The index entry is added after the listed files. Entries and UnpackedSize count only the
    /// listed files, not the index.
    /// </summary>
    private (PatchFile Piece, string Zip) Pack(string stem, params (string Name, string Text)[] files)
    {
        var zipPath = Path.Combine(_dir, "packs", stem + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
            var index = new PieceIndex(files.Select(f => new PieceIndex.Entry(f.Name, f.Text.Length, Hashing.Sha256Hex(Encoding.UTF8.GetBytes(f.Text)))).ToList(), null);
            using (var w = new StreamWriter(zip.CreateEntry(PieceIndex.EntryName).Open())) w.Write(index.ToText());
        }
        var piece = new PatchFile
        {
            Path = $"packs/{stem}.zip", Sha256 = Hashing.Sha256File(zipPath), Size = new FileInfo(zipPath).Length,
            Entries = files.Length, UnpackedSize = files.Sum(f => f.Text.Length),
        };
        return (piece, zipPath);
    }

    [Fact]
    public void PackPiecesInstallCheckAndGoStale()
    {
        var (piece, zip) = Pack("p1", ("ui/a.txt", "alpha"), ("b.txt", "beta"));
        Assert.True(SliceManifest.IsUnpacked(piece));
        Assert.Equal(new PieceExtractor.Description(2, 9), PieceExtractor.Describe(zip));
        // Files land under "assets" and the zip is deleted. 9 = "alpha" 5 + "beta" 4.
        Assert.Equal(new PieceExtractor.Result(2, 9, 0), PieceExtractor.Install(_dir, piece));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_dir, "assets", "ui", "a.txt")));
        Assert.False(File.Exists(zip));
        Assert.True(PieceExtractor.IsInstalled(_dir, piece));
        // Installed state is tied to the piece's hash; another hash for the same path is not
        // installed.
        Assert.False(PieceExtractor.IsInstalled(_dir, new PatchFile { Path = piece.Path, Sha256 = new string('1', 64) }));

        var (empty, _) = Pack("empty");
        Assert.Equal(new PieceExtractor.Result(0, 0, 0), PieceExtractor.Install(_dir, empty));

        var (bad, badZip) = Pack("bad", ("../x.txt", "x"));
        // An entry climbing out of the target is refused, and the zip is still deleted.
        Assert.Throws<InvalidDataException>(() => PieceExtractor.Install(_dir, bad));
        Assert.False(File.Exists(badZip));
        var (twice, _) = Pack("twice", ("d.txt", "1"), ("d.txt", "1"));
        // A duplicated entry name is refused.
        Assert.Throws<InvalidDataException>(() => PieceExtractor.Install(_dir, twice));
        var (counted, _) = Pack("counted", ("e.txt", "1"));
        counted.Entries = 2;
        // An Entries count that disagrees with the zip is refused.
        Assert.Throws<InvalidDataException>(() => PieceExtractor.Install(_dir, counted));

        var keep = new PatchManifest { CreatedUtc = DateTimeOffset.UnixEpoch, Files = [empty] };
        // Only "empty" is kept, so both files of p1 are removed (2), and p1 no longer reads as
        // installed.
        Assert.Equal(2, PieceExtractor.RemoveStale(_dir, keep));
        Assert.False(File.Exists(Path.Combine(_dir, "assets", "b.txt")));
        Assert.False(PieceExtractor.IsInstalled(_dir, piece));
    }

    [Fact]
    public void PieceIndexAndPathsRefuseUnsafeInput()
    {
        var index = new PieceIndex([new PieceIndex.Entry("a b/c.txt", 3, new string('a', 64))], new string('f', 64));
        var back = PieceIndex.Parse(index.ToText());
        Assert.Equal(index.Files, back.Files);
        Assert.Equal(index.ZipSha256, back.ZipSha256);
        // A negative size, an uppercase hash and a path leaving the root are each refused.
        foreach (var line in new[] { "file " + new string('a', 64) + " -1 x", "file " + new string('A', 64) + " 1 x", "file " + new string('a', 64) + " 1 ../x" })
            Assert.Throws<InvalidDataException>(() => PieceIndex.Parse("mirage-piece 1\n" + line + "\n"));
        // The index's own file lines appended again duplicate every entry, and the parse is
        // refused.
        Assert.Throws<InvalidDataException>(() => PieceIndex.Parse(index.ToText() + index.ToText()[(index.ToText().IndexOf("file", StringComparison.Ordinal))..]));

        // Refused: trailing slash, backslash, rooted path, drive colon, "." or ".." segments,
        // empty name.
        foreach (var name in new[] { "dir/", "a\\b", "/abs", "C:x", "a/./b", "a/../b", "" })
            Assert.False(PieceEntryPath.IsSafe(name));
        Assert.True(PieceEntryPath.IsSafe("ui/a.txt"));
        // Combine also refuses an empty segment ("a//b") and a trailing dot.
        foreach (var rel in new[] { "../x", "a/../../x", "C:\\x", "a//b", "x." })
            Assert.Throws<InvalidDataException>(() => SafePath.Combine(_dir, rel));
    }

    [Fact]
    public void ReducedEffectsHideAndRestore()
    {
        Put("fx/boom.dat", "b");
        // Backslashes become '/'. Comment lines, entries under MirageEffectsOff and ones climbing
        // above the root are dropped.
        var list = ReducedEffects.ParseList("# effects\nfx\\boom.dat\nfx/gone.dat\nMirageEffectsOff/x\n../up\n");
        Assert.Equal(["fx/boom.dat", "fx/gone.dat"], list);
        // fx/gone.dat is not on disk; Hide still succeeds, and only boom.dat is hidden.
        Assert.Equal(new ReducedEffects.Outcome(1, 0, 0), ReducedEffects.Hide(_dir, list));
        Assert.True(ReducedEffects.AnyHidden(_dir));
        Assert.False(File.Exists(Path.Combine(_dir, "fx", "boom.dat")));
        ReducedEffects.Restore(_dir);
        Assert.True(File.Exists(Path.Combine(_dir, "fx", "boom.dat")));
        Assert.False(ReducedEffects.AnyHidden(_dir));
    }

    [Fact]
    public void RuntimeRules()
    {
        Version v(string s) => Version.Parse(s);
        Assert.Equal(VcRuntimeRules.Need.None, VcRuntimeRules.Decide(v("14.40"), v("14.40"), v("14.40")));
        Assert.Equal(VcRuntimeRules.Need.Install, VcRuntimeRules.Decide(v("14.40"), v("14.38"), v("14.40")));
        Assert.Equal(VcRuntimeRules.Need.Install, VcRuntimeRules.Decide(null, v("14.40"), v("14.30")));
        Assert.Equal(VcRuntimeRules.Need.Refuse, VcRuntimeRules.Decide(null, v("14.40"), v("0.0")));
        Assert.Equal(VcRuntimeRules.Need.None, VcRuntimeRules.Decide(v("14.40"), v("14.40"), null));
        Assert.Equal(VcRuntimeRules.ExitKind.RestartNeeded, VcRuntimeRules.InterpretExit(3010));
        Assert.True(new VcRuntimeResult(VcRuntimeOutcome.OutdatedKept).MayPlay);
        Assert.False(new VcRuntimeResult(VcRuntimeOutcome.RestartNeeded).MayPlay);
        Assert.True(new VcRuntimeResult(VcRuntimeOutcome.RestartNeeded).NeedsRestart);

        Assert.Equal(NewClientHealth.Verdict.RendererFailed, NewClientHealth.Judge(["x", "Failed to create native OpenGL window"]));
        // A driver-update hint alone does not count as a renderer failure, and neither do empty
        // logs.
        Assert.Equal(NewClientHealth.Verdict.Ran, NewClientHealth.Judge(["[gpu] adapter Foo", "consider updating your video card drivers"]));
        Assert.Equal(NewClientHealth.Verdict.Ran, NewClientHealth.Judge([]));
        // Adapters from more than one vendor lead to the Microsoft page.
        Assert.Equal(NewClientHealth.MicrosoftDriverPage, NewClientHealth.DriverPage(["NVIDIA X", "Intel Y"]));

        var path = Path.Combine(_dir, "online", "offset.txt");
        // A missing file reads as 0.
        Assert.Equal(0, OnlineOffset.Read(path));
        // The newline in the author is stripped: "ops\nlead" is stored as "opslead".
        OnlineOffset.Write(path, -250, "ops\nlead", new DateTime(2026, 1, 2, 3, 4, 5));
        Assert.Equal(-250, OnlineOffset.Read(path));
        Assert.Equal("set by opslead at 2026-01-02 03:04:05Z", OnlineOffset.ReadNote(path));
        // The result is clamped at 0: 100 - 250 gives 0, not -150.
        Assert.Equal(0, OnlineOffset.Apply(100, -250));
        Assert.Throws<ArgumentOutOfRangeException>(() => OnlineOffset.Write(path, 10001, "x", DateTime.UtcNow));
        File.WriteAllText(path, "10001");
        // An out-of-range value in the file reads as 0 instead of throwing.
        Assert.Equal(0, OnlineOffset.Read(path));

        // Null and empty values are skipped. When nothing is left, the body is null rather than
        // empty.
        Assert.Null(LaunchEnvBlock.BuildBody([new("A", null), new("B", "")]));
        // A newline inside a value becomes a space, so each variable stays on one line.
        Assert.Equal("A=1\nC=x y\n"u8.ToArray(), LaunchEnvBlock.BuildBody([new("A", "1"), new("B", null), new("C", "x\ny")]));
    }
}
