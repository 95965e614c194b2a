using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using DaldaTia.Infrastructure.Extensions;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters
{
	internal sealed class FallbackFormatter
    {
		private StyleBase _style;

        public FallbackFormatter(StyleBase style)
        {
            _style = style;
        }

        public string Format(TSqlFragment node, FormatContext ctx)
        {

            // Let ScriptDom normalize whitespace/structure
            new Sql180ScriptGenerator(_style.FallbackOptions).GenerateScript(node, out var scriptDomOutput);

			// Re-indent to target position
            string result;

			// The ScriptDom output is trimmed first, so the first line has no indent and the
			// common indent is zero. Continuation lines then land at ctx.Indent + 4, which is the
			// level the collapse steps below match on.
			result = FormatterHelper.Reindent(scriptDomOutput.Trim(), ctx.Indent);
			result = FormatterHelper.TrimTrailingWhitespacePreservingStrings(result);
			// Only these statement kinds are joined onto one line; every other node keeps the line
			// breaks ScriptDom produced.
			if (IsSingleStatementNode(node))
			{
				result = CollapseIndentedContinuations(result, ctx.Indent);
				result = NormalizeKeywordParenSpacing(result);
			}
			if (node is CreateIndexStatement)
			{
				result = NormalizeCreateIndex(result, ctx.Indent);
			}
			// When keywords are uppercase and clause bodies are not aligned, built-in function
			// names keep the casing ScriptDom generated.
			if (_style.KeywordCasing != KeywordCasing.Uppercase || _style.AlignClauseBodies)
			{
				result = FormatterHelper.ApplyBuiltInFunctionCasing(result, _style);
			}
			result = FormatterHelper.BindConversionFunctionParens(result);

            // TrimEnd lets a semicolon followed by trailing spaces count as present, so the
            // semicolon is never doubled.
            if (ctx.AddSemicolon && !result.TrimEnd().EndsWith(';'))
                result += ";";

            return result;
        }

		private static bool IsSingleStatementNode(TSqlFragment node)
		{
			return node is AlterIndexStatement || node is AlterTableAddTableElementStatement
				|| node is AlterTableDropTableElementStatement || node is AlterTableAlterColumnStatement;
		}

		private static string NormalizeCreateIndex(string result, int baseIndent)
		{
			string[] lines = result.SplitLines();
			string continuationIndent = new string(' ', baseIndent + 4);
			var output = new List<string> { lines[0] };

			for (int i = 1; i < lines.Length; i++)
			{
				// StartsWith also accepts deeper indents, so any INCLUDE line at or beyond the
				// continuation level is joined. Example: "CREATE INDEX IX ON t (a)" followed by "
				// INCLUDE(b)" becomes "CREATE INDEX IX ON t (a) INCLUDE (b)".
				if (lines[i].StartsWith(continuationIndent, StringComparison.Ordinal) &&
					lines[i].TrimStart().StartsWith("INCLUDE", StringComparison.OrdinalIgnoreCase))
				{
					output[^1] = $"{output[^1]} {lines[i].TrimStart()}";
				}
				else
				{
					output.Add(lines[i]);
				}
			}

			for (int i = 0; i < output.Count; i++)
			{
				output[i] = NormalizeKeywordParenSpacing(output[i]);
			}

			return string.Join(Environment.NewLine, output);
		}

		// Joins lines that are indented exactly one continuation level (4 spaces)
		// beyond the statement base indent onto the previous line.
		// Lines nested deeper than that are kept as they are.
		private static string CollapseIndentedContinuations(string result, int baseIndent)
		{
			string[] lines = result.SplitLines();
			if (lines.Length <= 1)
				return result;

			var output = new List<string> { lines[0] };
			// The continuation indent that ScriptDom emits: baseIndent + 4 spaces
			string continuationIndent = new string(' ', baseIndent + 4);

			for (int i = 1; i < lines.Length; i++)
			{
				// Only collapse lines at exactly one continuation indent level
				// that are NOT themselves nested deeper (i.e., not part of a parenthesized expression)
				if (lines[i].StartsWith(continuationIndent, StringComparison.Ordinal) &&
					!lines[i].StartsWith(continuationIndent + " ", StringComparison.Ordinal))
				{
					output[^1] = $"{output[^1]} {lines[i].TrimStart()}";
				}
				else
				{
					output.Add(lines[i]);
				}
			}

			return string.Join(Environment.NewLine, output);
		}

		// Inserts a space between a WITH/INCLUDE keyword and an opening paren
		// that directly follows it, such as:
		// WITH(PAD_INDEX = ON)     -> WITH (PAD_INDEX = ON)
		// INCLUDE(dbo.Customer.Name) -> INCLUDE (dbo.Customer.Name)
		// It only rewrites WITH/INCLUDE directly followed by '(' and leaves indexed column lists alone.
		private static string NormalizeKeywordParenSpacing(string line)
		{
			ReadOnlySpan<char> source = line.AsSpan();
			var builder = new StringBuilder(line.Length + 4);

			for (int i = 0; i < source.Length; i++)
			{
				if (source[i] == '(' && i > 0 && char.IsLetter(source[i - 1]))
				{
					int tokenStart = i - 1;
					// The token is the whole run of letters before '(', so "WITHIN(" or "t(" is
					// not matched and gets no space.
					while (tokenStart > 0 && char.IsLetter(source[tokenStart - 1]))
						tokenStart--;

					string token = source.Slice(tokenStart, i - tokenStart).ToString();
					if (token.Equals("WITH", StringComparison.OrdinalIgnoreCase) ||
						token.Equals("INCLUDE", StringComparison.OrdinalIgnoreCase))
					{
						builder.Append(' ');
					}
				}

				builder.Append(source[i]);
			}

			return builder.ToString();
		}
	}
}
