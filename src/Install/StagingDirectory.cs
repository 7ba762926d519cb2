namespace MelsaRa.Shared.Lib.Install;

using System;
using System.IO;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>Chooses where packages are downloaded to.</summary>
public static class StagingDirectory
{
	/// <summary>
	/// The first of the host's staging path and the managed staging root that can be created
	/// and written to; the host's staging path when neither can.
	/// </summary>
	public static string ChooseRoot(string hostStagingPath, string managedStagingRoot)
	{
		foreach (var candidate in new[] { hostStagingPath, managedStagingRoot })
		{
			try
			{
				Directory.CreateDirectory(candidate);

				var probe = Path.Combine(candidate, Path.GetRandomFileName());
				File.WriteAllText(probe, string.Empty);
				File.Delete(probe);
				return candidate;
			}
			catch (Exception e)
			{
				Log?.Debug("Staging: {0} cannot be written to: {1}", candidate, e.Message);
			}
		}

		return hostStagingPath;
	}
}
