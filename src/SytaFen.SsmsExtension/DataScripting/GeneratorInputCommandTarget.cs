/*
 * Intercepts shell editing and navigation commands at priority and replays them inside a WPF
 * generator window. It only does so while that window is visible, active, enabled and holds
 * keyboard focus. The constructor registers the instance on the window's thread, and QueryStatus
 * and Exec then call FocusedElement each time, so commands are claimed only while the window
 * qualifies. Exec turns a shell command into a WPF editing command or a synthetic key press, with
 * separate handling for combo boxes, Tab, Escape and Return. Registration, each handled or failed
 * command, and release write a status line that Latest reads.
 */
using Microsoft.VisualStudio;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Threading;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>
    /// A command target is trusted only while one visible, active, enabled generator window
    /// holds the WPF keyboard focus.
    /// </summary>
    internal sealed class GeneratorInputCommandTarget : IOleCommandTarget, IDisposable
    {
        /// <summary>
        /// Cleared by Dispose; once null, FocusedElement returns null and both QueryStatus and Exec
        /// answer NotSupported.
        /// </summary>
        private Window window;
        private readonly IVsRegisterPriorityCommandTarget service;
        private readonly uint cookie;
        private int routed;
        /// <summary>
        /// Static, so it holds whichever instance wrote last; Record writes it with Volatile.Write,
        /// and Latest reads it with Volatile.Read from any thread.
        /// </summary>
        private static string latest = "Latest Generator input routing: not-observed\r\n";
        private const int NotSupported = unchecked((int)0x80040100);
        internal static string Latest() { return System.Threading.Volatile.Read(ref latest); }
        internal GeneratorInputCommandTarget(Window window, IVsRegisterPriorityCommandTarget service)
        {
            // Throws unless called on the window's dispatcher thread, which FocusedElement and the
            // WPF commands also need.
            window.Dispatcher.VerifyAccess();
            this.window = window; this.service = service;
            // A failed registration throws from the constructor; the cookie is kept for
            // UnregisterPriorityCommandTarget in Dispose.
            ErrorHandler.ThrowOnFailure(service.RegisterPriorityCommandTarget(0, this, out cookie));
            Record("registered", Guid.Empty, 0);
        }
        private UIElement FocusedElement()
        {
            // Null means the commands are not ours: the target is disposed, the call is off the
            // window's thread, or the window is hidden, inactive or disabled.
            var owner = window; if (owner == null || !owner.Dispatcher.CheckAccess() || !owner.IsVisible || !owner.IsActive || !owner.IsEnabled) return null;
            // With no WPF keyboard focus, the window itself becomes the target.
            var focused = Keyboard.FocusedElement as UIElement; if (focused == null) return owner;
            ComboBox combo = Combo(focused);
            // A combo box, its item or a part of its template is judged by the window of its combo
            // box; focus in any other window yields null.
            return focused != null && Window.GetWindow(combo ?? (DependencyObject)focused) == owner ? focused : null;
        }
        /// <summary>
        /// Returns the element itself, the combo box that contains an item, or the templated parent
        /// of a part, and null otherwise.
        /// </summary>
        private static ComboBox Combo(UIElement element)
        {
            ComboBox combo = element as ComboBox;
            if (combo != null) return combo;
            ComboBoxItem item = element as ComboBoxItem;
            if (item != null) return ItemsControl.ItemsControlFromItemContainer(item) as ComboBox;
            return (element as FrameworkElement)?.TemplatedParent as ComboBox;
        }
        /// <summary>
        /// Unmapped ids return null even when they belong to a known group.
        /// </summary>
        private static RoutedCommand EditCommand(Guid group, uint id)
        {
            if (group == VSConstants.GUID_VSStandardCommandSet97) switch ((VSConstants.VSStd97CmdID)id)
            {
                case VSConstants.VSStd97CmdID.Delete: return EditingCommands.Delete;
                case VSConstants.VSStd97CmdID.SelectAll: return ApplicationCommands.SelectAll;
                case VSConstants.VSStd97CmdID.Copy: return ApplicationCommands.Copy;
                case VSConstants.VSStd97CmdID.Cut: return ApplicationCommands.Cut;
                case VSConstants.VSStd97CmdID.Paste: return ApplicationCommands.Paste;
                case VSConstants.VSStd97CmdID.Undo: return ApplicationCommands.Undo;
                case VSConstants.VSStd97CmdID.Redo: return ApplicationCommands.Redo;
            }
            if (group == VSConstants.VSStd2K) switch ((VSConstants.VSStd2KCmdID)id)
            {
                case VSConstants.VSStd2KCmdID.BACKSPACE: return EditingCommands.Backspace;
                case VSConstants.VSStd2KCmdID.DELETE: return EditingCommands.Delete;
                case VSConstants.VSStd2KCmdID.DELETEWORDLEFT: return EditingCommands.DeletePreviousWord;
                case VSConstants.VSStd2KCmdID.DELETEWORDRIGHT: return EditingCommands.DeleteNextWord;
                case VSConstants.VSStd2KCmdID.LEFT: return EditingCommands.MoveLeftByCharacter;
                case VSConstants.VSStd2KCmdID.RIGHT: return EditingCommands.MoveRightByCharacter;
                case VSConstants.VSStd2KCmdID.HOME: return EditingCommands.MoveToLineStart;
                case VSConstants.VSStd2KCmdID.END: return EditingCommands.MoveToLineEnd;
                case VSConstants.VSStd2KCmdID.UP: return EditingCommands.MoveUpByLine;
                case VSConstants.VSStd2KCmdID.DOWN: return EditingCommands.MoveDownByLine;
            }
            return null;
        }
        /// <summary>
        /// UP and DOWN appear in both maps, and the branch order in Exec decides which mapping is
        /// used.
        /// </summary>
        private static Key InputKey(Guid group, uint id)
        {
            if (group != VSConstants.VSStd2K) return Key.None;
            switch ((VSConstants.VSStd2KCmdID)id)
            {
                case VSConstants.VSStd2KCmdID.RETURN: return Key.Return;
                case VSConstants.VSStd2KCmdID.TAB: return Key.Tab;
                // Shift+Tab gives the same key; Exec uses the id to pick the traversal direction.
                case VSConstants.VSStd2KCmdID.BACKTAB: return Key.Tab;
                case VSConstants.VSStd2KCmdID.CANCEL: return Key.Escape;
                case VSConstants.VSStd2KCmdID.UP: return Key.Up;
                case VSConstants.VSStd2KCmdID.DOWN: return Key.Down;
            }
            return Key.None;
        }
        public int QueryStatus(ref Guid group, uint count, OLECMD[] commands, IntPtr text)
        {
            if (group != VSConstants.VSStd2K && group != VSConstants.GUID_VSStandardCommandSet97) return NotSupported;
            if (FocusedElement() == null) return NotSupported;
            bool supported = false;
            // Reads at most the smaller of count and the array length, and the long casts stop a
            // large unsigned count from wrapping. Entries for unmapped ids keep their cmdf.
            for (int i = 0; commands != null && i < Math.Min((long)count, (long)commands.Length); i++)
                if (EditCommand(group, commands[i].cmdID) != null
                    || InputKey(group, commands[i].cmdID) != Key.None)
                { commands[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED); supported = true; }
            // A query made up only of unmapped ids returns NotSupported.
            return supported ? VSConstants.S_OK : NotSupported;
        }
        public int Exec(ref Guid group, uint id, uint options, IntPtr input, IntPtr output)
        {
            RoutedCommand command = EditCommand(group, id);
            Key key = InputKey(group, id);
            if (command == null && key == Key.None) return NotSupported;
            UIElement focused = FocusedElement();
            if (focused == null) return NotSupported;
            try
            {
                ComboBox picker = Combo(focused);
                // Order matters: Escape and Tab first, then combo keys, then Return in a text box,
                // then editing commands, and a raw key event last.
                if (key == Key.Escape)
                {
                    // The first Escape closes an open drop-down and the next one closes the
                    // window.
                    if (picker?.IsDropDownOpen == true)
                        picker.IsDropDownOpen = false;
                    else window.Close();
                }
                else if (key == Key.Tab)
                {
                    if (picker != null) picker.IsDropDownOpen = false;
                    focused.MoveFocus(new TraversalRequest(id == (uint)VSConstants.VSStd2KCmdID.TAB ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous));
                }
                else if (picker != null && (key == Key.Return || key == Key.Up || key == Key.Down))
                {
                    // Return, Up and Down reach the combo box as key events, so its own selection
                    // handling runs; outside a combo, Up and Down become line-move commands.
                    RouteKey(focused, key);
                }
                else if (key == Key.Return && focused is TextBox)
                {
                    TextBox box = (TextBox)focused;
                    // Only a multi-line, editable box gets a paragraph break; in any other text
                    // box Return is consumed without effect.
                    if (box.AcceptsReturn && !box.IsReadOnly) EditingCommands.EnterParagraphBreak.Execute(null, box);
                }
                else if (command != null)
                {
                    // A command that cannot run is still answered with S_OK and counted as routed.
                    if (command.CanExecute(null, focused)) command.Execute(null, focused);
                }
                else RouteKey(focused, key);
                routed++; Record("routed", group, id);
                return VSConstants.S_OK;
            }
            catch (Exception error)
            {
                ExtensionLog.Record("generator-input-command", error);
                Record("failed-local", group, id);
                // Exceptions are logged and returned as E_FAIL instead of propagating to the
                // shell.
                return VSConstants.E_FAIL;
            }
        }
        private static void RouteKey(UIElement target, Key key)
        {
            // Raises the tunnelling PreviewKeyDown first, then raises KeyDown with the same args
            // only if nothing handled the preview.
            var down = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(target), Environment.TickCount, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            target.RaiseEvent(down);
            if (!down.Handled) { down.RoutedEvent = Keyboard.KeyDownEvent; target.RaiseEvent(down); }
        }
        private void Record(string state, Guid group, uint id)
        {
            Volatile.Write(ref latest, $"Latest Generator input routing: " +
                $"generator-input-state={state}, generator-input-command-group=" +
                $"{(group == VSConstants.VSStd2K ? "VSStd2K" : group == VSConstants.GUID_VSStandardCommandSet97 ? "VSStd97" : "none")}, " +
                $"generator-input-command-id={id}, generator-input-routed-count={routed}\r\n");
        }
        public void Dispose()
        {
            // Later calls return here. The window is cleared before unregistering, so commands
            // stop being claimed even if unregistration fails, and that failure is logged, not
            // rethrown.
            Window owner = window; if (owner == null) return;
            owner.Dispatcher.VerifyAccess(); window = null;
            try { ErrorHandler.ThrowOnFailure(service.UnregisterPriorityCommandTarget(cookie)); Record("released", Guid.Empty, 0); }
            catch (Exception error) { ExtensionLog.Record("generator-input-unregister", error); Record("disarmed-release-failed", Guid.Empty, 0); }
        }
    }
}
