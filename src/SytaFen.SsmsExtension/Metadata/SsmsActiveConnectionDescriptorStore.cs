/*
 * Hands a host connection object from the point where it is seen to the metadata code that later
 * needs it, in two steps. CaptureCandidate parks one pending object together with its connection
 * context. Bind then moves that object into a per-tab table, keyed by the request's tab id, but
 * only when the request's connection equals the parked context. TryGet later returns the stored
 * object only while both the connection version and the context still match, and records
 * diagnostics for each outcome. All state is static and every read and write goes through the Gate
 * lock.
 */
using System;
using System.Collections.Generic;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal static class SsmsActiveConnectionDescriptorStore
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, CapturedDescriptor> descriptors =
            new Dictionary<string, CapturedDescriptor>(StringComparer.Ordinal);
        /// <summary>
        /// There is only one candidate slot, so each capture overwrites the previous one until a
        /// Bind consumes it.
        /// </summary>
        private static object candidateDescriptor;
        private static ConnectionContextInfo candidateContext;

        internal static void CaptureCandidate(object activeConnection, ConnectionContextInfo activeContext)
        {
            // Unusable input clears any older candidate, so a later Bind cannot pick up a
            // connection that is no longer current.
            if (activeConnection == null || activeContext == null || !activeContext.IsMetadataAvailable)
            {
                ClearCandidate();
                return;
            }

            lock (Gate)
            {
                candidateDescriptor = activeConnection;
                candidateContext = activeContext;
            }
        }

        internal static bool Bind(MetadataConnectionRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            lock (Gate)
            {
                // The candidate is consumed on success, so a second Bind fails until a new capture
                // arrives. A new binding for the same tab replaces the earlier entry.
                if (candidateDescriptor == null || !request.Connection.Equals(candidateContext))
                {
                    return false;
                }

                descriptors[request.ContextStamp.TabId] = new CapturedDescriptor(
                    request.ContextStamp, request.Connection, candidateDescriptor);
                candidateDescriptor = null;
                candidateContext = null;
                return true;
            }
        }

        internal static bool TryGet(MetadataConnectionRequest request, out object activeConnection)
        {
            if (request == null) throw new ArgumentNullException("request");
            bool tabFound = false;
            bool versionMatched = false;
            bool contextMatched = false;
            lock (Gate)
            {
                CapturedDescriptor captured;
                // Both checks must pass. For example, with a stored version of 3 and a requested
                // version of 4, tabFound is true but versionMatched is false, so the call returns
                // false with a null connection.
                if (descriptors.TryGetValue(request.ContextStamp.TabId, out captured))
                {
                    tabFound = true;
                    versionMatched = captured.ConnectionVersion == request.ContextStamp.ConnectionVersion;
                    contextMatched = captured.Context.Equals(request.Connection);
                    if (versionMatched && contextMatched)
                    {
                        activeConnection = captured.Descriptor;
                        DiagnosticsRuntime.ColumnMetadata.RecordDescriptorMatch(
                            request, tabFound, versionMatched, contextMatched, true);
                        return true;
                    }
                }
            }

            // The three flags let the failure diagnostic tell apart a missing tab, a stale version
            // and a changed context.
            activeConnection = null;
            DiagnosticsRuntime.ColumnMetadata.RecordDescriptorMatch(
                request, tabFound, versionMatched, contextMatched, false);
            return false;
        }

        internal static ConnectionContextInfo TryGetCapturedContext(MetadataConnectionRequest request)
        {
            object descriptor;
            if (!TryGet(request, out descriptor))
            {
                return ConnectionContextInfo.Unavailable();
            }

            // The context is rebuilt from the stored object through the bridge, not copied from
            // the stored entry.
            return SsmsConnectionContextBridge.TryGetActiveContext(() => descriptor);
        }

        internal static ConnectionContextInfo TryCaptureBoundContext(MetadataConnectionRequest request)
        {
            object descriptor;
            if (!TryGet(request, out descriptor))
            {
                return ConnectionContextInfo.Unavailable();
            }

            var context = SsmsConnectionContextBridge.TryGetActiveContext(() => descriptor);
            if (context.IsMetadataAvailable)
            {
                // A usable rebuilt context is parked again as the candidate, so a following Bind
                // can register it for another request.
                CaptureCandidate(descriptor, context);
            }

            return context;
        }

        internal static void Remove(string tabId)
        {
            // A null tab id is ignored rather than treated as an error.
            if (tabId == null) return;
            lock (Gate)
            {
                descriptors.Remove(tabId);
            }
        }

        internal static void ClearForTests()
        {
            lock (Gate)
            {
                candidateDescriptor = null;
                candidateContext = null;
                descriptors.Clear();
            }
        }

        private static void ClearCandidate()
        {
            lock (Gate)
            {
                candidateDescriptor = null;
                candidateContext = null;
            }
        }

        /// <summary>
        /// Keeps only the connection version from the stamp. The tab id is not needed because it is
        /// already the dictionary key.
        /// </summary>
        private sealed class CapturedDescriptor
        {
            internal CapturedDescriptor(
                EditorContextStamp stamp, ConnectionContextInfo context, object descriptor)
            {
                ConnectionVersion = stamp.ConnectionVersion;
                Context = context;
                Descriptor = descriptor;
            }

            internal long ConnectionVersion { get; }
            internal ConnectionContextInfo Context { get; }
            internal object Descriptor { get; }
        }
    }
}
