using System.Reflection;

namespace DaldaTia.Infrastructure.Extensions;

public static class AssemblyExtension
{
    /// <summary>The assembly's <see cref="AssemblyCompanyAttribute"/> value, or null when it has none.</summary>
    public static string? GetCompany(this Assembly assembly) =>
        assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
}
