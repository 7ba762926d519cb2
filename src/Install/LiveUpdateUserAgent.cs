namespace MelsaRa.Shared.Lib.Install;

using System;

/// <summary>The User-Agent a host sends to the update feed.</summary>
public static class LiveUpdateUserAgent
{
	/// <summary>Builds "&lt;hostId&gt;/&lt;hostVersion&gt; (&lt;hostDisplayName&gt;)".</summary>
	public static string Build(string hostId, Version hostVersion, string hostDisplayName)
	{
		return $"{hostId}/{hostVersion} ({hostDisplayName})";
	}
}
