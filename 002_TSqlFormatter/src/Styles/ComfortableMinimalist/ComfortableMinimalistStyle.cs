using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles.Comfortable;

namespace DaldaTia.Utilities.TSqlFormatter.Styles.ComfortableMinimalist;

/// <summary>
/// Lowercase keyword variant of the Comfortable style.
/// Inherits all formatting from <see cref="ComfortableStyle"/>, only differing
/// in keyword casing. Excluded from history matching so editing a file's casing
/// never reclassifies it to a different style.
/// </summary>
public sealed class ComfortableMinimalistStyle : ComfortableStyle
{
    /// <summary>Human-readable style name.</summary>
    public override string Name => "Comfortable Minimalist";

    /// <summary>Controls ordering in UI lists.</summary>
    public override int Order => 3;

    /// <summary>
    /// Marks this minimalist style as a casing variant of another style,
    /// meaning it is excluded from history matching.
    /// </summary>
    public override bool IsCasingVariant => true;

    /// <summary>Forces lowercase keywords regardless of base style default.</summary>
    public override KeywordCasing KeywordCasing => KeywordCasing.Lowercase;
}
