/*
 * Reformats ALTER DATABASE SET and ALTER DATABASE SCOPED CONFIGURATION statements by walking each
 * node's parser token stream instead of its syntax tree. It collapses whitespace runs to single
 * spaces and applies the style's keyword casing to keywords and unquoted words.
 * FormatAlterDatabaseSet splits the statement at its first SET token into a header line and an
 * indented option line. The scoped-configuration methods emit the whole token run on one line. All
 * three append a semicolon only when the context asks for one and the node's tokens do not already
 * end with one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal sealed class AlterDatabaseFormatter
{
    public AlterDatabaseFormatter(StyleBase style)
    {
        ch = style;
    }

    public string FormatAlterDatabaseSet(AlterDatabaseSetStatement node, FormatContext ctx)
    {
        // Output: "ALTER DATABASE <name>\n    SET <options>", built from the tokens.
        var sb = new StringBuilder();
        var baseIndent = FormatterHelper.Indent(ctx.Indent);
        var lineIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);

        // This runs before any header is written because hasSetToken decides the layout; without a
        // SET token only the indent and the extracted node text are emitted.
        var setClause = FormatSetClauseFromTokens(node, out var hasSetToken);

        sb.Append(baseIndent);

        if (hasSetToken)
        {
            // With uppercase casing, indent 0 and IndentSize 4, "alter database [Sales] set
            // recovery simple" comes out as "ALTER DATABASE [Sales]" and then "    SET RECOVERY
            // SIMPLE" on the next line.
            sb.AppendLine(ch.ApplyKeywordCase("ALTER DATABASE") + " " + GetDatabaseName(node));
            sb.Append(lineIndent);
            sb.Append(ch.ApplyKeywordCase("SET") + " ");
        }

        sb.Append(setClause);

        // A semicolon among the node's tokens is already copied by the token loops, so this check
        // avoids doubling it.
        if (ctx.AddSemicolon && !EndsWithSemicolon(node))
            sb.Append(';');

        return sb.ToString();
    }

    public string FormatAlterDatabaseScopedConfigurationSet(AlterDatabaseScopedConfigurationSetStatement node,
        FormatContext ctx)
    {
        var sb = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);

        sb.Append(indent);
        // The rebuild starts at the node's first token, so the ALTER DATABASE SCOPED CONFIGURATION
        // words stay on the same line as the option.
        sb.Append(FormatScopedConfigFromTokens(node));

        if (ctx.AddSemicolon && !EndsWithSemicolon(node))
            sb.Append(';');

        return sb.ToString();
    }

    public string FormatAlterDatabaseScopedConfigurationClear(AlterDatabaseScopedConfigurationClearStatement node,
        FormatContext ctx)
    {
        var sb = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);

        sb.Append(indent);
        sb.Append(FormatScopedConfigFromTokens(node));

        if (ctx.AddSemicolon && !EndsWithSemicolon(node))
            sb.Append(';');

        return sb.ToString();
    }

    /// <summary>
    /// Finds a DATABASE keyword token and takes the next non-whitespace token. An identifier's text
    /// is returned unchanged, brackets included, and CURRENT is returned in keyword case. Any other
    /// token ends only the inner loop, so the outer scan moves on to a later DATABASE token. If no
    /// name is found, it returns "db".
    /// </summary>
    private string GetDatabaseName(AlterDatabaseSetStatement node)
    {
        var tokens = node.ScriptTokenStream;
        for (int i = node.FirstTokenIndex; i <= node.LastTokenIndex; i++)
        {
            // Keyword token "DATABASE"
            if (tokens[i].TokenType != TSqlTokenType.Database)
                continue;

            for (int j = i + 1; j <= node.LastTokenIndex; j++)
            {
                var type = tokens[j].TokenType;
                if (type == TSqlTokenType.WhiteSpace)
                    continue;

                if (type == TSqlTokenType.Identifier || type == TSqlTokenType.QuotedIdentifier)
                    return tokens[j].Text;

                if (tokens[j].Text.Equals("CURRENT", StringComparison.OrdinalIgnoreCase))
                    return ch.ApplyKeywordCase("CURRENT");

                // Unsupported name shape; fall through instead of scanning arbitrarily far.
                break;
            }
        }

        // No explicit name found
        return "db";
    }

    private string FormatSetClauseFromTokens(AlterDatabaseSetStatement node, out bool hasSetToken)
    {
        var tokens = node.ScriptTokenStream;
        var sb = new StringBuilder();

        // The value -1 means no SET token lies inside the node's token range.
        int setIndex = -1;
        for (int i = node.FirstTokenIndex; i <= node.LastTokenIndex; i++)
        {
            if (tokens[i].TokenType == TSqlTokenType.Set)
            {
                setIndex = i;
                break;
            }
        }

        hasSetToken = setIndex >= 0;

        if (setIndex < 0)
        {
            // Fallback: just return the original fragment text
            return FormatterHelper.ExtractNodeText(node, ch);
        }

        bool first = true;

        for (int i = setIndex + 1; i <= node.LastTokenIndex; i++)
        {
            var tok = tokens[i];
            var type = tok.TokenType;

            if (type == TSqlTokenType.Semicolon)
            {
                sb.Append(';');
                continue;
            }

            if (type == TSqlTokenType.WhiteSpace)
            {
                // A single-line comment runs to the end of its line, so the whitespace after it
                // becomes a line break; otherwise the next token would be joined into the comment.
                if (tokens[i - 1].TokenType == TSqlTokenType.SingleLineComment)
                    sb.AppendLine();
                else if (!first && sb.Length > 0 &&
                    sb[sb.Length - 1] != ' ' && sb[sb.Length - 1] != '(')
                {
                    // No space is written before the first token, after an existing space, or
                    // right after '(', so "( 10 )" becomes "(10 )".
                    sb.Append(' ');
                }

                continue;
            }

            first = false;

            var text = ApplyTokenCasing(tok);
            sb.Append(text);
        }

        return sb.ToString();
    }

    private string FormatScopedConfigFromTokens(TSqlFragment node)
    {
        var tokens = node.ScriptTokenStream;
        var sb = new StringBuilder();
        var first = true;

        for (var i = node.FirstTokenIndex; i <= node.LastTokenIndex; i++)
        {
            var tok = tokens[i];
            var type = tok.TokenType;

            if (type == TSqlTokenType.Semicolon)
            {
                sb.Append(';');
                continue;
            }

            if (type == TSqlTokenType.WhiteSpace)
            {
                if (tokens[i - 1].TokenType == TSqlTokenType.SingleLineComment)
                    sb.AppendLine();
                else if (!first && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                    sb.Append(' ');

                continue;
            }

            first = false;
            sb.Append(ApplyTokenCasing(tok));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The checks run in order. String and numeric literals, comments and punctuation are returned
    /// verbatim. Identifiers found in IdentifierNormalizations are replaced and then cased.
    /// Everything else, including unmatched unquoted identifiers, is passed through
    /// ApplyKeywordCase.
    /// </summary>
    private string ApplyTokenCasing(TSqlParserToken token)
    {
        var type = token.TokenType;

        // Leave string and numeric literals and comments as-is.
        if (type == TSqlTokenType.AsciiStringLiteral ||
            type == TSqlTokenType.UnicodeStringLiteral ||
            type == TSqlTokenType.SingleLineComment ||
            type == TSqlTokenType.MultilineComment)
        {
            return token.Text;
        }

        if (type == TSqlTokenType.Integer ||
            type == TSqlTokenType.Numeric ||
            type == TSqlTokenType.Real ||
            type == TSqlTokenType.Money)
        {
            return token.Text;
        }

        // Separately substitute specific identifiers where required to match literal template
        if (type == TSqlTokenType.QuotedIdentifier)
        {
            // Strip brackets and compare case-insensitively
            var inner = token.Text.Substring(1, token.Text.Length - 2);
            if (IdentifierNormalizations.TryGetValue(inner, out var replacementQuoted))
                return ch.ApplyKeywordCase(replacementQuoted);

            return token.Text;
        }

        // Leave operators, parentheses and separators as-is.
        if (type == TSqlTokenType.LeftParenthesis ||
            type == TSqlTokenType.RightParenthesis ||
            type == TSqlTokenType.Comma ||
            type == TSqlTokenType.EqualsSign ||
            type == TSqlTokenType.Minus ||
            type == TSqlTokenType.Plus)
        {
            return token.Text;
        }

        // Unquoted identifiers - handle different templating requirements
        if (type == TSqlTokenType.Identifier)
        {
            if (IdentifierNormalizations.TryGetValue(token.Text, out var replacement))
                return ch.ApplyKeywordCase(replacement);
        }

        // User-defined settings should respect the chosen keyword case.
        return ch.ApplyKeywordCase(token.Text);
    }

    /// <summary>
    /// Scans backward from the node's last token, skipping whitespace only. A trailing comment
    /// therefore counts as not ending with a semicolon, and an empty token range returns false.
    /// </summary>
    private static bool EndsWithSemicolon(TSqlFragment node)
    {
        var tokens = node.ScriptTokenStream;
        for (int i = node.LastTokenIndex; i >= node.FirstTokenIndex; i--)
        {
            if (tokens[i].TokenType == TSqlTokenType.WhiteSpace)
                continue;

            return tokens[i].TokenType == TSqlTokenType.Semicolon;
        }

        return false;
    }

    /// <summary>
    /// The style given to the constructor supplies keyword casing here and is passed on to
    /// ExtractNodeText.
    /// </summary>
    StyleBase ch;

    /// <summary>
    /// The keys match in any casing; the replacement is then cased by the style.
    /// </summary>
    private static readonly Dictionary<string, string> IdentifierNormalizations =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FLUSH_INTERVAL_SECONDS"] = "DATA_FLUSH_INTERVAL_SECONDS"
        };
}
