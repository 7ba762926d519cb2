namespace MelsaRa.Shared.Lib.Base.Logging;

using System;
using System.Globalization;
using System.IO;

/// <summary>
/// Writes one line per call, prefixed with its level, to a text writer.
/// </summary>
public sealed class Logger
{
	private readonly TextWriter _writer;

	/// <summary>Creates a logger that writes to the given writer.</summary>
	public Logger(TextWriter writer)
	{
		_writer = writer ?? throw new ArgumentNullException(nameof(writer));
	}

	/// <summary>Logs a diagnostic message.</summary>
	public void Debug(string format, params object?[] args) => Write("Debug", format, args);

	/// <summary>Logs an exception as a diagnostic message.</summary>
	public void Debug(Exception exception) => Write("Debug", "{0}", [exception]);

	/// <summary>Logs an informational message.</summary>
	public void Info(string format, params object?[] args) => Write("Info", format, args);

	/// <summary>Logs an error.</summary>
	public void Error(string format, params object?[] args) => Write("Error", format, args);

	private void Write(string level, string format, object?[] args)
	{
		var line = level + ": " + string.Format(CultureInfo.InvariantCulture, format, args);

		// One writer may be shared by several threads; a line is written whole.
		lock (_writer)
		{
			_writer.WriteLine(line);
			_writer.Flush();
		}
	}
}
