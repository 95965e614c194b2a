/*
 * Shared text pieces for building bulleted, indented and multi-line output, including the frame
 * for logged errors.
 */
namespace DaldaTia.Infrastructure.Constants;

public static class DaldaTiaConstants
{
    public const string BULLET_POINT = "• ";

    public const string TRIPLE_SPACE = "   ";

    public static readonly string SINGLE_LINE = Environment.NewLine;

    /// <summary>
    /// Two newlines in a row, which leave a blank line between blocks.
    /// </summary>
    public static readonly string DOUBLE_LINE = SINGLE_LINE + SINGLE_LINE;

    /// <summary>A logged error: the text in <c>{0}</c> between two rules.</summary>
    public static readonly string ERROR_LOG_TEMPLATE =
        new string('=', 80) + SINGLE_LINE + "{0}" + SINGLE_LINE + new string('=', 80) + SINGLE_LINE;
}
