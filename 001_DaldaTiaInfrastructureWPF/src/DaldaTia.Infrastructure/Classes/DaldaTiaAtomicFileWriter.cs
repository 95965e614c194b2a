using System.Text;

namespace DaldaTia.Infrastructure.Classes;

public static class DaldaTiaAtomicFileWriter
{
    /// <summary>
    /// Writes the text to a temporary file beside the target, then moves it over the target,
    /// so a failed write never leaves a half-written file behind.
    /// </summary>
    public static void WriteAllText(string path, string text, Encoding encoding)
    {
        var fullPath = Path.GetFullPath(path);
        var tempPath = Path.Combine(Path.GetDirectoryName(fullPath)!, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            File.WriteAllText(tempPath, text, encoding);
            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            File.Delete(tempPath);
        }
    }
}
