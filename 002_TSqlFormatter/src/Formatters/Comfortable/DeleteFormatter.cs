/*
 * Produces a formatted DELETE statement in source order: an optional WITH prefix, then DELETE with
 * TOP, the target, the OUTPUT or OUTPUT INTO clauses, the FROM, WHERE and OPTION clauses, and a
 * semicolon when ctx asks for one. The clause layout depends on whether an OUTPUT clause exists.
 * Without one, a FROM-based delete names its target after DELETE and follows with the FROM clause.
 * With one, the target goes under DELETE's own FROM, and the table source comes after OUTPUT under
 * a second FROM. Table sources go to FromClauseFormatter, expressions to ExpressionFormatter, and
 * CTE bodies and optimizer hints back through the dispatcher.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

internal sealed class DeleteFormatter : IDeleteFormatter
{
    private readonly SqlNodeFormatter _dispatcher;
    private readonly Styles.StyleBase _style;
    private readonly FromClauseFormatter _fromFormatter;
    private readonly ExpressionFormatter _expressionFormatter;

    public DeleteFormatter(SqlNodeFormatter dispatcher, Styles.StyleBase style, FromClauseFormatter fromFormatter, ExpressionFormatter expressionFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _fromFormatter = fromFormatter;
        _expressionFormatter = expressionFormatter;
    }

    public string FormatDelete(DeleteStatement stmt, FormatContext ctx)
    {
        var sb = new StringBuilder();
        var indent = ctx.Indent;
        var body = indent + ctx.IndentSize;
        var spec = stmt.DeleteSpecification;
        // Settles the layout: T-SQL places OUTPUT after the target and before the FROM table
        // source, so an OUTPUT clause moves the FROM clause down.
        var hasOutputClause = spec.OutputIntoClause != null || spec.OutputClause != null;

        if (stmt.WithCtesAndXmlNamespaces != null)
        {
            sb.Append(FormatCtes(stmt.WithCtesAndXmlNamespaces, ctx));
            sb.AppendLine();
        }

        sb.Append(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("DELETE"));

        if (spec.TopRowFilter != null)
        {
            sb.Append(" " + _style.ApplyKeywordCase("TOP") + " ");
            // The TOP value is reproduced from its source text with whitespace collapsed, not
            // reformatted.
            sb.Append(FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(spec.TopRowFilter.Expression)).Trim());
            if (spec.TopRowFilter.Percent)
            {
                sb.Append(" " + _style.ApplyKeywordCase("PERCENT"));
            }
        }

        if (spec.Target is NamedTableReference namedTarget && spec.FromClause != null && !hasOutputClause)
        {
            // The alias wins over the object name, so DELETE o FROM dbo.Orders AS o JOIN ...
            // prints "DELETE o".
            var targetName = namedTarget.Alias?.Value ?? FormatterHelper.ExtractNodeText(namedTarget.SchemaObject);
            // When CTEs precede the statement, the target moves to its own line one indent step
            // deeper instead of staying beside DELETE.
            if (stmt.WithCtesAndXmlNamespaces != null)
            {
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(indent + _style.IndentSize) + targetName + FormatterHelper.FormatTableHints(namedTarget.TableHints, _style));
            }
            else
            {
                sb.Append(" " + targetName + FormatterHelper.FormatTableHints(namedTarget.TableHints, _style));
            }
        }

        // Every path ends the DELETE line here, so each following clause starts on a fresh line.
        sb.AppendLine();

        if (spec.FromClause != null && !hasOutputClause)
        {
            sb.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("FROM"));
            sb.Append(FormatterHelper.Indent(body));
            // The indent is appended here before the call, and the FROM formatter gets the body
            // column for its own wrapped lines.
            sb.Append(_fromFormatter.FormatFromClause(spec.FromClause, body, ctx.AtIndent(body)));
        }
        else if (spec.Target is NamedTableReference namedTableReference)
        {
            sb.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("FROM"));
            sb.Append(FormatterHelper.Indent(body) + FormatterHelper.ExtractNodeText(namedTableReference.SchemaObject));
            if (namedTableReference.Alias != null)
            {
                sb.Append(" " + _style.ApplyKeywordCase("AS") + " " + namedTableReference.Alias.Value);
            }

            sb.Append(FormatterHelper.FormatTableHints(namedTableReference.TableHints, _style));
        }
        else if (spec.Target != null)
        {
            sb.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("FROM"));
            sb.Append(FormatterHelper.Indent(body) + FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(spec.Target, _style)).Trim());
        }

        // Output columns come one per line at the body column, then the INTO line with an optional
        // column list, e.g. "INTO @log (Id, Name)". If both output clauses are set, OUTPUT INTO is
        // written first.
        if (spec.OutputIntoClause != null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("OUTPUT"));
            sb.Append(FormatSelectColumns(spec.OutputIntoClause.SelectColumns, body, ctx));
            sb.AppendLine();
            var outputInto = _style.ApplyKeywordCase("INTO") + " " + FormatterHelper.ExtractNodeText(spec.OutputIntoClause.IntoTable);
            if (spec.OutputIntoClause.IntoTableColumns?.Count > 0)
            {
                outputInto += " (" + string.Join(", ", spec.OutputIntoClause.IntoTableColumns.Select(c => FormatterHelper.ExtractNodeText(c))) + ")";
            }

            sb.Append(FormatterHelper.Indent(body) + outputInto);
        }

        if (spec.OutputClause != null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("OUTPUT"));
            sb.Append(FormatSelectColumns(spec.OutputClause.SelectColumns, body, ctx));
        }

        // Second FROM for the OUTPUT layout, carrying the joined table source after the OUTPUT
        // list.
        if (spec.FromClause != null && hasOutputClause)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("FROM"));
            sb.Append(FormatterHelper.Indent(body));
            sb.Append(_fromFormatter.FormatFromClause(spec.FromClause, body, ctx.AtIndent(body)));
        }

        if (spec.WhereClause != null)
        {
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("WHERE"));
            // A non-null result from FormatWhereCursor is used as is. Otherwise the search
            // condition is formatted inline at the body column with SplitBooleanBinary enabled.
            sb.Append(FormatterHelper.Indent(body) + (FormatterHelper.FormatWhereCursor(spec.WhereClause, _style)
                                                  ?? _expressionFormatter.FormatExpression(spec.WhereClause.SearchCondition, ctx.AtIndent(body).WithInline(true) with { SplitBooleanBinary = true })));
        }

        sb.Append(FormatterHelper.FormatStatementOptionClause(stmt.OptimizerHints, indent, _style, _dispatcher.FormatOptimizerHint));
        // CTE bodies pass AddSemicolon = false, so only the outer statement ends with ';'.
        if (ctx.AddSemicolon)
        {
            sb.Append(';');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Formats every element first, then joins them with ",\n", each at bodyCol and with no newline
    /// after the last. Two columns give "deleted.Id," on one line and "deleted.Name" on the next.
    /// </summary>
    private string FormatSelectColumns(IList<SelectElement> selectColumns, int bodyCol, FormatContext ctx)
    {
        var items = new List<string>();
        foreach (var element in selectColumns)
        {
            items.Add(FormatOutputSelectElement(element, ctx));
        }

        var sb = new StringBuilder();
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
                sb.AppendLine();
            }

            sb.Append(FormatterHelper.Indent(bodyCol) + items[i]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Output elements: bare or qualified stars such as "deleted.*", scalars with an optional "AS
    /// alias", and raw source text for any other element type.
    /// </summary>
    private string FormatOutputSelectElement(SelectElement element, FormatContext ctx)
    {
        if (element is SelectStarExpression starExpression)
        {
            if (starExpression.Qualifier == null)
            {
                return "*";
            }

            return FormatterHelper.ExtractNodeText(starExpression.Qualifier) + ".*";
        }

        if (element is SelectScalarExpression scalarExpression)
        {
            var expr = _expressionFormatter.FormatExpression(scalarExpression.Expression, ctx.WithInline(true));
            if (scalarExpression.ColumnName != null)
            {
                return expr + " " + _style.ApplyKeywordCase("AS") + " " + FormatterHelper.FormatColumnAlias(scalarExpression.ColumnName);
            }

            return expr;
        }

        return FormatterHelper.ExtractNodeText(element);
    }

    private string FormatCtes(WithCtesAndXmlNamespaces ctes, FormatContext ctx)
    {
        // Clauses with XML namespaces or a change-tracking context are copied as source text
        // rather than laid out.
        if (ctes.XmlNamespaces != null || ctes.ChangeTrackingContext != null)
        {
            return FormatterHelper.Indent(ctx.Indent) + FormatterHelper.ExtractNodeText(ctes, _style);
        }

        var indent = ctx.Indent;
        var sb = new StringBuilder();
        sb.Append(FormatterHelper.Indent(indent) + FormatterHelper.CteKeyword(_style, ctx));
        for (var i = 0; i < ctes.CommonTableExpressions.Count; i++)
        {
            var cte = ctes.CommonTableExpressions[i];
            if (i > 0)
            {
                sb.Append(',');
                sb.AppendLine();
                sb.Append(FormatterHelper.Indent(indent));
            }

            sb.Append(FormatterHelper.FormatIdentifier(cte.ExpressionName));
            if (cte.Columns.Count > 0)
            {
                sb.Append(" (");
                sb.Append(string.Join(", ", cte.Columns.Select(c => FormatterHelper.FormatIdentifier(c))));
                sb.Append(')');
            }

            sb.AppendLine(" " + _style.ApplyKeywordCase("AS"));
            sb.AppendLine(FormatterHelper.Indent(indent) + "(");
            // Each CTE body is formatted one IndentSize deeper without its own semicolon, between
            // parentheses placed on separate lines at the WITH indent.
            var inner = ctx with { Indent = indent + ctx.IndentSize, AddSemicolon = false };
            sb.AppendLine(_dispatcher.FormatNode(cte.QueryExpression, inner));
            sb.Append(FormatterHelper.Indent(indent) + ")");
        }

        // The result ends at ")" with no newline, and FormatDelete adds the line break after it.
        return sb.ToString();
    }
}
