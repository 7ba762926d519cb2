namespace MelsaRa.Shared.Lib.Base.Support;

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

/// <summary>
/// Access to the machine-wide registry base of the shared-tools state and its client entries.
/// </summary>
public static class SharedToolHosts
{
	/// <summary>
	/// Opens HKEY_LOCAL_MACHINE in the 64-bit view on a 64-bit OS, so 32- and 64-bit clients
	/// share one state.
	/// </summary>
	public static RegistryKey OpenBase()
	{
		return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
	}

	/// <summary>Reads one host per subkey of a Clients key.</summary>
	public static IReadOnlyList<SharedToolHost> ReadHosts(RegistryKey clientsKey)
	{
		return clientsKey.GetSubKeyNames()
			.Select(hostId =>
			{
				using var client = clientsKey.OpenSubKey(hostId);

				return new SharedToolHost
				{
					HostId = hostId,
					DisplayName = client?.GetValue("DisplayName") as string,
					Version = Version.TryParse(client?.GetValue("Version") as string, out var version) ? version : null,
					UserSettingsFile = client?.GetValue("UserSettingsFile") as string
				};
			})
			.ToList();
	}
}
