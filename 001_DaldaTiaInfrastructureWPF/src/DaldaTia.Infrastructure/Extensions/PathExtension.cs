namespace DaldaTia.Infrastructure.Extensions;

public static class PathExtension
{
    /// <summary>Whether two paths name the same file once made full (case-insensitive on Windows).</summary>
    public static bool PathEquals(string first, string second) =>
        string.Equals(
            Path.GetFullPath(first),
            Path.GetFullPath(second),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
