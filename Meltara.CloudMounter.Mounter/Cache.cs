using System;
using System.Collections.Generic;

namespace Meltara.CloudMounter.Mounter
{
	/// <summary>
	/// Values by drive path, each dropped once it is older than the time to live. Paths compare
	/// without case, as Windows compares them. Callers lock it.
	/// </summary>
	sealed class Cache<T> where T : class
	{
		readonly TimeSpan ttl;
		readonly Dictionary<string, (T value, DateTime expires)> items = new Dictionary<string, (T, DateTime)>(StringComparer.OrdinalIgnoreCase);

		public Cache(TimeSpan ttl)
		{
			this.ttl = ttl;
		}

		/// <summary>
		/// Null when the path is not cached or has expired.
		/// </summary>
		public T Get(string key)
		{
			if (items.TryGetValue(key, out var item) && item.expires > DateTime.UtcNow)
				return item.value;
			items.Remove(key);
			return null;
		}

		public T Get(string key, Func<T> factory)
		{
			var value = Get(key);
			if (value == null)
				Update(key, value = factory());
			return value;
		}

		public void Update(string key, T value) => items[key] = (value, DateTime.UtcNow + ttl);

		public void Forget(string key) => items.Remove(key);

		public void Clear() => items.Clear();

		public IEnumerable<string> Keys => items.Keys;
	}

	/// <summary>
	/// One value, got again once it is older than the time to live.
	/// </summary>
	sealed class Cached<T>
	{
		readonly TimeSpan ttl;
		readonly Func<T> factory;
		T value;
		DateTime expires;

		public Cached(TimeSpan ttl, Func<T> factory)
		{
			this.ttl = ttl;
			this.factory = factory;
		}

		public T Get()
		{
			lock (factory)
			{
				if (expires <= DateTime.UtcNow)
				{
					value = factory();
					expires = DateTime.UtcNow + ttl;
				}
				return value;
			}
		}
	}
}
