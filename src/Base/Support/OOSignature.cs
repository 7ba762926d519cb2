namespace MelsaRa.Shared.Lib.Base.Support;

using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

/// <summary>
/// Checks that a file is signed by the vendor.
/// </summary>
public static class OOSignature
{
	/// <summary>The organisation (O=) the signer's certificate must name.</summary>
	private const string Organisation = "O&O Software GmbH";

	/// <summary>
	/// True only when the file carries an Authenticode signature whose signer's certificate
	/// builds a chain to a root trusted on this machine and names the vendor as its
	/// organisation. Any failure gives false.
	/// </summary>
	public static bool IsOurFile(string path)
	{
		try
		{
			using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
			using var chain = new X509Chain();

			// The rule is a chain to a trusted root; revocation is not part of it.
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

			if (!chain.Build(signer))
			{
				Log?.Debug("Signature: the signer of {0} is not trusted: {1}", path,
					string.Join(", ", chain.ChainStatus.Select(status => status.StatusInformation.Trim())));
				return false;
			}

			// One RDN per line, so an O= inside another attribute's value cannot match.
			return signer.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
				.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
				.Any(rdn => rdn.Trim() == "O=" + Organisation);
		}
		catch (Exception e)
		{
			Log?.Debug("Signature: {0} is not signed as ours: {1}", path, e.Message);
			return false;
		}
	}
}
