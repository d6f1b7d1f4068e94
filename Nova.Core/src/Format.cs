/*
 * Defines the update status, signed envelope and manifest records, plus helpers that hash files
 * and sign, verify and validate manifests. Sign validates a manifest, serializes it as compact
 * UTF-8 JSON, signs those bytes with RSA-PSS over SHA-256, and wraps the base64 payload and
 * signature in an indented Envelope. Verify reverses this: it checks the signature against the
 * exact decoded payload bytes before deserializing and validating. Hash streams a file through
 * SHA-256 in 1 MiB chunks and can wait on a pause gate between reads.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Nova.Core;

public enum UpdatePhase { Idle, Preparing, Verifying, Downloading, Installing, Done }

public sealed record Status(
	string Text,
	long Done = 0,
	long Total = 0,
	double BytesPerSecond = 0,
	long ClientDone = 0,
	long ClientTotal = 0,
	UpdatePhase Phase = UpdatePhase.Preparing,
	int FilesChecked = 0,
	int FilesTotal = 0,
	long? TransferDone = null,
	long? TransferTotal = null);

/// <summary>
/// Payload and Signature both hold base64 text.
/// </summary>
public sealed record Envelope(string Payload, string Signature);

public sealed record Manifest(
	int Schema,
	long Revision,
	string Version,
	List<GameFile> Files,
	bool CleanUnknownMpq,
	string GameExecutable = "Wow.exe");

public sealed record GameFile(
	string Path,
	Blob Full,
	List<Delta> Deltas,
	List<MpqMember>? Members = null,
	Blob? PackedIndex = null);

public static class Format
{
	/// <summary>
	/// 128 &lt;&lt; 20 is 134,217,728 bytes, or 128 MiB.
	/// </summary>
	public const int MaxManifestBytes = 128 << 20;

	public static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// Only lowercase hex passes, which matches what Hash returns: "ABC…" fails, while a
	/// 64-character "abc…" string passes.
	/// </summary>
	public static bool IsHash(string s) => s.Length == 64 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

	public static async Task<string> Hash(string path, CancellationToken ct = default, PauseGate? pause = null)
	{
		await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
		using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var b = new byte[1 << 20];
		for (;;)
		{
			// The pause is checked before every read, so a pause takes effect at the next 1 MiB
			// boundary.
			if (pause != null) await pause.Wait(ct);
			var c = await s.ReadAsync(b, ct);
			if (c == 0) break;
			h.AppendData(b, 0, c);
		}
		// A 32-byte SHA-256 digest becomes 64 lowercase hex characters, which satisfies IsHash.
		return Convert.ToHexStringLower(h.GetHashAndReset());
	}

	public static Manifest Verify(byte[] bytes, string publicPem)
	{
		var e = JsonSerializer.Deserialize<Envelope>(bytes, Json) ?? throw new InvalidDataException("Empty envelope");
		var p = Convert.FromBase64String(e.Payload);
		using var rsa = RSA.Create();
		rsa.ImportFromPem(publicPem);
		// The signature covers the decoded payload bytes, not a re-serialized manifest, so any
		// change to those bytes fails verification.
		if (!rsa.VerifyData(p, Convert.FromBase64String(e.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
			throw new InvalidDataException("Подпись обновления недействительна.");
		var m = JsonSerializer.Deserialize<Manifest>(p, Json) ?? throw new InvalidDataException("Empty manifest");
		Validate(m);
		return m;
	}

	public static byte[] Sign(Manifest m, string privatePem)
	{
		Validate(m);
		var p = JsonSerializer.SerializeToUtf8Bytes(m, new JsonSerializerOptions(Json) { WriteIndented = false });
		using var rsa = RSA.Create();
		rsa.ImportFromPem(privatePem);
		return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(p),
			Convert.ToBase64String(rsa.SignData(p, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))), Json);
	}

	public static void Validate(Manifest m)
	{
		if (m.Schema != 1 || m.Revision < 1 || string.IsNullOrWhiteSpace(m.Version) || m.Files.Count == 0 ||
		    m.Files.Count > 100_000)
			throw new InvalidDataException("Неверный манифест.");
		// Comparison ignores case, so "Data/a.mpq" and "data/A.MPQ" count as duplicates.
		var ns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var f in m.Files)
		{
			SafePath.Validate(f.Path);
			if (!ns.Add(f.Path)) throw new InvalidDataException("Повтор пути: " + f.Path);
			CheckBlob(f.Full);
			var idx = f.PackedIndex;
			// A packed index is allowed only on an .mpq with no Members, a Full size of at least
			// 32, and an index of 2 bytes up to MpqPackedIndex.MaxIndexBytes.
			if (idx != null && (!f.Path.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase) || f.Members != null ||
			                    f.Full.Size < 32 || idx.Size is < 2 or > MpqPackedIndex.MaxIndexBytes))
				throw new InvalidDataException("Неверный индекс упакованных записей MPQ.");
			if (idx != null) CheckBlob(idx);
			if (f.Members != null)
			{
				if (!f.Path.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Неверный список файлов MPQ.");
				// Members are keyed by the upper-cased path plus the locale, so one name may
				// appear once per locale.
				var ms = new HashSet<(string, uint)>();
				foreach (var x in f.Members)
				{
					SafePath.Validate(x.Path);
					// The locale must fit in 24 bits, and names starting with '(' are rejected.
					// Content size must be below uint.MaxValue.
					if (!ms.Add((x.Path.ToUpperInvariant(), x.Locale)) || x.Path.StartsWith('(') || x.Locale > 0xffffff ||
					    x.Content.Size >= uint.MaxValue)
						throw new InvalidDataException("Недопустимая запись MPQ: " + x.Path);
					CheckBlob(x.Content);
				}
			}

			foreach (var d in f.Deltas)
			{
				if (!IsHash(d.FromSha256)) throw new InvalidDataException("Invalid base hash");
				CheckBlob(d.Patch);
			}
		}

		// The name must match one of the two names exactly, but the lookup in ns ignores case.
		if (m.GameExecutable is not ("Wow.exe" or "Nova.exe") || !ns.Contains(m.GameExecutable))
			throw new InvalidDataException("В релизе отсутствует поддерживаемый игровой EXE.");
	}

	internal static void CheckBlob(Blob b)
	{
		// Because && binds tighter than ||, this throws on a bad hash, a negative size, or a URL
		// matching none of the three object paths. A size of zero is accepted.
		if (!IsHash(b.Sha256) || b.Size < 0 || b.Url != "objects/" + b.Sha256 &&
		    b.Url != "download/objects/" + b.Sha256 && b.Url != "updates/objects/" + b.Sha256)
			throw new InvalidDataException("Неверный объект обновления.");
	}
}
