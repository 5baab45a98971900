using System.Collections;

namespace DalroMex.Feather;

/// <summary>
/// Used to combine multiple dictionaries into one dictionary-like collection.
/// Used exclusively for looking up assets across Prefabs.
/// </summary>
public class NestedAssetDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue> where TKey : notnull
{
	/// <summary>
	/// Only Add increments this. The setter, Remove and ClearTopLevel leave it unchanged.
	/// </summary>
	int version;

	// Backing
	readonly Dictionary<TKey, TValue> backing;
	/// <summary>
	/// Called on every lookup, so the current set of children is used each time.
	/// </summary>
	readonly Func<IEnumerable<NestedAssetDictionary<TKey, TValue>>> childSelector;

	public IReadOnlyCollection<TValue> TopLevelValues => backing.Values;
	public IReadOnlyCollection<TKey> TopLevelKeys => backing.Keys;

	// For interface IDictionary<TKey, TValue> to return ICollection<T> - must be mutable, will be returning new
	ICollection<TKey>? keys;
	ICollection<TValue>? values;

	/// <summary>
	/// Key sets are concatenated without de-duplication, so a key in both this level and a child
	/// appears twice.
	/// </summary>
	public IEnumerable<TKey> Keys => backing.Keys.Concat(childSelector().SelectMany(x => x.Keys));
	public IEnumerable<TValue> Values => backing.Values.Concat(childSelector().SelectMany(x => x.Values));

	// IReadOnlyCollection<> Count is only expressed for interface inheritance. Don't use it.
	public int Count => backing.Count + childSelector().Sum(x => x.Count);

	// IsReadOnly for IDictionary and ICollection interfaces.
	public bool IsReadOnly => false;

	public TValue this[TKey key] {
		get {
			if (TryGetValue(key, out var value))
			{
				return value;
			}

			throw new KeyNotFoundException();
		}
		// Writes only to this level. A child value under the same key is shadowed, not replaced.
		set { // Should this always set on this Dictionary? Or the first found match in bases?
			backing[key] = value;
		}
	}


	public NestedAssetDictionary(int capacity, Func<IEnumerable<NestedAssetDictionary<TKey, TValue>>> childSelector)
	{
		this.childSelector = childSelector ?? throw new ArgumentNullException(nameof(childSelector));
		backing = new Dictionary<TKey, TValue>(capacity);
		version = 0;
	}

	public void Add(TKey key, TValue value)
	{
		backing[key] = value;
		++version;
	}

	public bool Remove(TKey key)
	{
		// Removes from this level only, so a child's value under the same key becomes visible
		// again.
		return backing.Remove(key);
	}

	/// <summary>
	/// Always throws, so the interface's Clear can never empty this or nested dictionaries. Use
	/// ClearTopLevel.
	/// </summary>
	public void Clear()
	{
		// THIS IS TOTAL NONSENSE
		// It's never true that the prefab was removed, but it is..
		// But it should never clear the global, builtin dictionary..
		// But resetting it will break restoring an empty project? Project does a lot of loading order-based reference finding..?
		// Not sure, maybe it's because it doesn't restore all the prefabs in parallel.
		throw new InvalidOperationException();
	}

	public void ClearTopLevel()
	{
		// For immutable Prefabs
		backing.Clear();
	}




	public bool TryGetValue(TKey key, out TValue value)
	{
		// This level wins. Children are searched depth-first in selector order.
		if (backing.TryGetValue(key, out value!))
		{
			return true;
		}

		foreach (var child in childSelector())
		{
			if (child.TryGetValue(key, out value))
			{
				return true;
			}
		}

		return false;
	}

	public bool TryGetTopLevelValue(TKey key, out TValue value)
	{
		return backing.TryGetValue(key, out value!);
	}

	public bool ContainsKey(TKey key)
	{
		if (backing.ContainsKey(key))
		{
			return true;
		}

		foreach (var child in childSelector())
		{
			if (child.ContainsKey(key))
			{
				return true;
			}
		}

		return false;
	}

	public bool ContainsTopLevelKey(TKey key)
	{
		return backing.ContainsKey(key);
	}




	public override int GetHashCode()
	{
		// Example: 2 entries at version 3 gives (2*157609) ^ 3 = 315218 ^ 3 = 315217.
		return (backing.Count * 397 * 397) ^ version;
	}

	public void Add(KeyValuePair<TKey, TValue> item)
	{
		Add(item.Key, item.Value);
	}

	public bool Remove(KeyValuePair<TKey, TValue> item)
	{
		return ((ICollection<KeyValuePair<TKey, TValue>>)backing).Remove(item);
	}

	public bool Contains(KeyValuePair<TKey, TValue> item)
	{
		// Only this level is checked, unlike ContainsKey.
		return backing.Contains(item);
	}

	public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
	{
		throw new NotSupportedException();
	}

	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
	{
		var iterators = new List<IEnumerator<KeyValuePair<TKey, TValue>>>()
		{
			backing.GetEnumerator()
		};
		// The Select is materialised here, so the children are fixed when enumeration starts.
		iterators.AddRange(childSelector().Select(x => x.GetEnumerator()));
		return new EnumeratorEnumerator(iterators);
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary>
	/// Returns a new list each call. Editing it never changes the dictionary.
	/// </summary>
	ICollection<TValue> IDictionary<TKey, TValue>.Values => Values.ToList();
	ICollection<TKey> IDictionary<TKey, TValue>.Keys => Keys.ToList();

	sealed class EnumeratorEnumerator : IEnumerator<KeyValuePair<TKey, TValue>>
	{
		int index;
		readonly List<IEnumerator<KeyValuePair<TKey, TValue>>> backing;

		public KeyValuePair<TKey, TValue> Current => backing[index].Current;
		object IEnumerator.Current => Current;

		public EnumeratorEnumerator(List<IEnumerator<KeyValuePair<TKey, TValue>>> backing)
		{
			this.backing = backing;
			this.index = 0;
		}

		/// <summary>
		/// Exhausted enumerators are skipped, so empty levels yield nothing. Once every level is
		/// done, index equals Count and Current throws.
		/// </summary>
		public bool MoveNext()
		{
			while (index < backing.Count)
			{
				if (backing[index].MoveNext())
				{
					return true;
				}
				index++;
			}
			return false;
		}

		public void Reset()
		{
			for (int i = 0; i < backing.Count; i++)
			{
				backing[i].Reset();
			}
			index = 0;
		}

		public void Dispose()
		{
			for (int i = 0 ; i < backing.Count;i++)
			{
				backing[i].Dispose();
			}
		}
	}
}
