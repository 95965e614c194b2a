using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters
{
	/// <summary>
	/// Formats CREATE ENDPOINT statements using token-stream iteration.
	///
	/// Comfortable (default): each clause keyword on its own line, the endpoint name
	/// and authorization indented below, parentheses on their own lines.
	///    CREATE ENDPOINT
	///        name
	///    AS TCP
	///    (
	///        LISTENER_PORT = 1505
	///    )
	///    FOR TSQL()
	///
	/// Classic (AlignClauseBodies): AUTHORIZATION/STATE/AS/FOR indented under CREATE ENDPOINT,
	/// options indented past the opening parenthesis.
	///    CREATE ENDPOINT name
	///        AS TCP (
	///                   LISTENER_PORT = 1505,
	///                   LISTENER_IP = ALL
	///               )
	///        FOR TSQL()
	///
	/// Falls back to FormatterHelper.ExtractNodeText when no token stream is available.
	/// </summary>
	internal sealed class EndpointFormatter
	{
		private StyleBase _style;

		/// <summary>
		/// Known endpoint sub-keywords that should be uppercased.
		/// </summary>
		private static readonly HashSet<string> EndpointKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			// Endpoint structure
			"ENDPOINT", "AUTHORIZATION", "STATE", "AS", "FOR",
			// Protocols
			"TCP", "HTTP", "SOAP", "SERVICE_BROKER", "DATABASE_MIRRORING", "DATA_MIRRORING", "TSQL",
			// TCP options
			"LISTENER_PORT", "LISTENER_IP", "PATH", "AUTHENTICATION",
			// Port options
			"PORTS", "SITE", "CLEAR_PORT", "SSL_PORT", "AUTH_REALM", "DEFAULT_LOGON_DOMAIN",
			// HTTP options
			"COMPRESSION", "WEBMETHOD", "BATCHES", "WSDL", "SESSIONS", "LOGIN_TYPE",
			"SESSION_TIMEOUT", "DATABASE", "NAMESPACE", "SCHEMA", "CHARACTER_SET",
			"HEADER_LIMIT",
			// SOAP options
			"ENCRYPTION", "MESSAGE_FORWARDING", "MESSAGE_FORWARD_SIZE", "ROLE",
			// Service Broker options
			"CERTIFICATE",
			// Auth types
			"CLEAR", "SSL", "BASIC", "DIGEST", "INTEGRATED", "KERBEROS", "NTLM",
			// Option values
			"NONE", "STANDARD", "DEFAULT", "ENABLED", "DISABLED", "SUPPORTED", "REQUIRED",
			"ALGORITHM", "RC4", "AES", "MIXED", "WINDOWS", "NEGOTIATE",
			"ALL", "PARTNER", "WITNESS", "STARTED", "STOPPED",
			"FORMAT", "NAME", "ALL_RESULTS", "ROWSETS_ONLY", "NEVER",
			"SQL", "XML"
		};

		/// <summary>
		/// Canonical output order for AUTHENTICATION and PORTS lists. A value not listed here stops
		/// its list from being sorted.
		/// </summary>
		private static readonly List<string> AuthenticationOrder = ["BASIC", "DIGEST", "INTEGRATED", "KERBEROS", "NTLM"];
		private static readonly List<string> PortsOrder = ["CLEAR", "SSL"];

		/// <summary>
		/// Filled by ParseEndpointParts. A null Authorization or State means the clause was absent,
		/// and it is not written.
		/// </summary>
		private sealed class EndpointParts
		{
			public string Name { get; set; } = "";
			public string? Authorization { get; set; }
			public string? State { get; set; }
			public string Protocol { get; set; } = "";
			public List<EndpointOption> ProtocolOptions { get; set; } = new List<EndpointOption>();
			public string Language { get; set; } = "";
			public List<EndpointOption> LanguageOptions { get; set; } = new List<EndpointOption>();
		}

		private sealed class EndpointOption
		{
			public string Name { get; set; } = "";
			public string Value { get; set; } = "";
			/// <summary>
			/// When false, only the name is written, without "= value".
			/// </summary>
			public bool HasEquals { get; set; }
			public bool IsWebMethod { get; set; }
			/// <summary>WEBMETHOD name(e.g., "WSDL.Operators")</summary>
			public string WebMethodName { get; set; } = "";
			/// <summary>For WEBMETHOD entries, the sub-options (SESSIONS = ON, BATCHES = ENABLED, etc.)</summary>
			public List<SubOption> SubOptions { get; set; } = new List<SubOption>();
		}

		private sealed class SubOption
		{
			public string Name { get; set; } = "";    // e.g., "FORMAT"
			public string Value { get; set; } = "";   // e.g., "Xml" or "None"
		}
		public EndpointFormatter(StyleBase style)
		{
			_style = style;
		}

		public string FormatEndpoint(CreateEndpointStatement node, FormatContext ctx)
		{
			// Without a token stream the statement cannot be walked, so its text comes from
			// ExtractNodeText.
			if (node.ScriptTokenStream == null)
				return FormatterHelper.ExtractNodeText(node, _style);

			EndpointParts parts = ParseEndpointParts(node);

			if (_style.AlignClauseBodies)
				return FormatClassic(parts, ctx);

			return FormatComfortable(parts, ctx);
		}

		/// <summary>
		/// Classic (AlignClauseBodies): clauses indented under CREATE ENDPOINT;
		/// options indented past the opening parenthesis, closing parenthesis under the opening one.
		/// </summary>
		private string FormatClassic(EndpointParts parts, FormatContext ctx)
		{
			StringBuilder sb = new StringBuilder();
			string asIndent = FormatterHelper.Indent(ctx.Indent);
			string clauseIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);

			sb.Append(asIndent + _style.ApplyKeywordCase("CREATE ENDPOINT") + " " + parts.Name);

			if (parts.Authorization != null)
				sb.Append(Environment.NewLine + clauseIndent + _style.ApplyKeywordCase("AUTHORIZATION") + " " + parts.Authorization);

			if (parts.State != null)
				sb.Append(Environment.NewLine + clauseIndent + _style.ApplyKeywordCase("STATE") + " = " + _style.ApplyKeywordCase(parts.State));

			// AS TCP ( - clause body hangs off 'AS <protocol> ('
			string asText = _style.ApplyKeywordCase("AS") + " " + _style.ApplyKeywordCase(parts.Protocol);
			string asLine = clauseIndent + asText + " (";
			// The '(' column is counted in characters of the already-cased line. Example: a
			// 4-character clauseIndent plus "AS TCP (" gives length 12, so '(' is at 11, options
			// at 15 and ')' at 11.
			int openParenCol = asLine.Length - 1;
			int itemIndentLen = openParenCol + 4;
			string itemIndent = new string(' ', itemIndentLen);
			string closeIndent = new string(' ', openParenCol);

			sb.Append(Environment.NewLine + asLine);
			for (int i = 0; i < parts.ProtocolOptions.Count; i++)
			{
				string optText = FormatOptionClassic(parts.ProtocolOptions[i]);
				sb.Append(Environment.NewLine + itemIndent + optText);
				// A comma follows every option but the last.
				if (i < parts.ProtocolOptions.Count - 1)
					sb.Append(',');
			}
			sb.Append(Environment.NewLine + closeIndent + ")");

			// FOR SOAP / FOR TSQL / FOR SERVICE_BROKER()
			if (parts.Language.Equals("TSQL", StringComparison.OrdinalIgnoreCase))
			{
				// For TSQL the clause is always written as FOR TSQL(); any parsed language options
				// are not emitted.
				sb.Append(Environment.NewLine + clauseIndent + _style.ApplyKeywordCase("FOR") + " " + _style.ApplyKeywordCase("TSQL") + "()");
			}
			else
			{
				// NormalizeLanguage turns DATA_MIRRORING into DATABASE_MIRRORING before casing.
				string forText = _style.ApplyKeywordCase("FOR") + " " + _style.ApplyKeywordCase(NormalizeLanguage(parts.Language));
				string forLine = clauseIndent + forText + " (";
				int fOpenParenCol = forLine.Length - 1;
				int fItemIndentLen = fOpenParenCol + 4;
				string fItemIndent = new string(' ', fItemIndentLen);
				string fCloseIndent = new string(' ', fOpenParenCol);

				sb.Append(Environment.NewLine + forLine);
				for (int i = 0; i < parts.LanguageOptions.Count; i++)
				{
					string optText = FormatOptionClassic(parts.LanguageOptions[i]);
					sb.Append(Environment.NewLine + fItemIndent + optText);
					if (i < parts.LanguageOptions.Count - 1)
						sb.Append(',');
				}
				sb.Append(Environment.NewLine + fCloseIndent + ")");
			}

			if (ctx.AddSemicolon)
				sb.Append(';');

			return sb.ToString();
		}

		/// <summary>
		/// Comfortable style: each clause keyword on its own line, parentheses on their own lines.
		/// </summary>
		private string FormatComfortable(EndpointParts parts, FormatContext ctx)
		{
			StringBuilder sb = new StringBuilder();
			string indent = FormatterHelper.Indent(ctx.Indent);
			string itemIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);

			// CREATE ENDPOINT
			sb.Append(indent + _style.ApplyKeywordCase("CREATE ENDPOINT"));
			sb.Append(Environment.NewLine + itemIndent + parts.Name);

			// AUTHORIZATION
			if (parts.Authorization != null)
			{
				sb.Append(Environment.NewLine + indent + _style.ApplyKeywordCase("AUTHORIZATION"));
				sb.Append(Environment.NewLine + itemIndent + parts.Authorization);
			}

			// STATE
			if (parts.State != null)
			{
				sb.Append(Environment.NewLine + indent + _style.ApplyKeywordCase("STATE") + " = " + _style.ApplyKeywordCase(parts.State));
			}

			// AS TCP (  -  protocol with options
			sb.Append(Environment.NewLine + indent + _style.ApplyKeywordCase("AS") + " " + _style.ApplyKeywordCase(parts.Protocol));
			sb.Append(Environment.NewLine + indent + "(");

			for (int i = 0; i < parts.ProtocolOptions.Count; i++)
			{
				// Comfortable reuses FormatOptionClassic, so option text is identical in both
				// styles; only the indentation differs.
				string optText = FormatOptionClassic(parts.ProtocolOptions[i]);
				sb.Append(Environment.NewLine + itemIndent + optText);
				if (i < parts.ProtocolOptions.Count - 1)
					sb.Append(',');
			}
			sb.Append(Environment.NewLine + indent + ")");

			// FOR SOAP / FOR TSQL / FOR SERVICE_BROKER()
			if (parts.Language.Equals("TSQL", StringComparison.OrdinalIgnoreCase))
			{
				sb.Append(Environment.NewLine + indent + _style.ApplyKeywordCase("FOR") + " " + _style.ApplyKeywordCase("TSQL") + "()");
			}
			else
			{
				sb.Append(Environment.NewLine + indent + _style.ApplyKeywordCase("FOR") + " " + _style.ApplyKeywordCase(NormalizeLanguage(parts.Language)));
				sb.Append(Environment.NewLine + indent + "(");

				for (int i = 0; i < parts.LanguageOptions.Count; i++)
				{
					string optText = FormatOptionClassic(parts.LanguageOptions[i]);
					sb.Append(Environment.NewLine + itemIndent + optText);
					if (i < parts.LanguageOptions.Count - 1)
						sb.Append(',');
				}
				sb.Append(Environment.NewLine + indent + ")");
			}

			if (ctx.AddSemicolon)
				sb.Append(';');

			return sb.ToString();
		}

		/// <summary>
		/// Format a single option line with keyword case transformation and sorting.
		/// </summary>
		private string FormatOptionClassic(EndpointOption option)
		{
			StringBuilder sb = new StringBuilder();

			if (option.IsWebMethod)
			{
				sb.Append(_style.ApplyKeywordCase("WEBMETHOD") + " ");
				sb.Append(option.WebMethodName);
				sb.Append('(');
				for (int i = 0; i < option.SubOptions.Count; i++)
				{
					if (i > 0) sb.Append(", ");
					sb.Append(_style.ApplyKeywordCase(option.SubOptions[i].Name));
					// Sub-options are always written with an equals sign.
					sb.Append(" = ");
					sb.Append(FormatSimpleValue(option.SubOptions[i].Value));
				}
				sb.Append(')');
			}
			else
			{
				// Option names get keyword case whether or not they are in EndpointKeywords.
				sb.Append(_style.ApplyKeywordCase(option.Name));
				if (option.HasEquals)
				{
					sb.Append(" = ");
					sb.Append(FormatSimpleValue(option.Value));
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Format a simple value: keyword values get uppercase treatment, parenthesised lists are sorted.
		/// </summary>
		private string FormatSimpleValue(string value)
		{
			// Parenthesised values are split on every comma. Example: "(KERBEROS, BASIC)" becomes
			// "(BASIC, KERBEROS)" following AuthenticationOrder, with the style's keyword case
			// applied.
			if (value.StartsWith('(') && value.EndsWith(')'))
			{
				// Parenthesised list - parse items, apply keyword case, sort
				string inner = value.Substring(1, value.Length - 2);
				List<string> items = inner.Split(',')
					.Select(s => s.Trim()).ToList();
				items = items.Select(item => IsKeywordValue(item) ? _style.ApplyKeywordCase(item) : item).ToList();
				items = SortListValues(items);
				return "(" + string.Join(", ", items) + ")";
			}
			else if (value.StartsWith('\''))
			{
				// String literal - output as-is
				return value;
			}
			else if (value.Length > 0 && char.IsDigit(value[0]))
			{
				// Numeric literal
				return value;
			}
			else if (value.Contains(' '))
			{
				// Multi-word value - apply keyword case to each word
				IEnumerable<string> words = value.Split(' ').Select(w => IsKeywordValue(w) ? _style.ApplyKeywordCase(w) : w);
				return string.Join(" ", words);
			}
			else if (IsKeywordValue(value))
			{
				// Single keyword value
				return _style.ApplyKeywordCase(value);
			}
			else
			{
				// Unknown - output as-is
				return value;
			}
		}

		/// <summary>
		/// Sort list values based on their canonical position.
		/// Auth types sort by AuthenticationOrder; ports sort by PortsOrder.
		/// </summary>
		private static List<string> SortListValues(List<string> items)
		{
			// Sorting applies only when every item belongs to one of the lists; a mixed or unknown
			// list keeps its order. An empty list passes All and stays empty.
			if (items.All(i => AuthenticationOrder.Contains(i, StringComparer.OrdinalIgnoreCase)))
			{
				items.Sort((a, b) => AuthenticationOrder.FindIndex(x => x.Equals(a, StringComparison.OrdinalIgnoreCase)).CompareTo(
				                   AuthenticationOrder.FindIndex(x => x.Equals(b, StringComparison.OrdinalIgnoreCase))));
			}
			else if (items.All(i => PortsOrder.Contains(i, StringComparer.OrdinalIgnoreCase)))
			{
				items.Sort((a, b) => PortsOrder.FindIndex(x => x.Equals(a, StringComparison.OrdinalIgnoreCase)).CompareTo(
				                   PortsOrder.FindIndex(x => x.Equals(b, StringComparison.OrdinalIgnoreCase))));
			}

			return items;
		}

		private static bool IsKeywordValue(string value)
		{
			return EndpointKeywords.Contains(value) || value.Equals("ALL", StringComparison.OrdinalIgnoreCase);
		}

		private static string NormalizeLanguage(string language)
		{
			if (language.Equals("DATA_MIRRORING", StringComparison.OrdinalIgnoreCase))
				return "DATABASE_MIRRORING";
			return language;
		}

		// ---------- Token-based parser ----------

		/// <summary>
		/// Parse endpoint statement from token stream.
		/// Grammar: CREATE ENDPOINT name [AUTHORIZATION login] [STATE = STARTED|STOPPED]
		///          AS protocol '(' protocol_options ')' FOR language '(' language_options ')'
		/// </summary>
		private EndpointParts ParseEndpointParts(CreateEndpointStatement node)
		{
			IList<TSqlParserToken> tokens = node.ScriptTokenStream!;
			EndpointParts parts = new EndpointParts();

			// The range FirstTokenIndex..LastTokenIndex is inclusive, hence the "<= last" checks
			// throughout.
			int i = node.FirstTokenIndex;
			int last = node.LastTokenIndex;

			// CREATE
			i = SkipKeyword(tokens, i, last, "CREATE");
			i = SkipWhitespace(tokens, i, last);
			// ENDPOINT
			i = SkipIdentifier(tokens, i, last, "ENDPOINT");
			i = SkipWhitespace(tokens, i, last);
			// Endpoint name
			parts.Name = tokens[i].Text;
			// The endpoint name is taken as a single token.
			i++;
			i = SkipWhitespace(tokens, i, last);

			// AUTHORIZATION login
			if (i <= last && tokens[i].Text.Equals("AUTHORIZATION", StringComparison.OrdinalIgnoreCase))
			{
				i++;
				i = SkipWhitespace(tokens, i, last);
				parts.Authorization = tokens[i].Text;
				i++;
				i = SkipWhitespace(tokens, i, last);
			}

			// STATE = STARTED|STOPPED
			if (i <= last && tokens[i].Text.Equals("STATE", StringComparison.OrdinalIgnoreCase))
			{
				i++;
				i = SkipWhitespace(tokens, i, last);
				// The token after STATE is taken to be '=' and skipped without a check.
				i++;  // =
				i = SkipWhitespace(tokens, i, last);
				parts.State = tokens[i].Text;
				i++;
				i = SkipWhitespace(tokens, i, last);
			}

			// AS
			i = SkipKeyword(tokens, i, last, "AS");
			i = SkipWhitespace(tokens, i, last);

			// Protocol name (TCP, HTTP)
			parts.Protocol = tokens[i].Text;
			i++;
			i = SkipWhitespace(tokens, i, last);

			// Protocol options in parentheses
			if (i <= last && tokens[i].TokenType == TSqlTokenType.LeftParenthesis)
			{
				i++; // skip '('
				// ParseOptions also consumes the closing ')', leaving i after it.
				parts.ProtocolOptions = ParseOptions(tokens, ref i, last);
			}

			i = SkipWhitespace(tokens, i, last);

			// FOR
			i = SkipKeyword(tokens, i, last, "FOR");
			i = SkipWhitespace(tokens, i, last);

			// Language (SOAP, DATABASE_MIRRORING, SERVICE_BROKER, TSQL, etc.)
			parts.Language = tokens[i].Text;
			i++;
			i = SkipWhitespace(tokens, i, last);

			// Language options (or TSQL with no options)
			if (i <= last && tokens[i].TokenType == TSqlTokenType.LeftParenthesis)
			{
				i++; // skip '('
				parts.LanguageOptions = ParseOptions(tokens, ref i, last);
			}
			// TSQL has empty parens "()" which is fine - we output them

			return parts;
		}

		/// <summary>
		/// Parse comma-separated endpoint options within parentheses.
		/// Grammar: ( option [, option ...] ) where each option is:
		///   - keyword [= value]    (e.g., LISTENER_PORT = 1505)
		///   - keyword [= (vals)]   (e.g., AUTHENTICATION = (BASIC, KERBEROS))
		///   - WEBMETHOD name (...) (e.g., WEBMETHOD WSDL.Operators (SESSIONS = OFF, BATCHES = ENABLED))
		/// </summary>
		private List<EndpointOption> ParseOptions(IList<TSqlParserToken> tokens, ref int i, int last)
		{
			List<EndpointOption> options = new List<EndpointOption>();

			i = SkipWhitespace(tokens, i, last);

			// Parse options until ')'
			while (i <= last && tokens[i].TokenType != TSqlTokenType.RightParenthesis)
			{
				EndpointOption option = ParseSingleOption(tokens, ref i, last);
				options.Add(option);

				i = SkipWhitespace(tokens, i, last);

				// If comma, skip it and whitespace
				if (i <= last && tokens[i].TokenType == TSqlTokenType.Comma)
				{
					i++;
					i = SkipWhitespace(tokens, i, last);
				}
			}

			// Skip closing ')'
			if (i <= last && tokens[i].TokenType == TSqlTokenType.RightParenthesis)
				i++;

			return options;
		}

		/// <summary>
		/// Parse a single endpoint option.
		/// Handles: WEBMETHOD name (subopts) | keyword = value | keyword = (values)
		/// </summary>
		private EndpointOption ParseSingleOption(IList<TSqlParserToken> tokens, ref int i, int last)
		{
			EndpointOption option = new EndpointOption();

			// WEBMETHOD has special syntax: WEBMETHOD [.]name[.suffix] (sub options)
			if (i <= last && tokens[i].Text.Equals("WEBMETHOD", StringComparison.OrdinalIgnoreCase))
			{
				option.IsWebMethod = true;
				i++;
				i = SkipWhitespace(tokens, i, last);
				// Collect name: all non-whitespace tokens up to '('
				System.Text.StringBuilder nameBuilder = new System.Text.StringBuilder();
				// The name is every non-whitespace token before '(' joined together. Example: WSDL
				// . Operators becomes "WSDL.Operators".
				while (i <= last && tokens[i].TokenType != TSqlTokenType.LeftParenthesis)
				{
					if (tokens[i].TokenType != TSqlTokenType.WhiteSpace)
						nameBuilder.Append(tokens[i].Text);
					i++;
				}
				option.WebMethodName = nameBuilder.ToString();

				// Parse sub-options in parentheses
				if (i <= last && tokens[i].TokenType == TSqlTokenType.LeftParenthesis)
				{
					i++;  // skip '('
					i = SkipWhitespace(tokens, i, last);
					// ParseSubOption always consumes its name token, so this loop advances.
					while (i <= last && tokens[i].TokenType != TSqlTokenType.RightParenthesis)
					{
						SubOption sub = ParseSubOption(tokens, ref i, last);
						option.SubOptions.Add(sub);
						i = SkipWhitespace(tokens, i, last);
						if (i <= last && tokens[i].TokenType == TSqlTokenType.Comma)
						{
							i++;
							i = SkipWhitespace(tokens, i, last);
						}
					}
					if (i <= last && tokens[i].TokenType == TSqlTokenType.RightParenthesis)
						i++;
				}

				return option;
			}

			// Regular keyword option: name [= value]
			option.Name = tokens[i].Text;
			i++;
			i = SkipWhitespace(tokens, i, last);

			// Check for '='
			if (i <= last && tokens[i].TokenType == TSqlTokenType.EqualsSign)
			{
				option.HasEquals = true;
				i++;
				i = SkipWhitespace(tokens, i, last);

				// Value can be: simple keyword, string literal, numeric, or parenthesised list
				option.Value = CollectSimpleValue(tokens, ref i, last);
			}

			return option;
		}

		/// <summary>
		/// Parse a sub-option within a WEBMETHOD's parentheses: name [= value]
		/// </summary>
		private SubOption ParseSubOption(IList<TSqlParserToken> tokens, ref int i, int last)
		{
			SubOption sub = new SubOption();
			sub.Name = tokens[i].Text;
			i++;
			i = SkipWhitespace(tokens, i, last);

			if (i <= last && tokens[i].TokenType == TSqlTokenType.EqualsSign)
			{
				i++;
				i = SkipWhitespace(tokens, i, last);
				sub.Value = CollectSubValue(tokens, ref i, last);
			}

			return sub;
		}

		/// <summary>
		/// Collect a sub-option value (stops at comma or ')' at the top level of WEBMETHOD parens).
		/// Unlike main options, WEBMETHOD sub-options don't contain parenthesised lists.
		/// </summary>
		private string CollectSubValue(IList<TSqlParserToken> tokens, ref int i, int last)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			while (i <= last &&
			       tokens[i].TokenType != TSqlTokenType.Comma &&
			       tokens[i].TokenType != TSqlTokenType.RightParenthesis)
			{
				// Whitespace is dropped and the remaining tokens are joined without separators.
				if (tokens[i].TokenType == TSqlTokenType.WhiteSpace)
				{
					i++;
					continue;
				}
				sb.Append(tokens[i].Text);
				i++;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Collect a simple value: either a bare keyword, string literal, or parenthesised list.
		/// Stops at comma, or at ')' when not inside a nested parenthesised value.
		/// </summary>
		private string CollectSimpleValue(IList<TSqlParserToken> tokens, ref int i, int last)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int depth = 0;
			// first suppresses a space before the value's first token.
			bool first = true;

			while (i <= last)
			{
				TSqlParserToken token = tokens[i];

				// Opening paren: could be start of a parenthesised list value
				if (token.TokenType == TSqlTokenType.LeftParenthesis)
				{
					// depth counts the value's own nested parentheses.
					depth++;
					sb.Append('(');
					i++;
					first = false;
					continue;
				}

				// Closing paren
				if (token.TokenType == TSqlTokenType.RightParenthesis)
				{
					// At depth 0 the ')' closes the enclosing option list. It is left unconsumed
					// for ParseOptions.
					if (depth == 0)
						break;   // End of main option list - stop here
					depth--;
					sb.Append(')');
					i++;
					continue;
				}

				// Comma: if inside parens, include it; if at top level, stop
				if (token.TokenType == TSqlTokenType.Comma)
				{
					// A top-level comma is left for the caller, which uses it to separate options.
					if (depth == 0)
						break;   // Top-level comma - option value is done
					sb.Append(',');
					i++;
					continue;
				}

				// Whitespace: skip (single spaces are re-inserted between words below)
				if (token.TokenType == TSqlTokenType.WhiteSpace)
				{
					i++;
					continue;
				}

				// Colon (namespace-qualified keywords)
				if (token.TokenType == TSqlTokenType.Colon)
				{
					sb.Append(':');
					i++;
					continue;
				}

				// Dot (qualified names)
				if (token.TokenType == TSqlTokenType.Dot)
				{
					sb.Append('.');
					i++;
					continue;
				}

				// Regular token
				if (!first && sb.Length > 0 &&
				    sb[sb.Length - 1] != '(' &&
				    sb[sb.Length - 1] != '.' &&
				    sb[sb.Length - 1] != ':' &&
				    token.TokenType != TSqlTokenType.Dot &&
				    !IsNumericAfterDot(sb, token))
				{
					// A single space separates words, except after '(', '.' or ':', and for
					// numbers continuing a dot or digit. Example: "( BASIC , KERBEROS )" becomes
					// "(BASIC, KERBEROS)".
					sb.Append(' ');
				}
				sb.Append(token.Text);
				first = false;
				i++;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Check if token is a numeric literal following a dot or digit - keep them together.
		/// Also true for any token whose text starts with ".".
		/// </summary>
		private static bool IsNumericAfterDot(System.Text.StringBuilder sb, TSqlParserToken token)
		{
			if (sb.Length > 0 &&
			    (token.TokenType == TSqlTokenType.Numeric || token.TokenType == TSqlTokenType.Integer))
			{
				// A number directly after '.' or a digit joins it, so numeric parts split across
				// Dot and number tokens are rebuilt without spaces.
				char last = sb[sb.Length - 1];
				if (last == '.' || char.IsDigit(last))
					return true;
			}
			// Token itself starts with dot - already composed
			if (token.Text.Length > 0 && token.Text[0] == '.')
				return true;
			return false;
		}

		// ---------- Token navigation helpers ----------

		private static int SkipWhitespace(IList<TSqlParserToken> tokens, int i, int last)
		{
			// Comments are skipped like whitespace, so they never reach EndpointParts or the
			// formatted text.
			while (i <= last && (tokens[i].TokenType == TSqlTokenType.WhiteSpace || FormatterHelper.IsCommentToken(tokens[i].TokenType)))
				i++;
			return i;
		}

		private static int SkipKeyword(IList<TSqlParserToken> tokens, int i, int last, string keyword)
		{
			// Advances only on a case-insensitive match; otherwise i is returned unchanged, so a
			// missing keyword is tolerated.
			if (i <= last && tokens[i].Text.Equals(keyword, StringComparison.OrdinalIgnoreCase))
				i++;
			return i;
		}

		private static int SkipIdentifier(IList<TSqlParserToken> tokens, int i, int last, string name)
		{
			if (i <= last && tokens[i].Text.Equals(name, StringComparison.OrdinalIgnoreCase))
				i++;
			return i;
		}
	}
}
