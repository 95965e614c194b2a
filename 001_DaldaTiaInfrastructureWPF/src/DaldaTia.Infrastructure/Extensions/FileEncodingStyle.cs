using System.Text;

namespace DaldaTia.Infrastructure.Extensions;

public static class FileEncodingStyle
{
    /// <summary>UTF-8 without a byte-order mark.</summary>
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Reads the file as text. <paramref name="encoding"/> is used where the file has no
    /// byte-order mark; where it has one, <paramref name="encoding"/> is set to the encoding
    /// that mark shows, so the text can be written back the way it came.
    /// </summary>
    public static string ReadAllText(string path, ref Encoding encoding)
    {
        using var reader = new StreamReader(path, encoding, detectEncodingFromByteOrderMarks: true);
        var text = reader.ReadToEnd();
        encoding = reader.CurrentEncoding;
        return text;
    }
}
