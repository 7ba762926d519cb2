namespace MelsaRa.Shared.Lib.Install;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

/// <summary>
/// The update manifest of a tool: the version the feed offers, how it is packaged and one
/// package per architecture.
/// </summary>
public sealed class ToolManifest
{
	private ToolManifest(Version version, string styleName, IReadOnlyList<ToolPackage> packages)
	{
		Version = version;
		StyleName = styleName;
		Packages = packages;
	}

	/// <summary>The offered version.</summary>
	public Version Version { get; }

	/// <summary>The packaging style; Unknown for a style this library does not know.</summary>
	public ToolPackagingStyle Style => StyleName.ToLowerInvariant() switch
	{
		"portable" => ToolPackagingStyle.Portable,
		"msi" => ToolPackagingStyle.Msi,
		_ => ToolPackagingStyle.Unknown
	};

	/// <summary>The style as the manifest writes it.</summary>
	public string StyleName { get; }

	/// <summary>The packages, one per architecture.</summary>
	public IReadOnlyList<ToolPackage> Packages { get; }

	/// <summary>True if the offered version is above the given one.</summary>
	public bool IsNewerThan(Version version)
	{
		return Version > version;
	}

	/// <summary>The package for this machine's OS architecture, or null if there is none.</summary>
	public ToolPackage? FindPackageForThisMachine()
	{
		var architecture = RuntimeInformation.OSArchitecture switch
		{
			Architecture.X86 => "x86",
			Architecture.X64 => "x64",
			Architecture.Arm => "arm",
			Architecture.Arm64 => "arm64",
			_ => null
		};

		return Packages.FirstOrDefault(package => string.Equals(package.Architecture, architecture, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Parses manifest XML; relative package URLs are resolved against the manifest's own URI.
	/// Throws on XML that is not a readable manifest.
	/// </summary>
	internal static ToolManifest Parse(string xml, Uri manifestUri)
	{
		var root = XDocument.Parse(xml).Root;

		if (root?.Name.LocalName != "manifest")
		{
			throw new FormatException("The document is not a tool manifest");
		}

		var packages = root.Elements("package")
			.Select(package => new ToolPackage
			{
				Architecture = Required(package, "architecture"),
				Url = new Uri(manifestUri, Required(package, "url")),
				Size = long.Parse(Required(package, "size"), NumberStyles.None, CultureInfo.InvariantCulture),
				Sha256 = Required(package, "sha256")
			})
			.ToList();

		return new ToolManifest(Version.Parse(Required(root, "version")), Required(root, "style"), packages);
	}

	private static string Required(XElement element, string attribute)
	{
		return (string?)element.Attribute(attribute) ??
			throw new FormatException($"The {element.Name.LocalName} element has no {attribute}");
	}
}
