/*
 * Serves string values from an in-memory cache and refreshes them in the background without ever
 * blocking the caller. Get returns whatever is stored for a key right now, and if nothing is
 * stored or the entry is too old it starts a load through the loader delegate; the result lands in
 * the cache later. The entries and pending collections are shared with those background loads and
 * are only touched while holding syncRoot. The pending set allows only one load per key at a time.
 * Failed or empty loads leave a stale marker so the key is retried sooner than a normal expiry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Addin
{
    internal class AsyncCache
    {
        public static readonly TimeSpan ExpiryInterval = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);
        private readonly Func<string, bool> isCacheable;
        private readonly Func<string, Task<string>> loader;
        /// <summary>
        /// All age checks and timestamps use this delegate rather than the system clock.
        /// </summary>
        private readonly Func<DateTime> clock;
        private readonly Action<string, Exception> onError;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "Abc" and "ABC" share one entry.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> entries = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys with a load in flight; this must use the same comparer as entries.
        /// </summary>
        private readonly HashSet<string> pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public AsyncCache(Func<string, bool> isCacheable, Func<string, Task<string>> loader, Func<DateTime> clock, Action<string, Exception> onError)
        {
            this.isCacheable = isCacheable;
            this.loader = loader;
            this.clock = clock;
            this.onError = onError;
        }

        public string Get(string key)
        {
            // A null or empty key returns null without calling the predicate or starting a load.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            bool cacheable;
            // A predicate that throws is treated as "not cacheable" instead of failing Get.
            try
            {
                cacheable = isCacheable(key);
            }
            catch (Exception)
            {
                cacheable = false;
            }

            lock (syncRoot)
            {
                if (!cacheable)
                {
                    // Dropping the entry means the key starts empty if it later becomes cacheable
                    // again.
                    entries.Remove(key);
                    return null;
                }

                entries.TryGetValue(key, out CacheEntry entry);
                // For example, a good entry loaded at 10:00 reloads on the first Get at or after
                // 10:15, while a stale one marked at 10:00 retries from 10:01. pending.Add returns
                // false if a load is already running, so no duplicate is started.
                if ((entry == null || clock() - entry.LoadedAt >= (entry.IsStale ? RetryInterval : ExpiryInterval)) && pending.Add(key))
                {
                    StartLoad(key);
                }

                // The old value is returned even while a reload runs; a stale marker with no
                // earlier value yields null.
                return entry == null ? null : entry.Value;
            }
        }

        /// <summary>
        /// Callers must hold syncRoot. Any existing Value is kept, so the last good value is still
        /// served until a load succeeds.
        /// </summary>
        private void MarkStale(string key)
        {
            if (!entries.TryGetValue(key, out CacheEntry entry))
            {
                entry = new CacheEntry();
                entries[key] = entry;
            }

            entry.IsStale = true;
            entry.LoadedAt = clock();
        }

        private void StartLoad(string key)
        {
            Task.Run(async () =>
            {
                try
                {
                    string value = await loader(key).ConfigureAwait(continueOnCapturedContext: false);
                    lock (syncRoot)
                    {
                        // A null or empty result counts as a failure, not as a value.
                        if (!string.IsNullOrEmpty(value))
                        {
                            // A fresh entry also clears any stale flag.
                            entries[key] = new CacheEntry
                            {
                                Value = value,
                                LoadedAt = clock()
                            };
                        }
                        else
                        {
                            MarkStale(key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    lock (syncRoot)
                    {
                        MarkStale(key);
                    }

                    try
                    {
                        // The error callback runs outside the lock, and anything it throws is
                        // swallowed so the finally block still runs.
                        onError(key, ex);
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    lock (syncRoot)
                    {
                        // Clearing pending lets the next expiry or retry start a new load.
                        pending.Remove(key);
                    }
                }
            });
        }

        private class CacheEntry
        {
            public string Value;
            public DateTime LoadedAt;
            public bool IsStale;
        }
    }
}
