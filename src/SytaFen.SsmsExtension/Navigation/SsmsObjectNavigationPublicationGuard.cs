/*
 * Checks, on the UI-thread executor, whether a navigation result computed for a request may still
 * be shown. It compares the current connection with the request's connection and checks that the
 * view is open. It also checks that the snapshot version and caret position are unchanged and that
 * the registry accepts the editor-context stamp. The database comparison goes to the trace, and
 * all the checks go to the publication policy. One constructor fixes the active-editor scope with
 * a connection provider that ignores the request, and the other takes an explicit scope and a
 * provider that receives the request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Navigation
{
  internal sealed class SsmsObjectNavigationPublicationGuard :
    IObjectNavigationPublicationGuard
  {
    private readonly IWpfTextView textView;
    private readonly EditorContextRegistry contexts;
    private readonly IUiThreadOperationExecutor uiThread;
    private readonly ObjectNavigationPublicationScope scope;
    private readonly Func<MetadataConnectionRequest, ConnectionContextInfo>
      connectionContextProvider;
    private readonly ObjectNavigationTrace trace;

    /// <summary>
    /// Unless a provider is given, the request is ignored and the active connection comes from the
    /// connection context bridge.
    /// </summary>
    internal SsmsObjectNavigationPublicationGuard(
      IWpfTextView textView,
      EditorContextRegistry contexts,
      ObjectNavigationTrace trace,
      IUiThreadOperationExecutor uiThread = null,
      Func<ConnectionContextInfo> activeConnectionProvider = null)
      : this(
        textView,
        contexts,
        trace,
        ObjectNavigationPublicationScope.ActiveEditor,
        _ => (activeConnectionProvider ??
          SsmsConnectionContextBridge.TryGetActiveContext)(),
        uiThread)
    {
    }

    internal SsmsObjectNavigationPublicationGuard(
      IWpfTextView textView,
      EditorContextRegistry contexts,
      ObjectNavigationTrace trace,
      ObjectNavigationPublicationScope scope,
      Func<MetadataConnectionRequest, ConnectionContextInfo>
        connectionContextProvider,
      IUiThreadOperationExecutor uiThread = null)
    {
      this.textView = textView ?? throw new ArgumentNullException(nameof(textView));
      this.contexts = contexts ?? throw new ArgumentNullException(nameof(contexts));
      this.trace = trace ?? throw new ArgumentNullException(nameof(trace));
      this.uiThread = uiThread ?? SsmsUiThreadOperationExecutor.Instance;
      this.scope = scope;
      this.connectionContextProvider = connectionContextProvider ??
        throw new ArgumentNullException(nameof(connectionContextProvider));
    }

    public Task<bool> IsCurrentAsync(
      MetadataConnectionRequest request,
      int sourceDocumentVersion,
      CancellationToken cancellationToken)
    {
      if (request == null)
        throw new ArgumentNullException(nameof(request));

      // Every view, caret and registry read happens inside this delegate, so all of them run
      // through the same UI-thread executor.
      return uiThread.RunAsync(() =>
      {
        ConnectionContextInfo connection =
          connectionContextProvider(request) ?? ConnectionContextInfo.Unavailable();
        bool databaseMatches = connection.Equals(request.Connection);
        bool viewClosed = textView.IsClosed;
        // A closed view skips the snapshot and caret reads, and both checks become false.
        bool documentMatches = !viewClosed &&
          textView.TextSnapshot.Version.VersionNumber == sourceDocumentVersion;
        bool caretMatches = !viewClosed &&
          textView.Caret.Position.BufferPosition.Position ==
            request.ContextStamp.CaretPosition;
        // Captured scope checks the stamp against the captured context and active scope checks it
        // against the current one. The accepted snapshot itself is discarded.
        bool contextMatches = scope == ObjectNavigationPublicationScope.CapturedEditor
          ? contexts.TryAcceptCaptured(
            request.ContextStamp,
            out EditorContextSnapshot _)
          : contexts.TryAcceptCurrent(
            request.ContextStamp,
            out EditorContextSnapshot _);
        trace.RecordDatabaseIdentity(databaseMatches);
        return ObjectNavigationPublicationPolicy.IsValid(
          scope,
          viewClosed,
          !viewClosed && textView.HasAggregateFocus,
          documentMatches,
          caretMatches,
          contextMatches,
          databaseMatches);
      }, cancellationToken);
    }
  }
}
