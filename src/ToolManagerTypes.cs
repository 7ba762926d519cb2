namespace MelsaRa.Shared.Lib.Tools;

using System;

using Microsoft.Win32;

using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Install;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// The UI view of one managed tool.
/// </summary>
public sealed class ToolStatus
{
	/// <summary>The resolution state.</summary>
	public required ToolState State { get; init; }

	/// <summary>The installed version, if known.</summary>
	public Version? InstalledVersion { get; init; }

	/// <summary>The version of the package that will be offered on the next launch, if any.</summary>
	public Version? PendingVersion { get; init; }

	/// <summary>The executable path of the installed tool, if any.</summary>
	public string? ExecutablePath { get; init; }

	/// <summary>The kind of the last error, if any.</summary>
	public ToolErrorKind? LastError { get; init; }

	/// <summary>True if a download or installation is running right now.</summary>
	public bool IsBusy => State is ToolState.Installing or ToolState.Updating;
}

/// <summary>The arguments of the state change notification.</summary>
public sealed class ToolStateChangedEventArgs : EventArgs
{
	/// <summary>Creates the arguments for the given tool.</summary>
	public ToolStateChangedEventArgs(string toolId) { ToolId = toolId; }

	/// <summary>The tool the notification concerns.</summary>
	public string ToolId { get; }
}

/// <summary>
/// Which installation of a tool a host resolved, and what that means for updates.
/// </summary>
public sealed class ResolvedTool
{
	/// <summary>The executable path.</summary>
	public required string ExecutablePath { get; init; }

	/// <summary>How it is installed.</summary>
	public required ToolOrigin Origin { get; init; }
}
