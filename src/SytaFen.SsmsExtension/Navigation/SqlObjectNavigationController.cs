/*
 * Turns Control plus mouse-over on a SQL query editor into an underlined link and cursor change,
 * and turns a single Control-click into a definition navigation request. The mouse, key and tagger
 * providers each call one factory, which keeps a single controller per text view, so hover state,
 * the parsed reference map and cancellation are shared across all three. Every buffer change
 * starts a background parse whose result is accepted only if it is still the newest one. Hover and
 * click both resolve through the same pipeline: reference map, caret-based editor context, a
 * compatible metadata snapshot, then the resolver. A successful click binds the connection request
 * and hands the target to the navigation coordinator without waiting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;
using SytaFen.SsmsExtension.Metadata;

namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>Tracks Control-hover object links and dispatches definition navigation for a SQL Query editor view.</summary>
    internal sealed class SqlObjectNavigationController : ITagger<ClassificationTag>, IDisposable
    {
        /// <summary>
        /// Used both as the classification type name looked up in the constructor and as the name
        /// of the underline format definition, so the two stay linked only while they use this same
        /// constant.
        /// </summary>
        internal const string MarkerType = "SytaFen object definition link";

        private readonly IWpfTextView textView;
        private readonly Func<bool> enabledProvider;
        private readonly Func<ConnectionContextInfo?> connectionContextProvider;
        private readonly EditorContextRegistry contexts;
        private readonly MetadataSnapshotStore snapshots;
        private readonly string tabId;
        private readonly SqlObjectReferenceParser parser;
        private readonly ObjectDefinitionResolver resolver;
        private readonly ObjectDefinitionNavigationCoordinator coordinator;
        private readonly ObjectNavigationTrace trace;
        private readonly IUiThreadOperationExecutor uiThread;
        private readonly IObjectNavigationPublicationGuard publicationGuard;
        private readonly ClassificationTag classificationTag;
        /// <summary>
        /// Cancelled and replaced on each new parse, so only the latest background parse can run to
        /// completion without cancellation.
        /// </summary>
        private CancellationTokenSource? parseCancellation;
        /// <summary>
        /// Cancelled on edits, focus loss and the next click; a new source is created per click
        /// after disposing the previous one.
        /// </summary>
        private CancellationTokenSource? navigationCancellation;
        /// <summary>
        /// Null while a parse is pending, and hover resolution fails until a parse for the current
        /// snapshot version is applied.
        /// </summary>
        private SqlObjectReferenceMap? referenceMap;
        /// <summary>
        /// At most one span is underlined at a time; GetTags reports only this span.
        /// </summary>
        private SnapshotSpan? activeSpan;
        /// <summary>
        /// -1 means no known mouse position, for example after leaving the text area, an edit or
        /// focus loss, so Control presses and finished parses do not re-resolve a stale offset.
        /// </summary>
        private int lastMousePosition = -1;
        /// <summary>
        /// Cursor saved when the controller first sets the hand cursor, restored by ClearHover only
        /// while ownsCursor is true.
        /// </summary>
        private Cursor? previousCursor;
        private bool ownsCursor;
        /// <summary>
        /// Incremented by each StartParse; a parse result is applied only if its captured
        /// generation still equals this value.
        /// </summary>
        private long parseGeneration;
        private bool disposed;

        /// <summary>
        /// Production entry point that wires the runtime singletons, the options flag and the
        /// active connection capture into the testable constructor, passing null so a default
        /// publication guard is built.
        /// </summary>
        internal SqlObjectNavigationController(
            IWpfTextView textView,
            IClassificationType classificationType)
            : this(
                textView,
                delegate { return ObjectNavigationOptionsStore.Enabled; },
                SsmsConnectionContextBridge.TryCaptureActiveContext,
                SsmsMetadataRuntime.EditorContexts,
                SsmsMetadataRuntime.Snapshots,
                SsmsTextViewMetadataContext.GetTabId(textView),
                new SqlObjectReferenceParser(),
                new ObjectDefinitionResolver(),
                ObjectDefinitionNavigationRuntime.Coordinator,
                DiagnosticsRuntime.ObjectNavigation,
                SsmsUiThreadOperationExecutor.Instance,
                null,
                classificationType)
        {
        }

        /// <summary>
        /// Every dependency is required; a missing argument or a blank tab id throws before any
        /// event is hooked, so a half-built controller never receives editor events.
        /// </summary>
        internal SqlObjectNavigationController(
            IWpfTextView textView,
            Func<bool> enabledProvider,
            Func<ConnectionContextInfo?> connectionContextProvider,
            EditorContextRegistry contexts,
            MetadataSnapshotStore snapshots,
            string tabId,
            SqlObjectReferenceParser parser,
            ObjectDefinitionResolver resolver,
            ObjectDefinitionNavigationCoordinator coordinator,
            ObjectNavigationTrace trace,
            IUiThreadOperationExecutor uiThread,
            IObjectNavigationPublicationGuard? publicationGuard,
            IClassificationType classificationType)
        {
            this.textView = textView ?? throw new ArgumentNullException("textView");
            this.enabledProvider = enabledProvider
                ?? throw new ArgumentNullException("enabledProvider");
            this.connectionContextProvider = connectionContextProvider
                ?? throw new ArgumentNullException("connectionContextProvider");
            this.contexts = contexts
                ?? throw new ArgumentNullException("contexts");
            this.snapshots = snapshots
                ?? throw new ArgumentNullException("snapshots");
            this.tabId = string.IsNullOrWhiteSpace(tabId)
                ? throw new ArgumentException(
                    "A tab identifier is required.",
                    "tabId")
                : tabId;
            this.parser = parser ?? throw new ArgumentNullException("parser");
            this.resolver = resolver ?? throw new ArgumentNullException("resolver");
            this.coordinator = coordinator
                ?? throw new ArgumentNullException("coordinator");
            this.trace = trace ?? throw new ArgumentNullException("trace");
            this.uiThread = uiThread
                ?? throw new ArgumentNullException("uiThread");
            classificationTag = new ClassificationTag(classificationType
                ?? throw new ArgumentNullException("classificationType"));
            // When no guard is supplied, one is built from the same view, registry, trace and UI
            // executor the controller uses.
            this.publicationGuard = publicationGuard
                ?? new SsmsObjectNavigationPublicationGuard(
                    textView,
                    contexts,
                    trace,
                    uiThread,
                    null);
            // These handlers are removed again in Dispose, which Closed triggers, so the view does
            // not keep calling a disposed controller.
            textView.TextBuffer.Changed += OnBufferChanged;
            textView.LostAggregateFocus += OnLostAggregateFocus;
            textView.Closed += OnClosed;
            // Parsing starts immediately so the reference map is usually ready before the first
            // Control-hover.
            StartParse(textView.TextSnapshot);
        }

        public event EventHandler<SnapshotSpanEventArgs>? TagsChanged;

        /// <summary>
        /// Yields at most one tag: the active hover span, mapped to the snapshot of the requested
        /// spans and only if it overlaps them.
        /// </summary>
        public IEnumerable<ITagSpan<ClassificationTag>> GetTags(
            NormalizedSnapshotSpanCollection spans)
        {
            if (spans == null || spans.Count == 0 || activeSpan == null)
            {
                yield break;
            }
            SnapshotSpan translated;
            try
            {
                // All spans in a normalized collection share one snapshot, so the first is used;
                // TranslateTo throws ArgumentException when that snapshot belongs to another
                // buffer or an older version, and then nothing is tagged.
                translated = activeSpan.Value.TranslateTo(
                    spans[0].Snapshot,
                    SpanTrackingMode.EdgeExclusive);
            }
            catch (ArgumentException)
            {
                yield break;
            }
            if (spans.IntersectsWith(translated))
            {
                yield return new TagSpan<ClassificationTag>(
                    translated,
                    classificationTag);
            }
        }

        /// <summary>
        /// Called by the mouse processor with a buffer offset; any modifier set other than exactly
        /// Control records a rejected hover and removes the link.
        /// </summary>
        internal void OnMouseMove(int position, ModifierKeys modifiers)
        {
            if (disposed)
            {
                return;
            }
            lastMousePosition = position;
            if (!IsControlOnly(modifiers))
            {
                trace.RecordHover(
                    true,
                    false,
                    false,
                    0,
                    false,
                    null,
                    false,
                    0);
                ClearHover();
                return;
            }
            TryResolveHover(position);
        }

        internal void OnMouseLeave()
        {
            lastMousePosition = -1;
            ClearHover();
        }

        /// <summary>
        /// Lets the link appear when Control is pressed while the mouse is already resting over
        /// text; Keyboard.Modifiers is checked so Control combined with Shift or Alt does not
        /// count.
        /// </summary>
        internal void OnControlPressed()
        {
            if (lastMousePosition >= 0
                && Keyboard.Modifiers == ModifierKeys.Control)
            {
                TryResolveHover(lastMousePosition);
            }
        }

        internal void OnControlReleased()
        {
            ClearHover();
        }

        /// <summary>
        /// Returns true only when navigation was dispatched, which tells the mouse processor to
        /// mark the click handled; every other outcome returns false so the editor processes the
        /// click normally.
        /// </summary>
        internal bool TryNavigate(
            int position,
            ModifierKeys modifiers,
            int clickCount)
        {
            if (disposed
                || !IsNavigationGesture(modifiers, clickCount)
                || !TryResolve(
                    position,
                    out ObjectDefinitionTarget? target,
                    out MetadataConnectionRequest? request))
            {
                trace.RecordClick(false);
                return false;
            }
            // A resolved target still fails here if the request cannot be bound as the active
            // connection descriptor; the hover is cleared so the link does not stay visible after
            // a click that did nothing.
            if (!SsmsActiveConnectionDescriptorStore.Bind(request))
            {
                trace.RecordClick(false);
                ClearHover();
                return false;
            }
            trace.RecordClick(true);
            ClearHover();
            // Cancels any navigation still running from an earlier click, so two quick clicks
            // leave only the latest request alive.
            navigationCancellation?.Cancel();
            navigationCancellation?.Dispose();
            navigationCancellation = new CancellationTokenSource();
            // The text version at the moment of the click travels with the request to the
            // coordinator.
            int sourceVersion = textView.TextSnapshot.Version.VersionNumber;
            CancellationToken cancellationToken = navigationCancellation.Token;
            // Not awaited on purpose of the caller's flow: the click handler returns at once, and
            // NavigateContainedAsync catches its own exceptions.
            NavigateContainedAsync(
                request!,
                target!,
                sourceVersion,
                cancellationToken);
            return true;
        }

        /// <summary>
        /// Exact equality, so Control+Shift or Control+Alt are not treated as Control.
        /// </summary>
        internal static bool IsControlOnly(ModifierKeys modifiers)
        {
            return modifiers == ModifierKeys.Control;
        }

        /// <summary>
        /// A double-click reports ClickCount 2 and therefore never navigates, leaving word
        /// selection to the editor.
        /// </summary>
        internal static bool IsNavigationGesture(
            ModifierKeys modifiers,
            int clickCount)
        {
            return IsControlOnly(modifiers) && clickCount == 1;
        }

        /// <summary>
        /// Wraps the coordinator call so any failure, including cancellation, is logged instead of
        /// escaping from an unobserved task.
        /// </summary>
        private async Task NavigateContainedAsync(
            MetadataConnectionRequest request,
            ObjectDefinitionTarget target,
            int sourceVersion,
            CancellationToken cancellationToken)
        {
            try
            {
                await coordinator.NavigateAsync(
                    publicationGuard,
                    request,
                    target,
                    sourceVersion,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("object-navigation-dispatch", exception);
            }
        }

        /// <summary>
        /// Resolves the offset under the mouse and underlines the referenced object's span, or
        /// clears the link when resolution fails.
        /// </summary>
        private void TryResolveHover(int position)
        {
            if (!TryResolve(
                position,
                out ObjectDefinitionTarget? target,
                out _))
            {
                ClearHover();
                return;
            }
            // The span offsets come from a reference map whose version TryResolve has just matched
            // to this snapshot, so they apply to it directly.
            ITextSnapshot snapshot = textView.TextSnapshot;
            SetHover(new SnapshotSpan(
                snapshot,
                target!.ReferenceStart,
                target.ReferenceLength));
        }

        /// <summary>
        /// Shared by hover and click; sets both outputs only on success, and records a hover trace
        /// at each rejecting stage with a different flag pattern so the trace shows where
        /// resolution stopped.
        /// </summary>
        private bool TryResolve(
            int position,
            out ObjectDefinitionTarget? target,
            out MetadataConnectionRequest? request)
        {
            target = null;
            request = null;
            ITextSnapshot snapshot = textView.TextSnapshot;
            // The map version check means a hover between an edit and its finished parse is
            // rejected rather than resolved against offsets from older text.
            if (!enabledProvider.Invoke()
                || textView.IsClosed
                || !textView.HasAggregateFocus
                || position < 0
                || position >= snapshot.Length
                || referenceMap == null
                || referenceMap.DocumentVersion != snapshot.Version.VersionNumber)
            {
                trace.RecordHover(
                    true,
                    true,
                    false,
                    0,
                    false,
                    null,
                    false,
                    0);
                return false;
            }
            // A null from the provider is treated the same as an unavailable connection.
            ConnectionContextInfo connection = connectionContextProvider.Invoke()
                ?? ConnectionContextInfo.Unavailable();
            if (!connection.IsMetadataAvailable)
            {
                trace.RecordHover(
                    true,
                    true,
                    true,
                    0,
                    false,
                    null,
                    false,
                    0);
                return false;
            }
            // The editor context is refreshed at the caret, not at the mouse offset; the caret
            // must be in this view's buffer or resolution stops without a trace entry.
            SnapshotPoint bufferCaret = textView.Caret.Position.BufferPosition;
            if (bufferCaret.Snapshot.TextBuffer != snapshot.TextBuffer)
            {
                return false;
            }
            // Positive tracking maps the caret onto the current snapshot; an insertion exactly at
            // the caret puts the point after the inserted text.
            SnapshotPoint point = bufferCaret.TranslateTo(
                snapshot,
                PointTrackingMode.Positive);
            EditorContextSnapshot context = contexts.Refresh(
                tabId,
                snapshot.Version.VersionNumber,
                point.Position,
                connection);
            // Metadata is used only if the store holds a snapshot compatible with the freshly
            // refreshed context stamp.
            if (!snapshots.TryGetCompatible(context.Stamp, out MetadataSnapshot? metadata))
            {
                trace.RecordHover(
                    true,
                    true,
                    true,
                    0,
                    false,
                    null,
                    false,
                    0);
                return false;
            }
            // The resolver works on the mouse offset against the parsed map and the metadata, and
            // reports match counts and acceptance flags that go straight into the trace.
            ObjectDefinitionResolution resolution = resolver.Resolve(
                position,
                referenceMap,
                metadata!,
                context.Stamp);
            target = resolution.Target;
            trace.RecordHover(
                true,
                true,
                resolution.LexicalContextAccepted,
                resolution.MetadataMatchCount,
                resolution.IsResolved,
                target?.Kind,
                resolution.SafeSnapshotAccepted,
                target?.ObjectId ?? 0);
            // A resolution without a target still produced a full trace entry above but yields no
            // link.
            if (target == null)
            {
                return false;
            }
            request = new MetadataConnectionRequest(
                context.Stamp,
                connection);
            return true;
        }

        /// <summary>
        /// Skips all work when the same span is already active, so repeated mouse moves over one
        /// reference do not raise TagsChanged each time.
        /// </summary>
        private void SetHover(SnapshotSpan span)
        {
            if (activeSpan.HasValue && activeSpan.Value.Equals(span))
            {
                return;
            }
            activeSpan = span;
            // The original cursor is captured only on the first hover, so moving between two links
            // does not save the hand cursor as the one to restore.
            if (!ownsCursor)
            {
                previousCursor = textView.VisualElement.Cursor;
                ownsCursor = true;
            }
            textView.VisualElement.Cursor = Cursors.Hand;
            RaiseTagsChanged();
        }

        /// <summary>
        /// Raises TagsChanged only when a span was active, but always releases cursor ownership.
        /// </summary>
        private void ClearHover()
        {
            bool changed = activeSpan.HasValue;
            activeSpan = null;
            if (ownsCursor)
            {
                // The saved cursor is restored only if the hand cursor is still in place, so a
                // cursor set by other code after the hover is left alone.
                if (ReferenceEquals(textView.VisualElement.Cursor, Cursors.Hand))
                {
                    textView.VisualElement.Cursor = previousCursor;
                }
                previousCursor = null;
                ownsCursor = false;
            }
            if (changed)
            {
                RaiseTagsChanged();
            }
        }

        /// <summary>
        /// Invalidates the whole snapshot rather than old and new spans, which covers both the
        /// removed and the added underline in one event.
        /// </summary>
        private void RaiseTagsChanged()
        {
            ITextSnapshot snapshot = textView.TextSnapshot;
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(
                new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }

        /// <summary>
        /// Any edit makes offsets, the hover and a pending navigation stale, so all three are
        /// dropped and a parse of the new snapshot begins.
        /// </summary>
        private void OnBufferChanged(object sender, TextContentChangedEventArgs eventArgs)
        {
            ClearHover();
            lastMousePosition = -1;
            navigationCancellation?.Cancel();
            StartParse(eventArgs.After);
        }

        /// <summary>
        /// Besides clearing hover state, tells the context registry that this tab is no longer the
        /// active editor.
        /// </summary>
        private void OnLostAggregateFocus(object? sender, EventArgs eventArgs)
        {
            ClearHover();
            lastMousePosition = -1;
            navigationCancellation?.Cancel();
            contexts.Deactivate(tabId);
        }

        private void OnClosed(object? sender, EventArgs eventArgs)
        {
            Dispose();
        }

        /// <summary>
        /// Runs on the UI thread: the text and version are captured here so the background parse
        /// works on a fixed string, not a live buffer.
        /// </summary>
        private void StartParse(ITextSnapshot snapshot)
        {
            parseCancellation?.Cancel();
            parseCancellation?.Dispose();
            parseCancellation = new CancellationTokenSource();
            referenceMap = null;
            // Example: two quick edits start generations 4 and 5; if parse 4 finishes last it sees
            // parseGeneration 5 and its map is discarded.
            long generation = ++parseGeneration;
            string text = snapshot.GetText();
            int version = snapshot.Version.VersionNumber;
            ParseContainedAsync(
                text,
                version,
                generation,
                parseCancellation.Token);
        }

        /// <summary>
        /// Parses on the thread pool, then applies the result through the UI executor; cancellation
        /// ends silently and any other exception is logged.
        /// </summary>
        private async Task ParseContainedAsync(
            string text,
            int version,
            long generation,
            CancellationToken cancellationToken)
        {
            try
            {
                SqlObjectReferenceMap parsed = await Task.Run(
                    () => parser.Parse(
                        text,
                        version,
                        cancellationToken),
                cancellationToken).ConfigureAwait(false);
                // The map is accepted only if the controller is alive, no newer parse started and
                // the view still shows the parsed version, since all three can change while
                // parsing.
                await uiThread.RunAsync(delegate
                {
                    if (!disposed
                        && generation == parseGeneration
                        && textView.TextSnapshot.Version.VersionNumber == version)
                    {
                        referenceMap = parsed;
                        // Shows the link as soon as the map lands when Control is held over text;
                        // after an edit lastMousePosition is -1, so this fires only once the mouse
                        // has moved again.
                        if (lastMousePosition >= 0
                            && Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            TryResolveHover(lastMousePosition);
                        }
                    }
                    return true;
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("object-navigation-parse", exception);
            }
        }

        /// <summary>
        /// Safe to call more than once; unhooks view events, cancels both background operations and
        /// restores the cursor.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            textView.TextBuffer.Changed -= OnBufferChanged;
            textView.LostAggregateFocus -= OnLostAggregateFocus;
            textView.Closed -= OnClosed;
            parseCancellation?.Cancel();
            parseCancellation?.Dispose();
            navigationCancellation?.Cancel();
            navigationCancellation?.Dispose();
            ClearHover();
        }
    }

    /// <summary>Detects control-only mouse gestures inside textual SQL editors.</summary>
    internal sealed class SqlObjectNavigationMouseProcessor : MouseProcessorBase
    {
        /// <summary>
        /// Translates WPF mouse events into buffer offsets for the shared controller; positions
        /// outside any text are reported as leaving.
        /// </summary>
        private readonly IWpfTextView textView;
        private readonly SqlObjectNavigationController controller;

        internal SqlObjectNavigationMouseProcessor(
            IWpfTextView textView,
            SqlObjectNavigationController controller)
        {
            this.textView = textView;
            this.controller = controller;
        }

        /// <summary>
        /// A move over blank space past the end of a line or below the last line yields no buffer
        /// position, and is treated like leaving the text, which clears the link.
        /// </summary>
        public override void PreprocessMouseMove(MouseEventArgs e)
        {
            Microsoft.VisualStudio.Text.SnapshotPoint? position = TryGetBufferPosition(e);
            if (position.HasValue)
            {
                controller.OnMouseMove(position.Value.Position, Keyboard.Modifiers);
                return;
            }
            controller.OnMouseLeave();
        }

        public override void PreprocessMouseLeave(MouseEventArgs e)
        {
            controller.OnMouseLeave();
        }

        /// <summary>
        /// Marks the event handled only when navigation was dispatched, so the caret-placing click
        /// of the editor is suppressed just for link clicks.
        /// </summary>
        public override void PreprocessMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Microsoft.VisualStudio.Text.SnapshotPoint? position = TryGetBufferPosition(e);
            if (position.HasValue && controller.TryNavigate(
                position.Value.Position,
                Keyboard.Modifiers,
                e.ClickCount))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns null for a closed view, for a Y coordinate with no formatted line, or for an X
        /// coordinate outside that line's text.
        /// </summary>
        private Microsoft.VisualStudio.Text.SnapshotPoint? TryGetBufferPosition(MouseEventArgs e)
        {
            if (textView.IsClosed || textView.TextViewLines == null)
            {
                return null;
            }
            // Mouse coordinates are relative to the visual element, while the text lines use
            // layout coordinates, so the viewport offsets are added; with ViewportTop 200 a click
            // at Y 15 looks up the line at 215.
            Point point = e.GetPosition(textView.VisualElement);
            return textView.TextViewLines.GetTextViewLineContainingYCoordinate(
                point.Y + textView.ViewportTop)?.GetBufferPositionFromXCoordinate(
                    point.X + textView.ViewportLeft);
        }
    }

    /// <summary>Forwards Control key presses and releases to the navigation controller.</summary>
    internal sealed class SqlObjectNavigationKeyProcessor : KeyProcessor
    {
        private readonly SqlObjectNavigationController controller;

        internal SqlObjectNavigationKeyProcessor(SqlObjectNavigationController controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// Both physical Control keys are forwarded; the controller itself checks that no other
        /// modifier is held.
        /// </summary>
        public override void KeyDown(KeyEventArgs args)
        {
            if (args.Key == Key.LeftCtrl || args.Key == Key.RightCtrl)
            {
                controller.OnControlPressed();
            }
        }

        public override void KeyUp(KeyEventArgs args)
        {
            if (args.Key == Key.LeftCtrl || args.Key == Key.RightCtrl)
            {
                controller.OnControlReleased();
            }
        }
    }

    /// <summary>Owns one tagger and interaction surface for a SQL Query text view.</summary>
    internal static class SqlObjectNavigationControllerFactory
    {
        /// <summary>
        /// Stores the controller as a singleton property of the view, so whichever provider runs
        /// first creates it and the others receive the same instance.
        /// </summary>
        internal static SqlObjectNavigationController GetOrCreate(
            IWpfTextView textView,
            IClassificationTypeRegistryService classifications)
        {
            if (classifications == null)
            {
                throw new ArgumentNullException("classifications");
            }
            // If the classification registry has no type with the marker name, the lookup yields
            // null and the controller constructor rejects it.
            return textView.Properties.GetOrCreateSingletonProperty(
                delegate
                {
                    return new SqlObjectNavigationController(
                        textView,
                        classifications.GetClassificationType(
                            SqlObjectNavigationController.MarkerType));
                });
        }
    }

    /// <summary>MEF provider binding the Control gesture processor to SQL buffers.</summary>
    [Export(typeof(IMouseProcessorProvider))]
    [Name("SytaFen object navigation mouse processor")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class SqlObjectNavigationMouseProcessorProvider : IMouseProcessorProvider
    {
        [Import]
        internal IVsEditorAdaptersFactoryService? EditorAdaptersFactoryService { get; set; }

        [Import]
        internal IClassificationTypeRegistryService? ClassificationRegistry { get; set; }

        /// <summary>
        /// The provider is offered every text document view, so the SQL buffer check decides
        /// whether a processor is attached at all; returning null attaches nothing.
        /// </summary>
        public IMouseProcessor? GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            SqlEditorDetector.Initialize(EditorAdaptersFactoryService);
            if (!SqlEditorDetector.IsSqlBuffer(wpfTextView.TextBuffer))
            {
                return null;
            }
            return new SqlObjectNavigationMouseProcessor(
                wpfTextView,
                SqlObjectNavigationControllerFactory.GetOrCreate(
                    wpfTextView,
                    ClassificationRegistry!));
        }
    }

    /// <summary>MEF provider binding the key observer to SQL document buffers.</summary>
    [Export(typeof(IKeyProcessorProvider))]
    [Name("SytaFen object navigation key processor")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class SqlObjectNavigationKeyProcessorProvider : IKeyProcessorProvider
    {
        [Import]
        internal IVsEditorAdaptersFactoryService? EditorAdaptersFactoryService { get; set; }

        [Import]
        internal IClassificationTypeRegistryService? ClassificationRegistry { get; set; }

        /// <summary>
        /// Uses the same detector check and factory as the mouse provider, so Control key events
        /// reach the controller that holds the hover state.
        /// </summary>
        public KeyProcessor? GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            SqlEditorDetector.Initialize(EditorAdaptersFactoryService);
            if (!SqlEditorDetector.IsSqlBuffer(wpfTextView.TextBuffer))
            {
                return null;
            }
            return new SqlObjectNavigationKeyProcessor(
                SqlObjectNavigationControllerFactory.GetOrCreate(
                    wpfTextView,
                    ClassificationRegistry!));
        }
    }

    /// <summary>MEF tagger provider for contained hover marking.</summary>
    [Export(typeof(IViewTaggerProvider))]
    [Name("SytaFen object navigation tagger")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TagType(typeof(ClassificationTag))]
    internal sealed class SqlObjectNavigationTaggerProvider : IViewTaggerProvider
    {
        [Import]
        internal IVsEditorAdaptersFactoryService? EditorAdaptersFactoryService { get; set; }

        [Import]
        internal IClassificationTypeRegistryService? ClassificationRegistry { get; set; }

        /// <summary>
        /// Only the view's own top buffer and only ClassificationTag requests get a tagger, and
        /// only the shared controller is returned.
        /// </summary>
        public ITagger<T>? CreateTagger<T>(ITextView textView, ITextBuffer buffer)
            where T : ITag
        {
            IWpfTextView? wpfTextView = textView as IWpfTextView;
            if (wpfTextView == null
                || buffer != textView.TextBuffer
                || typeof(T) != typeof(ClassificationTag))
            {
                return null;
            }
            SqlEditorDetector.Initialize(EditorAdaptersFactoryService);
            if (!SqlEditorDetector.IsSqlBuffer(buffer))
            {
                return null;
            }
            // The controller implements ITagger of ClassificationTag, and T was checked to equal
            // that type above, so the cast through object succeeds.
            return (ITagger<T>)(object)SqlObjectNavigationControllerFactory.GetOrCreate(
                wpfTextView,
                ClassificationRegistry!);
        }
    }

    /// <summary>Underline format for object-link marking.</summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = SqlObjectNavigationController.MarkerType)]
    [Name(SqlObjectNavigationController.MarkerType)]
    [UserVisible(false)]
    internal sealed class SqlObjectNavigationMarkerFormatDefinition
        : ClassificationFormatDefinition
    {
        /// <summary>
        /// Hidden from user settings; spans tagged with the marker classification are drawn
        /// underlined.
        /// </summary>
        internal SqlObjectNavigationMarkerFormatDefinition()
        {
            TextDecorations = System.Windows.TextDecorations.Underline;
        }
    }
}
