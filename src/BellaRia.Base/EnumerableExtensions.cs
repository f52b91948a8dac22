/*
 * Lazily filters a sequence down to items absent from a hash set, keeping duplicates and order;
 * for example [1,2,2,3] against {2} yields 1, 3.
 */
namespace BellaRia.Base;

public static class EnumerableExtensions
{
    /// <summary>
    /// Nothing runs until enumeration, so items added to second before then are also skipped.
    /// </summary>
    public static IEnumerable<TSource> NotInHashSet<TSource>(this IEnumerable<TSource> first, HashSet<TSource> second)
    {
        return NotInHashSetIterator(first, second);
    }

    private static IEnumerable<TSource> NotInHashSetIterator<TSource>(IEnumerable<TSource> first, HashSet<TSource> second)
    {
        foreach (var item in first)
        {
            if (second.Contains(item))
            {
                continue;
            }

            yield return item;
        }
    }
}
