namespace DaldaTia.Infrastructure.Extensions;

public static class LineEndingStyle
{
    /// <summary>
    /// The line ending the text uses (the first one found): <c>\r\n</c>, <c>\n</c> or <c>\r</c>;
    /// <see cref="Environment.NewLine"/> when the text has none.
    /// </summary>
    public static string Detect(string text)
    {
        var index = text.IndexOfAny(['\r', '\n']);
        if (index < 0)
        {
            return Environment.NewLine;
        }

        if (text[index] == '\n')
        {
            return "\n";
        }

        return index + 1 < text.Length && text[index + 1] == '\n' ? "\r\n" : "\r";
    }
}
