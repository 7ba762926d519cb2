/*
 * Drives ToolManager end to end against a local feed server, the shared tools registry, the
 * machine registry and a sample executable that writes a line to launched.txt when started. Each
 * test arranges files and registry entries, calls StartAsync, RunStartupPassAsync, GetStatus or
 * Resolve, and then checks the prompts and errors the host recorded, launch records, file bytes
 * and the registry's stored state.
 */
namespace MelsaRa.Shared.Lib.Tools.Tests;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using MelsaRa.Shared.Lib.Install;

using Microsoft.Win32;

using Stubs;

using Xunit;

public class ToolManagerTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance per test, so this host, its started feed and its tool with fresh
	/// ids belong to one test only. Dispose disposes the feed.
	/// </summary>
	private readonly TestHost _host = new();

	public void Dispose() => _host.Dispose();

	[Fact]
	public async Task StartInstallsAPortableToolThatIsNotOnTheMachineAndLaunchesIt()
	{
		_host.Publish(TestHost.SampleTool, "1.0.0.0");
		var manager = _host.Manager();
		var managed = Path.Combine(ToolInstaller.GetManagedDirectory(_host.Tool), "SampleTool.exe");

		// Declining must return false and place nothing. The accepted retry then shows a second
		// Install prompt with no version, so a refusal does not stick.
		_host.Answer = false;
		Assert.False(await manager.StartAsync(_host.Tool.Id));
		Assert.False(File.Exists(managed));

		_host.Answer = true;
		Assert.True(await manager.StartAsync(_host.Tool.Id));
		Assert.Equal([(ToolPromptKind.Install, null), (ToolPromptKind.Install, null)], _host.Prompts);
		TestHost.AssertLaunched(managed);
		var state = SharedToolsRegistry.TryRead(_host.Tool.Id)!;
		// The install is recorded as Managed in the managed executable's folder, with the feed's
		// version 1.0.0.0. The host is its only client, with the id compared without case.
		Assert.Equal((ToolOrigin.Managed, Path.GetDirectoryName(managed), new Version(1, 0, 0, 0)), (state.Origin, state.InstallPath, state.InstalledVersion));
		Assert.Equal("testhost", Assert.Single(state.Clients).HostId, ignoreCase: true);
		Assert.True(manager.IsInstalled(_host.Tool.Id));
	}

	[Fact]
	public async Task StartInstallsAnMsiThroughWindowsInstallerAndLaunchesIt()
	{
		var tool = TestHost.NewTool(uninstallKeyName: "{5C0F2A43-7A43-4B7E-9D51-3A2B9C6E1F10}");
		var build = TestFiles.NewFolder();
		File.Copy(TestHost.SampleTool, Path.Combine(build, "SampleTool.exe"));
		// wixl builds a 64-bit MSI from the .wxs in the output's data folder. The MSI is published
		// under this descriptor's product id, not the default tool's.
		TestFiles.Run("wixl", $"-a x64 -o SampleTool.msi \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "SampleTool.wxs")}\"", build);
		_host.Publish(Path.Combine(build, "SampleTool.msi"), "1.0.0.0", tool: tool);

		// The msiexec stand-in is found on PATH, as Windows Installer is.
		TestFiles.Run("chmod", $"+x \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msiexec.exe")}\"");
		Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

		Assert.True(await _host.Manager(null, tool).StartAsync(tool.Id));
		var installed = ToolDiscovery.FindExecutable(tool)!;
		Assert.StartsWith(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed"), installed);
		TestHost.AssertLaunched(installed);
		Assert.Equal(Path.GetDirectoryName(installed), SharedToolsRegistry.TryRead(tool.Id)!.InstallPath);
	}

	[Fact]
	public async Task StartRepairsAnInstalledCopyThatFailsTheSignatureGate()
	{
		var published = _host.Publish(TestHost.SampleTool, "1.0.0.0");
		var folder = TestFiles.NewFolder();
		var installed = Path.Combine(folder, "SampleTool.exe");
		// A text file under a Managed record fails the signature gate, so the tool reads Invalid
		// while the Repair prompt is up.
		File.WriteAllText(installed, "planted");
		SharedToolsRegistry.RegisterInstallation(_host.Tool.Id, ToolOrigin.Managed, folder, new Version(1, 0, 0, 0));
		var manager = _host.Manager();
		ToolState? stateAtPrompt = null;
		_host.OnPrompt = () => stateAtPrompt = manager.GetStatus(_host.Tool.Id).State;
		var busyWhileUpdating = false;
		// The flag is set once any StateChanged finds the tool Updating and busy, showing that the
		// repair is reported as an update in progress.
		manager.StateChanged += (_, _) => busyWhileUpdating |= manager.GetStatus(_host.Tool.Id) is { State: ToolState.Updating, IsBusy: true };

		Assert.True(await manager.StartAsync(_host.Tool.Id));
		Assert.Equal([(ToolPromptKind.Repair, null)], _host.Prompts);
		Assert.Equal(ToolState.Invalid, stateAtPrompt);
		Assert.True(busyWhileUpdating);
		Assert.Equal(File.ReadAllBytes(published), File.ReadAllBytes(installed));
		TestHost.AssertLaunched(installed);
		Assert.Equal(ToolState.Ready, manager.GetStatus(_host.Tool.Id).State);
	}

	[Fact]
	public async Task StartLaunchesASignedCopyAndOffersARecordedUpdate()
	{
		// This copy is signed under the root trusted for this run, so it passes the gate and the
		// first start launches it with no prompt.
		var installed = TestFiles.SignedCopy(TestHost.SampleTool, trustedRoot: true);
		SharedToolsRegistry.RegisterInstallation(_host.Tool.Id, ToolOrigin.Managed, Path.GetDirectoryName(installed)!, new Version(1, 0, 0, 0));
		_host.Publish(TestHost.SampleTool, "1.0.0.0");
		var manager = _host.Manager();

		Assert.True(await manager.StartAsync(_host.Tool.Id));
		Assert.Empty(_host.Prompts);
		TestHost.AssertLaunched(installed);

		// A newer build appears, and the next start's check is due.
		var published = _host.Publish(TestHost.SampleTool, "2.0.0.0");
		SharedToolsRegistry.SetUpdateCheck(_host.Tool.Id, DateTime.UtcNow.AddDays(-2), null);
		var signed = File.ReadAllBytes(installed);

		_host.Answer = false;
		Assert.True(await manager.StartAsync(_host.Tool.Id));
		Assert.Equal([(ToolPromptKind.Update, new Version(2, 0, 0, 0))], _host.Prompts);
		TestHost.AssertLaunched(installed, 2);
		Assert.Equal(signed, File.ReadAllBytes(installed));
		Assert.Equal(new Version(2, 0, 0, 0), SharedToolsRegistry.TryRead(_host.Tool.Id)!.NewVersionAvailable);

		_host.Answer = true;
		// Accepting prompts again with the recorded version, replaces the file with the published
		// one and clears the pending version.
		Assert.True(await manager.StartAsync(_host.Tool.Id));
		Assert.Equal(new Version(2, 0, 0, 0), _host.Prompts.Last().NewVersion);
		TestHost.AssertLaunched(installed, 3);
		Assert.Equal(File.ReadAllBytes(published), File.ReadAllBytes(installed));
		var state = SharedToolsRegistry.TryRead(_host.Tool.Id)!;
		Assert.Equal((new Version(2, 0, 0, 0), null), (state.InstalledVersion, state.NewVersionAvailable));
	}

	[Fact]
	public async Task StartupPassRegistersFoundToolsRecordsUpdatesAndNotifiesEveryTool()
	{
		var folder = TestFiles.NewFolder();
		File.Copy(TestHost.SampleTool, Path.Combine(folder, "SampleTool.exe"));
		// The product key's InstallLocation points at the sample tool's folder, and no
		// shared-registry record exists yet.
		using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
		using (var breadcrumb = machine.CreateSubKey(_host.Tool.ProductRegistryKey!)!)
		{
			breadcrumb.SetValue("InstallLocation", folder);
		}

		_host.Publish(TestHost.SampleTool, "2.0.0.0");
		var absent = TestHost.NewTool();
		var manager = _host.Manager(null, _host.Tool, absent);
		var notified = new System.Collections.Concurrent.ConcurrentBag<string>();
		manager.StateChanged += (_, e) => notified.Add(e.ToolId);

		// The pass is expected to register the found copy as Standalone with this host as client
		// and mark it UpdateAvailable for the feed's 2.0.0.0. It is also expected to raise
		// StateChanged for the absent tool without creating a record for it.
		await manager.RunStartupPassAsync();

		var state = SharedToolsRegistry.TryRead(_host.Tool.Id)!;
		Assert.Equal((ToolOrigin.Standalone, folder), (state.Origin, state.InstallPath));
		Assert.Equal("testhost", Assert.Single(state.Clients).HostId, ignoreCase: true);
		var status = manager.GetStatus(_host.Tool.Id);
		Assert.Equal((ToolState.UpdateAvailable, new Version(2, 0, 0, 0)), (status.State, status.PendingVersion));
		Assert.Contains(_host.Tool.Id, notified);
		Assert.Contains(absent.Id, notified);
		Assert.Null(SharedToolsRegistry.TryRead(absent.Id));
	}

	[Fact]
	public async Task StatusTellsNotPresentUnavailableAndPendingOffline()
	{
		var withoutProduct = new ToolDescriptor { Id = "NoFeed-" + Guid.NewGuid().ToString("N"), DisplayName = "No Feed", ExecutableFile = "NoFeed.exe" };
		// This FeedServer is never started, so nothing serves its base URI.
		using var deadFeed = new FeedServer(_host.FeedRoot);
		var manager = _host.Manager(deadFeed.BaseUri, _host.Tool, withoutProduct);

		Assert.Equal(ToolState.NotPresent, manager.GetStatus(_host.Tool.Id).State);
		// Packages are filed by ProductId, and a descriptor without one is Unavailable and cannot
		// be acquired. The tool that has one is merely NotPresent.
		Assert.Equal(ToolState.Unavailable, manager.GetStatus(withoutProduct.Id).State);
		Assert.False(manager.CanAcquire(withoutProduct.Id));

		Assert.False(await manager.StartAsync(_host.Tool.Id));
		Assert.Equal([ToolErrorKind.NotAvailableOnline], _host.Errors);
		Assert.Equal(ToolState.PendingOffline, manager.GetStatus(_host.Tool.Id).State);
	}

	[Fact]
	public async Task RefusesAPackageWhoseHashDiffersFromItsManifest()
	{
		var published = _host.Publish(TestHost.SampleTool, "1.0.0.0");
		var manager = _host.Manager();

		// The file on the feed changes after the manifest was read, before the download.
		manager.StateChanged += (_, _) =>
		{
			if (manager.GetStatus(_host.Tool.Id).IsBusy)
			{
				var bytes = File.ReadAllBytes(published);
				// Flipping the last byte keeps the size but changes the SHA-256, so the hash check
				// is what catches it.
				bytes[bytes.Length - 1] ^= 0xFF;
				File.WriteAllBytes(published, bytes);
			}
		};

		Assert.False(await manager.StartAsync(_host.Tool.Id));
		Assert.Equal([ToolErrorKind.DownloadFailed], _host.Errors);
		Assert.False(manager.IsInstalled(_host.Tool.Id));
		Assert.False(Directory.Exists(ToolInstaller.GetManagedDirectory(_host.Tool)));
	}

	[Fact]
	public async Task RefusesAPackageOnAnotherHostThanTheAllowedDomain()
	{
		_host.Publish(TestHost.SampleTool, "1.0.0.0");
		// The allowed domain differs from the local feed's host, so the download throws
		// UntrustedOrigin and staging stays empty.
		var client = new ToolManifestClient(_host.Feed.BaseUri, "updates.example", "TestHost/3.1");
		var staging = TestFiles.NewFolder();
		var manifest = (await client.TryFetchManifestAsync(_host.Tool.ProductId, default))!;

		var refused = await Assert.ThrowsAsync<ToolPackageVerificationException>(() =>
			client.DownloadPackageAsync(_host.Tool.ProductId, manifest, manifest.FindPackageForThisMachine()!, staging, null, default));
		Assert.Equal(ToolPackageVerificationFailure.UntrustedOrigin, refused.Failure);
		Assert.Empty(Directory.GetFileSystemEntries(staging));
	}

	[Fact]
	public async Task ReportsNotAvailableOnlineWhenTheFeedHasNoPackageForThisMachine()
	{
		// The package is published only under another architecture (x86 on arm64, arm64
		// elsewhere), so no package matches this machine.
		_host.Publish(TestHost.SampleTool, "1.0.0.0", TestHost.Architecture == "arm64" ? "x86" : "arm64");

		Assert.False(await _host.Manager().StartAsync(_host.Tool.Id));
		Assert.Equal([ToolErrorKind.NotAvailableOnline], _host.Errors);
	}

	[Fact]
	public void NotesARecordedInstallWhoseExecutableIsGoneAsAUserRemoval()
	{
		// The recorded folder is new and empty, so Resolve finds no executable, returns null and
		// marks the record UserRemoved.
		SharedToolsRegistry.RegisterInstallation(_host.Tool.Id, ToolOrigin.Managed, TestFiles.NewFolder(), new Version(1, 0, 0, 0));

		Assert.Null(_host.Manager().Resolve(_host.Tool, register: true));
		Assert.True(SharedToolsRegistry.TryRead(_host.Tool.Id)!.UserRemoved);
	}
}
