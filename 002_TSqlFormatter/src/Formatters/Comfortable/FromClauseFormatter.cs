using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

/// <summary>
/// The Comfortable FROM-clause formatter: tables, joins, PIVOT and APPLY sit at the body column
/// the query formatter hands it, as the base lays them out; a derived table opens its parenthesis
/// there, with its query one IndentSize deeper on the lines below.
/// </summary>
internal sealed class FromClauseFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, ExpressionFormatter expressionFormatter)
    : Formatters.FromClauseFormatter(dispatcher, style, fallback, expressionFormatter)
{
    protected override string FormatDerivedTable(QueryDerivedTable derived, int bodyCol, FormatContext ctx)
    {
        var childCtx = ctx with { Indent = bodyCol + ctx.IndentSize, AddSemicolon = false, InDerivedTable = true };

        return "(" + Environment.NewLine
               + Dispatcher.FormatNode(derived.QueryExpression, childCtx) + Environment.NewLine
               + FormatterHelper.Indent(bodyCol) + ")" + FormatForPathAndAlias(derived);
    }
}
