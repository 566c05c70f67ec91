namespace EvteZo.Bll;

/// <summary>One category bucket in the display order.</summary>
public sealed class CategoryGroup<T>
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public int SortOrder { get; set; }
    public IList<T> Items { get; set; } = new List<T>();
}

/// <summary>
/// Groups items by their category, sorted by category display order then name.
/// </summary>
public static class CategoryGrouping
{
    /// <summary>
    /// The category and its name come from the first item of each group, so items sharing an id are
    /// assumed to share one category. Groups with equal SortOrder fall back to ordering by name.
    /// </summary>
    public static IList<CategoryGroup<T>> ByCategory<T>(
        IEnumerable<T> items, Func<T, Guid> categoryId,
        Func<T, EvteZo.Dal.Entities.Category?> category)
        => items.GroupBy(categoryId)
            .Select(g =>
            {
                var first = g.First();
                var cat = category(first);
                // A missing category gives the name "—" and SortOrder 0, which sorts it among
                // order-0 categories.
                return new CategoryGroup<T>
                {
                    Id = g.Key,
                    Name = cat?.Name ?? "—",
                    SortOrder = cat?.SortOrder ?? 0,
                    Items = g.ToList(),
                };
            })
            .OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
            .ToList();
}
