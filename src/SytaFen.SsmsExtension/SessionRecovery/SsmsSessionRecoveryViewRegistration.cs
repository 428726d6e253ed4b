/*
 * Filters text views down to open ones with SQL buffers and records them in a registry as either
 * ordinary or recovered views. It also looks for the backing text document, first on the view's
 * own buffer and then on any buffer in its buffer graph. The shared instance writes to the shared
 * registry and serves both the view listener and the restored-view registration.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SsmsSessionRecoveryViewRegistration
    {
        internal static readonly SsmsSessionRecoveryViewRegistration Shared =
            new SsmsSessionRecoveryViewRegistration(SsmsSessionRecoveryViewRegistry.Shared);
        private readonly SsmsSessionRecoveryViewRegistry registry;
        /// <summary>
        /// Decides whether a buffer holds SQL; it can be injected, and the SQL detector is the
        /// default.
        /// </summary>
        private readonly Func<ITextBuffer, bool> isSqlBuffer;

        internal SsmsSessionRecoveryViewRegistration(
            SsmsSessionRecoveryViewRegistry registry,
            Func<ITextBuffer, bool> isSqlBuffer = null)
        {
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.isSqlBuffer = isSqlBuffer ?? SqlEditorDetector.IsSqlBuffer;
        }

        internal bool RegisterNormal(IWpfTextView textView, ITextDocumentFactoryService documentFactory)
        {
            return RegisterKnownSqlView(textView, documentFactory, restored: false);
        }

        internal bool RegisterRestored(IWpfTextView textView, ITextDocumentFactoryService documentFactory)
        {
            return RegisterKnownSqlView(textView, documentFactory, restored: true);
        }

        private bool RegisterKnownSqlView(
            IWpfTextView textView,
            ITextDocumentFactoryService documentFactory,
            bool restored)
        {
            // Closed views and buffers that are not SQL are rejected before the document lookup.
            if (textView == null || textView.IsClosed || !isSqlBuffer(textView.TextBuffer))
            {
                return false;
            }

            var document = TryGetDocument(textView, documentFactory);
            // The recovered path returns the registry's own verdict, while the ordinary path
            // always reports true after Register.
            if (restored)
            {
                return registry.RegisterRestored(textView, document);
            }

            registry.Register(textView, document);
            return true;
        }

        /// <summary>
        /// Returns null when there is no factory or no document is found. Callers then pass that
        /// null straight to the registry.
        /// </summary>
        private static ITextDocument TryGetDocument(IWpfTextView textView, ITextDocumentFactoryService documentFactory)
        {
            if (documentFactory == null)
            {
                return null;
            }

            if (documentFactory.TryGetTextDocument(textView.TextBuffer, out var document))
            {
                return document;
            }

            try
            {
                // The predicate accepts every buffer, so buffers in the view's buffer graph other
                // than its own are also searched.
                foreach (var buffer in textView.BufferGraph.GetTextBuffers(_ => true))
                {
                    if (documentFactory.TryGetTextDocument(buffer, out document))
                    {
                        return document;
                    }
                }
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("session-recovery-document", ex);
            }

            return null;
        }
    }
}
