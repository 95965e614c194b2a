/*
 * Lays out T-SQL CASE expressions vertically: a searched CASE puts CASE alone on the first line,
 * and a simple CASE follows it with the input expression. Each WHEN ... THEN and the optional ELSE
 * start one IndentSize past ctx.Indent, and END returns to ctx.Indent. Nested pieces go through
 * the inherited FormatExpr with adjusted contexts. Inline continuations get innerIndent + 5, the
 * width of "WHEN " or "ELSE ", so wrapped text lines up after the keyword. A THEN or ELSE value
 * that contains a CASE moves to its own line one more IndentSize deeper.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Text;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

internal sealed class CaseFormatter : Formatters.CaseFormatter
{
    public CaseFormatter(StyleBase style) : base(style)
    {
    }

    /// <summary>
    /// CASE gets no leading indent, so the caller must already stand at the right column, while END
    /// is indented to ctx.Indent. With Indent 4 and IndentSize 4, each WHEN sits at column 8,
    /// inline continuations at 13, and END at 4.
    /// </summary>
    public override string FormatSearchedCase(SearchedCaseExpression caseExpr, FormatContext ctx)
    {
        var sb = new StringBuilder();
        var indent = ctx.Indent;
        var innerIndent = indent + ctx.IndentSize;

        sb.AppendLine(Style.ApplyKeywordCase("CASE"));

        foreach (var whenClause in caseExpr.WhenClauses)
        {
            // EXISTS is tested first below, so it wins over this flag.
            var isScalarSubqueryComparison = IsScalarSubqueryComparison(whenClause.WhenExpression);

            if (whenClause.WhenExpression is ExistsPredicate)
            {
                sb.Append(FormatterHelper.Indent(innerIndent) + Style.ApplyKeywordCase("WHEN") + " ");
                sb.Append(FormatExpr(whenClause.WhenExpression, ctx.AtIndent(innerIndent).WithInline(false)));
            }
            else if (isScalarSubqueryComparison)
            {
                // Comparisons against a scalar subquery put WHEN alone on its line and the
                // condition below it, formatted non-inline so the subquery can span several lines.
                sb.AppendLine(FormatterHelper.Indent(innerIndent) + Style.ApplyKeywordCase("WHEN"));
                sb.Append(FormatterHelper.Indent(innerIndent) + FormatExpr(whenClause.WhenExpression, ctx.AtIndent(innerIndent).WithInline(false)));
            }
            else
            {
                sb.Append(FormatterHelper.Indent(innerIndent) + Style.ApplyKeywordCase("WHEN") + " ");
                // Ordinary conditions stay inline and wrap at innerIndent + 5, right after "WHEN
                // ".
                sb.Append(FormatExpr(whenClause.WhenExpression, ctx.AtIndent(innerIndent + 5).WithInline(true)));
            }

            // When the THEN value contains a CASE, THEN ends the line and the value starts one
            // IndentSize below innerIndent.
            if (IsNestedCase(whenClause.ThenExpression))
            {
                sb.AppendLine(" " + Style.ApplyKeywordCase("THEN"));
                var nestedIndent = innerIndent + ctx.IndentSize;
                sb.AppendLine(FormatterHelper.Indent(nestedIndent) + FormatExpr(whenClause.ThenExpression, ctx.AtIndent(nestedIndent)));
            }
            else
            {
                sb.Append(" " + Style.ApplyKeywordCase("THEN") + " ");
                sb.AppendLine(FormatExpr(whenClause.ThenExpression, ctx.AtIndent(innerIndent + 5).WithInline(true)));
            }
        }

        if (caseExpr.ElseExpression != null)
        {
            EmitElse(sb, caseExpr.ElseExpression, innerIndent, ctx);
        }

        // END has no trailing newline, so the caller decides what follows.
        sb.Append(FormatterHelper.Indent(indent) + Style.ApplyKeywordCase("END"));
        return sb.ToString();
    }

    /// <summary>
    /// The input expression stays on the CASE line, formatted inline at the outer indent. Every
    /// WHEN here is inline, because a simple CASE compares values rather than testing conditions.
    /// </summary>
    public override string FormatSimpleCase(SimpleCaseExpression caseExpr, FormatContext ctx)
    {
        var sb = new StringBuilder();
        var indent = ctx.Indent;
        var innerIndent = indent + ctx.IndentSize;

        sb.Append(Style.ApplyKeywordCase("CASE") + " ");
        sb.AppendLine(FormatExpr(caseExpr.InputExpression, ctx.AtIndent(indent).WithInline(true)));

        foreach (var whenClause in caseExpr.WhenClauses)
        {
            var whenPrefix = FormatterHelper.Indent(innerIndent) + Style.ApplyKeywordCase("WHEN") + " ";
            var whenText = FormatExpr(whenClause.WhenExpression, ctx.AtIndent(innerIndent + 5).WithInline(true));
            sb.Append(whenPrefix + whenText);

            if (IsNestedCase(whenClause.ThenExpression))
            {
                sb.AppendLine(" " + Style.ApplyKeywordCase("THEN"));
                var nestedIndent = innerIndent + ctx.IndentSize;
                sb.AppendLine(FormatterHelper.Indent(nestedIndent) + FormatExpr(whenClause.ThenExpression, ctx.AtIndent(nestedIndent)));
            }
            else
            {
                var thenKw = " " + Style.ApplyKeywordCase("THEN") + " ";
                sb.Append(thenKw);
                // The continuation column is the combined length of the WHEN prefix, the WHEN text
                // and " THEN ". If Indent(8) yields 8 characters, "WHEN 1 THEN " gives 13 + 1 + 6
                // = 20.
                sb.AppendLine(FormatExpr(whenClause.ThenExpression, ctx.AtIndent(whenPrefix.Length + whenText.Length + thenKw.Length).WithInline(true)));
            }
        }

        if (caseExpr.ElseExpression != null)
        {
            EmitElse(sb, caseExpr.ElseExpression, innerIndent, ctx);
        }

        sb.Append(FormatterHelper.Indent(indent) + Style.ApplyKeywordCase("END"));
        return sb.ToString();
    }

    /// <summary>
    /// ELSE shares the WHEN column (whenCol) and uses the same nested-versus-inline choice as THEN.
    /// "ELSE " is also five characters, so + 5 aligns continuations.
    /// </summary>
    private void EmitElse(StringBuilder sb, ScalarExpression elseExpr, int whenCol, FormatContext ctx)
    {
        if (IsNestedCase(elseExpr))
        {
            sb.AppendLine(FormatterHelper.Indent(whenCol) + Style.ApplyKeywordCase("ELSE"));
            var nestedIndent = whenCol + ctx.IndentSize;
            sb.AppendLine(FormatterHelper.Indent(nestedIndent) + FormatExpr(elseExpr, ctx.AtIndent(nestedIndent)));
        }
        else
        {
            sb.Append(FormatterHelper.Indent(whenCol) + Style.ApplyKeywordCase("ELSE") + " ");
            sb.AppendLine(FormatExpr(elseExpr, ctx.AtIndent(whenCol + 5).WithInline(true)));
        }
    }

    private static bool IsNestedCase(TSqlFragment expr)
    {
        return FormatterHelper.ContainsCaseExpression(expr);
    }

    /// <summary>
    /// Matches when either side of a comparison is a scalar subquery, for example (SELECT COUNT(*)
    /// FROM t) &gt; 0.
    /// </summary>
    private static bool IsScalarSubqueryComparison(BooleanExpression expression)
    {
        return expression is BooleanComparisonExpression { FirstExpression: ScalarSubquery } or BooleanComparisonExpression { SecondExpression: ScalarSubquery };
    }
}
