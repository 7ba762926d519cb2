namespace MelsaRa.Shared.Lib.Tools;

using System;
using System.Collections.Generic;

using MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// What the shared-tools registry currently knows about a tool.
/// </summary>
public sealed class SharedToolState
{
    /// <summary>How the tool is installed, if it is.</summary>
    public ToolOrigin Origin { get; init; }

    /// <summary>Where the installation lives, as last recorded.</summary>
    public string? InstallPath { get; init; }

    /// <summary>The recorded installed version.</summary>
    public Version? InstalledVersion { get; init; }

    /// <summary>True if the user removed the tool from Windows without going through a client.</summary>
    public bool UserRemoved { get; init; }

    /// <summary>The host clients that manage this installation.</summary>
    public IReadOnlyList<SharedToolHost> Clients { get; init; } = [];

    /// <summary>When the last update check happened, or null if there never was one.</summary>
    public DateTime? LastCheckUtc { get; init; }

    /// <summary>The version the last successful check found, or null if it found none or was unsuccessful.</summary>
    public Version? NewVersionAvailable { get; init; }
}
