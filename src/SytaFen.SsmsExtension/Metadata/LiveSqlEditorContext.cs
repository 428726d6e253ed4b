/*
 * Chooses the connection context that metadata work should use for a SQL editor view, and
 * remembers the most recent open view without keeping it alive. A focused view, or a command whose
 * host view is already resolved, uses the active connection delegate directly. An unfocused view
 * instead looks up its tab in the editor context registry and asks the captured delegate for a
 * snapshot matching that tab's stamp. Any closed view, missing entry or unusable answer becomes
 * `ConnectionContextInfo.Unavailable()`, never null.
 */
using System;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal static class LiveSqlEditorContext
    {
        /// <summary>
        /// A weak reference, so a remembered view that is later discarded can still be
        /// garbage-collected.
        /// </summary>
        private static WeakReference lastView;

        internal static void Remember(ITextView view)
        {
            // A null or closed view leaves the previously remembered view in place.
            if (view != null && !view.IsClosed)
            {
                lastView = new WeakReference(view);
            }
        }

        internal static IWpfTextView LastView
        {
            get
            {
                // The target is null once the view has been collected, and also when the stored
                // view is not an `IWpfTextView`.
                IWpfTextView view = lastView == null ? null : lastView.Target as IWpfTextView;
                return view == null || view.IsClosed ? null : view;
            }
        }

        internal static ConnectionContextInfo ResolveCommand(ITextView view, EditorContextRegistry contexts, Func<ConnectionContextInfo> active, Func<MetadataConnectionRequest, ConnectionContextInfo> captured, bool hostViewResolved, Func<bool> documentConnected)
        {
            if (view == null || view.IsClosed)
            {
                return ConnectionContextInfo.Unavailable();
            }
            // A null `documentConnected` delegate counts as not connected.
            if (documentConnected == null || !documentConnected())
            {
                return ConnectionContextInfo.Unavailable();
            }
            // When the host view is already resolved, the registry lookup in `Resolve` is skipped
            // and the active connection is used.
            if (hostViewResolved)
            {
                return active() ?? ConnectionContextInfo.Unavailable();
            }
            return Resolve(view, contexts, active, captured);
        }

        internal static ConnectionContextInfo Resolve(ITextView view, EditorContextRegistry contexts, Func<ConnectionContextInfo> active, Func<MetadataConnectionRequest, ConnectionContextInfo> captured)
        {
            if (view == null || view.IsClosed)
            {
                return ConnectionContextInfo.Unavailable();
            }
            // A focused view is recorded as the last view, and its context comes from the active
            // connection rather than from the registry.
            if (view.HasAggregateFocus)
            {
                Remember(view);
                return active() ?? ConnectionContextInfo.Unavailable();
            }
            string tabId = SsmsTextViewMetadataContext.GetTabId(view);
            EditorContextSnapshot context;
            // Both an unknown tab id and a registry entry whose connection has no metadata give an
            // unavailable result.
            if (!contexts.TryGet(tabId, out context) || !context.Connection.IsMetadataAvailable)
            {
                return ConnectionContextInfo.Unavailable();
            }
            MetadataConnectionRequest request = new MetadataConnectionRequest(
                context.Stamp,
                context.Connection);
            ConnectionContextInfo snapshot = captured(request);
            // A captured snapshot is rejected when it is null or reports no metadata, so callers
            // never get a half-usable context.
            return snapshot != null && snapshot.IsMetadataAvailable ? snapshot : ConnectionContextInfo.Unavailable();
        }
    }
}
