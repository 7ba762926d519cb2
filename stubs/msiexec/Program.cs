// Stand-in for Windows Installer (msiexec.exe) on machines without it: for
// "/i <msi> ... /l*v <log>" it reads the package's properties with msiinfo, extracts its files
// with msiextract (Debian's msitools) into a folder of its own and registers the product's
// Uninstall key, as a per-machine install would. Exit code 0, or 1603 when the install fails.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Microsoft.Win32;

var msi = ArgumentAfter("/i");
var log = ArgumentAfter("/l*v");
var lines = new List<string> { "msiexec " + string.Join(" ", args) };

try
{
	var properties = Run("msiinfo", $"export \"{msi}\" Property")
		.Split('\n')
		.Select(line => line.TrimEnd('\r').Split('\t'))
		.Where(fields => fields.Length == 2)
		.GroupBy(fields => fields[0])
		.ToDictionary(group => group.Key, group => group.First()[1]);
	var productCode = properties["ProductCode"];
	var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed", productCode);

	if (Directory.Exists(folder))
	{
		Directory.Delete(folder, true);
	}

	Directory.CreateDirectory(folder);
	Run("msiextract", $"-C \"{folder}\" \"{msi}\"");
	var executable = Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories).First();

	using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode))
	{
		key.SetValue("DisplayName", properties["ProductName"]);
		key.SetValue("DisplayVersion", properties["ProductVersion"]);
		key.SetValue("Publisher", properties["Manufacturer"]);
		key.SetValue("InstallLocation", Path.GetDirectoryName(executable));
	}

	lines.Add($"Installed {properties["ProductName"]} {properties["ProductVersion"]} to {Path.GetDirectoryName(executable)}");
	return 0;
}
catch (Exception e)
{
	lines.Add("Installation failed: " + e.Message);
	return 1603;
}
finally
{
	if (log != null)
	{
		File.WriteAllLines(log, lines);
	}
}

string? ArgumentAfter(string name)
{
	var index = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
	return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
}

static string Run(string file, string arguments)
{
	using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
	var output = process.StandardOutput.ReadToEnd();
	process.WaitForExit();
	return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{file} {arguments} exited {process.ExitCode}");
}
