/*
 * Turns ScriptDom expression nodes into formatted T-SQL text. FormatExpression picks a layout by
 * node type and recurses into child expressions through itself. Query bodies inside subqueries, IN
 * and EXISTS go back to the shared SqlNodeFormatter dispatcher, and CASE nodes go to
 * CaseFormatter, so the three call each other recursively. FormatContext.Indent is the absolute
 * column where continuation lines start. Each helper derives a child's indent by adding the width
 * of the text already written before it on the current line. style.AlignClauseBodies switches
 * between block layout, with parentheses on their own lines and the body indented by IndentSize,
 * and aligned layout, where the body continues right after the opening parenthesis. Several node
 * kinds without CASE content are emitted from extracted node text, while graph MATCH predicates
 * and JSON aggregates are regenerated with ScriptDom and collapsed onto one line.
 */
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal sealed class ExpressionFormatter
{
    /// <summary>
    /// Formats whole query expressions found inside subqueries, IN and EXISTS. Every call here
    /// clears AddSemicolon, because the query sits inside an enclosing expression.
    /// </summary>
    private readonly SqlNodeFormatter dispatcher;
    private readonly StyleBase style;
    /// <summary>
    /// Receives both searched and simple CASE expressions, and the same FormatContext is passed on
    /// to it.
    /// </summary>
    private readonly CaseFormatter caseFormatter;

    public ExpressionFormatter(SqlNodeFormatter dispatcher, StyleBase style, CaseFormatter caseFormatter)
    {
        this.dispatcher = dispatcher;
        this.style = style;
        this.caseFormatter = caseFormatter;
    }

    /// <summary>
    /// Switch arms are tested in order, and the first type that matches wins. A type placed after
    /// an arm for one of its base types would never reach its own arm, so keep derived types above
    /// their bases. Any unlisted node falls back to its extracted text, which is then passed
    /// through conversion-paren binding and built-in function casing.
    /// </summary>
    public string FormatExpression(TSqlFragment expression, FormatContext ctx)
    {
        string result = expression switch
        {
            SearchedCaseExpression searched => caseFormatter.FormatSearchedCase(searched, ctx),
            SimpleCaseExpression simple => caseFormatter.FormatSimpleCase(simple, ctx),
            ScalarSubquery ss => FormatScalarSubquery(ss, ctx),
            InPredicate inPred => FormatInPredicate(inPred, ctx),
            BooleanComparisonExpression bce => FormatBooleanComparison(bce, ctx),
            BooleanBinaryExpression bbe => FormatBooleanBinary(bbe, ctx),
            BooleanParenthesisExpression bpe => FormatBooleanParenthesis(bpe, ctx),
            BooleanNotExpression bne => FormatBooleanNot(bne, ctx),
            ExistsPredicate existsPred => FormatExists(existsPred, ctx),
            FunctionCall functionCall => FormatFunctionCall(functionCall, ctx),
            CoalesceExpression coalesce => FormatCoalesce(coalesce, ctx),
            IIfCall iif => FormatIif(iif, ctx),
            BinaryExpression bin => FormatBinaryExpression(bin, ctx),
            ParenthesisExpression pe => FormatParenthesisExpression(pe, ctx),
            BooleanTernaryExpression bt => FormatBooleanTernary(bt, ctx),
            GraphMatchPredicate or GraphMatchRecursivePredicate => FormatGraphMatch(expression),
            ConvertCall convert => FormatConvertCall(convert),
            CastCall cast => FormatCastCall(cast),
            _ => ApplyBuiltInFunctionCasing(FormatterHelper.ExtractNodeText(expression, style))
        };

        // Adds COLLATE only when the formatted text does not already end with the collation name,
        // compared case-insensitively. Text extracted from the source may already carry the
        // clause, for example "name COLLATE Latin1_General_CI_AS", and this check keeps it from
        // being written twice.
        if (expression is PrimaryExpression primary && primary.Collation is not null && !result.EndsWith(primary.Collation.Value, StringComparison.OrdinalIgnoreCase))
            result = result + " " + style.ApplyKeywordCase("COLLATE") + " " + primary.Collation.Value;

        return result;
    }

    /// <summary>
    /// Writes the left operand, an optional NOT, then IN followed by either a subquery or a
    /// comma-separated value list. With neither a subquery nor values, only the text up to "IN " is
    /// produced.
    /// </summary>
    private string FormatInPredicate(InPredicate inPred, FormatContext ctx)
    {
        var sb = new StringBuilder();
        sb.Append(FormatExpression(inPred.Expression, ctx));

        if (inPred.NotDefined)
            sb.Append(" " + style.ApplyKeywordCase("NOT"));

        // Block layout puts IN at the end of the line and the opening parenthesis on its own line
        // at ctx.Indent. The query is indented one IndentSize deeper, and the closing parenthesis
        // returns to ctx.Indent.
        if (inPred.Subquery is not null && !style.AlignClauseBodies)
        {
            sb.Append(" " + style.ApplyKeywordCase("IN"));
            sb.AppendLine();
            sb.AppendLine(FormatterHelper.Indent(ctx.Indent) + "(");
        }
        else
        {
            sb.Append(" " + style.ApplyKeywordCase("IN") + " ");
        }

        if (inPred.Subquery is not null)
        {
            if (!style.AlignClauseBodies)
            {
                var subqueryCtx = ctx with { Indent = ctx.Indent + ctx.IndentSize, AddSemicolon = false };
                string innerQuery = dispatcher.FormatNode(inPred.Subquery.QueryExpression, subqueryCtx);
                sb.AppendLine(innerQuery);
                sb.Append(FormatterHelper.Indent(ctx.Indent) + ")");
            }
            else
            {
                // AlignLongExpression: subquery SELECT aligns with IN subquery, closing paren after trailing content
                sb.Append("(");
                // sb.Length at this point is the width of everything written so far, ending with
                // "(". Continuation lines of the query therefore start under the first character
                // after the parenthesis. For example, ctx.Indent 4 with "a IN (" (6 characters)
                // gives an indent of 10.
                var alignedCtx = ctx with { Indent = ctx.Indent + sb.Length, AddSemicolon = false };
                var innerQueryNode = dispatcher.FormatNode(inPred.Subquery.QueryExpression, alignedCtx);
                // The first line of the query continues directly after "(", so any leading
                // whitespace the dispatcher produced for it is trimmed.
                sb.Append(innerQueryNode.TrimStart());
                sb.Append(")");
            }
        }
        else if (inPred.Values.Count > 0)
        {
            sb.Append("(");
            // Values share the caller's context and are joined on a single line with ", ".
            sb.Append(string.Join(", ", inPred.Values.Select(v => FormatExpression(v, ctx))));
            sb.Append(")");
        }

        return sb.ToString();
    }

    /// <summary>
    /// There are three layouts. Aligned layout and inline context both put the query directly after
    /// "(" and indent its continuation lines one column for the width of that parenthesis. Block
    /// layout puts the query on its own lines, IndentSize deeper, and places the closing
    /// parenthesis at ctx.Indent.
    /// </summary>
    private string FormatScalarSubquery(ScalarSubquery ssq, FormatContext ctx)
    {
        if (style.AlignClauseBodies)
        {
            // AlignLongExpression: SELECT aligns with opening paren, closing paren follows query
            var alignedSb = new StringBuilder();
            alignedSb.Append("(");
            // The +1 accounts for the opening parenthesis, so continuation lines of the SELECT
            // line up under its first keyword.
            var alignedCtx = ctx with { Indent = ctx.Indent + 1, AddSemicolon = false };
            var alignedQuery = dispatcher.FormatNode(ssq.QueryExpression, alignedCtx);
            alignedSb.Append(alignedQuery.TrimStart());
            alignedSb.Append(")");
            return alignedSb.ToString();
        }

        if (ctx.IsInline)
        {
            // Re-dispatch the subquery body via SqlNodeFormatter so any SELECT (including
            // UNION / UNION ALL combinations) goes through its normal dispatch path.
            var inlineSb = new StringBuilder();
            var inlineCtx = ctx with { Indent = ctx.Indent + 1, AddSemicolon = false };
            var innerQuery = dispatcher.FormatNode(ssq.QueryExpression, inlineCtx);
            inlineSb.Append("(");
            inlineSb.Append(innerQuery.TrimStart());
            inlineSb.Append(")");
            return inlineSb.ToString();
        }

        // Block layout: "(" ends the current line, and the query lines and ")" follow on their own
        // lines.
        var sb = new StringBuilder();
        sb.AppendLine("(");
        var subqueryCtx = ctx with { Indent = ctx.Indent + ctx.IndentSize, AddSemicolon = false };
        var indentedQuery = dispatcher.FormatNode(ssq.QueryExpression, subqueryCtx);
        sb.AppendLine(indentedQuery);
        sb.Append(FormatterHelper.Indent(ctx.Indent) + ")");
        return sb.ToString();
    }

    /// <summary>
    /// The right operand is indented past "left op ", so a multi-line right side such as a CASE
    /// lines up after the operator. For example, ctx.Indent 8 with "a.Id = " (7 characters) gives a
    /// right indent of 15. Comparison types not listed in the switch are written as "=".
    /// </summary>
    private string FormatBooleanComparison(BooleanComparisonExpression bce, FormatContext ctx)
    {
        string left = FormatExpression(bce.FirstExpression, ctx);
        string op = bce.ComparisonType switch
        {
            BooleanComparisonType.Equals => "=",
            BooleanComparisonType.NotEqualToBrackets => "<>",
            BooleanComparisonType.NotEqualToExclamation => "!=",
            BooleanComparisonType.GreaterThan => ">",
            BooleanComparisonType.GreaterThanOrEqualTo => ">=",
            BooleanComparisonType.LessThan => "<",
            BooleanComparisonType.LessThanOrEqualTo => "<=",
            BooleanComparisonType.NotLessThan => "!<",
            BooleanComparisonType.NotGreaterThan => "!>",
            BooleanComparisonType.LeftOuterJoin => "*=",
            BooleanComparisonType.RightOuterJoin => "=*",
            BooleanComparisonType.IsDistinctFrom => style.ApplyKeywordCase("IS DISTINCT FROM"),
            BooleanComparisonType.IsNotDistinctFrom => style.ApplyKeywordCase("IS NOT DISTINCT FROM"),
            _ => "="
        };

        string opSegment = left + " " + op + " ";
        int rightIndent = ctx.Indent + opSegment.Length;
        string right = FormatExpression(bce.SecondExpression, ctx.AtIndent(rightIndent));

        return opSegment + right;
    }

    /// <summary>
    /// Without SplitBooleanBinary, the whole predicate stays on one line. With it, the left side is
    /// formatted recursively, then a line break, the operator at ctx.Indent and the right side.
    /// Nested AND/OR operands recurse through FormatExpression, so each operator in the chain
    /// begins its own line at the same column.
    /// </summary>
    private string FormatBooleanBinary(BooleanBinaryExpression bbe, FormatContext ctx)
    {
        if (!ctx.SplitBooleanBinary)
        {
            // Predicate contains GRAPH MATCH content (HASANY, MATCH, multi-line
            // subscripts, etc.). DisableWhitespaceComments preserves user
            // whitespace verbatim, so route through Microsoft.SqlServer.TransactSql.ScriptDom's
            // canonical generator instead and collapse to a single line.
            if (ContainsGraphMatch(bbe))
                return FormatGraphMatch(bbe);
            return FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(bbe, style));
        }

        string left = FormatExpression(bbe.FirstExpression, ctx);
        string op = bbe.BinaryExpressionType == BooleanBinaryExpressionType.And
            ? style.ApplyKeywordCase("AND")
            : style.ApplyKeywordCase("OR");

        // When SplitParenthesizedOr is active and the right side is a parenthesized
        // OR, give it a fresh context with the indent past the operator prefix
        // (e.g. AND + space = 4 chars).
        FormatContext rightCtx;
        // The right operand only gets a deeper context when it is a parenthesized OR. The deeper
        // indent lets FormatBooleanParenthesis line the OR branches up under the text that follows
        // the operator.
        if (ctx.SplitParenthesizedOr &&
            bbe.SecondExpression is BooleanParenthesisExpression rpe &&
            rpe.Expression is BooleanBinaryExpression rInner &&
            rInner.BinaryExpressionType == BooleanBinaryExpressionType.Or)
        {
            // op.Length + 1 is the operator plus its trailing space: 4 for AND and 3 for OR.
            rightCtx = ctx.AtIndent(ctx.Indent + op.Length + 1);
        }
        else
        {
            rightCtx = ctx;
        }
        string right = FormatExpression(bbe.SecondExpression, rightCtx);

        return left + Environment.NewLine + FormatterHelper.Indent(ctx.Indent) + op + " " + right;
    }

    /// <summary>
    /// A parenthesized OR under SplitParenthesizedOr is split, with its lines indented one column
    /// in aligned layout (the width of "(") or one IndentSize in block layout. Any other
    /// parenthesized boolean is formatted with SplitBooleanBinary off, so its AND/OR chain stays on
    /// a single line.
    /// </summary>
    private string FormatBooleanParenthesis(BooleanParenthesisExpression bpe, FormatContext ctx)
    {
        if (ctx.SplitParenthesizedOr && bpe.Expression is BooleanBinaryExpression inner
            && inner.BinaryExpressionType == BooleanBinaryExpressionType.Or)
        {
            int extra = style.AlignClauseBodies ? 1 : ctx.IndentSize;
            var innerCtx = ctx.AtIndent(ctx.Indent + extra);
            string innerText = FormatExpression(bpe.Expression, innerCtx);
            return "(" + innerText + ")";
        }

        // Turning SplitBooleanBinary off in the copied context also affects every boolean nested
        // inside this parenthesis, not just the direct one.
        return "(" + FormatExpression(bpe.Expression, ctx with { SplitBooleanBinary = false }) + ")";
    }

    private string FormatBooleanNot(BooleanNotExpression bne, FormatContext ctx)
    {
        string notPrefix = style.ApplyKeywordCase("NOT") + " ";

        // In block layout outside inline context, NOT EXISTS keeps the caller's indent.
        // FormatExists places its parentheses on their own lines at that column, so a deeper
        // indent would shift the block.
        if (!style.AlignClauseBodies)
        {
            if (bne.Expression is ExistsPredicate existsPred && !ctx.IsInline)
                return notPrefix + FormatExists(existsPred, ctx);
        }

        // Other operands are indented by the width of the "NOT " prefix, so their continuation
        // lines sit under the operand's first character.
        return notPrefix + FormatExpression(bne.Expression, ctx.AtIndent(ctx.Indent + notPrefix.Length));
    }

    /// <summary>
    /// Block layout writes EXISTS, then "(" on its own line at ctx.Indent, the query one IndentSize
    /// deeper, and ")" back at ctx.Indent. Aligned layout writes "EXISTS (" and continues the query
    /// on the same line.
    /// </summary>
    private string FormatExists(ExistsPredicate ep, FormatContext ctx)
    {
        var sb = new StringBuilder();

        if (!style.AlignClauseBodies)
        {
            sb.AppendLine(style.ApplyKeywordCase("EXISTS"));
            int baseIndent = ctx.Indent;
            sb.AppendLine(FormatterHelper.Indent(baseIndent) + "(");
            int queryIndent = baseIndent + ctx.IndentSize;
            var subqueryCtx = ctx with { Indent = queryIndent, AddSemicolon = false };
            sb.AppendLine(dispatcher.FormatNode(ep.Subquery.QueryExpression, subqueryCtx));
            sb.Append(FormatterHelper.Indent(baseIndent) + ")");
        }
        else
        {
            // AlignLongExpression: content of the subquery aligns with "EXISTS ("
            string existsPrefix = style.ApplyKeywordCase("EXISTS") + " (";
            sb.Append(existsPrefix);
            // The indent adds the prefix width, 8 characters for "EXISTS (", so that later query
            // lines line up with the first line's body.
            var prefixCtx = ctx with { Indent = ctx.Indent + existsPrefix.Length, AddSemicolon = false };
            // Dispatch through SqlNodeFormatter so any statement kind (SELECT, INSERT,
            // DELETE, UPDATE, ...) gets its own dispatch path. The body starts at the
            // column right after the prefix, so the indent includes the prefix length.
            var bodyText = dispatcher.FormatNode(ep.Subquery.QueryExpression, prefixCtx);
            var trimmedBody = bodyText.TrimStart();
            sb.Append(trimmedBody);
            sb.Append(")");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Checks run in order. Any OVER clause in block layout goes to FormatWindowFunction. In
    /// aligned layout, an OVER clause with CASE inside its PARTITION BY or ORDER BY goes to
    /// FormatWindowFunctionInline. Other calls are rebuilt only when a parameter contains CASE or
    /// is a CAST/CONVERT; otherwise the extracted text is used.
    /// </summary>
    private string FormatFunctionCall(FunctionCall fc, FormatContext ctx)
    {
        if (fc.OverClause is not null && !style.AlignClauseBodies)
            return FormatWindowFunction(fc, ctx);
        if (fc.OverClause is not null && OverContainsCase(fc.OverClause))
            return FormatWindowFunctionInline(fc, ctx);

        bool hasCase = fc.Parameters.Any(p =>
        {
            if (ContainsCase(p))
                return true;

            // CAST and CONVERT parameters count as "hasCase" here so that they go through
            // FormatCastCall and FormatConvertCall instead of being copied as raw text.
            return p is CastCall or ConvertCall;
        });

        if (!hasCase)
        {
            // JSON_OBJECTAGG and JSON_ARRAYAGG are regenerated with ScriptDom and kept on one line
            // instead of being copied from extracted text.
            if (IsJsonAggregate(fc))
                return FormatterHelper.NormalizeInlineWhitespace(GenerateWithScriptDom(fc));

            string rawText = FormatterHelper.ExtractNodeText(fc, style);
            // The name is recased only for calls without a target, where the function name is the
            // first thing in the text.
            if (fc.CallTarget is null)
                rawText = ApplyFunctionNameCasing(rawText, fc.FunctionName.Value);
            return ApplyBuiltInFunctionCasing(rawText);
        }

        if (IsJsonAggregate(fc))
            return FormatterHelper.NormalizeInlineWhitespace(GenerateWithScriptDom(fc));

        var sb = new StringBuilder();
        if (fc.CallTarget is not null)
        {
            string target = FormatterHelper.ExtractNodeText(fc.CallTarget, style);
            sb.Append(target);
            // A dot is added only when the extracted target text does not already end in one, so
            // "dbo." and "dbo" both become "dbo.".
            if (!target.EndsWith('.'))
                sb.Append('.');
        }

        sb.Append(style.ApplyKeywordCase(fc.FunctionName.Value)).Append('(');

        // UNIQUE_ROW_FILTER: ALL / DISTINCT inside function call, e.g. COUNT(DISTINCT col).
        if (fc.UniqueRowFilter == UniqueRowFilter.All)
            sb.Append(style.ApplyKeywordCase("ALL")).Append(' ');
        else if (fc.UniqueRowFilter == UniqueRowFilter.Distinct)
            sb.Append(style.ApplyKeywordCase("DISTINCT")).Append(' ');

        var paramSb = new StringBuilder();
        paramSb.Append(sb);
        // Every parameter gets the same indent: ctx.Indent plus the width of the name, the "(" and
        // any ALL/DISTINCT. For example, ctx.Indent 4 with "SUM(DISTINCT " (13 characters) gives
        // 17. Later parameters still use this indent, even though they start further along the
        // line.
        int paramIndent = ctx.Indent + sb.Length;
        for (int i = 0; i < fc.Parameters.Count; i++)
        {
            if (i > 0) paramSb.Append(", ");
            paramSb.Append(FormatExpression(fc.Parameters[i], ctx.AtIndent(paramIndent).WithInline(true)));
        }
        paramSb.Append(")");
        if (fc.WithinGroupClause is not null)
            paramSb.Append(" " + FormatterHelper.ExtractNodeText(fc.WithinGroupClause, style));

        if (fc.IgnoreRespectNulls is not null && fc.IgnoreRespectNulls.Count > 0)
            paramSb.Append(" " + string.Join(" ", fc.IgnoreRespectNulls.Select(id => style.ApplyKeywordCase(id.Value))));

        // This is only reached in aligned layout when the OVER clause has no CASE inside. The OVER
        // clause is then copied from extracted text and collapsed to one line.
        if (fc.OverClause is not null)
            paramSb.Append(" " + FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(fc.OverClause, style)));

        return paramSb.ToString();
    }

    /// <summary>
    /// Builds the same call head as FormatFunctionCall, then lays out OVER as a block. OVER sits on
    /// the head's last line, "(" is on its own line at overIndent, PARTITION BY and ORDER BY are
    /// one IndentSize deeper, and ")" is back at overIndent.
    /// </summary>
    private string FormatWindowFunction(FunctionCall fc, FormatContext ctx)
    {
        if (IsJsonAggregate(fc))
            return FormatterHelper.NormalizeInlineWhitespace(GenerateWithScriptDom(fc));

        var sb = new StringBuilder();
        if (fc.CallTarget is not null)
        {
            string target = FormatterHelper.ExtractNodeText(fc.CallTarget, style);
            sb.Append(target);
            if (!target.EndsWith('.'))
                sb.Append('.');
        }

        sb.Append(style.ApplyKeywordCase(fc.FunctionName.Value)).Append('(');

        if (fc.UniqueRowFilter == UniqueRowFilter.All)
            sb.Append(style.ApplyKeywordCase("ALL")).Append(' ');
        else if (fc.UniqueRowFilter == UniqueRowFilter.Distinct)
            sb.Append(style.ApplyKeywordCase("DISTINCT")).Append(' ');

        var paramSb = new StringBuilder();
        paramSb.Append(sb);
        int paramIndent = ctx.Indent + sb.Length;
        for (int i = 0; i < fc.Parameters.Count; i++)
        {
            if (i > 0) paramSb.Append(", ");
            paramSb.Append(FormatExpression(fc.Parameters[i], ctx.AtIndent(paramIndent).WithInline(true)));
        }
        paramSb.Append(")");

        if (fc.WithinGroupClause is not null)
            paramSb.Append(" " + FormatterHelper.ExtractNodeText(fc.WithinGroupClause, style));

        if (fc.IgnoreRespectNulls is not null && fc.IgnoreRespectNulls.Count > 0)
        {
            string nulls = string.Join(" ", fc.IgnoreRespectNulls.Select(id => style.ApplyKeywordCase(id.Value)));
            paramSb.Append(" " + nulls);
        }

        var over = fc.OverClause;
        bool hasPartitions = over.Partitions is not null && over.Partitions.Count > 0;
        bool hasOrderBy = over.OrderByClause is not null;

        // A named window with no other content becomes "OVER name". With extra content, the
        // extracted OVER text is used as it stands, and the method returns early.
        if (over.WindowName is not null)
        {
            if (!hasPartitions && !hasOrderBy && over.WindowFrameClause is null)
                paramSb.Append(" " + style.ApplyKeywordCase("OVER") + " " + over.WindowName.Value);
            else
                paramSb.Append(" " + FormatterHelper.ExtractNodeText(over, style));
            return paramSb.ToString();
        }

        // An OVER with neither partitions nor ordering is written as "OVER ()". A frame clause is
        // written only in the ORDER BY branch below.
        if (!hasPartitions && !hasOrderBy)
        {
            paramSb.Append(" " + style.ApplyKeywordCase("OVER") + " ()");
            return paramSb.ToString();
        }

        // In inline context the indent is pulled back by 5 and clamped at zero. For example, 12
        // becomes 7 and 3 becomes 0. Outside inline context, ctx.Indent is used as it is.
        int overIndent = ctx.IsInline
            ? Math.Max(0, ctx.Indent - 5)
            : ctx.Indent;
        int clauseIndent = overIndent + ctx.IndentSize;

        paramSb.AppendLine(" " + style.ApplyKeywordCase("OVER"));
        paramSb.AppendLine(FormatterHelper.Indent(overIndent) + "(");

        var parts = new List<string>();

        if (hasPartitions && over.Partitions is not null)
        {
            string partPrefix = style.ApplyKeywordCase("PARTITION BY") + " ";
            // Partition expressions are indented past "PARTITION BY " so that any multi-line item
            // lines up after the prefix, while the items themselves are joined on one line.
            var partCtx = ctx.AtIndent(clauseIndent + partPrefix.Length);
            var partItems = over.Partitions.Select(p => FormatExpression(p, partCtx)).ToList();
            parts.Add(FormatterHelper.Indent(clauseIndent) + partPrefix + string.Join(", ", partItems));
        }

        if (hasOrderBy && over.OrderByClause is not null)
        {
            string orderPrefix = style.ApplyKeywordCase("ORDER BY") + " ";
            int orderIndent = clauseIndent + orderPrefix.Length;
            var orderItems = new List<string>();
            foreach (var item in over.OrderByClause.OrderByElements)
            {
                // An ORDER BY item that is itself a window function is indented at the clause
                // column rather than after the "ORDER BY " prefix. That keeps its own OVER block
                // from drifting right.
                var itemCtx = item.Expression is FunctionCall { OverClause: not null } ? ctx.AtIndent(clauseIndent) : ctx.AtIndent(orderIndent);
                string text = FormatExpression(item.Expression, itemCtx);
                if (item.SortOrder == SortOrder.Descending)
                    text += " " + style.ApplyKeywordCase("DESC");
                else if (item.SortOrder == SortOrder.Ascending)
                    text += " " + style.ApplyKeywordCase("ASC");
                orderItems.Add(text);
            }

            // If any item spans several lines, the items are put one per line, aligned at
            // orderIndent. For example, clauseIndent 8 plus "ORDER BY " (9 characters) gives
            // column 17. Otherwise all items stay on one line.
            if (orderItems.Any(p => p.Contains('\n')))
                parts.Add(FormatterHelper.Indent(clauseIndent) + orderPrefix + string.Join("," + Environment.NewLine + FormatterHelper.Indent(orderIndent), orderItems));
            else
                parts.Add(FormatterHelper.Indent(clauseIndent) + orderPrefix + string.Join(", ", orderItems));

            if (over.WindowFrameClause is not null)
                parts.Add(FormatterHelper.Indent(clauseIndent) + FormatWindowFrame(over.WindowFrameClause));
        }

        // The clause lines are joined with line breaks, and AppendLine ends the last one before
        // the closing parenthesis.
        paramSb.AppendLine(string.Join(Environment.NewLine, parts));
        paramSb.Append(FormatterHelper.Indent(overIndent) + ")");
        return paramSb.ToString();
    }

    /// <summary>
    /// Any ternary type other than Between is written as NOT BETWEEN. Both bounds are formatted in
    /// inline context, so the whole predicate normally stays on one line.
    /// </summary>
    private string FormatBooleanTernary(BooleanTernaryExpression bte, FormatContext ctx)
    {
        string first = FormatExpression(bte.FirstExpression, ctx);
        string op = bte.TernaryExpressionType == BooleanTernaryExpressionType.Between
            ? style.ApplyKeywordCase("BETWEEN")
            : style.ApplyKeywordCase("NOT BETWEEN");
        string second = FormatExpression(bte.SecondExpression, ctx.WithInline(true));
        string third = FormatExpression(bte.ThirdExpression, ctx.WithInline(true));
        return first + " " + op + " " + second + " " + style.ApplyKeywordCase("AND") + " " + third;
    }

    /// <summary>
    /// A frame without a Bottom is a single boundary, such as "ROWS UNBOUNDED PRECEDING". Otherwise
    /// it is written as "BETWEEN top AND bottom".
    /// </summary>
    private string FormatWindowFrame(WindowFrameClause frame)
    {
        string type = frame.WindowFrameType == WindowFrameType.Rows
            ? style.ApplyKeywordCase("ROWS")
            : style.ApplyKeywordCase("RANGE");

        if (frame.Bottom is null)
            return type + " " + FormatFrameBoundary(frame.Top);

        return type + " " + style.ApplyKeywordCase("BETWEEN") + " " + FormatFrameBoundary(frame.Top)
            + " " + style.ApplyKeywordCase("AND") + " " + FormatFrameBoundary(frame.Bottom);
    }

    private string FormatFrameBoundary(WindowDelimiter delimiter)
    {
        // Offset boundaries take their value from extracted text followed by PRECEDING or
        // FOLLOWING. Unlisted delimiter types fall back to the extracted text of the whole
        // delimiter.
        return delimiter.WindowDelimiterType switch
        {
            WindowDelimiterType.UnboundedPreceding => style.ApplyKeywordCase("UNBOUNDED PRECEDING"),
            WindowDelimiterType.UnboundedFollowing => style.ApplyKeywordCase("UNBOUNDED FOLLOWING"),
            WindowDelimiterType.CurrentRow => style.ApplyKeywordCase("CURRENT ROW"),
            WindowDelimiterType.ValuePreceding => FormatterHelper.ExtractNodeText(delimiter.OffsetValue) + " " + style.ApplyKeywordCase("PRECEDING"),
            WindowDelimiterType.ValueFollowing => FormatterHelper.ExtractNodeText(delimiter.OffsetValue) + " " + style.ApplyKeywordCase("FOLLOWING"),
            _ => FormatterHelper.ExtractNodeText(delimiter)
        };
    }

    /// <summary>
    /// Keeps the call and its OVER clause on one line, which is used for aligned layout when CASE
    /// appears inside OVER. Unlike the other builders, parameters are indented at ctx.Indent
    /// itself.
    /// </summary>
    private string FormatWindowFunctionInline(FunctionCall fc, FormatContext ctx)
    {
        var sb = new StringBuilder();
        if (fc.CallTarget is not null)
        {
            string target = FormatterHelper.ExtractNodeText(fc.CallTarget, style);
            sb.Append(target);
            if (!target.EndsWith('.'))
                sb.Append('.');
        }

        string funcName = style.ApplyKeywordCase(fc.FunctionName.Value);
        sb.Append(funcName + "(");

        if (fc.UniqueRowFilter == UniqueRowFilter.All)
            sb.Append(style.ApplyKeywordCase("ALL") + " ");
        else if (fc.UniqueRowFilter == UniqueRowFilter.Distinct)
            sb.Append(style.ApplyKeywordCase("DISTINCT") + " ");

        for (int i = 0; i < fc.Parameters.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(FormatExpression(fc.Parameters[i], ctx.AtIndent(ctx.Indent).WithInline(true)));
        }
        sb.Append(")");

        if (fc.WithinGroupClause is not null)
            sb.Append(" " + FormatterHelper.ExtractNodeText(fc.WithinGroupClause, style));

        if (fc.IgnoreRespectNulls is not null && fc.IgnoreRespectNulls.Count > 0)
        {
            string nulls = string.Join(" ", fc.IgnoreRespectNulls.Select(id => style.ApplyKeywordCase(id.Value)));
            sb.Append(" " + nulls);
        }

        var over = fc.OverClause;
        if (over.WindowName is not null)
        {
            bool hasContent = (over.Partitions is not null && over.Partitions.Count > 0) || over.OrderByClause is not null || over.WindowFrameClause is not null;
            if (hasContent)
                sb.Append(" " + FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(over, style)));
            else
                sb.Append(" " + style.ApplyKeywordCase("OVER") + " " + over.WindowName.Value);
            return sb.ToString();
        }

        sb.Append(" " + style.ApplyKeywordCase("OVER") + " (");
        // overStartCol is the column just after "OVER (". PARTITION BY and ORDER BY items are
        // indented past their prefixes from this column, so a multi-line CASE in them lines up
        // after the prefix on the first line.
        int overStartCol = ctx.Indent + sb.Length;

        var parts = new List<string>();

        if (over.Partitions is not null && over.Partitions.Count > 0)
        {
            string partPrefix = style.ApplyKeywordCase("PARTITION BY") + " ";
            var partText = string.Join(", ", over.Partitions.Select(p => FormatExpression(p, ctx.AtIndent(overStartCol + partPrefix.Length).WithInline(true))));
            parts.Add(partPrefix + partText);
        }

        if (over.OrderByClause is not null)
        {
            string orderPrefix = style.ApplyKeywordCase("ORDER BY") + " ";
            int orderPrefixIndent = overStartCol + orderPrefix.Length;
            var orderItems = new List<string>();
            foreach (var item in over.OrderByClause.OrderByElements)
            {
                string text = FormatExpression(item.Expression, ctx.AtIndent(orderPrefixIndent).WithInline(true));
                if (item.SortOrder == SortOrder.Descending)
                    text += " " + style.ApplyKeywordCase("DESC");
                else if (item.SortOrder == SortOrder.Ascending)
                    text += " " + style.ApplyKeywordCase("ASC");
                orderItems.Add(text);
            }
            parts.Add(orderPrefix + string.Join(", ", orderItems));
        }

        if (over.WindowFrameClause is not null)
            parts.Add(FormatWindowFrame(over.WindowFrameClause));

        // The parts are separated by single spaces. A line break can only come from a nested
        // expression such as CASE.
        sb.Append(string.Join(" ", parts));
        sb.Append(")");

        return sb.ToString();
    }

    /// <summary>
    /// Only partition and ORDER BY expressions are checked; the frame clause is ignored.
    /// </summary>
    private static bool OverContainsCase(OverClause over)
    {
        if (over.Partitions is not null && over.Partitions.Any(ContainsCase))
            return true;

        if (over.OrderByClause is not null)
        {
            if (over.OrderByClause.OrderByElements.Any(e => ContainsCase(e.Expression)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces only the first case-insensitive occurrence of the name. For example, "getdate()"
    /// becomes "GETDATE()" under upper casing. The text is returned unchanged when the casing would
    /// not change the name or when the name is not found.
    /// </summary>
    private string ApplyFunctionNameCasing(string text, string originalName)
    {
        string desired = style.ApplyKeywordCase(originalName);
        if (desired == originalName)
            return text;

        int idx = text.IndexOf(originalName, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return text;

        return string.Concat(text.AsSpan(0, idx), desired, text.AsSpan(idx + originalName.Length));
    }

    /// <summary>
    /// Conversion-function parenthesis binding is applied in every case. The built-in casing pass
    /// is skipped when keyword casing is Uppercase.
    /// </summary>
    private string ApplyBuiltInFunctionCasing(string text)
    {
        text = FormatterHelper.BindConversionFunctionParens(text);
        if (style.KeywordCasing == KeywordCasing.Uppercase)
            return text;

        return FormatterHelper.ApplyBuiltInFunctionCasing(text, style);
    }

    /// <summary>
    /// The visitor walks the whole subtree, and once a graph MATCH predicate is found, Found stays
    /// true.
    /// </summary>
    private static bool ContainsGraphMatch(TSqlFragment node)
    {
        var detector = new GraphMatchDetector();
        node.Accept(detector);
        return detector.Found;
    }

    private string FormatGraphMatch(TSqlFragment expression)
    {
        return FormatterHelper.NormalizeInlineWhitespace(GenerateWithScriptDom(expression));
    }

    /// <summary>
    /// Uses ScriptDom's SQL 180 generator with the style's fallback options, and trims the
    /// whitespace around the generated script.
    /// </summary>
    private string GenerateWithScriptDom(TSqlFragment fragment)
    {
        var generator = new Sql180ScriptGenerator(style.FallbackOptions);
        generator.GenerateScript(fragment, out var script);
        return script.Trim();
    }

    private sealed class GraphMatchDetector : TSqlFragmentVisitor
    {
        public bool Found { get; private set; }

        public override void Visit(GraphMatchPredicate node)
        {
            Found = true;
        }

        public override void Visit(GraphMatchRecursivePredicate node)
        {
            Found = true;
        }
    }

    /// <summary>
    /// Compares the function name case-insensitively, so any casing of these two names matches.
    /// </summary>
    private static bool IsJsonAggregate(FunctionCall fc) =>
        fc.FunctionName.Value.Equals("JSON_OBJECTAGG", StringComparison.OrdinalIgnoreCase) ||
        fc.FunctionName.Value.Equals("JSON_ARRAYAGG", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the call as CONVERT(type, expression[, style]). The type goes through
    /// FormatDataTypeReference, and the expression and style come from extracted text.
    /// </summary>
    private string FormatConvertCall(ConvertCall cc)
    {
        var sb = new StringBuilder();
        sb.Append(style.ApplyKeywordCase("CONVERT") + "(");
        sb.Append(FormatDataTypeReference(cc.DataType));
        sb.Append(", ");
        sb.Append(FormatterHelper.BindConversionFunctionParens(FormatterHelper.ExtractNodeText(cc.Parameter, style)));
        if (cc.Style is not null)
            sb.Append(", " + FormatterHelper.ExtractNodeText(cc.Style, style));
        sb.Append(")");
        return sb.ToString();
    }

    /// <summary>
    /// Builds the call as CAST(expression AS type). Only the keywords and the type name are
    /// recased.
    /// </summary>
    private string FormatCastCall(CastCall cast)
    {
        var sb = new StringBuilder();
        sb.Append(style.ApplyKeywordCase("CAST") + "(");
        sb.Append(FormatterHelper.BindConversionFunctionParens(FormatterHelper.ExtractNodeText(cast.Parameter, style)));
        sb.Append(" " + style.ApplyKeywordCase("AS") + " ");
        sb.Append(FormatDataTypeReference(cast.DataType));
        sb.Append(")");
        return sb.ToString();
    }

    private string FormatDataTypeReference(DataTypeReference dataType)
    {
        // The type name comes from the SqlDataTypeOption enum name passed through keyword casing.
        // For example, VarChar with parameter 50 becomes "VARCHAR(50)" under upper casing.
        if (dataType is SqlDataTypeReference sqlDt)
        {
            string typeName = style.ApplyKeywordCase(sqlDt.SqlDataTypeOption.ToString());
            if (sqlDt.Parameters.Count > 0)
            {
                var paramStrings = sqlDt.Parameters.Select(p => FormatterHelper.ExtractNodeText(p)).ToList();
                return typeName + "(" + string.Join(", ", paramStrings) + ")";
            }
            return typeName;
        }

        if (dataType is XmlDataTypeReference)
            return style.ApplyKeywordCase("XML");

        // Types that are neither SQL nor XML types, such as user-defined ones, fall back to their
        // extracted text.
        return FormatterHelper.ExtractNodeText(dataType, style);
    }

    /// <summary>
    /// COALESCE is rebuilt only when an argument contains CASE; otherwise the extracted text is
    /// returned. Every argument is indented past the name and its parenthesis, so ctx.Indent 4 with
    /// "COALESCE(" (9 characters) gives 13.
    /// </summary>
    private string FormatCoalesce(CoalesceExpression ce, FormatContext ctx)
    {
        bool hasCase = ce.Expressions.Any(e => ContainsCase(e));
        if (!hasCase)
            return FormatterHelper.ExtractNodeText(ce, style);

        var sb = new StringBuilder();
        // SpaceBeforeBuiltInParenthesis adds a space before "(", and funcName's length, and so the
        // argument indent, includes it.
        string funcName = style.ApplyKeywordCase("COALESCE") + (style.SpaceBeforeBuiltInParenthesis ? " (" : "(");
        sb.Append(funcName);
        int argIndent = ctx.Indent + funcName.Length;
        for (int i = 0; i < ce.Expressions.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(FormatExpression(ce.Expressions[i], ctx.AtIndent(argIndent).WithInline(true)));
        }
        sb.Append(")");
        return sb.ToString();
    }

    /// <summary>
    /// IIF is rebuilt only when one of its three parts contains CASE. All three are indented past
    /// "IIF (", which is ctx.Indent + 5.
    /// </summary>
    private string FormatIif(IIfCall iif, FormatContext ctx)
    {
        bool hasCase = ContainsCase(iif.Predicate) || ContainsCase(iif.ThenExpression) || ContainsCase(iif.ElseExpression);
        if (!hasCase)
            return FormatterHelper.ExtractNodeText(iif, style);

        var sb = new StringBuilder();
        string iifName = style.ApplyKeywordCase("IIF") + " (";
        sb.Append(iifName);
        int argIndent = ctx.Indent + iifName.Length;
        sb.Append(FormatExpression(iif.Predicate, ctx.AtIndent(argIndent).WithInline(true)));
        sb.Append(", ");
        sb.Append(FormatExpression(iif.ThenExpression, ctx.AtIndent(argIndent).WithInline(true)));
        sb.Append(", ");
        sb.Append(FormatExpression(iif.ElseExpression, ctx.AtIndent(argIndent).WithInline(true)));
        sb.Append(")");
        return sb.ToString();
    }

    /// <summary>
    /// There are three shapes. With CASE on both sides, the line breaks after the operator and the
    /// second operand starts at ctx.Indent. With CASE only on the left, the second operand follows
    /// on the same line. With CASE only on the right, the second operand is indented past "first op
    /// " so its lines align after the operator.
    /// </summary>
    private string FormatBinaryExpression(BinaryExpression be, FormatContext ctx)
    {
        bool firstHasCase = ContainsCase(be.FirstExpression);
        bool secondHasCase = ContainsCase(be.SecondExpression);

        if (!firstHasCase && !secondHasCase)
            return FormatterHelper.ExtractNodeText(be);

        string op = FormatterHelper.BinaryOperatorText(be.BinaryExpressionType);
        // Operator types that BinaryOperatorText does not map return null, and the expression then
        // falls back to its extracted text.
        if (op is null)
            return FormatterHelper.ExtractNodeText(be, style);

        string firstText = FormatExpression(be.FirstExpression, ctx.WithInline(true));

        if (firstHasCase && secondHasCase)
        {
            string secondText = FormatExpression(be.SecondExpression, ctx.WithInline(true));
            return firstText + " " + op + Environment.NewLine + FormatterHelper.Indent(ctx.Indent) + secondText;
        }
        if (firstHasCase)
        {
            string secondText = FormatExpression(be.SecondExpression, ctx.WithInline(true));
            return firstText + " " + op + " " + secondText;
        }

        // For example, ctx.Indent 4 with "x + " (4 characters) gives an alignment indent of 8 for
        // a right-hand CASE.
        string opSegment = firstText + " " + op + " ";
        int alignIndent = ctx.Indent + opSegment.Length;
        string alignedSecondText = FormatExpression(be.SecondExpression, ctx.AtIndent(alignIndent).WithInline(true));
        return opSegment + alignedSecondText;
    }

    private string FormatParenthesisExpression(ParenthesisExpression pe, FormatContext ctx)
    {
        // In block layout a parenthesized scalar subquery is handed straight to
        // FormatScalarSubquery, which writes its own parentheses, so no extra pair is added here.
        if (pe.Expression is ScalarSubquery ssq && !style.AlignClauseBodies)
            return FormatScalarSubquery(ssq, ctx);

        bool hasCase = ContainsCase(pe.Expression);
        if (!hasCase)
            return FormatterHelper.ExtractNodeText(pe);

        // The +1 is the width of the opening parenthesis, so a multi-line CASE inside lines up
        // under its first character.
        string innerText = FormatExpression(pe.Expression, ctx.AtIndent(ctx.Indent + 1));
        return "(" + innerText + ")";
    }

    private static bool ContainsCase(TSqlFragment fragment) =>
        FormatterHelper.ContainsCaseExpression(fragment);
}
