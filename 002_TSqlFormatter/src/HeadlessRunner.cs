/*
 * Formats one SQL file into another with a named style, without any window, and returns an exit
 * code. The input is read along with its encoding and line ending, the style is looked up by name
 * ignoring case among the discovered styles, and the formatted text is written atomically in that
 * same encoding and line ending. Settings are initialized before styles are discovered. On most
 * failures the output file instead receives a SQL block comment describing the error, followed by
 * the trimmed original SQL once it has been read.
 */
using System.Reflection;
using System.Text;
using DaldaTia.Infrastructure.Classes;
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Infrastructure.Settings;
using DaldaTia.Utilities.TSqlFormatter.ApplicationData;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using System.Linq;

namespace DaldaTia.Utilities.TSqlFormatter;

public static class HeadlessRunner
{
	public enum ExitCode
	{
		Success = 0,
		StyleNotFound = 1,
		InputError = 2,
		OutputError = 3,
		FatalError = 4
	}

	public static ExitCode Run(string styleName, string inputPath, string outputPath)
	{
		// These defaults let the outer catch build a report even when the failure happens before
		// the input is read: empty SQL leaves out the original-SQL section, and UTF-8 without BOM
		// and the platform newline are used.
		var originalSql = string.Empty;
		var fileEncoding = FileEncodingStyle.Utf8NoBom;
		var newLine = Environment.NewLine;

		try
		{
			// Identical paths are rejected before anything is written, and no report is written,
			// so the input file is left untouched.
			if (PathExtension.PathEquals(inputPath, outputPath))
			{
				return ExitCode.InputError;
			}

			// When there is no entry assembly or the value is missing, fixed fallback names are
			// used; together they choose the roaming app-data settings location.
			var assemblyCompany                                     = Assembly.GetEntryAssembly()?.GetCompany() ?? "DaldaTia";
			var assemblyName                                        = Assembly.GetEntryAssembly()?.GetName()?.Name ?? "TSqlFormatter";
			DaldaTiaApplicationSettings<Settings>.Initialize(new Preferences(assemblyCompany, assemblyName, DaldaTiaSettingsLocationOptions.RoamingAppData));

			var styles                                              = StyleDiscovery.DiscoverStyles();
			// This is null when no style matches; the check waits until the input is read, so the
			// style-not-found report can include the original SQL.
			var selectedStyle                                       = styles.FirstOrDefault(s => s.Name.Equals(styleName, StringComparison.OrdinalIgnoreCase));

			try
			{
				// fileEncoding is updated by ref to the encoding found in the file, so every later
				// write and report reuses it.
				var rawSql                                          = FileEncodingStyle.ReadAllText(inputPath, ref fileEncoding);
				// The line ending is detected on the text before trimming.
				newLine                                             = LineEndingStyle.Detect(rawSql);
				originalSql                                         = rawSql.Trim();
			}
			catch (Exception ex)
			{
				Report("ERROR: Input could not be read", $"\t{ex.Message}", outputPath, null);
				return ExitCode.InputError;
			}

			if (selectedStyle == null)
			{
				var heading                                         = "ERROR: Style not found";
				var detail                                          = $"\tRequested: {styleName}{Environment.NewLine}\tAvailable: {string.Join(", ", styles.Select(s => s.Name))}";
				Report(heading, detail, outputPath, originalSql, fileEncoding, newLine);

				return ExitCode.StyleNotFound;
			}

			// Whitespace-only input trims to empty and produces an empty output file with Success.
			if (string.IsNullOrEmpty(originalSql))
			{
				DaldaTiaAtomicFileWriter.WriteAllText(outputPath, string.Empty, fileEncoding);

				return ExitCode.Success;
			}

			// Whatever string FormatOrError returns is written; its platform newlines become the
			// input's line ending.
			var formatResult                                        = ApplyLineEnding(SqlFormatHelper.FormatOrError(selectedStyle, originalSql), newLine);

			try
			{
				DaldaTiaAtomicFileWriter.WriteAllText(outputPath, formatResult, fileEncoding);
			}
			catch (Exception ex)
			{
				Report("ERROR: Output could not be written", $"\t{ex.Message}", outputPath, originalSql, fileEncoding, newLine);

				return ExitCode.OutputError;
			}

			return ExitCode.Success;
		}
		catch (Exception ex)
		{
			Report("FATAL ERROR", $"\t{ex.Message}", outputPath, originalSql, fileEncoding, newLine);
			return ExitCode.FatalError;
		}
	}

	/// <summary>
	/// This replaces every platform newline. For example, with a platform newline of "\r\n" and a
	/// detected "\n", "a\r\nb" becomes "a\nb"; when the two match, the text is returned unchanged.
	/// </summary>
	private static string ApplyLineEnding(string formatted, string newLine)
	{
		return newLine == Environment.NewLine
			? formatted
			: formatted.Replace(Environment.NewLine, newLine);
	}

	/// <summary>
	/// Failures while writing are swallowed, so Run returns its exit code even when the report
	/// never reaches the file.
	/// </summary>
	private static void Report(string heading, string detail, string outputPath, string unformattedSql, Encoding encoding = null, string newLine = null)
	{
		var sb = new StringBuilder();
		sb.AppendLine("/*");
		sb.AppendLine("\t" + heading);
		sb.AppendLine();
		sb.AppendLine(detail);

		var hasOriginalSql = !string.IsNullOrEmpty(unformattedSql);

		if (hasOriginalSql)
		{
			sb.AppendLine();
			sb.AppendLine("\tOriginal SQL is shown below.");
		}

		sb.AppendLine("*/");

		if (hasOriginalSql)
		{
			sb.AppendLine();
			sb.AppendLine(unformattedSql);
		}

		// TrimEnd drops the newline left by the last AppendLine.
		var commentResult                                           = ApplyLineEnding(sb.ToString().TrimEnd(), newLine ?? Environment.NewLine);

		try
		{
			DaldaTiaAtomicFileWriter.WriteAllText(outputPath, commentResult, encoding ?? FileEncodingStyle.Utf8NoBom);
		}
		catch
		{
			// We tried our best.
		}
	}
}
