/*
 * Calls ToolInstaller.InstallAsync directly with a staged file and a manifest parsed from inline
 * XML, once with the file's real SHA-256 and once with a mismatching one. The first call must
 * overwrite the given target and return its path. The second call has no target, and it must
 * return null and leave the tool's managed directory without the executable.
 */
namespace MelsaRa.Shared.Lib.Tools.Tests;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using MelsaRa.Shared.Lib.Install;

using Xunit;

public class ToolInstallerTests
{
	[Fact]
	public async Task PlacesAVerifiedPortablePackageAndRefusesOneWhoseHashDiffers()
	{
		var tool = new ToolDescriptor { Id = "Tool-" + Guid.NewGuid().ToString("N"), DisplayName = "Tool", ExecutableFile = "Tool.exe" };
		var staged = Path.Combine(TestFiles.NewFolder(), "Tool.exe");
		File.WriteAllText(staged, "tool 1.1");
		var target = Path.Combine(TestFiles.NewFolder(), "Tool.exe");
		File.WriteAllText(target, "tool 1.0");
		var context = new ToolHostContext
		{
			HostId = "Host", HostDisplayName = "Host", HostVersion = new Version(1, 0),
			StagingPath = TestFiles.NewFolder(), Interaction = null!
		};

		using (var sha256 = SHA256.Create())
		{
			// Uppercase hex of the 32-byte digest gives the 64 characters the sha256 attribute
			// holds, and size="8" matches the 8 bytes of "tool 1.1".
			var hash = string.Concat(sha256.ComputeHash(File.ReadAllBytes(staged)).Select(b => b.ToString("X2")));
			var good = Manifest(hash);
			Assert.Equal(target, await ToolInstaller.InstallAsync(tool, good, good.Packages[0], staged, target, context));
			Assert.Equal("tool 1.1", File.ReadAllText(target));
		}

		// This has the length of a real digest but is not the staged file's hash, so the hash
		// comparison is what rejects it.
		var bad = Manifest(new string('0', 64));
		Assert.Null(await ToolInstaller.InstallAsync(tool, bad, bad.Packages[0], staged, null, context));
		Assert.False(File.Exists(Path.Combine(ToolInstaller.GetManagedDirectory(tool), "Tool.exe")));
	}

	private static ToolManifest Manifest(string sha256)
	{
		return ToolManifest.Parse(
			$"<manifest version=\"1.1.0.0\" style=\"Portable\"><package architecture=\"x64\" url=\"Tool.exe\" size=\"8\" sha256=\"{sha256}\"/></manifest>",
			new Uri("https://feed.example/tools/tool.xml"));
	}
}
