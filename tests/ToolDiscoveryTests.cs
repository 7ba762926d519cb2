/*
 * Writes uninstall and product keys into the 64-bit local-machine registry and checks that
 * ToolDiscovery.FindExecutable turns each kind of entry into the full path of the tool's
 * executable, or null when no key exists. Each descriptor gets a fresh braced GUID, so keys left
 * by earlier runs do not collide.
 */
namespace MelsaRa.Shared.Lib.Tools.Tests;

using System;
using System.IO;

using Microsoft.Win32;

using Xunit;

public class ToolDiscoveryTests
{
	[Fact]
	public void FindsTheExecutableThroughTheUninstallKey()
	{
		var byLocation = InstalledTool(out var locationFolder);
		var byIcon = InstalledTool(out var iconFolder);
		// InstallLocation holds a quoted folder and DisplayIcon a quoted file path followed by the
		// icon index ",0". Both are expected to come back as a bare path, without quotes or index.
		WriteKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + byLocation.UninstallKeyName, "InstallLocation", $"\"{locationFolder}\"");
		WriteKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + byIcon.UninstallKeyName, "DisplayIcon", $"\"{Path.Combine(iconFolder, "Tool.exe")}\",0");

		Assert.Equal(Path.Combine(locationFolder, "Tool.exe"), ToolDiscovery.FindExecutable(byLocation));
		Assert.Equal(Path.Combine(iconFolder, "Tool.exe"), ToolDiscovery.FindExecutable(byIcon));
	}

	[Fact]
	public void FindsTheExecutableThroughTheBreadcrumbKey()
	{
		var tool = InstalledTool(out var folder);
		WriteKey(tool.ProductRegistryKey!, "InstallPath", folder);

		Assert.Equal(Path.Combine(folder, "Tool.exe"), ToolDiscovery.FindExecutable(tool));
		// A fresh tool whose file exists but has no key written yields null, so the file alone is
		// not enough.
		Assert.Null(ToolDiscovery.FindExecutable(InstalledTool(out _)));
	}

	private static ToolDescriptor InstalledTool(out string folder)
	{
		folder = TestFiles.NewFolder();
		File.WriteAllText(Path.Combine(folder, "Tool.exe"), "tool");
		var id = Guid.NewGuid().ToString("B").ToUpperInvariant();

		return new ToolDescriptor
		{
			Id = "Tool",
			DisplayName = "Tool",
			ExecutableFile = "Tool.exe",
			UninstallKeyName = id,
			ProductRegistryKey = @"SOFTWARE\Vendor\Tool" + id
		};
	}

	private static void WriteKey(string path, string name, string value)
	{
		using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
		using var key = machine.CreateSubKey(path)!;
		key.SetValue(name, value);
	}
}
