namespace MelsaRa.Shared.Lib.Tools;

using System;

/// <summary>
/// The description of one tool a host can adopt: how to find it if it is already
/// installed and which product feed it has.
/// </summary>
public sealed class ToolDescriptor
{
	/// <summary>The stable id of the tool - the shared-tools registry key.</summary>
	public required string Id { get; init; }

	/// <summary>The product id of the tool's manifest feed.</summary>
	public Guid ProductId { get; init; }

	/// <summary>The display name.</summary>
	public required string DisplayName { get; init; }

	/// <summary>The executable file name.</summary>
	public required string ExecutableFile { get; init; }

	/// <summary>The minimum installed version a host accepts to adopt the tool.</summary>
	public Version? MinimumVersion { get; init; }

	/// <summary>
	/// The key name under SOFTWARE\[WOW6432Node\]\Microsoft\Windows\CurrentVersion\Uninstall,
	/// if the tool installs an MSI.
	/// </summary>
	public string? UninstallKeyName { get; init; }

	/// <summary>
	/// The key path under SOFTWARE\[WOW6432Node\] for the breadcrumb a tool's installer
	/// registers in its own right. (Installers that omit publisher metadata leave the
	/// Uninstall entry without DisplayName and install location, so the breadcrumb is
	/// the fallback discovery channel.)
	/// </summary>
	public string? ProductRegistryKey { get; init; }

	/// <summary>
	/// Legacy install locations, as paths relative to a drive root (for example
	/// @"Tools32\SqlDefinitionPackager\SqlDefinitionPackager.exe"), checked while fixed
	/// drives are scanned.
	/// </summary>
	public string[] LegacyRelativePaths { get; init; } = [];
}
