using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Formats CASE expressions (both searched and simple case) with proper indentation.
/// </summary>
internal class CaseFormatter
{
	/// <summary>
	/// Gets or sets the expression formatter used for sub-expressions.
	/// </summary>
	internal ExpressionFormatter? ExpressionFormatter { get; set; }
	private readonly StyleBase _style;

	/// <summary>
	/// Initializes a new instance of the <see cref="CaseFormatter"/> class.
	/// </summary>
	/// <param name="style">The formatting style.</param>
	public CaseFormatter(StyleBase style)
	{
		_style = style;
	}

	/// <summary>
	/// Gets the formatting style used.
	/// </summary>
	protected StyleBase Style
	{
		get => _style;
	}

	/// <summary>
	/// Formats a searched CASE expression.
	/// </summary>
	/// <param name="caseExpr">The CASE expression.</param>
	/// <param name="ctx">The format context.</param>
	/// <returns>A formatted CASE expression.</returns>
	public virtual string FormatSearchedCase(SearchedCaseExpression caseExpr, FormatContext ctx)
	{
		// Inline contexts get the node's text as it stands, with no line breaks.
		if (ctx.IsInline)
			return FormatterHelper.ExtractNodeText(caseExpr);

		var sb = new StringBuilder();
		int indent = ctx.Indent;
		int inner = indent + ctx.IndentSize;

		// CASE has no indent of its own and continues the caller's current line. With Indent 4 and
		// IndentSize 4, WHEN lines start at 8 and END at 4.
		sb.AppendLine(_style.ApplyKeywordCase("CASE"));
		foreach (var clause in caseExpr.WhenClauses)
		{
			sb.Append(FormatterHelper.Indent(inner) + _style.ApplyKeywordCase("WHEN") + " ");
			// Forcing sub-expressions inline keeps each WHEN … THEN pair on one line. inner + 5 is
			// the column just after "WHEN ", which is 5 characters.
			sb.Append(FormatExpr(clause.WhenExpression, ctx.AtIndent(inner + 5).WithInline(true)));
			sb.Append(" " + _style.ApplyKeywordCase("THEN") + " ");
			sb.AppendLine(FormatExpr(clause.ThenExpression, ctx.AtIndent(inner + 5).WithInline(true)));
		}
		// ELSE is optional and is left out when absent.
		if (caseExpr.ElseExpression != null)
		{
			sb.Append(FormatterHelper.Indent(inner) + _style.ApplyKeywordCase("ELSE") + " ");
			sb.AppendLine(FormatExpr(caseExpr.ElseExpression, ctx.AtIndent(inner + 5).WithInline(true)));
		}
		// END gets no trailing newline, so the caller can append a semicolon, alias or comma.
		sb.Append(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("END"));
		return sb.ToString();
	}

	/// <summary>
	/// Formats a simple CASE expression.
	/// </summary>
	/// <param name="caseExpr">The CASE expression.</param>
	/// <param name="ctx">The format context.</param>
	/// <returns>A formatted CASE expression.</returns>
	public virtual string FormatSimpleCase(SimpleCaseExpression caseExpr, FormatContext ctx)
	{
		if (ctx.IsInline)
			return FormatterHelper.ExtractNodeText(caseExpr);

		var sb = new StringBuilder();
		int indent = ctx.Indent;
		int inner = indent + ctx.IndentSize;

		sb.Append(_style.ApplyKeywordCase("CASE") + " ");
		// The input expression stays on the CASE line.
		sb.AppendLine(FormatExpr(caseExpr.InputExpression, ctx.AtIndent(indent).WithInline(true)));
		foreach (var clause in caseExpr.WhenClauses)
		{
			sb.Append(FormatterHelper.Indent(inner) + _style.ApplyKeywordCase("WHEN") + " ");
			sb.Append(FormatExpr(clause.WhenExpression, ctx.AtIndent(inner + 5).WithInline(true)));
			sb.Append(" " + _style.ApplyKeywordCase("THEN") + " ");
			sb.AppendLine(FormatExpr(clause.ThenExpression, ctx.AtIndent(inner + 5).WithInline(true)));
		}
		if (caseExpr.ElseExpression != null)
		{
			sb.Append(FormatterHelper.Indent(inner) + _style.ApplyKeywordCase("ELSE") + " ");
			sb.AppendLine(FormatExpr(caseExpr.ElseExpression, ctx.AtIndent(inner + 5).WithInline(true)));
		}
		sb.Append(FormatterHelper.Indent(indent) + _style.ApplyKeywordCase("END"));
		return sb.ToString();
	}

	/// <summary>
	/// Formats an expression with the given context, delegating to the expression formatter.
	/// </summary>
	/// <param name="expr">The expression to format.</param>
	/// <param name="ctx">The format context.</param>
	/// <returns>A formatted expression.</returns>
	protected string FormatExpr(TSqlFragment expr, FormatContext ctx)
	{
		// ExpressionFormatter must be assigned before any non-inline call. An unset formatter
		// fails here with a NullReferenceException.
		return this.ExpressionFormatter!.FormatExpression(expr, ctx);
	}
}
