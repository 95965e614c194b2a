/*
 * Renders a T-SQL BULK INSERT statement as text: the target table, the source file and an optional
 * WITH list of options. Format chooses between two layouts using style.AlignClauseBodies. In one
 * layout each keyword and its body share a line. In the other, each keyword sits on its own line
 * and its body goes one indent step deeper. Options are rebuilt from each option's own span in the
 * script token stream.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal sealed class BulkInsertFormatter(StyleBase style)
{
	public string Format(BulkInsertStatement node, FormatContext ctx)
	{
		var indent = FormatterHelper.Indent(ctx.Indent);
		// One IndentSize deeper than the statement; only the non-aligned layout uses it.
		var nested = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
		var tableName = FormatterHelper.ExtractNodeText(node.To, style);
		var fromFile = FormatterHelper.ExtractNodeText(node.From, style);

		var sb = new StringBuilder();

		if (style.AlignClauseBodies)
		{
			sb.Append(indent + style.ApplyKeywordCase("BULK INSERT") + " " + tableName);
			sb.AppendLine();
			sb.Append(indent + style.ApplyKeywordCase("FROM") + " " + fromFile);
			if (node.Options.Count > 0)
			{
				sb.AppendLine();
				sb.Append(indent + style.ApplyKeywordCase("WITH") + " (" + FormatOptions(node.Options) + ")");
			}
		}
		else
		{
			sb.Append(indent + style.ApplyKeywordCase("BULK INSERT"));
			sb.AppendLine();
			sb.Append(nested + tableName);
			sb.AppendLine();
			sb.Append(indent + style.ApplyKeywordCase("FROM"));
			sb.AppendLine();
			sb.Append(nested + fromFile);
			if (node.Options.Count > 0)
			{
				sb.AppendLine();
				sb.Append(indent + style.ApplyKeywordCase("WITH"));
				sb.AppendLine();
				sb.Append(nested + "(" + FormatOptions(node.Options) + ")");
			}
		}

		// The semicolon goes after the last line written, so it follows the WITH list when there
		// is one.
		if (ctx.AddSemicolon)
			sb.Append(';');

		return sb.ToString();
	}

	private string FormatOptions(IList<BulkInsertOption> options)
	{
		return string.Join(", ", options.Select(FormatOption));
	}

	private string FormatOption(BulkInsertOption option)
	{
		return FormatOptionTokens(option);
	}

	private string FormatOptionTokens(BulkInsertOption option)
	{
		var tokens = option.ScriptTokenStream;
		var sb = new StringBuilder();
		var needsSpace = false;

		// The token indexes are inclusive, so the option's last token is included.
		for (var i = option.FirstTokenIndex; i <= option.LastTokenIndex; i++)
		{
			var token = tokens[i];
			if (token.TokenType == TSqlTokenType.WhiteSpace)
			{
				// Whitespace before any text is dropped, and each run of whitespace becomes at
				// most one space.
				if (sb.Length > 0)
					needsSpace = true;
				continue;
			}
			var text = RenderToken(token);
			// Example: "FIELDTERMINATOR", whitespace, "=", whitespace, "','" renders as
			// FIELDTERMINATOR = ','.
			if (needsSpace && sb.Length > 0 && NeedsSpaceBefore(sb[sb.Length - 1], text))
				sb.Append(' ');
			needsSpace = false;
			sb.Append(text);
		}

		return sb.ToString();
	}

	private string RenderToken(TSqlParserToken token)
	{
		// Literals and identifiers keep their text. Every other token, including operators and
		// punctuation, goes through ApplyKeywordCase.
		return token.TokenType switch
		{
			TSqlTokenType.Integer or TSqlTokenType.Numeric or
			TSqlTokenType.Real or TSqlTokenType.HexLiteral or
			TSqlTokenType.Money or
			TSqlTokenType.AsciiStringLiteral or TSqlTokenType.UnicodeStringLiteral => token.Text,
			TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier => token.Text,
			_ => style.ApplyKeywordCase(token.Text)
		};
	}

	private static bool NeedsSpaceBefore(char prev, string next)
	{
		if (next.Length == 0)
			return false;
		var ch = next[0];
		// No space goes before a comma or a closing parenthesis, or after an opening one.
		if (ch == ',' || ch == ')' || prev == '(')
			return false;
		return true;
	}
}
