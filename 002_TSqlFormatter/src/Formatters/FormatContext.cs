using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// The layout state passed down the tree as the formatters walk it. A record, so each
/// formatter hands its children a copy with only the values it changes.
/// </summary>
public sealed record FormatContext
{
    /// <summary>The column the node starts at.</summary>
    public int Indent { get; init; }

    /// <summary>The width of an aligned clause keyword (<c>SELECT </c> is 7 in Classic; 0 when unaligned).</summary>
    public int ClauseBodyWidth { get; init; }

    public int IndentSize { get; init; }

    /// <summary>The node continues the current line rather than starting its own.</summary>
    public bool IsInline { get; init; }

    public bool AddSemicolon { get; init; }

    public StyleBase Style { get; init; }

    /// <summary>The <c>INTO</c> target of the SELECT statement being formatted.</summary>
    public SchemaObjectName SelectIntoTarget { get; init; }

    /// <summary>The <c>ON</c> file group of the SELECT statement's <c>INTO</c>.</summary>
    public Identifier SelectIntoOnFileGroup { get; init; }

    public bool SplitBooleanBinary { get; init; }

    public bool SplitParenthesizedOr { get; init; }

    public bool InProcedureBody { get; init; }

    public bool InStatementList { get; init; }

    public bool InDerivedTable { get; init; }

    public bool ExpandedBlockFormat { get; init; }

    /// <summary>The column where an aligned clause body starts.</summary>
    public int BodyColumn => Indent + ClauseBodyWidth;

    public FormatContext NoSemicolon() => this with { AddSemicolon = false };

    public FormatContext AtIndent(int indent) => this with { Indent = indent };

    public FormatContext WithInline(bool isInline = true) => this with { IsInline = isInline };
}
