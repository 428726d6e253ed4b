/*
 * Declares the contracts behind go-to-definition. They cover finding the active SQL editor,
 * getting a CREATE script for a target (through a generator that takes an untyped server
 * connection), opening and writing that script in a document, and telling the user when navigation
 * is unavailable. They also cover checking whether a request and source document version are still
 * current before a result is shown. Alongside these are the navigation outcome and publication
 * scope enums and an immutable open-result type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;

namespace SytaFen.SsmsExtension.Navigation
{
    internal interface IActiveSqlTextViewProvider
    {
        /// <summary>
        /// Returns false when there is no SQL view to use; both out views are then not meant to be
        /// read.
        /// </summary>
        bool TryGetView(out IWpfTextView textView, out IVsTextView nativeTextView);
    }

    internal interface IObjectDefinitionScriptSource
    {
        Task<ObjectDefinitionScriptResult> GetCreateScriptAsync(
            MetadataConnectionRequest request,
            ObjectDefinitionTarget target,
            CancellationToken cancellationToken);
    }

    internal interface ISmoCreateScriptGenerator
    {
        ObjectDefinitionScriptResult Generate(
            object serverConnection,
            string databaseName,
            ObjectDefinitionTarget target,
            CancellationToken cancellationToken);
    }

    internal interface IObjectDefinitionDocumentOpener
    {
        Task<ObjectDefinitionDocumentOpenResult> OpenAsync(
            MetadataConnectionRequest request,
            string script,
            CancellationToken cancellationToken);
    }

    internal interface IObjectDefinitionDocumentWriter
    {
        /// <summary>
        /// Reports through its return value whether the script was written into the given document
        /// view.
        /// </summary>
        bool TryWrite(object documentView, string script);
    }

    internal interface IObjectNavigationUserNotifier
    {
        Task ShowUnavailableAsync(string failureStage, CancellationToken cancellationToken);
    }

    internal interface IObjectNavigationPublicationGuard
    {
        /// <summary>
        /// Answers whether results for this request and source document version may still be shown.
        /// </summary>
        Task<bool> IsCurrentAsync(
            MetadataConnectionRequest request,
            int sourceDocumentVersion,
            CancellationToken cancellationToken);
    }

    internal enum ObjectNavigationPublicationScope
    {
        ActiveEditor,
        CapturedEditor
    }

    internal enum ObjectNavigationOutcome
    {
        OpenedDefinition,
        Stale,
        Unavailable,
        Cancelled,
        Failed
    }

    /// <summary>
    /// Immutable result built only through Success or Failure. Success carries no stage or
    /// exception.
    /// </summary>
    internal sealed class ObjectDefinitionDocumentOpenResult
    {
        private ObjectDefinitionDocumentOpenResult(bool opened, string failureStage, Exception failureException)
        {
            Opened = opened;
            FailureStage = failureStage;
            FailureException = failureException;
        }

        internal bool Opened { get; }
        internal string FailureStage { get; }
        internal Exception FailureException { get; }

        internal static ObjectDefinitionDocumentOpenResult Success()
        {
            return new ObjectDefinitionDocumentOpenResult(true, null, null);
        }

        /// <summary>
        /// The stage names where opening failed; the exception is optional.
        /// </summary>
        internal static ObjectDefinitionDocumentOpenResult Failure(string stage, Exception exception = null)
        {
            return new ObjectDefinitionDocumentOpenResult(false, stage, exception);
        }
    }
}
