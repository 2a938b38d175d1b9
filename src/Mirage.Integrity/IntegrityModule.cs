using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Mirage.Core.Attestation;
using Mirage.Core.Patching;

namespace Mirage.Integrity;

/// <summary>
/// Implements the integrity interface: inspects the client's files against the
/// patch manifest and asks the server to attest the resulting report.
/// </summary>
public sealed class IntegrityModule : IIntegrityModule
{
	/// <summary>The interface version this module implements.</summary>
	public static readonly Version CurrentInterfaceVersion = new(1, 0);
	public Version InterfaceVersion { get; } = CurrentInterfaceVersion;

	private readonly HttpClient _http;
	private readonly string _attestPath;

	public IntegrityModule(HttpClient http, string attestPath = "/api/attest")
	{
		_http = http ?? throw new ArgumentNullException(nameof(http));
		_attestPath = attestPath;
	}

	public async Task<IntegrityReport> InspectAsync(string clientDirectory,
		PatchManifest manifest,
		CancellationToken ct,
		int? launcherHealthAgeSeconds = null,
		string? launcherGuardChecksum = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
		ArgumentNullException.ThrowIfNull(manifest);

		var findings = new List<FileFinding>(manifest.Files.Count);
		var game = "";
		// Only the data tables go into the resource measurement. The files are
		// taken in path order so the measurement does not depend on the order the
		// manifest lists them in.
		using var tables = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var tablesSeen = false;
		// The character-data measurement, kept apart from the tables.
		using var characterData = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var characterDataSeen = false;

		foreach (var file in manifest.Files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
		{
			ct.ThrowIfCancellationRequested();

			var path = SafePath.Combine(clientDirectory, file.Path);
			// The finding is added only on a path the attestation does measure; a file
			// it does not measure is not hashed at all, rather than being hashed and
			// then left out of the report.
			if (CheckedFiles.IsChecked(file.Path) is false)
				continue;

			if (File.Exists(path) is false)
			{
				// A missing file is reported against its expected hash but adds nothing to either
				// measurement.
				findings.Add(FileFinding.Missing(file.Path, file.Sha256));
				continue;
			}

			var local = await Hashing.Sha256FileAsync(path, ct).ConfigureAwait(false);
			var matches = string.Equals(local, file.Sha256, StringComparison.OrdinalIgnoreCase);
			findings.Add(new FileFinding(file.Path, matches, file.Sha256, local));

			// A file is measured here by its lower-cased path together with its
			// bytes, rather than by the bytes alone: the same bytes at two of the
			// listed paths would otherwise produce the same measurement.
			if (CheckedFiles.IsTable(file.Path))
			{
				tables.AppendData(Encoding.UTF8.GetBytes(file.Path.ToLowerInvariant()));
				// The raw digest bytes are appended, not the hex text. A digest that is not valid
				// hex makes FromHexString throw and ends the inspection.
				tables.AppendData(Convert.FromHexString(local));
				tablesSeen = true;
			}

			if (CharacterResourcePaths.Paths.Contains(file.Path))
			{
				characterData.AppendData(Encoding.UTF8.GetBytes(file.Path.ToLowerInvariant()));
				characterData.AppendData(Convert.FromHexString(local));
				characterDataSeen = true;
			}
		}

		// The game executable is hashed whether or not the attestation measures it as a file.
		var gamePath = SafePath.Combine(clientDirectory, manifest.GameExecutable);
		if (File.Exists(gamePath))
			game = await Hashing.Sha256FileAsync(gamePath, ct).ConfigureAwait(false);

		var manifestSha = Hashing.Sha256Hex(manifest.ToBytes());

		// Our own binary. It is read in order to send its hash, not in order to
		// decide anything about it.
		var launcher = await SelfHashAsync(ct).ConfigureAwait(false);

		return new IntegrityReport
		{
			ClientVersion = manifest.Version,
			ManifestSha256 = manifestSha,
			LauncherSha256 = launcher,
			ModuleSha256 = ModuleHash(),
			GameSha256 = game,
			ResourceSha256 = tablesSeen
				? Convert.ToHexString(tables.GetHashAndReset()).ToLowerInvariant()
				: "",
			CharacterResourceSha256 = characterDataSeen
				? Convert.ToHexString(characterData.GetHashAndReset()).ToLowerInvariant()
				: "",
			LauncherHealthAgeSeconds = launcherHealthAgeSeconds,
			LauncherGuardChecksum = launcherGuardChecksum ?? "",
			Files = findings
		};
	}

	/// <summary>
	/// The assembly's own identity and interface version, hashed. An upgrade to
	/// the module therefore changes what it sends.
	/// </summary>
	private string ModuleHash() => IdentityHash();

	/// <summary>
	/// The hash of the assembly's name, its version and the interface version. It
	/// changes when the module changes.
	/// </summary>
	public static string IdentityHash()
	{
		var name = typeof(IntegrityModule).Assembly.GetName();
		var identity = $"{name.Name}/{name.Version}/{CurrentInterfaceVersion}";
		return Hashing.Sha256Hex(Encoding.UTF8.GetBytes(identity));
	}

	private static async Task<string> SelfHashAsync(CancellationToken ct)
	{
		var path = Environment.ProcessPath;
		if (string.IsNullOrEmpty(path) || File.Exists(path) is false) return "";
		return await Hashing.Sha256FileAsync(path, ct).ConfigureAwait(false);
	}

	public async Task<AttestationResult> AttestAsync(IntegrityReport report, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(report);

		// A fresh random nonce for every request.
		var nonce = new byte[16];
		// 16 random bytes, sent as a 24-character Base64 string.
		RandomNumberGenerator.Fill(nonce);

		var request = new AttestRequest
		{
			ClientVersion = report.ClientVersion,
			ManifestSha256 = report.ManifestSha256,
			LauncherSha256 = report.LauncherSha256,
			ModuleSha256 = report.ModuleSha256,
			GameSha256 = report.GameSha256,
			ResourceSha256 = report.ResourceSha256,
			CharacterResourceSha256 = report.CharacterResourceSha256,
			LauncherHealthAgeSeconds = report.LauncherHealthAgeSeconds,
			LauncherGuardChecksum = report.LauncherGuardChecksum,
			InterfaceVersion = InterfaceVersion.ToString(2),
			Nonce = Convert.ToBase64String(nonce)
		};

		// Cancellation is rethrown rather than reported as an unreachable server. An HttpClient
		// timeout also surfaces as an OperationCanceledException.
		try
		{
			using var response = await _http.PostAsJsonAsync(_attestPath, request, ct).ConfigureAwait(false);
			var body = await response.Content.ReadFromJsonAsync<AttestResponse>(ct).ConfigureAwait(false);
			if (body is null) return Failed("malformed", "The server's answer could not be read.");
			return new AttestationResult(body.Attested, body.Reason, body.Policy,
				body.Message, body.Token, body.ExpiresAt);
		}
		catch (OperationCanceledException) { throw; }
		catch (Exception)
		{
			// Every other failure lands here. That includes a relative attest path on a client
			// with no BaseAddress and a body that is not valid JSON.
			return Failed("not-configured", "The server could not be reached.");
		}
	}

	/// <summary>
	/// Every failure produced here refuses and carries no token or expiry.
	/// </summary>
	private static AttestationResult Failed(string reason, string message) => new(
		Attested: false, reason, AttestPolicy.Refuse, message, Token: null, ExpiresAt: null);
}
