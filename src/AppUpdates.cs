/*
 * Checks for and applies application updates. CheckAsync fetches a small index, and Parse verifies
 * its ECDSA signature with a public key embedded in the assembly before trusting the release
 * metadata inside it. StartInstallerAsync takes the resulting UpdateRelease, downloads the
 * installer and matches its length and SHA-256 against the signed values before launching it. Both
 * downloads share one HttpClient, so its limits apply to each of them.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace SackRecover;

/// <summary>
/// Bytes and Hash are the installer length and SHA-256 digest that the installer is checked
/// against. Terms maps an installer language code to the hex SHA-256 of the terms text.
/// </summary>
internal sealed record UpdateRelease(Version Version, long Bytes, byte[] Hash, Dictionary<string, string> Terms);

internal static class AppUpdates
{
	private const string Channel = "https://updates.example/descargas/sackrecover/";
	private const string UninstallKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\SackRecover_is1";
	private static HttpClient Http { get; }

	static AppUpdates()
	{
		// Redirects are not followed, so a 3xx response fails as an error. The 4096-byte cap
		// limits buffered reads such as the index, while the installer is streamed with
		// ResponseHeadersRead.
		Http = new(new HttpClientHandler { AllowAutoRedirect = false })
		{
			Timeout = TimeSpan.FromSeconds(30),
			MaxResponseContentBufferSize = 4096
		};
	}

	/// <summary>True only for the active per-user installation.</summary>
	public static bool IsInstalled()
	{
		// An elevated process reports false even when the install location matches.
		if (WindowsVolumes.IsAdministrator())
		{
			return false;
		}

		var location = Registry.GetValue(UninstallKey, "InstallLocation", null) as string;
		// Trailing separators are trimmed, so a stored location of C:\App\ matches C:\App. A
		// missing or empty value gives false.
		return location is { Length: > 0 } && string.Equals(
			Path.TrimEndingDirectorySeparator(location),
			Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
			StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Downloads and verifies the index without invoking anything.</summary>
	public static async Task<UpdateRelease?> CheckAsync(CancellationToken token)
	{
		using var reader = new StreamReader(typeof(AppUpdates).Assembly.GetManifestResourceStream("SackRecover.update-public-key.txt")!);
		using var key = ECDsa.Create();
		key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(reader.ReadToEnd()), out _);
		var version = typeof(AppUpdates).Assembly.GetName().Version!;
		var current = new Version(version.Major, version.Minor, version.Build);
		var document = await Http.GetByteArrayAsync(new Uri(Channel + "latest-win-x64.json"), token).ConfigureAwait(false);
		return Parse(document, key, current);
	}

	internal static UpdateRelease? Parse(byte[] index, ECDsa key, Version current)
	{
		try
		{
			var envelope = JsonSerializer.Deserialize<Envelope>(index, JsonSerializerOptions.Web) ??
				throw new IOException("Incomplete update index.");
			var payload = envelope.Payload ?? throw new IOException("Incomplete update index.");
			var signature = envelope.Signature ?? throw new IOException("Incomplete update index.");
			var manifest = Convert.FromBase64String(payload);
			// The signature covers the raw decoded payload bytes, and it is checked before any of
			// them are parsed as metadata.
			if (!key.VerifyData(manifest, Convert.FromBase64String(signature), HashAlgorithmName.SHA256))
			{
				throw new IOException("Invalid update signature.");
			}

			var value = JsonSerializer.Deserialize<Manifest>(manifest, JsonSerializerOptions.Web) ??
				throw new IOException("Invalid update metadata.");
			// The size must be between 1 byte and 256 MiB, and the hash must be 64 characters. The
			// version must have exactly three parts in canonical form, so "1.02.3" parses but
			// prints as "1.2.3" and is rejected.
			if (value.Bytes <= 0 || value.Bytes > 256L * 1024 * 1024 || value.Sha256 is not { Length: 64 } ||
				value.Terms is null || !Version.TryParse(value.Version, out var release) || release.Build < 0 || release.Revision != -1 ||
				release.ToString() != value.Version)
			{
				throw new IOException("Invalid update metadata.");
			}

			var hashBytes = Convert.FromHexString(value.Sha256);
			// A release equal to or older than the current version yields null.
			return release > current ? new(release, value.Bytes, hashBytes, value.Terms) : null;
		}
		catch (Exception e) when (e is JsonException or FormatException or CryptographicException)
		{
			throw new IOException("Invalid update index.", e);
		}
	}

	/// <summary>Downloads, verifies and starts the Inno Setup installer.</summary>
	public static async Task StartInstallerAsync(UpdateRelease release, string language, CancellationToken token)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
		// A five-minute limit covers the download and verification, and the caller's token can
		// still cancel sooner.
		timeout.CancelAfter(TimeSpan.FromMinutes(5));
		var installer = await DownloadAsync(release, timeout.Token).ConfigureAwait(false);
		// The file is reopened with FileShare.Read and re-hashed. It stays open until the process
		// starts, so other writers are denied between the check and the launch.
		using var verified = File.Open(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
		await VerifyInstallerAsync(verified, release, timeout.Token).ConfigureAwait(false);
		var start = new ProcessStartInfo(installer) { WorkingDirectory = Path.GetDirectoryName(installer)! };
		start.ArgumentList.Add("/APPUPDATE");
		start.ArgumentList.Add("/NOCLOSEAPPLICATIONS");
		var installedLanguage = Registry.GetValue(UninstallKey, "Inno Setup: Language", null) as string;
		// The silent, terms-accepting install runs only when the installed language is known and
		// its terms hash matches. Otherwise the installer runs interactively in the UI language.
		if (installedLanguage is "es" or "en" or "ptbr" && TermsMatch(release, installedLanguage))
		{
			start.ArgumentList.Add("/LANG=" + installedLanguage);
			start.ArgumentList.Add("/SILENT");
			start.ArgumentList.Add("/ACCEPTTERMS");
			start.ArgumentList.Add("/NORESTART");
		}
		else
		{
			start.ArgumentList.Add("/LANG=" + language);
		}

		// Only the caller's token is checked here, so the five-minute timer expiring after
		// verification does not stop the launch.
		token.ThrowIfCancellationRequested();
		// The Process handle is disposed at once, and the method does not wait for the installer.
		using var process = Process.Start(start) ?? throw new IOException("Unable to start the installer.");
	}

	private static async Task<string> DownloadAsync(UpdateRelease release, CancellationToken token)
	{
		var url = new Uri(Channel + "SackRecover-Setup-" + release.Version + "-x64.exe");
		using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		// A wrong declared length fails before any bytes are read. Without a header, the loop and
		// the verification enforce the length.
		if (response.Content.Headers.ContentLength is { } length && length != release.Bytes)
		{
			throw new IOException("Unexpected installer length.");
		}

		var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SackRecover", "Updates");
		Directory.CreateDirectory(folder);
		var installer = Path.Combine(folder, "SackRecover-Update.exe");
		// A fresh name opened with CreateNew keeps concurrent downloads from sharing a staging
		// file.
		var staged = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".partial");
		try
		{
			using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
			using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, useAsync: true))
			{
				var buffer = new byte[65536];
				var remaining = release.Bytes;
				int read;
				while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
				{
					// With Bytes 100, a 101st byte makes remaining -1 and throws before that byte
					// is written. A short body is caught by the length check in
					// VerifyInstallerAsync.
					remaining -= read;
					if (remaining < 0)
					{
						throw new IOException("Unexpected installer length.");
					}

					await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
				}

				// Hashing reads from the current position, so the stream is rewound first.
				output.Position = 0;
				await VerifyInstallerAsync(output, release, token).ConfigureAwait(false);
			}

			// The streams are closed before the move, and overwrite replaces any earlier
			// installer.
			File.Move(staged, installer, overwrite: true);
			return installer;
		}
		finally
		{
			// After a successful move the staged file is gone, and Delete does nothing. On failure
			// it removes the partial file.
			File.Delete(staged);
		}
	}

	internal static async Task VerifyInstallerAsync(Stream installer, UpdateRelease release, CancellationToken token)
	{
		// The length is compared first, and the hash is then read from the stream's current
		// position.
		if (installer.Length != release.Bytes || !(await SHA256.HashDataAsync(installer, token).ConfigureAwait(false)).AsSpan().SequenceEqual(release.Hash))
		{
			throw new IOException("The installer does not match the signed update.");
		}
	}

	private static bool TermsMatch(UpdateRelease release, string language)
	{
		if (!release.Terms.TryGetValue(language, out var expected))
		{
			return false;
		}

		try
		{
			using var terms = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Terms.txt"));
			// ToHexString produces uppercase, so the manifest's hash may use either case.
			return Convert.ToHexString(SHA256.HashData(terms)).Equals(expected, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// Missing or unreadable terms fall back to an interactive install.
			return false;
		}
	}

	/// <summary>
	/// Payload is the Base64 manifest JSON, and Signature is the Base64 ECDSA signature over those
	/// decoded bytes.
	/// </summary>
	private sealed record Envelope(string? Payload, string? Signature);
	private sealed record Manifest(string? Version, long Bytes, string? Sha256, Dictionary<string, string>? Terms);
}
