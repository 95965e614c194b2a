/*
 * Renders a CREATE or ALTER SEQUENCE statement as text in the style's keyword casing. Format
 * writes the verb and name on the first line and appends any data type option to that same line.
 * Each other option goes on its own indented line, produced by FormatOption. A semicolon ends the
 * text only when the context asks for it.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal sealed class SequenceFormatter
{
    private readonly StyleBase _style;

    public SequenceFormatter(StyleBase style)
    {
        _style = style;
    }

    public string Format(SequenceStatement node, FormatContext ctx)
    {
        var indent = FormatterHelper.Indent(ctx.Indent);
        // Any statement that is not an ALTER is written as CREATE.
        var verb = node is AlterSequenceStatement ? "ALTER SEQUENCE" : "CREATE SEQUENCE";

        var sb = new System.Text.StringBuilder();
        sb.Append(indent);
        sb.Append(_style.ApplyKeywordCase(verb) + " " + FormatterHelper.ExtractNodeText(node.Name, _style));

        // AS datatype
        var optionLines = new System.Collections.Generic.List<string>();

        foreach (var option in node.SequenceOptions)
        {
            if (option is DataTypeSequenceOption dtOpt)
            {
                sb.Append(" " + _style.ApplyKeywordCase("AS") + " " + FormatDataType(dtOpt.DataType));
            }
            else
            {
                optionLines.Add(FormatOption(option));
            }
        }

        // With aligned bodies, options start one column past the first verb word. At indent 0 that
        // is column 7 for CREATE and column 6 for ALTER. Otherwise options go one indent step
        // deeper than the statement.
        var subIndent = _style.AlignClauseBodies
            ? FormatterHelper.Indent(ctx.Indent + verb.Split(' ')[0].Length + 1)
            : FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
        foreach (var optLine in optionLines)
        {
            sb.AppendLine();
            sb.Append(subIndent + optLine);
        }

        if (ctx.AddSemicolon)
            sb.Append(';');

        return sb.ToString();
    }

    private string FormatOption(SequenceOption option)
    {
        // Kinds without a mapping here fall back to their enum name in upper case.
        var kw = option.OptionKind switch
        {
            SequenceOptionKind.Start => "START WITH",
            SequenceOptionKind.Increment => "INCREMENT BY",
            SequenceOptionKind.MinValue => "MINVALUE",
            SequenceOptionKind.MaxValue => "MAXVALUE",
            SequenceOptionKind.Cache => "CACHE",
            SequenceOptionKind.Cycle => "CYCLE",
            SequenceOptionKind.Restart => "RESTART WITH",
            _ => option.OptionKind.ToString().ToUpperInvariant(),
        };

        // A no-value option becomes "NO " plus a keyword, as in NO CYCLE. Kinds outside the four
        // listed reuse kw, so Start would give "NO START WITH".
        if (option.NoValue)
        {
            var noKw = option.OptionKind switch
            {
                SequenceOptionKind.MinValue => "MINVALUE",
                SequenceOptionKind.MaxValue => "MAXVALUE",
                SequenceOptionKind.Cache => "CACHE",
                SequenceOptionKind.Cycle => "CYCLE",
                _ => kw,
            };
            return _style.ApplyKeywordCase("NO " + noKw);
        }

        if (option is ScalarExpressionSequenceOption seqOpt && seqOpt.OptionValue is not null)
        {
            return _style.ApplyKeywordCase(kw) + " " + FormatterHelper.ExtractNodeText(seqOpt.OptionValue, _style);
        }

        // Without a value, CACHE stands alone and Restart drops WITH, giving plain RESTART. Other
        // kinds print just their keyword.
        return _style.ApplyKeywordCase(option.OptionKind == SequenceOptionKind.Cache ? "CACHE"
            : option.OptionKind == SequenceOptionKind.Restart ? "RESTART" : kw);
    }

    private string FormatDataType(DataTypeReference dataType)
    {
        if (dataType is SqlDataTypeReference sqlDt)
        {
            // The type name is taken from the enum member's name. Any parameters are joined with
            // commas inside parentheses.
            var typeName = _style.ApplyKeywordCase(sqlDt.SqlDataTypeOption.ToString());
            if (sqlDt.Parameters.Count > 0)
                return typeName + "(" + string.Join(", ", System.Linq.Enumerable.Select(sqlDt.Parameters, p =>
                    FormatterHelper.ExtractNodeText(p))) + ")";
            return typeName;
        }
        // Any other kind of type reference is written as its node text.
        return FormatterHelper.ExtractNodeText(dataType, _style);
    }
}
