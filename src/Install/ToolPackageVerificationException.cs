namespace MelsaRa.Shared.Lib.Install;

using System;

/// <summary>Why a tool package was refused.</summary>
public enum ToolPackageVerificationFailure
{
	/// <summary>The file size differs from the manifest.</summary>
	SizeMismatch,

	/// <summary>The SHA-256 differs from the manifest.</summary>
	HashMismatch,

	/// <summary>The package URL is not on the allowed download domain.</summary>
	UntrustedOrigin
}

/// <summary>Thrown when a tool package fails verification.</summary>
public sealed class ToolPackageVerificationException : Exception
{
	/// <summary>Creates the exception for the given failure.</summary>
	public ToolPackageVerificationException(ToolPackageVerificationFailure failure, string message)
		: base(message)
	{
		Failure = failure;
	}

	/// <summary>Why the package was refused.</summary>
	public ToolPackageVerificationFailure Failure { get; }
}
