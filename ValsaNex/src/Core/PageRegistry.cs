/*
 * Finds page and startup classes in the running assembly by reflection. Discover wraps every class
 * carrying PageAttribute that is both a FrameworkElement and an IPage into a PageInfo, without
 * creating it, and orders the list by group and then by order. Startups creates every concrete
 * IStartup type through its parameterless constructor and sorts them by Order.
 */
namespace ValsaNex.Core;

using System.Reflection;

/// <summary>[Page] + IPage – Attribut-Verfahren; Sortierung: erst Gruppe, dann order.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PageAttribute(string key, string title, string glyph, int order) : Attribute {
    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Glyph { get; } = glyph;
    public int Order { get; } = order;
    public string Group { get; set; } = "";
    public string Parent { get; set; } = "";
}

public sealed class PageInfo {
    public PageAttribute Attr = null!;
    public Type Type = null!;
    /// <summary>
    /// Discover leaves this null; Page is null as long as no instance is set.
    /// </summary>
    public System.Windows.FrameworkElement? Instance; // lazy

    public IPage? Page => Instance as IPage;
}

public static class PageRegistry {
    /// <summary>Alle [Page]-Klassen der Assembly, nach Gruppe (kleinste order der Gruppe) + order sortiert.</summary>
    public static List<PageInfo> Discover() {
        // Types without the attribute get a null Attr despite the "!" and are dropped by the Where
        // filter.
        var infos = Assembly.GetExecutingAssembly().GetTypes()
            .Select(t => new PageInfo { Type = t, Attr = t.GetCustomAttribute<PageAttribute>()! })
            .Where(p => p.Attr != null && typeof(System.Windows.FrameworkElement).IsAssignableFrom(p.Type)
                        && typeof(IPage).IsAssignableFrom(p.Type))
            .ToList();
        // A group ranks by its smallest Order: group A with 10 and 30 and group B with 20 give
        // A10, A30, B20. Groups with the same minimum interleave by Order.
        var groupOrder = infos.GroupBy(p => p.Attr.Group ?? "").ToDictionary(g => g.Key, g => g.Min(p => p.Attr.Order));
        return [.. infos.OrderBy(p => groupOrder[p.Attr.Group ?? ""]).ThenBy(p => p.Attr.Order)];
    }

    /// <summary>IStartup-Klassen der Assembly, nach order sortiert.</summary>
    public static List<IStartup> Startups() =>
        [.. Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => typeof(IStartup).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
            .Select(t => (IStartup)Activator.CreateInstance(t)!).OrderBy(s => s.Order)];
}
