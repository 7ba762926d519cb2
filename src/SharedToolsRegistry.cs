namespace MelsaRa.Shared.Lib.Tools;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Microsoft.Win32;

using MelsaRa.Shared.Lib.Base.Support;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// The cross-process state of tools, in <c>SOFTWARE\OO Software\SharedTools</c>: one
/// subkey per tool, holding how it is installed and which clients refer to it.
/// </summary>
public static class SharedToolsRegistry
{
	/// <summary>The registry path of the shared-tools state.</summary>
	public const string BaseKeyPath = @"SOFTWARE\OO Software\SharedTools";

	/// <summary>
	/// These value names are shared with every other client that reads or writes the key, so
	/// renaming one orphans what is already on the machine.
	/// </summary>
	private const string ValueOrigin = "Origin";
	private const string ValueInstallPath = "InstallPath";
	private const string ValueVersion = "Version";
	private const string ValueUserRemoved = "UserRemoved";
	private const string ValueLastCheckUtc = "LastCheckUtc";
	private const string ValueNewVersionAvailable = "NewVersionAvailable";
	private const string ClientsSubKey = "Clients";

	/// <summary>Reads the state of a tool, or returns null if nothing is registered.</summary>
	public static SharedToolState? TryRead(string toolId)
	{
		// Any failure, including a missing key or denied access, comes back as null, so callers
		// cannot tell "not registered" from "unreadable".
		try
		{
			using var hklm = SharedToolHosts.OpenBase();
			using var key = hklm.OpenSubKey($@"{BaseKeyPath}\{toolId}");

			if (key == null)
			{
				return null;
			}

			// A tool key without a Clients subkey yields an empty list, never null.
			IReadOnlyList<SharedToolHost> clients = Array.Empty<SharedToolHost>();

			using (var clientsKey = key.OpenSubKey(ClientsSubKey))
			{
				if (clientsKey != null)
				{
					clients = SharedToolHosts.ReadHosts(clientsKey);
				}
			}

			// Any Origin value other than "Standalone" (case-insensitive), including a missing
			// one, reads as Managed.
			return new SharedToolState
			{
				Origin = string.Equals(key.GetValue(ValueOrigin) as string, nameof(ToolOrigin.Standalone), StringComparison.OrdinalIgnoreCase)
					? ToolOrigin.Standalone
					: ToolOrigin.Managed,
				InstallPath = key.GetValue(ValueInstallPath) as string,
				InstalledVersion = ParseVersion(key.GetValue(ValueVersion) as string),
				UserRemoved = key.GetValue(ValueUserRemoved) is int removed && removed == 1,
				LastCheckUtc = ParseTimestamp(key.GetValue(ValueLastCheckUtc) as string),
				NewVersionAvailable = ParseVersion(key.GetValue(ValueNewVersionAvailable) as string),
				Clients = clients
			};
		}
		catch (Exception e)
		{
			Log?.Debug("SharedTools: reading the registration of {0} failed: {1}", toolId, e.Message);
			return null;
		}
	}

	/// <summary>Records an installation performed by this host and clears any stale user-removed flag.</summary>
	public static void RegisterInstallation(string toolId, ToolOrigin origin, string installDirectory, Version? version)
	{
		TryWrite(toolId, key =>
		{
			key.SetValue(ValueOrigin, origin.ToString());
			key.SetValue(ValueInstallPath, installDirectory);

			if (version != null)
			{
				key.SetValue(ValueVersion, version.ToString());
			}

			// A reinstall through a client means the earlier user removal no longer holds; the
			// false argument keeps a missing value from throwing.
			key.DeleteValue(ValueUserRemoved, false);
		});
	}

	/// <summary>Updates the recorded installed version after an update.</summary>
	public static void SetInstalledVersion(string toolId, Version version)
	{
		// Only the version changes; origin, path and clients are left as they were.
		TryWrite(toolId, key => key.SetValue(ValueVersion, version.ToString()));
	}

	/// <summary>Records that the user removed the tool from Windows.</summary>
	public static void SetUserRemoved(string toolId)
	{
		// Stored as a DWord 1 because TryRead only accepts an int equal to 1.
		TryWrite(toolId, key => key.SetValue(ValueUserRemoved, 1, RegistryValueKind.DWord));
	}

	/// <summary>Registers a host as a user of the installation.</summary>
	public static void RegisterClient(string toolId, string hostId, string hostDisplayName, Version hostVersion, string? hostUserSettingsFile = null)
	{
		TryWrite(toolId, key =>
		{
			// CreateSubKey opens the key if it exists, so registering twice just rewrites the same
			// host entry.
			using var clients = key.CreateSubKey(ClientsSubKey) ??
				throw new InvalidOperationException("Clients key could not be created");

			// Own sub-key per host: concurrent writers must not clobber each other.
			clients.DeleteValue(hostId, false);

			using var client = clients.CreateSubKey(hostId) ??
				throw new InvalidOperationException("Client key could not be created");

			client.SetValue("DisplayName", hostDisplayName);
			client.SetValue(ValueVersion, hostVersion.ToString());

			if (!string.IsNullOrWhiteSpace(hostUserSettingsFile))
			{
				// ExpandString lets the stored path keep environment variables for readers to
				// expand.
				client.SetValue("UserSettingsFile", hostUserSettingsFile, RegistryValueKind.ExpandString);
			}
		});
	}

	/// <summary>
	/// Removes a host's registration.
	/// </summary>
	/// <returns>True if it was the last managed client gone, so the installation can be removed.</returns>
	public static bool UnregisterClient(string toolId, string hostId)
	{
		// An absent registration stays absent (TryWrite would create the tool key), and no client
		// of it is gone.
		if (TryRead(toolId) == null)
		{
			return false;
		}

		// Stays false if the write fails, so a registry error never leads a caller to remove the
		// installation.
		bool lastManagedClientGone = false;

		TryWrite(toolId, key =>
		{
			using var clients = key.OpenSubKey(ClientsSubKey, true);

			// A missing host subkey is not an error; unregistering twice is harmless.
			clients?.DeleteSubKeyTree(hostId, false);

			var remaining = clients?.GetSubKeyNames().Length ?? 0;
			var origin = key.GetValue(ValueOrigin) as string;

			// Standalone installations are never reported as removable, however many clients
			// remain.
			lastManagedClientGone = !string.Equals(origin, nameof(ToolOrigin.Standalone), StringComparison.OrdinalIgnoreCase) && remaining == 0;
		});

		return lastManagedClientGone;
	}

	/// <summary>Removes the whole registration of a tool.</summary>
	public static void RemoveRegistration(string toolId)
	{
		try
		{
			using var hklm = SharedToolHosts.OpenBase();
			using var parent = hklm.OpenSubKey(BaseKeyPath, true);

			parent?.DeleteSubKeyTree(toolId, false);
		}
		catch (Exception e)
		{
			Log?.Debug("SharedTools: removing the registration of {0} failed: {1}", toolId, e.Message);
		}
	}

	/// <summary>Records the result of an update check.</summary>
	public static void SetUpdateCheck(string toolId, DateTime lastCheckUtc, Version? newVersionAvailable)
	{
		TryWrite(toolId, key =>
		{
			// The round-trip "o" format matches ParseTimestamp, which reads it back with
			// RoundtripKind.
			key.SetValue(ValueLastCheckUtc, lastCheckUtc.ToString("o", CultureInfo.InvariantCulture));

			if (newVersionAvailable != null)
			{
				key.SetValue(ValueNewVersionAvailable, newVersionAvailable.ToString());
			}
			else
			{
				// A check that found nothing clears an older result, so a stale version is not
				// offered again.
				key.DeleteValue(ValueNewVersionAvailable, false);
			}
		});
	}

	/// <summary>Returns true if the last check is older than the given interval (or there never was one).</summary>
	public static bool IsCheckDue(SharedToolState? state, TimeSpan interval)
	{
		// A null state or a never-checked tool is always due.
		if (state?.LastCheckUtc == null)
		{
			return true;
		}

		return DateTime.UtcNow - state.LastCheckUtc.Value >= interval;
	}

	private static void TryWrite(string toolId, Action<RegistryKey> write)
	{
		try
		{
			using var hklm = SharedToolHosts.OpenBase();
			// Writes create the tool key on demand, so any write registers the tool.
			using var key = hklm.CreateSubKey($@"{BaseKeyPath}\{toolId}") ??
				throw new InvalidOperationException("SharedTools key could not be created");

			write(key);
		}
		catch (Exception e)
		{
			// Write failures are only logged at Debug; none of the public setters report them.
			Log?.Debug("SharedTools: writing the registration of {0} failed: {1}", toolId, e.Message);
		}
	}

	private static Version? ParseVersion(string? value)
	{
		return Version.TryParse(value, out var version) ? version : null;
	}

	private static DateTime? ParseTimestamp(string? value)
	{
		// RoundtripKind keeps the UTC marker; for example "2020-01-02T03:04:05.0000000Z" parses as
		// UTC and ToUniversalTime leaves it unchanged.
		return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var timestamp)
			? timestamp.ToUniversalTime()
			: null;
	}
}
