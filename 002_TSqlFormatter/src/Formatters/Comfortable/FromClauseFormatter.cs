using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

internal sealed class FromClauseFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, ExpressionFormatter expressionFormatter)
    : Formatters.FromClauseFormatter(dispatcher, style, fallback, expressionFormatter);
