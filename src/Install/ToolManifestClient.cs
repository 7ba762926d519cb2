namespace MelsaRa.Shared.Lib.Install;

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// Reads tool manifests from the update feed and downloads their packages. The manifest of a
/// product is <c>&lt;base&gt;&lt;productId&gt;.xml</c>; packages are only fetched from the allowed domain.
/// </summary>
public sealed class ToolManifestClient
{
	private readonly HttpClient _http = new();
	private readonly Uri _baseUri;
	private readonly string _allowedDomain;

	/// <summary>
	/// Creates a client of the feed at baseUri, or at <c>https://&lt;allowedDomain&gt;/tools/</c>
	/// when it is null.
	/// </summary>
	public ToolManifestClient(Uri? baseUri, string allowedDomain, string userAgent)
	{
		var baseText = baseUri?.ToString() ?? $"https://{allowedDomain}/tools/";
		_baseUri = new Uri(baseText.EndsWith("/", StringComparison.Ordinal) ? baseText : baseText + "/");
		_allowedDomain = allowedDomain;
		_http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
	}

	/// <summary>
	/// Fetches and parses the manifest of a product. Null when the request fails, the feed
	/// answers no success code or the manifest is unreadable; cancellation by the token throws.
	/// </summary>
	public async Task<ToolManifest?> TryFetchManifestAsync(Guid productId, CancellationToken cancellationToken)
	{
		var uri = new Uri(_baseUri, productId.ToString("D") + ".xml");

		try
		{
			using var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
			{
				Log?.Debug("Feed: {0} answered {1}", uri, (int)response.StatusCode);
				return null;
			}

			return ToolManifest.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false), uri);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception e)
		{
			Log?.Debug("Feed: the manifest at {0} could not be read: {1}", uri, e.Message);
			return null;
		}
	}

	/// <summary>
	/// Downloads a package into <c>&lt;stagingRoot&gt;/&lt;productId&gt;/</c> and verifies it.
	/// </summary>
	/// <returns>The full path of the verified file.</returns>
	/// <exception cref="ToolPackageVerificationException">The URL is not on the allowed domain, or the file does not match the manifest (and was deleted).</exception>
	public async Task<string> DownloadPackageAsync(Guid productId, ToolManifest manifest, ToolPackage package, string stagingRoot, IProgress<long>? progress, CancellationToken cancellationToken)
	{
		if (!string.Equals(package.Url.Host, _allowedDomain, StringComparison.OrdinalIgnoreCase))
		{
			throw new ToolPackageVerificationException(ToolPackageVerificationFailure.UntrustedOrigin,
				$"{package.Url} is not on the allowed download domain {_allowedDomain}");
		}

		var directory = Path.Combine(stagingRoot, productId.ToString("D"));
		Directory.CreateDirectory(directory);
		var path = Path.GetFullPath(Path.Combine(directory, Path.GetFileName(package.Url.LocalPath)));

		using (var response = await _http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
		{
			response.EnsureSuccessStatusCode();

			using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
			using var target = File.Create(path);
			var buffer = new byte[81920];
			long received = 0;
			int read;

			while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
			{
				await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
				received += read;
				progress?.Report(received);
			}
		}

		try
		{
			VerifyPackage(path, manifest, package);
		}
		catch (ToolPackageVerificationException)
		{
			File.Delete(path);
			throw;
		}

		return path;
	}

	/// <summary>Checks size and SHA-256 of a file against its package entry.</summary>
	/// <exception cref="ToolPackageVerificationException">SizeMismatch or HashMismatch.</exception>
	public static void VerifyPackage(string path, ToolManifest manifest, ToolPackage package)
	{
		var size = new FileInfo(path).Length;

		if (size != package.Size)
		{
			throw new ToolPackageVerificationException(ToolPackageVerificationFailure.SizeMismatch,
				$"{path} has {size} bytes, the {manifest.Version} manifest says {package.Size}");
		}

		using var stream = File.OpenRead(path);
		using var sha256 = SHA256.Create();
		var hash = string.Concat(sha256.ComputeHash(stream).Select(b => b.ToString("x2")));

		if (!string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
		{
			throw new ToolPackageVerificationException(ToolPackageVerificationFailure.HashMismatch,
				$"{path} has SHA-256 {hash}, the {manifest.Version} manifest says {package.Sha256}");
		}
	}

	/// <summary>Deletes the staging folder of a product; failures are only logged.</summary>
	public static void DiscardStagedPackages(Guid productId, string stagingRoot)
	{
		try
		{
			var directory = Path.Combine(stagingRoot, productId.ToString("D"));

			if (Directory.Exists(directory))
			{
				Directory.Delete(directory, true);
			}
		}
		catch (Exception e)
		{
			Log?.Error("Staging: the packages of {0} could not be discarded: {1}", productId, e.Message);
		}
	}
}
