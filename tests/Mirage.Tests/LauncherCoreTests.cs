using System.Buffers.Binary;
using System.Security;
using System.Text;
using Mirage.Core.Accounts;
using Mirage.Core.Patching;

namespace Mirage.Tests;

public sealed class LauncherCoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("slice").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void LoggedExceptionKeepsItsTypeAndMessage()
    {
        // The newline inside the message must come out as a space, so the entry stays on one line
        // and Last() sees all of it, prefixed by the exception's full type name.
        Mirage.Launcher.Services.AppLog.Write("[T-01]", new InvalidOperationException("no route\nto host"));

        var line = File.ReadLines(Mirage.Launcher.Services.AppLog.Path).Last();
        Assert.EndsWith("[T-01] System.InvalidOperationException: no route to host", line);
    }

    [Fact]
    public void AccessListRecordsChangesAndRoundTrips()
    {
        // A null text yields an empty list.
        var list = NewClientAccess.AccessList.FromText(null);
        // Record returns whether the list changed. Names compare without regard to case, so
        // "ALPHA" after "Alpha" is no change.
        Assert.True(list.Record("Alpha", true));
        Assert.False(list.Record("ALPHA", true));
        Assert.True(list.Record("beta", true));
        // Turning an allowed name off counts as a change, and it survives ToText/FromText as not
        // allowed.
        Assert.True(list.Record("beta", false));
        // A null name is refused.
        Assert.False(list.Allowed(null));
        var back = NewClientAccess.AccessList.FromText(list.ToText());
        Assert.True(back.Allowed("alpha"));
        Assert.False(back.Allowed("beta"));
    }

    [Fact]
    public void LoginBlockHasTheLayoutTheFeedReads()
    {
        // The feed reads fixed offsets: uints at 4, 8 and 20, a byte at 15, then a u16 name length
        // at 24 followed by the UTF-8 name from 26. "player" is 6 bytes, so it fills 26 to 31.
        var block = LoginBlock.Build(6, 2, 1, 1, "player", "ticket-1234567890", "Local\\Mirage.LoginReq.AB", 77, 30000);
        Assert.Equal(6u, BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(4)));
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(8)));
        Assert.Equal(1, block[15]);
        Assert.Equal(30000u, BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(20)));
        Assert.Equal(6, BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(24)));
        Assert.Equal("player", Encoding.UTF8.GetString(block, 26, 6));
        // With the one-byte name "p", the ticket's u16 length sits at 27, right after the name. A
        // null ticket writes it as 0.
        Assert.Equal(0, BinaryPrimitives.ReadUInt16LittleEndian(LoginBlock.Build(1, 1, 0, 0, "p", null, "e", 0, 0).AsSpan(27)));
        // A 2048-character ticket is too long for the block and is refused.
        Assert.Throws<ArgumentException>(() => LoginBlock.Build(1, 1, 0, 1, "p", new string('t', 2048), "e", 0, 0));
    }

    [Fact]
    public void SliceManifestIsTrustedOnlyWhenSignedAndNotOlder()
    {
        var (priv, pub) = ManifestSigner.GenerateKeyPair();
        var (otherPriv, _) = ManifestSigner.GenerateKeyPair();
        var m = new PatchManifest
        {
            CreatedUtc = DateTimeOffset.UnixEpoch, Version = "1.10",
            Files = [new PatchFile { Path = "packs/a.zip", Sha256 = new string('a', 64), Size = 5, Url = "objects/aa", Entries = 1, UnpackedSize = 9 }],
        };
        var bytes = m.ToBytes();
        // "1.10" is accepted over a remembered "1.9" and refused under "1.11", so versions compare
        // numerically, not as text.
        Assert.Equal("1.10", SlicePass.Trust(bytes, ManifestSigner.Sign(bytes, priv), [pub], "1.9").Version);
        Assert.Throws<SecurityException>(() => SlicePass.Trust(bytes, ManifestSigner.Sign(bytes, otherPriv), [pub], null));
        Assert.Throws<SecurityException>(() => SlicePass.Trust(bytes, ManifestSigner.Sign(bytes, priv), [pub], "1.11"));
        Assert.Throws<SecurityException>(() => SlicePass.CheckEntries(m, allowServerObjects: false));

        // The "state" directory does not exist yet. Read gives null until Remember has written the
        // file.
        var store = new SlicePass.VersionStore(Path.Combine(_dir, "state", "v.txt"));
        Assert.Null(store.Read());
        store.Remember("1.10");
        Assert.Equal("1.10", store.Read());

        // One byte short throws; an exact fit on the next line passes.
        var disk = Assert.Throws<IOException>(() => SlicePass.EnsureRoom(10, 9));
        // Only the low 16 bits are compared, so the check holds whatever upper bits the HResult
        // carries.
        Assert.Equal(112, disk.HResult & 0xFFFF);
        SlicePass.EnsureRoom(9, 9);
        // 14 = Size 5 (the download) + UnpackedSize 9 (the extracted content).
        Assert.Equal(14, SlicePass.BytesNeeded(new PatchPlan(m.Files, 5, 1)));

        Directory.CreateDirectory(Path.Combine(_dir, "packs"));
        foreach (var name in new[] { "a.zip", "old.zip", "a.index" })
            File.WriteAllText(Path.Combine(_dir, "packs", name), "x");
        // Only .zip files absent from the manifest count as stale. old.zip goes, and a.index stays
        // even though it is not listed.
        Assert.Equal(1, SlicePass.RemoveStalePacks(_dir, m));
        Assert.Equal(["a.index", "a.zip"], Directory.GetFiles(Path.Combine(_dir, "packs")).Select(Path.GetFileName).Order());
    }
}
