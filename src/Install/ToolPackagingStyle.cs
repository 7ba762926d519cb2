namespace MelsaRa.Shared.Lib.Install;

/// <summary>How a tool package is applied, as its manifest announces it.</summary>
public enum ToolPackagingStyle
{
	/// <summary>A style this library does not know.</summary>
	Unknown,

	/// <summary>"portable": the package is the executable itself and is copied into place.</summary>
	Portable,

	/// <summary>"msi": the package is a Windows Installer package.</summary>
	Msi
}
