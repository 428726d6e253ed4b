/*
 * Caches metadata snapshots per editor tab and groups tabs into retained contexts, keyed either by
 * a private per-tab key or by a MetadataCacheKey built from a connection. Tabs in one context
 * share a single snapshot and expiry, and each tab's entry in snapshots is that snapshot restamped
 * with the tab's own context stamp. Publishing replaces a context's snapshot, refreshes its access
 * order and evicts least recently published contexts beyond maximumContexts. Reads check expiry
 * lazily and drop a whole expired context. All state is guarded by gate, and the private helpers
 * assume the caller already holds it.
 */
using System;
using System.Collections.Generic;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata.Caching;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataSnapshotStore : IMetadataSnapshotSource
    {
        private readonly object gate = new object();
        /// <summary>
        /// Bound on contexts, not tabs; a context shared by many tabs counts once.
        /// </summary>
        private readonly int maximumContexts;
        private readonly IMetadataCacheClock clock;
        /// <summary>
        /// Maps a tab id to its stored snapshot. Every tab listed in a context's Tabs has an entry
        /// here, which the restamping loop in PublishCore relies on.
        /// </summary>
        private readonly Dictionary<string, StoredSnapshot> snapshots =
            new Dictionary<string, StoredSnapshot>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a retention key to its context; keys are compared by their own Equals and
        /// GetHashCode, which TabRetentionKey defines by ordinal tab id.
        /// </summary>
        private readonly Dictionary<object, RetainedContext> contexts =
            new Dictionary<object, RetainedContext>();
        /// <summary>
        /// Counter stamped on a context by Touch; a higher value means more recently published.
        /// </summary>
        private long accessSequence;

        public MetadataSnapshotStore()
            : this(MetadataCacheProfile.Default.MaximumContexts)
        {
        }

        public MetadataSnapshotStore(
            int maximumContexts,
            IMetadataCacheClock clock = null)
        {
            if (maximumContexts <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumContexts));
            }

            this.maximumContexts = maximumContexts;
            this.clock = clock ?? SystemMetadataCacheClock.Instance;
        }

        public int Count
        {
            get { lock (gate) { return snapshots.Count; } }
        }

        public int RetainedContextCount
        {
            get { lock (gate) { return contexts.Count; } }
        }

        public int RetainedItemCount
        {
            // Counts each context's shared snapshot once, however many tabs point at it; checked
            // makes a total past int.MaxValue throw OverflowException instead of wrapping.
            get
            {
                lock (gate)
                {
                    var count = 0;

                    foreach (var context in contexts.Values)
                    {
                        count = checked(count + GetSnapshotItemCount(context.Snapshot));
                    }

                    return count;
                }
            }
        }

        public void Publish(MetadataSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // Tab-scoped: the retention key wraps the tab id, so this snapshot never shares a
            // context with another tab. The time-to-live comes from MetadataCacheProfile.Default
            // whatever bound the store was built with.
            PublishCore(
                snapshot,
                new TabRetentionKey(snapshot.ContextStamp.TabId),
                clock.UtcNow.Add(MetadataCacheProfile.Default.TimeToLive));
        }

        public void Publish(MetadataSnapshot snapshot, ConnectionContextInfo connection)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // Connection-scoped: tabs whose connections give equal MetadataCacheKey values share
            // one context and one snapshot.
            PublishCore(
                snapshot,
                MetadataCacheKey.From(connection),
                clock.UtcNow.Add(MetadataCacheProfile.Default.TimeToLive));
        }

        /// <summary>
        /// Takes an explicit expiry. A time at or before the clock's current time makes the next
        /// TryGet or TryGetCompatible for these tabs drop the context.
        /// </summary>
        internal void Publish(
            MetadataSnapshot snapshot,
            ConnectionContextInfo connection,
            DateTimeOffset expiresAt)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            PublishCore(snapshot, MetadataCacheKey.From(connection), expiresAt);
        }

        private void PublishCore(
            MetadataSnapshot snapshot,
            object retentionKey,
            DateTimeOffset expiresAt)
        {
            lock (gate)
            {
                var tabId = snapshot.ContextStamp.TabId;

                // A tab moving to another retention key is detached first, which drops its old
                // context if it was the last tab there; republishing under the same key skips
                // this.
                if (snapshots.TryGetValue(tabId, out var existing)
                    && !object.Equals(existing.Context.Key, retentionKey))
                {
                    DetachTab(tabId);
                }

                if (!contexts.TryGetValue(retentionKey, out var context))
                {
                    context = new RetainedContext(retentionKey);
                    contexts.Add(retentionKey, context);
                }

                context.Tabs.Add(tabId);
                // The newest publish wins for the whole context: its snapshot and expiry replace
                // those set by any earlier tab.
                context.Snapshot = snapshot;
                context.ExpiresAt = expiresAt;
                Touch(context);

                // Rewrites every tab in the context, not just the publisher, so a sharing tab sees
                // the new catalog under its own earlier stamp. Example: tabs A and B share a key
                // and A publishes version 7; B's entry becomes version 7 restamped with B's stored
                // stamp, so TryGet with B's stamp still matches.
                foreach (var tab in context.Tabs)
                {
                    var stored = tab == tabId
                        ? snapshot
                        : snapshot.ForContext(snapshots[tab].Snapshot.ContextStamp);
                    snapshots[tab] = new StoredSnapshot(context, stored);
                }

                // Runs after the tab is stored so eviction sees the new context, and passes it in
                // so the context just published is never the one evicted.
                EnforceContextBound(context);
            }
        }

        public bool TryGet(EditorContextStamp contextStamp, out MetadataSnapshot snapshot)
        {
            if (contextStamp == null)
            {
                snapshot = null;
                return false;
            }

            lock (gate)
            {
                // Exact match: the stored stamp must equal the caller's whole stamp, not only its
                // tab id.
                if (!snapshots.TryGetValue(contextStamp.TabId, out var stored)
                    || !stored.Snapshot.ContextStamp.Equals(contextStamp))
                {
                    snapshot = null;
                    return false;
                }

                // Expiry is checked only on read and counts from ExpiresAt inclusive; it removes
                // the whole context, so every tab sharing it misses from then on. Reads never call
                // Touch, so they leave eviction order unchanged.
                if (stored.Context.ExpiresAt <= clock.UtcNow)
                {
                    RemoveContext(stored.Context);
                    snapshot = null;
                    return false;
                }

                snapshot = stored.Snapshot;
                return true;
            }
        }

        public bool TryGetCompatible(EditorContextStamp contextStamp, out MetadataSnapshot snapshot)
        {
            if (contextStamp == null)
            {
                snapshot = null;
                return false;
            }

            lock (gate)
            {
                // Looser match than TryGet: only tab id and connection version are compared, and
                // the snapshot returned keeps the stored stamp rather than the caller's.
                if (!snapshots.TryGetValue(contextStamp.TabId, out var stored)
                    || stored.Snapshot.ContextStamp.ConnectionVersion
                    != contextStamp.ConnectionVersion)
                {
                    snapshot = null;
                    return false;
                }

                if (stored.Context.ExpiresAt <= clock.UtcNow)
                {
                    RemoveContext(stored.Context);
                    snapshot = null;
                    return false;
                }

                snapshot = stored.Snapshot;
                return true;
            }
        }

        public bool Remove(string tabId)
        {
            if (tabId == null)
            {
                return false;
            }

            // Removing one tab of a shared context leaves the context and its snapshot in place
            // for the other tabs.
            lock (gate) { return DetachTab(tabId); }
        }

        public void Clear()
        {
            // accessSequence is left as it is, so new contexts keep getting higher values.
            lock (gate)
            {
                snapshots.Clear();
                contexts.Clear();
            }
        }

        public bool Invalidate(ConnectionContextInfo connection)
        {
            if (connection == null)
            {
                return false;
            }

            return Invalidate(MetadataCacheKey.From(connection));
        }

        /// <summary>
        /// Drops the whole context with all its tabs; returns false when no context has this key,
        /// including one already removed.
        /// </summary>
        public bool Invalidate(MetadataCacheKey key)
        {
            if (key == null)
            {
                return false;
            }

            lock (gate)
            {
                if (!contexts.TryGetValue(key, out var context))
                {
                    return false;
                }

                RemoveContext(context);
                return true;
            }
        }

        private bool DetachTab(string tabId)
        {
            if (!snapshots.TryGetValue(tabId, out var stored))
            {
                return false;
            }

            snapshots.Remove(tabId);
            stored.Context.Tabs.Remove(tabId);

            // The last tab leaving removes the context so it no longer counts toward
            // maximumContexts.
            if (stored.Context.Tabs.Count == 0)
            {
                contexts.Remove(stored.Context.Key);
            }

            return true;
        }

        private void EnforceContextBound(RetainedContext protectedContext)
        {
            // Each pass removes one context and rescans. Example: with maximumContexts 2 and
            // contexts at LastAccess 1 and 3, publishing a third at 4 evicts the one at 1.
            while (contexts.Count > maximumContexts)
            {
                RetainedContext oldest = null;

                foreach (var candidate in contexts.Values)
                {
                    if (ReferenceEquals(candidate, protectedContext))
                    {
                        continue;
                    }

                    // Strict less-than keeps the first of equal values in enumeration order, which
                    // decides among contexts tied after Touch resets the counter.
                    if (oldest == null || candidate.LastAccess < oldest.LastAccess)
                    {
                        oldest = candidate;
                    }
                }

                // Reached only when nothing but the protected context is left to evict.
                if (oldest == null)
                {
                    return;
                }

                RemoveContext(oldest);
            }
        }

        private void RemoveContext(RetainedContext context)
        {
            // Removes every tab's entry along with the context, so no tab is left pointing at a
            // dropped context.
            foreach (var tab in context.Tabs)
            {
                snapshots.Remove(tab);
            }

            contexts.Remove(context.Key);
        }

        private void Touch(RetainedContext context)
        {
            // On reaching long.MaxValue every context's LastAccess resets to 0 and the touched one
            // gets 1; the others then tie, so their earlier order is lost.
            if (accessSequence == long.MaxValue)
            {
                accessSequence = 0;
                foreach (var candidate in contexts.Values)
                {
                    candidate.LastAccess = 0;
                }
            }

            context.LastAccess = ++accessSequence;
        }

        private static int GetSnapshotItemCount(MetadataSnapshot snapshot)
        {
            // Sum of list sizes plus relationship items; checked throws on int overflow.
            return checked(snapshot.Schemas.Count + snapshot.Objects.Count + snapshot.Columns.Count
                + snapshot.Parameters.Count + snapshot.UserDefinedTypes.Count
                + RelationshipItemCount(snapshot));
        }

        private static int RelationshipItemCount(MetadataSnapshot snapshot)
        {
            var count = 0;

            foreach (var relationship in snapshot.Relationships)
            {
                // Each relationship counts as one item plus one per column; two relationships with
                // 3 and 1 columns give 4 + 2 = 6.
                count += 1 + relationship.Columns.Count;
            }

            return count;
        }

        /// <summary>
        /// Per-tab entry pairing the tab's own restamped snapshot with the context it belongs to,
        /// so a lookup by tab reaches the shared expiry.
        /// </summary>
        private sealed class StoredSnapshot
        {
            internal StoredSnapshot(RetainedContext context, MetadataSnapshot snapshot)
            {
                Context = context;
                Snapshot = snapshot;
            }

            internal RetainedContext Context { get; }
            internal MetadataSnapshot Snapshot { get; }
        }

        private sealed class RetainedContext
        {
            internal RetainedContext(object key)
            {
                Key = key;
            }

            internal object Key { get; }
            internal HashSet<string> Tabs { get; } = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Latest published snapshot with the publishing tab's stamp; tabs read their restamped
            /// copy from snapshots instead, and RetainedItemCount counts this one.
            /// </summary>
            internal MetadataSnapshot Snapshot { get; set; }
            internal DateTimeOffset ExpiresAt { get; set; }
            internal long LastAccess { get; set; }
        }

        /// <summary>
        /// Equality is by ordinal tab id, so republishing the same tab through Publish(snapshot)
        /// finds its existing context.
        /// </summary>
        private sealed class TabRetentionKey : IEquatable<TabRetentionKey>
        {
            private readonly string tabId;

            internal TabRetentionKey(string tabId)
            {
                this.tabId = tabId;
            }

            public bool Equals(TabRetentionKey other)
            {
                return other != null && StringComparer.Ordinal.Equals(tabId, other.tabId);
            }

            public override bool Equals(object obj) { return Equals(obj as TabRetentionKey); }
            public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(tabId); }
        }
    }
}
