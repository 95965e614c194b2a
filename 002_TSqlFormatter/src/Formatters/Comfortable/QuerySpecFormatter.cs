using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

/// <summary>
/// The Comfortable query formatter: each clause keyword on its own line at the statement's indent,
/// its body on the lines below, one IndentSize deeper, and the select list one element per line.
/// The base formatter writes each body; laid out at the body column, only its keyword moves up.
/// </summary>
internal sealed class QuerySpecFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, Formatters.FromClauseFormatter fromFormatter, ExpressionFormatter expressionFormatter)
    : Formatters.QuerySpecFormatter(dispatcher, style, fallback, fromFormatter, expressionFormatter)
{
    protected override string EmitSelectClause(QuerySpecification qs, FormatContext ctx)
    {
        // DISTINCT / TOP stay on the SELECT line; the base already breaks the line after them.
        var body = ctx.Indent + ctx.IndentSize;
        var clause = base.EmitSelectClause(qs, ctx.AtIndent(body))[body..];
        if (qs.UniqueRowFilter == UniqueRowFilter.NotSpecified && qs.TopRowFilter == null)
        {
            clause = Style.ApplyKeywordCase("SELECT") + Environment.NewLine + FormatterHelper.Indent(body) + clause["SELECT ".Length..];
        }

        return FormatterHelper.Indent(ctx.Indent) + clause;
    }

    protected override string EmitIntoClause(SchemaObjectName intoTarget, FormatContext ctx) =>
        OnOwnLine(c => base.EmitIntoClause(intoTarget, c), "INTO", ctx);

    protected override string EmitFromClause(FromClause from, FormatContext ctx) =>
        OnOwnLine(c => base.EmitFromClause(from, c), "FROM", ctx);

    protected override string EmitWhereClause(WhereClause where, FormatContext ctx) =>
        OnOwnLine(c => base.EmitWhereClause(where, c), "WHERE", ctx);

    protected override string EmitGroupByClause(GroupByClause groupBy, FormatContext ctx) =>
        OnOwnLine(c => base.EmitGroupByClause(groupBy, c), groupBy.All ? "GROUP BY ALL" : "GROUP BY", ctx);

    protected override string EmitHavingClause(HavingClause having, FormatContext ctx) =>
        OnOwnLine(c => base.EmitHavingClause(having, c), "HAVING", ctx);

    protected override string EmitOrderByClause(OrderByClause orderBy, FormatContext ctx) =>
        OnOwnLine(c => base.EmitOrderByClause(orderBy, c), "ORDER BY", ctx);

    protected override string EmitOffsetClause(OffsetClause offset, FormatContext ctx) =>
        offset.OffsetExpression == null
            ? base.EmitOffsetClause(offset, ctx)
            : OnOwnLine(c => base.EmitOffsetClause(offset, c), "OFFSET", ctx);

    /// <summary>
    /// Has the base write a clause at the body column (a new line, then <c>KEYWORD body</c>) and
    /// puts the keyword on its own line at the statement's indent, the body below it.
    /// </summary>
    private string OnOwnLine(Func<FormatContext, string> emitClause, string keyword, FormatContext ctx)
    {
        var body = ctx.Indent + ctx.IndentSize;
        var clause = emitClause(ctx.AtIndent(body));
        var rest = clause[(Environment.NewLine.Length + body + keyword.Length + 1)..];

        return Environment.NewLine + FormatterHelper.Indent(ctx.Indent) + Style.ApplyKeywordCase(keyword)
               + Environment.NewLine + FormatterHelper.Indent(body) + rest;
    }
}
