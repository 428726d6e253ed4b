/*
 * Keeps per-tab editor state keyed by ordinal tab id and tracks at most one active tab, with all
 * access serialized on one lock. Refresh records a tab's document version, caret and connection
 * and makes that tab active. A change of connection raises that tab's connection generation, and
 * any change of active tab raises a registry-wide activation generation. Each snapshot carries an
 * EditorContextStamp of these generations, so background work can check its captured stamp later.
 * TryAcceptCurrent requires an exact stamp match on the active tab, while TryAcceptCaptured
 * ignores activation.
 */
using System;
using System.Collections.Generic;

namespace SytaFen.Core.Context
{
    public sealed class EditorContextRegistry
    {
        /// <summary>
        /// Guards the dictionary, activeTabId, activationVersion and every TabState field, so a
        /// stamp's values are always read together.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string, TabState> tabs =
            new Dictionary<string, TabState>(StringComparer.Ordinal);
        /// <summary>
        /// Null at start, after Deactivate, and after the active tab is removed.
        /// </summary>
        private string activeTabId;
        /// <summary>
        /// Shared by all tabs and never reset. Each activation change, including clearing the
        /// active tab, adds one, so stamps of every tab see it.
        /// </summary>
        private long activationVersion;

        public EditorContextSnapshot Refresh(
            string tabId,
            long documentVersion,
            int caretPosition,
            ConnectionContextInfo connection)
        {
            // Runs before taking the lock, so invalid arguments throw before any state changes.
            Validate(tabId, documentVersion, caretPosition, connection);
            lock (gate)
            {
                // A new tab starts at ConnectionVersion 1 with the supplied connection, so the
                // equality check below does not bump it on first registration.
                if (!tabs.TryGetValue(tabId, out var state))
                {
                    state = new TabState(connection);
                    tabs.Add(tabId, state);
                }
                else if (documentVersion < state.DocumentVersion)
                {
                    // Equal versions are accepted, so a caret-only move can repeat the document
                    // version. Only a decrease throws, and it throws before the tab's fields
                    // change.
                    throw new ArgumentOutOfRangeException(
                        nameof(documentVersion),
                        "A document version cannot move backwards for the same tab.");
                }

                // Value equality decides this. An equal but distinct ConnectionContextInfo leaves
                // the version alone, while a changed server or availability moves it, for example
                // from 1 to 2.
                if (!state.Connection.Equals(connection))
                {
                    state.Connection = connection;
                    state.ConnectionVersion++;
                }

                state.DocumentVersion = documentVersion;
                state.CaretPosition = caretPosition;
                // Refreshing the tab that is already active leaves activationVersion unchanged.
                if (!StringComparer.Ordinal.Equals(activeTabId, tabId))
                {
                    // An activation change invalidates older state even when the
                    // document and connection generations are individually unchanged.
                    activeTabId = tabId;
                    activationVersion++;
                }

                // Built while still holding the lock, so the returned stamp matches exactly what
                // this call stored.
                return CreateSnapshot(tabId, state);
            }
        }

        /// <summary>
        /// Does not require the tab to be active and changes no state.
        /// </summary>
        public bool TryGet(string tabId, out EditorContextSnapshot snapshot)
        {
            if (tabId == null)
            {
                snapshot = null;
                return false;
            }

            lock (gate)
            {
                if (!tabs.TryGetValue(tabId, out var state))
                {
                    snapshot = null;
                    return false;
                }

                snapshot = CreateSnapshot(tabId, state);
                return true;
            }
        }

        /// <summary>
        /// Verifies that the expected lazy-work stamp remains current for the active tab.
        /// This is the preferred presentation-boundary acceptance operation because it
        /// combines the equality check with current state retrieval under one lock.
        /// </summary>
        public bool TryAcceptCurrent(EditorContextStamp expected, out EditorContextSnapshot current)
        {
            if (expected == null)
            {
                current = null;
                return false;
            }

            lock (gate)
            {
                // Fails when another tab, or no tab, is active, or when the expected tab has been
                // removed.
                if (!StringComparer.Ordinal.Equals(activeTabId, expected.TabId) ||
                    !tabs.TryGetValue(expected.TabId, out var state))
                {
                    current = null;
                    return false;
                }

                current = CreateSnapshot(expected.TabId, state);
                // Full equality includes ActivationVersion. Example: a stamp taken at activation 3
                // is rejected after switching to tab B (4) and back to A (5), even though the
                // document, caret and connection are unchanged.
                if (!current.Stamp.Equals(expected))
                {
                    current = null;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Verifies that a tab captured by a background request still has the same
        /// document, caret, and connection generation. A later activation does not
        /// itself make metadata for the captured tab stale; a presentation boundary
        /// may additionally require the captured tab to still be active.
        /// </summary>
        public bool TryAcceptCaptured(EditorContextStamp expected, out EditorContextSnapshot current)
        {
            if (expected == null)
            {
                current = null;
                return false;
            }

            lock (gate)
            {
                if (!tabs.TryGetValue(expected.TabId, out var state))
                {
                    current = null;
                    return false;
                }

                current = CreateSnapshot(expected.TabId, state);
                var currentStamp = current.Stamp;
                // ActivationVersion is deliberately left out here. Any change in document version,
                // caret or connection version still rejects; for example, a caret move from 12 to
                // 13 fails.
                if (!StringComparer.Ordinal.Equals(currentStamp.TabId, expected.TabId) ||
                    currentStamp.DocumentVersion != expected.DocumentVersion ||
                    currentStamp.CaretPosition != expected.CaretPosition ||
                    currentStamp.ConnectionVersion != expected.ConnectionVersion)
                {
                    current = null;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Removing a tab that is not active leaves activationVersion unchanged.
        /// </summary>
        public bool Remove(string tabId)
        {
            if (tabId == null)
            {
                return false;
            }

            lock (gate)
            {
                var removed = tabs.Remove(tabId);
                if (removed && StringComparer.Ordinal.Equals(activeTabId, tabId))
                {
                    activeTabId = null;
                    activationVersion++;
                }

                return removed;
            }
        }

        /// <summary>
        /// Only the currently active id can be deactivated; any other id returns false and changes
        /// nothing.
        /// </summary>
        public bool Deactivate(string tabId)
        {
            if (tabId == null)
            {
                return false;
            }

            lock (gate)
            {
                if (!StringComparer.Ordinal.Equals(activeTabId, tabId))
                {
                    return false;
                }

                activeTabId = null;
                activationVersion++;
                return true;
            }
        }

        /// <summary>
        /// Must be called with gate held, because it reads the shared activationVersion along with
        /// the tab's fields.
        /// </summary>
        private EditorContextSnapshot CreateSnapshot(string tabId, TabState state)
        {
            return new EditorContextSnapshot(
                new EditorContextStamp(tabId, state.DocumentVersion, state.CaretPosition, state.ConnectionVersion, activationVersion),
                state.Connection);
        }

        /// <summary>
        /// Whitespace-only ids are rejected only here. The lookup methods accept any non-null id
        /// and simply fail to find it.
        /// </summary>
        private static void Validate(string tabId, long documentVersion, int caretPosition, ConnectionContextInfo connection)
        {
            if (string.IsNullOrWhiteSpace(tabId))
            {
                throw new ArgumentException("A non-empty opaque tab identifier is required.", nameof(tabId));
            }
            if (documentVersion < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            }
            if (caretPosition < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            }
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }
        }

        /// <summary>
        /// Mutable per-tab record, changed only inside the registry's lock.
        /// </summary>
        private sealed class TabState
        {
            internal TabState(ConnectionContextInfo connection)
            {
                Connection = connection;
                ConnectionVersion = 1;
            }

            internal long DocumentVersion { get; set; }
            internal int CaretPosition { get; set; }
            internal ConnectionContextInfo Connection { get; set; }
            internal long ConnectionVersion { get; set; }
        }
    }
}
