using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

static class FormatterHelper
{
    /// <summary>
    /// Generates the text for a column alias.  Quoted identifiers keep their delimiters
    /// (see FormatIdentifier); any other alias that is not a regular identifier is
    /// single-quoted.
    /// </summary>
    internal static string FormatColumnAlias(IdentifierOrValueExpression alias)
    {
        var id = alias.Identifier;
        if (id != null && id.QuoteType != QuoteType.NotQuoted)
        {
            return FormatIdentifier(id);
        }

        var value = alias.Value ?? string.Empty;
        if (!IsRegularIdentifier(value))
        {
            // Embedded quotes are doubled: an alias it's becomes 'it''s', and Order Total becomes
            // 'Order Total'.
            return "'" + value.Replace("'", "''") + "'";
        }

        return value;
    }

    /// <summary>
    /// True when <paramref name="name"/> is a valid plain T-SQL identifier that can
    /// safely be emitted unquoted in an alias position — beginning with a letter or
    /// underscore and containing only letters, digits, <c>_</c>, <c>@</c>, <c>#</c>,
    /// or <c>$</c>.
    /// </summary>
    private static bool IsRegularIdentifier(string name)
    {
        if (name.Length == 0)
        {
            return false;
        }

        // char.IsLetter accepts any Unicode letter, so non-Latin names also stay unquoted.
        if (!char.IsLetter(name[0]) && name[0] != '_')
        {
            return false;
        }

        for (int i = 1; i < name.Length; i++)
        {
            char c = name[i];
            if (!char.IsLetterOrDigit(c) && c is not ('_' or '@' or '#' or '$'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the keyword that opens a common table expression: <c>;WITH</c> when the
    /// style's CTE prefix asks for it and the statement sits in a statement list,
    /// otherwise a bare <c>WITH</c>.
    /// </summary>
    internal static string CteKeyword(StyleBase style, FormatContext ctx) {
        // The trailing space is part of the returned text, so callers append the CTE name
        // directly.
        return style.ApplyKeywordCase(
            (style.CtePrefix == CtePrefix.SemicolonWith && ctx.InStatementList) ? ";WITH " : "WITH "
        );
    }

    /// <summary>
    /// Collapses the space between the FOR XML / FOR JSON options PATH, ROOT, TYPE and
    /// XMLSCHEMA and their opening parenthesis, and repairs a doubled space after a
    /// leading <c>FOR</c>.
    /// </summary>
    public static string BindForClauseOptionParens(string text)
    {
        if (string.IsNullOrEmpty(text)) {
            return text;
        }

        // Only a single space is collapsed, so "PATH (" becomes "PATH(" but "PATH  (" is left
        // alone.
        foreach (var option in ForClauseParenOptions) {
            text = CollapseFunctionSpace(text, option);
        }

        if (text.StartsWith("FOR  ", StringComparison.OrdinalIgnoreCase)) {
            // The first three characters keep their original casing. Example: "FOR   XML" becomes
            // "FOR XML".
            text = text.Substring(0, 3) + " " + text.Substring(3).TrimStart();
        }

        return text;
    }

    /// <summary>
    /// Closes the space between a conversion function (CAST, CONVERT, PARSE and their
    /// TRY_ forms) and its opening parenthesis.
    /// Spaces are never removed from string or bracketed literals, or from comments.
    /// </summary>
    public static string BindConversionFunctionParens(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains('(')) {
            return text;
        }

        StringBuilder sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // Quoted and bracketed text is copied unchanged up to its closer. A doubled '' closes
            // and at once reopens, so its content is still skipped.
            if (c is '\'' or '"' or '[')
            {
                char closerChar = c == '[' ? ']' : c == '"' ? '"' : '\'';
                sb.Append(text[i++]);
                while (i < text.Length)
                {
                    sb.Append(text[i]);
                    if (text[i] == closerChar)
                    {
                        i++;
                        break;
                    }
                    i++;
                }
            }
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                while (i < text.Length && text[i] != '\n')
                {
                    sb.Append(text[i++]);
                }
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                sb.Append(text[i++]);
                while (i < text.Length)
                {
                    sb.Append(text[i]);
                    if (text[i - 1] == '*' && text[i] == '/')
                    {
                        i++;
                        break;
                    }
                    i++;
                }
            }
            else if (IsWordStart(c) && (i == 0 || !IsWordChar(text[i - 1])))
            {
                int wordStart = i;
                while (i < text.Length && IsWordChar(text[i]))
                {
                    i++;
                }
                string word = text.Substring(wordStart, i - wordStart);
                sb.Append(word);

                // A name after @, # or . is not treated as the built-in, so "@cast (" or
                // "t.CONVERT (" keep their spacing.
                bool qualified = wordStart > 0 && (text[wordStart - 1] == '@' || text[wordStart - 1] == '#' || text[wordStart - 1] == '.');
                if (!qualified && ParenBindingFunctions.Contains(word))
                {
                    // Drop the spaces between the name and its "(".
                    int p = i;
                    // Only spaces and tabs are dropped; a line break between the name and "(" is
                    // kept.
                    while (p < text.Length && (text[p] == ' ' || text[p] == '\t'))
                    {
                        p++;
                    }

                    // When no "(" follows, i is unchanged and the loop copies the spaces through.
                    // Example: "TRY_CAST  (x AS INT)" becomes "TRY_CAST(x AS INT)".
                    if (p > i && p < text.Length && text[p] == '(')
                    {
                        i = p;
                    }
                }
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Rebuilds T-SQL built-in function names with the style's SQL keyword case.
    /// </summary>
    public static string ApplyBuiltInFunctionCasing(string text, StyleBase style)
    {
        if (string.IsNullOrEmpty(text)) {
            return text;
        }

        var sb = new StringBuilder(text.Length);
        int i = 0;

        while (i < text.Length)
        {
            char c = text[i];

            if (c == '\'')
            {
                sb.Append(c);
                i++;

                while (i < text.Length)
                {
                    sb.Append(text[i]);

                    if (text[i] == '\'')
                    {
                        // A doubled '' is an escaped quote inside the literal, not its end.
                        if (i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            sb.Append(text[i + 1]);
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }
            }
            else if (c is '[' or '"')
            {
                char closerChar = c == '[' ? ']' : '"';

                sb.Append(c);
                i++;

                while (i < text.Length)
                {
                    sb.Append(text[i]);

                    if (text[i] == closerChar)
                    {
                        i++;
                        break;
                    }

                    i++;
                }
            }
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                while (i < text.Length && text[i] != '\n')
                    sb.Append(text[i++]);
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                sb.Append(c);
                sb.Append(text[i + 1]);
                i += 2;

                while (i < text.Length)
                {
                    sb.Append(text[i]);

                    if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '/')
                    {
                        sb.Append(text[i + 1]);
                        i += 2;
                        break;
                    }

                    i++;
                }
            }
            else if (c == '$')
            {
                int dollarStart = i;
                i++;

                while (i < text.Length && IsWordChar(text[i]))
                {
                    i++;
                }

                string dollarWord = text.Substring(dollarStart, i - dollarStart);
                // Only $ACTION is recased. Other $ words are copied as written, and their name
                // part is never looked up in the set.
                if (dollarWord.Equals("$ACTION", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append(style.ApplyKeywordCase(dollarWord));
                }
                else
                {
                    sb.Append(dollarWord);
                }
            }
            else if (IsWordStart(c))
            {
                // A letter following a digit, as in "1e5" or "2date", is copied alone rather than
                // read as a word.
                bool wordStart = i == 0 || !IsWordChar(text[i - 1]);
                if (!wordStart)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }

                int wordStartPos = i;
                while (i < text.Length && IsWordChar(text[i]))
                {
                    i++;
                }

                string word = text.Substring(wordStartPos, i - wordStartPos);
                // Any bare word in the set is recased, not only calls. This includes type names,
                // MAX and WITHIN, so a column written date becomes DATE under a style that
                // uppercases keywords.
                sb.Append(BuiltInFunctionNames.Contains(word) ? style.ApplyKeywordCase(word) : word);
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }

        return sb.ToString();
    }

    private static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    private static bool IsWordStart(char c)
    {
        return char.IsLetter(c) || c == '_';
    }

    static readonly HashSet<string> BuiltInFunctionNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Niladic / zero-arg
            "GETDATE", "NEWID", "NEWSEQUENTIALID", "SCOPE_IDENTITY",
            "SYSDATETIME", "GETUTCDATE", "SYSUTCDATETIME", "SYSDATETIMEOFFSET",
            "CURRENT_TIMESTAMP", "CURRENT_USER", "SESSION_USER", "SYSTEM_USER",
            "ROWCOUNT_BIG", "ERROR_MESSAGE", "ERROR_NUMBER", "ERROR_SEVERITY",
            "ERROR_STATE", "ERROR_LINE", "ERROR_PROCEDURE",

            // Built-in table-valued and aggregate string / JSON functions
            "STRING_SPLIT", "STRING_AGG", "OPENJSON",

            // JSON and string functions
            "JSON_VALUE", "JSON_QUERY", "ISJSON", "QUOTENAME",

            // WITHIN GROUP clause (part of STRING_AGG etc.)
            "WITHIN",

            // Type conversion functions
            "CAST", "CONVERT",

            // Data type names (appear as arguments inside CAST / CONVERT)
            "VARCHAR", "NVARCHAR", "INT", "BIGINT", "SMALLINT", "TINYINT", "BIT",
            "DECIMAL", "NUMERIC", "FLOAT", "REAL", "MONEY", "SMALLMONEY",
            "CHAR", "NCHAR", "DATETIME", "DATETIME2", "DATE", "TIME",
            "UNIQUEIDENTIFIER", "VARBINARY", "BINARY", "XML", "MAX"
        };

    /// <summary>
    /// Conversion functions whose opening parenthesis is bound to the function name
    /// by <see cref="BindConversionFunctionParens"/>.
    /// </summary>
    static readonly HashSet<string> ParenBindingFunctions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CAST", "TRY_CAST", "CONVERT", "TRY_CONVERT", "PARSE", "TRY_PARSE"
        };

    /// <summary>
    /// FOR XML / FOR JSON options whose opening parenthesis is bound to the option name.
    /// </summary>
    static readonly string[] ForClauseParenOptions = { "PATH", "ROOT", "TYPE", "XMLSCHEMA" };

    /// <summary>
    /// Returns indentation whitespace for a given column, clamped to non-negative.
    /// </summary>
    public static string Indent(int col)
    {
        return new string(' ', Math.Max(0, col));
    }

    /// <summary>
    /// Collapses runs of blank lines to a single blank line.  Blank lines that lie
    /// inside a multi-line string literal or block comment are kept as they are.
    /// </summary>
    public static string CollapseConsecutiveBlankLines(string text)
    {
        var lines = text.SplitLines();
        var beginsInCode = LinesThatBeginInCode(lines);
        var sb = new StringBuilder(text.Length);
        int consecutiveEmpty = 0;

        for (int i = 0; i < lines.Length; i++) {
            // The first line, and blank lines inside a string or block comment, never count toward
            // a run. A whitespace-only line that is kept keeps its whitespace.
            if (lines[i].Trim().Length == 0 && i > 0 && beginsInCode[i]) {
                consecutiveEmpty++;
                if (consecutiveEmpty <= 1) {
                    sb.Append(Environment.NewLine);
                    sb.Append(lines[i]);
                }
            } else {
                // Any non-blank line, or a blank one inside a literal, resets the run. Example:
                // three blank lines between statements become one.
                consecutiveEmpty = 0;
                if (i > 0) {
                    // Lines are rejoined with Environment.NewLine whatever line endings the input
                    // used.
                    sb.Append(Environment.NewLine);
                }
                sb.Append(lines[i]);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Inserts a space before an opening parenthesis that directly follows an uppercase
    /// letter, or a lowercase name qualified with <c>::</c>.
    /// String literals ('...'), bracketed/quoted identifiers ([...] or "...") and
    /// comments are skipped entirely.
    /// </summary>
    public static string NormalizeFunctionSpacing(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains('(')) {
            return text;
        }

        var sb = new StringBuilder(text.Length + 8);
        int i = 0;

        while (i < text.Length)
        {
            char c = text[i];

            if (c == '\'')
            {
                // String literal — scan to closing quote, handle '' escape
                sb.Append(c);
                i++;
                while (i < text.Length)
                {
                    sb.Append(text[i]);
                    if (text[i] == '\'')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            sb.Append(text[i + 1]);
                            i += 2;
                        }
                        else
                        {
                            // The closing quote is left for the shared i++ at the end of the loop,
                            // as are the closers of the other skipped regions.
                            break;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            else if (c is '[' or '"')
            {
                // Bracketed / double-quoted identifier — scan to matching closer
                char closer = c == '[' ? ']' : '"';
                sb.Append(c);
                i++;
                while (i < text.Length)
                {
                    sb.Append(text[i]);
                    if (text[i] == closer)
                    {
                        break;
                    }

                    i++;
                }
            }
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                // Line comment
                while (i < text.Length && text[i] != '\n')
                {
                    sb.Append(text[i]);
                    i++;
                }

                if (i < text.Length)
                {
                    // The newline is appended here without advancing; the i++ below consumes it.
                    sb.Append(text[i]);
                }
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                // Block comment — may contain stray parens in prose
                sb.Append(c).Append(text[i + 1]);
                i += 2;
                while (i < text.Length)
                {
                    sb.Append(text[i]);
                    if (text[i] == '/' && text[i - 1] == '*')
                    {
                        break;
                    }

                    i++;
                }
            }
            else if (text[i] == '(' && i > 0)
            {
                char preceding = text[i - 1];
                // Any uppercase letter before "(" gets a space, so "COUNT(*)" becomes "COUNT (*)"
                // and "NVARCHAR(50)" becomes "NVARCHAR (50)". A digit or lowercase letter falls
                // through to the check below.
                if (char.IsUpper(preceding))
                {
                    sb.Append(' ');
                }
                else if (char.IsLetterOrDigit(preceding) || preceding == '_')
                {
                    // Lowercase/underscore name: space only when the name is
                    // qualified with "::"
                    int nameStart = i - 1;
                    while (nameStart >= 0 && (char.IsLetterOrDigit(text[nameStart]) || text[nameStart] == '_'))
                    {
                        nameStart--;
                    }

                    // nameStart is the index just before the name; nameStart >= 1 keeps nameStart
                    // - 1 in range. Example: "geography::point(" becomes "geography::point (",
                    // while "t.fn(" is unchanged.
                    if (nameStart >= 1 && text[nameStart] == ':' && text[nameStart - 1] == ':')
                    {
                        sb.Append(' ');
                    }
                }

                sb.Append(text[i]);
            }
            else
            {
                sb.Append(text[i]);
            }
            i++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// When the text after the last ")" is exactly <paramref name="aliasText"/>,
    /// rewrites it as " AS alias".
    /// </summary>
    public static string ReplaceTrailingBareAlias(string text, string aliasText, StyleBase style)
    {
        int lastParen = text.LastIndexOf(')');
        if (lastParen < 0)
        {
            return text;
        }

        string after = text.Substring(lastParen + 1).Trim();
        if (after.Equals(aliasText, StringComparison.OrdinalIgnoreCase))
        {
            return text.Substring(0, lastParen + 1) + " " + style.ApplyKeywordCase("AS") + " " + aliasText;
        }

        return text;
    }

    /// <summary>
    /// Collapses "FuncName (" → "FuncName(" in text wherever FuncName stands as a
    /// whole word.
    /// </summary>
    public static string CollapseFunctionSpace(string text, string funcName)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var sb = new StringBuilder(text.Length);
        string withSpace = funcName + " (";
        string noSpace = funcName + "(";
        int i = 0;

        while (i < text.Length)
        {
            int idx = text.IndexOf(withSpace, i, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                sb.Append(text, i, text.Length - i);
                break;
            }

            // Only collapse at word boundary (not embedded in larger identifier)
            if (idx > 0 && IsWordChar(text[idx - 1]))
            {
                sb.Append(text, i, idx - i + 1);
                i = idx + 1;
                continue;
            }

            sb.Append(text, i, idx - i);
            // The name is written in funcName's casing: "path (" becomes "PATH(" when funcName is
            // PATH.
            sb.Append(noSpace);
            i = idx + withSpace.Length;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Collapses spaces between multi-word keyword pairs (e.g. "NOT  NULL" → "NOT NULL").
    /// Only collapses when the first keyword is not preceded by a word character,
    /// preventing false matches inside identifiers/function names.
    /// </summary>
    public static string NormalizeMultiWordKeywordSpacing(string text, string[] keywords)
    {
        foreach (var kw in keywords)
        {
            var words = kw.Split(' ');
            // Entries that are not exactly two words separated by a single space are skipped.
            if (words.Length != 2)
            {
                continue;
            }

            int i = 0;
            while (i < text.Length)
            {
                int idx = text.IndexOf(words[0], i, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                {
                    break;
                }

                if (idx > 0 && IsWordChar(text[idx - 1]))
                {
                    i = idx + 1;
                    continue;
                }

                int afterFirst = idx + words[0].Length;
                // Only spaces count as the gap; a tab or line break between the words leaves the
                // pair untouched.
                if (afterFirst >= text.Length || text[afterFirst] != ' ')
                {
                    i = afterFirst;
                    continue;
                }

                int j = afterFirst;
                while (j < text.Length && text[j] == ' ')
                {
                    j++;
                }

                if (j + words[1].Length > text.Length || !text.Substring(j, words[1].Length).Equals(words[1], StringComparison.OrdinalIgnoreCase))
                {
                    i = j;
                    continue;
                }

                int afterSecond = j + words[1].Length;
                // The second word must also end at a word boundary, so "NOT NULLABLE" is not a
                // match.
                if (afterSecond < text.Length && IsWordChar(text[afterSecond]))
                {
                    i = afterSecond;
                    continue;
                }

                // Exactly one space is already normal, so the text is not rebuilt.
                if (j - afterFirst == 1)
                {
                    i = afterSecond;
                    continue;
                }

                text = text.Substring(0, afterFirst) + " " + text.Substring(j);
                // Scanning resumes after the second word of the rewritten text. Example: "IS
                // NOT" with the entry "IS NOT" becomes "IS NOT".
                i = afterFirst + 1 + words[1].Length;
            }
        }

        return text;
    }

    /// <summary>
    /// Ensures "keyword(" becomes "keyword (", with the keyword in the style's case.
    /// Only matches at word boundary (preceded by non-word character).
    /// </summary>
    public static string InsertSpaceBeforeParen(string text, string keyword, StyleBase style)
    {
        string target = keyword + "(";
        int i = 0;

        while (i < text.Length)
        {
            int idx = text.IndexOf(target, i, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                break;
            }

            // Only insert space when preceded by non-word character (not embedded in another identifier)
            if (idx > 0 && IsWordChar(text[idx - 1]))
            {
                i = idx + 1;
                continue;
            }

            string replacement = style.ApplyKeywordCase(keyword) + " (";
            text = text.Substring(0, idx) + replacement + text.Substring(idx + target.Length);
            // Scanning resumes past the replacement so the inserted text is not matched again. The
            // keyword takes the style's case, so "with(" can become "WITH (".
            i = idx + replacement.Length;
        }

        return text;
    }

    /// <summary>
    /// Strips a leading keyword and its following space from <paramref name="text"/> if present.
    /// </summary>
    public static string StripLeadingKeyword(string text, params string[] keywords)
    {
        // Keywords are tried in order and only the first match is stripped, together with exactly
        // one space or tab.
        foreach (var kw in keywords)
        {
            if (text.StartsWith(kw + " ", StringComparison.OrdinalIgnoreCase))
            {
                return text.Substring(kw.Length + 1);
            }

            if (text.StartsWith(kw + "\t", StringComparison.OrdinalIgnoreCase))
            {
                return text.Substring(kw.Length + 1);
            }
        }

        return text;
    }

    /// <summary>
    /// Returns the node's tokens on a single line with keywords in the style's case.
    /// Whitespace, comments, end-of-file and semicolon tokens are dropped; spacing
    /// between the remaining tokens follows <see cref="AppendSingleLineToken"/>.
    /// </summary>
    public static string RenderSingleLine(TSqlFragment node, StyleBase style)
    {
        var tokens = node.ScriptTokenStream;
        if (tokens == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        for (int i = node.FirstTokenIndex; i <= node.LastTokenIndex; i++)
        {
            var tok = tokens[i];
            bool isTrivia = tok.TokenType is TSqlTokenType.EndOfFile
                or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment
                or TSqlTokenType.WhiteSpace;
            // Semicolons are dropped along with trivia, so the result never carries the statement
            // terminator.
            if (isTrivia || tok.TokenType == TSqlTokenType.Semicolon)
            {
                continue;
            }

            string text = IsKeywordToken(tok.TokenType) ? style.ApplyKeywordCase(tok.Text) : tok.Text;
            AppendSingleLineToken(sb, text, tok.TokenType);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Appends a rendered token to a single-line buffer, separated by a space unless
    /// the token is <c>)</c>, <c>,</c>, <c>.</c> or <c>::</c>, or the buffer ends in
    /// <c>(</c>, <c>.</c> or <c>:</c>:
    /// <code>
    /// "COUNT(" + "*" + ")" -> "COUNT(*)"
    /// "Customer" + "." + "Name" -> "Customer.Name"
    /// </code>
    /// </summary>
    private static void AppendSingleLineToken(StringBuilder sb, string text, TSqlTokenType type)
    {
        if (sb.Length == 0 || text.Length == 0)
        {
            sb.Append(text);
            return;
        }

        char last = sb[sb.Length - 1];
        // A "(" token is not kept tight, so "COUNT" + "(" gives "COUNT (". A ':' at the end of the
        // buffer keeps the next token tight: "x" + "::" + "y" gives "x::y".
        bool keepTight = type is TSqlTokenType.RightParenthesis or TSqlTokenType.Comma or TSqlTokenType.Dot or TSqlTokenType.DoubleColon
                      || last is '(' or '.' or ':';
        if (!keepTight)
        {
            sb.Append(' ');
        }

        sb.Append(text);
    }

    /// <summary>
    /// When the text contains a line break, collapses every run of whitespace to a
    /// single space and drops trailing whitespace; text confined to one line is
    /// returned verbatim.
    /// </summary>
    public static string NormalizeInlineWhitespace(string text)
    {
        if (text.IndexOf('\n') < 0 && text.IndexOf('\r') < 0) {
            return text;
        }

        var sb = new StringBuilder(text.Length);
        bool pendingSpace = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is ' ' or '\t' or '\r' or '\n' or '\v' or '\f')
            {
                // Leading whitespace is dropped because no space is added while the buffer is
                // empty. Example: "  a\n   b  " becomes "a b".
                if (!pendingSpace && sb.Length > 0)
                {
                    sb.Append(' ');
                    pendingSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                pendingSpace = false;
            }
        }

        if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
        {
            sb.Length--;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the full source text for a node using its token stream, joining
    /// token text with no inserted whitespace. Recovers string literal content
    /// (including embedded newlines) that the printer cannot reconstruct.
    /// </summary>
    public static string ExtractNodeText(TSqlFragment node)
    {
        var tokens = node.ScriptTokenStream;
        if (tokens == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        for (int i = StartTokenIndex(node); i <= node.LastTokenIndex; i++)
        {
            if (!IsCommentToken(tokens[i].TokenType))
            {
                sb.Append(tokens[i].Text);
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// The token a node's own text begins at.  When the node is an EXISTS predicate —
    /// or a boolean chain whose first operand is one — starting at the node's own first
    /// token, the copy begins one significant token back if that token is the
    /// <c>EXISTS</c> keyword.
    /// </summary>
    static int StartTokenIndex(TSqlFragment node) {
        var target = node;
        while (target is BooleanBinaryExpression binary) {
            target = binary.FirstExpression;
        }

        // Descent follows left operands only. "EXISTS (...) AND x = 1" qualifies, but "x = 1 AND
        // EXISTS (...)" does not. The predicate must also start at the node's own first token.
        if (target is not ExistsPredicate existsProbe || existsProbe.FirstTokenIndex != node.FirstTokenIndex) {
            return node.FirstTokenIndex;
        }

        var tokens = node.ScriptTokenStream;
        if (tokens == null) {
            return node.FirstTokenIndex;
        }

        for (int p = node.FirstTokenIndex - 1; p >= 0; p--) {
            var probe = tokens[p].TokenType;
            if (probe is TSqlTokenType.WhiteSpace || IsCommentToken(probe)) {
                continue;
            }

            // The first significant token before the range decides. If it is EXISTS, the start
            // moves back so the keyword is included; anything else leaves the node's own start.
            return probe == TSqlTokenType.Exists ? p : node.FirstTokenIndex;
        }

        return node.FirstTokenIndex;
    }

    /// <summary>
    /// Like <see cref="ExtractNodeText(TSqlFragment)"/> but uppercases
    /// keyword tokens according to the style's KeywordCase setting.
    /// </summary>
    public static string ExtractNodeText(TSqlFragment node, StyleBase style)
    {
        var tokens = node.ScriptTokenStream;
        if (tokens == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        for (int i = StartTokenIndex(node); i <= node.LastTokenIndex; i++)
        {
            var tok = tokens[i];
            if (IsCommentToken(tok.TokenType))
            {
                continue;
            }

            // Normalize keyword tokens; leave identifiers/literals as-is
            if (IsKeywordToken(tok.TokenType))
            {
                sb.Append(style.ApplyKeywordCase(tok.Text));
            }
            else
            {
                sb.Append(tok.Text);
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Token types that carry comment trivia rather than SQL tokens.
    /// </summary>
    public static bool IsCommentToken(TSqlTokenType type)
    {
        return type is TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment;
    }

    /// <summary>
    /// Returns the index of the trailing "GO" batch separator in a token stream —
    /// skipping trailing whitespace, comments and end-of-file — or -1 when the stream
    /// does not end in "GO".
    /// </summary>
    public static int IndexOfTrailingGo(IList<TSqlParserToken> tokens)
    {
        if (tokens == null)
        {
            return -1;
        }

        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            var t = tokens[i].TokenType;
            // Comments after GO are passed over here; CommentsAfter can recover them from the
            // returned index.
            if (t == TSqlTokenType.EndOfFile || t == TSqlTokenType.WhiteSpace || IsCommentToken(t))
            {
                continue;
            }

            if (t != TSqlTokenType.Go)
            {
                return -1;
            }

            return i;
        }

        return -1;
    }

    /// <summary>
    /// All comment tokens strictly after <paramref name="index"/>, in order.
    /// </summary>
    public static IEnumerable<TSqlParserToken> CommentsAfter(IList<TSqlParserToken> tokens, int index)
    {
        for (int i = index + 1; i < tokens.Count; i++) {
            if (IsCommentToken(tokens[i].TokenType)) {
                yield return tokens[i];
            }
        }
    }

    /// <summary>
    /// Returns the operator text for an assignment ("=" for a plain assignment),
    /// preferring the compound operator as written in the source.
    /// </summary>
    public static string AssignmentOperatorText(TSqlFragment fragment, AssignmentKind kind)
    {
        if (kind == AssignmentKind.Equals) {
            return "=";
        }

        var tokens = fragment.ScriptTokenStream;
        if (tokens != null) {
            for (var i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++) {
                var text = tokens[i].Text;
                // The first token ending in "=" that is not a comparison is taken, so "@n += 1"
                // gives "+=" even if a ">=" appears later.
                if (text.Length >= 2 && text.EndsWith('=') && text != "=" && text != "<=" && text != ">=" && text != "!=") {
                    return text;
                }
            }
        }

        return kind switch
        {
            AssignmentKind.AddEquals => "+=",
            AssignmentKind.SubtractEquals => "-=",
            AssignmentKind.MultiplyEquals => "*=",
            AssignmentKind.DivideEquals => "/=",
            AssignmentKind.ModEquals => "%=",
            AssignmentKind.BitwiseAndEquals => "&=",
            AssignmentKind.BitwiseOrEquals => "|=",
            AssignmentKind.BitwiseXorEquals => "^=",
            _ => "="
        };
    }

    /// <summary>
    /// Returns null for any type not listed here.
    /// </summary>
    public static string? BinaryOperatorText(BinaryExpressionType type)
    {
        return type switch
        {
            BinaryExpressionType.Add => "+",
            BinaryExpressionType.Subtract => "-",
            BinaryExpressionType.Multiply => "*",
            BinaryExpressionType.Divide => "/",
            BinaryExpressionType.Modulo => "%",
            BinaryExpressionType.BitwiseAnd => "&",
            BinaryExpressionType.BitwiseOr => "|",
            BinaryExpressionType.BitwiseXor => "^",
            _ => null
        };
    }

    /// <summary>
    /// True for every token type other than end-of-file, operators and punctuation,
    /// literals, identifiers, variables, comments and whitespace.
    /// </summary>
    public static bool IsKeywordToken(TSqlTokenType type)
    {
        // Keywords are defined by exclusion: any token type not listed here counts as a keyword
        // and gets recased.
        return type is not (TSqlTokenType.EndOfFile
            or TSqlTokenType.PercentSign or TSqlTokenType.Ampersand
            or TSqlTokenType.LeftParenthesis or TSqlTokenType.RightParenthesis
            or TSqlTokenType.Star or TSqlTokenType.Plus or TSqlTokenType.Comma
            or TSqlTokenType.Minus or TSqlTokenType.Dot or TSqlTokenType.Divide
            or TSqlTokenType.DoubleColon or TSqlTokenType.Semicolon
            or TSqlTokenType.LessThan or TSqlTokenType.EqualsSign or TSqlTokenType.GreaterThan
            or TSqlTokenType.Tilde
            or TSqlTokenType.Integer or TSqlTokenType.Numeric or TSqlTokenType.Real
            or TSqlTokenType.HexLiteral or TSqlTokenType.Money
            or TSqlTokenType.AsciiStringLiteral or TSqlTokenType.UnicodeStringLiteral
            or TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier
            or TSqlTokenType.Variable
            or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment
            or TSqlTokenType.WhiteSpace);
    }

    /// <summary>
    /// Builds the "WITH (hint1, hint2)" suffix from a list of table hints,
    /// extracting text spans for non-IndexTableHint hints (HOLDLOCK, NOLOCK, etc.).
    /// </summary>
    public static string FormatTableHints(
        IList<TableHint> hints,
        StyleBase style)
    {
        if (hints == null || hints.Count == 0)
        {
            return string.Empty;
        }

        var parts = hints.Select(h => FormatSingleHint(h, style));
        // The result starts with a space so it can be appended directly after the table reference;
        // it is empty when there are no hints.
        return " " + style.ApplyKeywordCase("WITH") + " (" + string.Join(", ", parts) + ")";
    }

    private static string FormatSingleHint(TableHint hint, StyleBase style)
    {
        // Index hints are rebuilt from their index values.
        if (hint is IndexTableHint indexHint)
        {
            var idxVals = indexHint.IndexValues.Select(v =>
                v.Identifier != null
                    ? ExtractNodeText(v.Identifier)
                    : v.ValueExpression is IntegerLiteral intLit
                        ? intLit.Value
                        : v.ValueExpression is StringLiteral strLit
                            ? "'" + strLit.Value + "'"
                            : ExtractNodeText(v));
            string hintKw = style.ApplyKeywordCase("INDEX");
            return hintKw + " (" + string.Join(", ", idxVals) + ")";
        }

        var text = ExtractNodeText(hint, style).Trim();
        // A single bare word such as nolock is recased. Hints with arguments or several words keep
        // the text ExtractNodeText produced, where keywords already follow the style.
        if (!text.Contains(' ') && !text.Contains('('))
        {
            return style.ApplyKeywordCase(text);
        }

        return text;
    }

    /// <summary>
    /// Builds the "{newline}OPTION (hint1, hint2)" clause from a list of optimizer hints.
    /// </summary>
    public static string FormatStatementOptionClause(
        IList<OptimizerHint> hints,
        int indent,
        StyleBase style,
        Func<OptimizerHint, string> hintRenderer)
    {
        if (hints == null || hints.Count == 0)
        {
            return string.Empty;
        }

        var parts = hints.Select(h => hintRenderer(h));
        string hintList = string.Join(", ", parts);
        // The clause starts on its own line at indent, so callers append it without a separator.
        return Environment.NewLine + Indent(indent) + style.ApplyKeywordCase("OPTION") + " (" + hintList + ")";
    }

    /// <summary>
    /// Formats the CURRENT OF cursor clause of a WHERE clause, or returns null when the
    /// clause has no cursor.
    /// </summary>
    public static string? FormatWhereCursor(WhereClause where, StyleBase style)
    {
        if (where.Cursor == null)
        {
            return null;
        }

        var sb = new StringBuilder(style.ApplyKeywordCase("CURRENT OF"));
        if (where.Cursor.IsGlobal)
        {
            sb.Append(' ').Append(style.ApplyKeywordCase("GLOBAL"));
        }

        sb.Append(' ').Append(where.Cursor.Name.Value);
        return sb.ToString();
    }

    /// <summary>
    /// Builds the "EXECUTE AS CALLER" / "EXECUTE AS 'principal'" option fragment from an
    /// <see cref="ExecuteAsClause"/>.
    /// </summary>
    public static string FormatExecuteAsOption(ExecuteAsClause clause, StyleBase style)
    {
        string kw = style.ApplyKeywordCase("EXECUTE AS");
        switch (clause.ExecuteAsOption)
        {
            case ExecuteAsOption.Caller: return kw + " " + style.ApplyKeywordCase("CALLER");
            case ExecuteAsOption.Self: return kw + " " + style.ApplyKeywordCase("SELF");
            case ExecuteAsOption.Owner: return kw + " " + style.ApplyKeywordCase("OWNER");
            default:
                // A principal given as a literal is copied from source, quotes included; otherwise
                // the enum name itself is recased.
                if (clause.Literal != null) {
                    return kw + " " + ExtractNodeText(clause.Literal);
                }

                return kw + " " + style.ApplyKeywordCase(clause.ExecuteAsOption.ToString());
        }
    }

    /// <summary>
    /// Shifts every content line of a multi-line <paramref name="text"/> block from
    /// its current indentation to <paramref name="targetIndent"/>, preserving the
    /// block's relative indentation.
    ///
    /// Lines that continue a multi-line string literal are kept verbatim, since they
    /// carry the literal's embedded indentation.
    /// </summary>
    public static string Reindent(string text, int targetIndent)
    {
        // A zero target returns the text with its existing indentation intact rather than moving
        // it to column 0.
        if (targetIndent == 0) {
            return text;
        }

        var lines = text.SplitLines();
        if (lines.Length <= 1) {
            // A single line is placed at targetIndent regardless of its own leading whitespace.
            return new string(' ', targetIndent) + text.TrimStart();
        }

        // Blank lines are ignored when finding the common indent. Example: lines at 2 and 6 spaces
        // with targetIndent 4 end up at 4 and 8. Tabs count as one column each.
        int contentMin = lines
            .Where(line => line.Trim().Length > 0)
            .Select(line => line.Length - line.TrimStart().Length)
            .DefaultIfEmpty(0)
            .Min();
        var pad = new string(' ', targetIndent);
        var result = new List<string>(lines.Length);
        bool startInString = false, startInBlockComment = false;

        foreach (var line in lines)
        {
            if (startInString) {
                result.Add(line);
            } else if (line.Trim().Length == 0) {
                result.Add(string.Empty);
            } else {
                result.Add(pad + (line.Length > contentMin ? line.Substring(contentMin) : line.TrimStart()));
            }

            // The state after this line decides how the next line is treated. A line that opens a
            // string is re-indented, but the lines that continue it are not.
            LineEndsInsideString(line, startInString, startInBlockComment, out startInString, out startInBlockComment);
        }

        return string.Join(Environment.NewLine, result);
    }

    /// <summary>
    /// Strips trailing horizontal whitespace from every line, except on lines that
    /// begin or end inside a multi-line string literal, whose trailing spaces belong
    /// to the literal's data.
    /// </summary>
    public static string TrimTrailingWhitespacePreservingStrings(string text)
    {
        var lines = text.SplitLines();
        var result = new List<string>(lines.Length);
        bool startInString = false, startInBlockComment = false;

        for (int i = 0; i < lines.Length; i++)
        {
            bool inStringNow = LineEndsInsideString(lines[i], startInString, startInBlockComment, out var nextInString, out var nextInBlockComment);
            // A line that closes a string is also kept whole, including any whitespace after the
            // closing quote.
            if (startInString || inStringNow) {
                result.Add(lines[i]);
            } else {
                result.Add(lines[i].TrimEnd());
            }

            startInString = nextInString;
            startInBlockComment = nextInBlockComment;
        }

        return string.Join(Environment.NewLine, result);
    }

    /// <summary>
    /// For each line, whether it begins outside any string literal or block comment.
    /// </summary>
    public static bool[] LinesThatBeginInCode(string[] lines)
    {
        var result = new bool[lines.Length];
        bool inString = false, inBlockComment = false;
        for (int i = 0; i < lines.Length; i++) {
            result[i] = !inString && !inBlockComment;
            LineEndsInsideString(lines[i], inString, inBlockComment, out inString, out inBlockComment);
        }

        return result;
    }

    /// <summary>
    /// Scans <paramref name="line"/> given the delimiter state at the line's start
    /// (<paramref name="startInString"/> / <paramref name="startInBlockComment"/>),
    /// and reports whether the line ends still inside a string literal.
    /// <paramref name="endsInString"/> / <paramref name="endsInBlockComment"/>
    /// are the state carried onto the next line.
    /// </summary>
    private static bool LineEndsInsideString(string line, bool startInString, bool startInBlockComment, out bool endsInString, out bool endsInBlockComment)
    {
        bool inString = startInString, inBlockComment = startInBlockComment;
        for (int i = 0; i < line.Length; i++) {
            if (inString) {
                if (line[i] == '\'') {
                    if (i + 1 < line.Length && line[i + 1] == '\'') {
                        i++;
                    } else {
                        inString = false;
                    }
                }
            } else if (inBlockComment) {
                if (line[i] == '*' && i + 1 < line.Length && line[i + 1] == '/') {
                    inBlockComment = false;
                    i++;
                }
            } else if (line[i] == '\'' || (line[i] == 'N' && i + 1 < line.Length && line[i + 1] == '\'')) {
                // Stepping over the N lets the loop's i++ move past the quote. Without this the
                // quote would be read at once as the literal's end.
                if (line[i] == 'N') {
                    i++;
                }

                inString = true;
            } else if (line[i] == '-' && i + 1 < line.Length && line[i + 1] == '-') {
                // The rest of the line is a line comment, so quotes in it never open a string.
                break;
            } else if (line[i] == '/' && i + 1 < line.Length && line[i + 1] == '*') {
                inBlockComment = true;
                i++;
            } else if (line[i] == '[' || line[i] == '"') {
                // Bracketed and double-quoted identifiers are scanned within this line only and
                // are not carried to the next; doubled closers ]] and "" are escapes.
                char closer = line[i] == '[' ? ']' : '"';
                i++;
                for (; i < line.Length; i++) {
                    if (line[i] == closer) {
                        if (i + 1 < line.Length && line[i + 1] == closer) {
                            i++;
                        } else {
                            break;
                        }
                    }
                }
            }
        }

        endsInString = inString;
        endsInBlockComment = inBlockComment;
        return inString;
    }

    /// <summary>
    /// If the cursor is positioned on the opening delimiter of a T-SQL literal or
    /// quoted identifier — <c>'…'</c>, <c>N'…'</c>, <c>[…]</c>, or <c>"…"</c> — advances
    /// it to the matching closer (with <c>''</c>/<c>]]</c>/<c>""</c> escapes already
    /// consumed) and returns true; otherwise leaves the cursor untouched and returns false.
    /// </summary>
    public static bool TrySkipDelimited(string text, ref int i)
    {
        if (i < 0 || i >= text.Length) {
            return false;
        }

        int start = i;
        // For N'…' the cursor is moved onto the quote inside the switch, so the scan below starts
        // after the quote. On success the cursor rests on the closer, and the caller's loop
        // increment steps past it.
        char closer = text[i] switch
        {
            '\'' => '\'',
            'N' or 'n' when i + 1 < text.Length && text[i + 1] == '\'' => (i = i + 1, '\'').Item2,
            '[' => ']',
            '"' => '"',
            _ => '\0'
        };
        if (closer == '\0') {
            i = start;
            return false;
        }

        i++;
        while (i < text.Length) {
            if (text[i] == closer) {
                if (i + 1 < text.Length && text[i + 1] == closer) {
                    i++;
                } else {
                    return true;
                }
            }

            i++;
        }

        // An unterminated literal also returns true, with the cursor at text.Length, so callers
        // stop scanning rather than matching inside it.
        return true;
    }

    /// <summary>
    /// First index at or after <paramref name="start"/> where <paramref name="target"/>
    /// appears in <paramref name="text"/> outside any string literal or bracketed /
    /// double-quoted identifier.  Returns -1 when absent.
    /// </summary>
    public static int IndexOfInCode(string text, char target, int start = 0)
    {
        for (int i = Math.Max(start, 0); i < text.Length; i++) {
            // After a skipped region i rests on its closer and the loop's i++ moves past it, so
            // target is only matched in code.
            if (!TrySkipDelimited(text, ref i) && text[i] == target) {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The index of the <c>)</c> matching the <c>(</c> at <paramref name="openIndex"/>,
    /// ignoring parentheses inside string literals / bracketed / double-quoted
    /// identifiers.
    /// Returns -1 when no match is found before the end of the text.
    /// </summary>
    public static int FindMatchingParenInCode(string text, int openIndex)
    {
        int depth = 0;
        // openIndex must point at '(' because depth counts from zero there. Example: "(a, ')',
        // (b))" from 0 returns 12, skipping the quoted ')'.
        for (int i = openIndex; i < text.Length; i++) {
            if (TrySkipDelimited(text, ref i)) {
                continue;
            }

            if (text[i] == '(') {
                depth++;
            } else if (text[i] == ')' && --depth == 0) {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Renders an <see cref="Identifier"/> back to its source text,
    /// preserving bracket <c>[...]</c> vs double-quote <c>"..."</c> delimiters —
    /// <c>Identifier.Value</c> strips the delimiters and loses the quote type.
    /// </summary>
    public static string FormatIdentifier(Identifier id)
    {
        return id.QuoteType switch
        {
            QuoteType.SquareBracket => "[" + id.Value.Replace("]", "]]") + "]",
            QuoteType.DoubleQuote => "\"" + id.Value.Replace("\"", "\"\"") + "\"",
            _ => id.Value
        };
    }

    /// <summary>
    /// Returns the textual suffix for a table reference's trailing alias/column list:
    /// " [FOR PATH] [AS alias] [(col1, col2)]".
    /// </summary>
    public static string FormatTableAliasSuffix(TableReferenceWithAlias table, StyleBase style)
    {
        var sb = new StringBuilder();
        if (table.ForPath)
        {
            sb.Append(' ').Append(style.ApplyKeywordCase("FOR PATH"));
        }

        if (table.Alias != null)
        {
            sb.Append(' ').Append(style.ApplyKeywordCase("AS")).Append(' ').Append(FormatIdentifier(table.Alias));
        }

        var cols = table switch
        {
            QueryDerivedTable qdt => qdt.Columns,
            InlineDerivedTable idt => idt.Columns,
            _ => null
        };
        if (cols != null && cols.Count > 0)
        {
            // The column list follows the alias with no space, giving " AS d(a, b)".
            sb.Append('(').Append(string.Join(", ", cols.Select(FormatIdentifier))).Append(')');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns true if the scalar expression contains a scalar subquery.
    /// </summary>
    public static bool ContainsScalarSubquery(TSqlFragment fragment)
    {
        // Only parentheses and binary operators are descended, so a subquery inside a function
        // argument or CASE gives false.
        return fragment switch
        {
            ScalarSubquery => true,
            ParenthesisExpression pe => ContainsScalarSubquery(pe.Expression),
            BinaryExpression be =>
                ContainsScalarSubquery(be.FirstExpression) ||
                ContainsScalarSubquery(be.SecondExpression),
            _ => false
        };
    }

    /// <summary>
    /// Returns true if the scalar expression contains a CASE expression (including nested).
    /// </summary>
    public static bool ContainsCaseExpression(TSqlFragment fragment)
    {
        // For a query, only the select list, WHERE, HAVING and GROUP BY expressions are searched;
        // FROM, ORDER BY and other clauses are not.
        return fragment switch
        {
            null => false,
            SearchedCaseExpression => true,
            SimpleCaseExpression => true,
            BinaryExpression be =>
                ContainsCaseExpression(be.FirstExpression) ||
                ContainsCaseExpression(be.SecondExpression),
            ParenthesisExpression pe =>
                ContainsCaseExpression(pe.Expression),
            FunctionCall fc =>
                fc.Parameters.Any(ContainsCaseExpression),
            CoalesceExpression ce =>
                ce.Expressions.Any(ContainsCaseExpression),
            IIfCall iif =>
                ContainsCaseExpression(iif.Predicate) ||
                ContainsCaseExpression(iif.ThenExpression) ||
                ContainsCaseExpression(iif.ElseExpression),
            ScalarSubquery sq =>
                ContainsCaseExpression(sq.QueryExpression),
            QuerySpecification qs =>
                qs.SelectElements.Any(e => e is SelectScalarExpression sse && ContainsCaseExpression(sse.Expression)) ||
                (qs.WhereClause?.SearchCondition != null && ContainsCaseExpression(qs.WhereClause.SearchCondition)) ||
                (qs.HavingClause != null && ContainsCaseExpression(qs.HavingClause.SearchCondition)) ||
                qs.GroupByClause?.GroupingSpecifications.OfType<ExpressionGroupingSpecification>().Any(g => ContainsCaseExpression(g.Expression)) == true,
            SelectStatement ss =>
                ContainsCaseExpression(ss.QueryExpression),
            BooleanBinaryExpression bbe =>
                ContainsCaseExpression(bbe.FirstExpression) ||
                ContainsCaseExpression(bbe.SecondExpression),
            BooleanComparisonExpression bce =>
                ContainsCaseExpression(bce.FirstExpression) ||
                ContainsCaseExpression(bce.SecondExpression),
            BooleanNotExpression bne =>
                ContainsCaseExpression(bne.Expression),
            BooleanParenthesisExpression bpe =>
                ContainsCaseExpression(bpe.Expression),
            ExistsPredicate ep =>
                ContainsCaseExpression(ep.Subquery.QueryExpression),
            InPredicate ipe =>
                ContainsCaseExpression(ipe.Expression) ||
                (ipe.Subquery != null && ContainsCaseExpression(ipe.Subquery.QueryExpression)) ||
                ipe.Values.Any(ContainsCaseExpression),
            QueryParenthesisExpression qpe =>
                ContainsCaseExpression(qpe.QueryExpression),
            BinaryQueryExpression bqe =>
                ContainsCaseExpression(bqe.FirstQueryExpression) ||
                ContainsCaseExpression(bqe.SecondQueryExpression),
            _ => false
        };
    }
}
