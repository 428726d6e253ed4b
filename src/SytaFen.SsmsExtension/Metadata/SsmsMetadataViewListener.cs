/*
 * Watches newly created document text views and, for those whose buffer passes the SQL check,
 * attaches a per-view binding that sends metadata refresh requests while the view has focus. Each
 * binding refreshes when it gains focus. While focused it can also repeat the request from a
 * 10-second timer, which stops when focus is lost. A refresh captures the current connection,
 * records the tab's snapshot version and caret in the shared context registry, binds the request
 * in the active descriptor store and passes it to the refresh controller. Closing the view unhooks
 * its events and removes the tab from the controller, the registry and the store.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Threading;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class SsmsMetadataViewListener : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Kept lazy so the controller is only fetched on the first refresh; on close, Remove is
        /// skipped if no value was ever created.
        /// </summary>
        private readonly Lazy<IMetadataRefreshController> controller;
        private readonly Func<ConnectionContextInfo> connectionContextProvider;
        private readonly Func<ITextBuffer, bool> sqlBufferPredicate;
        private readonly EditorContextRegistry contexts;
        private readonly Func<ITextView, string> tabIdProvider;
        /// <summary>
        /// Null means no periodic refresh, so bindings react only to focus events.
        /// </summary>
        private readonly Func<Action, IDisposable> pulseFactory;

        [Import]
        internal IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; set; }

        /// <summary>
        /// Wires the SSMS runtime services, and uses real timers for pulses.
        /// </summary>
        internal SsmsMetadataViewListener()
        {
            controller = new Lazy<IMetadataRefreshController>(() => SsmsMetadataRuntime.RefreshController);
            connectionContextProvider = SsmsConnectionContextBridge.TryCaptureActiveContext;
            sqlBufferPredicate = SqlEditorDetector.IsSqlBuffer;
            contexts = SsmsMetadataRuntime.EditorContexts;
            tabIdProvider = SsmsTextViewMetadataContext.GetTabId;
            pulseFactory = action => new ActiveEditorPulse(action);
        }

        /// <summary>
        /// Uses a fresh registry, a random 32-hex-digit GUID per tab and no pulse factory.
        /// </summary>
        internal SsmsMetadataViewListener(
            IMetadataRefreshController controller,
            Func<ConnectionContextInfo> connectionContextProvider,
            Func<ITextBuffer, bool> sqlBufferPredicate)
            : this(
                controller,
                connectionContextProvider,
                sqlBufferPredicate,
                new EditorContextRegistry(),
                _ => Guid.NewGuid().ToString("N"),
                null)
        {
        }

        internal SsmsMetadataViewListener(
            IMetadataRefreshController controller,
            Func<ConnectionContextInfo> connectionContextProvider,
            Func<ITextBuffer, bool> sqlBufferPredicate,
            EditorContextRegistry contexts,
            Func<ITextView, string> tabIdProvider,
            Func<Action, IDisposable> pulseFactory = null)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            // Wrapping the given controller keeps the same laziness rule as the default
            // constructor: IsValueCreated stays false until the first RequestRefresh.
            this.controller = new Lazy<IMetadataRefreshController>(() => controller);
            this.connectionContextProvider = connectionContextProvider ?? throw new ArgumentNullException("connectionContextProvider");
            this.sqlBufferPredicate = sqlBufferPredicate ?? throw new ArgumentNullException("sqlBufferPredicate");
            this.contexts = contexts ?? throw new ArgumentNullException("contexts");
            this.tabIdProvider = tabIdProvider ?? throw new ArgumentNullException("tabIdProvider");
            this.pulseFactory = pulseFactory;
        }

        public void TextViewCreated(IWpfTextView textView)
        {
            // Runs for every created view, before Attach consults the SQL predicate.
            SqlEditorDetector.Initialize(EditorAdaptersFactoryService);
            Attach(textView);
        }

        internal void Attach(ITextView textView)
        {
            if (textView == null)
            {
                throw new ArgumentNullException("textView");
            }
            // Non-SQL buffers get no binding and no tab id.
            if (!sqlBufferPredicate(textView.TextBuffer))
            {
                return;
            }

            // The binding is not stored anywhere here; the view's event handlers keep it alive
            // until OnClosed unsubscribes them.
            new ViewBinding(
                textView,
                controller,
                connectionContextProvider,
                contexts,
                tabIdProvider(textView),
                pulseFactory);
        }

        private sealed class ViewBinding
        {
            private readonly ITextView textView;
            private readonly Lazy<IMetadataRefreshController> controller;
            private readonly Func<ConnectionContextInfo> connectionContextProvider;
            private readonly EditorContextRegistry contexts;
            private readonly string tabId;
            private readonly Func<Action, IDisposable> pulseFactory;
            private IDisposable pulse;

            internal ViewBinding(
                ITextView textView,
                Lazy<IMetadataRefreshController> controller,
                Func<ConnectionContextInfo> connectionContextProvider,
                EditorContextRegistry contexts,
                string tabId,
                Func<Action, IDisposable> pulseFactory)
            {
                this.textView = textView;
                this.controller = controller;
                this.connectionContextProvider = connectionContextProvider;
                this.contexts = contexts;
                this.tabId = tabId;
                this.pulseFactory = pulseFactory;

                textView.GotAggregateFocus += OnGotAggregateFocus;
                textView.LostAggregateFocus += OnLostAggregateFocus;
                textView.Closed += OnClosed;

                // Acts as a focus event at attach time, so a view that already has focus refreshes
                // and starts its pulse at once. Without focus, the refresh returns early.
                OnGotAggregateFocus(null, EventArgs.Empty);
            }

            private void OnGotAggregateFocus(object sender, EventArgs eventArgs)
            {
                TryRequestRefresh();
                // The null check stops repeated focus events from starting a second timer.
                if (!textView.IsClosed && textView.HasAggregateFocus && pulse == null)
                {
                    pulse = pulseFactory?.Invoke(TryRequestRefresh);
                }
            }

            private void OnLostAggregateFocus(object sender, EventArgs args)
            {
                pulse?.Dispose();
                pulse = null;
            }

            private void OnClosed(object sender, EventArgs eventArgs)
            {
                textView.GotAggregateFocus -= OnGotAggregateFocus;
                textView.LostAggregateFocus -= OnLostAggregateFocus;
                textView.Closed -= OnClosed;
                // Reuses the focus-loss handler to stop any running pulse before the tab's state
                // is removed.
                OnLostAggregateFocus(sender, eventArgs);

                try
                {
                    // A controller that was never created holds nothing for this tab, and this
                    // check avoids creating it just to remove an entry.
                    if (controller.IsValueCreated)
                    {
                        controller.Value.Remove(tabId);
                    }
                }
                catch (Exception error)
                {
                    ExtensionLog.Record("metadata-refresh-remove", error);
                }
                // Reached even if the controller's Remove threw, so the registry and store entries
                // are still cleared.
                contexts.Remove(tabId);
                SsmsActiveConnectionDescriptorStore.Remove(tabId);
            }

            private void TryRequestRefresh()
            {
                // Also covers timer ticks that arrive after the view closed or lost focus.
                if (textView.IsClosed || !textView.HasAggregateFocus)
                {
                    return;
                }

                // The view is remembered before the other checks, so it is recorded even when no
                // request follows.
                LiveSqlEditorContext.Remember(textView);
                try
                {
                    ITextSnapshot snapshot = textView.TextSnapshot;
                    SnapshotPoint caret = textView.Caret.Position.BufferPosition;
                    // The caret can report a point in a different buffer than the view's snapshot.
                    // No request is made then.
                    if (caret.Snapshot.TextBuffer != snapshot.TextBuffer)
                    {
                        return;
                    }
                    // Positive tracking keeps the caret after any text inserted at its position
                    // between versions.
                    caret = caret.TranslateTo(snapshot, PointTrackingMode.Positive);

                    ConnectionContextInfo connection =
                        connectionContextProvider() ?? ConnectionContextInfo.Unavailable();
                    if (!connection.IsMetadataAvailable)
                    {
                        return;
                    }

                    // The registry records this tab's version, caret offset and connection, and
                    // returns a stamp that identifies the request.
                    var contextResult = contexts.Refresh(
                        tabId,
                        snapshot.Version.VersionNumber,
                        caret.Position,
                        connection);
                    MetadataConnectionRequest request =
                        new MetadataConnectionRequest(contextResult.Stamp, connection);
                    // Binding first means the store already holds the request's descriptor when
                    // the controller receives it.
                    SsmsActiveConnectionDescriptorStore.Bind(request);
                    controller.Value.RequestRefresh(request);
                }
                catch (Exception error)
                {
                    ExtensionLog.Record("metadata-refresh-request", error);
                }
            }
        }

        private sealed class ActiveEditorPulse : IDisposable
        {
            private readonly DispatcherTimer timer;
            private readonly EventHandler handler;

            internal ActiveEditorPulse(Action action)
            {
                // Background priority lets ticks yield to input and rendering on the dispatcher of
                // the thread that created the timer.
                timer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(10)
                };
                // The delegate is kept in a field so Dispose can unsubscribe the same instance.
                handler = (sender, args) => action();
                timer.Tick += handler;
                timer.Start();
            }

            public void Dispose()
            {
                timer.Stop();
                timer.Tick -= handler;
            }
        }
    }
}
