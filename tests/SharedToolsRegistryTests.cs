/*
 * Runs SharedToolsRegistry through a write-and-read cycle and through client removal. The first
 * test records an installation, one client and an update check, then reads each back; the second
 * shows which UnregisterClient calls return true for a managed and a standalone installation.
 * Fresh GUID-based tool ids keep the tests apart.
 */
namespace MelsaRa.Shared.Lib.Tools.Tests;

using System;

using Xunit;

public class SharedToolsRegistryTests
{
	[Fact]
	public void RecordsAnInstallationItsClientsAndTheLastCheck()
	{
		var toolId = "Tool-" + Guid.NewGuid().ToString("N");
		var checkedUtc = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);

		SharedToolsRegistry.RegisterInstallation(toolId, ToolOrigin.Standalone, @"C:\Tools\Tool", new Version(1, 2, 3, 4));
		SharedToolsRegistry.RegisterClient(toolId, "host-a", "Host A", new Version(5, 6), "user.xml");
		SharedToolsRegistry.SetUpdateCheck(toolId, checkedUtc, new Version(1, 3));

		var state = SharedToolsRegistry.TryRead(toolId)!;

		Assert.Equal(ToolOrigin.Standalone, state.Origin);
		Assert.Equal(@"C:\Tools\Tool", state.InstallPath);
		Assert.Equal(new Version(1, 2, 3, 4), state.InstalledVersion);
		Assert.False(state.UserRemoved);
		Assert.Equal(checkedUtc, state.LastCheckUtc);
		Assert.Equal(new Version(1, 3), state.NewVersionAvailable);
		var client = Assert.Single(state.Clients);
		// Comparing one tuple checks all four recorded client fields in a single assertion.
		Assert.Equal(("host-a", "Host A", new Version(5, 6), "user.xml"), (client.HostId, client.DisplayName, client.Version, client.UserSettingsFile));
		// An id that was never registered reads as null, not as an empty state.
		Assert.Null(SharedToolsRegistry.TryRead("Tool-" + Guid.NewGuid().ToString("N")));
	}

	[Fact]
	public void UnregisterClientTellsTheLastManagedClientFromAStandaloneInstall()
	{
		var managed = "Tool-" + Guid.NewGuid().ToString("N");
		var standalone = "Tool-" + Guid.NewGuid().ToString("N");
		SharedToolsRegistry.RegisterInstallation(managed, ToolOrigin.Managed, @"C:\Tools\Managed", null);
		SharedToolsRegistry.RegisterInstallation(standalone, ToolOrigin.Standalone, @"C:\Tools\Standalone", null);

		foreach (var toolId in new[] { managed, standalone })
		{
			SharedToolsRegistry.RegisterClient(toolId, "HostA", "Host A", new Version(1, 0));
			SharedToolsRegistry.RegisterClient(toolId, "HostB", "Host B", new Version(1, 0));
		}

		// For the managed tool, removing HostA leaves HostB, so the call gives false; removing
		// HostB empties the clients, so it gives true. The standalone tool gives false both times,
		// though its client list ends empty as well.
		Assert.False(SharedToolsRegistry.UnregisterClient(managed, "HostA"));
		Assert.True(SharedToolsRegistry.UnregisterClient(managed, "HostB"));
		Assert.False(SharedToolsRegistry.UnregisterClient(standalone, "HostA"));
		Assert.False(SharedToolsRegistry.UnregisterClient(standalone, "HostB"));
		Assert.Empty(SharedToolsRegistry.TryRead(standalone)!.Clients);
	}
}
