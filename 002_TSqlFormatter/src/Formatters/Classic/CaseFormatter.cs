/*
 * Lays out T-SQL CASE expressions, both searched and simple, in the classic style. CASE goes on
 * the first line, each WHEN ... THEN pair goes on its own line one indent step in, an optional
 * ELSE follows, and END returns to the starting indent. The two public overrides check
 * ctx.IsInline and hand off to private inline variants. Those variants keep the same line layout
 * and differ mainly in how ELSE, and a CASE nested under it, is placed. Every sub-expression goes
 * through FormatExpr with an inline context whose indent is the column where that text begins.
 */
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Classic
{
    internal sealed class CaseFormatter : Formatters.CaseFormatter
    {
        public CaseFormatter(StyleBase style) : base(style) { }

        public override string FormatSearchedCase(SearchedCaseExpression caseExpr, FormatContext ctx)
        {
            // Even in an inline context the result spans several lines; only the ELSE handling
            // differs in the inline variant.
            if (ctx.IsInline)
                return FormatSearchedCaseInline(caseExpr, ctx);

            var sb = new StringBuilder();
            var baseIndent = ctx.Indent;
            // contentIndent is one IndentSize deeper than the caller's column. With Indent 4 and
            // IndentSize 4, WHEN and ELSE start at column 8.
            var contentIndent = baseIndent + ctx.IndentSize;

            // CASE is written with no leading indentation, whereas END below is indented to
            // baseIndent, so CASE lands wherever the caller's text currently ends.
            sb.AppendLine(Style.ApplyKeywordCase("CASE"));

            foreach (var w in caseExpr.WhenClauses)
            {
                var whenPrefix = FormatterHelper.Indent(contentIndent) + Style.ApplyKeywordCase("WHEN") + " ";
                // The condition is formatted at contentIndent + 5, the width of "WHEN ", so
                // wrapped parts of it line up under its first character.
                var whenText   = FormatExpr(w.WhenExpression, ctx.AtIndent(contentIndent + 5).WithInline(true));
                var thenKw     = " " + Style.ApplyKeywordCase("THEN") + " ";
                // thenCol is the column just after "THEN ", summed from the full string lengths.
                // With contentIndent 8, the prefix is 13 characters, a condition "x = 1" adds 5
                // and " THEN " adds 6, giving 24.
                var thenCol    = whenPrefix.Length + whenText.Length + thenKw.Length;
                sb.Append(whenPrefix);
                sb.Append(whenText);
                sb.Append(thenKw);
                sb.AppendLine(FormatThenOrElseExpression(w.ThenExpression, thenCol, ctx));
            }

            if (caseExpr.ElseExpression != null)
                EmitElseClause(sb, caseExpr.ElseExpression, contentIndent, ctx);

            sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("END"));
            return sb.ToString();
        }

        public override string FormatSimpleCase(SimpleCaseExpression caseExpr, FormatContext ctx)
        {
            if (ctx.IsInline)
                return FormatSimpleCaseInline(caseExpr, ctx);

            var sb = new StringBuilder();
            var baseIndent = ctx.Indent;
            var contentIndent = baseIndent + ctx.IndentSize;

            sb.Append(Style.ApplyKeywordCase("CASE") + " ");
            // The input expression shares the CASE line and is formatted inline at baseIndent.
            sb.AppendLine(FormatExpr(caseExpr.InputExpression, ctx.AtIndent(baseIndent).WithInline(true)));

            foreach (var w in caseExpr.WhenClauses)
            {
                var whenPrefix = FormatterHelper.Indent(contentIndent) + Style.ApplyKeywordCase("WHEN") + " ";
                var whenText   = FormatExpr(w.WhenExpression, ctx.AtIndent(contentIndent + 5).WithInline(true));
                var thenKw     = " " + Style.ApplyKeywordCase("THEN") + " ";
                var thenCol    = whenPrefix.Length + whenText.Length + thenKw.Length;
                sb.Append(whenPrefix);
                sb.Append(whenText);
                sb.Append(thenKw);
                sb.AppendLine(FormatThenOrElseExpression(w.ThenExpression, thenCol, ctx));
            }

            if (caseExpr.ElseExpression != null)
                EmitElseClause(sb, caseExpr.ElseExpression, contentIndent, ctx);

            sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("END"));
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same WHEN/THEN layout as FormatSearchedCase. A nested CASE under ELSE is
        /// formatted with an inline context, so it also takes the inline path. A plain ELSE value
        /// is placed at the length of its own prefix.
        /// </summary>
        private string FormatSearchedCaseInline(SearchedCaseExpression caseExpr, FormatContext ctx)
        {
            var sb = new StringBuilder();
            var baseIndent = ctx.Indent;
            var contentIndent = baseIndent + ctx.IndentSize;

            sb.AppendLine(Style.ApplyKeywordCase("CASE"));

            foreach (var w in caseExpr.WhenClauses)
            {
                var whenPrefix = FormatterHelper.Indent(contentIndent) + Style.ApplyKeywordCase("WHEN") + " ";
                var whenText   = FormatExpr(w.WhenExpression, ctx.AtIndent(contentIndent + 5).WithInline(true));
                var thenKw     = " " + Style.ApplyKeywordCase("THEN") + " ";
                sb.Append(whenPrefix);
                sb.Append(whenText);
                sb.Append(thenKw);
                var thenCol = whenPrefix.Length + whenText.Length + thenKw.Length;
                sb.AppendLine(FormatExpr(w.ThenExpression, ctx.AtIndent(thenCol).WithInline(true)));
            }

            if (caseExpr.ElseExpression != null)
            {
                var elseExpr = caseExpr.ElseExpression;
                // A nested CASE moves below a bare ELSE, one more IndentSize in, instead of
                // following ELSE on the same line.
                if (elseExpr is SearchedCaseExpression || elseExpr is SimpleCaseExpression)
                {
                    var innerCase = contentIndent + ctx.IndentSize;
                    sb.AppendLine(FormatterHelper.Indent(contentIndent) + Style.ApplyKeywordCase("ELSE"));
                    sb.AppendLine(FormatterHelper.Indent(innerCase) + FormatExpr(caseExpr.ElseExpression, ctx.AtIndent(innerCase).WithInline(true)));
                }
                else
                {
                    var elsePrefix = FormatterHelper.Indent(contentIndent) + Style.ApplyKeywordCase("ELSE") + " ";
                    sb.Append(elsePrefix);
                    sb.AppendLine(FormatExpr(caseExpr.ElseExpression, ctx.AtIndent(elsePrefix.Length).WithInline(true)));
                }
            }

            sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("END"));
            return sb.ToString();
        }

        /// <summary>
        /// CASE and its input share the first line. ELSE is always followed by its value on the
        /// same line at contentIndent + 5, even when that value is itself a CASE.
        /// </summary>
        private string FormatSimpleCaseInline(SimpleCaseExpression caseExpr, FormatContext ctx)
        {
            var sb = new StringBuilder();
            var baseIndent = ctx.Indent;
            var contentIndent = baseIndent + ctx.IndentSize;

            sb.AppendLine(Style.ApplyKeywordCase("CASE") + " "
                          + FormatExpr(caseExpr.InputExpression, ctx.AtIndent(baseIndent).WithInline(true)));

            foreach (var w in caseExpr.WhenClauses)
            {
                var whenPrefix = FormatterHelper.Indent(contentIndent) + Style.ApplyKeywordCase("WHEN") + " ";
                var whenText   = FormatExpr(w.WhenExpression, ctx.AtIndent(contentIndent + 5).WithInline(true));
                var thenKw     = " " + Style.ApplyKeywordCase("THEN") + " ";
                var thenCol    = whenPrefix.Length + whenText.Length + thenKw.Length;
                sb.Append(whenPrefix + whenText + thenKw);
                sb.AppendLine(FormatThenOrElseExpression(w.ThenExpression, thenCol, ctx));
            }

            if (caseExpr.ElseExpression != null)
            {
                sb.Append(FormatterHelper.Indent(contentIndent) + Style.ApplyKeywordCase("ELSE") + " ");
                sb.AppendLine(FormatExpr(caseExpr.ElseExpression, ctx.AtIndent(contentIndent + 5).WithInline(true)));
            }

            sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("END"));
            return sb.ToString();
        }

        // ── Shared helpers ────────────────────────────────────────────────────

        private string FormatThenOrElseExpression(TSqlFragment expression, int col, FormatContext ctx)
        {
            // The THEN value continues the line that already holds WHEN ... THEN, so its indent is
            // the given column and it is forced inline.
            return FormatExpr(expression, ctx.AtIndent(col).WithInline(true));
        }

        /// <summary>
        /// Writes ELSE for the block layouts. whenCol is the WHEN column, so ELSE aligns with the
        /// WHEN keywords above it.
        /// </summary>
        private void EmitElseClause(StringBuilder sb, ScalarExpression elseExpr, int whenCol, FormatContext ctx)
        {
            // A nested CASE goes below a bare ELSE at whenCol + IndentSize. It is formatted with
            // inline off, so it gets the block layout of the public overrides rather than the
            // inline variants.
            if (elseExpr is SearchedCaseExpression || elseExpr is SimpleCaseExpression)
            {
                var innerCase = whenCol + ctx.IndentSize;
                sb.AppendLine(FormatterHelper.Indent(whenCol) + Style.ApplyKeywordCase("ELSE"));
                sb.AppendLine(FormatterHelper.Indent(innerCase) +
                              FormatExpr(elseExpr, ctx.AtIndent(innerCase).WithInline(false)));
            }
            else
            {
                var elsePrefix = FormatterHelper.Indent(whenCol) + Style.ApplyKeywordCase("ELSE") + " ";
                sb.Append(elsePrefix);
                // Any other value follows "ELSE " on the same line at whenCol + 5, the width of
                // that prefix.
                sb.AppendLine(FormatExpr(elseExpr, ctx.AtIndent(whenCol + 5).WithInline(true)));
            }
        }
    }
}
