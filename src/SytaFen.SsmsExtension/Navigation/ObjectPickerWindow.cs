/*
 * Builds a modeless WPF picker window in code. Every text change reruns the search delegate,
 * rebinds the list, and selects the first item or shows the empty message. Keys, double clicks,
 * buttons and shell commands caught by the nested filter all resolve to an ObjectPickerAction
 * through ObjectPickerInteraction and end in Perform. Perform closes the window on Cancel or hands
 * the action and the selected item to the result actions with the window's lifetime token. The
 * filter is attached on activation and removed on deactivation and on close. Closing also sets a
 * flag and cancels the token, so late completions no longer touch the window.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>
    /// Modeless object picker: a search box filters the result list; Enter or a double click
    /// opens the selected definition, Ctrl+C or the buttons copy its name. While the window
    /// is active, a command filter on the source editor catches the keys the shell routes there.
    /// </summary>
    internal sealed class ObjectPickerWindow : Window
    {
        /// <summary>
        /// Maps query text to the items and empty message shown; called from Refresh.
        /// </summary>
        private readonly Func<string, PickerItems> search;
        private readonly ObjectPickerResultActions actions;
        private readonly HotkeyFilter hotkeys;
        /// <summary>
        /// Cancelled when the window closes and passed to every ExecuteAsync call.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly TextBox query = new TextBox { Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, 8) };
        private readonly ListBox results = new ListBox();
        private readonly TextBlock status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        /// <summary>
        /// Result of the latest search. Key handling and double clicks read its item count.
        /// </summary>
        private PickerItems current;
        /// <summary>
        /// Set on close. Perform and the filter check it because awaited actions and shell commands
        /// can arrive after the window has closed.
        /// </summary>
        private bool closed;

        internal ObjectPickerWindow(
            string title,
            Func<string, PickerItems> search,
            string note,
            ObjectPickerResultActions actions,
            IObjectPickerCommandFilterHost commandFilterHost)
        {
            this.search = search ?? throw new ArgumentNullException(nameof(search));
            this.actions = actions ?? throw new ArgumentNullException(nameof(actions));
            hotkeys = new HotkeyFilter(this, commandFilterHost
                ?? throw new ArgumentNullException(nameof(commandFilterHost)));
            Title = title;
            Width = 640;
            Height = 520;
            MinWidth = 420;
            MinHeight = 320;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 13;
            // Resource references, unlike fixed brushes, pick up later changes to the system
            // colors.
            SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
            SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            buttons.Children.Add(ActionButton("Navigation.Open", ObjectPickerAction.OpenDefinition));
            buttons.Children.Add(ActionButton("Navigation.CopyFullName", ObjectPickerAction.CopyFullName));
            buttons.Children.Add(ActionButton("Navigation.CopyName", ObjectPickerAction.CopyName));
            buttons.Children.Add(ActionButton("Common.Close", ObjectPickerAction.Cancel));
            // The DockPanel fills its last child into the remaining space, so results, added last,
            // takes the middle. Bottom-docked children stack upward in the order added: buttons
            // lowest, then the optional note, then status.
            var layout = new DockPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(query, Dock.Top);
            layout.Children.Add(query);
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(buttons);
            if (!string.IsNullOrEmpty(note))
            {
                var noteText = new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
                DockPanel.SetDock(noteText, Dock.Bottom);
                layout.Children.Add(noteText);
            }
            DockPanel.SetDock(status, Dock.Bottom);
            layout.Children.Add(status);
            layout.Children.Add(results);
            Content = layout;

            query.TextChanged += delegate { Refresh(); };
            results.MouseDoubleClick += OnDoubleClick;
            PreviewKeyDown += OnPreviewKeyDown;
            Loaded += delegate { query.Focus(); };
            // The filter is present only while the picker is the active window, so editor commands
            // go back to normal when focus leaves.
            Activated += delegate { hotkeys.Attach(); };
            Deactivated += delegate { hotkeys.Detach(); };
            // The flag is set before detaching and cancelling, so anything these trigger sees the
            // window as closed.
            Closed += delegate
            {
                closed = true;
                hotkeys.Detach();
                lifetime.Cancel();
            };
            // Runs the search once with the initial empty text so the list is filled before the
            // window is shown.
            Refresh();
        }

        private Button ActionButton(string key, ObjectPickerAction action)
        {
            var button = new Button
            {
                Content = UiText.Get(key),
                Padding = new Thickness(14, 5, 14, 5),
                Margin = new Thickness(8, 0, 0, 0),
                Focusable = false
            };
            button.Click += delegate { Perform(action); };
            return button;
        }

        private void Refresh()
        {
            current = search(query.Text);
            results.ItemsSource = current.Items;
            // Selects the first item, or sets -1 to clear the selection when there are no results.
            Select(current.Items.Count == 0 ? -1 : 0);
            status.Text = current.Items.Count == 0 ? current.EmptyMessage : string.Empty;
        }

        private void Select(int index)
        {
            results.SelectedIndex = index;
            // With index -1 there is no selected item, so nothing is scrolled.
            if (results.SelectedItem != null)
            {
                results.ScrollIntoView(results.SelectedItem);
            }
        }

        private ObjectPickerFocusContext FocusContext()
        {
            // The search box is checked first; if neither child holds focus the result is
            // NoFocusedChild.
            return query.IsKeyboardFocusWithin
                ? ObjectPickerFocusContext.SearchBox
                : results.IsKeyboardFocusWithin
                    ? ObjectPickerFocusContext.ResultList
                    : ObjectPickerFocusContext.NoFocusedChild;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            ObjectPickerAction action;
            // Only a bare Ctrl matches; Ctrl+Shift+C and similar fall through to the final branch.
            // When the resolved action is None, the key is left unhandled for the focused control.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                action = ObjectPickerInteraction.ResolveControlC(FocusContext(), results.SelectedItem != null);
                if (action == ObjectPickerAction.None)
                {
                    return;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape is always marked handled, even when it resolves to None, which Perform
                // ignores.
                action = ObjectPickerInteraction.ResolveEscape(FocusContext());
            }
            else if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Enter)
            {
                // ObjectPickerInteraction works out the new selection and the action from the
                // input, item count and current index; the selection is applied before the action
                // runs.
                var result = ObjectPickerInteraction.Apply(
                    e.Key == Key.Up ? ObjectPickerInput.Up : e.Key == Key.Down ? ObjectPickerInput.Down : ObjectPickerInput.Enter,
                    current.Items.Count,
                    results.SelectedIndex);
                Select(result.SelectedIndex);
                action = result.Action;
            }
            else
            {
                // Every other key is left alone so typing still reaches the search box.
                return;
            }
            e.Handled = true;
            Perform(action);
        }

        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click that does not land inside a list item, such as on empty list space,
            // is ignored.
            if (!(ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject) is ListBoxItem item))
            {
                return;
            }
            Select(ObjectPickerInteraction.SelectPointerItem(
                current.Items.Count,
                results.SelectedIndex,
                results.ItemContainerGenerator.IndexFromContainer(item)).SelectedIndex);
            e.Handled = true;
            Perform(ObjectPickerInteraction.ResolveOpenAction(ObjectPickerOpenTrigger.PointerDoubleClick));
        }

        /// <summary>
        /// Shared by the keys, the buttons and the command filter. Nothing happens once the window
        /// has closed or the action is None.
        /// </summary>
        private async void Perform(ObjectPickerAction action)
        {
            if (closed || action == ObjectPickerAction.None)
            {
                return;
            }
            // Cancel closes the window directly, without calling the result actions.
            if (action == ObjectPickerAction.Cancel)
            {
                Close();
                return;
            }
            // The selected item may be null and is passed on as is.
            var outcome = await actions.ExecuteAsync(
                action,
                results.SelectedItem as ObjectPickerResultItem,
                lifetime.Token);
            // The window may have closed during the await, in which case it is not touched again.
            if (closed)
            {
                return;
            }
            if (outcome == ObjectPickerExecutionOutcome.CloseWindow)
            {
                Close();
            }
            else if (outcome == ObjectPickerExecutionOutcome.ClipboardUnavailable)
            {
                status.Text = ObjectPickerMessages.ClipboardUnavailable;
            }
        }

        /// <summary>Takes Enter, Escape and Copy that the shell routes to the source editor while the picker is active.</summary>
        private sealed class HotkeyFilter : IOleCommandTarget
        {
            /// <summary>
            /// Returned from QueryStatus and Exec when the command is not claimed and there is no
            /// next target.
            /// </summary>
            private const int CommandNotSupported = unchecked((int)0x80040100);

            private readonly ObjectPickerWindow owner;
            private readonly IObjectPickerCommandFilterHost host;
            private IOleCommandTarget next;
            private bool attached;

            internal HotkeyFilter(ObjectPickerWindow owner, IObjectPickerCommandFilterHost host)
            {
                this.owner = owner;
                this.host = host;
            }

            internal void Attach()
            {
                // Adds the filter at most once; the host fills next with the target to forward to.
                if (!attached && host.AddCommandFilter(this, out next) == VSConstants.S_OK)
                {
                    attached = true;
                }
            }

            internal void Detach()
            {
                // Repeated calls after the first do nothing until the filter is attached again.
                if (!attached)
                {
                    return;
                }
                attached = false;
                host.RemoveCommandFilter(this);
                next = null;
            }

            private ObjectPickerAction Resolve(Guid group, uint id)
            {
                // While the picker is inactive or closed, every command passes through unchanged.
                if (!owner.IsActive || owner.closed)
                {
                    return ObjectPickerAction.None;
                }
                if (group == VSConstants.GUID_VSStandardCommandSet97 && id == (uint)VSConstants.VSStd97CmdID.Copy)
                {
                    return ObjectPickerInteraction.ResolveControlC(owner.FocusContext(), owner.results.SelectedItem != null);
                }
                // Enter is claimed only when an item is selected, so otherwise it reaches the
                // editor.
                if (group == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.RETURN)
                {
                    return owner.results.SelectedItem == null
                        ? ObjectPickerAction.None
                        : ObjectPickerInteraction.ResolveOpenAction(ObjectPickerOpenTrigger.HotkeyFallback);
                }
                return group == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.CANCEL
                    ? ObjectPickerInteraction.ResolveEscape(owner.FocusContext())
                    : ObjectPickerAction.None;
            }

            public int QueryStatus(ref Guid group, uint count, OLECMD[] commands, IntPtr text)
            {
                // A command is claimed only when exactly one is queried and it resolves to an
                // action; everything else is forwarded.
                if (count == 1 && commands != null && commands.Length > 0
                    && Resolve(group, commands[0].cmdID) != ObjectPickerAction.None)
                {
                    commands[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                    return VSConstants.S_OK;
                }
                return next?.QueryStatus(ref group, count, commands, text) ?? CommandNotSupported;
            }

            public int Exec(ref Guid group, uint id, uint options, IntPtr input, IntPtr output)
            {
                // The command is resolved again at execution time, because the window's state may
                // have changed since QueryStatus.
                var action = Resolve(group, id);
                if (action == ObjectPickerAction.None)
                {
                    return next?.Exec(ref group, id, options, input, output) ?? CommandNotSupported;
                }
                owner.Perform(action);
                return VSConstants.S_OK;
            }
        }
    }
}
