using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

/// <summary>
/// The Comfortable INSERT formatter: <c>INSERT INTO target</c> on one line, then the column list
/// and each <c>VALUES</c> row in parentheses one IndentSize deeper, one item per line, as the
/// Comfortable MergeFormatter writes its INSERT action. A SELECT source takes the Comfortable query layout.
/// </summary>
internal sealed class InsertFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, Formatters.QuerySpecFormatter querySpecFormatter, ExpressionFormatter expressionFormatter)
    : Formatters.InsertFormatter(dispatcher, style, fallback, querySpecFormatter, expressionFormatter)
{
    protected override string EmitColumnList(IList<ColumnReferenceExpression> columns, FormatContext ctx) =>
        EmitList(columns.Select(c => FormatterHelper.ExtractNodeText(c)), ctx) + Environment.NewLine;

    protected override string EmitValuesSource(ValuesInsertSource values, FormatContext ctx)
    {
        if (values.IsDefaultValues || values.RowValues.Count == 0)
        {
            return base.EmitValuesSource(values, ctx);
        }

        var itemCtx = ctx.AtIndent(ctx.Indent + 2 * ctx.IndentSize).WithInline(isInline: false);
        var rows = values.RowValues.Select(row =>
            EmitList(row.ColumnValues.Select(v => ExpressionFormatter.FormatExpression(v, itemCtx)), ctx));

        return FormatterHelper.Indent(ctx.Indent) + Style.ApplyKeywordCase("VALUES") + Environment.NewLine
               + string.Join("," + Environment.NewLine, rows);
    }

    /// <summary>A parenthesised list one IndentSize deeper than the statement, its items one deeper still.</summary>
    private static string EmitList(IEnumerable<string> items, FormatContext ctx)
    {
        var parenIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
        var itemIndent = FormatterHelper.Indent(ctx.Indent + 2 * ctx.IndentSize);

        return parenIndent + "(" + Environment.NewLine
               + string.Join("," + Environment.NewLine, items.Select(item => itemIndent + item)) + Environment.NewLine
               + parenIndent + ")";
    }
}
