/*
 * Turns T-SQL text into formatted text. The style's parser builds a ScriptDom tree, and FormatNode
 * sends each node by type to a formatter from the injected FormatterSet or handles a few statement
 * shapes itself. Text passes then reinsert comments, align DECLARE groups and tidy whitespace. The
 * result is reparsed and compared token by token with the input, and on any mismatch or exception
 * the style's baseline output is returned under an explanatory comment instead. SetFormatters must
 * be called before Format, because the dispatch reads _formatters. The static DiagnosticMode
 * decides whether failure details go into the output or to the log.
 */
using System.Text;
using System.Text.RegularExpressions;
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Core engine that walks the TSql AST and formats each node.
/// </summary>
public sealed class SqlNodeFormatter
{
    /// <summary>
    /// Supplies the parser, the keyword casing, the layout settings and the baseline generator used
    /// when formatting fails validation.
    /// </summary>
    private readonly StyleBase _style;
    /// <summary>
    /// Not set by the constructor; only SetFormatters assigns it, so FormatNode and
    /// FormatOptimizerHint need that call to have happened first.
    /// </summary>
    private FormatterSet _formatters;

    /// <summary>
    /// Static, so one switch is shared by every instance: when true, failure details are written
    /// into the returned SQL; when false, they are sent to FormatterLogger.
    /// </summary>
    public static bool DiagnosticMode { get; set; } = false;

    public SqlNodeFormatter(StyleBase style) => _style = style;

    public string Format(string sql)
    {
        // Input that is blank or whitespace-only returns an empty string without invoking the
        // parser.
        var trimmed = sql.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return string.Empty;
        }

        // Parsing runs outside the try block below, so input that does not parse surfaces as
        // SqlFormatException rather than falling back to the baseline.
        var fragment = _style.Parser.Parse(new StringReader(trimmed), out var parseErrors);

        if (parseErrors.Count > 0)
        {
            throw new SqlFormatException(parseErrors);
        }

        try
        {
            var result = FormatInternal(fragment);

            // Round-trip validation: reparse formatter output to catch any
            // parse errors the formatter may have introduced.
            var rtParser = new TSql180Parser(initialQuotedIdentifiers: true);
            // This fixed parser is separate from the style's parser, and only its error list is
            // used; the token checks below use the style's parser.
            rtParser.Parse(new StringReader(result), out var rtErrors);

            // Token-level integrity: detect non-trivia tokens dropped by formatting
            // (data loss) and tokens introduced by formatting (text corruption,
            // e.g. a doubled "DECLARE DECLARE"). This catches semantic breakage that
            // the reparse above cannot.
            var droppedTokens = TokenIntegrityValidator.FindDroppedTokens(trimmed, result, _style.Parser);
            var addedTokens = TokenIntegrityValidator.FindAddedTokens(trimmed, result, _style.Parser);

            // Any one of the three failures rejects the formatted text, and the output that was
            // rejected is passed along so it can be logged next to the original SQL.
            if (rtErrors.Count > 0 || droppedTokens.Count > 0 || addedTokens.Count > 0)
            {
                var details = new List<string>();

                if (rtErrors.Count > 0)
                {
                    // Each syntax error is rendered as "(line,column) message", and the errors are
                    // joined with semicolons into one detail entry.
                    details.Add($"Syntax errors: {string.Join("; ", rtErrors.Select(e => $"({e.Line},{e.Column}) {e.Message}"))}");
                }

                if (droppedTokens.Count > 0)
                {
                    details.Add($"Dropped tokens: {string.Join(", ", droppedTokens)}");
                }

                if (addedTokens.Count > 0)
                {
                    details.Add($"Added tokens: {string.Join(", ", addedTokens)}");
                }

                return FallbackToBaseline(fragment, trimmed, details, result);
            }

            return result;
        }
        catch (Exception ex)
        {
            // The catch covers FormatInternal and the validation calls alike; here no formatted
            // output exists to report, so rejectedOutput stays null.
            return FallbackToBaseline(fragment, trimmed, [$"Runtime exception: {ex.Message}", $"Stack Trace: {ex.StackTrace}"]);
        }
    }

    private string FallbackToBaseline(TSqlFragment fragment, string unformattedSql, IReadOnlyList<string> details, string rejectedOutput = null)
    {
        var sb = new StringBuilder();

        // This fixed notice heads every fallback result, so the baseline text always starts with a
        // block comment.
        sb.AppendLine("""
                      /*
                      Auto formatted using [Microsoft SQL Server Parser].
                      The selected style does not yet support all constructs used here.
                      We'd appreciate you reporting this issue to the developer.
                      */
                      """);

        // Write diagnostics to the log (or in diagnostic mode, into the output comment)
        if (DiagnosticMode)
        {
            // In diagnostic mode each detail becomes its own line inside a second block comment,
            // placed between the notice and the baseline SQL.
            sb.AppendLine("/*");
            foreach (var detail in details)
            {
                sb.AppendLine(detail);
            }

            sb.AppendLine("*/");
        }
        else
        {
            FormatterLogger.Log(_style.Name, unformattedSql, string.Join(Environment.NewLine, details), rejectedOutput);
        }

        sb.AppendLine();
        // The baseline is generated from the already-parsed fragment, not from the text, and
        // trailing whitespace is trimmed so the result ends on code.
        sb.Append(_style.GenerateBaseline(fragment).TrimEnd());

        return sb.ToString();
    }


    private string FormatInternal(TSqlFragment fragment)
    {
        // Formatting starts at indent zero in block (non-inline) mode, copying widths and the
        // semicolon choice from the style; nested formatters derive child contexts from this one
        // with `with`.
        var ctx = new FormatContext
        {
            Indent = 0,
            ClauseBodyWidth = _style.ClauseBodyWidth,
            IndentSize = _style.IndentSize,
            IsInline = false,
            AddSemicolon = _style.IncludeSemicolons,
            Style = _style,
        };

        var result = FormatNode(fragment, ctx);
        // Comments are reinserted before DECLARE alignment, so that pass sees them and can skip
        // lines that begin inside a comment.
        result = CommentReinserter.Reinsert(result, fragment, _style);
        result = AlignBatchDeclares(result);
        // Whitespace cleanup runs last, after alignment, because alignment pads names and types
        // with spaces and then trims each rebuilt line.
        result = FormatterHelper.TrimTrailingWhitespacePreservingStrings(result);
        result = FormatterHelper.CollapseConsecutiveBlankLines(result);
        return result.TrimEnd();
    }

    /// <summary>
    /// Must run after construction and before any Format call; nothing in this class assigns
    /// _formatters otherwise.
    /// </summary>
    internal void SetFormatters(FormatterSet formatters) => _formatters = formatters;

    /// <summary>
    /// Lets other formatters reach the query-spec hint formatting through this engine.
    /// </summary>
    internal string FormatOptimizerHint(OptimizerHint hint) =>
        _formatters.QuerySpec.FormatOptimizerHint(hint);

    // ──────────────────────────────────────────────
    // Central dispatch
    // ──────────────────────────────────────────────

    public string FormatNode(TSqlFragment node, FormatContext ctx)
    {
        // Arms are tried top to bottom and the first match wins. An optional formatter that is
        // null makes its guarded arm fail, and the node moves on to later arms, ending at
        // Fallback. ComfortableUpdate and ComfortableMerge therefore take precedence over Update.
        // A SET with a scalar subquery, a RETURN of a scalar subquery (only when the style does
        // not align clause bodies) and DECLARE CURSOR are formatted in this class.
        return node switch
        {
            TSqlScript s                              => FormatScript(s, ctx),
            TSqlBatch b                               => FormatBatch(b, ctx),
            SelectStatement sel                       => _formatters.QuerySpec.FormatSelectStatement(sel, ctx),
            InsertStatement ins                       => _formatters.Insert.FormatInsertStatement(ins, ctx),
            DeleteStatement del when _formatters.Delete is not null => _formatters.Delete.FormatDelete(del, ctx),
            UpdateStatement upd when _formatters.ComfortableUpdate is not null => _formatters.ComfortableUpdate.FormatUpdate(upd, ctx),
            UpdateStatement upd when _formatters.Update is not null => _formatters.Update.FormatUpdateStatement(upd, ctx),
            MergeStatement mrg when _formatters.ComfortableMerge is not null => _formatters.ComfortableMerge.FormatMerge(mrg, ctx),
            MergeStatement mrg when _formatters.Update is not null => _formatters.Update.FormatMergeStatement(mrg, ctx),
            ViewStatementBody vw when _formatters.Programmability is not null => _formatters.Programmability.FormatCreateView(vw, ctx),
            CreateProcedureStatement pr when _formatters.Programmability is not null => _formatters.Programmability.FormatCreateProcedure(pr, ctx),
            CreateOrAlterProcedureStatement coap when _formatters.Programmability is not null => _formatters.Programmability.FormatCreateOrAlterProcedure(coap, ctx),
            AlterProcedureStatement alp when _formatters.Programmability is not null => _formatters.Programmability.FormatAlterProcedure(alp, ctx),
            CreateFunctionStatement cfs when _formatters.Programmability is not null => _formatters.Programmability.FormatCreateFunction(cfs, ctx),
            CreateOrAlterFunctionStatement coaf when _formatters.Programmability is not null => _formatters.Programmability.FormatCreateOrAlterFunction(coaf, ctx),
            CreateTriggerStatement ctrig when _formatters.Trigger is not null => _formatters.Trigger.FormatCreateTrigger(ctrig, ctx),
            CreateOrAlterTriggerStatement coat when _formatters.Trigger is not null => _formatters.Trigger.FormatCreateOrAlterTrigger(coat, ctx),
            AlterTriggerStatement alt when _formatters.Trigger is not null => _formatters.Trigger.FormatAlterTrigger(alt, ctx),
            AlterDatabaseSetStatement ads when _formatters.AlterDatabase is not null => _formatters.AlterDatabase.FormatAlterDatabaseSet(ads, ctx),
            AlterDatabaseScopedConfigurationSetStatement adscs when _formatters.AlterDatabase is not null => _formatters.AlterDatabase.FormatAlterDatabaseScopedConfigurationSet(adscs, ctx),
            AlterDatabaseScopedConfigurationClearStatement adscc when _formatters.AlterDatabase is not null => _formatters.AlterDatabase.FormatAlterDatabaseScopedConfigurationClear(adscc, ctx),
            SequenceStatement seq when _formatters.Sequence is not null => _formatters.Sequence.Format(seq, ctx),
            BulkInsertStatement bi when _formatters.BulkInsert is not null => _formatters.BulkInsert.Format(bi, ctx),
            DeclareTableVariableStatement dtv when _formatters.TableType is not null => _formatters.TableType.Format(dtv, ctx),
            CreateTypeTableStatement ctt when _formatters.TableType is not null => _formatters.TableType.Format(ctt, ctx),
            DropTableStatement or DropProcedureStatement or DropFunctionStatement or DropViewStatement or DropIndexStatement when _formatters.DropStatement is not null => _formatters.DropStatement.Format((TSqlStatement)node, ctx),
            GrantStatement or DenyStatement or RevokeStatement when _formatters.DropStatement is not null => _formatters.DropStatement.Format((TSqlStatement)node, ctx),
            CreateEndpointStatement ep when _formatters.Endpoint is not null => _formatters.Endpoint.FormatEndpoint(ep, ctx),
            CreateEventSessionStatement es when _formatters.EventSession is not null => _formatters.EventSession.FormatCreateEventSession(es, ctx),
            DropEventSessionStatement des when _formatters.EventSession is not null => _formatters.EventSession.FormatDropEventSession(des, ctx),
            SetVariableStatement svs when HasSubquery(svs) => FormatSetWithSubquery(svs, ctx),
            ReturnStatement rs when rs.Expression is ScalarSubquery && !_style.AlignClauseBodies => FormatReturnWithSubquery(rs, ctx),
            DeclareCursorStatement dcs => FormatDeclareCursor(dcs, ctx),
            IfStatement ifS                           => _formatters.ControlFlow.FormatIf(ifS, ctx),
            WhileStatement ws                         => _formatters.ControlFlow.FormatWhile(ws, ctx),
            TryCatchStatement tc                      => _formatters.ControlFlow.FormatTryCatch(tc, ctx),
            BeginEndBlockStatement block              => _formatters.ControlFlow.FormatBeginEndBlock(block, ctx),
            QuerySpecification q                      => _formatters.QuerySpec.FormatQuerySpec(q, ctx),
            BinaryQueryExpression bq                  => _formatters.QuerySpec.FormatBinaryQuery(bq, ctx),
            QueryParenthesisExpression qp             => _formatters.QuerySpec.FormatQueryParenthesis(qp, ctx),
            SearchedCaseExpression sce                => _formatters.Case.FormatSearchedCase(sce, ctx),
            SimpleCaseExpression simp                 => _formatters.Case.FormatSimpleCase(simp, ctx),
            _                                         => _formatters.Fallback.Format(node, ctx),
        };
    }

    /// <summary>
    /// Batches are joined with a GO line between each pair, so N batches produce N−1 separators
    /// before any trailing GO is considered.
    /// </summary>
    private string FormatScript(TSqlScript script, FormatContext ctx)
    {
        var sb = new StringBuilder();

        for (var i = 0; i < script.Batches.Count; i++)
        {
            if (i > 0)
            {
                AppendBatchSeparator(sb);
            }

            sb.Append(FormatNode(script.Batches[i], ctx));
        }

        // A script-level command GO coalesces with the preceding batch (batched
        // TSqlBatch end does not cover it, since no statements sit after it), so
        // re-emit it here or it is lost. Comments bundled with that trailing GO
        // are re-emitted after the separator without re-indentation.
        var tokens = script.ScriptTokenStream;
        // A negative index means the token stream has no trailing GO, and nothing is appended
        // after the last batch.
        var trailingGo = FormatterHelper.IndexOfTrailingGo(tokens);
        if (trailingGo >= 0)
        {
            AppendBatchSeparator(sb);
            foreach (var comment in FormatterHelper.CommentsAfter(tokens, trailingGo))
            {
                // Comment text keeps its own internal layout; only trailing line breaks are
                // stripped, so exactly one newline follows each comment.
                sb.Append(comment.Text.TrimEnd('\r', '\n'));
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    private void AppendBatchSeparator(StringBuilder sb)
    {
        // If the text so far does not end in a newline, one is added first, so GO always sits on
        // its own line; an empty builder gets no leading blank line.
        if (sb.Length > 0 && sb[^1] != '\n')
        {
            sb.AppendLine();
        }

        sb.AppendLine(_style.ApplyKeywordCase("GO"));
    }

    // ──────────────────────────────────────────────
    // Cursor
    // ──────────────────────────────────────────────

    private string FormatDeclareCursor(DeclareCursorStatement dcs, FormatContext ctx)
    {
        var sb = new StringBuilder();
        // pad is used for the DECLARE line; the query itself sits one IndentSize deeper, at
        // queryIndent.
        var pad = FormatterHelper.Indent(ctx.Indent);
        var queryIndent = ctx.Indent + ctx.IndentSize;

        // SCROLL / STATIC / FAST_FORWARD / SCROLL_LOCKS are parser-specific
        // cursor options not represented as typed properties. Extract them
        // verbatim from the node source text so they survive the round trip.
        var nodeText = FormatterHelper.ExtractNodeText(dcs, _style);
        // forIdx is the index of the whitespace character before the first standalone FOR, or −1
        // when none is found. For "DECLARE c CURSOR FOR SELECT 1" it is 16, so nodeText[..20] is
        // "DECLARE c CURSOR FOR" and nodeText[..16] is "DECLARE c CURSOR".
        var forIdx = Regex.Match(nodeText, @"\sFOR\s", RegexOptions.IgnoreCase) is { Success: true } forMatch ? forMatch.Index : -1;

        // When the inner statement is a WITH (CTE) SELECT, `FOR WITH cte AS (` must stay on
        // one line — the CTE definition list binds to the FOR. Emit the header ending in
        // `FOR WITH` and format the CTE inline so its parentheses join that line instead of
        // nesting onto their own Allman lines.
        var dcSelect = dcs.CursorDefinition.Select;
        // The CTE path needs both a WITH clause and a FOR located in the text; without FOR it
        // drops to the else branch, which builds the header from the cursor name.
        if (dcSelect is not null
            && dcSelect.WithCtesAndXmlNamespaces is not null
            && forIdx >= 0)
        {
            var header = FormatterHelper.NormalizeInlineWhitespace(
                nodeText[..forIdx].Trim());
            // The header ends before FOR, and the next line starts with FOR at queryIndent
            // followed by the formatted CTE query with its leading indent trimmed.
            sb.AppendLine(pad + header);
            var cteIndent = queryIndent + ctx.IndentSize;
            // The CTE is formatted one level deeper than the FOR line. Semicolons and
            // statement-list handling are turned off because this is a nested query, not a batch
            // statement.
            var cteCtx = ctx with { Indent = cteIndent, AddSemicolon = false, InStatementList = false };
            var cteFormatted = FormatNode(dcs.CursorDefinition.Select, cteCtx);
            sb.Append(FormatterHelper.Indent(queryIndent) + _style.ApplyKeywordCase("FOR") + " " + cteFormatted.TrimStart());
        }
        else
        {
            // No WITH: keep the original shape — `DECLARE name CURSOR FOR` on its own line,
            // subquery indented underneath.
            var declareLine = forIdx >= 0
                ? FormatterHelper.NormalizeInlineWhitespace(nodeText[..(forIdx + 4)].Trim())
                : $"{_style.ApplyKeywordCase("DECLARE")} {dcs.Name.Value} {_style.ApplyKeywordCase("CURSOR FOR")}";
            sb.AppendLine(pad + declareLine);

            // The SELECT is indented one IndentSize under the DECLARE line, and the single
            // semicolon is added after it below.
            var queryCtx = ctx with { Indent = queryIndent, AddSemicolon = false, InStatementList = false };
            sb.Append(FormatNode(dcs.CursorDefinition.Select, queryCtx));
        }

        // The terminating semicolon comes only from the caller's context, never from the nested
        // query.
        if (ctx.AddSemicolon)
        {
            sb.Append(';');
        }

        return sb.ToString();
    }

    // ──────────────────────────────────────────────
    // ScalarSubquery helpers
    // ──────────────────────────────────────────────

    private static bool HasSubquery(SetVariableStatement svs) => svs.Expression is ScalarSubquery;

    private string FormatReturnWithSubquery(ReturnStatement rs, FormatContext ctx)
    {
        var sb = new StringBuilder();
        var pad = FormatterHelper.Indent(ctx.Indent);
        // The subquery body is indented one level deeper than the RETURN keyword and its
        // parentheses.
        var units = ctx.Indent + ctx.IndentSize;

        // RETURN — keywords never follow a sibling's lowered case (sibling isolation).
        sb.AppendLine(pad + _style.ApplyKeywordCase("RETURN"));
        // The opening and closing parentheses each take their own line at the RETURN indent, with
        // the query between them.
        sb.AppendLine(pad + "(");

        var subquery = (ScalarSubquery)rs.Expression;
        var query = subquery.QueryExpression;
        // One level of redundant parentheses is unwrapped, so "RETURN ((SELECT …))" is written
        // with a single pair.
        if (query is QueryParenthesisExpression qp)
        {
            query = qp.QueryExpression;
        }

        var queryCtx = ctx with { Indent = units, AddSemicolon = false };
        sb.AppendLine(FormatNode(query, queryCtx));

        sb.Append(pad + ")");
        if (ctx.AddSemicolon)
        {
            sb.Append(';');
        }

        return sb.ToString();
    }

    private string FormatSetWithSubquery(SetVariableStatement svs, FormatContext ctx)
    {
        var sb = new StringBuilder();
        var pad = FormatterHelper.Indent(ctx.Indent);

        sb.Append(pad);
        // SET — keywords never follow a sibling's lowered case (sibling isolation).
        var op = FormatterHelper.AssignmentOperatorText(svs, svs.AssignmentKind);
        sb.Append(_style.ApplyKeywordCase("SET") + " " + svs.Variable.Name + " " + op + " (");

        var subquery = (ScalarSubquery)svs.Expression;
        var query = subquery.QueryExpression;

        // Keep the closing paren on the last SELECT row.
        var innerIndent = ctx.Indent + 4 + svs.Variable.Name.Length + op.Length + 3; // "SET @var = ("
        var queryCtx = ctx with { Indent = innerIndent, AddSemicolon = false };
        // The query's first row already follows the opening parenthesis on the SET line, so its
        // leading padding is trimmed; the closing parenthesis is appended right after the last
        // row.
        sb.Append(FormatNode(query, queryCtx).TrimStart());
        sb.Append(")");

        if (ctx.AddSemicolon)
        {
            sb.Append(';');
        }

        return sb.ToString();
    }

    // ──────────────────────────────────────────────
    // Batch (GO-separated blocks)
    // ──────────────────────────────────────────────

    private string FormatBatch(TSqlBatch batch, FormatContext ctx)
    {
        var sb = new StringBuilder();

        for (var i = 0; i < batch.Statements.Count; i++)
        {
            if (i > 0)
            {
                // This newline ends the previous statement; the second AppendLine below adds a
                // blank line only when the pair is not grouped.
                sb.AppendLine();

                // No blank line between consecutive setup statements
                var prev = batch.Statements[i - 1];
                var curr = batch.Statements[i];
                var beforePrev = i >= 2 ? batch.Statements[i - 2] : null;

                // Consecutive DBCC routines keep a blank line only where the
                // source already had one between them.
                if (!IsSetupChainStatement(prev, curr, beforePrev)
                    || (prev is DbccStatement && curr is DbccStatement && HasBlankLineBetween(prev, curr)))
                {
                    sb.AppendLine();
                }
            }

            // InStatementList is set for each batch statement; nested formatters such as the
            // cursor and CTE paths switch it off for inner queries.
            sb.Append(FormatNode(batch.Statements[i], ctx with { InStatementList = true }));
        }

        return sb.ToString();
    }

    private static bool HasBlankLineBetween(TSqlFragment prev, TSqlFragment curr)
    {
        // Without a token stream the source spacing is unknown, and the pair is treated as having
        // no blank line.
        var tokens = prev.ScriptTokenStream;
        if (tokens is null)
        {
            return false;
        }

        var newlines = 0;
        // Only tokens strictly between the two statements are scanned, which normally means
        // whitespace and comments.
        for (var i = prev.LastTokenIndex + 1; i < curr.FirstTokenIndex; i++)
        {
            var text = tokens[i].Text;
            if (text is not null)
            {
                foreach (var c in text)
                {
                    if (c == '\n')
                    {
                        newlines++;
                    }
                }
            }

            // Two newlines mean at least one empty line. For example, a whitespace token "\n\n"
            // (or "\r\n\r\n") between two DBCC calls returns true as soon as it is counted.
            if (newlines >= 2)
            {
                return true;
            }
        }

        return false;
    }

    // ──────────────────────────────────────────────
    // DECLARE alignment
    // ──────────────────────────────────────────────

    private string AlignBatchDeclares(string result)
    {
        // Works on the fully formatted text, line by line, so it sees reinserted comments and the
        // indentation produced by the node formatters.
        var lines = result.SplitLines();
        var aligned = new List<string>();

        // Precomputed comment-only flag — no per-line full-source rescanning.
        var inCode = FormatterHelper.LinesThatBeginInCode(lines);

        var i = 0;
        while (i < lines.Length)
        {
            // DECLARE inside a multiline comment is a line-start match but not in code —
            // treat it as a plain line, not a declaration group.
            if (inCode[i] && TryParseDeclareLine(lines[i], out _))
            {
                var group = new List<int>();

                // A group is a maximal run of adjacent code lines that each parse as a simple
                // single-variable DECLARE; any other line, including a blank line, ends it.
                while (i < lines.Length && inCode[i] && TryParseDeclareLine(lines[i], out _))
                {
                    group.Add(i);
                    i++;
                }

                // Only groups of two or more are rebuilt; a lone declaration is copied unchanged,
                // so its own AS or lack of AS stays as written.
                if (group.Count >= 2)
                {
                    var parsed = group.Select(idx =>
                    {
                        TryParseDeclareLine(lines[idx], out var p);
                        return p;
                    }).ToList();

                    // Both columns are padded to the longest entry. With "DECLARE @a INT = 1;" and
                    // "DECLARE @long VARCHAR(10) = 'x';", names pad to 5 and types to 11, so both
                    // lines continue with " AS ", the type and "= …" in matching columns.
                    var maxVarLen = parsed.Max(p => p.varName.Length);
                    var maxTypeLen = parsed.Max(p => p.dataType.Length);
                    var asKw = _style.ApplyKeywordCase("AS");

                    foreach (var p in parsed)
                    {
                        // AS is always written between name and type, in the style's keyword case,
                        // even when the source omitted it.
                        var rebuilt = p.indent + p.varName.PadRight(maxVarLen) + " " + asKw + " " + p.dataType.PadRight(maxTypeLen) + p.valuePart;

                        // The value part is stored with its semicolon removed, so the semicolon is
                        // restored here when the source line had one.
                        if (p.hadSemicolon && !rebuilt.TrimEnd().EndsWith(';'))
                        {
                            rebuilt += ";";
                        }

                        aligned.Add(rebuilt.TrimEnd());
                    }
                }
                else
                {
                    aligned.Add(lines[group[0]]);
                }
            }
            else
            {
                aligned.Add(lines[i]);
                i++;
            }
        }

        // Lines are rejoined with the platform newline, whatever line endings the input used.
        return string.Join(Environment.NewLine, aligned);
    }

    private static bool TryParseDeclareLine(
        string line,
        out (string indent, string varName, string dataType, string valuePart, bool hadSemicolon) result)
    {
        result = default;

        var trimmed = line.TrimStart();
        // The match ignores case, but only the single space after DECLARE is required; a tab after
        // the keyword is not accepted.
        if (!trimmed.StartsWith("DECLARE ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // indent is the leading whitespace that TrimStart removed, and it is reused unchanged when
        // the line is rebuilt.
        var indent = line[..(line.Length - trimmed.Length)];
        // 8 is the length of "DECLARE " including its space, which the check above guaranteed.
        var pos = 8; // skip "DECLARE "

        // Skip extra spaces
        while (pos < trimmed.Length && trimmed[pos] == ' ')
        {
            pos++;
        }

        // Variable name
        if (pos >= trimmed.Length || trimmed[pos] != '@')
        {
            return false;
        }

        var varStart = pos;
        pos++;
        // The name ends at the first character that is not a letter, digit or underscore.
        while (pos < trimmed.Length && (char.IsLetterOrDigit(trimmed[pos]) || trimmed[pos] == '_'))
        {
            pos++;
        }
        var varName = trimmed[varStart..pos];

        // Skip spaces
        while (pos < trimmed.Length && trimmed[pos] == ' ')
        {
            pos++;
        }

        // A line that stops right after the name, such as "DECLARE @x", has no type and is
        // rejected.
        if (pos >= trimmed.Length)
        {
            return false;
        }

        // Optional AS keyword between the variable name and the data type
        if (pos < trimmed.Length && trimmed[pos..].StartsWith("AS ", StringComparison.OrdinalIgnoreCase))
        {
            pos += 3;

            while (pos < trimmed.Length && trimmed[pos] == ' ')
            {
                pos++;
            }
        }

        // Data type head
        var typeStart = pos;
        // The type head stops at a space, '=', ';' or '('; any parenthesised part is handled next.
        while (pos < trimmed.Length && trimmed[pos] != ' ' && trimmed[pos] != '=' && trimmed[pos] != ';' && trimmed[pos] != '(')
        {
            pos++;
        }

        // A parenthesised modifier list belongs to the type, whether it is glued
        // to the type head or follows it after spaces (`DECIMAL (10, 2)`).
        var parenStart = pos;
        if (pos < trimmed.Length && trimmed[pos] == ' ')
        {
            var scan = pos + 1;
            while (scan < trimmed.Length && trimmed[scan] == ' ')
            {
                scan++;
            }

            if (scan < trimmed.Length && trimmed[scan] == '(')
            {
                parenStart = scan;
            }
        }

        // Nested parentheses are tracked by depth, so "DECIMAL(10, 2)" is kept whole, and pos ends
        // just after the matching ')'.
        if (parenStart < trimmed.Length && trimmed[parenStart] == '(')
        {
            pos = parenStart + 1;
            for (var depth = 1; pos < trimmed.Length && depth > 0; pos++)
            {
                var c = trimmed[pos];
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
            }
        }

        // For "DECLARE @x =1", the head stops at '=' at once, so the type would be empty and the
        // line is rejected.
        if (pos == typeStart)
        {
            return false; // data type absent altogether
        }

        var typeModEnd = pos;

        // A trailing NULL / NOT NULL constraint joins the type column.
        var afterTokens = trimmed[(typeModEnd)..];
        var afterTrimmed = afterTokens.TrimStart();
        string dataType;
        // "NOT NULL" and its leading spaces are appended to the type, so the constraint lands in
        // the padded type column.
        if (afterTrimmed.StartsWith("NOT NULL", StringComparison.OrdinalIgnoreCase))
        {
            var lead = afterTokens.Length - afterTrimmed.Length + "NOT NULL".Length;
            dataType = trimmed[typeStart..typeModEnd] + afterTokens[..lead];
            typeModEnd += lead;
        }
        else if (afterTrimmed.StartsWith("NULL", StringComparison.OrdinalIgnoreCase)
                 && (afterTrimmed.Length == 4 || afterTrimmed[4] == ' ' || afterTrimmed[4] == ';' || afterTrimmed[4] == '='))
        {
            var lead = afterTokens.Length - afterTrimmed.Length + "NULL".Length;
            dataType = trimmed[typeStart..typeModEnd] + afterTokens[..lead];
            typeModEnd += lead;
        }
        else
        {
            dataType = trimmed[typeStart..typeModEnd];
        }

        // Rest: value/query part (e.g. "= SELECT MAX(...)")
        var valuePart = trimmed[typeModEnd..];
        // The semicolon is noted before it is stripped, so the rebuilt line can restore it.
        var hadSemicolon = valuePart.TrimEnd().EndsWith(';');

        // Extract just the "= ..." part, stripping trailing ';'
        var cleanValue = "";
        if (valuePart.TrimStart().StartsWith('=') || valuePart.TrimStart().StartsWith("= ", StringComparison.Ordinal))
        {
            // An "= …" remainder is kept without trailing spaces or its semicolon; the caller
            // prefixes it with one space.
            cleanValue = valuePart.TrimEnd();
            if (hadSemicolon)
            {
                cleanValue = cleanValue[..^1].TrimEnd();
            }
        }
        else if (valuePart.Trim().Length > 0 && !hadSemicolon)
        {
            // Not a simple declare+assign, skip alignment
            return false;
        }

        // Build the declaration prefix including "DECLARE " keyword
        var declarePrefix = line[..indent.Length] + trimmed[..8]; // indent + "DECLARE "
        result = (declarePrefix, varName, dataType, cleanValue.Length > 0 ? " " + cleanValue.TrimStart() : "", hadSemicolon);
        return true;
    }

    // ──────────────────────────────────────────────
    // Statement grouping
    // ──────────────────────────────────────────────

    internal bool IsSetupChainStatement(TSqlStatement? previous, TSqlStatement current, TSqlStatement? beforePrevious = null)
    {
        // Called between adjacent batch statements to decide whether the blank line between them
        // is omitted; beforePrevious is the statement two positions back, or null.
        return IsSameGroup(previous, current, beforePrevious);
    }

    private bool IsSameGroup(TSqlStatement? a, TSqlStatement? b, TSqlStatement? beforeA = null)
    {
        // DECLARE + SET chains are stored as separate AST nodes (DeclareVariableStatement
        // and SetVariableStatement) but are treated as one logical group so no blank
        // line separates a declaration and its initial assignment.
        if ((a is DeclareVariableStatement && b is DeclareVariableStatement)
            || (a is DeclareVariableStatement decl
                && b is SetVariableStatement setVar
                && !(beforeA is DeclareVariableStatement)  // only when the DECLARE does not close a DECLARE run
                && IsDeclareSetPair(decl, setVar)))
        {
            return true;
        }

        // Any EXEC and DECLARE may sit together in either order. A SET of a variable joins a
        // following SET or EXEC, but an EXEC followed by SET does not.
        if ((a is ExecuteStatement && b is ExecuteStatement)
            || (a is DeclareVariableStatement && b is ExecuteStatement)
            || (a is ExecuteStatement && b is DeclareVariableStatement)
            || (a is SetVariableStatement && b is SetVariableStatement)
            || (a is SetVariableStatement && b is ExecuteStatement)
            || (IsSetOptionStatement(a) && IsSetOptionStatement(b))
            || (IsDropStatement(a) && IsDropStatement(b))
            || (!_style.AlignClauseBodies
                && IsTransactionStatement(a)
                && a?.GetType() == b?.GetType())
            || (IsCursorOperation(a) && IsCursorOperation(b)))
        {
            return true;
        }

        // Preserved consecutive DBCC routines stay grouped (no blank line added).
        if (a is DbccStatement && b is DbccStatement)
        {
            return true;
        }

        return false;
    }

    private static bool IsDropStatement(TSqlStatement? s) =>
        s is DropTableStatement or DropProcedureStatement or DropFunctionStatement
            or DropViewStatement or DropIndexStatement;

    private static bool IsTransactionStatement(TSqlStatement? s) =>
        s is BeginTransactionStatement or CommitTransactionStatement
            or RollbackTransactionStatement or SaveTransactionStatement;

    private static bool IsCursorOperation(TSqlStatement? s) =>
        s is OpenCursorStatement or FetchCursorStatement
            or CloseCursorStatement or DeallocateCursorStatement;

    private static bool IsSetOptionStatement(TSqlStatement? s) =>
        s is PredicateSetStatement or SetIdentityInsertStatement
            or SetTransactionIsolationLevelStatement or SetCommandStatement
            or SetStatisticsStatement;

    private static bool IsDeclareSetPair(DeclareVariableStatement decl, SetVariableStatement setVar)
    {
        if (decl.Declarations.Count != 1 || decl.Declarations[0].Value is not null)
        {
            return false; // Declaration must have no inline initial value
        }

        var declName = decl.Declarations[0].VariableName.Value;
        var setVarName = setVar.Variable?.Name;
        return setVarName is not null
            && declName.Equals(setVarName, StringComparison.OrdinalIgnoreCase);
    }
}
