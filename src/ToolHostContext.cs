namespace MelsaRa.Shared.Lib.Tools;

using System;

using MelsaRa.Shared.Lib.Install;

/// <summary>
/// Lets a host plug its product-specific conventions into the shared tool handling:
/// who the host is (registry registration), where its data lives, which download
/// trust root it uses, and how it interacts with the user.
/// </summary>
public sealed class ToolHostContext
{
	/// <summary>
	/// Filled on first read of EffectiveStagingPath and never recomputed afterwards.
	/// </summary>
	private string? _effectiveStagingPath;

	/// <summary>The host id written into the shared-tools registry (for example the assembly name).</summary>
	public required string HostId { get; init; }

	/// <summary>The display name of the host.</summary>
	public required string HostDisplayName { get; init; }

	/// <summary>The host product version.</summary>
	public required Version HostVersion { get; init; }

	/// <summary>The host user settings file, or null.</summary>
	public string? HostUserSettingsFile { get; init; }

	/// <summary>The staging path of the host.</summary>
	public required string StagingPath { get; init; }

	/// <summary>
	/// The staging root to download into, chosen on first use from the host's staging
	/// path and the managed staging root, and cached.
	/// </summary>
	public string EffectiveStagingPath => _effectiveStagingPath ??= StagingDirectory.ChooseRoot(StagingPath, ToolInstaller.StagingRoot);

	/// <summary>Per-user product directory (the managed-install base).</summary>
	public Func<string>? GetProductDirectory { get; init; }

	/// <summary>
	/// The download origin of update feeds, like the host's own UpdateBaseUri.
	/// Null means the default domain.
	/// </summary>
	public Uri? DownloadBaseUri { get; init; }

	/// <summary>
	/// The trust-root domain of update feeds: the host of DownloadBaseUri. Defaults to
	/// the vendor domain when no absolute DownloadBaseUri is configured.
	/// </summary>
	public string AllowedDownloadDomain
	{
		get
		{
			var uri = DownloadBaseUri;

			// Only an absolute URI has a host; a relative or hostless URI falls back to the
			// default domain.
			return uri != null && uri.IsAbsoluteUri && !string.IsNullOrWhiteSpace(uri.Host)
				? uri.Host
				: "oo-software.com";
		}
	}

	/// <summary>
	/// The host UI surface for download progress, install status, and alerts.
	/// </summary>
	public required IToolInteraction Interaction { get; init; }

	/// <summary>Holds background updates and downloads while the host is performing a bounded critical operation.</summary>
	public Func<bool> UpdatesSuppressed { get; init; } = () => false;
}
