using DaldaTia.Utilities.TSqlFormatter.Formatters;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Styles.Comfortable;

/// <summary>
/// Comfortable SQL formatting style.
/// Defaults: UPPERCASE keywords, 4-space indent, unaligned clause bodies,
/// semicolons included, no space before built-in function parentheses.
/// Runs the shared node formatter with the Comfortable formatter set.
/// </summary>
public class ComfortableStyle : StyleBase
{
    /// <summary>
    /// Human-readable style name.
    /// </summary>
    public override string Name => "Comfortable";

    /// <summary>
    /// Controls ordering in UI lists.
    /// </summary>
    public override int Order => 2;

    /// <summary>
    /// Clause bodies sit one space after their keyword rather than at an aligned column.
    /// </summary>
    public override bool AlignClauseBodies => false;

    /// <summary>
    /// Built-in calls come out as SUM(x) rather than SUM (x); user-defined function calls are
    /// unaffected.
    /// </summary>
    public override bool SpaceBeforeBuiltInParenthesis => false;
    public override string Format(string sql)
    {
        // This is the same pipeline as Classic and differs only in the formatter set. The
        // formatters also read AlignClauseBodies and the parenthesis flag from this style.
        var formatter = new SqlNodeFormatter(this);
        formatter.SetFormatters(FormatterSet.CreateComfortable(formatter, this));

        return formatter.Format(sql);
    }
}
