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
        OnOwnLine(base.EmitIntoClause(intoTarget, ctx.AtIndent(ctx.Indent + ctx.IndentSize)), "INTO", ctx);

    protected override string EmitFromClause(FromClause from, FormatContext ctx) =>
        OnOwnLine(base.EmitFromClause(from, ctx.AtIndent(ctx.Indent + ctx.IndentSize)), "FROM", ctx);

    protected override string EmitWhereClause(WhereClause where, FormatContext ctx) =>
        OnOwnLine(base.EmitWhereClause(where, ctx.AtIndent(ctx.Indent + ctx.IndentSize)), "WHERE", ctx);

    protected override string EmitGroupByClause(GroupByClause groupBy, FormatContext ctx) =>
        OnOwnLine(base.EmitGroupByClause(groupBy, ctx.AtIndent(ctx.Indent + ctx.IndentSize)), groupBy.All ? "GROUP BY ALL" : "GROUP BY", ctx);

    protected override string EmitHavingClause(HavingClause having, FormatContext ctx) =>
        OnOwnLine(base.EmitHavingClause(having, ctx.AtIndent(ctx.Indent + ctx.IndentSize)), "HAVING", ctx);

    protected override string EmitOrderByClause(OrderByClause orderBy, FormatContext ctx) =>
        OnOwnLine(base.EmitOrderByClause(orderBy, ctx.AtIndent(ctx.Indent + ctx.IndentSize)), "ORDER BY", ctx);

    protected override string EmitOffsetClause(OffsetClause offset, FormatContext ctx) =>
        offset.OffsetExpression == null
            ? base.EmitOffsetClause(offset, ctx)
            : OnOwnLine(base.EmitOffsetClause(offset, ctx.AtIndent(ctx.Indent + ctx.IndentSize)), "OFFSET", ctx);

    /// <summary>
    /// Takes a clause the base wrote at the body column (a new line, then <c>KEYWORD body</c>) and
    /// puts the keyword on its own line at the statement's indent, the body below it.
    /// </summary>
    private string OnOwnLine(string clause, string keyword, FormatContext ctx)
    {
        var body = ctx.Indent + ctx.IndentSize;
        var rest = clause[(Environment.NewLine.Length + body + keyword.Length + 1)..];

        return Environment.NewLine + FormatterHelper.Indent(ctx.Indent) + Style.ApplyKeywordCase(keyword)
               + Environment.NewLine + FormatterHelper.Indent(body) + rest;
    }
}
