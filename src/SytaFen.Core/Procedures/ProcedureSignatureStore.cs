/*
 * Caches stored-procedure signatures keyed by tab id, connection version and object id, with all
 * access to the cache serialized on one lock. Publish inserts or replaces a signature unless a
 * newer snapshot version is already stored, then evicts the least recently accessed entries above
 * the cap. TryGet returns a signature only when its owning snapshot version equals the requested
 * snapshot's version. Its diagnostics tell whether a miss came from no entry, another connection
 * version or a different snapshot version. Invalidate, Remove and Clear drop entries by snapshot,
 * by tab or all at once, and an increasing access counter orders entries by recency.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SytaFen.Core.Metadata;
using SytaFen.Core.Parsing;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Procedures
{
    /// <summary>
    /// Stores warm stored-procedure signatures by tab, connection, and object id.
    /// </summary>
    /// <remarks>
    /// Lookups are local to the tab and connection version. A signature whose owning snapshot version
    /// does not match the requested snapshot is reported as mismatched rather than being returned.
    /// The least recently used signatures are evicted once the maximum is exceeded.
    /// </remarks>
    public sealed class ProcedureSignatureStore
    {
        public const int DefaultMaximumSignatures = 4096;

        private readonly int maximumSignatures;
        private readonly Dictionary<string, StoredSignature> signatures =
            new Dictionary<string, StoredSignature>(StringComparer.Ordinal);
        /// <summary>
        /// Recency counter read and written only under gate; a larger value means a more recent
        /// access.
        /// </summary>
        private long accessSequence;
        private readonly object gate = new object();

        public ProcedureSignatureStore(int maximumSignatures = DefaultMaximumSignatures)
        {
            // A cap of zero or less is rejected, so the store can always hold at least the entry
            // just published.
            if (maximumSignatures <= 0)
                throw new ArgumentOutOfRangeException(nameof(maximumSignatures));

            this.maximumSignatures = maximumSignatures;
        }

        public int Count
        {
            get
            {
                lock (gate)
                    return signatures.Count;
            }
        }

        public void Publish(ProcedureSignature signature)
        {
            if (signature == null)
                throw new ArgumentNullException(nameof(signature));

            lock (gate)
            {
                string key = Key(
                    signature.ContextStamp.TabId,
                    signature.ContextStamp.ConnectionVersion,
                    signature.Identity.ObjectId);

                // An incoming signature older than the stored one is dropped. An equal or newer
                // one replaces it and counts as a fresh access.
                if (signatures.TryGetValue(key, out var existing) &&
                    existing.Signature.OwningSnapshotVersion > signature.OwningSnapshotVersion)
                {
                    return;
                }

                signatures[key] = new StoredSignature(signature, NextAccess());
                // The entry just published has the highest access value, so it is never the one
                // evicted. Ties in LastAccess fall back to ordinal key order.
                while (signatures.Count > maximumSignatures)
                {
                    var eviction = signatures.OrderBy(pair => pair.Value.LastAccess).ThenBy(pair => pair.Key, StringComparer.Ordinal).First();
                    signatures.Remove(eviction.Key);
                }
            }
        }

        public bool TryGet(MetadataSnapshot snapshot, int objectId, out ProcedureSignature signature)
        {
            return TryGet(snapshot, objectId, out signature, out _);
        }

        public bool TryGet(
            MetadataSnapshot snapshot,
            int objectId,
            out ProcedureSignature signature,
            out ProcedureSignatureLookupDiagnostics diagnostics)
        {
            // A null snapshot or non-positive object id reports NotFound, with the requested
            // versions given as 0 when there is no snapshot.
            if (snapshot == null || objectId <= 0)
            {
                signature = null;
                diagnostics = new ProcedureSignatureLookupDiagnostics(
                    ProcedureSignatureLookupState.NotFound,
                    hasSignature: false,
                    hasAnySignatureForObject: false,
                    versionMatches: false,
                    signatureVersion: null,
                    requestedVersion: snapshot?.Version ?? 0L,
                    signatureConnectionVersion: null,
                    requestedConnectionVersion: snapshot?.ContextStamp.ConnectionVersion ?? 0L);
                return false;
            }

            string key = Key(snapshot.ContextStamp.TabId, snapshot.ContextStamp.ConnectionVersion, objectId);
            lock (gate)
            {
                if (!signatures.TryGetValue(key, out var stored))
                {
                    // No exact key: looks for the same tab and object under any connection
                    // version. Since the key includes the connection version, any hit here has a
                    // different one, and the most recently accessed hit is reported.
                    var sameObject = signatures.Values
                        .Where(value =>
                            StringComparer.Ordinal.Equals(value.Signature.ContextStamp.TabId, snapshot.ContextStamp.TabId) &&
                            value.Signature.Identity.ObjectId == objectId)
                        .OrderByDescending(value => value.LastAccess)
                        .FirstOrDefault();
                    signature = null;
                    diagnostics = new ProcedureSignatureLookupDiagnostics(
                        sameObject == null
                            ? ProcedureSignatureLookupState.NotFound
                            : ProcedureSignatureLookupState.ConnectionVersionMismatch,
                        hasSignature: false,
                        hasAnySignatureForObject: sameObject != null,
                        versionMatches: false,
                        signatureVersion: sameObject?.Signature.OwningSnapshotVersion,
                        requestedVersion: snapshot.Version,
                        signatureConnectionVersion: sameObject?.Signature.ContextStamp.ConnectionVersion,
                        requestedConnectionVersion: snapshot.ContextStamp.ConnectionVersion);
                    return false;
                }

                signature = stored.Signature;
                // Only an exact version match refreshes recency; the mismatch paths leave
                // LastAccess untouched.
                if (signature.OwningSnapshotVersion == snapshot.Version)
                {
                    stored.LastAccess = NextAccess();
                    diagnostics = new ProcedureSignatureLookupDiagnostics(
                        ProcedureSignatureLookupState.Available,
                        hasSignature: true,
                        hasAnySignatureForObject: true,
                        versionMatches: true,
                        signatureVersion: signature.OwningSnapshotVersion,
                        requestedVersion: snapshot.Version,
                        signatureConnectionVersion: signature.ContextStamp.ConnectionVersion,
                        requestedConnectionVersion: snapshot.ContextStamp.ConnectionVersion);
                    return true;
                }

                diagnostics = new ProcedureSignatureLookupDiagnostics(
                    ProcedureSignatureLookupState.SnapshotVersionMismatch,
                    hasSignature: true,
                    hasAnySignatureForObject: true,
                    versionMatches: true,
                    signatureVersion: signature.OwningSnapshotVersion,
                    requestedVersion: snapshot.Version,
                    signatureConnectionVersion: signature.ContextStamp.ConnectionVersion,
                    requestedConnectionVersion: snapshot.ContextStamp.ConnectionVersion);
                // A stored version older than the request is removed, while a newer one is kept
                // for callers still on that version. Example: stored 5 and requested 7 removes it;
                // stored 9 and requested 7 keeps it.
                if (signature.OwningSnapshotVersion < snapshot.Version)
                    signatures.Remove(key);
                signature = null;
                return false;
            }
        }

        public bool Invalidate(MetadataSnapshot snapshot)
        {
            if (snapshot == null)
                return false;

            bool removedAny = false;
            lock (gate)
            {
                var staleKeys = new List<string>();
                foreach (var pair in signatures)
                {
                    var signature = pair.Value.Signature;
                    // An entry is dropped only when snapshot version, tab and connection version
                    // all match the given snapshot.
                    if (signature.OwningSnapshotVersion == snapshot.Version &&
                        StringComparer.Ordinal.Equals(signature.ContextStamp.TabId, snapshot.ContextStamp.TabId) &&
                        signature.ContextStamp.ConnectionVersion == snapshot.ContextStamp.ConnectionVersion)
                    {
                        staleKeys.Add(pair.Key);
                    }
                }

                foreach (string key in staleKeys)
                    removedAny |= signatures.Remove(key);
            }

            return removedAny;
        }

        public bool Remove(string tabId)
        {
            if (tabId == null)
                return false;

            bool removedAny = false;
            lock (gate)
            {
                var staleKeys = new List<string>();
                foreach (var pair in signatures)
                {
                    // Removes every entry for the tab, across all connection versions and snapshot
                    // versions.
                    if (StringComparer.Ordinal.Equals(pair.Value.Signature.ContextStamp.TabId, tabId))
                        staleKeys.Add(pair.Key);
                }

                foreach (string key in staleKeys)
                    removedAny |= signatures.Remove(key);
            }

            return removedAny;
        }

        public void Clear()
        {
            lock (gate)
            {
                signatures.Clear();
                // Resetting the counter is harmless here because no entries remain to compare
                // against.
                accessSequence = 0L;
            }
        }

        private long NextAccess()
        {
            // When the counter would overflow, every entry is reset to 0. The survivors then tie,
            // so eviction falls back to key order until each entry is accessed again.
            if (accessSequence == long.MaxValue)
            {
                accessSequence = 0L;
                foreach (var stored in signatures.Values)
                    stored.LastAccess = 0L;
            }

            return ++accessSequence;
        }

        /// <summary>
        /// Builds keys such as "A\n3\n17" for tab "A", connection version 3 and object 17; the
        /// invariant culture keeps the digit formatting the same on every machine.
        /// </summary>
        private static string Key(string tabId, long connectionVersion, int objectId) =>
            tabId + "\n" +
            connectionVersion.ToString(CultureInfo.InvariantCulture) + "\n" +
            objectId.ToString(CultureInfo.InvariantCulture);

        private sealed class StoredSignature
        {
            internal StoredSignature(ProcedureSignature signature, long lastAccess)
            {
                Signature = signature;
                LastAccess = lastAccess;
            }

            internal ProcedureSignature Signature { get; }
            /// <summary>
            /// Mutable so that a hit can refresh recency in place without replacing the dictionary
            /// entry.
            /// </summary>
            internal long LastAccess { get; set; }
        }
    }
}
