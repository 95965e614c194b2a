using System;
using System.Collections.Generic;
using System.Text;
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Utilities.TSqlFormatter.Styles.Microsoft;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Styles;

/// <summary>
/// Wraps a style's Format so a single call returns the formatted result, or - when
/// parsing or formatting fails - an explanatory header comment followed by the
/// original SQL, so the caller always gets usable, preserved text back.
/// </summary>
public static class SqlFormatHelper
{
    /// <summary>
    /// One shared instance serves every call. Its parser is created on first use and then reused.
    /// </summary>
    private static readonly MicrosoftStyle _microsoftStyle = new MicrosoftStyle();

    /// <summary>
    /// Formats the SQL with the given style. The Microsoft style parses the SQL first;
    /// the target style then reformats the normalised result. SQL that doesn't
    /// format - a parse error or an unexpected failure - comes back as the original
    /// SQL behind a comment that describes the error.
    /// </summary>
    public static string FormatOrError(IDiscoverableStyle style, string unformattedSql)
    {
        // Whitespace-only input returns an empty string before any parsing or marker handling.
        unformattedSql = unformattedSql.Trim();

        if(string.IsNullOrEmpty(unformattedSql))
            return string.Empty;

        // Detected before the SQL changes, and used when the separator markers are
        // re-aliased back, so the file keeps the line endings it started with.
        var lineEnding = LineEndingStyle.Detect(unformattedSql);

        // ADS batch-separator markers are comments the parser records as ordinary comment
        // tokens. The formatter's comment re-insertion places a comment after the nearest
        // preceding token, which lands inside the *previous* statement: a marker standing
        // alone between two batches then comes back on that statement's own line, so the
        // marker and the GO that brackets it appear to vanish, collapsing the batch.
        // Injecting a GO after each marker gives the parser an explicit batch boundary to
        // close, after which the marker is correctly leading the *next* statement and the
        // comment re-insertion places it exactly where it should go. Restore() takes those
        // GO lines back out at the end.
        var originalSql = unformattedSql;
        // injectedLines is empty when the SQL has no marker.
        var preparedSql = SqlBatchSeparator.Inject(unformattedSql, out List < int > injectedLines);

        bool hasErrors = false;
        var errors = new StringBuilder();

        void ReportParseFailure(SqlFormatException ex)
        {
            hasErrors = true;

            var details = new StringBuilder();
            foreach(var error in ex.Errors)
            {
                // Map the report back to the original SQL: injected GO lines (ADS batch
                // separators) sit in the prepared SQL only, and refer to positions the
                // user didn't write. Reporting the unaltered line and the column the
                // parser saw keeps the diagnostic pointer-correct against what was
                // actually typed.
                var originalLine = SqlBatchSeparator.ToOriginalLine(error.Line, injectedLines);
                // Columns need no mapping because only whole lines are injected; the user's own
                // lines keep their column positions.
                details.AppendLine("\tLine: " + originalLine + ", Column: " + error.Column);
                details.AppendLine("\t" + error.Message);
                details.AppendLine();
            }

            errors.AppendLine("/*");
            errors.AppendLine("\tERROR PARSING SQL");
            errors.AppendLine();
            errors.AppendLine(details.ToString().TrimEnd());
            errors.AppendLine("*/");
            errors.AppendLine();
            // originalSql is the trimmed input without injected GOs, so the fallback text never
            // contains them.
            errors.AppendLine(originalSql);
        }

        void ReportUnexpectedFailure(Exception ex)
        {
            hasErrors = true;

            errors.AppendLine("/*");
            errors.AppendLine("\tSQL could not be normalised for formatting.");
            errors.AppendLine("\tReason: " + ex.GetType().Name + ": " + ex.Message);
            errors.AppendLine();
            errors.AppendLine("\tWe'd appreciate you reporting this issue to the developer.");
            errors.AppendLine("\tOriginal SQL is shown below.");
            errors.AppendLine();
            errors.AppendLine("*/");
            errors.AppendLine();
            errors.AppendLine(originalSql);
        }

        // First pass: the Microsoft style both validates the SQL (a syntax error surfaces
        // as a SqlFormatException) and normalises it for the style under test.
        var normalised = string.Empty;
        try
        {
            // The injected GOs survive in the normalised text until Restore removes them after the
            // second pass.
            normalised = _microsoftStyle.Format(preparedSql);
            normalised = normalised.Trim();
            // If normalisation leaves nothing, an empty string is returned without running the
            // target style.
            if(string.IsNullOrEmpty(normalised))
                return string.Empty;
        }
        catch(SqlFormatException ex)
        {
            ReportParseFailure(ex);
        }
        catch(Exception ex)
        {
            ReportUnexpectedFailure(ex);
        }

        // A failure in the first pass ends here, and the target style is never run.
        if(hasErrors)
            return errors.ToString().TrimEnd();

        // Second pass: the style under test reformats the normalised SQL.
        try
        {
            // Restore uses the input's own line ending. The style's output still carries the
            // injected GOs at this point.
            var formatted = SqlBatchSeparator.Restore(style.Format(normalised), lineEnding);

            // The ADS batch separators are ordinary comments to the parser, so the parser
            // takes nothing from them - if one isn't re-emitted in the output it is simply
            // lost, with no error to show for it. Fewer of them out than went in means a
            // marker has gone missing, so fall back to the SQL as given rather than
            // hand back SQL that no longer runs as the same script.
            if(SqlBatchSeparator.CountIn(formatted) < SqlBatchSeparator.CountIn(originalSql))
                return originalSql;

            return formatted;
        }
        catch(SqlFormatException ex)
        {
            // A failure in the style's own pass yields the same header-plus-original output as a
            // first-pass failure.
            ReportParseFailure(ex);
        }
        catch(Exception ex)
        {
            ReportUnexpectedFailure(ex);
        }

        return errors.ToString().TrimEnd();
    }
}
