using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace OfficeIntegrationServer.Uc.Cache
{
    /// <summary>
    /// Thread-safe cache keyed by URI ignoring case, so "A@x" and "a@x" share one entry.
    /// </summary>
    public class OfficeObjectsCache<T>
    {
        private readonly ConcurrentDictionary<string, T> cache =
            new ConcurrentDictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Under contention the factory can run more than once for a key, but only one result is
        /// stored and returned.
        /// </summary>
        public T GetOrAdd(string uri, Func<string, T> valueFactory) => cache.GetOrAdd(uri, valueFactory);

        public bool TryGet(string uri, out T result) => cache.TryGetValue(uri, out result);

        public bool TryAdd(string uri, T value) => cache.TryAdd(uri, value);
    }
}
