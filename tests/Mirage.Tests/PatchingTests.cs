using System.Text;
using Mirage.Core.Patching;

namespace Mirage.Tests;

public sealed class PatchingTests
{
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

        var withContext = ManifestSigner.Sign(Bytes, priv, "release\n");
        Assert.True(ManifestSigner.Verify(Bytes, withContext, new[] { pub }, "release\n"));
        Assert.False(ManifestSigner.Verify(Bytes, withContext, new[] { pub }, "slice\n"));
        Assert.False(ManifestSigner.Verify(Bytes, withContext, pub));
    }
}
