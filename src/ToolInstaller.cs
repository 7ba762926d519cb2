namespace MelsaRa.Shared.Lib.Tools;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using MelsaRa.Shared.Lib.Install;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// Installs a downloaded tool package according to the packaging style the manifest
/// announces: portable packages are copied into place, MSI packages run through msiexec.
/// </summary>
public static class ToolInstaller
{
	// The shared exchange: four tries, 250 ms apart.
	private const int ExchangeAttempts = 4;
	/// <summary>
	/// Used only for I/O failures that could not be cleared by moving the target aside.
	/// </summary>
	private const int ExchangeRetryDelayMs = 250;

	/// <summary>The per-machine management base of managed tool installations.</summary>
	public static string ManagedRoot => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
		"OO Software",
		"Tools");

	/// <summary>The managed-install target directory of a tool.</summary>
	public static string GetManagedDirectory(ToolDescriptor tool)
	{
		return Path.Combine(ManagedRoot, tool.Id);
	}

	/// <summary>The staging root the tool package is downloaded into.</summary>
	public static string StagingRoot => Path.Combine(ManagedRoot, ".staging");

	/// <summary>
	/// True if this host can apply a package with the given style (portable or MSI).
	/// </summary>
	public static bool CanApply(ToolPackagingStyle style)
	{
		return style == ToolPackagingStyle.Portable || style == ToolPackagingStyle.Msi;
	}

	/// <summary>
	/// Verifies the staged package against the manifest and applies it.
	/// </summary>
	/// <param name="tool">The tool.</param>
	/// <param name="manifest">The verified update manifest.</param>
	/// <param name="package">The package entry of the manifest.</param>
	/// <param name="stagedPackage">The full path of the fetched package in staging.</param>
	/// <param name="targetExecutable">
	/// The portable target executable path, or null for the managed-install directory
	/// of this machine. Ignored for MSI.
	/// </param>
	/// <param name="context">The host context.</param>
	/// <param name="cancellationToken">Cancellation.</param>
	/// <returns>The full path of the installed executable, or null if installation failed.</returns>
	public static async Task<string?> InstallAsync(ToolDescriptor tool, ToolManifest manifest, ToolPackage package, string stagedPackage, string? targetExecutable, ToolHostContext context, CancellationToken cancellationToken = default)
	{
		try
		{
			// The staged file is checked again here, since it may have changed after download.
			ToolManifestClient.VerifyPackage(stagedPackage, manifest, package);
		}
		catch (ToolPackageVerificationException e)
		{
			Log?.Error("Tool install: {0} package failed verification ({1}) - not installed: {2}", tool.Id, e.Failure, e.Message);
			return null;
		}

		switch (manifest.Style)
		{
			case ToolPackagingStyle.Portable:
			{
				return InstallPortable(tool, manifest, package, stagedPackage, targetExecutable);
			}

			case ToolPackagingStyle.Msi:
			{
				return await InstallMsiAsync(tool, stagedPackage, context, cancellationToken).ConfigureAwait(false);
			}

			default:
			{
				Log?.Error("Tool install: {0} manifest uses style {1}, which this host cannot apply", tool.Id, manifest.StyleName);
				return null;
			}
		}
	}

	// Copies the package over the target with the shared exchange and verifies the
	// placed copy.
	private static string? InstallPortable(ToolDescriptor tool, ToolManifest manifest, ToolPackage package, string stagedPackage, string? targetExecutable)
	{
		// Without an explicit target, the package lands in the managed directory under Program
		// Files, which needs write access there.
		var target = targetExecutable ?? Path.Combine(GetManagedDirectory(tool), tool.ExecutableFile);

		try
		{
			// Creates the target folder first, since File.Copy does not.
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);

			// On failure the staged package is left in place and nothing is registered.
			if (!Exchange(stagedPackage, target))
			{
				return null;
			}

			// Check the placed copy, not only the staged package: an unverified file
			// must never be reported installed.
			try
			{
				ToolManifestClient.VerifyPackage(target, manifest, package);
			}
			catch (ToolPackageVerificationException e)
			{
				Log?.Error("Tool install: the placed copy of {0} at {1} failed verification ({2}) and was removed: {3}", tool.Id, target, e.Failure, e.Message);
				TryDelete(target);
				return null;
			}

			Log?.Info("Tool install: {0} placed at {1}", tool.Id, target);
			return target;
		}
		catch (Exception e)
		{
			Log?.Error("Tool install: placing {0} failed: {1}", tool.Id, e.Message);
		}

		return null;
	}

	private static void TryDelete(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch (Exception e)
		{
			Log?.Error("Tool install: {0} could not be removed: {1}", path, e.Message);
		}
	}

	// Copies over the target. A denial gives up at once; an I/O block on an existing
	// target moves it aside (.oo-old next to the file) and tries again at once, otherwise
	// the next try follows 250 ms later, four tries in all. Returns true on success.
	private static bool Exchange(string source, string target)
	{
		for (int attempt = 1; attempt <= ExchangeAttempts; attempt++)
		{
			try
			{
				// Overwrite is on, so an existing unlocked target is replaced directly.
				File.Copy(source, target, true);
				return true;
			}
			catch (IOException) when (File.Exists(target))
			{
				// A running executable can usually be renamed but not overwritten, so it is moved
				// aside and the copy retried without delay.
				if (TryMoveAside(target))
				{
					// Moved aside; the next try takes the target name.
					continue;
				}
			}
			catch (UnauthorizedAccessException)
			{
				// A denial does not change between tries; more tries would repeat the same.
				return false;
			}

			// Reached when the move aside failed or the IOException came without an existing
			// target.
			Thread.Sleep(ExchangeRetryDelayMs);
		}

		return false;
	}

	private static bool TryMoveAside(string target)
	{
		try
		{
			// Try the first free name so that an older leftover of a running image
			// (its .oo-old is still locked) is not a blocker.
			for (int index = 0; index < 10; index++)
			{
				// Gives "tool.exe.oo-old", then "tool.exe.oo-old.1" through ".9"; ten names in
				// all.
				var candidate = index == 0 ? target + ".oo-old" : target + ".oo-old." + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

				if (File.Exists(candidate))
				{
					try
					{
						File.Delete(candidate);
					}
					catch (Exception)
					{
						// A leftover that cannot be deleted is still locked, so the next name is
						// tried.
						continue;
					}
				}

				// An exception here stops the loop, so later names are not tried.
				File.Move(target, candidate);
				return true;
			}
		}
		catch (Exception e)
		{
			Log?.Debug(e);
		}

		return false;
	}

	private static async Task<string?> InstallMsiAsync(ToolDescriptor tool, string stagedPackage, ToolHostContext context, CancellationToken cancellationToken)
	{
		try
		{
			var logPath = Path.Combine(context.EffectiveStagingPath, $"{tool.Id}.install.log");
			var result = await new MsiInstaller().InstallAsync(stagedPackage, logPath, null, cancellationToken).ConfigureAwait(false);

			if (!result.Success)
			{
				// 1618 - another MSI installation is in progress: wait, one repeat.
				if (result.ExitCode == 1618)
				{
					// The delay honours cancellation, which then surfaces as a failure caught
					// below.
					await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
					result = await new MsiInstaller().InstallAsync(stagedPackage, logPath, null, cancellationToken).ConfigureAwait(false);
				}

				if (!result.Success)
				{
					Log?.Error("Tool install: msiexec for {0} returned {1} (log: {2})", tool.Id, result.ExitCode, result.LogPath);
					return null;
				}
			}

			// The installed path comes from discovery, so a tool without an Uninstall key or
			// breadcrumb yields null even after msiexec succeeded.
			var path = ToolDiscovery.FindExecutable(tool);

			if (path == null)
			{
				Log?.Error("Tool install: {0} installed, but its executable was not found afterwards", tool.Id);
			}

			return path;
		}
		catch (Exception e)
		{
			Log?.Error("Tool install: MSI installation of {0} failed: {1}", tool.Id, e.Message);
			return null;
		}
	}
}
