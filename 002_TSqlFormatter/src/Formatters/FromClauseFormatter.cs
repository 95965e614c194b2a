/*
 * Renders the table sources of a T-SQL FROM clause, taken from a ScriptDom syntax tree, as
 * formatted text without the FROM keyword itself. FormatFromClause walks the top-level references,
 * and FormatTableReference dispatches each node by its type to a renderer. Joins, pivots and
 * unpivots recurse back into that dispatch, and derived tables hand their inner query to the
 * shared dispatcher with a child context. Keyword casing always comes from the style object. Nodes
 * with no dedicated renderer, and awkward forms such as a temporal clause combined with a table
 * sample or a bulk OPENROWSET, are rebuilt from source text or raw tokens. bodyCol is the column
 * that continuation lines indent to, and it is passed unchanged down the recursion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal class FromClauseFormatter
{
    /// <summary>
    /// Words in a bulk OPENROWSET that may arrive as plain Identifier tokens; FormatBulkOpenRowset
    /// keyword-cases an identifier only when it is in this set. The comparer ignores case, so
    /// "fieldterminator" matches. Data type names are included so that types in a WITH column list
    /// are cased as well.
    /// </summary>
    private static readonly HashSet<string> BulkOpenRowsetKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "OPENROWSET", "BULK", "FORMATFILE", "FORMAT", "FIELDTERMINATOR", "ROWTERMINATOR",
        "FIRSTROW", "LASTROW", "MAXERRORS", "ROWS_PER_BATCH", "ESCAPECHAR", "FIELDQUOTE",
        "CODEPAGE", "ERRORFILE", "DATA_COMPRESSION", "HEADER_ROW", "DATAFILETYPE",
        "PARSER_VERSION", "ROWSET_OPTIONS", "TABLOCK", "ORDER",
        "VARCHAR", "NVARCHAR", "CHAR", "NCHAR", "INT", "BIGINT", "SMALLINT", "TINYINT",
        "DECIMAL", "NUMERIC", "FLOAT", "REAL", "BIT", "DATETIME", "DATETIME2", "DATE",
        "TIME", "UNIQUEIDENTIFIER", "VARBINARY", "BINARY", "XML",
    };

    /// <summary>
    /// Formats the inner query of derived tables; the ON conditions go to _expressionFormatter
    /// instead.
    /// </summary>
    private readonly SqlNodeFormatter _dispatcher;
    private readonly StyleBase _style;
    private readonly FallbackFormatter _fallback;
    private readonly ExpressionFormatter _expressionFormatter;

    public FromClauseFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, ExpressionFormatter expressionFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _fallback = fallback;
        _expressionFormatter = expressionFormatter;
    }

    /// <summary>
    /// Protected accessors let subclasses that override the virtual renderers reach the same
    /// collaborators.
    /// </summary>
    protected SqlNodeFormatter Dispatcher => _dispatcher;

    protected StyleBase Style => _style;

    protected FallbackFormatter Fallback => _fallback;

    protected ExpressionFormatter ExpressionFormatter => _expressionFormatter;

    /// <summary>
    /// The first reference is returned bare, because the caller places it after the keyword. Each
    /// later reference goes on its own line at bodyCol, after a trailing comma; for example, A and
    /// B with bodyCol 5 give "A," then a line break, then five spaces and "B". No references gives
    /// an empty string.
    /// </summary>
    public string FormatFromClause(FromClause from, int bodyCol, FormatContext ctx)
    {
        if (from.TableReferences.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        // No leading newline here, unlike the later references.
        sb.Append(this.FormatTableReference(from.TableReferences[0], bodyCol, ctx));
        for (var j = 1; j < from.TableReferences.Count; j++)
        {
            sb.Append(',');
            sb.AppendLine();
            sb.Append(FormatterHelper.Indent(bodyCol));
            sb.Append(this.FormatTableReference(from.TableReferences[j], bodyCol, ctx));
        }

        return sb.ToString();
    }

    /// <summary>
    /// A join is a node holding two child references, so "a JOIN b JOIN c" nests on its left side,
    /// and the recursion through this switch lays the chain out as successive lines. Any node type
    /// not listed falls back to extracted source text.
    /// </summary>
    public string FormatTableReference(TableReference tableRef, int bodyCol, FormatContext ctx) => tableRef switch
    {
        NamedTableReference named => this.FormatNamedTable(named),
        VariableTableReference varTable => FormatVariableTable(varTable),
        QueryDerivedTable derived => this.FormatDerivedTable(derived, bodyCol, ctx),
        PivotedTableReference pivot => this.FormatPivot(pivot, bodyCol, ctx),
        UnpivotedTableReference unpivot => this.FormatUnpivot(unpivot, bodyCol, ctx),
        QualifiedJoin qualifiedJoin => this.FormatQualifiedJoin(qualifiedJoin, bodyCol, ctx),
        UnqualifiedJoin unqualifiedJoin => this.FormatUnqualifiedJoin(unqualifiedJoin, bodyCol, ctx),
        BulkOpenRowset bulk => FormatBulkOpenRowset(bulk, ctx),
        _ => FormatTableReferenceFallback(tableRef, _style),
    };

    /// <summary>
    /// Writes an explicit AS before the alias whether or not the source had one, and places table
    /// hints after the alias.
    /// </summary>
    protected virtual string FormatNamedTable(NamedTableReference named)
    {
        // Delegate to temporal-aware path when TemporalClause or TableSample is present
        if (named.TemporalClause != null || named.TableSampleClause != null)
        {
            return this.FormatNamedTableWithTemporal(named);
        }

        var sb = new StringBuilder();
        sb.Append(FormatterHelper.ExtractNodeText(named.SchemaObject));
        if (named.ForPath)
        {
            sb.Append(" " + _style.ApplyKeywordCase("FOR PATH"));
        }

        if (named.Alias != null)
        {
            sb.Append(" " + _style.ApplyKeywordCase("AS") + " " + FormatAlias(named.Alias));
        }

        sb.Append(FormatterHelper.FormatTableHints(named.TableHints, _style));
        return sb.ToString();
    }

    /// <summary>
    /// The structural rebuild is used only for a temporal clause with no table sample: name, FOR
    /// SYSTEM_TIME clause, alias suffix, then hints. Any case with a table sample starts from the
    /// fallback text.
    /// </summary>
    private string FormatNamedTableWithTemporal(NamedTableReference named)
    {
        if (named.TemporalClause != null && named.TableSampleClause == null)
        {
            var sb = new StringBuilder();
            sb.Append(FormatterHelper.ExtractNodeText(named.SchemaObject));
            sb.Append(' ').Append(this.FormatTemporalClause(named.TemporalClause));
            sb.Append(this.FormatForPathAndAlias(named));
            sb.Append(FormatterHelper.FormatTableHints(named.TableHints, _style));
            return sb.ToString();
        }

        var fallbackResult = FormatTableReferenceFallback(named, _style);
        // The raw-token path runs only when the temporal clause has no token positions of its own
        // (FirstTokenIndex below zero) and a token stream is available to scan.
        if (named.TemporalClause != null && named.TemporalClause.FirstTokenIndex < 0 && named.ScriptTokenStream != null)
        {
            // Raw-token fallback for combined TemporalClause + TableSampleClause until AST exposes nested tokens.
            var tokens = named.ScriptTokenStream;

            // Skip whitespace after the table reference
            var i = named.LastTokenIndex + 1;
            // Scanning begins at the first token after the reference's last token, skipping
            // whitespace.
            while (i < tokens.Count && tokens[i].TokenType == TSqlTokenType.WhiteSpace)
            {
                i++;
            }

            // Nothing is appended unless the next non-whitespace token is FOR.
            if (i < tokens.Count && tokens[i].Text.Equals("FOR", StringComparison.OrdinalIgnoreCase))
            {
                var forTokenStart = i;
                var end = forTokenStart;
                // depth counts open parentheses; end marks the last non-whitespace token to keep,
                // so trailing whitespace is never included.
                var depth = 0;

                // Collect to matching ')' of the VALUES list
                for (var j = forTokenStart; j < tokens.Count; j++)
                {
                    var t = tokens[j];
                    if (t.TokenType == TSqlTokenType.LeftParenthesis)
                    {
                        depth++;
                        end = j;
                    }
                    else if (t.TokenType == TSqlTokenType.RightParenthesis)
                    {
                        // A ')' seen at depth 0 closes an enclosing construct, not the FOR clause,
                        // so the scan stops before it.
                        if (depth == 0)
                        {
                            break;
                        }

                        depth--;
                        end = j;
                    }
                    else if (depth == 0 && (t.TokenType == TSqlTokenType.Comma ||
                                           t.TokenType == TSqlTokenType.Semicolon ||
                                           t.Text.Equals("WHERE", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("ORDER", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("GROUP", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("HAVING", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("UNION", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("EXCEPT", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("INTERSECT", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("INNER", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("LEFT", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("RIGHT", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("FULL", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("CROSS", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("JOIN", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
                                           t.Text.Equals("OPTION", StringComparison.OrdinalIgnoreCase)))
                    {
                        // At depth 0, a comma, a semicolon or a clause or join keyword ends the
                        // table source. For example, "FOR SYSTEM_TIME ALL WHERE x = 1" stops at
                        // WHERE, leaving end on ALL.
                        break;
                    }
                    else if (t.TokenType != TSqlTokenType.WhiteSpace)
                    {
                        end = j;
                    }
                }

                // Tokens are joined with no separator, so the source's own whitespace tokens
                // between them keep the spacing; only keyword tokens are re-cased.
                var forText = string.Join("",
                    tokens.Skip(forTokenStart)
                        .Take(end - forTokenStart + 1)
                        .Select(t => FormatterHelper.IsKeywordToken(t.TokenType) ? _style.ApplyKeywordCase(t.Text) : t.Text));
                fallbackResult = fallbackResult + " " + forText.Trim();
            }
        }

        return fallbackResult;
    }

    private string FormatTemporalClause(TemporalClause temporal)
    {
        // A missing start or end time becomes an empty string instead of failing.
        var forSystemTime = _style.ApplyKeywordCase("FOR SYSTEM_TIME") + " ";
        var start = temporal.StartTime != null ? FormatterHelper.ExtractNodeText(temporal.StartTime, _style) : "";
        var end = temporal.EndTime != null ? FormatterHelper.ExtractNodeText(temporal.EndTime, _style) : "";
        // ContainedIn is the only form that wraps its bounds in parentheses, as "(start, end)".
        // The default arm renders ALL and also covers any other clause type.
        return temporal.TemporalClauseType switch
        {
            TemporalClauseType.AsOf => forSystemTime + _style.ApplyKeywordCase("AS OF") + " " + start,
            TemporalClauseType.Between => forSystemTime + _style.ApplyKeywordCase("BETWEEN") + " " + start + " " + _style.ApplyKeywordCase("AND") + " " + end,
            TemporalClauseType.FromTo => forSystemTime + _style.ApplyKeywordCase("FROM") + " " + start + " " + _style.ApplyKeywordCase("TO") + " " + end,
            TemporalClauseType.ContainedIn => forSystemTime + _style.ApplyKeywordCase("CONTAINED IN") + " (" + start + ", " + end + ")",
            _ => forSystemTime + _style.ApplyKeywordCase("ALL"),
        };
    }

    private string FormatTableReferenceFallback(TableReference tableRef, StyleBase style)
    {
        // Source text is used as written, with only function spacing normalized.
        var result = FormatterHelper.NormalizeFunctionSpacing(FormatterHelper.ExtractNodeText(tableRef, style));

        // Restore the " AS " separator when the extracted text carries a bare alias.
        if (tableRef is TableReferenceWithAlias aliased &&
            aliased.Alias != null &&
            !result.Contains(" AS ", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = FormatAlias(aliased.Alias);
            result = FormatterHelper.ReplaceTrailingBareAlias(result, suffix, style);
        }

        return result;
    }

    // BulkInsert ScriptDom opaque: raw tokens; OPENROWSET keywords keyword-cased, columns/strings preserved.
    private string FormatBulkOpenRowset(BulkOpenRowset bulk, FormatContext ctx)
    {
        // Tokens from FirstTokenIndex to LastTokenIndex are re-emitted one by one. Each whitespace
        // run collapses into a pending-space flag that AppendRowsetToken may or may not honour.
        var tokens = bulk.ScriptTokenStream;
        var sb = new StringBuilder();
        var hasLeadingSpace = false;
        // Upper-cased last word-like token; it stays set across '=' so that the word before '='
        // can still be checked.
        string? prevWord = null;
        // Set by "ROWSET_OPTIONS =" and cleared only when a string literal is consumed, so it
        // applies to the next literal after that point.
        var jsonPrefix = false;

        for (var i = bulk.FirstTokenIndex; i <= bulk.LastTokenIndex; i++)
        {
            var t = tokens[i];
            if (t.TokenType == TSqlTokenType.WhiteSpace)
            {
                hasLeadingSpace = true;
                continue;
            }

            string text;
            var isWordLike = false;
            switch (t.TokenType)
            {
                case TSqlTokenType.AsciiStringLiteral:
                case TSqlTokenType.UnicodeStringLiteral:
                    text = jsonPrefix ? NormalizeRowsetJson(t.Text) : t.Text;
                    jsonPrefix = false;
                    break;
                case TSqlTokenType.Integer:
                case TSqlTokenType.Numeric:
                case TSqlTokenType.QuotedIdentifier:
                    text = t.Text;
                    break;
                case TSqlTokenType.LeftParenthesis:
                case TSqlTokenType.RightParenthesis:
                case TSqlTokenType.Comma:
                case TSqlTokenType.EqualsSign:
                    text = t.Text;
                    break;
                default:
                    // Real keyword tokens, and identifiers found in BulkOpenRowsetKeywords, are
                    // re-cased; any other word keeps its source casing.
                    if (FormatterHelper.IsKeywordToken(t.TokenType) ||
                        (t.TokenType == TSqlTokenType.Identifier &&
                         BulkOpenRowsetKeywords.Contains(t.Text)))
                    {
                        text = _style.ApplyKeywordCase(t.Text);
                    }
                    else
                    {
                        text = t.Text;
                    }

                    // Only words starting with a letter or underscore count; bracketed names take
                    // the QuotedIdentifier branch and never become prevWord.
                    isWordLike = (text.Length > 0 && char.IsLetter(text[0])) || text.StartsWith('_');

                    break;
            }

            this.AppendRowsetToken(sb, text, t.TokenType, hasLeadingSpace, prevWord);
            hasLeadingSpace = false;

            if (isWordLike)
            {
                prevWord = text.ToUpperInvariant();
            }
            else if (t.TokenType != TSqlTokenType.EqualsSign)
            {
                prevWord = null;
            }

            if (t.TokenType == TSqlTokenType.EqualsSign && prevWord == "ROWSET_OPTIONS")
            {
                jsonPrefix = true;
            }
        }

        var result = sb.ToString().Trim();
        // If neither " AS " followed by the formatted alias nor " AS " followed by the raw alias
        // value appears, a trailing bare alias is stripped and rewritten. For example, "...) x"
        // with alias x becomes "...) AS x".
        if (bulk.Alias != null)
        {
            var aliasText = FormatAlias(bulk.Alias);
            var asBoundary = " " + _style.ApplyKeywordCase("AS") + " ";
            if (!result.Contains(asBoundary + aliasText, StringComparison.OrdinalIgnoreCase) &&
                !result.Contains(asBoundary + bulk.Alias.Value, StringComparison.OrdinalIgnoreCase))
            {
                if (result.EndsWith(" " + aliasText, StringComparison.OrdinalIgnoreCase))
                {
                    result = result[..^(aliasText.Length + 1)].TrimEnd();
                }

                result = result + asBoundary + aliasText;
            }
        }

        // Break long rowset before WITH clause at body column (same contract as SELECT WITH).
        var withClause = ") " + _style.ApplyKeywordCase("WITH");
        // The last ") WITH" splits the text: head keeps the ')', and tail starts at WITH, so
        // tail[5..] drops "WITH " (four letters and a space). The break happens only when head is
        // longer than 120 characters. Aligned styles pad WITH to ClauseBodyWidth; otherwise WITH
        // stands alone and its body follows on a new line indented four spaces.
        if (result.Contains(withClause, StringComparison.OrdinalIgnoreCase))
        {
            var idx = result.LastIndexOf(withClause, StringComparison.OrdinalIgnoreCase);
            var head = result[..(idx + 1)];
            var tail = result[(idx + 2)..];
            if (head.Length > 120)
            {
                result = _style.AlignClauseBodies
                    ? head + Environment.NewLine + _style.PadClause(_style.ApplyKeywordCase("WITH"), ctx.ClauseBodyWidth) + tail[5..]
                    : head + Environment.NewLine + _style.ApplyKeywordCase("WITH") + Environment.NewLine + "    " + tail[5..];
            }
        }

        return result;
    }

    /// <summary>
    /// Spacing rules: never before a comma or ')', never after '(', always on both sides of '=',
    /// and otherwise only where the source had whitespace. For example, "FIELDTERMINATOR=','"
    /// becomes "FIELDTERMINATOR = ','". The first token and empty text are appended with no space.
    /// </summary>
    private void AppendRowsetToken(StringBuilder sb, string text, TSqlTokenType type, bool pendingSpace, string? prevWord)
    {
        if (sb.Length == 0 || text.Length == 0)
        {
            sb.Append(text);
            return;
        }

        var last = sb[sb.Length - 1];
        bool wantSpace;
        if (type == TSqlTokenType.Comma)
        {
            wantSpace = false;
        }
        else if (type == TSqlTokenType.RightParenthesis)
        {
            wantSpace = false;
        }
        else if (last == '(')
        {
            wantSpace = false;
        }
        else if (type == TSqlTokenType.LeftParenthesis)
        {
            // The '(' right after OPENROWSET is spaced only in styles that align clause bodies.
            if (prevWord == "OPENROWSET")
            {
                wantSpace = _style.AlignClauseBodies;
            }
            else
            {
                // Any other '(' is spaced after a word, such as "WITH (", or where the source had
                // whitespace.
                wantSpace = prevWord != null || pendingSpace;
            }
        }
        else if (type == TSqlTokenType.EqualsSign || last == '=')
        {
            wantSpace = true;
        }
        else
        {
            wantSpace = pendingSpace;
        }

        if (wantSpace)
        {
            sb.Append(' ');
        }

        sb.Append(text);
    }

    // Keeps the quotes, drops whitespace inside the quoted body and upper-cases it.
    private static string NormalizeRowsetJson(string literal)
    {
        var q1 = literal.IndexOf('\'');
        if (q1 < 0)
        {
            return literal;
        }

        var q2 = literal.LastIndexOf('\'');
        if (q2 <= q1)
        {
            return literal;
        }

        var prefix = literal[..(q1 + 1)];
        var json = literal[(q1 + 1)..q2];
        var suffix = literal[q2..];
        var core = new StringBuilder(json.Length);
        foreach (var c in json)
        {
            if (!char.IsWhiteSpace(c))
            {
                core.Append(char.ToUpperInvariant(c));
            }
        }

        return prefix + core + suffix;
    }

    private string FormatVariableTable(VariableTableReference varTable)
    {
        var sb = new StringBuilder();
        // The variable name is written verbatim, with an explicit AS for any alias.
        sb.Append(varTable.Variable.Name);
        if (varTable.Alias != null)
        {
            sb.Append(" " + _style.ApplyKeywordCase("AS") + " " + FormatAlias(varTable.Alias));
        }

        return sb.ToString();
    }

    protected string FormatForPathAndAlias(TableReferenceWithAlias table)
    {
        return FormatterHelper.FormatTableAliasSuffix(table, _style);
    }

    protected static string FormatAlias(Identifier alias)
    {
        return FormatterHelper.FormatIdentifier(alias);
    }

    /// <summary>
    /// Layout: the source reference, then PIVOT and "(" each on their own line at bodyCol, the body
    /// lines at bodyCol plus IndentSize, then ")" with the alias. With bodyCol 5 and IndentSize 4,
    /// body lines start at column 9.
    /// </summary>
    protected virtual string FormatPivot(PivotedTableReference pivot, int bodyCol, FormatContext ctx)
    {
        var sb = new StringBuilder();
        sb.Append(this.FormatTableReference(pivot.TableReference, bodyCol, ctx));
        var pivotLines = BuildPivotLines(pivot, _style);
        var lbrace = FormatterHelper.Indent(bodyCol);
        var subIndent = FormatterHelper.Indent(bodyCol + ctx.IndentSize);
        sb.AppendLine();
        sb.AppendLine(lbrace + _style.ApplyKeywordCase("PIVOT"));
        sb.AppendLine(lbrace + "(");
        foreach (var line in pivotLines)
        {
            sb.AppendLine(subIndent + line);
        }

        sb.Append(lbrace + ")");
        if (pivot.Alias != null)
        {
            sb.Append(" " + _style.ApplyKeywordCase("AS") + " " + FormatAlias(pivot.Alias));
        }

        return sb.ToString();
    }

    protected virtual string FormatUnpivot(UnpivotedTableReference unpivot, int bodyCol, FormatContext ctx)
    {
        var sb = new StringBuilder();
        sb.Append(this.FormatTableReference(unpivot.TableReference, bodyCol, ctx));
        var unpivotLines = BuildUnpivotLines(unpivot, _style);
        var lbrace = FormatterHelper.Indent(bodyCol);
        var subIndent = FormatterHelper.Indent(bodyCol + ctx.IndentSize);
        sb.AppendLine();
        sb.AppendLine(lbrace + _style.ApplyKeywordCase("UNPIVOT"));
        sb.AppendLine(lbrace + "(");
        foreach (var line in unpivotLines)
        {
            sb.AppendLine(subIndent + line);
        }

        sb.Append(lbrace + ")");
        if (unpivot.Alias != null)
        {
            sb.Append(" " + _style.ApplyKeywordCase("AS") + " " + FormatAlias(unpivot.Alias));
        }

        return sb.ToString();
    }

    private static List<string> BuildPivotLines(PivotedTableReference pivot, StyleBase style)
    {
        // Produces two body lines: the aggregate name with a space before its argument list, as in
        // "SUM (Amount)", and then "FOR col IN (a, b)". The aggregate name is not keyword-cased.
        var aggregateFunction = string.Join(".", pivot.AggregateFunctionIdentifier.Identifiers.Select(FormatterHelper.FormatIdentifier)) +
                                " (" + string.Join(", ", pivot.ValueColumns.Select(c => FormatterHelper.ExtractNodeText(c, style))) + ")";
        var forInClause = style.ApplyKeywordCase("FOR") + " " + FormatterHelper.ExtractNodeText(pivot.PivotColumn, style) + " " +
                          style.ApplyKeywordCase("IN") + " (" + string.Join(", ", pivot.InColumns.Select(FormatterHelper.FormatIdentifier)) + ")";
        return [aggregateFunction, forInClause];
    }

    private static List<string> BuildUnpivotLines(UnpivotedTableReference unpivot, StyleBase style)
    {
        // Unpivot body: the value column name on one line, then its FOR ... IN list.
        return
        [
            FormatterHelper.FormatIdentifier(unpivot.ValueColumn),
            style.ApplyKeywordCase("FOR") + " " + FormatterHelper.FormatIdentifier(unpivot.PivotColumn) + " " +
            style.ApplyKeywordCase("IN") + " (" + string.Join(", ", unpivot.InColumns.Select(c => FormatterHelper.ExtractNodeText(c, style))) + ")",
        ];
    }

    /// <summary>
    /// The inner query gets a child context at bodyCol + 1, the column after "(", with no semicolon
    /// and InDerivedTable set. Its leading whitespace is trimmed because "(" is already written,
    /// and the alias suffix follows ")".
    /// </summary>
    protected virtual string FormatDerivedTable(QueryDerivedTable derived, int bodyCol, FormatContext ctx)
    {
        var sb = new StringBuilder();

        // Inner query is indented one column past the body, without a semicolon.
        var childCtx = ctx with { Indent = bodyCol + 1, AddSemicolon = false, InDerivedTable = true };
        sb.Append("(");
        var inner = _dispatcher.FormatNode(derived.QueryExpression, childCtx);
        sb.Append(inner.TrimStart());
        sb.Append(")");
        sb.Append(this.FormatForPathAndAlias(derived));
        return sb.ToString();
    }

    /// <summary>
    /// The left side is written first, then the join keyword alone on a new line at bodyCol, then
    /// the right side at bodyCol, then the ON condition on its own line when present.
    /// </summary>
    protected virtual string FormatQualifiedJoin(QualifiedJoin join, int bodyCol, FormatContext ctx)
    {
        var sb = new StringBuilder();
        sb.Append(this.FormatTableReference(join.FirstTableReference, bodyCol, ctx));
        sb.AppendLine();
        sb.AppendLine(FormatterHelper.Indent(bodyCol) + this.EmitJoinKeyword(join));
        sb.Append(FormatterHelper.Indent(bodyCol) + this.FormatTableReference(join.SecondTableReference, bodyCol, ctx));
        if (join.SearchCondition != null)
        {
            sb.Append(this.EmitOnCondition(join.SearchCondition, bodyCol, ctx));
        }

        return sb.ToString();
    }

    protected virtual string EmitJoinKeyword(QualifiedJoin join)
    {
        // A join type not listed yields an empty word, so the result starts with a space before
        // JOIN.
        var typeWord = join.QualifiedJoinType switch
        {
            QualifiedJoinType.Inner => "INNER",
            QualifiedJoinType.LeftOuter => "LEFT OUTER",
            QualifiedJoinType.RightOuter => "RIGHT OUTER",
            QualifiedJoinType.FullOuter => "FULL OUTER",
            _ => "",
        };
        var hintWord = join.JoinHint switch
        {
            JoinHint.Hash => " HASH",
            JoinHint.Loop => " LOOP",
            JoinHint.Merge => " MERGE",
            JoinHint.Remote => " REMOTE",
            _ => "",
        };
        // A hint sits between the type and JOIN; for example, LeftOuter with Hash gives "LEFT
        // OUTER HASH JOIN".
        return _style.ApplyKeywordCase($"{typeWord}{hintWord} JOIN");
    }

    protected virtual string EmitOnCondition(BooleanExpression condition, int bodyCol, FormatContext ctx)
    {
        var prefix = _style.ApplyKeywordCase("ON") + " ";
        // Wrapped condition lines align after "ON "; with bodyCol 5 the context column is 8. The
        // child context is inline with SplitBooleanBinary set, and the returned text starts with a
        // newline.
        var ctxCol = bodyCol + prefix.Length;
        var childCtx = ctx.AtIndent(ctxCol).WithInline(true) with { SplitBooleanBinary = true };
        return Environment.NewLine + FormatterHelper.Indent(bodyCol) + prefix + _expressionFormatter.FormatExpression(condition, childCtx);
    }

    /// <summary>
    /// Unlike qualified joins, the APPLY or CROSS JOIN keyword shares its line with the right-hand
    /// reference, and no ON condition follows. Any unlisted type renders as CROSS JOIN.
    /// </summary>
    protected virtual string FormatUnqualifiedJoin(UnqualifiedJoin apply, int bodyCol, FormatContext ctx)
    {
        var sb = new StringBuilder();
        sb.Append(this.FormatTableReference(apply.FirstTableReference, bodyCol, ctx));
        sb.AppendLine();
        var keyword = apply.UnqualifiedJoinType switch
        {
            UnqualifiedJoinType.CrossApply => "CROSS APPLY",
            UnqualifiedJoinType.OuterApply => "OUTER APPLY",
            UnqualifiedJoinType.CrossJoin => "CROSS JOIN",
            _ => "CROSS JOIN",
        };
        sb.Append(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase(keyword) + " ");
        sb.Append(this.FormatTableReference(apply.SecondTableReference, bodyCol, ctx));
        return sb.ToString();
    }
}
