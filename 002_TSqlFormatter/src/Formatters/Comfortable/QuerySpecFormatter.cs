using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

internal sealed class QuerySpecFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, Formatters.FromClauseFormatter fromFormatter, ExpressionFormatter expressionFormatter)
    : Formatters.QuerySpecFormatter(dispatcher, style, fallback, fromFormatter, expressionFormatter);
