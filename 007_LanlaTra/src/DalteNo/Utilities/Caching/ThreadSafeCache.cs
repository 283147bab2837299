/*
 * Wraps an ICache so that calls from many threads run one at a time under a single SpinLock. Each
 * method enters the lock inside try and exits in finally only if lockTaken was set, so an
 * exception from the wrapped cache still releases it. A Contains check and the Add, Get or Remove
 * after it share one hold, so no other thread can change the key in between. Reads lock too, since
 * Get on a cache such as LfuCache moves the entry to another frequency bucket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace DalteNo.Utilities.Caching;

public class ThreadSafeCache<TKey, TValue>
{
	private readonly ICache<TKey, TValue> _cache;
	/// <summary>
	/// SpinLock is a mutable struct, so this field must not be readonly, or Enter and Exit would
	/// act on copies.
	/// </summary>
	private SpinLock _lock = new();

	public ThreadSafeCache(ICache<TKey, TValue> cache)
	{
		_cache = cache;
	}

	public IReadOnlyCollection<TKey> GetKeys()
	{
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);

			// The keys are copied into a list so callers can enumerate them after the lock is
			// released.
			return _cache.GetKeys().ToList();
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

	public bool TryAdd(TKey key, TValue item)
	{
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);

			// Checked first because LfuCache.Add throws on a duplicate key.
			if (_cache.Contains(key))
			{
				return false;
			}

			_cache.Add(key, item);

			return true;
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

	public TValue GetOrAdd(TKey key, TValue item)
	{
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);

			if (_cache.Contains(key))
			{
				return _cache.Get(key);
			}
			else
			{
				_cache.Add(key, item);

				return item;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

	public TValue GetOrAdd(TKey key, Func<TKey, TValue> itemFactory)
	{
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);

			if (_cache.Contains(key))
			{
				return _cache.Get(key);
			}
			else
			{
				// The factory runs while the lock is held, so other threads spin until it returns.
				TValue value = itemFactory(key);

				_cache.Add(key, value);

				return value;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

	public bool TryRemove(TKey key, [NotNullWhen(true)] out TValue? value)
	{
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);

			if (_cache.Contains(key))
			{
				value = _cache.Remove(key);

				return true;
			}
			else
			{
				value = default;

				return false;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

	public bool TryGet(TKey key, [NotNullWhen(true)] out TValue? value)
	{
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);

			if (_cache.Contains(key))
			{
				value = _cache.Get(key);

				return true;
			}
			else
			{
				value = default;

				return false;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

	public bool Contains(TKey key)
	{
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);

			return _cache.Contains(key);
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}
}
