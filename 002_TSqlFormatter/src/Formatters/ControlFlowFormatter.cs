using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Formats control flow constructs: IF/ELSE, WHILE, BEGIN...END blocks, TRY/CATCH blocks.
/// </summary>
internal sealed class ControlFlowFormatter
{
    private readonly SqlNodeFormatter _dispatcher;
    private readonly StyleBase _style;
    private readonly ExpressionFormatter _expressionFormatter;

    /// <summary>
    /// Creates a new <see cref="ControlFlowFormatter"/>. The <paramref name="dispatcher"/> is needed to recursively format nested statement bodies. The <paramref name="style"/> provides keyword casing and clause spacing rules.
    /// </summary>
    /// <param name="dispatcher">The underlying dispatcher.</param>
    /// <param name="style">The style settings.</param>
    /// <param name="expressionFormatter">The expression formatter.</param>
    public ControlFlowFormatter(SqlNodeFormatter dispatcher, StyleBase style, ExpressionFormatter expressionFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _expressionFormatter = expressionFormatter;
    }

    /// <summary>
    /// Formats an IF statement.
    /// </summary>
    /// <param name="ifs">The IF statement.</param>
    /// <param name="ctx">The format context.</param>
    /// <returns>The formatted string.</returns>
    public string FormatIf(IfStatement ifs, FormatContext ctx)
    {
        StringBuilder sb = new StringBuilder();
        string baseIndent = FormatterHelper.Indent(ctx.Indent);
        sb.Append(baseIndent + _style.ApplyKeywordCase("IF") + " ");

        // When AlignClauseBodies is off, EXISTS predicates stay on the IF line. Otherwise the predicate is aligned after "IF ".
        FormatContext predCtx;
        // Applies to a plain EXISTS or a NOT EXISTS. The predicate is formatted at the IF's own
        // indent and not inline.
        if (!_style.AlignClauseBodies && (ifs.Predicate is ExistsPredicate || (ifs.Predicate is BooleanNotExpression notPred && notPred.Expression is ExistsPredicate)))
            sb.AppendLine(_expressionFormatter.FormatExpression(ifs.Predicate, ctx.AtIndent(ctx.Indent).WithInline(false)));
        else
        {
            // The predicate is indented 3 past the IF, the length of "IF ", so wrapped lines line
            // up under its first token. For example, IF at indent 4 puts continuation lines at 7.
            predCtx = ctx.AtIndent(ctx.Indent + 3).WithInline(true) with { SplitBooleanBinary = _style.AlignClauseBodies };
            sb.AppendLine(_expressionFormatter.FormatExpression(ifs.Predicate, predCtx));
        }

        bool hasElse = ifs.ElseStatement != null;
        bool thenHasBeginEnd = ifs.ThenStatement is BeginEndBlockStatement;

        // A BEGIN/END body stays at the IF's indent because the block indents its own contents. A
        // single statement is pushed one level deeper.
        int thenIndent = thenHasBeginEnd ? ctx.Indent : ctx.Indent + ctx.IndentSize;

        FormatContext thenCtx = ctx with { Indent = thenIndent, InStatementList = false };

        string thenStr = _dispatcher.FormatNode(ifs.ThenStatement, thenCtx);

        // A BEGIN/END THEN block followed by ELSE must not end in "END;": strip the trailing semicolon.
        string cleanedUpFormat;
        // EndsWith("END;") guarantees at least four characters, so dropping the last character
        // after TrimEnd removes only the semicolon. TrimEnd also drops any trailing line break.
        if (hasElse && thenHasBeginEnd && thenStr.TrimEnd().EndsWith("END;", StringComparison.OrdinalIgnoreCase))
        {
            cleanedUpFormat = thenStr.TrimEnd();
            thenStr = cleanedUpFormat.Substring(0, cleanedUpFormat.Length - 1);
        }
        // A nested IF without ELSE in the aligned style: strip the trailing semicolon after END.
        else if (!hasElse && thenHasBeginEnd && _style.AlignClauseBodies && ctx.Indent > 0 && thenStr.TrimEnd().EndsWith("END;", StringComparison.OrdinalIgnoreCase))
        {
            cleanedUpFormat = thenStr.TrimEnd();
            thenStr = cleanedUpFormat.Substring(0, cleanedUpFormat.Length - 1);
        }

        sb.Append(thenStr);

        if (hasElse)
        {
            // ELSE sits on its own line at the IF's indent, whatever the THEN body's shape.
            sb.AppendLine();
            sb.Append(baseIndent + _style.ApplyKeywordCase("ELSE"));
            sb.AppendLine();
            int elseIndent = (ifs.ElseStatement is BeginEndBlockStatement) ? ctx.Indent : ctx.Indent + ctx.IndentSize;
            FormatContext elseCtx = ctx with { Indent = elseIndent, InStatementList = false };

            string elseStr = _dispatcher.FormatNode(ifs.ElseStatement!, elseCtx);

            // This only applies when the ELSE output ends in "END;" and contains "IF " anywhere,
            // as in an ELSE IF chain ending in a block.
            if (_style.AlignClauseBodies && elseStr.TrimEnd().EndsWith("END;", StringComparison.OrdinalIgnoreCase) && elseStr.Contains("IF ", StringComparison.OrdinalIgnoreCase))
            {
                cleanedUpFormat = elseStr.TrimEnd();
                elseStr = cleanedUpFormat.Substring(0, cleanedUpFormat.Length - 1);
            }

            sb.Append(elseStr);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats a WHILE loop.
    /// </summary>
    /// <param name="ws">The WHILE statement.</param>
    /// <param name="ctx">The format context.</param>
    /// <returns>The formatted string.</returns>
    public string FormatWhile(WhileStatement ws, FormatContext ctx)
    {
        StringBuilder sb = new StringBuilder();
        string baseIndent = FormatterHelper.Indent(ctx.Indent);
        sb.Append(baseIndent + _style.ApplyKeywordCase("WHILE") + " ");
        // The offset 6 is the length of "WHILE ", so wrapped predicate lines line up after the
        // keyword. For example, indent 0 gives continuation lines at 6.
        sb.AppendLine(_expressionFormatter.FormatExpression(ws.Predicate, ctx.AtIndent(ctx.Indent + 6).WithInline(true)));
        int bodyIndent = (ws.Statement is BeginEndBlockStatement) ? ctx.Indent : ctx.Indent + ctx.IndentSize;
        FormatContext bodyCtx = ctx with { Indent = bodyIndent, InStatementList = false };
        sb.Append(_dispatcher.FormatNode(ws.Statement, bodyCtx));
        return sb.ToString();
    }

    /// <summary>
    /// Formats a BEGIN...END block.
    /// </summary>
    /// <param name="block">The block statement.</param>
    /// <param name="ctx">The format context.</param>
    /// <returns>The formatted string.</returns>
    public string FormatBeginEndBlock(BeginEndBlockStatement block, FormatContext ctx)
    {
        StringBuilder sb = new StringBuilder();
        string baseIndent = FormatterHelper.Indent(ctx.Indent);
        sb.AppendLine(baseIndent + _style.ApplyKeywordCase("BEGIN"));
        // Expanded mode needs more than three statements outside a procedure body. With 4
        // statements it is on; with 3 it is off.
        bool expanded = !ctx.InProcedureBody && block.StatementList.Statements.Count > 3;
        FormatContext childCtx = ctx with { Indent = ctx.Indent + ctx.IndentSize, ExpandedBlockFormat = expanded, InStatementList = true };
        string cleanedUpFormat;
        for (int i = 0; i < block.StatementList.Statements.Count; i++)
        {
            var stmt = block.StatementList.Statements[i];
            string line = _dispatcher.FormatNode(stmt, childCtx);

            // The i < Count - 1 check guarantees that Statements[i + 1] exists for the lookahead
            // below.
            if (stmt is IfStatement && i < block.StatementList.Statements.Count - 1 && line.TrimEnd().EndsWith("END;", StringComparison.OrdinalIgnoreCase))
            {
                // Strip the semicolon after END of an IF that is not the last statement, unless a dbo.EMPTYID select follows in the non-aligned style.
                if (!(!_style.AlignClauseBodies && block.StatementList.Statements[i + 1] is SelectStatement selectAfterIf && IsEmptyIdSelect(selectAfterIf)))
                {
                    cleanedUpFormat = line.TrimEnd();
                    line = cleanedUpFormat.Substring(0, cleanedUpFormat.Length - 1);
                }
            }
            else if (_style.AlignClauseBodies && stmt is WhileStatement && i == block.StatementList.Statements.Count - 1 && line.TrimEnd().EndsWith("END;", StringComparison.OrdinalIgnoreCase))
            {
                // A WHILE as the last statement of the block: strip the semicolon after its END.
                cleanedUpFormat = line.TrimEnd();
                line = cleanedUpFormat.Substring(0, cleanedUpFormat.Length - 1);
            }
            sb.AppendLine(line);
            // Blank lines only go between statements, never after the last one before END.
            if (i < block.StatementList.Statements.Count - 1 && NeedsBlankLineBetween(stmt, block.StatementList.Statements[i + 1], ctx, block.StatementList.Statements.Count))
            {
                sb.AppendLine();
            }
        }
        sb.Append(baseIndent + _style.ApplyKeywordCase("END"));
        if (ctx.AddSemicolon) sb.Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// Formats a TRY...CATCH block.
    /// Blank lines between body statements are placed by <see cref="EmitTryCatchBody"/>.
    /// </summary>
    /// <param name="stmt">The TRY...CATCH statement.</param>
    /// <param name="ctx">The context.</param>
    /// <returns>Formatted string.</returns>
    public string FormatTryCatch(TryCatchStatement stmt, FormatContext ctx)
    {
        StringBuilder sb = new StringBuilder();
        string baseIndent = FormatterHelper.Indent(ctx.Indent);

        // TRY and CATCH bodies always terminate statements with semicolons, regardless of the
        // caller's AddSemicolon.
        FormatContext bodyCtx = ctx with { Indent = ctx.Indent + ctx.IndentSize, AddSemicolon = true, InStatementList = true };
        sb.AppendLine(baseIndent + _style.ApplyKeywordCase("BEGIN TRY"));
        // TRY separates every pair that is not a setup chain. CATCH gets only the THROW and
        // transaction breaks.
        EmitTryCatchBody(sb, stmt.TryStatements.Statements, bodyCtx, expandedBlankLines: true);
        sb.AppendLine(baseIndent + _style.ApplyKeywordCase("END TRY"));
        sb.AppendLine(baseIndent + _style.ApplyKeywordCase("BEGIN CATCH"));
        EmitTryCatchBody(sb, stmt.CatchStatements.Statements, bodyCtx, expandedBlankLines: false);
        sb.Append(baseIndent + _style.ApplyKeywordCase("END CATCH"));
        if (ctx.AddSemicolon) sb.Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// Writes TRY / CATCH body statements line by line. A blank line is added before a THROW, before and after a transaction boundary statement, and, in expanded mode, between statements that do not form a setup chain.
    /// </summary>
    /// <param name="sb">The string builder.</param>
    /// <param name="statements">The TRY / CATCH body statements.</param>
    /// <param name="ctx">The context.</param>
    /// <param name="expandedBlankLines">True for a TRY block; false for a CATCH body.</param>
    private void EmitTryCatchBody(StringBuilder sb, IList<TSqlStatement> statements, FormatContext ctx, bool expandedBlankLines)
    {
        for (int i = 0; i < statements.Count; i++)
        {
            var stmt = statements[i];
            sb.AppendLine(_dispatcher.FormatNode(stmt, ctx));
            if (i < statements.Count - 1)
            {
                TSqlStatement next = statements[i + 1];
                bool isSetupPair = _dispatcher.IsSetupChainStatement(stmt, next, null);
                // THROW and transaction boundaries are set apart in both TRY and CATCH, whatever
                // expandedBlankLines is.
                if (next is ThrowStatement || IsTransactionBoundary(stmt) || IsTransactionBoundary(next) || (expandedBlankLines && !isSetupPair))
                {
                    sb.AppendLine();
                }
            }
        }
    }

    /// <summary>
    /// Returns true when <paramref name="s"/> is a transaction boundary statement (BEGIN / COMMIT / ROLLBACK TRANSACTION).
    /// </summary>
    /// <param name="s">The statement.</param>
    /// <returns>True when <paramref name="s"/> is a transaction boundary statement, otherwise false.</returns>
    private static bool IsTransactionBoundary(TSqlStatement s) => s is BeginTransactionStatement or CommitTransactionStatement or RollbackTransactionStatement;

    /// <summary>
    /// Determines whether a blank line is needed between two statements in a block, based on the style and the kinds of the statements.
    /// </summary>
    /// <param name="statement">The statement.</param>
    /// <param name="next">The next statement.</param>
    /// <param name="ctx">The context.</param>
    /// <param name="statementCount">The statement count.</param>
    /// <returns>True when a blank line is needed, otherwise false.</returns>
    internal bool NeedsBlankLineBetween(TSqlStatement statement, TSqlStatement next, FormatContext ctx, int statementCount)
    {
        // In the non-aligned style, any pair that is not a setup chain is separated. The exception
        // is consecutive INSERTs inside a procedure body, which stay grouped.
        if (!_style.AlignClauseBodies)
        {
            bool insertRun = ctx.InProcedureBody && statement is InsertStatement && next is InsertStatement;
            return !_dispatcher.IsSetupChainStatement(statement, next, null) && !insertRun;
        }
        // In the aligned style inside a procedure body, only these specific pairs get a gap. All
        // other pairs stay adjacent.
        if (ctx.InProcedureBody)
        {
            bool gapBeforeUpdateWithFrom = statement is UpdateStatement us && next is SelectStatement && us.UpdateSpecification.FromClause != null;
            bool gapBeforeSciId = !gapBeforeUpdateWithFrom && statement is InsertStatement && next is SelectStatement s && IsScopeIdentitySelect(s);
            if (gapBeforeUpdateWithFrom || gapBeforeSciId) return true;
            bool gapAfterDeclareChain = statement is DeclareVariableStatement && (next is IfStatement || next is WhileStatement);
            return gapAfterDeclareChain;
        }
        // This matches the more-than-three threshold that turns on expanded block format. Above
        // it, only setup chains stay adjacent.
        if (statementCount > 3) return !_dispatcher.IsSetupChainStatement(statement, next, null);
        // In small blocks (three or fewer statements), the gap goes around IF and WHILE and before
        // a FETCH.
        bool nextIfWhile = next is IfStatement || next is WhileStatement;
        bool currentIfWhile = statement is IfStatement || statement is WhileStatement;
        return nextIfWhile || currentIfWhile || next is FetchCursorStatement;
    }

    private static bool IsScopeIdentitySelect(SelectStatement select)
    {
        // Only a single-column SELECT qualifies, such as SELECT SCOPE_IDENTITY().
        if (select.QueryExpression is not QuerySpecification qs || qs.SelectElements.Count != 1) return false;
        if (qs.SelectElements[0] is not SelectScalarExpression sse || sse.Expression is not FunctionCall fc) return false;
        return fc.FunctionName.Value.Equals("SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEmptyIdSelect(SelectStatement select)
    {
        if (select.QueryExpression is not QuerySpecification qs || qs.SelectElements.Count != 1) return false;
        if (qs.SelectElements[0] is not SelectScalarExpression sse) return false;
        // This is a text match on the rendered expression, so any single expression containing
        // "dbo.EMPTYID" counts.
        string text = FormatterHelper.ExtractNodeText(sse.Expression);
        return text.Contains("dbo.EMPTYID", StringComparison.OrdinalIgnoreCase);
    }
}
