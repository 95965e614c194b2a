/*
 * Renders a T-SQL INSERT statement as text, clause by clause into one builder: any CTE prefix, the
 * INSERT INTO target line, an optional column list, an optional OUTPUT clause, then the row
 * source. SELECT sources go back through the shared node dispatcher, VALUES rows through the
 * expression formatter, and any other target or source shape through the fallback formatter.
 * Nested pieces receive a context without the semicolon, so only the outer statement appends one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal class InsertFormatter
{
	private SqlNodeFormatter _dispatcher;
	private StyleBase _style;
	private FallbackFormatter _fallback;
	private QuerySpecFormatter _querySpecFormatter;
	private ExpressionFormatter _expressionFormatter;

	public InsertFormatter(
		SqlNodeFormatter dispatcher,
		StyleBase style,
		FallbackFormatter fallback,
		QuerySpecFormatter querySpecFormatter,
		ExpressionFormatter expressionFormatter)
	{
		_dispatcher = dispatcher;
		_style = style;
		_fallback = fallback;
		_querySpecFormatter = querySpecFormatter;
		_expressionFormatter = expressionFormatter;
	}

	/// <summary>The shared node dispatcher.</summary>
	protected SqlNodeFormatter Dispatcher
	{
		get { return _dispatcher; }
	}

	/// <summary>The active style.</summary>
	protected StyleBase Style
	{
		get { return _style; }
	}

	protected FallbackFormatter Fallback
	{
		get { return _fallback; }
	}

	protected QuerySpecFormatter QuerySpecFormatter
	{
		get { return _querySpecFormatter; }
	}

	protected ExpressionFormatter ExpressionFormatter
	{
		get { return _expressionFormatter; }
	}

	public virtual string FormatInsertStatement(InsertStatement ins, FormatContext ctx)
	{
		StringBuilder sbInsert = new StringBuilder();

		// CTEs come before INSERT INTO and end with a line break.
		if (ins.WithCtesAndXmlNamespaces != null)
		{
			sbInsert.Append(_querySpecFormatter.FormatCtes(ins.WithCtesAndXmlNamespaces, ctx));
			sbInsert.AppendLine();
		}

		InsertSpecification spec = ins.InsertSpecification;

		string indent = FormatterHelper.Indent(ctx.Indent);
		sbInsert.Append(indent + _style.ApplyKeywordCase("INSERT INTO") + " ");

		// Only a named table is rebuilt from its schema-object text plus hints; any other target
		// kind goes whole to the fallback formatter.
		var target = spec.Target as NamedTableReference;
		if (target != null)
		{
			// TrimEnd removes trailing whitespace from the extracted text, so the hints and line
			// break follow the name directly.
			string tableName  = FormatterHelper.ExtractNodeText(target.SchemaObject).TrimEnd();
			string tableHints = FormatterHelper.FormatTableHints(target.TableHints, _style);

			sbInsert.Append(tableName + tableHints);
		}
		else
		{
			sbInsert.Append(_fallback.Format(spec.Target, ctx.NoSemicolon()));
		}

		sbInsert.AppendLine();

		// An empty column list writes nothing, so the source follows the target line.
		if (spec.Columns.Count > 0)
		{
			sbInsert.Append(EmitColumnList(spec.Columns, ctx));
		}

		if (spec.OutputClause != null)
		{
			sbInsert.Append(EmitOutputClause(spec.OutputClause, ctx));
		}

		if (spec.InsertSource is SelectInsertSource selSrc)
		{
			sbInsert.Append(_dispatcher.FormatNode(selSrc.Select, ctx.NoSemicolon()));
		}
		else if (spec.InsertSource is ValuesInsertSource valSrc)
		{
			sbInsert.Append(EmitValuesSource(valSrc, ctx));
		}
		else if (spec.InsertSource != null)
		{
			sbInsert.Append(_fallback.Format(spec.InsertSource, ctx.NoSemicolon()));
		}

		if (ctx.AddSemicolon)
			sbInsert.Append(';');

		return sbInsert.ToString();
	}

	protected virtual string EmitColumnList(IList<ColumnReferenceExpression> columns, FormatContext ctx)
	{
		// The list is indented to the body column rather than the statement indent, and stays on
		// one line.
		int insertLevel = ctx.BodyColumn;
		StringBuilder sbCols = new StringBuilder();
		sbCols.Append(FormatterHelper.Indent(insertLevel) + "(");
		sbCols.Append(string.Join(", ", columns.Select(c => FormatterHelper.ExtractNodeText(c))));
		sbCols.AppendLine(")");

		return sbCols.ToString();
	}

	protected virtual string EmitOutputClause(OutputClause output, FormatContext ctx)
	{
		// The with-expression copies the context with AddSemicolon off; the newline makes the
		// source start on its own line.
		return _fallback.Format(output, ctx with { AddSemicolon = false }) + System.Environment.NewLine;
	}

	protected virtual string EmitValuesSource(ValuesInsertSource values, FormatContext ctx)
	{
		// Explicit DEFAULT VALUES and a VALUES source with zero rows both produce the DEFAULT
		// VALUES keyword.
		if (values.IsDefaultValues || values.RowValues.Count == 0)
		{
			string defaultIndent = FormatterHelper.Indent(ctx.Indent);
			return defaultIndent + _style.ApplyKeywordCase("DEFAULT VALUES");
		}

		StringBuilder sb = new StringBuilder();
		string rowIndent = FormatterHelper.Indent(ctx.Indent);
		sb.Append(rowIndent + _style.ApplyKeywordCase("VALUES") + " ");

		// For two rows this gives "VALUES (a, b)", then a comma and line break, body-column
		// indent, and "(c, d)".
		for (int r = 0; r < values.RowValues.Count; r++)
		{
			if (r > 0)
			{
				sb.AppendLine(",");
				sb.Append(FormatterHelper.Indent(ctx.BodyColumn));
			}

			sb.Append('(');

			RowValue row = values.RowValues[r];
			sb.Append(string.Join(", ",
				row.ColumnValues.Select(v => _expressionFormatter.FormatExpression(v, ctx.WithInline(true)))));
			sb.Append(')');
		}

		return sb.ToString();
	}
}
