// Stands in for the maker's library (Elements.Core): collection pooling and collection helpers.
using System.Collections.Concurrent;
using System.Text;

namespace Elements.Core;

/// <summary>
/// Lends empty collections and takes them back for reuse. Return clears the collection and sets
/// the caller's variable to null, so a returned instance cannot be used by mistake.
/// </summary>
public static class Pool
{
	private const int MaxKeptPerType = 64;
	private const int MaxKeptStringBuilderCapacity = 64 * 1024;

	private static class Bin<T> where T : class, new()
	{
		private static readonly ConcurrentQueue<T> items = new();

		public static T Borrow() => items.TryDequeue(out var item) ? item : new T();

		public static void Return(T item)
		{
			if (items.Count < MaxKeptPerType)
				items.Enqueue(item);
		}
	}

	public static List<T> BorrowList<T>() => Bin<List<T>>.Borrow();

	public static HashSet<T> BorrowHashSet<T>() => Bin<HashSet<T>>.Borrow();

	public static StringBuilder BorrowStringBuilder() => Bin<StringBuilder>.Borrow();

	public static void Return<T>(ref List<T> list)
	{
		if (list != null)
		{
			list.Clear();
			Bin<List<T>>.Return(list);
		}
		list = null!;
	}

	public static void Return<T>(ref HashSet<T> set)
	{
		if (set != null)
		{
			set.Clear();
			Bin<HashSet<T>>.Return(set);
		}
		set = null!;
	}

	public static void Return(ref StringBuilder sb)
	{
		if (sb != null && sb.Capacity <= MaxKeptStringBuilderCapacity)
		{
			sb.Clear();
			Bin<StringBuilder>.Return(sb);
		}
		sb = null!;
	}
}

/// <summary>
/// Keeps a list of values per key. A key disappears when its last value is removed.
/// </summary>
public class DictionaryList<K, V> where K : notnull
{
	private readonly Dictionary<K, List<V>> lists = new();

	public void Add(K key, V value)
	{
		if (!lists.TryGetValue(key, out var list))
		{
			list = new List<V>();
			lists.Add(key, list);
		}
		list.Add(value);
	}

	public bool Remove(K key, V value)
	{
		if (key is null || !lists.TryGetValue(key, out var list) || !list.Remove(value))
			return false;
		if (list.Count == 0)
			lists.Remove(key);
		return true;
	}

	/// <summary>The values of the key, or null when the key has none.</summary>
	public List<V>? TryGetList(K key) => key is not null && lists.TryGetValue(key, out var list) ? list : null;
}

public static class CollectionsHelper
{
	/// <summary>True when both sets hold the same elements (or both are null).</summary>
	public static bool IsSame<T>(this HashSet<T>? a, HashSet<T>? b)
	{
		if (a is null || b is null)
			return a is null && b is null;
		return a.Count == b.Count && a.SetEquals(b);
	}

	/// <summary>Index of the first element matching the predicate, or -1.</summary>
	public static int FindIndex<T>(this T[] array, Predicate<T> match) => Array.FindIndex(array, match);

	/// <summary>Removes the first element of the list and returns it.</summary>
	public static T TakeFirst<T>(this List<T> list)
	{
		if (list.Count == 0)
			throw new InvalidOperationException("The list is empty.");
		T first = list[0];
		list.RemoveAt(0);
		return first;
	}
}
