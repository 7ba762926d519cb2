namespace MelsaRa.Shared.Lib.Base.Support;

using System;
using System.Diagnostics;
using System.IO;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// Starts processes for the library.
/// </summary>
public static class ProcessManager
{
	/// <summary>How a process is started.</summary>
	public sealed class Parameters
	{
		/// <summary>The working directory of the process, or null for the current one.</summary>
		public string? WorkingDirectory { get; init; }
	}

	/// <summary>Starts the file without the shell.</summary>
	/// <returns>The started process, or null if it could not be started.</returns>
	public static Process? StartProcess(string path, Parameters parameters)
	{
		try
		{
			// A relative path means the current directory's file, not the working directory's.
			return Process.Start(new ProcessStartInfo(Path.GetFullPath(path))
			{
				UseShellExecute = false,
				WorkingDirectory = parameters.WorkingDirectory ?? Environment.CurrentDirectory
			});
		}
		catch (Exception e)
		{
			Log?.Error("Process: {0} could not be started: {1}", path, e.Message);
			return null;
		}
	}
}
