/*
 * Turns a parsed T-SQL MERGE statement into indented, keyword-cased text. FormatMerge writes the
 * parts in order: an optional WITH prefix, the MERGE/TOP/INTO target, the USING source, the ON
 * condition, each WHEN clause, any OUTPUT clauses and query hints. It then trims the result and
 * adds a semicolon if the context asks for one. Nested queries, such as a derived-table source or
 * a CTE body, go back through the shared dispatcher at a deeper indent with AddSemicolon turned
 * off. Search conditions and scalar values go to the expression formatter. A lone CTE named Src
 * switches the header to a compact layout where INTO and USING share lines with their operands.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

/// <summary>
/// Holds no state of its own beyond the three collaborators passed to the constructor, so one
/// instance can format any number of statements.
/// </summary>
internal sealed class MergeFormatter : IComfortableMergeFormatter
{
    /// <summary>
    /// Used for nested query expressions (CTE bodies, derived-table sources) and for rendering
    /// optimizer hints in the OPTION clause.
    /// </summary>
    private SqlNodeFormatter _dispatcher;

    private Styles.StyleBase _style;

    /// <summary>
    /// Used for the ON condition, INSERT VALUES items and the right-hand side of SET assignments.
    /// </summary>
    private ExpressionFormatter _expressionFormatter;

    public MergeFormatter(SqlNodeFormatter dispatcher, Styles.StyleBase style, ExpressionFormatter expressionFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _expressionFormatter = expressionFormatter;
    }

    /// <summary>
    /// Works at two columns: indent, where the MERGE, USING, WHEN and OUTPUT keywords start, and
    /// bodyCol, one IndentSize deeper, where their operands go. For example, indent 4 with
    /// IndentSize 4 gives bodyCol 8.
    /// </summary>
    public string FormatMerge(MergeStatement stmt, FormatContext ctx)
    {
        StringBuilder stringBuilder = new StringBuilder();
        int indent = ctx.Indent;
        int bodyCol = indent + ctx.IndentSize;
        MergeSpecification mergeSpecification = stmt.MergeSpecification;
        if (stmt.WithCtesAndXmlNamespaces != null)
        {
            stringBuilder.Append(FormatCtes(stmt.WithCtesAndXmlNamespaces, ctx));
            stringBuilder.AppendLine();
        }

        // True only when the WITH clause has exactly one CTE and its name equals Src ignoring
        // case. In that case the target follows "MERGE INTO " on the same line and the source
        // follows "USING " on the same line, instead of each sitting on its own line at bodyCol.
        bool srcCteOnly = stmt.WithCtesAndXmlNamespaces?.CommonTableExpressions is { Count: 1 } && stmt.WithCtesAndXmlNamespaces.CommonTableExpressions[0].ExpressionName.Value.Equals("Src", StringComparison.OrdinalIgnoreCase);
        stringBuilder.Append(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("MERGE"));
        if (mergeSpecification.TopRowFilter != null)
        {
            stringBuilder.Append(" " + _style.ApplyKeywordCase("TOP") + " ");
            // The TOP expression is copied from source text with its whitespace collapsed rather
            // than reformatted.
            stringBuilder.Append(FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(mergeSpecification.TopRowFilter.Expression)).Trim());
            if (mergeSpecification.TopRowFilter.Percent)
            {
                stringBuilder.Append(" " + _style.ApplyKeywordCase("PERCENT"));
            }
        }

        if (!srcCteOnly)
        {
            stringBuilder.AppendLine(" " + _style.ApplyKeywordCase("INTO"));
        }
        else
        {
            stringBuilder.Append(" " + _style.ApplyKeywordCase("INTO") + " ");
        }

        // The target is rebuilt from raw tokens, starting at the target's first token and running
        // up to the source's first token or an earlier USING token. This keeps an alias or hints
        // written after the target name. Comment tokens are dropped, keyword tokens are recased,
        // and whitespace tokens are kept and collapsed afterwards.
        IList<TSqlParserToken> scriptTokenStream = mergeSpecification.ScriptTokenStream;
        StringBuilder targetText = new StringBuilder();
        for (int i = mergeSpecification.Target.FirstTokenIndex; i < mergeSpecification.TableReference.FirstTokenIndex; i++)
        {
            TSqlParserToken token = scriptTokenStream[i];
            if (token.Text.Equals("USING", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (!FormatterHelper.IsCommentToken(token.TokenType))
            {
                if (FormatterHelper.IsKeywordToken(token.TokenType))
                {
                    targetText.Append(_style.ApplyKeywordCase(token.Text));
                }
                else
                {
                    targetText.Append(token.Text);
                }
            }
        }

        string target = FormatterHelper.NormalizeInlineWhitespace(targetText.ToString().Trim());
        if (!srcCteOnly)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + target);
        }
        else
        {
            stringBuilder.AppendLine(target);
        }

        if (!srcCteOnly)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("USING"));
        }
        else
        {
            stringBuilder.Append(_style.ApplyKeywordCase("USING") + " ");
        }

        // A named table keeps its alias and hints, a derived table gets its query reformatted
        // inside parentheses, and any other source shape is written as extracted text at bodyCol.
        if (mergeSpecification.TableReference is NamedTableReference namedTableReference)
        {
            if (!srcCteOnly)
            {
                stringBuilder.Append(FormatterHelper.Indent(bodyCol) + FormatterHelper.ExtractNodeText(namedTableReference.SchemaObject));
            }
            else
            {
                stringBuilder.Append(FormatterHelper.ExtractNodeText(namedTableReference.SchemaObject));
            }

            stringBuilder.Append(FormatterHelper.FormatTableAliasSuffix(namedTableReference, _style));
            stringBuilder.Append(FormatterHelper.FormatTableHints(namedTableReference.TableHints, _style));
            stringBuilder.AppendLine();
        }
        else if (mergeSpecification.TableReference is QueryDerivedTable queryDerivedTable)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + "(");
            // The inner query sits one level deeper than its parentheses and gets no semicolon,
            // because it ends inside the statement rather than closing it.
            FormatContext queryCtx = ctx with
            {
                Indent = bodyCol + ctx.IndentSize,
                AddSemicolon = false
            };
            stringBuilder.AppendLine(_dispatcher.FormatNode(queryDerivedTable.QueryExpression, queryCtx));
            stringBuilder.Append(FormatterHelper.Indent(bodyCol) + ")");
            stringBuilder.Append(FormatterHelper.FormatTableAliasSuffix(queryDerivedTable, _style));
            stringBuilder.AppendLine();
        }
        else
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + FormatterHelper.ExtractNodeText(mergeSpecification.TableReference, _style));
        }

        stringBuilder.Append(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("ON") + " ");

        // The condition starts after "ON " on the same line. SplitBooleanBinary lets AND/OR chains
        // break onto further lines anchored at bodyCol.
        stringBuilder.AppendLine(_expressionFormatter.FormatExpression(mergeSpecification.SearchCondition, ctx.AtIndent(bodyCol).WithInline(isInline: true) with
        {
            SplitBooleanBinary = true
        }));
        foreach (MergeActionClause actionClause in mergeSpecification.ActionClauses)
        {
            stringBuilder.Append(FormatMergeActionClause(actionClause, indent, bodyCol, ctx));
        }

        // OUTPUT INTO is written before a plain OUTPUT clause. The newline between them is added
        // only when both exist, so the last clause never leaves a dangling line break.
        if (mergeSpecification.OutputIntoClause != null)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("OUTPUT"));
            stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + FormatMergeOutputColumns(mergeSpecification.OutputIntoClause.SelectColumns));
            string outputInto = _style.ApplyKeywordCase("INTO") + " " + FormatterHelper.ExtractNodeText(mergeSpecification.OutputIntoClause.IntoTable);
            if (mergeSpecification.OutputIntoClause.IntoTableColumns?.Count > 0)
            {
                outputInto = outputInto + " (" + string.Join(", ", mergeSpecification.OutputIntoClause.IntoTableColumns.Select(c => FormatterHelper.ExtractNodeText(c))) + ")";
            }

            stringBuilder.Append(FormatterHelper.Indent(bodyCol) + outputInto);
            if (mergeSpecification.OutputClause != null)
            {
                stringBuilder.AppendLine();
            }
        }

        if (mergeSpecification.OutputClause != null)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("OUTPUT"));
            stringBuilder.Append(FormatterHelper.Indent(bodyCol) + FormatMergeOutputColumns(mergeSpecification.OutputClause.SelectColumns));
        }

        stringBuilder.Append(FormatterHelper.FormatStatementOptionClause(stmt.OptimizerHints, indent, _style, _dispatcher.FormatOptimizerHint));
        // TrimEnd removes the newline left by the last AppendLine. The semicolon is appended only
        // when requested and not already present, so it is never doubled.
        string text = stringBuilder.ToString().TrimEnd();
        if (ctx.AddSemicolon && !text.EndsWith(';'))
        {
            text += ";";
        }

        return text;
    }

    /// <summary>
    /// Each select element is copied as source text and joined with ", ". Every occurrence of
    /// $action, matched in any letter case within an element's text, is replaced by the style-cased
    /// $ACTION.
    /// </summary>
    private string FormatMergeOutputColumns(IList<SelectElement> selectColumns)
    {
        return string.Join(", ", selectColumns.Select(c =>
            FormatterHelper.ExtractNodeText(c).Replace("$action", _style.ApplyKeywordCase("$ACTION"), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Writes one WHEN clause. The WHEN line sits at indent, the action keywords at bodyCol, and
    /// column, value and SET lists one IndentSize deeper than bodyCol. The result ends with a
    /// newline so clauses can be concatenated directly.
    /// </summary>
    private string FormatMergeActionClause(MergeActionClause clause, int indent, int bodyCol, FormatContext ctx)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("WHEN"));
        switch (clause.Condition)
        {
            case MergeCondition.NotMatched:
                stringBuilder.Append(" " + _style.ApplyKeywordCase("NOT MATCHED"));
                break;
            case MergeCondition.NotMatchedBySource:
                stringBuilder.Append(" " + _style.ApplyKeywordCase("NOT MATCHED BY SOURCE"));
                break;
            case MergeCondition.NotMatchedByTarget:
                stringBuilder.Append(" " + _style.ApplyKeywordCase("NOT MATCHED BY TARGET"));
                break;
            // Any condition not listed above, including the plain matched case, is written as
            // MATCHED.
            default:
                stringBuilder.Append(" " + _style.ApplyKeywordCase("MATCHED"));
                break;
        }

        if (clause.SearchCondition != null)
        {
            // The extra AND predicate is copied as source text, not passed through the expression
            // formatter, so it stays on the WHEN line.
            stringBuilder.Append(" " + _style.ApplyKeywordCase("AND") + " " + FormatterHelper.ExtractNodeText(clause.SearchCondition));
        }

        stringBuilder.AppendLine(" " + _style.ApplyKeywordCase("THEN"));
        switch (clause.Action)
        {
            case UpdateMergeAction updateMergeAction:
                stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("UPDATE"));
                stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("SET"));
                // SET items start one level under the SET keyword. FormatSetClauses returns no
                // trailing newline, so one is added here.
                stringBuilder.Append(FormatSetClauses(updateMergeAction.SetClauses, bodyCol + ctx.IndentSize, ctx));
                stringBuilder.AppendLine();
                break;
            case InsertMergeAction insertMergeAction:
                {
                    int listCol = bodyCol + ctx.IndentSize;
                    stringBuilder.Append(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("INSERT"));
                    // With no column list, INSERT stands alone on its line. Otherwise each column
                    // goes on its own line two levels under bodyCol, with a comma after every
                    // column except the last.
                    if (insertMergeAction.Columns.Count > 0)
                    {
                        stringBuilder.AppendLine();
                        stringBuilder.AppendLine(FormatterHelper.Indent(listCol) + "(");
                        for (int i = 0; i < insertMergeAction.Columns.Count; i++)
                        {
                            stringBuilder.Append(FormatterHelper.Indent(listCol + ctx.IndentSize) + FormatterHelper.ExtractNodeText(insertMergeAction.Columns[i]));
                            if (i < insertMergeAction.Columns.Count - 1)
                            {
                                stringBuilder.AppendLine(",");
                            }
                            else
                            {
                                stringBuilder.AppendLine();
                            }
                        }

                        stringBuilder.AppendLine(FormatterHelper.Indent(listCol) + ")");
                    }
                    else
                    {
                        stringBuilder.AppendLine();
                    }

                    // Any source that is not a VALUES source with at least one row, including a
                    // VALUES source with zero rows, becomes DEFAULT VALUES and ends the case
                    // early.
                    if (insertMergeAction.Source is not ValuesInsertSource { RowValues.Count: > 0 })
                    {
                        stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("DEFAULT VALUES"));
                        break;
                    }

                    stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("VALUES"));
                    stringBuilder.AppendLine(FormatterHelper.Indent(listCol) + "(");
                    if (insertMergeAction.Source is ValuesInsertSource valuesInsertSource)
                    {
                        // Only the first row of values is written, one value per line, each
                        // formatted non-inline at its own column.
                        IList<ScalarExpression> columnValues = valuesInsertSource.RowValues[0].ColumnValues;
                        for (int j = 0; j < columnValues.Count; j++)
                        {
                            stringBuilder.Append(FormatterHelper.Indent(listCol + ctx.IndentSize) + _expressionFormatter.FormatExpression(columnValues[j], ctx.AtIndent(listCol + ctx.IndentSize).WithInline(isInline: false)));
                            if (j < columnValues.Count - 1)
                            {
                                stringBuilder.AppendLine(",");
                            }
                            else
                            {
                                stringBuilder.AppendLine();
                            }
                        }
                    }

                    stringBuilder.Append(FormatterHelper.Indent(listCol) + ")");
                    stringBuilder.AppendLine();
                    break;
                }
            case DeleteMergeAction:
                stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("DELETE"));
                break;
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Writes the SET items one per line, separated by ",\n", with no newline after the last. It
    /// returns an empty string when no assignment or function-call clause is present.
    /// </summary>
    private string FormatSetClauses(IList<SetClause> setClauses, int bodyCol, FormatContext ctx)
    {
        StringBuilder stringBuilder = new StringBuilder();
        List<(string LeftText, AssignmentSetClause SetNode, string FullText)> items = [];
        foreach (SetClause setClause in setClauses)
        {
            if (setClause is AssignmentSetClause assignmentSetClause)
            {
                // The left side is the column if present, otherwise the variable, otherwise the
                // whole clause's text, trimmed so that its length can drive alignment.
                string leftText = FormatterHelper.ExtractNodeText(assignmentSetClause.Column ?? (TSqlFragment)assignmentSetClause.Variable ?? assignmentSetClause).Trim();
                items.Add((leftText, assignmentSetClause, null));
            }
            else if (setClause is FunctionCallSetClause)
            {
                // A function-call clause is kept whole as source text and takes no part in
                // alignment.
                string text = FormatterHelper.ExtractNodeText(setClause, _style);
                items.Add((text, null, text));
            }
        }

        if (items.Count == 0)
        {
            return string.Empty;
        }

        List<(string LeftText, AssignmentSetClause SetNode, string FullText)> assignments = items.Where(a => a.SetNode != null).ToList();
        int maxLeftLength = assignments.Count > 0 ? assignments.Max(a => a.LeftText.Length) : 0;
        int minLeftLength = assignments.Count > 0 ? assignments.Min(a => a.LeftText.Length) : 0;
        // Aligns assignments only if no left side contains a square bracket, the longest left side
        // is at least 10 characters, and there are more than two assignments or all lengths lie
        // within 2 of each other. For example, "CustomerName" (12) and "Qty" (3) alone differ by
        // 9, so they are not padded. Adding a third assignment would pad each one to 12.
        bool align = !assignments.Any(a => a.LeftText.Contains('[') || a.LeftText.Contains(']')) && maxLeftLength >= 10 && (assignments.Count > 2 || maxLeftLength - minLeftLength <= 2);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].SetNode == null && items[i].FullText != null)
            {
                stringBuilder.Append(FormatterHelper.Indent(bodyCol) + items[i].FullText);
            }
            else
            {
                (string leftText, AssignmentSetClause setNode, string _) = items[i];
                string targetText = align ? leftText.PadRight(maxLeftLength) : leftText;
                string opText = FormatterHelper.AssignmentOperatorText(setNode, setNode.AssignmentKind);
                // This is the column where the value text begins, used as the anchor if the value
                // wraps. For example, bodyCol 8, a padded target of 12 and the operator "=" give
                // 8+12+1+2 = 23, with the 2 counting the spaces on both sides of the operator.
                int indent = bodyCol + targetText.Length + opText.Length + 2;
                // A CASE value, or a binary expression containing one, is formatted non-inline so
                // that its WHEN branches can span lines. Other values stay inline.
                bool containsCase = setNode.NewValue is SearchedCaseExpression or SimpleCaseExpression || (setNode.NewValue is BinaryExpression expr && FormatterHelper.ContainsCaseExpression(expr));
                string valueText = _expressionFormatter.FormatExpression(setNode.NewValue, ctx.AtIndent(indent).WithInline(isInline: !containsCase));
                stringBuilder.Append(FormatterHelper.Indent(bodyCol) + targetText + " " + opText + " " + valueText);
            }

            if (i < items.Count - 1)
            {
                stringBuilder.AppendLine(",");
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Renders the WITH prefix without a trailing newline. A clause with XML namespaces or a
    /// change-tracking context is copied as source text instead of being laid out.
    /// </summary>
    private string FormatCtes(WithCtesAndXmlNamespaces ctes, FormatContext ctx)
    {
        if (ctes.XmlNamespaces != null || ctes.ChangeTrackingContext != null)
        {
            return FormatterHelper.Indent(ctx.Indent) + FormatterHelper.ExtractNodeText(ctes, _style);
        }

        int indent = ctx.Indent;
        StringBuilder stringBuilder = new StringBuilder();
        // The first CTE follows the WITH keyword on the same line. Each later CTE starts a new
        // line at indent after a comma.
        stringBuilder.Append(FormatterHelper.Indent(indent) + FormatterHelper.CteKeyword(_style, ctx));
        for (int i = 0; i < ctes.CommonTableExpressions.Count; i++)
        {
            CommonTableExpression cte = ctes.CommonTableExpressions[i];
            if (i > 0)
            {
                stringBuilder.Append(',');
                stringBuilder.AppendLine();
                stringBuilder.Append(FormatterHelper.Indent(indent));
            }

            stringBuilder.Append(FormatterHelper.FormatIdentifier(cte.ExpressionName));
            if (cte.Columns.Count > 0)
            {
                stringBuilder.Append(" (");
                stringBuilder.Append(string.Join(", ", cte.Columns.Select(c => FormatterHelper.FormatIdentifier(c))));
                stringBuilder.Append(')');
            }

            stringBuilder.AppendLine(" " + _style.ApplyKeywordCase("AS"));
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + "(");
            // Each CTE body is indented one level inside its parentheses and gets no semicolon,
            // since the MERGE follows it.
            FormatContext cteCtx = ctx with
            {
                Indent = indent + ctx.IndentSize,
                AddSemicolon = false
            };
            stringBuilder.AppendLine(_dispatcher.FormatNode(cte.QueryExpression, cteCtx));
            stringBuilder.Append(FormatterHelper.Indent(indent) + ")");
        }

        return stringBuilder.ToString();
    }
}
