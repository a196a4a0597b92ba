namespace Utils;

/// <summary>
/// Small collection and number helpers used across the plug-in.
/// </summary>
public static class Common
{
    public static bool None<T>(this IEnumerable<T> source) => !source.Any();

    /// <summary>
    /// The items at the given indexes, in the order of the indexes.
    /// </summary>
    public static IEnumerable<T> SelectByIndexes<T>(this IList<T> source, IEnumerable<int> indexes) =>
        indexes.Select(index => source[index]);

    public static IEnumerable<T> TakeAllButLast<T>(this IEnumerable<T> source)
    {
        List<T> items = source.ToList();
        return items.Take(items.Count - 1);
    }

    public static IEnumerable<T> ConcatenateLists<T>(this IEnumerable<IEnumerable<T>> lists) =>
        lists.SelectMany(list => list);

    public static int ToRoundedInt(this double value) => (int)Math.Round(value);

    /// <summary>
    /// True when the two values differ by no more than the tolerance.
    /// </summary>
    public static bool EqualDoubles(this double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;
}
