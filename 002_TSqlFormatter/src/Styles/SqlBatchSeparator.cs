using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldaTia.Infrastructure.Extensions;

namespace DaldaTia.Utilities.TSqlFormatter.Styles;

/// <summary>
/// Helpers for preserving the Azure Data Studio "--#SQL_BATCH_SEPARATOR_DO_NOT_REMOVE#--"
/// marker through the formatter, which otherwise drops the comment and the GO together and
/// collapses the batch.
///
/// The marker is a real SQL comment that the parser reads as the *leading* comment of the
/// statement that follows it. The formatter's comment re-insertion can't map it to the token
/// stream (the marker and the next statement report the same line), so the nearest-preceding-token
/// search lands inside the *previous* statement and the marker comes out on that statement's own
/// line — printed for the batch that already ended, missing before the new one.
///
/// So Inject() hands the parser a copy with a GO appended after every marker. The parser then
/// closes a batch at that GO and re-leads the marker onto the next statement, which the comment
/// re-insertion places exactly where it belongs. Restore() then strips the injected GO back out,
/// ADS counts keeping the marker one-to-one with its GO so the real batch count is intact.
/// GOs in a file without an ADS marker are left untouched.
/// </summary>
internal static class SqlBatchSeparator
{
    internal const string Marker = "--#SQL_BATCH_SEPARATOR_DO_NOT_REMOVE#--";

    /// <summary>
    /// True when the SQL carries the ADS batch-separator marker.
    /// </summary>
    internal static bool IsUsedIn(string sql) => sql.Contains(Marker, StringComparison.Ordinal);

    /// <summary>
    /// The number of marker lines in the given SQL, each one being an ADS batch separator.
    /// </summary>
    internal static int CountIn(string sql) => sql.SplitLines().Count(IsMarker);

    /// <summary>
    /// Returns the SQL with a GO line appended after every marker line, so the parser and
    /// comment re-insertion both see the comment where ADS put it rather than as a stray
    /// comment that the comment re-insertion would otherwise drag onto the previous
    /// statement's line. The marker itself is left in place; only the GO is added.
    /// </summary>
    /// <param name="injectedLines">
    /// Receives, in ascending order, the 1-based line numbers of the GO lines injected here.
    /// Pass it to ToOriginalLine to map a line from the formatted output back to the original
    /// SQL, so a parse error in the formatted output is reported against what the user wrote.
    /// </param>
    internal static string Inject(string sql, out List<int> injectedLines)
    {
        injectedLines = new List<int>();

        // Without a marker the SQL comes back untouched, not even trimmed. injectedLines stays
        // empty, so ToOriginalLine returns its input unchanged.
        if(!IsUsedIn(sql))
            return sql;

        // Split on \r\n, \n and \r alike and rejoin with the file's own ending, so a GO
        // injected into a Unix or mixed-ending file stays intact for the parser. Lines may
        // end with \r\n, but SplitLines normalises both the lone \r and the \r\n pair cases.
        string lineEnding = LineEndingStyle.Detect(sql);
        string[] lines = sql.SplitLines();

        var injected = new StringBuilder();
        var outputLine = 0;

        foreach(string line in lines)
        {
            injected.Append(line).Append(lineEnding);
            outputLine++;

            if(IsMarker(line))
            {
                injected.Append("GO").Append(lineEnding);
                outputLine++;
                injectedLines.Add(outputLine);
            }
        }

        // TrimEnd drops the final line ending and any trailing blank lines; line numbers before
        // them are unchanged.
        return injected.ToString().TrimEnd();
    }

    /// <summary>
    /// Maps a line from the formatted output (computed against SQL with the injected GOs)
    /// back to the corresponding line in the original SQL. injectedLines are the ascending
    /// 1-based line numbers in the formatted output where injected GOs sit; the count of
    /// injected lines at or above the line in question is the amount the original SQL is
    /// offset by at that point.
    /// </summary>
    internal static int ToOriginalLine(int injectedLine, List<int> injectedLines)
        => injectedLine - injectedLines.Count(line => line <= injectedLine);

    /// <summary>
    /// Given SQL in the aliased form Inject produces, returns it in the original form with
    /// the injected GO lines removed and the batch separators normalised for ADS.
    ///
    /// A GO the user wrote themselves — one with no marker in front of it — is left exactly
    /// where it was, so blank lines and trailing text on that line survive. Each injected GO
    /// sits directly below its marker, so finding one is enough to know no written GO
    /// followed: the loop stops there and never steps onto the user's GO instead.
    /// </summary>
    internal static string Restore(string formatted, string newLine)
    {
        // Without a marker nothing is removed and newLine is not applied, so the text keeps its
        // own line endings.
        if(!IsUsedIn(formatted))
            return formatted;

        var lines = formatted.SplitLines().ToList();

        for(var i = 0; i < lines.Count; i++)
            if(IsMarker(lines[i]))
            {
                // Blank lines after a marker are skipped, and the first non-blank line is removed
                // only if it is GO, in any case. One GO per marker is removed, matching the one
                // Inject added; any other line ends the search.
                for(var j = i + 1; j < lines.Count; j++)
                {
                    if(lines[j].Trim().Length == 0) continue;
                    if(!lines[j].Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)) break;
                    lines.RemoveAt(j);
                    break;
                }
            }

        // This runs after GO removal, so the blank lines left where a GO stood are collapsed
        // around the marker.
        NormaliseBlankLinesAroundMarkers(lines);

        return string.Join(newLine, lines);
    }

    /// <summary>
    /// Replaces each marker line with the bare, untrimmed-free marker and ensures a blank
    /// line precedes it and follows it, so each marker separates a batch from the next one
    /// it brackets.
    /// </summary>
    private static void NormaliseBlankLinesAroundMarkers(List<string> lines)
    {
        // The marker line is replaced by the bare marker, dropping surrounding whitespace. The
        // returned index is the marker's new position, so i++ moves to the line after it.
        for(var i = 0; i < lines.Count; i++)
        {
            if(!IsMarker(lines[i])) continue;

            lines[i] = Marker;
            i = SetBlankLinesAfter(lines, i);
            i = SetBlankLinesBefore(lines, i);
        }
    }

    /// <summary>
    /// Ensures exactly one blank line directly after the marker at `index`.
    /// The marker may be the last line in the buffer (an incomplete batch),
    /// in which case no blank line is appended. The marker's own line order
    /// is preserved.
    /// </summary>
    private static int SetBlankLinesAfter(List<string> lines, int index)
    {
        // Example: a marker at index 2, two blank lines, then text at 5. The blanks are removed
        // and one is inserted, so the text moves to 4. If only blanks follow the marker, all of
        // them go and none is added.
        var firstBlank = index + 1;
        var next       = firstBlank;
        while(next < lines.Count && lines[next].Trim().Length == 0)
            next++;

        lines.RemoveRange(firstBlank, next - firstBlank);

        if(firstBlank < lines.Count)
            lines.Insert(firstBlank, string.Empty);

        return index;
    }

    /// <summary>
    /// Ensures exactly one blank line directly before the marker at `index`.
    /// Returns the marker's new index so a caller iterating over markers can resume
    /// at the correct position.
    /// </summary>
    private static int SetBlankLinesBefore(List<string> lines, int index)
    {
        var firstBlank = index;
        var prev       = firstBlank - 1;
        while(prev >= 0 && lines[prev].Trim().Length == 0)
            prev--;

        lines.RemoveRange(prev + 1, index - (prev + 1));
        index = prev + 1;

        if(index == 0)
            return index;

        lines.Insert(index, string.Empty);
        return index + 1;
    }

    /// <summary>
    /// Trimming lets indented marker lines or ones with trailing spaces match. The comparison
    /// itself is exact and case-sensitive.
    /// </summary>
    private static bool IsMarker(string line) =>
        line.Trim().Equals(Marker, StringComparison.Ordinal);
}
