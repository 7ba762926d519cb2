// The tests share the machine's registry store and the managed-install root, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaRa.Shared.Lib.Tools.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Xunit;

/// <summary>Folders, commands and signing keys of the test run.</summary>
internal static class TestFiles
{
	private static readonly Lazy<string> TrustedRoot = new(() => MakeRoot(trust: true));
	private static readonly Lazy<string> UntrustedRoot = new(() => MakeRoot(trust: false));

	/// <summary>A new empty folder under the test output.</summary>
	public static string NewFolder()
	{
		return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "work", Guid.NewGuid().ToString("N"))).FullName;
	}

	/// <summary>Runs a command and fails the test when it exits non-zero; returns what it printed.</summary>
	public static string Run(string file, string arguments, string? workingDirectory = null)
	{
		using var process = Process.Start(new ProcessStartInfo(file, arguments)
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory
		})!;
		var error = process.StandardError.ReadToEndAsync();
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		Assert.True(process.ExitCode == 0, $"{file} {arguments} exited {process.ExitCode}: {output}{error.Result}");
		return output;
	}

	/// <summary>
	/// Copies a file signed with osslsigncode by a signer with the vendor's organisation name,
	/// under a test root that only this run's certificate store trusts, or under one it does not.
	/// </summary>
	public static string SignedCopy(string file, bool trustedRoot)
	{
		var root = trustedRoot ? TrustedRoot.Value : UntrustedRoot.Value;
		var folder = NewFolder();
		var signed = Path.Combine(folder, Path.GetFileName(file));
		Run("openssl", $"req -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr -subj \"/CN=Test Signer/O=O&O Software GmbH\"", folder);
		Run("openssl", $"x509 -req -in signer.csr -CA \"{root}.pem\" -CAkey \"{root}.key\" -set_serial {DateTime.UtcNow.Ticks} -days 2 -out signer.pem", folder);
		Run("osslsigncode", $"sign -certs signer.pem -key signer.key -in \"{file}\" -out \"{signed}\"", folder);
		return signed;
	}

	private static string MakeRoot(bool trust)
	{
		var root = Path.Combine(NewFolder(), "root");
		Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{root}.key\" -out \"{root}.pem\" -days 2 -subj \"/CN=Test Root\"");

		if (trust)
		{
			// The current user's store, which this run keeps under its own HOME.
			using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			store.Add(new X509Certificate2(root + ".pem"));
		}

		return root;
	}
}
