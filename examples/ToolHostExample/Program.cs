// A host's part, and no more: it asks on the console, builds its context and one tool
// descriptor, and lets the ToolManager find, install, repair, update and launch the tool.

namespace ToolHostExample;

using System;
using System.IO;

using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Tools;

/// <summary>
/// Answers the manager's questions and error reports on the console; the host hands it over as the
/// context's Interaction.
/// </summary>
internal sealed class ConsoleInteraction : IToolInteraction
{
	public bool Confirm(ToolDescriptor tool, ToolPromptKind kind, Version? newVersion = null)
	{
		Console.Write($"{kind} {tool.DisplayName}{(newVersion != null ? " " + newVersion : "")}? [y/n] ");
		// Only "y" in either case, with spaces trimmed, means yes; any other answer, an empty line
		// or closed input, where ReadLine gives null, means no.
		return string.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase);
	}

	public void ReportError(ToolDescriptor tool, ToolErrorKind kind)
	{
		Console.WriteLine($"Error: {tool.DisplayName}: {kind}");
	}
}

internal static class Program
{
	private static int Main(string[] args)
	{
		// Without a feed base URI it stops with exit code 2; a malformed one throws from new Uri
		// further down.
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: ToolHostExample.exe <feed base URI>");
			return 2;
		}

		Internals.Log = new Logger(Console.Out);

		var tool = new ToolDescriptor
		{
			Id = "SampleTool",
			ProductId = new Guid("0a1b2c3d-0000-4000-8000-000000000001"),
			DisplayName = "Sample Tool",
			ExecutableFile = "SampleTool.exe"
		};
		var manager = new ToolManager(new ToolHostContext
		{
			HostId = "ToolHostExample",
			HostDisplayName = "Tool Host Example",
			HostVersion = new Version(1, 0),
			StagingPath = Path.Combine(Path.GetTempPath(), "ToolHostExample"),
			DownloadBaseUri = new Uri(args[0]),
			Interaction = new ConsoleInteraction()
		}, [tool]);

		// Wait and Result block until each task ends and wrap a failure in AggregateException; the
		// status is printed after the startup pass and again after the launch attempt.
		manager.RunStartupPassAsync().Wait();
		Print(manager.GetStatus(tool.Id));
		Console.WriteLine($"StartAsync: {manager.StartAsync(tool.Id).Result}");
		Print(manager.GetStatus(tool.Id));
		return 0;
	}

	private static void Print(ToolStatus status)
	{
		Console.WriteLine($"Status: {status.State} installed={status.InstalledVersion?.ToString() ?? "-"} pending={status.PendingVersion?.ToString() ?? "-"} at {status.ExecutablePath ?? "-"}");
	}
}
