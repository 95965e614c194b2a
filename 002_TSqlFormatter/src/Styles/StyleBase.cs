using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Styles;

/// <summary>
/// Base class for SQL formatting styles.
/// Provides configuration properties and keyword formatting with enforced casing.
/// </summary>
public abstract class StyleBase : IDiscoverableStyle
{
    /// <summary>
    /// Gets the name of this style.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Gets the ordering number for this style in UI lists.
    /// Lower numbers appear first.
    /// </summary>
    public abstract int Order { get; }

    /// <summary>
    /// Gets the keyword casing style.
    /// </summary>
    public virtual KeywordCasing KeywordCasing => KeywordCasing.Uppercase;

    /// <summary>
    /// Gets the number of spaces per indentation level.
    /// </summary>
    public virtual int IndentSize => 4;

    /// <summary>
    /// Gets a value indicating whether multi-line expressions are aligned.
    /// </summary>
    public virtual bool AlignClauseBodies { get; } = true;

    /// <summary>
    /// Gets the comma placement style.
    /// </summary>
    public virtual CommaPlacement CommaPlacement => default;

    /// <summary>
    /// Gets a value indicating whether semicolons are included.
    /// </summary>
    public virtual bool IncludeSemicolons => true;

    /// <summary>
    /// Gets the formatting style for Common Table Expression (CTE) statements.
    /// Controls whether semicolons are prepended before CTEs to satisfy SQL Server batch-termination requirements.
    /// </summary>
    public virtual CtePrefix CtePrefix => CtePrefix.SemicolonWith;

    /// <summary>
    /// Gets a value indicating whether built-in functions like DATALENGTH() and SUM() have a space
    /// between the function name and the opening parenthesis. User-defined function calls are not
    /// affected by this setting.
    /// </summary>
    public virtual bool SpaceBeforeBuiltInParenthesis => true;

    /// <summary>
    /// Gets a value indicating whether this style is a keyword casing variant of another style.
    /// Casing variants are excluded from history matching to avoid reclassifying files on casing changes.
    /// </summary>
    public virtual bool IsCasingVariant => false;

    /// <summary>
    /// Gets the standard clause body width when alignment is enabled.
    /// </summary>
    public int ClauseBodyWidth => AlignClauseBodies ? 7 : 0;

    /// <summary>
    /// Gets the SQL parser instance (lazily initialized).
    /// </summary>
    public TSql180Parser Parser
    {
        // Created on first access and reused for the life of the style. The true argument turns on
        // quoted identifiers, so double-quoted text parses as an identifier.
        get { return _parser ?? (_parser = new TSql180Parser(true)); }
    }

    /// <summary>
    /// Gets the fallback generator options (lazily initialized).
    /// </summary>
    public SqlScriptGeneratorOptions FallbackOptions
    {
        // Built once from the style's properties on first access, then reused.
        get { return _fallbackOptions ?? (_fallbackOptions = BuildFallbackOptions()); }
    }

    /// <summary>
    /// Formats SQL according to this style's rules.
    /// </summary>
    public abstract string Format(string sql);

    /// <summary>
    /// Parses SQL and returns both the parsed fragment and its token list.
    /// </summary>
    public TSqlFragment ParseSql(string sql, out IList<TSqlParserToken> tokens)
    {
        // Throws instead of returning a partial fragment; tokens are assigned only on success.
        using var stringReader = new StringReader(sql);
        TSqlFragment fragment = Parser.Parse(stringReader, out var errors);

        if(errors.Count > 0)
            throw new SqlFormatException(errors);

        tokens = fragment.ScriptTokenStream;
        return fragment;
    }

    /// <summary>
    /// Regenerates clean SQL from a parsed fragment using fallback options.
    /// </summary>
    public string GenerateBaseline(TSqlFragment fragment)
    {
        // Uses this style's FallbackOptions, unlike MicrosoftStyle.Format, which uses generator
        // defaults.
        var generator = new Sql180ScriptGenerator(FallbackOptions);
        generator.GenerateScript(fragment, out string result);
        return result;
    }

    /// <summary>
    /// Creates a string of spaces for indentation.
    /// </summary>
    public static string Indent(int column) => new string(' ', column);

    /// <summary>
    /// Pads a clause keyword to align clause bodies at the standard width.
    /// </summary>
    public string PadClause(string keyword)
    {
        // With width 7, "FROM" becomes "FROM   " (7 characters) and "GROUP BY" becomes "GROUP BY
        // ". With alignment off, the result is always the keyword plus one space.
        if(!AlignClauseBodies)
            return keyword + " ";

        if(keyword.Length < ClauseBodyWidth)
            return keyword.PadRight(ClauseBodyWidth);

        return keyword + " ";
    }

    /// <summary>
    /// Pads a clause keyword to align clause bodies at a custom width.
    /// </summary>
    public string PadClause(string keyword, int width)
    {
        if(!AlignClauseBodies)
            return keyword + " ";

        // The same rule applies with a caller's width. A keyword exactly as long as the width
        // still gets one space, e.g. width 6 and "SELECT" gives "SELECT ".
        if(keyword.Length < width)
            return keyword.PadRight(width);

        return keyword + " ";
    }

    /// <summary>
    /// Applies the style's keyword casing to the given text.
    /// </summary>
    public string ApplyKeywordCase(string keyword)
    {
        // Invariant casing keeps the output independent of the current culture. PascalCase
        // capitalises only the first character, so "ALTER DATABASE" becomes "Alter database". An
        // unlisted casing value returns the text unchanged.
        return KeywordCasing switch
        {
            KeywordCasing.Uppercase =>
                keyword.ToUpperInvariant(),

            KeywordCasing.Lowercase =>
                keyword.ToLowerInvariant(),

            KeywordCasing.PascalCase =>
                char.ToUpperInvariant(keyword[0]) + keyword[1..].ToLowerInvariant(),

            _ =>
                keyword
        };
    }

    /// <summary>
    /// Casing, indent size, clause alignment and semicolons follow the style's properties; every
    /// other option is fixed for all styles.
    /// </summary>
    private SqlScriptGeneratorOptions BuildFallbackOptions()
    {
        return new SqlScriptGeneratorOptions
        {
            KeywordCasing               = KeywordCasing,
            IndentationSize             = IndentSize,
            AlignClauseBodies           = AlignClauseBodies,
            AlignColumnDefinitionFields = true,
            AlignSetClauseItem          = true,
            MultilineSelectElementsList = true,
            MultilineInsertSourcesList  = true,
            MultilineInsertTargetsList  = true,
            MultilineSetClauseItems     = true,
            MultilineViewColumnsList    = true,
            MultilineWherePredicatesList = true,
            IncludeSemicolons           = IncludeSemicolons,
            NewLineBeforeFromClause     = true,
            NewLineBeforeWhereClause    = true,
            NewLineBeforeJoinClause     = true,
            NewLineBeforeGroupByClause  = true,
            NewLineBeforeHavingClause   = true,
            NewLineBeforeOrderByClause  = true,
            NewLineBeforeOffsetClause   = true,
            NewLineBeforeOutputClause   = true,
            NewLineBeforeWindowClause   = true,
            NewLineBeforeOpenParenthesisInMultilineList = true,
            NewLineBeforeCloseParenthesisInMultilineList = true,
            AsKeywordOnOwnLine          = true,
            IndentViewBody              = true
        };
    }

    private TSql180Parser _parser;
    private SqlScriptGeneratorOptions _fallbackOptions;
}
