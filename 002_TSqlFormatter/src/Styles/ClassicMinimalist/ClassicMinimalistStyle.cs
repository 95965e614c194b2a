using Microsoft.SqlServer.TransactSql.ScriptDom;
using DaldaTia.Utilities.TSqlFormatter.Styles.Classic;

namespace DaldaTia.Utilities.TSqlFormatter.Styles.ClassicMinimalist;

/// <summary>
/// Lowercase keyword variant of the Classic style.
/// Inherits all formatting from <see cref="ClassicStyle"/>, only differing
/// in keyword casing. Excluded from history matching so editing a file's casing
/// never reclassifies it to a different style.
/// </summary>
public sealed class ClassicMinimalistStyle : ClassicStyle
{
    /// <summary>
    /// Human-readable style name.
    /// </summary>
    public override string Name => "Classic Minimalist";

    /// <summary>
    /// Controls ordering in UI lists.
    /// </summary>
    public override int Order => 1;

    /// <summary>
    /// Marks this minimalist style as a casing variant of another style,
    /// meaning it is excluded from history matching.
    /// </summary>
    public override bool IsCasingVariant => true;

    /// <summary>
    /// Lowercase keywords. Inherits all other formatting from Classic.
    /// </summary>
    public override KeywordCasing KeywordCasing => KeywordCasing.Lowercase;
}
