using DaldaTia.Utilities.TSqlFormatter.Formatters;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Styles.Classic;

/// <summary>
/// Classic SQL formatting style.
/// Defaults: UPPERCASE keywords, 4-space indent, aligned clause bodies,
/// semicolons included.
/// </summary>
public class ClassicStyle : StyleBase
{
    /// <summary>
    /// Human-readable style name.
    /// </summary>
    public override string Name => "Classic";

    /// <summary>
    /// Controls ordering in UI lists.
    /// </summary>
    public override int Order => 0;

    /// <summary>
    /// Formats SQL through the node formatter with the Classic formatter set.
    /// </summary>
    public override string Format(string sql)
    {
        // A new node formatter is built on every call, so no formatter state carries over between
        // calls. The Classic formatter set is installed before Format runs.
        var formatter = new SqlNodeFormatter(this);
        formatter.SetFormatters(FormatterSet.CreateClassic(formatter, this));
        return formatter.Format(sql);
    }
}
