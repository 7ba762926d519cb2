namespace MelsaRa.Shared.Lib.Install;

using System;

/// <summary>One package entry of a tool manifest: the build for one architecture.</summary>
public sealed class ToolPackage
{
	/// <summary>The architecture the package is built for (x86, x64, arm, arm64).</summary>
	public required string Architecture { get; init; }

	/// <summary>The absolute download URL.</summary>
	public required Uri Url { get; init; }

	/// <summary>The size in bytes.</summary>
	public required long Size { get; init; }

	/// <summary>The SHA-256 of the file, in hex.</summary>
	public required string Sha256 { get; init; }
}
