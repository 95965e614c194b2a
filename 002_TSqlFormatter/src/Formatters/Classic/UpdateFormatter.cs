using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Formatters;
using DaldaTia.Utilities.TSqlFormatter.Formatters.Classic;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Classic;

/// <summary>
/// Formats UPDATE and MERGE statements.
/// Depends on QuerySpecFormatter, ExpressionFormatter, CaseFormatter and FromClauseFormatter via constructor injection.
/// </summary>
internal sealed class UpdateFormatter : IClassicUpdateFormatter
{
    // ── Dependencies ──────────────────────────────────────────────────────────

    private SqlNodeFormatter _dispatcher;
    private StyleBase _style;
    private DaldaTia.Utilities.TSqlFormatter.Formatters.QuerySpecFormatter _querySpecFormatter;
    private ExpressionFormatter _expressionFormatter;
    private DaldaTia.Utilities.TSqlFormatter.Formatters.CaseFormatter _caseFormatter;
    private FromClauseFormatter _fromFormatter;

    /// <summary>
    /// Clause header width used for right-aligned padding (UPDATE=7, SET=3).
    /// </summary>
    private const int ClauseWidth = 7;

    /// <param name="dispatcher">Main dispatcher for delegating sub-node formatting.</param>
    /// <param name="style">Active style for keyword casing and clause alignment.</param>
    /// <param name="querySpecFormatter">Used to format CTEs and optimizer hints.</param>
    /// <param name="expressionFormatter">Used to format SET values and WHERE conditions.</param>
    /// <param name="caseFormatter">Used to format CASE expressions inside SET and INSERT values.</param>
    /// <param name="fromFormatter">Used to format FROM clause of UPDATE.</param>
    public UpdateFormatter(
        SqlNodeFormatter dispatcher,
        StyleBase style,
        DaldaTia.Utilities.TSqlFormatter.Formatters.QuerySpecFormatter querySpecFormatter,
        ExpressionFormatter expressionFormatter,
        DaldaTia.Utilities.TSqlFormatter.Formatters.CaseFormatter caseFormatter,
        FromClauseFormatter fromFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _querySpecFormatter = querySpecFormatter;
        _expressionFormatter = expressionFormatter;
        _caseFormatter = caseFormatter;
        _fromFormatter = fromFormatter;
    }

    // ── UPDATE ───────────────────────────────────────────────────────────────

    public string FormatUpdateStatement(UpdateStatement node, FormatContext ctx)
    {
        // UPDATE clauses are written in T-SQL order: CTEs, UPDATE target, SET, OUTPUT INTO,
        // OUTPUT, FROM, WHERE, OPTION.
        var sb = new StringBuilder();
        var indent = ctx.Indent;

        // Body column = fixed position after "       "
        // UPDATE is 6 chars, padded to 7 — body always starts at col 7
        var bodyCol = indent + ClauseWidth;  // indent + 7

        var specification = node.UpdateSpecification;

        // WITH CTEs preamble
        if (node.WithCtesAndXmlNamespaces is not null)
        {
            // The CTE preamble never carries a semicolon, since the statement continues after it.
            sb.Append(_querySpecFormatter.FormatCtes(node.WithCtesAndXmlNamespaces, ctx.NoSemicolon()));
            sb.AppendLine();
        }

        // UPDATE [TOP (expr)] mytable  /  WITH (HOLDLOCK) AS t
        sb.Append(FormatterHelper.Indent(indent));
        sb.Append(_style.PadClause(_style.ApplyKeywordCase("UPDATE"), ClauseWidth));

        if (specification.TopRowFilter is not null)
        {
            sb.Append(_style.ApplyKeywordCase("TOP"));
            sb.Append(" (");
            // As in DELETE, the extracted TOP text is expected to carry its own parentheses; the
            // slice removes them before one pair is written.
            sb.Append(FormatterHelper.NormalizeInlineWhitespace(
                FormatterHelper.ExtractNodeText(specification.TopRowFilter.Expression)).Trim()[1..^1]);
            sb.Append(')');
            if (specification.TopRowFilter.Percent)
                sb.Append(" " + _style.ApplyKeywordCase("PERCENT"));
            // When TOP fills the UPDATE line, the target moves to the next line at bodyCol.
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(bodyCol));
        }

        // target table — simple alias if FROM present, full name if no FROM
        if (specification.Target is NamedTableReference target)
        {
            var schemaText = FormatterHelper.ExtractNodeText(target.SchemaObject);
            var alias = target.Alias?.Value;
            var hintsText = FormatterHelper.FormatTableHints(target.TableHints, _style);

            // With a FROM clause, the target is written by alias, or by its bare name when that is
            // unqualified and unbracketed; e.g. "UPDATE t ... FROM dbo.T t". Without FROM, the
            // full name is always used.
            if (specification.FromClause is not null && (alias is not null || IsSimpleAlias(schemaText)))
                sb.Append((alias ?? schemaText) + hintsText);
            else
                sb.Append(schemaText + hintsText);
        }
        else if (specification.Target is not null)  // custom base table (FromTableReference via T-SQL override)
        {
            // Any other target kind is copied as written, with keywords recased.
            sb.Append(FormatterHelper.ExtractNodeText(specification.Target, _style));
        }

        // SET col = expr, col = expr
        // Expression-block clauses (SET/WHERE/HAVING) align content at bodyCol.
        sb.AppendLine();
        sb.Append(FormatterHelper.Indent(indent));
        sb.Append(_style.PadClause(_style.ApplyKeywordCase("SET"), ClauseWidth));
        // The first assignment follows SET on the same line; later ones start at bodyCol.
        sb.Append(FormatSetClauses(specification.SetClauses, bodyCol, ctx));

        // OUTPUT ... INTO target (col1, col2)
        if (specification.OutputIntoClause is not null)
        {
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(indent));
            sb.Append(_style.PadClause(_style.ApplyKeywordCase("OUTPUT"), ClauseWidth));
            sb.Append(FormatOutputColumns(specification.OutputIntoClause.SelectColumns, bodyCol, ctx));
            sb.Append(" " + _style.ApplyKeywordCase("INTO") + " ");
            sb.Append(FormatterHelper.ExtractNodeText(specification.OutputIntoClause.IntoTable));
            if (specification.OutputIntoClause.IntoTableColumns?.Count > 0)
                sb.Append(" (" + string.Join(", ", specification.OutputIntoClause.IntoTableColumns.Select(c =>
                    FormatterHelper.ExtractNodeText(c))) + ")");
        }

        // OUTPUT inserted.col, deleted.col
        if (specification.OutputClause is not null)
        {
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(indent));
            sb.Append(_style.PadClause(_style.ApplyKeywordCase("OUTPUT"), ClauseWidth));
            sb.Append(FormatOutputColumns(specification.OutputClause.SelectColumns, bodyCol, ctx));
        }

        // FROM ...
        if (specification.FromClause is not null)
        {
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(indent));
            sb.Append(_style.PadClause(_style.ApplyKeywordCase("FROM"), ClauseWidth));
            sb.Append(_fromFormatter.FormatFromClause(specification.FromClause, bodyCol, ctx.AtIndent(bodyCol)));
        }

        // WHERE (search condition or CURRENT OF cursor)
        if (specification.WhereClause is not null)
        {
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(indent));
            sb.Append(_style.PadClause(_style.ApplyKeywordCase("WHERE"), ClauseWidth));
            // UPDATE also splits parenthesized OR groups in WHERE, which DELETE does not.
            sb.Append(FormatterHelper.FormatWhereCursor(specification.WhereClause, _style)
                ?? _expressionFormatter.FormatExpression(specification.WhereClause.SearchCondition,
                    ctx.AtIndent(bodyCol) with { SplitBooleanBinary = true, SplitParenthesizedOr = true, IsInline = false }));
        }

        // Statement option hints
        sb.Append(FormatterHelper.FormatStatementOptionClause(node.OptimizerHints, indent, _style, _querySpecFormatter.FormatOptimizerHint));
        if (ctx.AddSemicolon) sb.Append(';');
        return sb.ToString();
    }

    // -- MERGE ---------------------------------------------------------------

    public string FormatMergeStatement(MergeStatement node, FormatContext ctx)
    {
        var sb = new StringBuilder();
        var indent = ctx.Indent;

        var mergeSpec = node.MergeSpecification;

        // WITH CTEs preamble - same as SELECT/INSERT/UPDATE
        if (node.WithCtesAndXmlNamespaces is not null)
        {
            sb.Append(_querySpecFormatter.FormatCtes(node.WithCtesAndXmlNamespaces, ctx.NoSemicolon()));
            sb.AppendLine();
        }

        // MERGE [TOP (expr)] INTO ...
        sb.Append(FormatterHelper.Indent(indent));
        // Unlike UPDATE, MERGE is not padded to ClauseWidth; a single space follows it.
        sb.Append(_style.ApplyKeywordCase("MERGE"));

        // TOP filter
        if (mergeSpec.TopRowFilter is not null)
        {
            sb.Append(" ");
            sb.Append(_style.ApplyKeywordCase("TOP"));
            sb.Append(" (");
            sb.Append(FormatterHelper.NormalizeInlineWhitespace(
                FormatterHelper.ExtractNodeText(mergeSpec.TopRowFilter.Expression)).Trim()[1..^1]);
            sb.Append(')');
            if (mergeSpec.TopRowFilter.Percent)
                sb.Append(" " + _style.ApplyKeywordCase("PERCENT"));
        }

        sb.Append(" " + _style.ApplyKeywordCase("INTO") + " ");

        // target [WITH (HOLDLOCK)] [AS alias] - extracted from token stream
        // Target tokens: from specification.Target.FirstTokenIndex to TableReference.FirstTokenIndex
        {
            // The target text, including hints and any AS alias, is rebuilt from tokens between
            // the target's first token and the source's first token, so it keeps the shape it was
            // written in. Only keywords are recased, and whitespace is normalized afterwards.
            var tokens = mergeSpec.ScriptTokenStream;
            var targetFirst = mergeSpec.Target.FirstTokenIndex;
            var targetLast = mergeSpec.TableReference.FirstTokenIndex;  // exclusive
            var targetSb = new StringBuilder();
            for (var i = targetFirst; i < targetLast; i++)
            {
                var tok = tokens[i];
                // Stop at USING - it has its own handling
                if (tok.Text.Equals("USING", StringComparison.OrdinalIgnoreCase)) break;
                if (FormatterHelper.IsKeywordToken(tok.TokenType))
                    targetSb.Append(_style.ApplyKeywordCase(tok.Text));
                else
                    targetSb.Append(tok.Text);
            }
            sb.Append(FormatterHelper.NormalizeInlineWhitespace(targetSb.ToString().Trim()));
        }

        sb.AppendLine();

        // USING source [alias]  /  USING (SELECT ...) alias
        sb.Append(FormatterHelper.Indent(indent));
        sb.Append(_style.ApplyKeywordCase("USING") + " ");

        if (mergeSpec.TableReference is QueryDerivedTable derived)
        {
            sb.Append(FormatDerivedTableSource(derived, indent, ctx));
        }
        else if (mergeSpec.TableReference is NamedTableReference named)
        {
            sb.Append(FormatterHelper.ExtractNodeText(named.SchemaObject));
            sb.Append(FormatterHelper.FormatTableAliasSuffix(named, _style));
            sb.Append(FormatterHelper.FormatTableHints(named.TableHints, _style));
            // Each USING branch ends with a space, so ON can be appended directly.
            sb.Append(" ");
        }
        else
        {
            sb.Append(FormatterHelper.ExtractNodeText(mergeSpec.TableReference, _style) + " ");
        }

        // ON condition
        var onStr = _style.ApplyKeywordCase("ON") + " ";
        sb.Append(onStr);
        // bodyCol is the column right after "ON " on the current line, measured from the last
        // newline so a multi-line derived source is handled; e.g. a current line of 21 characters
        // gives 21.
        var lastNewline = sb.ToString().LastIndexOf('\n');
        var bodyCol = lastNewline >= 0 ? sb.Length - lastNewline - 1 : sb.Length;
        // The ON condition ends with a newline, so each WHEN clause starts on a fresh line.
        sb.AppendLine(_expressionFormatter.FormatExpression(mergeSpec.SearchCondition,
            ctx.AtIndent(bodyCol) with { SplitBooleanBinary = true, IsInline = false }));

        // WHEN [NOT] MATCHED [BY SOURCE|BY TARGET] [AND cond] THEN [UPDATE SET...]/[DELETE]/[INSERT ...]
        foreach (var clause in mergeSpec.ActionClauses)
            sb.Append(FormatMergeActionClause(clause, indent, ctx));

        // OUTPUT ... INTO ... (SELECT $action, inserted.ProductID...)
        if (mergeSpec.OutputIntoClause is not null)
        {
            // AppendMergeOutput first trims the newline left by the last action clause, so OUTPUT
            // follows it on exactly one new line.
            AppendMergeOutput(sb, mergeSpec.OutputIntoClause.SelectColumns, indent);
            sb.Append(" " + _style.ApplyKeywordCase("INTO") + " ");
            sb.Append(FormatterHelper.ExtractNodeText(mergeSpec.OutputIntoClause.IntoTable));
            if (mergeSpec.OutputIntoClause.IntoTableColumns?.Count > 0)
            {
                sb.Append(" (" + string.Join(", ", mergeSpec.OutputIntoClause.IntoTableColumns.Select(c =>
                    FormatterHelper.ExtractNodeText(c))) + ")");
            }
        }

        if (mergeSpec.OutputClause is not null)
            AppendMergeOutput(sb, mergeSpec.OutputClause.SelectColumns, indent);

        // Statement-level WITH OPTION (HASH GROUP, ...)
        if (node.OptimizerHints?.Count > 0)
        {
            // The trailing newline is trimmed first, so the OPTION clause is the only thing that
            // follows the last clause.
            var current = sb.ToString().TrimEnd();
            sb.Clear(); sb.Append(current);
            sb.Append(FormatterHelper.FormatStatementOptionClause(node.OptimizerHints, indent, _style, _querySpecFormatter.FormatOptimizerHint));
        }
        // The final trim removes any leftover newline, so the semicolon sits directly on the last
        // line.
        var result = sb.ToString().TrimEnd(); if (ctx.AddSemicolon) result += ";"; return result;
    }

    /// <summary>
    /// Appends "OUTPUT col1, col2" on a new line indented by indent + 4.
    /// </summary>
    private void AppendMergeOutput(StringBuilder sb, IList<SelectElement> selectColumns, int indent)
    {
        // OUTPUT body aligns with MERGE body
        var current = sb.ToString().TrimEnd(); sb.Clear(); sb.Append(current);
        sb.AppendLine();
        sb.Append(FormatterHelper.Indent(indent + 4) + _style.ApplyKeywordCase("OUTPUT") + " ");

        // Every "$action" in a column, in any casing, is rewritten in keyword casing.
        var cols = selectColumns.Select(c =>
            FormatterHelper.ExtractNodeText(c)
                .Replace("$action", _style.ApplyKeywordCase("$ACTION"), StringComparison.OrdinalIgnoreCase));

        sb.Append(string.Join(", ", cols));
    }

    /// <summary>
    /// Derived table source: ( SELECT ... ) alias
    /// Sub-query body indented +7; closing ) aligns with "USING".
    /// </summary>
    private string FormatDerivedTableSource(QueryDerivedTable derived, int indent, FormatContext ctx)
    {
        var sb = new StringBuilder();
        sb.Append("(");
        var subIndent = indent + ClauseWidth;
        var subCtx = ctx with { Indent = subIndent, AddSemicolon = false };
        var formattedInner = _dispatcher.FormatNode(derived.QueryExpression, subCtx);
        // Inner query may already contain leading newline/indentation
        sb.Append(formattedInner.TrimStart());
        sb.Append(")");
        sb.Append(FormatterHelper.FormatTableAliasSuffix(derived, _style));
        sb.Append(" ");
        return sb.ToString();
    }

    private string FormatMergeActionClause(MergeActionClause clause, int indent, FormatContext ctx)
    {
        var sb = new StringBuilder();
        // Actions sit at indent + 4; SET continuation lines use bodyCol + 4, the column after "SET
        // ", so they align under the first assignment.
        var bodyCol = indent + 4;

        // WHEN [NOT] MATCHED [BY SOURCE|BY TARGET]
        sb.Append(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("WHEN"));
        switch (clause.Condition)
        {
            case MergeCondition.NotMatched:
                sb.Append(" " + _style.ApplyKeywordCase("NOT MATCHED"));
                break;
            case MergeCondition.NotMatchedBySource:
                sb.Append(" " + _style.ApplyKeywordCase("NOT MATCHED BY SOURCE"));
                break;
            case MergeCondition.NotMatchedByTarget:
                sb.Append(" " + _style.ApplyKeywordCase("NOT MATCHED BY TARGET"));
                break;
            // The default branch covers MATCHED and any condition not listed above.
            default:
                sb.Append(" " + _style.ApplyKeywordCase("MATCHED"));
                break;
        }

        // Optional AND condition: WHEN MATCHED AND (condition)
        if (clause.SearchCondition is not null)
            sb.Append(" " + _style.ApplyKeywordCase("AND") + " " + FormatterHelper.ExtractNodeText(clause.SearchCondition, _style));

        sb.AppendLine(" " + _style.ApplyKeywordCase("THEN"));

        switch (clause.Action)
        {
            case UpdateMergeAction updateAction:
                sb.AppendLine(FormatterHelper.Indent(indent + 4) + _style.ApplyKeywordCase("UPDATE"));
                sb.Append(FormatterHelper.Indent(indent + 4) + _style.ApplyKeywordCase("SET") + " ");
                sb.Append(FormatMergeSetClauses(updateAction.SetClauses, bodyCol + 4, ctx));
                // Every action ends with a newline, so the next WHEN or OUTPUT starts on a fresh
                // line.
                sb.AppendLine();
                break;

            case InsertMergeAction insertAction:
                sb.Append(FormatterHelper.Indent(indent + 4) + _style.ApplyKeywordCase("INSERT"));
                if (insertAction.Columns.Count > 0)
                {
                    sb.Append(" (");
                    sb.Append(string.Join(", ", insertAction.Columns.Select(c => FormatterHelper.ExtractNodeText(c))));
                    sb.Append(")");
                }
                sb.AppendLine();
                // VALUES (val, val) -- each value starts where the previous one ended plus ", "
                if (insertAction.Source is ValuesInsertSource { RowValues.Count: > 0 } valuesSource)
                {
                    // Only the first row is written.
                    var values = valuesSource.RowValues[0].ColumnValues;
                    var valuesPrefix = FormatterHelper.Indent(indent + 4)
                        + _style.ApplyKeywordCase("VALUES") + " (";
                    sb.Append(valuesPrefix);

                    // valCol is the absolute column of the current value; e.g. with indent 0 the
                    // prefix "    VALUES (" puts the first value at 12, and a value "1" moves the
                    // next one to 15.
                    var valCol = valuesPrefix.Length;
                    for (var vi = 0; vi < values.Count; vi++)
                    {
                        var valStr = FormatMergeValue(values[vi], valCol, ctx);
                        sb.Append(valStr);
                        if (vi < values.Count - 1)
                        {
                            sb.Append(", ");
                            valCol += valStr.Length + 2;
                        }
                    }

                    sb.Append(")");
                }
                else
                {
                    // With no row values, DEFAULT VALUES goes on its own line below INSERT.
                    sb.Append(FormatterHelper.Indent(indent + 4) + _style.ApplyKeywordCase("DEFAULT VALUES"));
                }
                sb.AppendLine();
                break;

            case DeleteMergeAction:
                sb.AppendLine(FormatterHelper.Indent(indent + 4) + _style.ApplyKeywordCase("DELETE"));
                break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats multiple SET clauses aligned at valueCol (MERGE WHEN MATCHED THEN UPDATE SET).
    /// First clause follows "SET " immediately at the same line.
    /// Subsequent clauses: newline + indent at valueCol.
    /// Handles CASE expressions with proper multi-line indentation.
    /// </summary>
    private string FormatMergeSetClauses(IList<SetClause> setClauses, int bodyCol, FormatContext ctx)
    {
        // Parse set clauses into parts
        var parts = new List<(string leftSide, AssignmentSetClause? asc, string? formatted)>();
        foreach (var setClause in setClauses)
        {
            if (setClause is AssignmentSetClause asc)
            {
                parts.Add((FormatSetClauseLeft(asc), asc, null));
            }
            else if (setClause is FunctionCallSetClause)
            {
                var text = FormatterHelper.ExtractNodeText(setClause, _style);
                parts.Add((text, null, text));
            }
        }

        // With no usable clause, nothing is written after "SET ".
        if (parts.Count == 0) return string.Empty;

        var sb = new StringBuilder();

        // Compute max left side length for alignment (skip function calls)
        var maxLeft = parts.Where(a => a.asc is not null).Select(a => a.leftSide.Length).DefaultIfEmpty(0).Max();
        // A single assignment is not padded.
        var hasMultipleClauses = parts.Count(a => a.asc is not null) > 1;

        for (var i = 0; i < parts.Count; i++)
        {
            // Subsequent clauses start with indent
            if (i > 0)
                sb.Append(FormatterHelper.Indent(bodyCol));

            if (parts[i].asc is null)
            {
                // Function call SET clause - output raw
                sb.Append(parts[i].formatted!);
            }
            else
            {
                var left = hasMultipleClauses ? parts[i].leftSide.PadRight(maxLeft) : parts[i].leftSide;

                // Value position: bodyCol + left.Length + " op ".Length
                var op = FormatAssignmentOp(parts[i].asc!);
                // Column where the value starts: the left side, the operator and two spaces; e.g.
                // bodyCol 8, left "Qty" padded to 5 and "=" give 16.
                var valueCol = bodyCol + left.Length + op.Length + 2;
                var valueStr = FormatMergeSetValue(parts[i].asc!, valueCol, ctx);
                sb.Append(left + " " + op + " " + valueStr);
            }

            // Add separator: comma + newline except after last clause
            if (i < parts.Count - 1)
                sb.AppendLine(",");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Formats the right-hand side of a MERGE SET assignment.
    /// Handles CASE expressions with proper multi-line indentation and otherwise
    /// falls through to the regular expression formatter.
    /// </summary>
    private string FormatMergeSetValue(AssignmentSetClause asc, int valueCol, FormatContext ctx)
    {
        // A CASE value uses the block layout at valueCol, as does a binary expression containing a
        // CASE; everything else is formatted inline.
        if (asc.NewValue is SearchedCaseExpression searchedCase)
            return _caseFormatter.FormatSearchedCase(searchedCase, ctx.AtIndent(valueCol));
        if (asc.NewValue is SimpleCaseExpression simpleCase)
            return _caseFormatter.FormatSimpleCase(simpleCase, ctx.AtIndent(valueCol));
        if (asc.NewValue is BinaryExpression be && FormatterHelper.ContainsCaseExpression(be))
            return _expressionFormatter.FormatExpression(be, ctx.AtIndent(valueCol).WithInline(false));

        return _expressionFormatter.FormatExpression(asc.NewValue,
            ctx.AtIndent(valueCol).WithInline(true));
    }

    /// <summary>
    /// Formats a MERGE INSERT column value, handling CASE expressions with proper multi-line indentation.
    /// </summary>
    private string FormatMergeValue(ScalarExpression value, int valueCol, FormatContext ctx)
    {
        if (value is SearchedCaseExpression searchedCase)
            return _caseFormatter.FormatSearchedCase(searchedCase, ctx.AtIndent(valueCol));
        if (value is SimpleCaseExpression simpleCase)
            return _caseFormatter.FormatSimpleCase(simpleCase, ctx.AtIndent(valueCol));
        if (value is BinaryExpression be && FormatterHelper.ContainsCaseExpression(be))
            return _expressionFormatter.FormatExpression(be, ctx.AtIndent(valueCol).WithInline(false));

        return _expressionFormatter.FormatExpression(value,
            ctx.AtIndent(valueCol).WithInline(true));
    }

    /// <summary>
    /// Formats multiple SET clauses aligned at valueCol (UPDATE SET / SET).
    /// First clause follows "SET " immediately at the same line.
    /// Subsequent clauses: newline + indent at valueCol.
    /// Handles CASE expressions with proper multi-line indentation.
    /// </summary>
    private string FormatSetClauses(IList<SetClause> setClauses, int bodyCol, FormatContext ctx)
    {
        // Parse set clauses into parts
        var parts = new List<(string leftSide, string op, AssignmentSetClause? asc, string? formatted)>();
        foreach (var setClause in setClauses)
        {
            if (setClause is AssignmentSetClause asc)
            {
                var left = FormatSetClauseLeft(asc);
                var op = FormatAssignmentOp(asc);
                parts.Add((left, op, asc, null));
            }
            else if (setClause is FunctionCallSetClause)
            {
                var text = FormatterHelper.ExtractNodeText(setClause, _style);
                // Function-call clauses are printed as written, so their "=" is never output.
                parts.Add((text, "=", null, text));
            }
        }

        if (parts.Count == 0) return string.Empty;

        var sb = new StringBuilder();

        // Compute max left side length for alignment (skip function calls)
        var maxLeft = parts.Where(a => a.asc is not null).Select(a => a.leftSide.Length).DefaultIfEmpty(0).Max();
        var hasMultipleClauses = parts.Count(a => a.asc is not null) > 1;

        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].asc is null && parts[i].formatted is not null)
            {
                // Function call SET clause - output raw
                if (i > 0)
                    sb.Append(FormatterHelper.Indent(bodyCol));
                sb.Append(parts[i].formatted!);
            }
            else
            {
                // Subsequent clauses start at bodyCol (after "UPDATE ..." or "SET ")
                if (i > 0)
                    sb.Append(FormatterHelper.Indent(bodyCol));

                // Left sides are padded to the longest one, so operators line up across lines.
                var left = hasMultipleClauses ? parts[i].leftSide.PadRight(maxLeft) : parts[i].leftSide;
                var op = parts[i].op;

                // Value position: bodyCol + left.Length + " ".Length + op.Length + " ".Length
                var valueCol = bodyCol + left.Length + 1 + op.Length + 1;
                var valueStr = FormatSetValue(parts[i].asc!, valueCol, ctx);
                sb.Append(left + " " + op + " " + valueStr);
            }

            // Add separator: comma + newline except after last clause
            if (i < parts.Count - 1)
                sb.AppendLine(",");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Formats the left side of a SET assignment: column name or @variable = column.
    /// </summary>
    private static string FormatSetClauseLeft(AssignmentSetClause asc)
    {
        var sb = new StringBuilder();

        // The "@v = col = expr" form gives a left side of "@v = col"; a variable alone returns
        // just its name.
        if (asc.Variable is not null)
            sb.Append(asc.Variable.Name + " = ");

        if (asc.Column is not null)
            sb.Append(FormatterHelper.ExtractNodeText(asc.Column));
        else if (asc.Variable is not null && asc.Column is null)
            return asc.Variable.Name; // @var = expr (no column — variable-first form)

        return sb.ToString();
    }

    /// <summary>
    /// Formats the assignment operator: =, +=, -=, *=, /=, %=, &amp;=, ^=, |=.
    /// </summary>
    private static string FormatAssignmentOp(AssignmentSetClause asc)
    {
        return FormatterHelper.AssignmentOperatorText(asc, asc.AssignmentKind);
    }

    /// <summary>
    /// Formats the right-hand side of a SET assignment.
    /// Handles CASE expressions with proper multi-line indentation.
    /// </summary>
    private string FormatSetValue(AssignmentSetClause asc, int valueCol, FormatContext ctx)
    {
        // Check for subquery first - subquery content starts right after the opening parenthesis
        if (asc.NewValue is ScalarSubquery scalarSub)
        {
            // A scalar subquery's body starts one column after "(", and TrimStart keeps SELECT
            // right against the parenthesis.
            var subIndent = valueCol + 1; // column after '('
            var subCtx = ctx with { Indent = subIndent, AddSemicolon = false };
            var formattedSub = _dispatcher.FormatNode(scalarSub.QueryExpression, subCtx);
            return "(" + formattedSub.TrimStart() + ")";
        }

        // Check for expression containing subquery (e.g., func(a) / (SELECT ...))
        if (FormatterHelper.ContainsScalarSubquery(asc.NewValue))
        {
            // Expressions that only contain a subquery are split around their operators, so each
            // subquery is indented from its own opening parenthesis.
            var subCtx = ctx with { Indent = valueCol, AddSemicolon = false };
            return FormatExpressionWithSubquery(asc.NewValue, subCtx, valueCol);
        }

        // CASE expressions need multi-line formatting with proper indentation
        if (asc.NewValue is SearchedCaseExpression searchedCase)
            return _caseFormatter.FormatSearchedCase(searchedCase, ctx.AtIndent(valueCol));
        if (asc.NewValue is SimpleCaseExpression simpleCase)
            return _caseFormatter.FormatSimpleCase(simpleCase, ctx.AtIndent(valueCol));
        if (asc.NewValue is BinaryExpression be && FormatterHelper.ContainsCaseExpression(be))
            return _expressionFormatter.FormatExpression(be, ctx.AtIndent(valueCol).WithInline(false));

        return _expressionFormatter.FormatExpression(asc.NewValue,
            ctx.AtIndent(valueCol).WithInline(true));
    }

    /// <summary>
    /// Formats expressions that may contain subqueries, aligning the subquery's opening paren with valueCol.
    /// </summary>
    private string FormatExpressionWithSubquery(ScalarExpression expr, FormatContext ctx, int valueCol)
    {
        // Handle ParenthesisExpression recursively, using valueCol + 1 for subquery content
        if (expr is ParenthesisExpression pe)
        {
            // Each enclosing parenthesis shifts the inner content one column to the right.
            var innerStr = FormatExpressionWithSubquery(pe.Expression, ctx.AtIndent(valueCol + 1), valueCol + 1);
            return "(" + innerStr + ")";
        }

        // Handle BinaryExpression (e.g., (SELECT ...) / func(n))
        if (expr is BinaryExpression be)
        {
            var opText = FormatterHelper.BinaryOperatorText(be.BinaryExpressionType);
            // An operator with no known text falls back to the expression's original text.
            if (opText is null)
                return FormatterHelper.ExtractNodeText(be, _style);
            var left = FormatExpressionWithSubquery(be.FirstExpression, ctx, valueCol);
            var lastNewline = left.LastIndexOf('\n');
            // The right operand starts after the left text, the operator and two spaces; if the
            // left text spans lines, its last line already holds absolute indentation. E.g.
            // valueCol 20, left "func(a)" and "/" give 30.
            var opCol = (lastNewline >= 0 ? left.Length - lastNewline - 1 : valueCol + left.Length) + opText.Length + 2; // opText + " "
            var right = FormatExpressionWithSubquery(be.SecondExpression, ctx.AtIndent(opCol), opCol);
            return left + " " + opText + " " + right;
        }

        // Handle ScalarSubquery directly
        if (expr is ScalarSubquery directSub)
        {
            var subIndent = valueCol + 1;
            var subCtx = ctx with { Indent = subIndent, AddSemicolon = false };
            var formattedSub = _dispatcher.FormatNode(directSub.QueryExpression, subCtx);
            return "(" + formattedSub.TrimStart() + ")";
        }

        // Fallback: use expression formatter for non-subquery sub-expressions
        return _expressionFormatter.FormatExpression(expr, ctx.AtIndent(valueCol).WithInline(true));
    }

    // ── Shared output column formatter ────────────────────────────────────────

    /// <summary>
    /// Formats OUTPUT column list at bodyCol.
    /// </summary>
    private string FormatOutputColumns(IList<SelectElement> columns, int bodyCol, FormatContext ctx)
    {
        var cols = columns.Select(c => FormatOutputSelectElement(c, ctx)).ToList();
        return string.Join(", ", cols);
    }

    private string FormatOutputSelectElement(SelectElement element, FormatContext ctx)
    {
        if (element is SelectStarExpression star)
        {
            // A star keeps its qualifier, e.g. "inserted.*".
            return star.Qualifier is null ? "*" : FormatterHelper.ExtractNodeText(star.Qualifier) + ".*";
        }
        if (element is SelectScalarExpression scalar)
        {
            var expr = _expressionFormatter.FormatExpression(scalar.Expression, ctx.WithInline(true));
            return scalar.ColumnName is not null
                ? expr + " " + _style.ApplyKeywordCase("AS") + " " + FormatterHelper.FormatColumnAlias(scalar.ColumnName)
                : expr;
        }
        return FormatterHelper.ExtractNodeText(element, _style);
    }

    /// <summary>
    /// A name counts as simple only with no dot and no brackets: "Orders" does, while "dbo.Orders"
    /// and "[Orders]" do not.
    /// </summary>
    private static bool IsSimpleAlias(string name) =>
        !name.Contains('.') && !name.Contains('[') && !name.Contains(']');

}
