namespace MelsaRa.Shared.Lib.Tools.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Stubs;

using Xunit;

/// <summary>
/// A host's part in the tests: its interaction (records prompts and errors, answers as told),
/// its context and a feed stand-in with the sample tool published on it.
/// </summary>
internal sealed class TestHost : IToolInteraction, IDisposable
{
	public static readonly string Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
	public static readonly string SampleTool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleTool.exe");

	public TestHost()
	{
		Feed = new FeedServer(FeedRoot);
		Feed.Start();
	}

	public string FeedRoot { get; } = TestFiles.NewFolder();

	public FeedServer Feed { get; }

	public ToolDescriptor Tool { get; } = NewTool();

	/// <summary>What Confirm answers.</summary>
	public bool Answer { get; set; } = true;

	/// <summary>Runs while a prompt is up.</summary>
	public Action? OnPrompt { get; set; }

	public List<(ToolPromptKind Kind, Version? NewVersion)> Prompts { get; } = [];

	public List<ToolErrorKind> Errors { get; } = [];

	public static ToolDescriptor NewTool(string? uninstallKeyName = null)
	{
		return new ToolDescriptor
		{
			Id = "SampleTool-" + Guid.NewGuid().ToString("N"),
			ProductId = Guid.NewGuid(),
			DisplayName = "Sample Tool",
			ExecutableFile = "SampleTool.exe",
			UninstallKeyName = uninstallKeyName,
			ProductRegistryKey = @"SOFTWARE\Sample Vendor\" + Guid.NewGuid().ToString("N")
		};
	}

	public ToolManager Manager(Uri? feed = null, params ToolDescriptor[] tools)
	{
		return new ToolManager(new ToolHostContext
		{
			HostId = "TestHost",
			HostDisplayName = "Test Host",
			HostVersion = new Version(3, 1),
			StagingPath = TestFiles.NewFolder(),
			DownloadBaseUri = feed ?? Feed.BaseUri,
			Interaction = this
		}, tools.Length > 0 ? tools : [Tool]);
	}

	/// <summary>Puts a package on the feed and returns its path there.</summary>
	public string Publish(string file, string version, string? architecture = null, ToolDescriptor? tool = null)
	{
		var folder = Directory.CreateDirectory(Path.Combine(FeedRoot, (tool ?? Tool).ProductId.ToString("D"), version, architecture ?? Architecture)).FullName;
		var published = Path.Combine(folder, Path.GetFileName(file));
		File.Copy(file, published);
		return published;
	}

	/// <summary>Waits until the sample tool has recorded its start in the folder the given number of times.</summary>
	public static void AssertLaunched(string executable, int times = 1)
	{
		var record = Path.Combine(Path.GetDirectoryName(executable)!, "launched.txt");
		var lines = 0;

		for (var wait = 0; wait < 200 && lines < times; wait++, Thread.Sleep(50))
		{
			lines = File.Exists(record) ? File.ReadAllLines(record).Length : 0;
		}

		Assert.Equal(times, lines);
	}

	public bool Confirm(ToolDescriptor tool, ToolPromptKind kind, Version? newVersion = null)
	{
		Prompts.Add((kind, newVersion));
		OnPrompt?.Invoke();
		return Answer;
	}

	public void ReportError(ToolDescriptor tool, ToolErrorKind kind)
	{
		Errors.Add(kind);
	}

	public void Dispose()
	{
		Feed.Dispose();
	}
}
