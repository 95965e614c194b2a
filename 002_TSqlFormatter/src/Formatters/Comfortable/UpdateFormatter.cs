/*
 * Formats a parsed T-SQL UPDATE statement as text in the comfortable layout. FormatUpdate first
 * checks the SET list: any compound assignment (such as `+=`) sends the whole statement to the
 * ScriptDom script generator. Otherwise it builds the text by hand in this order: CTEs, UPDATE
 * with TOP and target, the SET list, OUTPUT INTO, OUTPUT, FROM, WHERE, OPTION hints and the
 * semicolon. Clause keywords go at the context indent and clause bodies one IndentSize deeper.
 * Nested queries go back through the dispatcher with a deeper indent and the semicolon turned off,
 * and expressions go to the expression and CASE formatters.
 */
using System;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

internal sealed class UpdateFormatter : IComfortableUpdateFormatter
{
    public UpdateFormatter(SqlNodeFormatter dispatcher, StyleBase style, FromClauseFormatter fromFormatter, ExpressionFormatter expressionFormatter, CaseFormatter caseFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _fromFormatter = fromFormatter;
        _expressionFormatter = expressionFormatter;
        _caseFormatter = caseFormatter;
    }

    /// <summary>
    /// Returns the statement with no trailing newline. Each clause after SET starts with its own
    /// AppendLine, so none of the helper methods may end their output with a newline.
    /// </summary>
    public string FormatUpdate(UpdateStatement stmt, FormatContext ctx)
    {
        // This check must run first because the manual path always writes ` = ` between target and
        // value. Without it, `SET x += 1` would come out as `SET x = 1`.
        if (HasCompoundAssignment(stmt.UpdateSpecification.SetClauses))
            return FormatCompoundAssignmentUpdate(stmt, ctx);

        var sb = new System.Text.StringBuilder();
        var bodyCol = ctx.Indent;
        // With Indent 4 and IndentSize 4, UPDATE, SET, FROM and WHERE start at column 4 and their
        // bodies at column 8.
        var bodyIndent = bodyCol + ctx.IndentSize;

        var updateSpec = stmt.UpdateSpecification;
        if (stmt.WithCtesAndXmlNamespaces != null)
        {
            sb.Append(FormatCtes(stmt.WithCtesAndXmlNamespaces, ctx));
            sb.AppendLine();
        }
        sb.Append(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("UPDATE"));

        if (updateSpec.TopRowFilter is not null)
        {
            sb.Append(" " + _style.ApplyKeywordCase("TOP") + " ");
            // The TOP expression is copied from its source text rather than re-formatted; only its
            // whitespace is passed through NormalizeInlineWhitespace and trimmed.
            sb.Append(FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(updateSpec.TopRowFilter.Expression)).Trim());
            if (updateSpec.TopRowFilter.Percent)
                sb.Append(" " + _style.ApplyKeywordCase("PERCENT"));
        }

        // Target table — preserve alias and table hints from original text
        if (updateSpec.Target is NamedTableReference named)
        {
            var tableText = FormatterHelper.ExtractNodeText(named.SchemaObject).Trim();
            // When an alias exists, the alias and not the table name is what gets written after
            // UPDATE.
            var alias = named.Alias?.Value ?? tableText;
            var hints = FormatterHelper.FormatTableHints(named.TableHints, _style);
            // True only for a bare name with no alias: `Orders` qualifies, `dbo.Orders` and
            // `[Orders]` do not.
            bool simpleTarget = !tableText.Contains('.') && !tableText.Contains('[') && !tableText.Contains(']') && named.Alias is null;
            // `&&` binds tighter than `||`, so this reads as (FROM present, no CTE, aliased) or
            // simpleTarget. Either case keeps the target on the UPDATE line; anything else puts it
            // on its own line at the body indent.
            if (updateSpec.FromClause is not null && stmt.WithCtesAndXmlNamespaces is null && named.Alias is not null || simpleTarget)
            {
                // h-align: table on the same line as UPDATE
                sb.Append(" " + alias + hints);
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine(FormatterHelper.Indent(bodyIndent) + alias + hints);
            }
        }
        else if (updateSpec.Target is not null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(bodyIndent) + FormatterHelper.ExtractNodeText(updateSpec.Target, _style).Trim());
        }
        else
        {
            sb.AppendLine();
        }
        sb.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("SET"));
        sb.Append(FormatSetClauses(updateSpec.SetClauses, bodyIndent, ctx));

        if (updateSpec.OutputIntoClause is not null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("OUTPUT"));
            sb.Append(FormatOutputColumns(updateSpec.OutputIntoClause.SelectColumns, bodyIndent));
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("INTO"));
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(bodyIndent) + FormatterHelper.ExtractNodeText(updateSpec.OutputIntoClause.IntoTable));

            if (updateSpec.OutputIntoClause.IntoTableColumns?.Count > 0)
                sb.Append(" (" + string.Join(", ", updateSpec.OutputIntoClause.IntoTableColumns.Select(c => FormatterHelper.ExtractNodeText(c))) + ")");
        }
        if (updateSpec.OutputClause is not null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("OUTPUT"));
            sb.Append(FormatOutputColumns(updateSpec.OutputClause.SelectColumns, bodyIndent));
        }

        if (updateSpec.FromClause is not null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("FROM"));
            sb.Append(FormatterHelper.Indent(bodyIndent));
            // The leading indent is written here because the FROM formatter receives the body
            // column both as a parameter and as the context indent.
            sb.Append(_fromFormatter.FormatFromClause(updateSpec.FromClause, bodyIndent, ctx.AtIndent(bodyIndent)));
        }

        if (updateSpec.WhereClause is not null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("WHERE"));
            sb.Append(FormatterHelper.Indent(bodyIndent));
            // FormatWhereCursor is tried first. A null result falls back to inline expression
            // formatting with SplitBooleanBinary set.
            sb.Append(FormatterHelper.FormatWhereCursor(updateSpec.WhereClause, _style)
                ?? _expressionFormatter.FormatExpression(updateSpec.WhereClause.SearchCondition, ctx.AtIndent(bodyIndent).WithInline() with { SplitBooleanBinary = true }));
        }

        sb.Append(FormatterHelper.FormatStatementOptionClause(stmt.OptimizerHints, bodyCol, _style, _dispatcher.FormatOptimizerHint));
        if (ctx.AddSemicolon) sb.Append(';');
        return sb.ToString();
    }

    private readonly SqlNodeFormatter _dispatcher;
    private readonly StyleBase _style;
    private readonly FromClauseFormatter _fromFormatter;
    private readonly ExpressionFormatter _expressionFormatter;
    private readonly CaseFormatter _caseFormatter;

    private static string FormatSetClauseTarget(AssignmentSetClause asc)
    {
        if (asc.Column is null)
            return asc.Variable?.Name ?? string.Empty;
        var colText = FormatterHelper.ExtractNodeText(asc.Column);
        if (asc.Variable is null) return colText;
        // Compound form — emit `@variable = column`.
        return asc.Variable.Name + " = " + colText;
    }

    private string FormatSetClauses(System.Collections.Generic.IList<SetClause> setClauses, int bodyCol, FormatContext ctx)
    {
        // Target is the text used to measure alignment width. Asc holds assignments, and RawText
        // holds function-call clauses, which are written as-is. Any other SetClause kind is
        // dropped.
        var tagged = new System.Collections.Generic.List<(string Target, AssignmentSetClause? Asc, string? RawText)>();
        foreach (var sc in setClauses)
        {
            if (sc is AssignmentSetClause asc)
                tagged.Add((FormatSetClauseTarget(asc), asc, null));
            else if (sc is FunctionCallSetClause)
            {
                var raw = FormatterHelper.ExtractNodeText(sc, _style);
                tagged.Add((raw, null, raw));
            }
        }

        var sb = new System.Text.StringBuilder();
        // Raw function-call text also counts toward these widths. Example: targets `Id` (2) and
        // `CustomerName` (12) differ by 10, so they are aligned and `Id` is padded to 12. `Id`
        // with a 19-character target differs by 17 and is left unpadded.
        var maxColLen = tagged.Count > 0 ? tagged.Max(static a => a.Target.Length) : 0;
        var minColLen = tagged.Count > 0 ? tagged.Min(static a => a.Target.Length) : 0;
        // Only align `=` signs when column lengths are close.
        var align = tagged.Count > 1 && (maxColLen - minColLen) <= 10;
        for (var i = 0; i < tagged.Count; i++)
        {
            if (tagged[i].Asc is null && tagged[i].RawText is not null)
                sb.Append(FormatterHelper.Indent(bodyCol) + tagged[i].RawText);
            else
            {
                var targetText = align ? tagged[i].Target.PadRight(maxColLen) : tagged[i].Target;
                // Example: bodyCol 8 and a padded target of 12 put the value at column 8 + 12 + 3
                // = 23. Multi-line values indent from this column.
                var valueCol = bodyCol + targetText.Length + 3; // " = "
                // RawText is always null for assignments, so this always reaches FormatSetValue.
                var valueText = tagged[i].RawText ?? FormatSetValue(tagged[i].Asc!, valueCol, ctx, bodyCol);
                sb.Append(FormatterHelper.Indent(bodyCol) + targetText + " = " + valueText);
            }
            // Commas end every item except the last, and the list ends without a newline.
            if (i < tagged.Count - 1)
                sb.AppendLine(",");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cases are checked in order. A whole subquery comes first, then any expression containing a
    /// subquery. A binary expression containing CASE is indented from bodyCol, not valueCol. Bare
    /// CASE expressions indent from the value column, and everything else is formatted inline.
    /// </summary>
    private string FormatSetValue(AssignmentSetClause asc, int valueCol, FormatContext ctx, int bodyCol)
    {
        if (asc.NewValue is ScalarSubquery subquery)
        {
            // With valueCol 23 and IndentSize 4, the subquery body starts at column 27 and its
            // closing parenthesis sits at column 23.
            var subqueryCtx = ctx with { Indent = valueCol + ctx.IndentSize, AddSemicolon = false };
            var formatted = _dispatcher.FormatNode(subquery.QueryExpression, subqueryCtx);
            return "(" + Environment.NewLine + formatted + Environment.NewLine + FormatterHelper.Indent(valueCol) + ")";
        }

        if (FormatterHelper.ContainsScalarSubquery(asc.NewValue))
            return FormatExpressionWithSubquery(asc.NewValue, ctx, valueCol);

        if (asc.NewValue is BinaryExpression be && ContainsCase(be))
            return _expressionFormatter.FormatExpression(be, ctx.AtIndent(bodyCol).WithInline());

        if (asc.NewValue is SearchedCaseExpression searched)
            return _caseFormatter.FormatSearchedCase(searched, ctx.AtIndent(valueCol));

        if (asc.NewValue is SimpleCaseExpression simple)
            return _caseFormatter.FormatSimpleCase(simple, ctx.AtIndent(valueCol));

        return _expressionFormatter.FormatExpression(asc.NewValue, ctx.AtIndent(valueCol).WithInline());
    }

    /// <summary>
    /// Walks parentheses and the left side of binary operators recursively, so a subquery anywhere
    /// on that path gets its own indented block. Right operands and leaves go to the expression
    /// formatter inline.
    /// </summary>
    private string FormatExpressionWithSubquery(ScalarExpression expr, FormatContext ctx, int valueCol)
    {
        if (expr is ParenthesisExpression paren)
        {
            // Parenthesised content moves one IndentSize deeper, and each parenthesis sits on its
            // own line.
            var innerIndent = valueCol + ctx.IndentSize;
            var innerText = FormatExpressionWithSubquery(paren.Expression, ctx, innerIndent);
            return "(" + Environment.NewLine + FormatterHelper.Indent(innerIndent) + innerText + Environment.NewLine + FormatterHelper.Indent(valueCol) + ")";
        }

        if (expr is BinaryExpression binary)
        {
            var op = FormatterHelper.BinaryOperatorText(binary.BinaryExpressionType);
            // An operator with no known text makes the whole binary expression fall back to its
            // source text.
            if (op is null)
                return FormatterHelper.ExtractNodeText(binary, _style);

            var leftText = FormatExpressionWithSubquery(binary.FirstExpression, ctx, valueCol);
            // If the left side spans lines, its last line already includes its indentation, so
            // that line's length is the current column. Otherwise the column is valueCol plus the
            // left text length.
            var lastNl = leftText.LastIndexOf('\n');
            // Example: valueCol 10, left `a` and op `+` give 10 + 1 + 1 + 2 = 14, exactly where
            // `b` lands in `a + b`.
            var rhsCol = (lastNl >= 0 ? leftText.Length - lastNl - 1 : valueCol + leftText.Length) + op.Length + 2; // + " " + op + " "
            var rightText = _expressionFormatter.FormatExpression(binary.SecondExpression, ctx.AtIndent(rhsCol).WithInline());
            return leftText + " " + op + " " + rightText;
        }

        if (expr is ScalarSubquery subquery)
        {
            var innerIndent = valueCol + ctx.IndentSize;
            var innerCtx = ctx with { Indent = innerIndent, AddSemicolon = false };
            var formatted = _dispatcher.FormatNode(subquery.QueryExpression, innerCtx);
            return "(" + Environment.NewLine + formatted + Environment.NewLine + FormatterHelper.Indent(valueCol) + ")";
        }

        return _expressionFormatter.FormatExpression(expr, ctx.AtIndent(valueCol).WithInline());
    }

    private static bool ContainsCase(TSqlFragment fragment) => FormatterHelper.ContainsCaseExpression(fragment);

    /// <summary>
    /// Writes each output column from its source text at bodyCol, one per line with commas between,
    /// and no trailing newline.
    /// </summary>
    private string FormatOutputColumns(System.Collections.Generic.IList<SelectElement> columns, int bodyCol)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < columns.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
                sb.AppendLine();
            }
            sb.Append(FormatterHelper.Indent(bodyCol) + FormatterHelper.ExtractNodeText(columns[i]));
        }
        return sb.ToString();
    }

    private string FormatCtes(WithCtesAndXmlNamespaces ctes, FormatContext ctx)
    {
        // Clauses with XML namespaces or a change-tracking context are copied verbatim at the
        // context indent.
        if (ctes.XmlNamespaces is not null || ctes.ChangeTrackingContext is not null)
            return FormatterHelper.Indent(ctx.Indent) + FormatterHelper.ExtractNodeText(ctes, _style);

        var bodyCol = ctx.Indent;
        var sb = new System.Text.StringBuilder();
        sb.Append(FormatterHelper.Indent(bodyCol) + FormatterHelper.CteKeyword(_style, ctx));
        for (var i = 0; i < ctes.CommonTableExpressions.Count; i++)
        {
            var cte = ctes.CommonTableExpressions[i];
            // Every CTE after the first begins with a comma and a new line at the keyword column.
            if (i > 0)
            {
                sb.Append(',');
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(bodyCol));
            }
            sb.Append(FormatterHelper.FormatIdentifier(cte.ExpressionName));
            if (cte.Columns.Count > 0)
            {
                sb.Append(" (");
                sb.Append(string.Join(", ", cte.Columns.Select(static c => FormatterHelper.FormatIdentifier(c))));
                sb.Append(')');
            }
            sb.AppendLine(" " + _style.ApplyKeywordCase("AS"));
            sb.AppendLine(FormatterHelper.Indent(bodyCol) + "(");
            // The CTE query indents one step inside the parentheses and gets no semicolon.
            var childCtx = ctx with { Indent = bodyCol + ctx.IndentSize, AddSemicolon = false };
            // AppendLine here puts the closing parenthesis on its own line.
            sb.AppendLine(_dispatcher.FormatNode(cte.QueryExpression, childCtx));
            sb.Append(FormatterHelper.Indent(bodyCol) + ")");
        }
        // No trailing newline is added; FormatUpdate appends it after the CTE block.
        return sb.ToString();
    }

    /// <summary>
    /// Returns true as soon as any assignment uses something other than plain `=`. An empty list or
    /// a list of function-call clauses returns false.
    /// </summary>
    private static bool HasCompoundAssignment(System.Collections.Generic.IList<SetClause> setClauses)
    {
        foreach (var sc in setClauses)
        {
            if (sc is AssignmentSetClause asc && asc.AssignmentKind != AssignmentKind.Equals)
                return true;
        }
        return false;
    }

    private string FormatCompoundAssignmentUpdate(UpdateStatement stmt, FormatContext ctx)
    {
        // The generator takes keyword casing and indent size from the style. Semicolons are turned
        // off so that the context alone decides whether one is added below.
        new Sql180ScriptGenerator(new SqlScriptGeneratorOptions
        {
            KeywordCasing = _style.KeywordCasing,
            IndentationSize = _style.IndentSize,
            AlignClauseBodies = true,
            AlignSetClauseItem = true,
            MultilineSetClauseItems = true,
            IncludeSemicolons = false,
            NewLineBeforeFromClause = true,
            NewLineBeforeWhereClause = true,
        }).GenerateScript(stmt, out var body);

        // Trimming removes the generator's surrounding whitespace before Reindent shifts the text
        // to the context indent.
        var result = FormatterHelper.Reindent(body.Trim(), ctx.Indent);
        // The EndsWith check keeps a semicolon from being doubled when the generated text already
        // ends with one.
        if (ctx.AddSemicolon && !result.TrimEnd().EndsWith(';'))
            result += ";";
        return result;
    }
}
