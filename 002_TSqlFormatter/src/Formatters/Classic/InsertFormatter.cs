/*
 * Turns a ScriptDom INSERT statement into formatted T-SQL, building the text in one StringBuilder
 * pass. The pass writes any CTE prefix, then the INSERT/TOP head, the INTO or OVER target with its
 * columns, and OUTPUT clauses. It then writes the source (SELECT, VALUES, DEFAULT VALUES, EXECUTE
 * or a fallback), optimizer hints and an optional semicolon. Lines are indented from the context's
 * Indent, with continuation lines at fixed offsets of seven or nine columns. SELECT sources and
 * CTE bodies go to a query-spec formatter, VALUES cells to the expression formatter, and other
 * nodes to the dispatcher or fallback.
 */
using System;
using System.Linq;
using System.Text;
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Utilities.TSqlFormatter.Formatters;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Classic;

/// <summary>
/// Handles INSERT statement formatting: INSERT INTO table (cols) VALUES / SELECT / DEFAULT VALUES.
/// Also covers OVER targets, OUTPUT clauses, EXECUTE sources and the CTE prefix for INSERT ... SELECT.
/// </summary>
internal sealed class InsertFormatter : Formatters.InsertFormatter
{
    /// <summary>
    /// Alternative query-spec formatter, picked by FormatQueryExpressionForInsert only when its
    /// layout flag is true; the inherited QuerySpecFormatter is used otherwise.
    /// </summary>
    private Formatters.QuerySpecFormatter _comfortableQuerySpecFormatter;

    public InsertFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, Formatters.QuerySpecFormatter querySpecFormatter, ExpressionFormatter expressionFormatter, Formatters.QuerySpecFormatter comfortableQuerySpecFormatter)
        : base(dispatcher, style, fallback, querySpecFormatter, expressionFormatter)
    {
        _comfortableQuerySpecFormatter = comfortableQuerySpecFormatter;
    }

    public override string FormatInsertStatement(InsertStatement ins, FormatContext ctx)
    {
        var sb = new StringBuilder();
        // Every line of the statement is placed relative to this value; CTE bodies add IndentSize
        // on top of it.
        int baseIndent = ctx.Indent;
        if (ins.WithCtesAndXmlNamespaces != null)
        {
            // The CTE block ends with a line break so that INSERT starts on its own line at
            // baseIndent.
            sb.Append(FormatCtesForInsert(ins.WithCtesAndXmlNamespaces, ctx));
            sb.AppendLine();
        }

        var spec = ins.InsertSpecification;
        sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("INSERT"));
        // TOP stays on the INSERT line: the trimmed expression text follows the keyword, and
        // PERCENT is appended when the filter has it set.
        bool topOnSameLine = spec.TopRowFilter != null;
        if (topOnSameLine)
        {
            sb.Append(" " + Style.ApplyKeywordCase("TOP") + " ");
            sb.Append(FormatterHelper.ExtractNodeText(spec.TopRowFilter.Expression).Trim());
            if (spec.TopRowFilter.Percent)
            {
                sb.Append(" " + Style.ApplyKeywordCase("PERCENT"));
            }
        }

        string targetText;
        // A named table is written as its schema object text plus its hints formatted for the
        // style; any other target is copied as its source text.
        if (spec.Target is NamedTableReference ntr)
        {
            targetText = FormatterHelper.ExtractNodeText(ntr.SchemaObject).TrimEnd() + FormatterHelper.FormatTableHints(ntr.TableHints, Style);
        }
        else
        {
            targetText = FormatterHelper.ExtractNodeText(spec.Target);
        }

        // For an OPENROWSET target, the helper adjusts the spacing between OPENROWSET and its
        // parenthesis according to the style.
        if (spec.Target is InternalOpenRowset && targetText.Contains("OPENROWSET(", StringComparison.OrdinalIgnoreCase))
        {
            targetText = FormatterHelper.InsertSpaceBeforeParen(targetText, "OPENROWSET", Style);
        }

        bool containsCaseInInsertSource = ContainsCaseInInsertSource(spec.InsertSource);

        bool hasOrderByClause = spec.InsertSource is SelectInsertSource selSrcOrd && selSrcOrd.Select is QuerySpecification qsOrd && qsOrd.OrderByClause != null;
        bool hasGroupByClause = spec.InsertSource is SelectInsertSource selSrcGrp && selSrcGrp.Select is QuerySpecification qsGrp && qsGrp.GroupByClause != null;
        var insOption = spec.InsertOption;
        bool isEmptyValues = spec.InsertSource is ValuesInsertSource vs && vs.RowValues != null && vs.RowValues.Count == 0;
        // The comfortable layout applies only to DEFAULT VALUES inserts (empty row list) without
        // TOP, and only when the option is not INTO or the statement is in a procedure body. It
        // widens the gap after the keyword from one space to two.
        bool useComfortableInsert = spec.TopRowFilter == null && isEmptyValues && (insOption != InsertOption.Into || ctx.InProcedureBody);

        // Inline " (a, b)" column list, used by OVER and the keyword-less form; it is empty when
        // no columns are listed.
        string columnsPart = spec.Columns.Count > 0 ? " (" + string.Join(", ", spec.Columns.Select(c => FormatterHelper.ExtractNodeText(c))) + ")" : "";
        if (insOption == InsertOption.Into)
        {
            string newlineSuffix = useComfortableInsert ? "  " : " ";
            sb.AppendLine(newlineSuffix + Style.ApplyKeywordCase("INTO") + " " + targetText);
            if (spec.Columns.Count > 0)
            {
                // With INTO, the column list gets its own line, seven columns past baseIndent, or
                // nine when the SELECT source has ORDER BY or GROUP BY; e.g. baseIndent 4 with
                // GROUP BY gives 13.
                int colIndent = (hasOrderByClause || hasGroupByClause) ? baseIndent + 9 : baseIndent + 7;
                sb.AppendLine(FormatterHelper.Indent(colIndent) + "(" + string.Join(", ", spec.Columns.Select(c => FormatterHelper.ExtractNodeText(c))) + ")");
            }
        }
        else if (insOption == InsertOption.Over)
        {
            string suffix = useComfortableInsert ? "  " : " ";
            sb.AppendLine(suffix + Style.ApplyKeywordCase("OVER") + " " + targetText + columnsPart);
        }
        else
        {
            // Neither INTO nor OVER: the target follows INSERT with no keyword between them.
            string suffix = useComfortableInsert ? "  " : " ";
            sb.AppendLine(suffix + targetText + columnsPart);
        }

        // With the INTO option, OUTPUT ... INTO is split so that INTO sits on its own line at
        // baseIndent + 7; otherwise both parts share one line.
        if (spec.OutputIntoClause != null)
        {
            string outputCols = string.Join(", ", spec.OutputIntoClause.SelectColumns.Select(c => FormatterHelper.ExtractNodeText(c, Style)));
            string intoTable = FormatterHelper.ExtractNodeText(spec.OutputIntoClause.IntoTable);
            // The null-conditional makes the comparison false for a null list, so no column list
            // is added in that case.
            if (spec.OutputIntoClause.IntoTableColumns?.Count > 0)
            {
                intoTable += " (" + string.Join(", ", spec.OutputIntoClause.IntoTableColumns.Select(c => FormatterHelper.ExtractNodeText(c))) + ")";
            }

            if (insOption == InsertOption.Into)
            {
                sb.AppendLine(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("OUTPUT") + " " + outputCols);
                sb.AppendLine(FormatterHelper.Indent(baseIndent + 7) + Style.ApplyKeywordCase("INTO") + " " + intoTable);
            }
            else
            {
                sb.AppendLine(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("OUTPUT") + " " + outputCols + " " + Style.ApplyKeywordCase("INTO") + " " + intoTable);
            }
        }
        // A plain OUTPUT clause uses the same one- or two-space gap as the other keywords.
        if (spec.OutputClause != null)
        {
            string suffix = useComfortableInsert ? "  " : " ";
            string regularOutputCols = string.Join(", ", spec.OutputClause.SelectColumns.Select(c => FormatterHelper.ExtractNodeText(c, Style)));
            sb.AppendLine(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("OUTPUT") + suffix + regularOutputCols);
        }

        if (spec.InsertSource is SelectInsertSource selectSrc)
        {
            // NoSemicolon keeps the nested SELECT from ending itself with ';', so that the
            // statement's own semicolon comes once, after any OPTION clause.
            FormatContext insertSelectCtx = ctx.NoSemicolon();
            bool useComfortableLayout = false;
            string selectText = FormatQueryExpressionForInsert(selectSrc.Select, insertSelectCtx, useComfortableLayout);
            // Re-padding runs only when the source contains a CASE and the rendered SELECT
            // continues a CASE END with "+".
            if (containsCaseInInsertSource && selectText.Contains("END +", StringComparison.OrdinalIgnoreCase))
            {
                selectText = ApplyLegacyCaseLinePadding(selectText);
            }

            sb.Append(selectText);
        }
        else if (spec.InsertSource is ValuesInsertSource valuesSrc)
        {
            // An empty row list is written as DEFAULT VALUES.
            if (valuesSrc.RowValues.Count == 0)
            {
                sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("DEFAULT VALUES"));
            }
            else
            {
                bool hasMultiLineRow = valuesSrc.RowValues.Any(r => r.ColumnValues.Any(v => FormatterHelper.ContainsCaseExpression(v)));
                // A single row with no CASE value stays on one line; multiple rows, or any CASE
                // value, go to EmitValuesSource.
                if (!hasMultiLineRow && valuesSrc.RowValues.Count == 1)
                {
                    var vals = valuesSrc.RowValues[0].ColumnValues.Select(v => ExpressionFormatter.FormatExpression(v, ctx.WithInline(isInline: true)));
                    sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("VALUES") + " (" + string.Join(", ", vals) + ")");
                }
                else
                {
                    sb.Append(EmitValuesSource(valuesSrc, ctx));
                }
            }
        }
        else if (spec.InsertSource is ExecuteInsertSource execSrc)
        {
            string execText = FormatterHelper.ExtractNodeText(execSrc).Trim();
            // A leading EXEC or EXECUTE is removed, so the keyword is written exactly once, as
            // EXECUTE in the style's case.
            execText = FormatterHelper.StripLeadingKeyword(execText, "EXEC", "EXECUTE");
            sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("EXECUTE") + " " + execText);
        }
        else if (spec.InsertSource != null)
        {
            // Any other source kind is rendered by the fallback, again without its own semicolon.
            sb.Append(Fallback.Format(spec.InsertSource, ctx.NoSemicolon()));
        }

        // OPTION starts a new line, and each hint is formatted by QuerySpecFormatter and joined
        // with commas inside one pair of parentheses.
        if (ins.OptimizerHints != null && ins.OptimizerHints.Count > 0)
        {
            sb.AppendLine();
            string suffix = useComfortableInsert ? "  " : " ";
            sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("OPTION") + suffix + "(");
            sb.Append(string.Join(", ", ins.OptimizerHints.Select(h => QuerySpecFormatter.FormatOptimizerHint(h))));
            sb.Append(")");
        }

        if (ctx.AddSemicolon)
        {
            sb.Append(';');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses one of two layouts. Without CASE values, each row is a one-line tuple, and rows after
    /// the first start a new line with a leading comma at baseIndent + 7. With any CASE value, rows
    /// end with a trailing comma, and each cell is formatted at the column where it begins, so
    /// multi-line CASE text lines up under its start.
    /// </summary>
    protected override string EmitValuesSource(ValuesInsertSource values, FormatContext ctx)
    {
        var sb = new StringBuilder();
        int baseIndent = ctx.Indent;
        bool hasCaseValue = values.RowValues.Any(row => row.ColumnValues.Any(v => FormatterHelper.ContainsCaseExpression(v)));
        if (!hasCaseValue)
        {
            sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("VALUES") + " ");
            for (int i = 0; i < values.RowValues.Count; i++)
            {
                if (i > 0)
                {
                    sb.AppendLine();
                    sb.Append(FormatterHelper.Indent(baseIndent + 7) + ",");
                }

                var cells = values.RowValues[i].ColumnValues.Select(v => ExpressionFormatter.FormatExpression(v, ctx.WithInline(isInline: true)));
                sb.Append("(" + string.Join(", ", cells) + ")");
            }

            return sb.ToString();
        }

        // Column where the row tuples start, just past "VALUES " (seven characters) from
        // baseIndent.
        int cte = baseIndent + 7;
        sb.Append(FormatterHelper.Indent(baseIndent) + Style.ApplyKeywordCase("VALUES") + " ");
        for (int rowIndex = 0; rowIndex < values.RowValues.Count; rowIndex++)
        {
            if (rowIndex > 0)
            {
                sb.AppendLine(",");
                sb.Append(FormatterHelper.Indent(cte));
            }

            var row = values.RowValues[rowIndex];
            sb.Append("(");
            // Distance from cte to the next cell: 1 for "(", plus 2 for each ", ". E.g. the first
            // cell "10" starts at cte + 1; afterwards the offset is 3, then 5 after ", ", so the
            // second cell starts at cte + 5.
            int rowOffset = 1;
            for (int i = 0; i < row.ColumnValues.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                    rowOffset += 2;
                }

                var expr = row.ColumnValues[i];
                int itemIndent = cte + rowOffset;
                string formatted = ExpressionFormatter.FormatExpression(expr, ctx.AtIndent(itemIndent).WithInline(isInline: true));
                sb.Append(formatted);
                // After a multi-line cell, the offset is recomputed as the last line's length
                // minus cte, clamped at zero. This works because that line carries its own indent
                // from column zero. A single-line cell just adds its length.
                string lastForFormatted = (formatted.SplitLines().LastOrDefault() ?? formatted);
                rowOffset = (formatted.Contains('\n') || formatted.Contains('\r'))
                    ? Math.Max(0, lastForFormatted.Length - cte)
                    : rowOffset + formatted.Length;
            }

            sb.Append(")");
        }

        return sb.ToString();
    }

    /// <summary>
    /// When XML namespaces or a change tracking context are present, the whole WITH clause is
    /// copied as source text. Otherwise each CTE is written as "name (cols) AS", followed by its
    /// body in parentheses one IndentSize deeper without a semicolon. Each CTE after the first is
    /// preceded by a comma and a new line.
    /// </summary>
    private string FormatCtesForInsert(WithCtesAndXmlNamespaces ctes, FormatContext ctx)
    {
        if (ctes.XmlNamespaces != null || ctes.ChangeTrackingContext != null)
        {
            return FormatterHelper.Indent(ctx.Indent) + FormatterHelper.ExtractNodeText(ctes, Style);
        }

        var sb = new StringBuilder();
        sb.Append(FormatterHelper.Indent(ctx.Indent) + FormatterHelper.CteKeyword(Style, ctx));
        for (int i = 0; i < ctes.CommonTableExpressions.Count; i++)
        {
            var cte = ctes.CommonTableExpressions[i];
            if (i > 0)
            {
                sb.Append(',');
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(ctx.Indent));
            }

            sb.Append(FormatterHelper.FormatIdentifier(cte.ExpressionName));
            if (cte.Columns.Count > 0)
            {
                sb.Append(" (");
                sb.Append(string.Join(", ", cte.Columns.Select(c => FormatterHelper.FormatIdentifier(c))));
                sb.Append(')');
            }

            sb.AppendLine(" " + Style.ApplyKeywordCase("AS"));
            sb.AppendLine(FormatterHelper.Indent(ctx.Indent) + "(");
            var innerCtx = ctx with { Indent = ctx.Indent + ctx.IndentSize, AddSemicolon = false };
            sb.AppendLine(FormatQueryExpressionForInsert(cte.QueryExpression, innerCtx, useComfortableLayout: false));
            sb.Append(FormatterHelper.Indent(ctx.Indent) + ")");
        }

        return sb.ToString();
    }

    private string FormatQueryExpressionForInsert(QueryExpression queryExpression, FormatContext ctx, bool useComfortableLayout)
    {
        // Query specifications, binary queries and parenthesized queries go to the matching method
        // of the chosen formatter; any other query node goes to the dispatcher.
        var formatter = useComfortableLayout ? _comfortableQuerySpecFormatter : QuerySpecFormatter;
        string result = queryExpression switch
        {
            QuerySpecification qs => formatter.FormatQuerySpec(qs, ctx),
            BinaryQueryExpression bqe => formatter.FormatBinaryQuery(bqe, ctx),
            QueryParenthesisExpression pqe => formatter.FormatQueryParenthesis(pqe, ctx),
            _ => Dispatcher.FormatNode(queryExpression, ctx)
        };
        return result;
    }

    /// <summary>
    /// Strips trailing whitespace from every line, then adds back a single space only on lines
    /// recognized as CASE parts. Lines are rejoined with Environment.NewLine, so the input's line
    /// endings are replaced by the platform's.
    /// </summary>
    private static string ApplyLegacyCaseLinePadding(string text)
    {
        var lines = text.SplitLines();
        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimEnd();
            if (IsCaseExpressionLine(trimmed))
            {
                lines[i] = trimmed + " ";
            }
            else
            {
                lines[i] = trimmed;
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Expects a line already trimmed at the end. A CASE line matches when it holds CASE with at
    /// most one more character. A WHEN line matches when it also contains THEN, an ELSE line when
    /// ELSE is followed by a space or tab, and an END line when END is followed, after spaces, by
    /// "+".
    /// </summary>
    private static bool IsCaseExpressionLine(string line)
    {
        string content = line.TrimStart();
        if (content.StartsWith("CASE", StringComparison.OrdinalIgnoreCase) && content.Length <= 5)
        {
            return true;
        }

        if (content.StartsWith("WHEN ", StringComparison.OrdinalIgnoreCase) && content.Contains(" THEN ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (content.StartsWith("ELSE ", StringComparison.OrdinalIgnoreCase) || content.StartsWith("ELSE\t", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // StartsWith("END") guarantees at least three characters, so Substring(3) cannot fail.
        if (content.StartsWith("END", StringComparison.OrdinalIgnoreCase) && content.Substring(3).TrimStart().StartsWith('+'))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// For VALUES, any cell in any row containing CASE counts; for SELECT, the whole query
    /// expression is searched; every other source kind yields false.
    /// </summary>
    private static bool ContainsCaseInInsertSource(InsertSource source)
    {
        return source switch
        {
            ValuesInsertSource valuesSource => valuesSource.RowValues.Any(r => r.ColumnValues.Any(v => FormatterHelper.ContainsCaseExpression(v))),
            SelectInsertSource selectSource => FormatterHelper.ContainsCaseExpression(selectSource.Select),
            _ => false
        };
    }

    /// <summary>
    /// True only for a scalar select element whose expression contains CASE; other element kinds,
    /// such as star columns, give false.
    /// </summary>
    private static bool ContainsCaseInSelectElement(SelectElement element)
    {
        return element is SelectScalarExpression scalarExpression && FormatterHelper.ContainsCaseExpression(scalarExpression.Expression);
    }
}
