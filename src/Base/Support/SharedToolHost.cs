namespace MelsaRa.Shared.Lib.Base.Support;

using System;

/// <summary>
/// One host client registered for a shared tool, as SharedToolsRegistry.RegisterClient writes it.
/// </summary>
public sealed class SharedToolHost
{
	/// <summary>The host id: the name of the client's subkey.</summary>
	public required string HostId { get; init; }

	/// <summary>The display name of the host.</summary>
	public string? DisplayName { get; init; }

	/// <summary>The host version, if it was recorded and readable.</summary>
	public Version? Version { get; init; }

	/// <summary>The host user settings file, or null.</summary>
	public string? UserSettingsFile { get; init; }
}
