/*
 * Turns ScriptDom SELECT statements and their query expressions into styled T-SQL text.
 * FormatSelectStatement writes any WITH block first. It then passes the query expression to the
 * shared dispatcher with a context that has no semicolon and carries any SELECT ... INTO target.
 * Last it adds the OPTION hints and the final semicolon. FormatQuerySpec takes the INTO target out
 * of the context and writes the clauses in T-SQL order. Each clause emitter starts a new line,
 * pads its keyword to ctx.ClauseBodyWidth and places the body at ctx.BodyColumn. Keyword casing
 * always goes through StyleBase.ApplyKeywordCase, and unrecognised constructs fall back to their
 * source token text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// The clause emitters are protected virtual, so a derived formatter can replace the layout of a
/// single clause and still reuse the clause order fixed in FormatQuerySpec.
/// </summary>
internal class QuerySpecFormatter
{
    /// <summary>
    /// Formats nested query expressions (CTE bodies and the operands of set operators or
    /// parentheses) with whatever context the calling method builds for them.
    /// </summary>
    private SqlNodeFormatter _dispatcher;
    private StyleBase _style;
    private FallbackFormatter _fallback;
    private FromClauseFormatter _fromFormatter;
    private ExpressionFormatter _expressionFormatter;

    /// <summary>
    /// Stores the collaborators unchanged; they are only assigned here and are read later through
    /// the fields or the protected accessors.
    /// </summary>
    public QuerySpecFormatter(SqlNodeFormatter dispatcher, StyleBase style,
        FallbackFormatter fallback, FromClauseFormatter fromFormatter, ExpressionFormatter expressionFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _fallback = fallback;
        _fromFormatter = fromFormatter;
        _expressionFormatter = expressionFormatter;
    }

    /// <summary>
    /// Protected accessors give derived formatters the same collaborators the base emitters use.
    /// </summary>
    protected SqlNodeFormatter Dispatcher => _dispatcher;
    protected StyleBase Style => _style;
    protected FallbackFormatter Fallback => _fallback;
    protected FromClauseFormatter FromFormatter => _fromFormatter;
    protected ExpressionFormatter ExpressionFormatter => _expressionFormatter;

    /// <summary>
    /// The result is built in this order: optional CTE block and a newline, the query text, an
    /// optional OPTION clause, and a semicolon only if the caller's ctx asks for one.
    /// </summary>
    public string FormatSelectStatement(SelectStatement sel, FormatContext ctx)
    {
        var result = new StringBuilder();

        // Leading WITH ... ahead of SELECT if present
        if (sel.WithCtesAndXmlNamespaces != null)
        {
            result.Append(FormatCtes(sel.WithCtesAndXmlNamespaces, ctx));
            result.AppendLine();
        }

        // Strict SELECT ... INTO: inner query must not emit semicolon
        var innerCtx = ctx.NoSemicolon();
        if (sel.Into != null)
        {
            innerCtx = innerCtx with
            {
                SelectIntoTarget = sel.Into,
                SelectIntoOnFileGroup = sel.On
            };
        }

        var qText = _dispatcher.FormatNode(sel.QueryExpression, innerCtx);
        result.Append(qText);

        // OPTION clause (optimizer hints)
        if (sel.OptimizerHints != null && sel.OptimizerHints.Count > 0)
        {
            result.AppendLine();
            // Without aligned clause bodies, OPTION sits on its own line and the hint list goes
            // one level deeper. With indent 0 and IndentSize 4 this gives "OPTION" and then "
            // (RECOMPILE, MAXDOP 1)". Aligned mode writes "OPTION (RECOMPILE, MAXDOP 1)" on one
            // line.
            if (!_style.AlignClauseBodies)
            {
                result.AppendLine(FormatterHelper.Indent(ctx.Indent) + _style.ApplyKeywordCase("OPTION"));
                result.Append(FormatterHelper.Indent(ctx.Indent + ctx.IndentSize) + "(");
                result.Append(string.Join(", ",
                    sel.OptimizerHints.Select(FormatOptimizerHint)));
                result.Append(")");
            }
            else
            {
                var clauseText = FormatterHelper.Indent(ctx.Indent) +
                    _style.ApplyKeywordCase("OPTION") + " (" +
                    string.Join(", ", sel.OptimizerHints.Select(FormatOptimizerHint)) + ")";
                result.Append(clauseText);
            }
        }

        // Checks the outer ctx, not innerCtx, so the statement's own semicolon setting decides.
        if (ctx.AddSemicolon)
            result.Append(';');

        return result.ToString();
    }

    /// <summary>
    /// A WITH block that has XML namespaces or a change-tracking context is copied from source text
    /// as one piece. Otherwise each CTE is written as "name (cols) AS", then "(" on its own line,
    /// the body one level deeper, and ")". The CTEs are separated by a comma and a new line at
    /// ctx.Indent. The last ")" has no trailing newline; FormatSelectStatement adds that newline.
    /// </summary>
    public string FormatCtes(WithCtesAndXmlNamespaces ctes, FormatContext ctx)
    {
        if ((ctes.XmlNamespaces != null) || (ctes.ChangeTrackingContext != null))
        {
            return FormatterHelper.Indent(ctx.Indent) + FormatterHelper.ExtractNodeText(ctes, _style);
        }

        var result = new StringBuilder();
        result.Append(FormatterHelper.Indent(ctx.Indent) + FormatterHelper.CteKeyword(_style, ctx));

        for (var i = 0; i < ctes.CommonTableExpressions.Count; i++)
        {
            var cte = ctes.CommonTableExpressions[i];
            // From the second CTE on, the comma closes the previous ")" and the next name starts a
            // fresh line at the block's indent.
            if (i > 0)
            {
                result.Append(',');
                result.AppendLine();
                result.Append(FormatterHelper.Indent(ctx.Indent));
            }

            result.Append(FormatterHelper.FormatIdentifier(cte.ExpressionName));

            // The column list is written only when the CTE declares columns, for example "cte (a,
            // b) AS".
            if (cte.Columns.Count > 0)
            {
                result.Append(" (");
                result.Append(string.Join(", ",
                    cte.Columns.Select(c => FormatterHelper.FormatIdentifier(c))));
                result.Append(')');
            }

            result.AppendLine(" " + _style.ApplyKeywordCase("AS"));
            result.AppendLine(FormatterHelper.Indent(ctx.Indent) + "(");
            // The CTE body is one IndentSize deeper and never gets a semicolon, because the
            // statement's semicolon belongs after the outer query.
            var inner = ctx with { Indent = ctx.Indent + ctx.IndentSize, AddSemicolon = false };
            result.AppendLine(_dispatcher.FormatNode(cte.QueryExpression, inner));
            result.Append(FormatterHelper.Indent(ctx.Indent) + ")");
        }

        return result.ToString();
    }

    /// <summary>
    /// ctxForInto keeps the original context so EmitIntoClause can still read
    /// SelectIntoOnFileGroup. Every other clause gets a copy with both INTO fields cleared, so
    /// subqueries in the SELECT list, FROM or WHERE do not print the INTO clause again. INTO is
    /// written right after the SELECT list, and the remaining clauses follow in T-SQL order: FROM,
    /// WHERE, GROUP BY, HAVING, WINDOW, ORDER BY, OFFSET/FETCH, FOR.
    /// </summary>
    public virtual string FormatQuerySpec(QuerySpecification qs, FormatContext ctx)
    {
        var result = new StringBuilder();
        var ctxForInto = ctx;
        var intoTarget = ctx.SelectIntoTarget;
        ctx = ctx with { SelectIntoTarget = null, SelectIntoOnFileGroup = null };

        result.Append(EmitSelectClause(qs, ctx));

        if (intoTarget != null)
            result.Append(EmitIntoClause(intoTarget, ctxForInto));
        if (qs.FromClause != null)
            result.Append(EmitFromClause(qs.FromClause, ctx));
        if (qs.WhereClause != null)
            result.Append(EmitWhereClause(qs.WhereClause, ctx));
        if (qs.GroupByClause != null)
            result.Append(EmitGroupByClause(qs.GroupByClause, ctx));
        if (qs.HavingClause != null)
            result.Append(EmitHavingClause(qs.HavingClause, ctx));
        if (qs.WindowClause != null)
            result.Append(EmitWindowClause(qs.WindowClause, ctx));
        if (qs.OrderByClause != null)
            result.Append(EmitOrderByClause(qs.OrderByClause, ctx));
        if (qs.OffsetClause != null)
            result.Append(EmitOffsetClause(qs.OffsetClause, ctx));
        if (qs.ForClause != null)
            result.Append(EmitForClause(qs.ForClause, ctx));

        return result.ToString();
    }

    /// <summary>
    /// The first operand keeps the INTO target from ctx, and the second operand has it cleared. In
    /// "SELECT a INTO t FROM x UNION SELECT a FROM y", INTO therefore appears only in the first
    /// query, which is where T-SQL requires it. The operator sits on its own line at ctx.Indent.
    /// ORDER BY, OFFSET and FOR that belong to the whole set operation are added after the second
    /// operand.
    /// </summary>
    public string FormatBinaryQuery(BinaryQueryExpression bqe, FormatContext ctx)
    {
        var result = new StringBuilder();
        result.AppendLine(_dispatcher.FormatNode(bqe.FirstQueryExpression, ctx.NoSemicolon()));

        // ALL is added to the operator only when the node's All flag is set, for example
        // "INTERSECT" or "INTERSECT ALL".
        var op = bqe.BinaryQueryExpressionType switch
        {
            BinaryQueryExpressionType.Union => bqe.All ? "UNION ALL" : "UNION",
            BinaryQueryExpressionType.Intersect => bqe.All ? "INTERSECT ALL" : "INTERSECT",
            BinaryQueryExpressionType.Except => bqe.All ? "EXCEPT ALL" : "EXCEPT",
            _ => "UNION ALL"
        };

        result.AppendLine(FormatterHelper.Indent(ctx.Indent) + _style.ApplyKeywordCase(op));
        var inner = ctx.NoSemicolon() with { SelectIntoTarget = null, SelectIntoOnFileGroup = null };
        result.Append(_dispatcher.FormatNode(bqe.SecondQueryExpression!, inner));

        if (bqe.OrderByClause != null)
            result.Append(EmitOrderByClause(bqe.OrderByClause, ctx));
        if (bqe.OffsetClause != null)
            result.Append(EmitOffsetClause(bqe.OffsetClause, ctx));
        if (bqe.ForClause != null)
            result.Append(EmitForClause(bqe.ForClause, ctx));

        return result.ToString();
    }

    /// <summary>
    /// Writes "(" and ")" on their own lines at ctx.Indent, with the inner query one IndentSize
    /// deeper and without a semicolon. ORDER BY, OFFSET and FOR attached to the parenthesised
    /// expression follow the closing parenthesis.
    /// </summary>
    public string FormatQueryParenthesis(QueryParenthesisExpression qpe, FormatContext ctx)
    {
        var result = new StringBuilder();
        result.AppendLine(FormatterHelper.Indent(ctx.Indent) + "(");
        var inner = ctx with { Indent = ctx.Indent + ctx.IndentSize, AddSemicolon = false };
        result.AppendLine(_dispatcher.FormatNode(qpe.QueryExpression, inner));
        result.Append(FormatterHelper.Indent(ctx.Indent) + ")");
        if (qpe.OrderByClause != null)
            result.Append(EmitOrderByClause(qpe.OrderByClause, ctx));
        if (qpe.OffsetClause != null)
            result.Append(EmitOffsetClause(qpe.OffsetClause, ctx));
        if (qpe.ForClause != null)
            result.Append(EmitForClause(qpe.ForClause, ctx));

        return result.ToString();
    }

    /// <summary>
    /// Pads SELECT to the clause width, then writes DISTINCT/ALL and TOP. newlinePending records
    /// whether the text has just ended a line, so the first element must be indented to bodyCol.
    /// Without TOP, DISTINCT or ALL ends the line. With TOP, it is followed by a space, giving
    /// "SELECT DISTINCT TOP 10" on one line.
    /// </summary>
    protected virtual string EmitSelectClause(QuerySpecification qs, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("SELECT"), ctx.ClauseBodyWidth));

        var newlinePending = false;

        if (qs.UniqueRowFilter == UniqueRowFilter.Distinct)
        {
            if (qs.TopRowFilter != null)
            {
                result.Append(_style.ApplyKeywordCase("DISTINCT") + " ");
            }
            else
            {
                result.AppendLine(_style.ApplyKeywordCase("DISTINCT"));
                newlinePending = true;
            }
        }
        else if (qs.UniqueRowFilter == UniqueRowFilter.All)
        {
            if (qs.TopRowFilter != null)
            {
                result.Append(_style.ApplyKeywordCase("ALL") + " ");
            }
            else
            {
                result.AppendLine(_style.ApplyKeywordCase("ALL"));
                newlinePending = true;
            }
        }

        if (qs.TopRowFilter != null)
        {
            // The TOP expression is copied from source text and trimmed, not passed through the
            // expression formatter.
            var topExpr = FormatterHelper.ExtractNodeText(qs.TopRowFilter.Expression).Trim();
            result.Append(_style.ApplyKeywordCase("TOP") + " " + topExpr);
            if (qs.TopRowFilter.Percent)
                result.Append(" " + _style.ApplyKeywordCase("PERCENT"));
            if (qs.TopRowFilter.WithTies)
                result.Append(" " + _style.ApplyKeywordCase("WITH TIES"));
            // Writes the APPROX or APPROXIMATE spelling found in the source tokens (see
            // GetApproximateKeyword).
            if (qs.TopRowFilter.WithApproximate)
                result.Append(" " + _style.ApplyKeywordCase("WITH") + " " + GetApproximateKeyword(qs.TopRowFilter));

            // Determine if first SELECT element should stay inline.
            // In alignClauseBodies mode, stay inline when there's exactly one SELECT *
            // and no approximate option.
            bool stayInline = _style.AlignClauseBodies && !qs.TopRowFilter.WithApproximate
                && qs.SelectElements.Count == 1
                && qs.SelectElements[0] is SelectStarExpression;

            if (!stayInline)
            {
                // TOP with an integer literal also stays inline when the clause column width is <= 7,
                // there are no TOP options and exactly one unaliased simple scalar column
                bool topInline = _style.AlignClauseBodies
                    && ctx.ClauseBodyWidth <= 7
                    && !qs.TopRowFilter.WithApproximate
                    && !qs.TopRowFilter.WithTies
                    && !qs.TopRowFilter.Percent
                    && qs.TopRowFilter.Expression is IntegerLiteral
                    && qs.SelectElements.Count == 1
                    && qs.SelectElements[0] is SelectScalarExpression
                    { ColumnName: null, Expression: not SearchedCaseExpression and not SimpleCaseExpression and not ScalarSubquery };
                stayInline = topInline;
            }

            // Inline leaves a single space after the TOP text. Otherwise the line ends and the
            // elements start at bodyCol.
            if (stayInline)
            {
                result.Append(" ");
                newlinePending = false; // stays inline
            }
            else
            {
                result.AppendLine();
                newlinePending = true;
            }
        }

        if (newlinePending)
            result.Append(FormatterHelper.Indent(bodyCol));

        // When the OFFSET/FETCH clause is approximate, keep the elements on one line
        var approximateFetchInline = _style.AlignClauseBodies && qs.OffsetClause is { WithApproximate: true };

        if (approximateFetchInline)
            result.Append(EmitSelectElementsInline(qs.SelectElements, ctx));
        else
            result.Append(EmitSelectElements(qs.SelectElements, bodyCol, ctx));

        return result.ToString();
    }

    /// <summary>
    /// Pads FROM to the clause width; the table sources themselves are laid out by
    /// FromClauseFormatter starting at bodyCol.
    /// </summary>
    protected virtual string EmitFromClause(FromClause from, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.AppendLine();
        result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("FROM"), ctx.ClauseBodyWidth));
        result.Append(FromFormatter.FormatFromClause(from, bodyCol, ctx));

        return result.ToString();
    }

    /// <summary>
    /// FormatWhereCursor returns null for an ordinary search condition, and then the condition is
    /// formatted at bodyCol with SplitBooleanBinary set, so boolean operators can be split across
    /// lines.
    /// </summary>
    protected virtual string EmitWhereClause(WhereClause where, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.AppendLine();
        result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("WHERE"), ctx.ClauseBodyWidth));

        // Special-case CURRENT OF cursor and FOR BROWSE
        var whereText = FormatterHelper.FormatWhereCursor(where, _style)
            ?? ExpressionFormatter.FormatExpression(where.SearchCondition, ctx.AtIndent(bodyCol).WithInline(true) with { SplitBooleanBinary = true });
        result.Append(whereText);

        return result.ToString();
    }

    /// <summary>
    /// The keyword is "GROUP BY ALL" when the clause's All flag is set. WITH ROLLUP or WITH CUBE is
    /// added after the last item on the same line.
    /// </summary>
    protected virtual string EmitGroupByClause(GroupByClause groupBy, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.AppendLine();
        var clauseName = groupBy.All ? _style.ApplyKeywordCase("GROUP BY ALL") : _style.ApplyKeywordCase("GROUP BY");
        result.Append(indent + _style.PadClause(clauseName, ctx.ClauseBodyWidth));

        result.Append(FormatGroupByItems(groupBy, bodyCol, ctx));

        // WITH ROLLUP / CUBE
        if (groupBy.GroupByOption == GroupByOption.Rollup)
            result.Append(" " + _style.ApplyKeywordCase("WITH ROLLUP"));
        else if (groupBy.GroupByOption == GroupByOption.Cube)
            result.Append(" " + _style.ApplyKeywordCase("WITH CUBE"));

        return result.ToString();
    }

    /// <summary>
    /// HAVING uses the same layout as WHERE: the condition starts at bodyCol and boolean operators
    /// may split across lines.
    /// </summary>
    protected virtual string EmitHavingClause(HavingClause having, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.AppendLine();
        result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("HAVING"), ctx.ClauseBodyWidth));
        result.Append(ExpressionFormatter.FormatExpression(having.SearchCondition, ctx.AtIndent(bodyCol).WithInline(true) with { SplitBooleanBinary = true }));

        return result.ToString();
    }

    /// <summary>
    /// All ORDER BY items stay on one line, separated by ", ". ASC or DESC is written only when the
    /// source gave one, so an unspecified sort order adds nothing.
    /// </summary>
    protected virtual string EmitOrderByClause(OrderByClause orderBy, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.AppendLine();
        result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("ORDER BY"), ctx.ClauseBodyWidth));

        for (var i = 0; i < orderBy.OrderByElements.Count; i++)
        {
            if (i > 0)
                result.Append(", ");
            var item = orderBy.OrderByElements[i];
            result.Append(ExpressionFormatter.FormatExpression(item.Expression, ctx.AtIndent(bodyCol).WithInline(true)));
            if (item.SortOrder == SortOrder.Descending)
                result.Append(" " + _style.ApplyKeywordCase("DESC"));
            else if (item.SortOrder == SortOrder.Ascending)
                result.Append(" " + _style.ApplyKeywordCase("ASC"));
        }

        return result.ToString();
    }

    /// <summary>
    /// Takes its context from FormatQuerySpec's unmodified copy, because that is the only copy
    /// still holding the ON filegroup. The target name is copied from source text.
    /// </summary>
    protected virtual string EmitIntoClause(SchemaObjectName intoTarget, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);

        result.AppendLine();
        result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("INTO"), ctx.ClauseBodyWidth));
        result.Append(FormatterHelper.ExtractNodeText(intoTarget));

        if (ctx.SelectIntoOnFileGroup != null)
        {
            result.Append(" " + _style.ApplyKeywordCase("ON") + " " + FormatterHelper.ExtractNodeText(ctx.SelectIntoOnFileGroup));
        }

        return result.ToString();
    }

    /// <summary>
    /// Without aligned bodies, WINDOW sits on its own line and the definitions start one IndentSize
    /// deeper. With aligned bodies, the keyword is padded and the definitions start at bodyCol.
    /// Later definitions follow a comma and a new line at the same entryIndent.
    /// </summary>
    protected virtual string EmitWindowClause(WindowClause window, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.AppendLine();

        if (!_style.AlignClauseBodies)
        {
            result.AppendLine(indent + _style.ApplyKeywordCase("WINDOW"));
            result.Append(FormatterHelper.Indent(ctx.Indent + ctx.IndentSize));
        }
        else
        {
            result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("WINDOW"), ctx.ClauseBodyWidth));
        }

        var entryIndent = _style.AlignClauseBodies ? bodyCol : ctx.Indent + ctx.IndentSize;

        for (var i = 0; i < window.WindowDefinition.Count; i++)
        {
            if (i > 0)
            {
                result.Append(",");
                result.AppendLine();
                result.Append(FormatterHelper.Indent(entryIndent));
            }

            result.Append(FormatWindowDefinition(window.WindowDefinition[i], ctx));
        }

        return result.ToString();
    }

    /// <summary>
    /// Builds "name AS (base parts)" on one line. For example, a definition w2 based on w1 with
    /// ORDER BY x becomes "w2 AS (w1 ORDER BY x)". The space after the base window name is added
    /// only when parts follow, so "w2 AS (w1)" has no trailing space. The frame clause is copied
    /// from source text.
    /// </summary>
    string FormatWindowDefinition(WindowDefinition def, FormatContext ctx)
    {
        var sb = new StringBuilder();
        var bodyCol = ctx.BodyColumn;

        sb.Append(def.WindowName.Value + " " + _style.ApplyKeywordCase("AS") + " (");

        if (def.RefWindowName != null)
            sb.Append(def.RefWindowName.Value);

        var parts = new List<string>();

        if (def.Partitions.Count > 0)
        {
            var partitionExprs = def.Partitions.Select(p =>
                ExpressionFormatter.FormatExpression(p, ctx.AtIndent(bodyCol).WithInline(true)));
            parts.Add(_style.ApplyKeywordCase("PARTITION BY") + " " + string.Join(", ", partitionExprs));
        }

        if (def.OrderByClause != null)
        {
            var orderExprs = def.OrderByClause.OrderByElements.Select(elem =>
            {
                var s = ExpressionFormatter.FormatExpression(elem.Expression, ctx.AtIndent(bodyCol).WithInline(true));
                if (elem.SortOrder == SortOrder.Descending)
                    s += " " + _style.ApplyKeywordCase("DESC");
                else if (elem.SortOrder == SortOrder.Ascending)
                    s += " " + _style.ApplyKeywordCase("ASC");
                return s;
            });
            parts.Add(_style.ApplyKeywordCase("ORDER BY") + " " + string.Join(", ", orderExprs));
        }

        if (def.WindowFrameClause != null)
        {
            parts.Add(FormatterHelper.ExtractNodeText(def.WindowFrameClause, _style));
        }

        if (def.RefWindowName != null && parts.Count > 0)
            sb.Append(" ");

        sb.Append(string.Join(" ", parts));
        sb.Append(")");

        return sb.ToString();
    }

    /// <summary>
    /// A clause with no OFFSET expression (FETCH FIRST/NEXT only, or the approximate form) is
    /// copied token by token. Otherwise the output is always "OFFSET n ROWS" plus an optional
    /// "FETCH NEXT m ROWS ONLY" on the same line, so a source ROW or FIRST comes out as ROWS and
    /// NEXT.
    /// </summary>
    protected virtual string EmitOffsetClause(OffsetClause offset, FormatContext ctx)
    {
        if (offset.OffsetExpression == null)
        {
            // FETCH FIRST: raw token emit with keyword case (also handles WITH APPROXIMATE)
            return EmitFetchApproximate(offset, ctx);
        }

        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);
        var bodyCol = ctx.BodyColumn;

        result.AppendLine();
        result.Append(indent + _style.PadClause(_style.ApplyKeywordCase("OFFSET"), ctx.ClauseBodyWidth));
        result.Append(ExpressionFormatter.FormatExpression(offset.OffsetExpression, ctx.AtIndent(bodyCol).WithInline(true)));
        result.Append(" " + _style.ApplyKeywordCase("ROWS"));

        if (offset.FetchExpression != null)
        {
            result.Append(" " + _style.ApplyKeywordCase("FETCH NEXT") + " ");
            result.Append(ExpressionFormatter.FormatExpression(offset.FetchExpression, ctx.AtIndent(bodyCol).WithInline(true)));
            result.Append(" " + _style.ApplyKeywordCase("ROWS ONLY"));
        }

        return result.ToString();
    }

    private string EmitFetchApproximate(OffsetClause offset, FormatContext ctx)
    {
        var result = new StringBuilder();
        var indent = FormatterHelper.Indent(ctx.Indent);

        result.AppendLine();
        result.Append(indent);

        // Emit variables and numbers as-is, all other tokens with keyword case
        var tokens = offset.ScriptTokenStream;
        var atStart = true;
        for (var i = offset.FirstTokenIndex; i <= offset.LastTokenIndex; i++)
        {
            var tok = tokens[i];
            if (tok.TokenType == TSqlTokenType.WhiteSpace)
            {
                if (!atStart)
                    result.Append(' ');
            }
            else
            {
                atStart = false;
                if (tok.TokenType == TSqlTokenType.Variable)
                    result.Append(tok.Text);
                else if (tok.TokenType == TSqlTokenType.Integer || tok.TokenType == TSqlTokenType.Numeric)
                    result.Append(tok.Text);
                else
                    result.Append(_style.ApplyKeywordCase(tok.Text));
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Inside a derived table the FOR clause stays at ctx.Indent. Elsewhere, text that starts with
    /// FOR (compared case-insensitively) is placed at BodyColumn, and any other text at ctx.Indent.
    /// </summary>
    protected virtual string EmitForClause(ForClause forClause, FormatContext ctx)
    {
        var result = new StringBuilder();
        result.AppendLine();

        var text = FormatForClauseText(forClause, _style);

        if (ctx.InDerivedTable)
        {
            // Derived tables: FOR clause ignores clauseBodyAlign and stays at the current indent
            result.Append(FormatterHelper.Indent(ctx.Indent) + text);
        }
        else
        {
            var forIndent = text.StartsWith("FOR", StringComparison.OrdinalIgnoreCase) ? ctx.BodyColumn : ctx.Indent;
            result.Append(FormatterHelper.Indent(forIndent) + text);
        }

        return result.ToString();
    }

    /// <summary>
    /// FOR UPDATE with columns becomes "FOR UPDATE OF a, b". READ ONLY and bare UPDATE become fixed
    /// keywords. XML, JSON, BROWSE and other clauses use the node's source text after
    /// BindForClauseOptionParens, returned as-is when it already starts with FOR. Otherwise FOR and
    /// the kind word are put in front, so text "PATH, ROOT('r')" under an XmlForClause becomes "FOR
    /// XML PATH, ROOT('r')".
    /// </summary>
    internal static string FormatForClauseText(ForClause forClause, StyleBase style)
    {
        var prefix = forClause switch
        {
            XmlForClause => "XML",
            JsonForClause => "JSON",
            BrowseForClause => "BROWSE",
            ReadOnlyForClause => "READ ONLY",
            UpdateForClause => "UPDATE",
            _ => ""
        };

        var updateClause = forClause as UpdateForClause;
        // Matches only an UPDATE clause with at least one column; an empty column list falls
        // through to the bare "FOR UPDATE".
        if (updateClause is { Columns: { Count: > 0 } cols })
        {
            var colNames = string.Join(", ", cols.Select(c => FormatterHelper.ExtractNodeText(c, style)));
            return style.ApplyKeywordCase("FOR UPDATE OF") + " " + colNames;
        }

        if (forClause is ReadOnlyForClause or UpdateForClause)
            return style.ApplyKeywordCase("FOR " + prefix);

        var raw = FormatterHelper.ExtractNodeText(forClause, style).Trim();
        raw = FormatterHelper.BindForClauseOptionParens(raw);
        if (raw.StartsWith("FOR", StringComparison.OrdinalIgnoreCase))
            return raw;

        var sb = new StringBuilder(style.ApplyKeywordCase("FOR"));
        if (prefix.Length > 0)
            sb.Append(' ').Append(style.ApplyKeywordCase(prefix));
        if (raw.Length > 0)
            sb.Append(' ').Append(raw);
        return sb.ToString();
    }

    /// <summary>
    /// With trailing commas, each element after the first starts a new line at bodyCol after a
    /// comma. With leading commas, the ", " is written at bodyCol - 2, so the element text still
    /// begins at bodyCol: with bodyCol 7 the comma is at column 5 and the element at 7. Math.Max
    /// keeps the indent from going negative when bodyCol is below 2. With bodyCol 1 the element
    /// starts at column 2.
    /// </summary>
    protected virtual string EmitSelectElements(IList<SelectElement> elements, int bodyCol, FormatContext ctx)
    {
        var result = new StringBuilder();
        for (var i = 0; i < elements.Count; i++)
        {
            if (i > 0)
            {
                if (_style.CommaPlacement == CommaPlacement.Trailing)
                {
                    result.Append(',');
                    result.AppendLine();
                    result.Append(FormatterHelper.Indent(bodyCol));
                }
                else
                {
                    // Before placement: newline + indent + ", " (comma before col)
                    result.AppendLine();
                    result.Append(FormatterHelper.Indent(Math.Max(0, bodyCol - 2)) + ", ");
                }
            }

            result.Append(FormatSelectElement(elements[i], ctx.AtIndent(bodyCol)));
        }

        return result.ToString();
    }

    /// <summary>
    /// Every element is formatted with inline set and joined with ", ", so the list never breaks
    /// across lines here.
    /// </summary>
    protected string EmitSelectElementsInline(IList<SelectElement> elements, FormatContext ctx)
    {
        var parts = new List<string>();
        foreach (var elem in elements)
            parts.Add(FormatSelectElement(elem, ctx.WithInline(true)));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// A star keeps any qualifier from source text, as in "t.*". Scalar and variable-assignment
    /// elements have their own formatters. Any other element kind goes to the fallback formatter.
    /// </summary>
    protected string FormatSelectElement(SelectElement element, FormatContext ctx)
    {
        switch (element)
        {
            case SelectStarExpression star:
                var text = star.Qualifier != null
                    ? FormatterHelper.ExtractNodeText(star.Qualifier) + ".*"
                    : "*";
                return text;
            case SelectScalarExpression scalar:
                return FormatSelectScalar(scalar, ctx);
            case SelectSetVariable setVar:
                return FormatSelectSetVariable(setVar, ctx);
            default:
                return Fallback.Format(element, ctx);
        }
    }

    string FormatSelectSetVariable(SelectSetVariable setVar, FormatContext ctx)
    {
        var varName = setVar.Variable.Name;
        var opText = FormatterHelper.AssignmentOperatorText(setVar, setVar.AssignmentKind);
        var subIndent = ctx.Indent + varName.Length + opText.Length + 2;

        return varName + " " + opText + " " +
            ExpressionFormatter.FormatExpression(setVar.Expression, ctx.AtIndent(subIndent).WithInline(true));
    }

    /// <summary>
    /// The expression is formatted with inline off, so it may span several lines. An alias is
    /// always written in the "expr AS alias" form, whatever form the source used.
    /// </summary>
    protected string FormatSelectScalar(SelectScalarExpression scalar, FormatContext ctx)
    {
        var exprText = ExpressionFormatter.FormatExpression(scalar.Expression, ctx.WithInline(false));
        if (scalar.ColumnName != null)
        {
            return exprText + " " + _style.ApplyKeywordCase("AS") + " " + FormatterHelper.FormatColumnAlias(scalar.ColumnName);
        }

        return exprText;
    }

    /// <summary>
    /// Items are separated by ", " on one line. For an expression item, both the formatted text and
    /// the source text are computed, and the longer string is appended; the formatted one is used
    /// when their lengths are equal. Other grouping kinds go to the fallback formatter.
    /// </summary>
    protected string FormatGroupByItems(GroupByClause groupBy, int bodyCol, FormatContext ctx)
    {
        var result = new StringBuilder();
        for (var i = 0; i < groupBy.GroupingSpecifications.Count; i++)
        {
            if (i > 0)
                result.Append(", ");

            var spec = groupBy.GroupingSpecifications[i];
            if (spec is ExpressionGroupingSpecification exprSpec)
            {
                var inline = ExpressionFormatter.FormatExpression(exprSpec.Expression, ctx.AtIndent(bodyCol).WithInline(true));
                var raw = FormatterHelper.ExtractNodeText(spec, _style);
                result.Append(raw.Length > inline.Length ? raw : inline);
            }
            else
            {
                result.Append(Fallback.Format(spec, ctx));
            }
        }

        return result.ToString();
    }

    internal string FormatOptimizerHint(OptimizerHint hint)
    {
        // OPTIMIZE FOR (@var = value, @var UNKNOWN)
        if (hint is OptimizeForOptimizerHint optimizeFor)
        {
            var pairs = optimizeFor.Pairs.Select(p =>
            {
                var varName = p.Variable.Name;
                if (p.IsForUnknown)
                    return varName + " " + _style.ApplyKeywordCase("UNKNOWN");
                return varName + " = " + FormatterHelper.ExtractNodeText(p.Value);
            });
            return _style.ApplyKeywordCase("OPTIMIZE FOR") + " (" + string.Join(", ", pairs) + ")";
        }

        // TABLE HINT(object name, hint list)
        if (hint is TableHintsOptimizerHint tableHint)
        {
            var objName = tableHint.ObjectName is null ? "" : FormatterHelper.ExtractNodeText(tableHint.ObjectName);
            if (tableHint.TableHints == null || tableHint.TableHints.Count == 0)
                return _style.ApplyKeywordCase("TABLE HINT") + "(" + objName + ")";
            var hints = tableHint.TableHints.Select(FormatTableHintInOption);
            return _style.ApplyKeywordCase("TABLE HINT") + "(" + objName + ", " + string.Join(", ", hints) + ")";
        }

        // Use hint kind to produce preferred format
        if (hint is LiteralOptimizerHint literal)
        {
            // USE PLAN: emit the whole element from its tokens
            if (literal.HintKind == OptimizerHintKind.UsePlan)
            {
                // USE PLAN is copied from its tokens. If no token stream is available, it goes
                // through the keyword-and-value path below.
                var useHintText = RenderHintTokens(literal);
                if (useHintText != null)
                    return useHintText;
            }

            var keywordText = FormatHintKind(literal.HintKind);
            // A literal hint whose kind has no mapping in FormatHintKind is copied from source
            // text.
            if (keywordText == null)
                return FormatterHelper.ExtractNodeText(hint, _style);

            var valueText = FormatterHelper.ExtractNodeText(literal.Value);

            // Assignment hints use = separator
            if (IsAssignmentHint(literal.HintKind))
                return keywordText + " = " + valueText;

            return keywordText + " " + valueText;
        }

        // Other hint kinds (bare hints like HASH GROUP, ORDER GROUP)
        if (hint != null)
        {
            // A USE PLAN node with no value is handled here; when its tokens are unavailable, only
            // the keyword is written.
            var keywordText = FormatHintKind(hint.HintKind);
            if (keywordText != null)
            {
                // USE PLAN without explicit Value node: emit full token text
                if (hint.HintKind == OptimizerHintKind.UsePlan)
                    return RenderHintTokens(hint) ?? keywordText;
                return keywordText;
            }
        }

        // Fall back to token text
        var raw = FormatterHelper.ExtractNodeText(hint, _style);

        // If parenthesized, scan back to find the preceding keyword (TABLE, LABEL, etc.)
        if (raw.StartsWith('(') && hint.ScriptTokenStream != null && hint.FirstTokenIndex > 0)
        {
            var keywordPrefix = ExtractHintKeywordPrefix(hint);
            if (keywordPrefix.Length > 0)
                return _style.ApplyKeywordCase(keywordPrefix) + " " + raw;
        }

        return raw;
    }

    /// <summary>
    /// Moves the start backward from the node's first token over whitespace, keyword and identifier
    /// tokens, so leading words before the node's span are included. It stops at the first other
    /// token, such as the comma or "(" of the OPTION list. Keyword tokens are cased and other
    /// tokens are copied, then whitespace is normalized and trimmed. Returns null when there is no
    /// token stream or the start index is negative, so callers can fall back.
    /// </summary>
    private string RenderHintTokens(OptimizerHint hint)
    {
        var stream = hint.ScriptTokenStream;
        if (stream == null || hint.FirstTokenIndex < 0)
            return null;
        var first = hint.FirstTokenIndex;
        while (first > 0)
        {
            var prev = stream[first - 1];
            if (prev.TokenType == TSqlTokenType.WhiteSpace)
            {
                first--;
                continue;
            }
            if (!FormatterHelper.IsKeywordToken(prev.TokenType) && prev.TokenType != TSqlTokenType.Identifier)
                break;
            first--;
        }
        var sb = new StringBuilder();
        for (var i = first; i <= hint.LastTokenIndex; i++)
        {
            var tok = stream[i];
            sb.Append(FormatterHelper.IsKeywordToken(tok.TokenType) ? _style.ApplyKeywordCase(tok.Text) : tok.Text);
        }
        return FormatterHelper.NormalizeInlineWhitespace(sb.ToString()).Trim();
    }

    /// <summary>
    /// Collects keyword and identifier tokens going backward from just before the hint, inserting
    /// each at the front so the words keep source order. It stops at a comma, a "(" or any other
    /// token. Words are upper-cased here, and the caller then applies keyword casing. An empty
    /// result means no prefix is used.
    /// </summary>
    static string ExtractHintKeywordPrefix(OptimizerHint hint)
    {
        // Scan backwards in the token stream to find the preceding keyword(s)
        // e.g., tokens before "(" might be "TABLE", or "LABEL", etc.
        var stream = hint.ScriptTokenStream;
        var words = new List<string>();
        for (var i = hint.FirstTokenIndex - 1; i >= 0; i--)
        {
            var tok = stream[i];
            if (tok.TokenType == TSqlTokenType.WhiteSpace)
                continue;
            // Stop at the comma or parenthesis that precedes this hint
            if (tok.TokenType == TSqlTokenType.Comma || tok.TokenType == TSqlTokenType.LeftParenthesis)
                break;
            if (FormatterHelper.IsKeywordToken(tok.TokenType) || tok.TokenType == TSqlTokenType.Identifier)
                words.Insert(0, tok.Text.ToUpperInvariant());
            else
                break;
        }
        return string.Join(" ", words);
    }

    /// <summary>
    /// Only these three kinds use the "KIND = value" form, as in "MAX_GRANT_PERCENT = 10". Other
    /// valued hints use a space, as in "MAXDOP 4".
    /// </summary>
    static bool IsAssignmentHint(OptimizerHintKind kind) =>
        kind == OptimizerHintKind.MinGrantPercent
        || kind == OptimizerHintKind.MaxGrantPercent
        || kind == OptimizerHintKind.Label;

    /// <summary>
    /// Returns null for any kind not listed, which sends callers to the source-text path.
    /// </summary>
    string FormatHintKind(OptimizerHintKind kind) => kind switch
    {
        OptimizerHintKind.HashGroup => _style.ApplyKeywordCase("HASH GROUP"),
        OptimizerHintKind.OrderGroup => _style.ApplyKeywordCase("ORDER GROUP"),
        OptimizerHintKind.ConcatUnion => _style.ApplyKeywordCase("CONCAT UNION"),
        OptimizerHintKind.HashUnion => _style.ApplyKeywordCase("HASH UNION"),
        OptimizerHintKind.MergeUnion => _style.ApplyKeywordCase("MERGE UNION"),
        OptimizerHintKind.KeepUnion => _style.ApplyKeywordCase("KEEP UNION"),
        OptimizerHintKind.LoopJoin => _style.ApplyKeywordCase("LOOP JOIN"),
        OptimizerHintKind.MergeJoin => _style.ApplyKeywordCase("MERGE JOIN"),
        OptimizerHintKind.HashJoin => _style.ApplyKeywordCase("HASH JOIN"),
        OptimizerHintKind.ForceOrder => _style.ApplyKeywordCase("FORCE ORDER"),
        OptimizerHintKind.RobustPlan => _style.ApplyKeywordCase("ROBUST PLAN"),
        OptimizerHintKind.KeepPlan => _style.ApplyKeywordCase("KEEP PLAN"),
        OptimizerHintKind.KeepFixedPlan => _style.ApplyKeywordCase("KEEPFIXED PLAN"),
        OptimizerHintKind.ExpandViews => _style.ApplyKeywordCase("EXPAND VIEWS"),
        OptimizerHintKind.Fast => _style.ApplyKeywordCase("FAST"),
        OptimizerHintKind.MaxDop => _style.ApplyKeywordCase("MAXDOP"),
        OptimizerHintKind.MaxRecursion => _style.ApplyKeywordCase("MAXRECURSION"),
        OptimizerHintKind.Recompile => _style.ApplyKeywordCase("RECOMPILE"),
        OptimizerHintKind.OptimizeFor => _style.ApplyKeywordCase("OPTIMIZE FOR"),
        OptimizerHintKind.ParameterizationSimple => _style.ApplyKeywordCase("PARAMETERIZATION SIMPLE"),
        OptimizerHintKind.ParameterizationForced => _style.ApplyKeywordCase("PARAMETERIZATION FORCED"),
        OptimizerHintKind.Label => _style.ApplyKeywordCase("LABEL"),
        OptimizerHintKind.MinGrantPercent => _style.ApplyKeywordCase("MIN_GRANT_PERCENT"),
        OptimizerHintKind.MaxGrantPercent => _style.ApplyKeywordCase("MAX_GRANT_PERCENT"),
        OptimizerHintKind.IgnoreNonClusteredColumnStoreIndex => _style.ApplyKeywordCase("IGNORE_NONCLUSTERED_COLUMNSTORE_INDEX"),
        OptimizerHintKind.UsePlan => _style.ApplyKeywordCase("USE PLAN"),
        OptimizerHintKind.AlterColumnPlan => _style.ApplyKeywordCase("ALTERCOLUMN PLAN"),
        OptimizerHintKind.ShrinkDBPlan => _style.ApplyKeywordCase("SHRINKDB PLAN"),
        OptimizerHintKind.BypassOptimizerQueue => _style.ApplyKeywordCase("BYPASS OPTIMIZER_QUEUE"),
        OptimizerHintKind.CheckConstraintsPlan => _style.ApplyKeywordCase("CHECKCONSTRAINTS PLAN"),
        OptimizerHintKind.OptimizeCorrelatedUnionAll => _style.ApplyKeywordCase("OPTIMIZE CORRELATED UNION ALL"),
        OptimizerHintKind.NoPerformanceSpool => _style.ApplyKeywordCase("NO_PERFORMANCE_SPOOL"),
        _ => null
    };

    /// <summary>
    /// INDEX with values becomes "INDEX (ix1, ix2)". FORCESEEK with an index becomes "FORCESEEK
    /// (ix)" or "FORCESEEK (ix (a, b))". INDEX or FORCESEEK without those values falls to the
    /// keyword switch. Kinds not listed there are copied from source text.
    /// </summary>
    string FormatTableHintInOption(TableHint th)
    {
        // INDEX (n)
        if (th is IndexTableHint indexHint && indexHint.IndexValues?.Count > 0)
        {
            var values = string.Join(", ", indexHint.IndexValues.Select(FormatterHelper.ExtractNodeText));
            return _style.ApplyKeywordCase("INDEX") + " (" + values + ")";
        }

        // FORCESEEK (index_name [(col_name [, col_name ...])])
        if (th is ForceSeekTableHint forceSeek && forceSeek.IndexValue != null)
        {
            var result = _style.ApplyKeywordCase("FORCESEEK") + " (" + FormatterHelper.ExtractNodeText(forceSeek.IndexValue);
            if (forceSeek.ColumnValues?.Count > 0)
            {
                var cols = string.Join(", ", forceSeek.ColumnValues.Select(c => FormatterHelper.ExtractNodeText(c, _style)));
                result += " (" + cols + ")";
            }
            return result + ")";
        }

        return th.HintKind switch
        {
            TableHintKind.ReadCommitted => _style.ApplyKeywordCase("READCOMMITTED"),
            TableHintKind.ReadUncommitted => _style.ApplyKeywordCase("READUNCOMMITTED"),
            TableHintKind.RepeatableRead => _style.ApplyKeywordCase("REPEATABLEREAD"),
            TableHintKind.Serializable => _style.ApplyKeywordCase("SERIALIZABLE"),
            TableHintKind.NoLock => _style.ApplyKeywordCase("NOLOCK"),
            TableHintKind.HoldLock => _style.ApplyKeywordCase("HOLDLOCK"),
            TableHintKind.UpdLock => _style.ApplyKeywordCase("UPDLOCK"),
            TableHintKind.Rowlock => _style.ApplyKeywordCase("ROWLOCK"),
            TableHintKind.PagLock => _style.ApplyKeywordCase("PAGLOCK"),
            TableHintKind.TabLock => _style.ApplyKeywordCase("TABLOCK"),
            TableHintKind.TabLockX => _style.ApplyKeywordCase("TABLOCKX"),
            TableHintKind.XLock => _style.ApplyKeywordCase("XLOCK"),
            TableHintKind.ReadPast => _style.ApplyKeywordCase("READPAST"),
            TableHintKind.NoWait => _style.ApplyKeywordCase("NOWAIT"),
            TableHintKind.NoExpand => _style.ApplyKeywordCase("NOEXPAND"),
            TableHintKind.Index => _style.ApplyKeywordCase("INDEX"),
            TableHintKind.ForceScan => _style.ApplyKeywordCase("FORCESCAN"),
            TableHintKind.ForceSeek => _style.ApplyKeywordCase("FORCESEEK"),
            TableHintKind.Snapshot => _style.ApplyKeywordCase("SNAPSHOT"),
            TableHintKind.KeepIdentity => _style.ApplyKeywordCase("KEEPIDENTITY"),
            TableHintKind.KeepDefaults => _style.ApplyKeywordCase("KEEPDEFAULTS"),
            TableHintKind.IgnoreConstraints => _style.ApplyKeywordCase("IGNORE_CONSTRAINTS"),
            TableHintKind.IgnoreTriggers => _style.ApplyKeywordCase("IGNORE_TRIGGERS"),
            _ => FormatterHelper.ExtractNodeText(th, _style)
        };
    }

    /// <summary>
    /// Keeps the source spelling by checking identifier tokens in the TOP filter's range,
    /// case-insensitively. The first APPROXIMATE or APPROX found wins, and APPROXIMATE is the
    /// default when neither appears.
    /// </summary>
    protected string GetApproximateKeyword(TopRowFilter top)
    {
        // Scan tokens for APPROXIMATE or APPROX
        var stream = top.ScriptTokenStream;
        for (var i = top.FirstTokenIndex; i <= top.LastTokenIndex; i++)
        {
            if (stream[i].TokenType == TSqlTokenType.Identifier &&
                stream[i].Text.Equals("APPROXIMATE", StringComparison.OrdinalIgnoreCase))
                return _style.ApplyKeywordCase("APPROXIMATE");
            if (stream[i].TokenType == TSqlTokenType.Identifier &&
                stream[i].Text.Equals("APPROX", StringComparison.OrdinalIgnoreCase))
                return _style.ApplyKeywordCase("APPROX");
        }
        return _style.ApplyKeywordCase("APPROXIMATE");
    }
}
