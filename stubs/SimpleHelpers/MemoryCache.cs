// Stand-in for SimpleHelpers.MemoryCache, which no registry here serves: only the members this
// program calls, written from its calls.
using System;
using System.Collections.Concurrent;

namespace SimpleHelpers
{
    /// <summary>
    /// Values of type T cached by key.
    /// </summary>
    public static class MemoryCache<T>
    {
        private static readonly ConcurrentDictionary<string, T> items = new ConcurrentDictionary<string, T>();

        public static TimeSpan Expiration { get; set; }

        public static TimeSpan MaintenanceStep { get; set; }

        public static void Remove(string key)
        {
            T value;
            items.TryRemove(key, out value);
        }
    }
}
