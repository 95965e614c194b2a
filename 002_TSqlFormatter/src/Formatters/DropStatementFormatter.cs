using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Formats DROP statements on a single line.
/// </summary>
internal sealed class DropStatementFormatter
{
    private readonly StyleBase _style;

    /// <summary>
    /// Creates a new <see cref="DropStatementFormatter"/>. The <paramref name="style"/> provides keyword casing and clause spacing rules.
    /// </summary>
    /// <param name="style">The style settings.</param>
    public DropStatementFormatter(StyleBase style)
    {
        _style = style;
    }

    /// <summary>
    /// Formats a DROP statement.
    /// </summary>
    /// <param name="node">The statement node.</param>
    /// <param name="ctx">The format context.</param>
    /// <returns>The formatted string.</returns>
    public string Format(TSqlStatement node, FormatContext ctx)
    {
        // Render the node on a single line
        string line = FormatterHelper.Indent(ctx.Indent) + FormatterHelper.RenderSingleLine(node, _style);
        // Only the context decides the trailing semicolon. The same DROP node can render with or
        // without one depending on the caller. The result is always a single line at the context
        // indent.
        if (ctx.AddSemicolon) line += ";";
        return line;
    }
}
