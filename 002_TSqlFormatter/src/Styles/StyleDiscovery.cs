using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DaldaTia.Utilities.TSqlFormatter.Styles;

/// <summary>
/// Discovers all formatting styles implementing IDiscoverableStyle via reflection.
/// </summary>
public static class StyleDiscovery
{
    /// <summary>
    /// Returns all discovered formatting styles, ordered by Order property.
    /// </summary>
    public static IReadOnlyList<IDiscoverableStyle> DiscoverStyles()
    {
        // Every concrete type in this assembly implementing IDiscoverableStyle is created through
        // its parameterless constructor, so each needs one. OrderBy is stable, so styles sharing
        // an Order keep their type-listing order.
        return Assembly.GetExecutingAssembly()
               .GetTypes()
               .Where(t => t is { IsAbstract: false, IsInterface: false }
                           && typeof(IDiscoverableStyle).IsAssignableFrom(t))
               .Select(t => (IDiscoverableStyle)Activator.CreateInstance(t)!)
               .OrderBy(s => s.Order)
               .ToList();
    }
}
