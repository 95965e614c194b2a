using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;

internal sealed class InsertFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, Formatters.QuerySpecFormatter querySpecFormatter, ExpressionFormatter expressionFormatter)
    : Formatters.InsertFormatter(dispatcher, style, fallback, querySpecFormatter, expressionFormatter);
