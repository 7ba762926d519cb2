namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// The library's log sink, imported with <c>using static</c> by the classes that log.
/// </summary>
public static class Internals
{
	/// <summary>The logger the library writes to; null (the default) logs nothing.</summary>
	public static Logger? Log { get; set; }
}
