/*
 * Checks that IsOurFile accepts the library's assembly only as a copy signed under a trusted root,
 * and rejects both the file itself and a copy signed under an untrusted root.
 */
namespace MelsaRa.Shared.Lib.Tools.Tests;

using MelsaRa.Shared.Lib.Base.Support;

using Xunit;

public class OOSignatureTests
{
	[Fact]
	public void AcceptsOnlyAFileSignedUnderATrustedRoot()
	{
		var file = typeof(OOSignature).Assembly.Location;

		Assert.True(OOSignature.IsOurFile(TestFiles.SignedCopy(file, trustedRoot: true)));
		Assert.False(OOSignature.IsOurFile(file));
		Assert.False(OOSignature.IsOurFile(TestFiles.SignedCopy(file, trustedRoot: false)));
	}
}
