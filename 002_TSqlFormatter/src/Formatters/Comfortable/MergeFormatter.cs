using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

internal sealed class MergeFormatter : IComfortableMergeFormatter
{
    private SqlNodeFormatter _dispatcher;

    private Styles.StyleBase _style;

    private ExpressionFormatter _expressionFormatter;

    public MergeFormatter(SqlNodeFormatter dispatcher, Styles.StyleBase style, ExpressionFormatter expressionFormatter)
    {
        _dispatcher = dispatcher;
        _style = style;
        _expressionFormatter = expressionFormatter;
    }

    public string FormatMerge(MergeStatement stmt, FormatContext ctx)
    {
        StringBuilder stringBuilder = new StringBuilder();
        int indent = ctx.Indent;
        int indent2 = indent + ctx.IndentSize;
        MergeSpecification mergeSpecification = stmt.MergeSpecification;
        if (stmt.WithCtesAndXmlNamespaces != null)
        {
            stringBuilder.Append(FormatCtes(stmt.WithCtesAndXmlNamespaces, ctx));
            stringBuilder.AppendLine();
        }

        bool flag = stmt.WithCtesAndXmlNamespaces?.CommonTableExpressions is { Count: 1 } && stmt.WithCtesAndXmlNamespaces.CommonTableExpressions[0].ExpressionName.Value.Equals("Src", StringComparison.OrdinalIgnoreCase);
        stringBuilder.Append(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("MERGE"));
        if (mergeSpecification.TopRowFilter != null)
        {
            stringBuilder.Append(" " + _style.ApplyKeywordCase("TOP") + " ");
            stringBuilder.Append(FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(mergeSpecification.TopRowFilter.Expression)).Trim());
            if (mergeSpecification.TopRowFilter.Percent)
            {
                stringBuilder.Append(" " + _style.ApplyKeywordCase("PERCENT"));
            }
        }

        if (!flag)
        {
            stringBuilder.AppendLine(" " + _style.ApplyKeywordCase("INTO"));
        }
        else
        {
            stringBuilder.Append(" " + _style.ApplyKeywordCase("INTO") + " ");
        }

        IList<TSqlParserToken> scriptTokenStream = mergeSpecification.ScriptTokenStream;
        StringBuilder stringBuilder2 = new StringBuilder();
        for (int i = mergeSpecification.Target.FirstTokenIndex; i < mergeSpecification.TableReference.FirstTokenIndex; i++)
        {
            TSqlParserToken tSqlParserToken = scriptTokenStream[i];
            if (tSqlParserToken.Text.Equals("USING", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (!FormatterHelper.IsCommentToken(tSqlParserToken.TokenType))
            {
                if (FormatterHelper.IsKeywordToken(tSqlParserToken.TokenType))
                {
                    stringBuilder2.Append(_style.ApplyKeywordCase(tSqlParserToken.Text));
                }
                else
                {
                    stringBuilder2.Append(tSqlParserToken.Text);
                }
            }
        }

        string value = FormatterHelper.NormalizeInlineWhitespace(stringBuilder2.ToString().Trim());
        if (!flag)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent2) + value);
        }
        else
        {
            stringBuilder.AppendLine(value);
        }

        if (!flag)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("USING"));
        }
        else
        {
            stringBuilder.Append(_style.ApplyKeywordCase("USING") + " ");
        }

        if (mergeSpecification.TableReference is NamedTableReference namedTableReference)
        {
            if (!flag)
            {
                stringBuilder.Append(FormatterHelper.Indent(indent2) + FormatterHelper.ExtractNodeText(namedTableReference.SchemaObject));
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
            stringBuilder.AppendLine(FormatterHelper.Indent(indent2) + "(");
            FormatContext ctx2 = ctx with
            {
                Indent = indent2 + ctx.IndentSize,
                AddSemicolon = false
            };
            stringBuilder.AppendLine(_dispatcher.FormatNode(queryDerivedTable.QueryExpression, ctx2));
            stringBuilder.Append(FormatterHelper.Indent(indent2) + ")");
            stringBuilder.Append(FormatterHelper.FormatTableAliasSuffix(queryDerivedTable, _style));
            stringBuilder.AppendLine();
        }
        else
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent2) + FormatterHelper.ExtractNodeText(mergeSpecification.TableReference, _style));
        }

        if (!flag)
        {
            stringBuilder.Append(FormatterHelper.Indent(indent2) + _style.ApplyKeywordCase("ON") + " ");
        }
        else
        {
            stringBuilder.Append(FormatterHelper.Indent(indent2) + _style.ApplyKeywordCase("ON") + " ");
        }

        stringBuilder.AppendLine(_expressionFormatter.FormatExpression(mergeSpecification.SearchCondition, ctx.AtIndent(indent2).WithInline(isInline: true) with
        {
            SplitBooleanBinary = true
        }));
        foreach (MergeActionClause actionClause in mergeSpecification.ActionClauses)
        {
            stringBuilder.Append(FormatMergeActionClause(actionClause, indent, indent2, ctx));
        }

        if (mergeSpecification.OutputIntoClause != null)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("OUTPUT"));
            stringBuilder.AppendLine(FormatterHelper.Indent(indent2) + FormatMergeOutputColumns(mergeSpecification.OutputIntoClause.SelectColumns));
            string value2 = _style.ApplyKeywordCase("INTO") + " " + FormatterHelper.ExtractNodeText(mergeSpecification.OutputIntoClause.IntoTable);
            if (mergeSpecification.OutputIntoClause.IntoTableColumns?.Count > 0)
            {
                value2 = value2 + " (" + string.Join(", ", mergeSpecification.OutputIntoClause.IntoTableColumns.Select(delegate (ColumnReferenceExpression c)
            {
                return FormatterHelper.ExtractNodeText(c);
            })) + ")";
            }

            stringBuilder.Append(FormatterHelper.Indent(indent2) + value2);
            if (mergeSpecification.OutputClause != null)
            {
                stringBuilder.AppendLine();
            }
        }

        if (mergeSpecification.OutputClause != null)
        {
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("OUTPUT"));
            stringBuilder.Append(FormatterHelper.Indent(indent2) + FormatMergeOutputColumns(mergeSpecification.OutputClause.SelectColumns));
        }

        stringBuilder.Append(FormatterHelper.FormatStatementOptionClause(stmt.OptimizerHints, indent, _style, _dispatcher.FormatOptimizerHint));
        string text = stringBuilder.ToString().TrimEnd();
        if (ctx.AddSemicolon && !text.EndsWith(';'))
        {
            text += ";";
        }

        return text;
    }

    private string FormatMergeOutputColumns(IList<SelectElement> selectColumns)
    {
        return string.Join(", ", selectColumns.Select(delegate (SelectElement c)
        {
            return FormatterHelper.ExtractNodeText(c).Replace("$action", _style.ApplyKeywordCase("$ACTION"), StringComparison.OrdinalIgnoreCase);
        }));
    }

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
            default:
                stringBuilder.Append(" " + _style.ApplyKeywordCase("MATCHED"));
                break;
        }

        if (clause.SearchCondition != null)
        {
            stringBuilder.Append(" " + _style.ApplyKeywordCase("AND") + " " + FormatterHelper.ExtractNodeText(clause.SearchCondition));
        }

        stringBuilder.AppendLine(" " + _style.ApplyKeywordCase("THEN"));
        switch (clause.Action)
        {
            case UpdateMergeAction updateMergeAction:
                stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("UPDATE"));
                stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("SET"));
                stringBuilder.Append(FormatSetClauses(updateMergeAction.SetClauses, bodyCol + ctx.IndentSize, ctx));
                stringBuilder.AppendLine();
                break;
            case InsertMergeAction insertMergeAction:
                {
                    int num = bodyCol + ctx.IndentSize;
                    stringBuilder.Append(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("INSERT"));
                    if (insertMergeAction.Columns.Count > 0)
                    {
                        stringBuilder.AppendLine();
                        stringBuilder.AppendLine(FormatterHelper.Indent(num) + "(");
                        for (int i = 0; i < insertMergeAction.Columns.Count; i++)
                        {
                            stringBuilder.Append(FormatterHelper.Indent(num + ctx.IndentSize) + FormatterHelper.ExtractNodeText(insertMergeAction.Columns[i]));
                            if (i < insertMergeAction.Columns.Count - 1)
                            {
                                stringBuilder.AppendLine(",");
                            }
                            else
                            {
                                stringBuilder.AppendLine();
                            }
                        }

                        stringBuilder.AppendLine(FormatterHelper.Indent(num) + ")");
                    }
                    else
                    {
                        stringBuilder.AppendLine();
                    }

                    if (insertMergeAction.Source is not ValuesInsertSource { RowValues.Count: > 0 })
                    {
                        stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("DEFAULT VALUES"));
                        break;
                    }

                    stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("VALUES"));
                    stringBuilder.AppendLine(FormatterHelper.Indent(num) + "(");
                    ValuesInsertSource valuesInsertSource = insertMergeAction.Source as ValuesInsertSource;
                    if (valuesInsertSource != null)
                    {
                        IList<ScalarExpression> columnValues = valuesInsertSource.RowValues[0].ColumnValues;
                        for (int j = 0; j < columnValues.Count; j++)
                        {
                            stringBuilder.Append(FormatterHelper.Indent(num + ctx.IndentSize) + _expressionFormatter.FormatExpression(columnValues[j], ctx.AtIndent(num + ctx.IndentSize).WithInline(isInline: false)));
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

                    stringBuilder.Append(FormatterHelper.Indent(num) + ")");
                    stringBuilder.AppendLine();
                    break;
                }
            case DeleteMergeAction:
                stringBuilder.AppendLine(FormatterHelper.Indent(bodyCol) + _style.ApplyKeywordCase("DELETE"));
                break;
        }

        return stringBuilder.ToString();
    }

    private string FormatSetClauses(IList<SetClause> setClauses, int bodyCol, FormatContext ctx)
    {
        StringBuilder stringBuilder = new StringBuilder();
        List<(string LeftText, AssignmentSetClause SetNode, string FullText)> list = [];
        foreach (SetClause setClause in setClauses)
        {
            if (setClause is AssignmentSetClause assignmentSetClause)
            {
                string item = FormatterHelper.ExtractNodeText((TSqlFragment)assignmentSetClause.Column ?? (TSqlFragment)assignmentSetClause.Variable ?? assignmentSetClause).Trim();
                list.Add((item, assignmentSetClause, null));
            }
            else if (setClause is FunctionCallSetClause)
            {
                string text = FormatterHelper.ExtractNodeText(setClause, _style);
                list.Add((text, null, text));
            }
        }

        if (list.Count == 0)
        {
            return string.Empty;
        }

        List<(string LeftText, AssignmentSetClause SetNode, string FullText)> list2 = list.Where(((string LeftText, AssignmentSetClause SetNode, string FullText) a) => a.SetNode != null).ToList();
        int num = ((list2.Count > 0) ? list2.Max(((string LeftText, AssignmentSetClause SetNode, string FullText) a) => a.LeftText.Length) : 0);
        int num2 = ((list2.Count > 0) ? list2.Min(((string LeftText, AssignmentSetClause SetNode, string FullText) a) => a.LeftText.Length) : 0);
        bool flag = !list2.Any(((string LeftText, AssignmentSetClause SetNode, string FullText) a) => a.LeftText.Contains('[') || a.LeftText.Contains(']')) && num >= 10 && (list2.Count > 2 || num - num2 <= 2);
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].SetNode == null && list[i].FullText != null)
            {
                stringBuilder.Append(FormatterHelper.Indent(bodyCol) + list[i].FullText);
            }
            else
            {
                (string leftText, AssignmentSetClause setNode, string _) = list[i];
                string text2 = (flag ? leftText.PadRight(num) : leftText);
                string text4 = FormatterHelper.AssignmentOperatorText(setNode, setNode.AssignmentKind);
                int indent = bodyCol + text2.Length + text4.Length + 2;
                string text3 = ((setNode.NewValue is SearchedCaseExpression) ? _expressionFormatter.FormatExpression(setNode.NewValue, ctx.AtIndent(indent).WithInline(isInline: false)) : ((setNode.NewValue is SimpleCaseExpression) ? _expressionFormatter.FormatExpression(setNode.NewValue, ctx.AtIndent(indent).WithInline(isInline: false)) : ((!(setNode.NewValue is BinaryExpression expr) || !FormatterHelper.ContainsCaseExpression(expr)) ? _expressionFormatter.FormatExpression(setNode.NewValue, ctx.AtIndent(indent).WithInline(isInline: true)) : _expressionFormatter.FormatExpression(expr, ctx.AtIndent(indent).WithInline(isInline: false)))));
                stringBuilder.Append(FormatterHelper.Indent(bodyCol) + text2 + " " + text4 + " " + text3);
            }

            if (i < list.Count - 1)
            {
                stringBuilder.AppendLine(",");
            }
        }

        return stringBuilder.ToString();
    }

    private string FormatCtes(WithCtesAndXmlNamespaces ctes, FormatContext ctx)
    {
        if (ctes.XmlNamespaces != null || ctes.ChangeTrackingContext != null)
        {
            return FormatterHelper.Indent(ctx.Indent) + FormatterHelper.ExtractNodeText(ctes, _style);
        }

        int indent = ctx.Indent;
        StringBuilder stringBuilder = new StringBuilder();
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
                stringBuilder.Append(string.Join(", ", cte.Columns.Select(delegate (Identifier c)
                {
                    return FormatterHelper.FormatIdentifier(c);
                })));
                stringBuilder.Append(')');
            }

            stringBuilder.AppendLine(" " + _style.ApplyKeywordCase("AS"));
            stringBuilder.AppendLine(FormatterHelper.Indent(indent) + "(");
            FormatContext item = ctx with
            {
                Indent = indent + ctx.IndentSize,
                AddSemicolon = false
            };
            stringBuilder.AppendLine(_dispatcher.FormatNode(cte.QueryExpression, item));
            stringBuilder.Append(FormatterHelper.Indent(indent) + ")");
        }

        return stringBuilder.ToString();
    }
}
