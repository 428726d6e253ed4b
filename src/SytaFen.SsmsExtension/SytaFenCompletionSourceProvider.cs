/*
 * Hooks SytaFen into the editor's completion pipeline in two ways. The source provider hands each
 * text view a single cached SytaFenCompletionSource, falling back to a disabled source if creation
 * throws. The view listener, for document views whose buffer is SQL, attaches one
 * SytaFenObjectCompletionTrigger per view. That trigger is wired to the broker adapter, the
 * captured UI context, the options store and a connection-context guard.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Utilities;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.SsmsExtension.Metadata;
using DiagnosticsRuntime = SytaFen.SsmsExtension.DiagnosticsRuntime;
using Task = System.Threading.Tasks.Task;

namespace SytaFen.SsmsExtension
{
    /// <summary>
    /// Exports SytaFen as a completion source on the editor's async completion
    /// pipeline. If the source cannot be created, a disabled source is returned.
    /// </summary>
    [Export(typeof(IAsyncCompletionSourceProvider))]
    [Name("SytaFen completion")]
    [ContentType("text")]
    internal sealed class SytaFenCompletionSourceProvider : IAsyncCompletionSourceProvider
    {
        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; set; }

        public IAsyncCompletionSource GetOrCreate(ITextView textView)
        {
            try
            {
                // The detector is initialized before the source is built on every call, so SQL
                // detection has the adapters service available.
                SqlEditorDetector.Initialize(EditorAdaptersFactoryService);
                // The view's property bag keeps one source per view, and later calls for the same
                // view return that instance.
                return textView.Properties.GetOrCreateSingletonProperty(
                    () => new SytaFenCompletionSource(
                        textView,
                        () => CompletionOptionsStore.Current));
            }
            catch (Exception exception)
            {
                // Any failure is logged under a fixed code and replaced by the disabled source, so
                // completion for the view carries on without SytaFen.
                ExtensionLog.Record("SA-RLY-CMP-001", exception);
                return DisabledCompletionSource.Instance;
            }
        }
    }

    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class SytaFenObjectCompletionTriggerListener : IWpfTextViewCreationListener
    {
        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; set; }

        [Import(AllowDefault = true)]
        internal IAsyncCompletionBroker CompletionBroker { get; set; }

        [Import]
        internal ITextUndoHistoryRegistry UndoHistoryRegistry { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            // The broker import allows a default, so when no broker is available the trigger is
            // silently skipped rather than failing composition.
            if (textView is null || CompletionBroker is null)
                return;
            // The UI-thread check comes after the early returns and before the UI synchronization
            // context is read below.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TextViewCreated));

            SqlEditorDetector.Initialize(EditorAdaptersFactoryService);
            if (!SqlEditorDetector.IsSqlBuffer(textView.TextBuffer))
                return;
            // The trigger posts its work back through this context, so without one no trigger is
            // attached.
            var uiContext = SynchronizationContext.Current;
            if (uiContext is null)
                return;

            // One trigger per view; the last delegate captures the active connection context for
            // this tab each time it is called.
            _ = textView.Properties.GetOrCreateSingletonProperty(
                () => new SytaFenObjectCompletionTrigger(
                    textView,
                    new SsmsCompletionBrokerAdapter(CompletionBroker),
                    action => uiContext.Post(_ => action(), null),
                    DiagnosticsRuntime.CompletionPipeline,
                    UndoHistoryRegistry,
                    () => CompletionOptionsStore.Current,
                    subscribe: true,
                    () => PostEditCompletionCoordinator.CaptureContextGuard(
                        textView,
                        SsmsConnectionContextBridge.TryCaptureActiveContext,
                        SsmsMetadataRuntime.EditorContexts,
                        SsmsTextViewMetadataContext.GetTabId(textView))));
        }
    }
}
