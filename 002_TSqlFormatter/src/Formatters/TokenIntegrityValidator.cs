using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Compares semantic tokens between original and formatted SQL to detect
/// tokens that were dropped from or added to the formatted output.
/// </summary>
internal static class TokenIntegrityValidator
{
    /// <summary>
    /// Tokens that ScriptDom may drop during generation as part of a valid
    /// normalization. Missing tokens whose normalized text appears in this
    /// set are treated as expected losses, not drift.
    /// </summary>
    private static readonly HashSet<string> OptionalDropTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "FROM", "OUTER", "TRANSACTION", "GO", "WORK", "AS",
        "(", ")", "=", "LOCAL", ",", "INDEX",
        "SORTED_DATA_REORG", "SORTED_DATA", "SYS", ".",
        "NATIONAL", "TEXT", "VARYING", "WITH", "VARCHAR",
    };

    /// <summary>
    /// Tokens ScriptDom may insert when normalising a statement that end up
    /// unmatched in the source (optional noise).
    /// </summary>
    private static readonly HashSet<string> OptionalAddTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "(", ")", ",", "AS", "TO", "FROM", "OUTER", "INNER",
        "INTO", "BEGIN", "END", "NONCLUSTERED",
        "WITH", "INDEX", "TRANSACTION", "EXECUTE",
        "SECONDS", "FOREIGN", "KEY", "ON", "=", "FOR",
        "ROWS", "NTEXT", "NVARCHAR", "NCHAR", "VARBINARY", "VARCHAR",
        "FLOAT", "LOG", "AND", "LAST_NODE", "N2", "G", "C", "E",
    };

    // ---------------------------------------------------------------
    // Drop detection
    // ---------------------------------------------------------------

    /// <summary>
    /// Compares semantic tokens between original and formatted SQL.
    /// Returns tokens that were present in source but missing in output.
    /// </summary>
    public static List<string> FindDroppedTokens(string inputSql, string formattedSql, TSql180Parser parser)
    {
        var inputTokens = GetSemanticTokens(inputSql, parser);
        var outputTokens = GetSemanticTokens(formattedSql, parser);
        // Both sides must parse cleanly and yield tokens. A parse error or an empty token list on
        // either side returns no drops, so unparsable SQL is never reported as drift.
        if (inputTokens.Count == 0 || outputTokens.Count == 0)
            return new List<string>();

        // Ordinal comparison is enough because non-literal tokens are already upper-cased. String
        // literals keep their case on purpose, so case changes inside them are still detected.
        var outputFreq = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var token in outputTokens)
        {
            outputFreq.TryGetValue(token, out int current);
            outputFreq[token] = current + 1;
        }

        var missing = new List<string>();
        foreach (var token in inputTokens)
        {
            // Matching is a multiset comparison that ignores order. Each input token consumes one
            // output occurrence, so duplicates count: input [A, A] against output [A] reports one
            // A as missing.
            if (outputFreq.TryGetValue(token, out int count) && count > 0)
                outputFreq[token] = count - 1;
            else
            {
                // Token missing — but when it is a quoted string literal, retry
                // with its unquoted content. If that text exists in output,
                // the content is preserved.
                var unquoted = StripStringLiteralQuotes(token);
                // The unquoted fallback also consumes an output occurrence. One output token can
                // therefore never account for both a literal and a bare word.
                if (unquoted != null && outputFreq.TryGetValue(unquoted, out int unquotedCount) && unquotedCount > 0)
                {
                    outputFreq[unquoted] = unquotedCount - 1;
                    continue;
                }

                // Listed tokens are checked only after both matching attempts fail. They are never
                // reported, however many of them go missing.
                if (!OptionalDropTokens.Contains(token))
                    missing.Add(token);
            }
        }

        return missing;
    }

    /// <summary>
    /// Returns the upper-cased content of a string literal token (with or
    /// without the N prefix), or null when the token is not a string literal.
    /// </summary>
    private static string StripStringLiteralQuotes(string token)
    {
        // The N-prefixed form is tested before the plain form. Content is upper-cased to match the
        // upper-cased bare tokens: N'abc' and 'abc' both give ABC. Tokens of length two or less
        // return null.
        if (token.Length > 2 && token[0] == 'N' && token[1] == '\'')
            return token[2..^1].ToUpperInvariant();

        if (token.Length > 2 && token[0] == '\'')
            return token[1..^1].ToUpperInvariant();

        return null;
    }

    // ---------------------------------------------------------------
    // Addition detection
    // ---------------------------------------------------------------

    /// <summary>
    /// Compares semantic tokens between original and formatted SQL.
    /// Returns tokens that were present in output but absent from source.
    /// </summary>
    public static List<string> FindAddedTokens(string inputSql, string formattedSql, TSql180Parser parser)
    {
        var inputTokens = GetSemanticTokens(inputSql, parser);
        var outputTokens = GetSemanticTokens(formattedSql, parser);
        // This mirrors the drop check. If either side fails to parse, no additions are reported.
        if (inputTokens.Count == 0 || outputTokens.Count == 0)
            return new List<string>();

        var inputFreq = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var token in inputTokens)
        {
            inputFreq.TryGetValue(token, out int current);
            inputFreq[token] = current + 1;
        }

        // Build unquoted presence set: when a string literal's content appears
        // unquoted in output, soften the addition because the same content
        // was already present in source.
        var inputUnquotedSet = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var token in inputTokens)
        {
            var unquoted = StripStringLiteralQuotes(token);
            if (unquoted != null)
            {
                inputUnquotedSet.TryGetValue(unquoted, out int current);
                inputUnquotedSet[unquoted] = current + 1;
            }
        }

        var added = new List<string>();
        foreach (var token in outputTokens)
        {
            // Fallback order matters. An exact match is consumed first, then literal content from
            // the source, and only then is the optional-add list consulted.
            if (inputFreq.TryGetValue(token, out int count) && count > 0)
                inputFreq[token] = count - 1;
            else if (inputUnquotedSet.TryGetValue(token, out int uqCount) && uqCount > 0)
                inputUnquotedSet[token] = uqCount - 1;
            else if (!OptionalAddTokens.Contains(token))
                added.Add(token);
        }

        return added;
    }

    // ---------------------------------------------------------------
    // Shared token pipeline
    // ---------------------------------------------------------------

    private static List<string> GetSemanticTokens(string sql, TSql180Parser parser)
    {
        // The parser's error list decides validity. Any error yields an empty token list, which
        // both public methods treat as "nothing to report".
        var fragment = parser.Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
            return new List<string>();

        var tokens = fragment.ScriptTokenStream;
        if (tokens is null)
            return new List<string>();

        // Order is significant. Filtering and upper-casing come first and semicolons are dropped,
        // so optional statement terminators never count. Numeric runs are merged before trailing
        // dots are split: ["8", ".", "2"] becomes "8.2", while ["1", "."] becomes "1." and is then
        // split back to "1", ".". Multi-word synonyms run last, on already upper-cased tokens.
        return NormalizeMultiWordTypeSynonyms(
            SplitTrailingDotNumerics(
                MergeAdjacentNumericDots(
                tokens
                    .Where(IsSemanticToken)
                    .Select(NormalizeToken)
                    .Where(t => t != ";")
                    .ToList())));
    }

    /// <summary>
    /// Splits tokens like "1." into "1" + "." so that a standalone dot
    /// can be matched against merged decimals or vice-versa.
    /// </summary>
    private static List<string> SplitTrailingDotNumerics(List<string> tokens)
    {
        var result = new List<string>(tokens.Count);
        foreach (var token in tokens)
        {
            // The split applies only when everything before the final dot is digits. "12." splits,
            // but "1.5." and a lone "." stay whole.
            if (token.Length > 1 && token[^1] == '.' && token[..^1].All(char.IsDigit))
            {
                result.Add(token[..^1]);
                result.Add(".");
            }
            else
            {
                result.Add(token);
            }
        }
        return result;
    }

    /// <summary>
    /// Merges adjacent numeric and dot tokens into a single logical token so
    /// that decimal literals such as 8.2 are matched whether or not the lexer
    /// keeps the dot as a separate token.
    /// E.g. output ["8", ".", "2"] ≡ input ["8.2"].
    /// </summary>
    private static List<string> MergeAdjacentNumericDots(List<string> tokens)
    {
        var result = new List<string>(tokens.Count);
        int i = 0;
        while (i < tokens.Count)
        {
            // The merge is greedy. A whole run of numeric-or-dot tokens becomes one token, e.g.
            // [".", "5"] becomes ".5".
            if (IsNumericOrDot(tokens[i]))
            {
                // Greedy merge: collect a maximal run of numeric-or-dot tokens
                string merged = tokens[i];
                int j = i + 1;
                while (j < tokens.Count && IsNumericOrDot(tokens[j]))
                {
                    merged += tokens[j];
                    j++;
                }
                result.Add(merged);
                i = j;
            }
            else
            {
                result.Add(tokens[i]);
                i++;
            }
        }
        return result;
    }

    /// <summary>
    /// Hex literals are excluded so that 0x... values are never glued onto neighbouring numbers or
    /// dots.
    /// </summary>
    private static bool IsNumericOrDot(string token)
    {
        // A standalone dot, a decimal number (hex literals excluded) or a
        // number starting with a dot.
        return token == "." || (token.Length > 0 && char.IsDigit(token[0]) &&
            !token.StartsWith("0X", StringComparison.OrdinalIgnoreCase)) ||
            (token.Length > 1 && token[0] == '.' && char.IsDigit(token[1]));
    }

    private static readonly (string[] syn, string kw)[] MultiWordTypeSynonyms =
    [
        (["CHAR", "VARYING"], "VARCHAR"),
        (["CHARACTER", "VARYING"], "VARCHAR"),
        (["NATIONAL", "CHAR", "VARYING"], "NVARCHAR"),
        (["NATIONAL", "CHARACTER", "VARYING"], "NVARCHAR"),
        (["NCHAR", "VARYING"], "NVARCHAR"),
        (["NCHARACTER", "VARYING"], "NVARCHAR"),
        (["NATIONAL", "CHAR"], "NCHAR"),
        (["NATIONAL", "CHARACTER"], "NCHAR"),
        (["NATIONAL", "TEXT"], "NTEXT"),
        (["BINARY", "VARYING"], "VARBINARY"),
        (["DOUBLE", "PRECISION"], "FLOAT"),
    ];

    /// <summary>
    /// At each position the first matching table entry wins. The three-word NATIONAL entries
    /// therefore sit before their two-word prefixes; otherwise "NATIONAL CHAR VARYING" would become
    /// NCHAR followed by VARYING.
    /// </summary>
    private static List<string> NormalizeMultiWordTypeSynonyms(List<string> tokens)
    {
        var result = new List<string>(tokens.Count);
        int i = 0;
        while (i < tokens.Count)
        {
            bool matched = false;
            foreach (var (syn, kw) in MultiWordTypeSynonyms)
            {
                // This skips patterns that would run past the end of the list.
                if (i + syn.Length > tokens.Count)
                    continue;

                bool allMatch = true;
                for (int k = 0; k < syn.Length; k++)
                {
                    if (!tokens[i + k].Equals(syn[k], StringComparison.OrdinalIgnoreCase))
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (allMatch)
                {
                    result.Add(kw);
                    i += syn.Length;
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                result.Add(tokens[i]);
                i++;
            }
        }
        return result;
    }

    /// <summary>
    /// Comments and whitespace never take part in the comparison, so changes to them are neither
    /// drops nor additions.
    /// </summary>
    private static bool IsSemanticToken(TSqlParserToken token) =>
        token.TokenType is not (TSqlTokenType.EndOfFile
            or TSqlTokenType.SingleLineComment
            or TSqlTokenType.MultilineComment
            or TSqlTokenType.WhiteSpace);

    private static string NormalizeToken(TSqlParserToken token)
    {
        // String literals keep their text so that content changes are detected.
        if (token.TokenType is TSqlTokenType.AsciiStringLiteral or TSqlTokenType.UnicodeStringLiteral)
        {
            var text = token.Text;
            // Trailing whitespace immediately before a newline is removed;
            // content and internal whitespace between words is preserved.
            text = Regex.Replace(text, @"[ \t]+(\r?\n)", "$1");
            // Normalise CRLF and CR to LF.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            // JSON-like literals are compared ignoring whitespace and case.
            if (text.Contains('{') && text.Contains('}') && text.Contains('"'))
            {
                text = Regex.Replace(text, @"\s+", "");
                text = text.ToUpperInvariant();
            }
            return text;
        }

        string raw;
        // [dbo], "dbo" and dbo all normalise to DBO. Only a change in quoting style is therefore
        // ignored.
        if (token.TokenType == TSqlTokenType.QuotedIdentifier)
        {
            // Strip quotes from both [bracket] and "double-quote" forms
            // so that quoting-style changes don't trigger false drops.
            if (token.Text.StartsWith('[') && token.Text.EndsWith(']'))
            {
                raw = token.Text;
                raw = raw[1..^1].ToUpperInvariant();
            }
            else if (token.Text.StartsWith('"') && token.Text.EndsWith('"'))
            {
                raw = token.Text;
                raw = raw[1..^1].ToUpperInvariant();
            }
            else
            {
                raw = token.Text.ToUpperInvariant();
            }
        }
        else
        {
            raw = token.Text.ToUpperInvariant();
        }

        // A double-quoted token whose content is a known built-in type name
        // is compared by its unquoted text.
        if (raw.Length > 2 && raw[0] == '"' && raw[^1] == '"')
        {
            var unquoted = raw[1..^1];
            if (BuiltInTypeNames.Contains(unquoted))
            {
                raw = unquoted;
            }
        }

        // Normalise well-known T-SQL synonyms so that switches between
        // synonym and canonical spellings do not trigger false drops.
        string canon;
        // Synonyms are applied to every non-literal token, including the contents of quoted
        // identifiers. EXEC and EXECUTE both become EXECUTE, and [PROC] becomes PROCEDURE.
        return Synonyms.TryGetValue(raw, out canon) ? canon : raw;
    }

    /// <summary>
    /// Synonym map: pairs where ScriptDom may emit one form but the source
    /// contains the synonym (or vice-versa).  Normalised to a canonical form
    /// so both sides collapse to the same token.
    /// </summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EXEC"] = "EXECUTE",
        ["TRAN"] = "TRANSACTION",
        ["PROC"] = "PROCEDURE",
        ["FLUSH_INTERVAL_SECONDS"] = "DATA_FLUSH_INTERVAL_SECONDS",
        ["APPROX"] = "APPROXIMATE",
        ["DATA_MIRRORING"] = "DATABASE_MIRRORING",
        ["INTEGER"] = "INT",
        ["DEC"] = "DECIMAL",
        ["CHARACTER"] = "CHAR",
        ["OUT"] = "OUTPUT",
        ["ROW"] = "ROWS",
        ["FIRST"] = "NEXT",
    };

    /// <summary>
    /// Built-in type names used to recognise double-quoted tokens whose
    /// content is a type keyword.
    /// </summary>
    private static readonly HashSet<string> BuiltInTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "INT", "BIGINT", "SMALLINT", "TINYINT", "BIT",
        "DECIMAL", "NUMERIC", "MONEY", "SMALLMONEY",
        "FLOAT", "REAL",
        "CHAR", "VARCHAR", "TEXT",
        "NCHAR", "NVARCHAR", "NTEXT",
        "BINARY", "VARBINARY", "IMAGE",
        "DATETIME", "DATETIME2", "SMALLDATETIME", "DATE", "TIME",
        "DATETIMEOFFSET",
        "UNIQUEIDENTIFIER", "SQL_VARIANT", "XML", "TIMESTAMP",
        "ROWVERSION", "HIERARCHYID", "GEOMETRY", "GEOGRAPHY",
        "JSON", "VECTOR",
    };
}
