#region

using System;
using System.IO;
using DaldaTia.Infrastructure.Constants;
using DaldaTia.Utilities.TSqlFormatter.ApplicationData;

#endregion

namespace DaldaTia.Utilities.TSqlFormatter.Formatters
{
	/// <summary>
	/// Appends a log entry to a timestamped file in the "Logs" subfolder of the settings folder whenever SQL
	/// is passed through unchanged. An unchanged result is always a bug — the formatter could not handle the input —
	/// so logging is unconditional.
	/// </summary>
	internal static class FormatterLogger
	{
		internal const string FallbackComment =
			"/*\r\n" +
			"Auto formatted using [Microsoft SQL Server Parser].\r\n" +
			"The selected style does not yet support all constructs used here.\r\n" +
			"We'd appreciate you reporting this issue to the developer.\r\n" +
			"*/";

		private static string LogFolder => Path.Combine(Preferences.Current.MySettingsFolderPath, "Logs");

		internal static void Log(String styleName, String sql, String message, String rejectedOutput = null)
		{
			try
			{
				var folder = LogFolder;

				Directory.CreateDirectory(folder);

				// The file name only has one-second resolution, so calls within the same second
				// append to the same file rather than overwriting it.
				var fileName = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
				var logPath  = Path.Combine(folder, fileName);
				var baseInfo = $"Style: {styleName}{Environment.NewLine}{Environment.NewLine}{message}{Environment.NewLine}{Environment.NewLine}--- SQL Input ---{Environment.NewLine}{sql}";

				// A null or empty rejected output leaves this section out entirely.
				if (!String.IsNullOrEmpty(rejectedOutput)) baseInfo += $"{Environment.NewLine}{Environment.NewLine}--- Rejected Output ---{Environment.NewLine}{rejectedOutput}";

				// The SQL goes in as a format argument, not as the format string, so braces in the
				// input cannot break the formatting.
				var formattedLog = String.Format(DaldaTiaConstants.ERROR_LOG_TEMPLATE, baseInfo);

				File.AppendAllText(logPath, formattedLog);
			}
			catch
			{
				// Logging must never interfere with the actual formatting
			}
		}
	}
}
