namespace MelsaRa.Shared.Lib.Tools;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using MelsaRa.Shared.Lib.Install;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// Downloads a tool package for installing: feed fetch and verify, space check,
/// staging directory.
/// </summary>
public static class ToolDownloader
{
	/// <summary>Margin kept free on the staging drive after the package (256 MB).</summary>
	public const long DiskSpaceMarginBytes = 256L * 1024 * 1024;

	/// <summary>
	/// Fetches and verifies the package. Returns the local full path, or null when
	/// the download cannot happen (fetch or verification failed, not enough disk space).
	/// </summary>
	public static async Task<string?> DownloadAsync(ToolManifestClient feed, ToolDescriptor tool, ToolManifest manifest, ToolPackage package, ToolHostContext context, CancellationToken cancellationToken = default)
	{
		// A shortage returns null before any network traffic.
		if (!HasDiskSpace(tool, context.EffectiveStagingPath, package.Size))
		{
			return null;
		}

		try
		{
			return await feed.DownloadPackageAsync(tool.ProductId, manifest, package, context.EffectiveStagingPath, null, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Cancellation is passed through to the caller rather than reported as a failed
			// download.
			throw;
		}
		catch (ToolPackageVerificationException e)
		{
			Log?.Error("Tool download: {0} package rejected ({1}): {2}", tool.Id, e.Failure, e.Message);
			return null;
		}
		catch (Exception e)
		{
			Log?.Error("Tool download: fetching {0} failed: {1}", tool.Id, e.Message);
			return null;
		}
	}

	// A failed space check logs Error and skips only the download, so a shortage
	// surfaces on the host's error path instead of being discarded as notice.
	private static bool HasDiskSpace(ToolDescriptor tool, string stagingPath, long size)
	{
		try
		{
			var root = Path.GetPathRoot(Path.GetFullPath(stagingPath));

			// With no resolvable root the check passes and the download proceeds.
			if (string.IsNullOrEmpty(root))
			{
				return true;
			}

			var drive = new DriveInfo(root);

			// A drive that is not ready cannot report space, so the check gives way rather than
			// blocking.
			if (!drive.IsReady)
			{
				return true;
			}

			// For example, a 100 MB package needs 356 MB free.
			var required = size + DiskSpaceMarginBytes;

			if (drive.AvailableFreeSpace < required)
			{
				Log?.Error("Tool download: {0} needs {1} bytes on {2}, only {3} are free - not downloaded",
					tool.Id, required, drive.Name, drive.AvailableFreeSpace);
				return false;
			}

			return true;
		}
		catch (Exception e)
		{
			Log?.Debug("Tool download: free space for {0} could not be determined: {1}", tool.Id, e.Message);
			// Any failure to read free space lets the download go ahead; only a measured shortage
			// blocks it.
			return true;
		}
	}
}
