/*
 * A keyed table of content that remembers where each entry came from. Registering a key again
 * from the same source replaces the entry, which is how a reloaded file updates what it published.
 * A key held by another source is a conflict: it goes to the caller's callback when one is given,
 * and otherwise is handled by the catalog's policy.
 */
using System;
using System.Collections.Generic;

namespace CradleLoader.Content
{
    internal enum ContentConflictPolicy
    {
        /// <summary>A conflict throws InvalidOperationException at once.</summary>
        ThrowImmediately
    }

    internal sealed class ContentCatalog<TKey, TValue>
    {
        private readonly Dictionary<TKey, (TValue Value, string Source)> entries;
        private readonly ContentConflictPolicy policy;

        internal ContentCatalog(IEqualityComparer<TKey> comparer, ContentConflictPolicy policy)
        {
            entries = new Dictionary<TKey, (TValue, string)>(comparer);
            this.policy = policy;
        }

        /// <summary>A copy, so callers may enumerate it while entries change.</summary>
        internal IReadOnlyDictionary<TKey, TValue> Snapshot
        {
            get
            {
                var copy = new Dictionary<TKey, TValue>(entries.Comparer);
                foreach (var pair in entries)
                    copy.Add(pair.Key, pair.Value.Value);
                return copy;
            }
        }

        internal bool TryGet(TKey key, out TValue value)
        {
            bool found = entries.TryGetValue(key, out var entry);
            value = entry.Value;
            return found;
        }

        internal bool Remove(TKey key) => entries.Remove(key);

        /// <summary>
        /// False when another source holds the key and onConflict took the message; the entry is
        /// then left as it was.
        /// </summary>
        internal bool TryRegister(TKey key, TValue value, string source, Action<string> onConflict = null)
        {
            if (entries.TryGetValue(key, out var existing) && existing.Source != source)
            {
                string message = "'" + key + "' from '" + source + "' is already registered by '" + existing.Source + "'.";
                if (onConflict == null && policy == ContentConflictPolicy.ThrowImmediately)
                    throw new InvalidOperationException(message);
                onConflict?.Invoke(message);
                return false;
            }
            entries[key] = (value, source);
            return true;
        }
    }
}
