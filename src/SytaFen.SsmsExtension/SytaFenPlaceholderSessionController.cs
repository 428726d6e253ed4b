/*
 * Runs Tab, Shift+Tab and Escape navigation over inserted value placeholders in a WPF text view.
 * TryStart finds or creates the view's single controller in the view's property bag and starts a
 * PlaceholderSession for the given ranges. Keys reach HandleKey through the exported key processor
 * or through the static command handoff. Buffer changes and user caret moves are passed to the
 * session, and any change it rejects detaches the controller from the buffer. OwnsInput decides
 * whether a key belongs to the session, so unrelated input passes through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Input;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using SytaFen.Core.Completion;

namespace SytaFen.SsmsExtension
{
    /// <summary>
    /// Owns navigation through one keyboard value-placeholder session. The
    /// domain session validates ranges and stale buffer changes; this adapter
    /// only connects it to VisualStudio text and key events.
    /// </summary>
    internal sealed class SytaFenPlaceholderSessionController
    {
        /// <summary>
        /// The controller is stored in this view's Properties under its own type, so each view has
        /// at most one.
        /// </summary>
        private readonly IWpfTextView textView;
        private ITextBuffer buffer;
        private PlaceholderSession session;
        /// <summary>
        /// True while Select moves the caret, so OnCaretPositionChanged ignores moves the
        /// controller makes itself.
        /// </summary>
        private bool movingSelection;

        private SytaFenPlaceholderSessionController(IWpfTextView textView)
        {
            this.textView = textView;
            textView.Caret.PositionChanged += OnCaretPositionChanged;
            textView.Closed += OnTextViewClosed;
        }

        internal static bool TryStart(
            ITextView textView,
            ITextBuffer buffer,
            int documentVersion,
            IReadOnlyList<PlaceholderRange> ranges)
        {
            var wpfView = textView as IWpfTextView;
            // Rejects non-WPF views, empty range lists and a buffer that is not the view's own
            // buffer.
            if (wpfView == null || ranges == null || ranges.Count == 0 || wpfView.TextBuffer != buffer)
            {
                return false;
            }

            // Reuses the view's existing controller. Start then replaces any earlier session on
            // it.
            var controller = wpfView.Properties.GetOrCreateSingletonProperty(() => new SytaFenPlaceholderSessionController(wpfView));
            return controller.Start(buffer, documentVersion, ranges);
        }

        /// <summary>
        /// Returns true when the active placeholder session owned the key event.
        /// A false result must leave the SSMS/VS command and key chain untouched.
        /// </summary>
        internal bool HandleKey(Key key, ModifierKeys modifiers)
        {
            if (!OwnsInput)
            {
                return false;
            }

            PlaceholderNavigation navigation;
            if (key == Key.Escape)
            {
                navigation = PlaceholderNavigation.Escape;
            }
            else if (key == Key.Tab)
            {
                // Tab combined with any modifier other than Shift, such as Ctrl+Tab, is not
                // handled.
                if ((modifiers & ~ModifierKeys.Shift) != 0)
                {
                    return false;
                }

                navigation = (modifiers & ModifierKeys.Shift) == 0
                    ? PlaceholderNavigation.Next
                    : PlaceholderNavigation.Previous;
            }
            else
            {
                return false;
            }

            var activeCaret = textView.Caret.Position.BufferPosition;
            // Captured before TryNavigate, which may end the session, so the key that ends it is
            // still reported as handled.
            var wasActive = session.IsActive;
            PlaceholderRange selection;
            if (session.TryNavigate(navigation, buffer, buffer.CurrentSnapshot.Version.VersionNumber, activeCaret.Position, out selection))
            {
                Select(selection);
                return wasActive;
            }

            // Once navigation leaves the session inactive, the buffer subscription and session are
            // released.
            if (!session.IsActive)
            {
                StopListeningToBuffer();
            }

            return wasActive;
        }

        private bool OwnsInput
        {
            get
            {
                // Owns input only when the view is open and focused and the session is active. The
                // buffer version must equal the session's expected version, and the caret must sit
                // in the current snapshot between the current range's start and end, both ends
                // inclusive.
                return !textView.IsClosed
                    && textView.HasAggregateFocus
                    && session != null
                    && session.IsActive
                    && buffer != null
                    && textView.TextBuffer == buffer
                    && buffer.CurrentSnapshot.Version.VersionNumber == session.ExpectedDocumentVersion
                    && textView.Caret.Position.BufferPosition.Snapshot == buffer.CurrentSnapshot
                    && textView.Caret.Position.BufferPosition.Position >= session.CurrentRange.Start
                    && textView.Caret.Position.BufferPosition.Position <= session.CurrentRange.End;
            }
        }

        /// <summary>
        /// Exposes the active view's session to the SSMS command handoff without
        /// retaining a global singleton. Ids 4, 5 and 103 are the
        /// VSStd2KCmdID TAB, BACKTAB and CANCEL commands.
        /// </summary>
        internal static bool CanHandleCommand(ITextView view, uint id)
        {
            if (id != 4 && id != 5 && id != 103)
            {
                return false;
            }

            // Looks the controller up without creating one, so views that never started a session
            // answer false.
            SytaFenPlaceholderSessionController controller;
            return view != null
                && view.Properties.TryGetProperty(typeof(SytaFenPlaceholderSessionController), out controller)
                && controller.OwnsInput;
        }

        internal static bool TryHandleCommand(ITextView view, uint id)
        {
            if (!CanHandleCommand(view, id))
            {
                return false;
            }

            // Maps the command to a key: 103 becomes Escape, and both 4 and 5 become Tab, with
            // Shift added for 5.
            var key = id == 103 ? Key.Escape : Key.Tab;
            var modifiers = id == 5 ? ModifierKeys.Shift : ModifierKeys.None;
            // The lookup cannot miss here, because CanHandleCommand just found the controller.
            return view.Properties
                .GetProperty<SytaFenPlaceholderSessionController>(typeof(SytaFenPlaceholderSessionController))
                .HandleKey(key, modifiers);
        }

        private bool Start(ITextBuffer targetBuffer, int documentVersion, IReadOnlyList<PlaceholderRange> ranges)
        {
            // Detaches from any earlier session before validating, so a failed start leaves no
            // session running.
            StopListeningToBuffer();
            var snapshot = targetBuffer.CurrentSnapshot;
            // The ranges were computed against documentVersion. Any later edit means they no
            // longer line up with the text.
            if (snapshot.Version.VersionNumber != documentVersion)
            {
                return false;
            }

            try
            {
                session = new PlaceholderSession(targetBuffer, documentVersion, snapshot.Length, ranges, PlaceholderSession.DefaultMaximumOperations);
            }
            catch (ArgumentException)
            {
                session = null;
                return false;
            }

            PlaceholderRange first;
            if (!session.TryGetInitialSelection(out first))
            {
                session = null;
                return false;
            }

            // The buffer is subscribed only after the session is fully valid, so failed starts
            // leave no handler attached.
            buffer = targetBuffer;
            buffer.Changed += OnBufferChanged;
            Select(first);
            return true;
        }

        private void Select(PlaceholderRange range)
        {
            var snapshot = buffer.CurrentSnapshot;
            // A range outside the current text ends the session instead of throwing from the
            // editor APIs.
            if (range.Start < 0 || range.End > snapshot.Length)
            {
                StopListeningToBuffer();
                return;
            }

            movingSelection = true;
            try
            {
                textView.Selection.Select(new SnapshotSpan(snapshot, range.Start, range.Length), isReversed: false);
                // The caret lands at the range end, which OwnsInput's inclusive range check still
                // accepts.
                textView.Caret.MoveTo(new SnapshotPoint(snapshot, range.End));
            }
            finally
            {
                // Reset in finally, so an exception while selecting cannot leave caret tracking
                // switched off.
                movingSelection = false;
            }
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs eventArgs)
        {
            if (session == null || !session.IsActive)
            {
                return;
            }

            var changes = eventArgs.Changes.ToArray();
            // Only batches with exactly one change are forwarded. A batch of two or more changes,
            // or one the session rejects, ends the session.
            if (changes.Length != 1
                || !session.TryAcceptChange(
                    buffer,
                    eventArgs.Before.Version.VersionNumber,
                    eventArgs.After.Version.VersionNumber,
                    changes[0].OldPosition,
                    changes[0].OldLength,
                    changes[0].NewLength))
            {
                StopListeningToBuffer();
            }
        }

        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs eventArgs)
        {
            if (movingSelection || session == null || !session.IsActive)
            {
                return;
            }

            var position = eventArgs.NewPosition.BufferPosition;
            // A user caret move into another buffer, onto a stale snapshot or one the session
            // refuses ends the session.
            if (position.Snapshot.TextBuffer != buffer
                || position.Snapshot != buffer.CurrentSnapshot
                || !session.ObserveCaret(buffer, buffer.CurrentSnapshot.Version.VersionNumber, position.Position))
            {
                StopListeningToBuffer();
            }
        }

        private void OnTextViewClosed(object sender, EventArgs eventArgs)
        {
            // Notifies the session first, then drops the buffer subscription and the view event
            // handlers.
            if (session != null)
            {
                session.CloseView();
            }

            StopListeningToBuffer();
            textView.Caret.PositionChanged -= OnCaretPositionChanged;
            textView.Closed -= OnTextViewClosed;
        }

        /// <summary>
        /// Safe to call repeatedly. It clears both the subscription and the session, which makes
        /// OwnsInput false.
        /// </summary>
        private void StopListeningToBuffer()
        {
            if (buffer != null)
            {
                buffer.Changed -= OnBufferChanged;
            }

            buffer = null;
            session = null;
        }
    }

    /// <summary>
    /// Exported for editable views of the "text" content type, which covers the content types
    /// derived from it.
    /// </summary>
    [Export(typeof(IKeyProcessorProvider))]
    [Name("SytaFen placeholder navigation")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class SytaFenPlaceholderKeyProcessorProvider : IKeyProcessorProvider
    {
        public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            return new SytaFenPlaceholderKeyProcessor(wpfTextView);
        }
    }

    internal sealed class SytaFenPlaceholderKeyProcessor : KeyProcessor
    {
        private readonly IWpfTextView textView;

        internal SytaFenPlaceholderKeyProcessor(IWpfTextView textView)
        {
            this.textView = textView;
        }

        public override void KeyDown(System.Windows.Input.KeyEventArgs args)
        {
            SytaFenPlaceholderSessionController controller;
            // Skips keys another processor already handled. It never creates a controller, so
            // views without a session are untouched.
            if (!args.Handled
                && textView.Properties.TryGetProperty(typeof(SytaFenPlaceholderSessionController), out controller)
                && controller.HandleKey(args.Key, Keyboard.Modifiers))
            {
                args.Handled = true;
            }
        }
    }
}
