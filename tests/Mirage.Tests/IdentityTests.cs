using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Mirage.Core.Accounts;
using Mirage.Core.Attestation;
using Mirage.Core.Crash;
using Mirage.Core.Eos;
using Mirage.Core.Net;
using Mirage.Core.Security;

namespace Mirage.Tests;

public sealed class IdentityTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void EosTokenIsIssuedVerifiedAndServed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string[] keys = [key.ExportSubjectPublicKeyInfoPem()];
        var subject = EosAccessToken.DeriveSubject("install-0123456789");
        var payload = new EosAccessToken.Payload(subject, EosAccessToken.DefaultNickname(subject), Now, Now.AddMinutes(10));
        var token = EosAccessToken.Issue(payload, key.ExportPkcs8PrivateKeyPem());

        Assert.Equal(payload, EosAccessToken.Verify(token, keys, Now));
        Assert.Null(EosAccessToken.Verify(token, [other.ExportSubjectPublicKeyInfoPem()], Now));
        // Changing one character near the end breaks the signature. The shorter edits used here
        // could leave an expired or foreign token looking valid.
        Assert.Null(EosAccessToken.Verify(token[..^2] + (token[^2] == 'A' ? "B" : "A") + token[^1], keys, Now));
        // Eleven minutes is past the ten-minute lifetime set at issue.
        Assert.Null(EosAccessToken.Verify(token, keys, Now.AddMinutes(11)));

        var ok = EosUserInfo.Respond("Bearer " + token, keys, Now);
        Assert.Equal(200, ok.Status);
        using var json = JsonDocument.Parse(ok.Json!);
        Assert.Equal(subject, json.RootElement.GetProperty("sub").GetString());
        // The default nickname is "Mirage-" followed by the first six characters of the subject.
        Assert.Equal("Mirage-" + subject[..6], json.RootElement.GetProperty("nickname").GetString());
        Assert.Equal(401, EosUserInfo.Respond("Bearer nonsense", keys, Now).Status);

        Assert.Equal("K sess\nI install-0123456789\n", EosTokenWire.BuildRequest("sess", "install-0123456789"));
        Assert.Equal(token, EosTokenWire.ParseResponse("T " + token + "\r\n"));
        // A reply line without a well-formed token yields null.
        Assert.Null(EosTokenWire.ParseResponse("T notmt1"));
    }

    [Fact]
    public void SessionTokenHoldsForItsAddressOnly()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var p = new SessionToken.Payload(Now, Now.AddHours(1), "203.0.113.9", "b1", "n1");
        var token = SessionToken.Issue(p, secret);

        Assert.Equal(p, SessionToken.Verify(token, secret, "203.0.113.9", Now));
        // An address that differs in one digit is already refused.
        Assert.Null(SessionToken.Verify(token, secret, "203.0.113.10", Now));
        Assert.Null(SessionToken.Verify(token, RandomNumberGenerator.GetBytes(32), "203.0.113.9", Now));
        // Two hours is past the one-hour lifetime.
        Assert.Null(SessionToken.Verify(token, secret, "203.0.113.9", Now.AddHours(2)));
    }

    [Fact]
    public void AttestResponseReadsStringPolicy()
    {
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var r = JsonSerializer.Deserialize<AttestResponse>(
            "{\"attested\":true,\"reason\":\"ok\",\"policy\":\"Maintenance\",\"token\":\"t\"}", web)!;
        // Policy is read from its name as a string, not from a number.
        Assert.Equal((true, AttestPolicy.Maintenance, "t"), (r.Attested, r.Policy, r.Token));
        // An empty object leaves Policy at Block.
        Assert.Equal(AttestPolicy.Block, JsonSerializer.Deserialize<AttestResponse>("{}", web)!.Policy);
        Assert.Contains("\"Allow\"", JsonSerializer.Serialize(new AttestResponse { Policy = AttestPolicy.Allow }, web));
    }

    [Fact]
    public void BanListParsesAndMatches()
    {
        var id = new string('A', 32);
        var entries = BanRules.Parse(
            ["203.0.113.7", "198.51.100.0/24 # office", "hw:" + id, "hw:123", "10.1.2.3", "127.0.0.1", "1.0.0.0/8", "banana"],
            out var problems, out var hardware);

        Assert.Equal(["203.0.113.7", "198.51.100.0/24"], entries.Select(e => e.Text));
        // Hardware ids are lowercased and returned apart from the address entries. The text after
        // # on an address line is dropped.
        Assert.Equal(["hw:" + id.ToLowerInvariant()], hardware);
        Assert.Equal(5, problems.Length);
        Assert.StartsWith("line 4:", problems[0]);
        // An IPv4-mapped IPv6 address matches an IPv4 range.
        Assert.True(BanRules.Contains(entries[1], IPAddress.Parse("::ffff:198.51.100.200")));
        Assert.False(BanRules.Contains(entries[1], IPAddress.Parse("198.51.101.1")));
        Assert.Equal("", HardwareClaims.Clean("xyz"));
        // The whitelist refuses a /16 range.
        Assert.False(WhitelistRules.TryParseEntry("198.51.0.0/16", out _, out _));
    }

    [Fact]
    public void PinnedCertificateIsAcceptedOnlyByItsPin()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=api.test", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pin = CertificatePinning.ComputePin(cert);

        // Only the pin decides. A chain error is accepted when the pin matches, a certificate
        // without errors is refused when it does not, and an empty pin list accepts nothing.
        Assert.True(CertificatePinning.CreateValidator([pin])(this, cert, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(CertificatePinning.CreateValidator(["sha256/AAAA"])(this, cert, null, SslPolicyErrors.None));
        Assert.False(CertificatePinning.CreateValidator([])(this, cert, null, SslPolicyErrors.RemoteCertificateChainErrors));
    }

    [Fact]
    public void LinkRouteDecidesByItsRules()
    {
        // The probe throws, so any case that ran it would fail. Only the last two choices call it.
        bool Never() => throw new InvalidOperationException("probe must not run");
        Assert.Equal(LinkRouteRules.Choice.RelayAlready, LinkRouteRules.ForGameStart(false, true, true, false, Never));
        Assert.Equal(LinkRouteRules.Choice.DirectRelayNotReady, LinkRouteRules.ForGameStart(true, false, false, true, Never));
        Assert.Equal(LinkRouteRules.Choice.RelaySwitch, LinkRouteRules.ForGameStart(true, false, true, true, Never));
        Assert.Equal(LinkRouteRules.Choice.RelayAfterDrop, LinkRouteRules.ForGameStart(false, false, true, true, Never));
        Assert.Equal(LinkRouteRules.Choice.RelayCheckFailed, LinkRouteRules.ForGameStart(false, false, true, false, () => false));
        Assert.Equal(LinkRouteRules.Choice.Direct, LinkRouteRules.ForGameStart(false, false, true, false, () => true));
        var now = DateTime.UtcNow;
        // A hint one hour old is fresh and one three hours old is not, so the cutoff lies between.
        Assert.True(LinkRouteRules.HintFresh(LinkRouteRules.HintText(now.AddHours(-1)), now));
        Assert.False(LinkRouteRules.HintFresh(LinkRouteRules.HintText(now.AddHours(-3)), now));
        Assert.False(LinkRouteRules.LeaveHint(true, LinkRouteRules.EarlyDropWindow));
    }

    [Fact]
    public void AccountRulesAndPasswordModes()
    {
        Assert.Empty(AccountRules.ValidateAll("player1", "s3cret!", "a@b.com"));
        Assert.Equal(3, AccountRules.ValidateAll("ab", "with space", "nope").Count);
        Assert.NotNull(AccountRules.ValidateUsername("plàyer"));
        Assert.True(EmailProviders.IsAllowed("x@gmail.com"));
        Assert.False(EmailProviders.IsAllowed("x@example.org"));

        Assert.Equal("5f933566e6a228758725650790720349", PasswordHasher.Hash("password", PasswordHashMode.Md5Lower));
        // Parse ignores case and surrounding spaces, and an unknown mode throws ArgumentException.
        Assert.Equal("5F9706BFAF87B74CDA08AE7B830DC6D0", PasswordHasher.Hash("password", PasswordHasher.Parse("md5-upper")));
        // Plaintext mode returns the input unchanged.
        Assert.Equal("password", PasswordHasher.Hash("password", PasswordHasher.Parse("plaintext")));
        Assert.Equal(PasswordHashMode.Sha256Lower, PasswordHasher.Parse(" SHA256 "));
        Assert.Throws<ArgumentException>(() => PasswordHasher.Parse("bcrypt"));
    }

    [Fact]
    public void CrashReportTravelsScrubbedBothWays()
    {
        var report = new CrashReport
        {
            ExitCode = CrashReport.FormatExit(0xC0000005), Mode = "pve", RunSeconds = -5,
            HookLines = ["[BT-CRASH-NAMED] module=mirage-run-ab12.exe stack=a,b,c,d", @"C:\Users\Ahmed Ali\game\x.dll", "", "bell\a"],
        };
        // On the way through, the user folder name is replaced by <user>, the empty line is
        // dropped, the control character is stripped and a negative run time becomes 0.
        var back = CrashReport.FromJson(report.ToJson(pretty: true))!;
        Assert.Equal(["[BT-CRASH-NAMED] module=mirage-run-ab12.exe stack=a,b,c,d", @"C:\Users\<user>\game\x.dll", "bell"], back.HookLines);
        Assert.Equal(0, back.RunSeconds);
        // The signature keeps only the first three stack entries, a to c, of the four given.
        Assert.Equal("0xC0000005|game|a|b|c", back.Signature());

        Assert.True(CrashReport.IsCrashExit(0xC0000005));
        Assert.False(CrashReport.IsCrashExit(0xD0D0DEAD));
        Assert.True(CrashReport.IsOwnEnd(0xEAC00001));
        // Episode 2 has no matching end line, so the run ended frozen.
        Assert.True(CrashReport.EndedFrozen(["[BT-HANG] n=1 episode=2", "[BT-HANG-END] episode=1"]));

        var wire = CrashReportWire.ParseRequest(CrashReportWire.BuildRequest("tok", report))!.Value;
        Assert.Equal(("tok", "0xC0000005"), (wire.SessionToken, wire.Report.ExitCode));
        // A request whose report lacks required fields parses to null.
        Assert.Null(CrashReportWire.ParseRequest("K tok\n{\"mode\":\"pve\"}"));
        var id = CrashId.New();
        Assert.True(CrashId.IsValid(id));
        Assert.Equal(id, CrashReportWire.ParseResponse(CrashReportWire.BuildResponse(id)));
        // An id that CrashId would not issue is refused.
        Assert.Null(CrashReportWire.ParseResponse("ID CR-IIIIIIII"));
    }
}
