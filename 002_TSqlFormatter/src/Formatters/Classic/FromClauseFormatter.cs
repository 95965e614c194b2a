using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Classic;

/// <summary>
/// The Classic FROM-clause formatter: the base formatter already lays out the aligned Classic form.
/// </summary>
internal sealed class FromClauseFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, ExpressionFormatter expressionFormatter)
    : Formatters.FromClauseFormatter(dispatcher, style, fallback, expressionFormatter);
