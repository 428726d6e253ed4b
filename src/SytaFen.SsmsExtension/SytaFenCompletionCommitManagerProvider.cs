/*
 * Provides the editor's async completion system, through MEF, with one SytaFen commit manager per
 * editable text view. GetOrCreate stores that manager in the view's property bag, so later calls
 * for the same view get the first instance back. When a completion broker was imported and the
 * view is a WPF view, the manager also gets an alter-category handoff. That handoff posts actions
 * to the view's dispatcher at background priority and captures a context guard tied to the view's
 * tab.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace SytaFen.SsmsExtension
{
    [Export(typeof(IAsyncCompletionCommitManagerProvider))]
    [Name("SytaFen commit manager")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class SytaFenCompletionCommitManagerProvider : IAsyncCompletionCommitManagerProvider
    {
        [Import]
        internal ITextUndoHistoryRegistry UndoHistoryRegistry { get; set; }

        /// <summary>
        /// AllowDefault lets composition succeed when no broker is exported; the property is then
        /// null and no handoff is built.
        /// </summary>
        [Import(AllowDefault = true)]
        internal IAsyncCompletionBroker CompletionBroker { get; set; }

        public IAsyncCompletionCommitManager GetOrCreate(ITextView textView)
        {
            return textView.Properties.GetOrCreateSingletonProperty(() =>
                new SytaFenCompletionCommitManager(
                    textView,
                    UndoHistoryRegistry,
                    alterCategoryCompletionHandoff: CreateAlterCategoryCompletionHandoff(textView)));
        }

        private IAlterCategoryCompletionHandoff CreateAlterCategoryCompletionHandoff(ITextView textView)
        {
            // Without a broker, or without a WPF view whose dispatcher can run posted actions, the
            // commit manager is given a null handoff.
            if (CompletionBroker == null || !(textView is IWpfTextView wpfTextView))
            {
                return null;
            }

            return new AlterCategoryCompletionHandoff(
                textView,
                new SsmsCompletionBrokerAdapter(CompletionBroker),
                action => wpfTextView.VisualElement.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    action),
                () => PostEditCompletionCoordinator.CaptureContextGuard(
                    textView,
                    SsmsConnectionContextBridge.TryCaptureActiveContext,
                    Metadata.SsmsMetadataRuntime.EditorContexts,
                    Metadata.SsmsTextViewMetadataContext.GetTabId(textView)));
        }
    }
}
