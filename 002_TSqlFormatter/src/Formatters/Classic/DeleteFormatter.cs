/*
 * Renders a T-SQL DELETE statement in a column layout: each clause keyword is padded to a fixed
 * width, and its content starts at the column after it. FormatDelete writes in output order:
 * optional CTEs, DELETE with an optional TOP, the target, OUTPUT ... INTO, OUTPUT, FROM, WHERE,
 * OPTION hints and an optional semicolon. The formatters passed to the constructor do the nested
 * work. The query-spec formatter writes the CTEs, the from-clause formatter writes FROM, the
 * expression formatter writes conditions and OUTPUT columns, and the dispatcher writes the
 * optimizer hints.
 */
using System.Linq;
using System.Text;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Classic
{
    internal sealed class DeleteFormatter : IDeleteFormatter
    {
        private SqlNodeFormatter               _dispatch;
        private StyleBase                      _style;
        private FromClauseFormatter            _from;
        private ExpressionFormatter            _expr;
        private QuerySpecFormatter             _qs;
        /// <summary>
        /// "DELETE " and "OUTPUT " are both 7 characters, so padding to 7 puts every clause's
        /// content at baseInd + 7.
        /// </summary>
        private const int ClauseWidth = 7;

        public DeleteFormatter(
            SqlNodeFormatter dispatcher,
            StyleBase style,
            FromClauseFormatter fromFormatter,
            ExpressionFormatter expressionFormatter,
            QuerySpecFormatter querySpecFormatter)
        {
            _dispatch = dispatcher;
            _style = style;
            _from = fromFormatter;
            _expr = expressionFormatter;
            _qs = querySpecFormatter;
        }

        public string FormatDelete(DeleteStatement stmt, FormatContext ctx)
        {
            var sb      = new StringBuilder();
            var baseInd = ctx.Indent;
            var colW    = ClauseWidth;
            var colInd  = baseInd + colW;
            var spec    = stmt.DeleteSpecification;

            if (stmt.WithCtesAndXmlNamespaces != null)
            {
                sb.Append(_qs.FormatCtes(stmt.WithCtesAndXmlNamespaces, ctx));
                sb.AppendLine();
            }

            sb.Append(FormatterHelper.Indent(baseInd));
            sb.Append(_style.PadClause(_style.ApplyKeywordCase("DELETE"), colW));

            var hasTopRowFilter = spec.TopRowFilter != null;
            if (spec.TopRowFilter != null)
            {
                sb.Append(_style.ApplyKeywordCase("TOP") + " (");
                // The first and last characters of the expression text are dropped, removing the
                // parentheses it is expected to carry, before they are written back. "(10)"
                // becomes "10" and the output reads "TOP (10)". A text shorter than two characters
                // makes the range throw.
                sb.Append(FormatterHelper.NormalizeInlineWhitespace(
                    FormatterHelper.ExtractNodeText(spec.TopRowFilter.Expression)).Trim()[1..^1]);
                sb.Append(')');
                if (spec.TopRowFilter.Percent)
                    sb.Append(" " + _style.ApplyKeywordCase("PERCENT"));
            }

            string targetText;
            if (spec.Target is NamedTableReference named)
            {
                // With a FROM clause and an aliased target, the alias names the target, as in
                // DELETE t FROM dbo.T t; otherwise the schema object name is used. Table hints are
                // appended in both cases.
                targetText = spec.FromClause != null && named.Alias != null
                    ? named.Alias.Value + FormatterHelper.FormatTableHints(named.TableHints, _style)
                    : FormatterHelper.ExtractNodeText(named.SchemaObject) + FormatterHelper.FormatTableHints(named.TableHints, _style);
            }
            else if (spec.Target != null)
            {
                targetText = FormatterHelper.ExtractNodeText(spec.Target);
            }
            else
            {
                targetText = string.Empty;
            }

            // With TOP, the target drops to the next line at colInd; without it, the target
            // follows DELETE on the same line.
            if (hasTopRowFilter)
            {
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(colInd) + targetText);
            }
            else
            {
                sb.Append(targetText);
            }

            // OUTPUT INTO must come BEFORE FROM in TSQL: DELETE t OUTPUT DELETED.* INTO audit FROM t
            if (spec.OutputIntoClause != null)
            {
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(baseInd));
                sb.Append(_style.PadClause(_style.ApplyKeywordCase("OUTPUT"), colW));
                var output = " " + _style.ApplyKeywordCase("INTO") + " "
                           + FormatterHelper.ExtractNodeText(spec.OutputIntoClause.IntoTable);
                if (spec.OutputIntoClause.IntoTableColumns?.Count > 0)
                    output += " (" + string.Join(", ", spec.OutputIntoClause.IntoTableColumns
                        .Select(c => FormatterHelper.ExtractNodeText(c))) + ")";
                var outputCols = spec.OutputIntoClause.SelectColumns
                    .Select(c => FormatOutputSelectElement(c, ctx))
                    .ToList();
                // Columns are stacked one per line at colInd, with INTO appended after the last,
                // only when there are two or more columns, there is no WHERE, and either there is
                // no FROM or a separate OUTPUT clause also exists. Otherwise they are joined with
                // ", " on one line.
                if (outputCols.Count >= 2 && spec.WhereClause == null && (spec.FromClause == null || spec.OutputClause != null))
                {
                    for (var i = 0; i < outputCols.Count; i++)
                    {
                        if (i > 0) { sb.Append(','); sb.AppendLine(); sb.Append(FormatterHelper.Indent(colInd)); }
                        sb.Append(outputCols[i]);
                        if (i == outputCols.Count - 1) sb.Append(output);
                    }
                }
                else
                {
                    sb.Append(string.Join(", ", outputCols));
                    sb.Append(output);
                }
            }

            if (spec.OutputClause != null)
            {
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(baseInd));
                sb.Append(_style.PadClause(_style.ApplyKeywordCase("OUTPUT"), colW));
                var cols = spec.OutputClause.SelectColumns
                    .Select(c => FormatOutputSelectElement(c, ctx))
                    .ToList();
                // Stacking needs two or more columns, an OUTPUT INTO before this clause, and
                // neither WHERE nor FROM.
                if (cols.Count >= 2 && spec.OutputIntoClause != null &&
                    spec.WhereClause == null && spec.FromClause == null)
                {
                    for (var i = 0; i < cols.Count; i++)
                    {
                        if (i > 0) { sb.Append(','); sb.AppendLine(); sb.Append(FormatterHelper.Indent(colInd)); }
                        sb.Append(cols[i]);
                    }
                }
                else
                {
                    sb.Append(string.Join(", ", cols));
                }
            }

            if (spec.FromClause != null)
            {
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(baseInd));
                sb.Append(_style.PadClause(_style.ApplyKeywordCase("FROM"), colW));
                sb.Append(_from.FormatFromClause(spec.FromClause, colInd, ctx.AtIndent(colInd)));
            }

            if (spec.WhereClause != null)
            {
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(baseInd));
                sb.Append(_style.PadClause(_style.ApplyKeywordCase("WHERE"), colW));
                // FormatWhereCursor is tried first. When it returns null, the search condition is
                // formatted as a block at colInd with SplitBooleanBinary on and IsInline off.
                sb.Append(FormatterHelper.FormatWhereCursor(spec.WhereClause, _style)
                          ?? _expr.FormatExpression(spec.WhereClause.SearchCondition,
                              ctx.AtIndent(colInd) with { SplitBooleanBinary = true, IsInline = false }));
            }

            // The dispatcher's FormatOptimizerHint is passed as the callback that formats the
            // OPTION hints.
            sb.Append(FormatterHelper.FormatStatementOptionClause(stmt.OptimizerHints, baseInd, _style, _dispatch.FormatOptimizerHint));

            if (ctx.AddSemicolon)
                sb.Append(';');

            return sb.ToString();
        }

        /// <summary>
        /// A star becomes "*" or "qualifier.*". A scalar is formatted inline, with " AS alias"
        /// added when it has a column name. Any other element is copied from its source text.
        /// </summary>
        private string FormatOutputSelectElement(SelectElement element, FormatContext ctx)
        {
            if (element is SelectStarExpression star)
            {
                return star.Qualifier is null ? "*" : FormatterHelper.ExtractNodeText(star.Qualifier) + ".*";
            }

            if (element is SelectScalarExpression scalar)
            {
                var expr = _expr.FormatExpression(scalar.Expression, ctx.WithInline(true));
                return scalar.ColumnName is not null
                    ? expr + " " + _style.ApplyKeywordCase("AS") + " " + FormatterHelper.FormatColumnAlias(scalar.ColumnName)
                    : expr;
            }

            return FormatterHelper.ExtractNodeText(element);
        }
    }
}
