// Stands in for the maker's library (Elements.Core): the logging facade.
using System.Diagnostics;

namespace Elements.Core;

/// <summary>
/// Writes one timestamped line per message to the console and to the trace listeners.
/// With stackTrace set, the caller's stack trace follows the message.
/// </summary>
public static class UniLog
{
	private static readonly object sync = new();

	public static void Log(string message) => Write("INFO", message, false);

	public static void Warning(string message, bool stackTrace = false) => Write("WARNING", message, stackTrace);

	public static void Error(string message, bool stackTrace = false) => Write("ERROR", message, stackTrace);

	private static void Write(string level, string message, bool stackTrace)
	{
		string line = $"{DateTime.Now:HH:mm:ss.fff} {level}: {message}";
		if (stackTrace)
		{
			// Skips this method and the public entry point.
			line += Environment.NewLine + new StackTrace(2, true);
		}
		lock (sync)
		{
			Console.WriteLine(line);
			Trace.WriteLine(line);
		}
	}
}
