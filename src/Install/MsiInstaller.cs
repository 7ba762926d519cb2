namespace MelsaRa.Shared.Lib.Install;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

/// <summary>The outcome of an msiexec run.</summary>
public sealed class MsiInstallResult
{
	/// <summary>The exit code of msiexec.</summary>
	public required int ExitCode { get; init; }

	/// <summary>True for 0 (success) and 3010 (success, restart required).</summary>
	public bool Success => ExitCode is 0 or 3010;

	/// <summary>The verbose log msiexec wrote.</summary>
	public required string LogPath { get; init; }
}

/// <summary>Installs MSI packages quietly through msiexec.</summary>
public sealed class MsiInstaller
{
	/// <summary>
	/// Runs <c>msiexec.exe /i "&lt;msi&gt;" /qn /norestart /l*v "&lt;log&gt;"</c> plus the arguments and
	/// waits for it without blocking a thread. Cancellation ends the process and throws.
	/// </summary>
	public async Task<MsiInstallResult> InstallAsync(string msiPath, string logPath, string? arguments, CancellationToken cancellationToken)
	{
		var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

		using var process = new Process
		{
			StartInfo = new ProcessStartInfo("msiexec.exe", $"/i \"{msiPath}\" /qn /norestart /l*v \"{logPath}\" {arguments}".TrimEnd())
			{
				UseShellExecute = false
			},
			EnableRaisingEvents = true
		};

		process.Exited += (_, _) => exited.TrySetResult(process.ExitCode);
		process.Start();

		using (cancellationToken.Register(() =>
		{
			try
			{
				process.Kill();
			}
			catch (InvalidOperationException)
			{
				// It has already exited.
			}

			exited.TrySetCanceled(cancellationToken);
		}))
		{
			return new MsiInstallResult { ExitCode = await exited.Task.ConfigureAwait(false), LogPath = logPath };
		}
	}
}
