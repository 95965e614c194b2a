using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Utilities.TSqlFormatter.Styles;

using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Formatter for table type statements. Generates the statement via ScriptDom,
/// then lays out the column body between parentheses on their own lines.
/// </summary>
internal sealed class TableTypeFormatter
{
    private StyleBase _style;

    public TableTypeFormatter(StyleBase style) => this._style = style;

    public string Format(TSqlStatement node, FormatContext ctx)
    {
        var gen = new Sql180ScriptGenerator(this._style.FallbackOptions);
        gen.GenerateScript(node, out var generated);

        var trimmed = FormatterHelper.TrimTrailingWhitespacePreservingStrings(generated.Trim());

        // Find the first body paren; everything up to it is the type head,
        // everything after the matched closing paren is the suffix.
        int openParen = FormatterHelper.IndexOfInCode(trimmed, '(', 0);
        if (openParen < 0)
            return FallbackReindent(trimmed, ctx);

        int closeParen = FormatterHelper.FindMatchingParenInCode(trimmed, openParen);
        if (closeParen < 0)
            return FallbackReindent(trimmed, ctx);

        string typeHead = trimmed[..openParen].TrimEnd();
        string inner = trimmed[(openParen + 1)..closeParen];
        string suffix = FormatterHelper.NormalizeInlineWhitespace(trimmed[(closeParen + 1)..].Trim());
        // This is checked before the semicolons are stripped, so a terminator already in the
        // generated text is kept even when ctx.AddSemicolon is false.
        bool addSemicolon = suffix.EndsWith(';');
        string suffixNoSemi = suffix.TrimEnd(';').Trim();

        string indent = FormatterHelper.Indent(ctx.Indent);
        string bodyIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);

        var sb = new StringBuilder();
        sb.Append(indent + typeHead);
        sb.AppendLine();
        sb.Append(indent + "(");

        foreach (var line in SplitNonEmptyLines(inner))
        {
            sb.AppendLine();
            sb.Append(bodyIndent + line);
        }

        sb.AppendLine();
        sb.Append(indent + ")");

        if (suffixNoSemi.Length > 0)
        {
            sb.AppendLine();
            sb.Append(indent + suffixNoSemi);
        }

        // At most one semicolon is written, because suffixNoSemi has every trailing semicolon
        // removed.
        if (addSemicolon || ctx.AddSemicolon)
            sb.Append(';');

        return sb.ToString();
    }

    /// <summary>
    /// Fallback when the body parentheses cannot be located or matched in the
    /// ScriptDom output. Reindents the generated text and returns it as-is.
    /// </summary>
    private string FallbackReindent(string generated, FormatContext ctx)
    {
        var result = FormatterHelper.Reindent(generated, ctx.Indent);
        if (ctx.AddSemicolon && !result.TrimEnd().EndsWith(';'))
            result += ";";
        return result;
    }

    /// <summary>
    /// Splits column text into non-empty lines (preserving original shape)
    /// with the common leading whitespace removed.
    /// </summary>
    private static IEnumerable<string> SplitNonEmptyLines(string inner)
    {
        var lines = inner.SplitLines()
            .Where(l => l.Trim().Length > 0)
            .ToList();

        // If the body is all blank, nothing is yielded and ")" follows "(" on the next line.
        if (lines.Count == 0)
            yield break;

        // Only the shared minimum is removed, so relative nesting survives. For example, lines
        // indented 4 and 8 become 0 and 4, and then sit under bodyIndent.
        int minIndent = lines.Min(l => l.Length - l.TrimStart().Length);

        foreach (var line in lines)
        {
            var stripped = line.Length >= minIndent ? line[minIndent..] : line.TrimStart();
            yield return stripped.TrimEnd();
        }
    }
}
