/*
 * Ties a text view to the metadata connection request it was stamped for, and later checks whether
 * that pairing still holds. Capture refuses a missing or closed view, a different tab id, or a
 * document version other than the stamped one. It then returns a scope, along with the document
 * text when the document is small enough. IsCurrent repeats the view and version checks. It also
 * compares the registry snapshot's connection version and connection for the tab, then resolves
 * the request again through the connection delegate.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Metadata;

namespace SytaFen.SsmsExtension.DataScripting
{
    internal sealed class ResultScriptEditorScope
    {
        /// <summary>
        /// Held weakly so the scope does not keep a view alive. A collected view makes IsCurrent
        /// return false.
        /// </summary>
        private readonly WeakReference view;
        private readonly MetadataConnectionRequest request;
        private readonly EditorContextRegistry registry;
        private readonly Func<MetadataConnectionRequest, ConnectionContextInfo> connection;

        private ResultScriptEditorScope(
            ITextView view, MetadataConnectionRequest request,
            EditorContextRegistry registry,
            Func<MetadataConnectionRequest, ConnectionContextInfo> connection)
        {
            this.view = new WeakReference(view);
            this.request = request;
            this.registry = registry;
            this.connection = connection;
        }

        internal static ResultScriptEditorScope Capture(
            ITextView view, MetadataConnectionRequest request,
            EditorContextRegistry registry,
            Func<MetadataConnectionRequest, ConnectionContextInfo> connection,
            out string sql)
        {
            sql = null;
            if (view == null ||
                view.IsClosed ||
                request == null ||
                SsmsTextViewMetadataContext.GetTabId(view) != request.ContextStamp.TabId)
                return null;
            var snapshot = view.TextSnapshot;
            if (snapshot == null ||
                snapshot.Version.VersionNumber !=
                request.ContextStamp.DocumentVersion)
                return null;
            var scope = new ResultScriptEditorScope(
                view, request, registry, connection);
            // A scope is returned only if the registry and the live connection already agree at
            // capture time.
            if (!scope.IsCurrent())
                return null;
            // The limit is 262,144 characters. A larger document still yields a scope, but sql
            // stays null.
            if (snapshot.Length <= 256 * 1024)
                sql = snapshot.GetText();
            return scope;
        }

        internal bool IsCurrent()
        {
            var currentView = view.Target as ITextView;
            EditorContextSnapshot snapshot;
            if (currentView == null ||
                currentView.IsClosed ||
                currentView.TextSnapshot.Version.VersionNumber !=
                    request.ContextStamp.DocumentVersion ||
                !registry.TryGet(request.ContextStamp.TabId, out snapshot) ||
                snapshot.Stamp.ConnectionVersion !=
                    request.ContextStamp.ConnectionVersion ||
                !snapshot.Connection.Equals(request.Connection))
                return false;
            // Runs last, after the cheaper checks have passed, and requires a fresh resolution of
            // the request to equal the stamped connection.
            return request.Connection.Equals(connection(request));
        }
    }
}
