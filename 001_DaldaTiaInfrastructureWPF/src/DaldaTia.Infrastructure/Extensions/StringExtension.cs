namespace DaldaTia.Infrastructure.Extensions;

public static class StringExtension
{
    /// <summary>Splits text into lines on <c>\r\n</c>, <c>\n</c> and <c>\r</c> alike.</summary>
    public static string[] SplitLines(this string text) => text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
}
