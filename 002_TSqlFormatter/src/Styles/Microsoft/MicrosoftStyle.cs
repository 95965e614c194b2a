using System;
using System.Collections.Generic;
using System.IO;
using DaldaTia.Utilities.TSqlFormatter.Formatters;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Styles.Microsoft;

/// <summary>
/// Base formatting style that uses the Microsoft SQL Server ScriptDom parser
/// to parse and regenerate SQL with consistent formatting.
/// </summary>
public sealed class MicrosoftStyle : StyleBase
{
    /// <summary>
    /// Gets the name of this formatting style.
    /// </summary>
    public override string Name => "Microsoft SQL Server Parser";

    /// <summary>
    /// Gets the ordering number for this style.
    /// </summary>
    public override int Order => 99;

    /// <summary>
    /// Parses SQL using the Microsoft ScriptDom parser and regenerates it
    /// with standardized formatting.
    /// </summary>
    /// <param name="sql">The SQL string to format.</param>
    /// <returns>The formatted SQL string.</returns>
    /// <exception cref="SqlFormatException">
    /// Thrown when the SQL contains parse errors.
    /// </exception>
    public override string Format(string sql)
    {
        // Trimming comes before the empty check, so whitespace-only input returns an empty string
        // without parsing.
        sql = sql.Trim();

        if(string.IsNullOrEmpty(sql))
            return string.Empty;

        using var stringReader = new StringReader(sql);

        // Parse the input SQL
        TSqlFragment fragment = Parser.Parse(stringReader, out var errors);

        // Surface syntax errors to the caller rather than emitting malformed output.
        if(errors.Count > 0)
            throw new SqlFormatException(errors);

        // Generate cleaned SQL using the generator's default options
        var generator = new Sql180ScriptGenerator(new SqlScriptGeneratorOptions());
        // The generator runs with default options, not FallbackOptions, so the style's casing and
        // indent are not applied here. After comments are reinserted, two blank lines before GO
        // are cut to one, in both the \r\n and \n forms.
        generator.GenerateScript(fragment, out string generatedSql);

        // Put the comments back and collapse extra blank lines before GO
        generatedSql = CommentReinserter.Reinsert(
                           generatedSql.TrimEnd(),
                           fragment,
                           this
                       )
                       .Replace("\r\n\r\n\r\nGO", "\r\n\r\nGO") // blank lines before GO
                       .Replace("\n\n\nGO", "\n\nGO");

        IList<TSqlParserToken> tokens = fragment.ScriptTokenStream;

        // A trailing GO separator marks the end of a batch and is a genuine syntax
        // element, not a comment - the generator never emits it, so restore it.
        var trailingGoIndex = FormatterHelper.IndexOfTrailingGo(tokens);
        if(trailingGoIndex >= 0)
        {
            // Trailing whitespace is removed first so exactly one line break precedes GO. Each
            // comment after the GO goes on its own line with its line ending stripped.
            generatedSql = generatedSql.TrimEnd() + Environment.NewLine + "GO";

            // Carry over comments that appear after the trailing GO
            foreach(TSqlParserToken token in FormatterHelper.CommentsAfter(tokens, trailingGoIndex))
                generatedSql += Environment.NewLine + token.Text.TrimEnd('\r', '\n');
        }

        // This removes any newline left by the last appended comment.
        return generatedSql.TrimEnd();
    }
}
