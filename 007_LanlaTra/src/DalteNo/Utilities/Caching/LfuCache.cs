using System;
using System.Collections.Generic;

namespace DalteNo.Utilities.Caching;

/// <inheritdoc cref="ICache{TKey,TValue}" />
public class LfuCache<TKey, TValue> : ICache<TKey, TValue>
{
	/// <summary>
	///     Initializes a new instance of the <see
	///     cref="LfuCache{TKey,TValue}" /> class.
	/// </summary>
	public LfuCache()
		: this(int.MaxValue)
	{

	}

	/// <summary>
	///     Initializes a new instance of the <see
	///     cref="LfuCache{TKey,TValue}" /> class.
	/// </summary>
	/// <param name="upperCapacity">
	///     The upper capacity this cache is allowed to grow before evictions
	///     occur.
	/// </param>
	public LfuCache(int upperCapacity)
		: this(upperCapacity, upperCapacity)
	{

	}

	/// <summary>
	///     Initializes a new instance of the <see
	///     cref="LfuCache{TKey,TValue}" />
	///     class.
	/// </summary>
	/// <param name="lowerCapacity">
	///     The lower capacity this cache is allowed to reach before ceasing to
	///     evict items.
	/// </param>
	/// <param name="upperCapacity">
	///     The upper capacity this cache is allowed to grow before evictions
	///     occur.
	/// </param>
	public LfuCache(int lowerCapacity, int upperCapacity)
	{
		_lowerCapacity = lowerCapacity;
		_upperCapacity = upperCapacity;
	}

	private readonly int _lowerCapacity;
	private readonly int _upperCapacity;
	/// <inheritdoc cref="ICache{TKey,TValue}.Count" />
	public int Count => _itemNodeLookup.Count;

	private readonly Dictionary<TKey, LinkedListNode<Item>> _itemNodeLookup = new();
	private readonly LinkedList<FrequencyBucket> _frequencyBuckets = new();

	/// <inheritdoc cref="ICache{TKey,TValue}.DistinctFrequencyCount" />
	public int DistinctFrequencyCount => _frequencyBuckets.Count;

	/// <inheritdoc cref="ICache{TKey,TValue}.Add"/>
	public void Add(TKey key, TValue value)
	{
		if (_itemNodeLookup.ContainsKey(key))
		{
			throw new ArgumentException("Item already exists for key.", nameof(key));
		}

		// Adding past the upper limit evicts down to the lower limit, not by one. With lower 8 and
		// upper 10, adding an 11th item evicts to 8 and then adds, leaving 9.
		if (_itemNodeLookup.Count + 1 > _upperCapacity)
		{
			do
			{
				Evict();
			}
			while (_itemNodeLookup.Count > _lowerCapacity);
		}

		// Buckets are kept in ascending frequency order, so a frequency-0 bucket can only be
		// first. Reuse it if it exists; otherwise put a new one at the front.
		if (_frequencyBuckets.Count == 0 || _frequencyBuckets.First.Value.Frequency != 0)
		{
			_frequencyBuckets.AddFirst(new FrequencyBucket(0));
		}

		var frequencyBucketNode = _frequencyBuckets.First;
		// New items go at the tail, so within a bucket items run from oldest to newest.
		var itemNode = frequencyBucketNode.Value.AddLast(new Item(frequencyBucketNode, key, value));
		_itemNodeLookup.Add(key, itemNode);
	}

	/// <inheritdoc cref="ICache{TKey,TValue}.Remove" />
	public TValue Remove(TKey key)
	{
		// The dictionary indexer throws KeyNotFoundException for a missing key, so callers must
		// check Contains first.
		var itemNode = _itemNodeLookup[key];

		var (frequencyBucketNode, _, value) = itemNode.Value;
		var frequencyBucket = frequencyBucketNode.Value;

		itemNode.List!.Remove(itemNode);
		// Remove a bucket once it is empty, so the first bucket always holds at least one item for
		// Evict.
		GcBucket(frequencyBucket);
		_itemNodeLookup.Remove(key);

		return value;
	}

	/// <inheritdoc cref="ICache{TKey,TValue}.Get" />
	public TValue Get(TKey key)
	{
		if (!_itemNodeLookup.ContainsKey(key))
		{
			throw new ArgumentException("Item does not exist for key.", nameof(key));
		}

		var itemNode = _itemNodeLookup[key];

		// Remove from current frequency bucket in O(1).
		itemNode.List!.Remove(itemNode);
		// The key is removed here and added back below with its new node, because Item is
		// immutable and has to be recreated with the new bucket node.
		_itemNodeLookup.Remove(key);

		var currentFrequencyBucketNode = itemNode.Value.FrequencyBucketNode;
		var currentFrequencyBucket = currentFrequencyBucketNode.Value;
		var newFrequency = currentFrequencyBucket.Frequency + 1;
		var item = itemNode.Value;

		LinkedListNode<Item> newItemNode;

		// Move to the next frequency bucket only if:
		// 1. This is not the max frequency bucket.
		// 2. Next bucket has a frequency that equals incremented value.
		if (currentFrequencyBucketNode.Next == null || currentFrequencyBucketNode.Next.Value.Frequency != newFrequency)
		{
			// The new bucket goes right after the current one, so buckets stay in ascending order.
			// For example, buckets 0 and 3 with an item read at 0 give 0, 1, 3.
			var frequencyBucketNode = _frequencyBuckets.AddAfter(currentFrequencyBucketNode, new FrequencyBucket(newFrequency));
			item = item with { FrequencyBucketNode = frequencyBucketNode };
			newItemNode = frequencyBucketNode.Value.AddLast(item);
			_itemNodeLookup.Add(key, newItemNode);
		}
		else
		{
			var nextFrequencyBucketNode = currentFrequencyBucketNode.Next;
			item = item with { FrequencyBucketNode = nextFrequencyBucketNode };
			newItemNode = nextFrequencyBucketNode.Value.AddLast(item);
			_itemNodeLookup.Add(key, newItemNode);
		}

		// This runs only after the insert, because AddAfter needs the current bucket node to still
		// be in the list.
		GcBucket(currentFrequencyBucket);

		return item.Value;
	}

	/// <inheritdoc cref="ICache{TKey,TValue}.Contains" />
	public bool Contains(TKey key) => _itemNodeLookup.ContainsKey(key);

	/// <inheritdoc cref="ICache{TKey,TValue}.Evict" />
	public void Evict()
	{
		var count = Count;

		if (count > 0)
		{
			// The first bucket has the lowest frequency, and its head item is the oldest, so ties
			// are broken by insertion order.
			var item = _frequencyBuckets.First.Value.First.Value;
			Remove(item.Key);
		}
	}

	/// <inheritdoc cref="ICache{TKey,TValue}.GetKeyFrequency" />
	public int GetKeyFrequency(TKey key)
	{
		if (!_itemNodeLookup.ContainsKey(key))
		{
			throw new ArgumentException("Item does not exist for key.", nameof(key));
		}

		return _itemNodeLookup[key].Value.FrequencyBucketNode.Value.Frequency;
	}

	/// <inheritdoc cref="ICache{TKey,TValue}.GetAllKeyFrequencies" />
	public IEnumerable<(TKey Item, int Frequency)> GetAllKeyFrequencies()
	{
		foreach (var key in _itemNodeLookup.Keys)
		{
			// This is lazy, so changing the cache while enumerating throws
			// InvalidOperationException.
			yield return (key, GetKeyFrequency(key));
		}
	}

	/// <inheritdoc cref="ICache{TKey,TValue}.GetKeys" />
	public IEnumerable<TKey> GetKeys()
	{
		// This returns a live view of the keys, not a copy.
		return _itemNodeLookup.Keys;
	}

	private void GcBucket(FrequencyBucket frequencyBucket)
	{
		if (frequencyBucket.Count == 0)
		{
			_frequencyBuckets.Remove(frequencyBucket);
		}
	}

	private class FrequencyBucket : LinkedList<Item>
	{
		public FrequencyBucket(int frequency)
		{
			Frequency = frequency;
		}

		public int Frequency { get; }
	}

	/// <summary>
	/// Each item stores its bucket node, so frequency lookup and bucket moves are O(1).
	/// </summary>
	private record Item(LinkedListNode<FrequencyBucket> FrequencyBucketNode, TKey Key, TValue Value);
}
