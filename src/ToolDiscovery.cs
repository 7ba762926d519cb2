/*
 * Looks up an installed tool's executable in the local-machine registry. Each probe opens one
 * registry view, reads directory or file values, and accepts a path only if the file exists.
 * Direct file values must also match the descriptor's executable name. Every view's Uninstall key
 * is probed before any breadcrumb key, and the first hit wins. Read failures are logged and count
 * as not found.
 */
namespace MelsaRa.Shared.Lib.Tools;

using System;
using System.IO;

using Microsoft.Win32;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// Finds tools that are already installed - the common detection path every host
/// uses before deciding to download one.
/// </summary>
public static class ToolDiscovery
{
	/// <summary>
	/// Relative to HKLM; the tool's UninstallKeyName is appended as a subkey.
	/// </summary>
	private const string UninstallBasePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

	/// <summary>
	/// Tries to find the executable of a tool: first the Uninstall registry key
	/// (64-bit view, then 32-bit view), then the breadcrumb registry key of the
	/// installer itself.
	/// </summary>
	/// <returns>The full path of the executable, or null if the tool is not installed.</returns>
	public static string? FindExecutable(ToolDescriptor tool)
	{
		if (!string.IsNullOrEmpty(tool.UninstallKeyName))
		{
			// On a 64-bit OS this tries the 64-bit view before the 32-bit one, so a 64-bit entry
			// wins.
			foreach (var view in Views())
			{
				var path = FromUninstallKey(tool, view);

				if (path != null)
				{
					return path;
				}
			}
		}

		if (!string.IsNullOrEmpty(tool.ProductRegistryKey))
		{
			foreach (var view in Views())
			{
				var path = FromBreadcrumb(tool, RegistryHive.LocalMachine, view);

				if (path != null)
				{
					return path;
				}
			}
		}

		return null;
	}

	private static string? FromUninstallKey(ToolDescriptor tool, RegistryView view)
	{
		try
		{
			using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
			using var key = baseKey.OpenSubKey($@"{UninstallBasePath}\{tool.UninstallKeyName}");

			if (key == null)
			{
				return null;
			}

			// InstallLocation is preferred; surrounding quotes are stripped before ExecutableFile
			// is appended.
			if (key.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location))
			{
				var candidate = Path.Combine(location.Trim('"'), tool.ExecutableFile);

				if (File.Exists(candidate))
				{
					return candidate;
				}
			}

			if (key.GetValue("DisplayIcon") is string icon && !string.IsNullOrWhiteSpace(icon))
			{
				// DisplayIcon may carry an icon index, so "C:\T\t.exe",0 yields C:\T\t.exe after
				// splitting at the comma and trimming spaces and quotes.
				var candidate = icon.Split(',')[0].Trim().Trim('"');

				// The case-insensitive name check rejects icons that point at some other file.
				if (string.Equals(Path.GetFileName(candidate), tool.ExecutableFile, StringComparison.OrdinalIgnoreCase) && File.Exists(candidate))
				{
					return candidate;
				}
			}
		}
		catch (Exception e)
		{
			Log?.Debug("Tool discovery: uninstall key of {0} could not be read: {1}", tool.Id, e.Message);
		}

		return null;
	}

	private static string? FromBreadcrumb(ToolDescriptor tool, RegistryHive hive, RegistryView view)
	{
		try
		{
			using var baseKey = RegistryKey.OpenBaseKey(hive, view);
			// FindExecutable calls this only when ProductRegistryKey is non-empty; the path is
			// relative to the hive root, not the Uninstall path.
			using var key = baseKey.OpenSubKey(tool.ProductRegistryKey!);

			if (key == null)
			{
				return null;
			}

			// Directory values are tried in this order, and the first existing combination is
			// returned.
			foreach (var valueName in new[] { "InstallLocation", "InstallPath", "Path" })
			{
				if (key.GetValue(valueName) is string value && !string.IsNullOrWhiteSpace(value))
				{
					var candidate = Path.Combine(value.Trim('"'), tool.ExecutableFile);

					if (File.Exists(candidate))
					{
						return candidate;
					}
				}
			}

			if (key.GetValue("ExecutablePath") is string exe && !string.IsNullOrWhiteSpace(exe))
			{
				var candidate = exe.Trim('"');

				if (string.Equals(Path.GetFileName(candidate), tool.ExecutableFile, StringComparison.OrdinalIgnoreCase) && File.Exists(candidate))
				{
					return candidate;
				}
			}
		}
		catch (Exception e)
		{
			Log?.Debug("Tool discovery: breadcrumb of {0} could not be read: {1}", tool.Id, e.Message);
		}

		return null;
	}

	private static RegistryView[] Views()
	{
		// A 32-bit OS has only the default view, so each key is probed once.
		return Environment.Is64BitOperatingSystem
			? [RegistryView.Registry64, RegistryView.Registry32]
			: [RegistryView.Default];
	}
}
