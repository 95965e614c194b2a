using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Classic;

/// <summary>
/// The Classic query formatter: the base formatter already lays out the aligned Classic form.
/// </summary>
internal sealed class QuerySpecFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, Formatters.FromClauseFormatter fromFormatter, ExpressionFormatter expressionFormatter)
    : Formatters.QuerySpecFormatter(dispatcher, style, fallback, fromFormatter, expressionFormatter);
