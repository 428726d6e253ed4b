/*
 * Builds the Snippets tab as a vertical stack: a list bound to the profile's snippets, three edit
 * boxes, and New, Save and Delete buttons. Selecting a snippet fills the boxes and previews its
 * template. Save and Delete change a working copy of the profile and pass it to the save callback.
 * Only after that call completes is the copy's snippet list swapped into the shown profile and the
 * list rebound. Button work runs on the joinable task factory, and status and busy updates that
 * come after an await first check that the host has not closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell;
using SytaFen.Core.Completion;
using SytaFen.Core.Language;
using SytaFen.Core.Localization;
using FontFamily = System.Windows.Media.FontFamily;

namespace SytaFen.SsmsExtension.Productivity
{
    /// <summary>
    /// The Snippets tab: lists the personal snippets, edits one, saves or deletes it through the
    /// encrypted profile, and previews the selected snippet for insertion.
    /// </summary>
    internal sealed class SnippetEditorControl : StackPanel
    {
        private readonly ProductivityProfile profile;
        private readonly Func<ProductivityProfile, Task> save;
        private readonly Action<string> preview;
        private readonly Action clearPreview;
        private readonly Action<string> status;
        /// <summary>
        /// Reports whether the host window has closed; it is checked before status or busy updates
        /// that can run after an await.
        /// </summary>
        private readonly Func<bool> closed;
        private readonly Action<bool> busy;
        /// <summary>
        /// Shows each snippet by its Shortcut; ItemsSource is reassigned after every store, so the
        /// list follows the replaced collection.
        /// </summary>
        private readonly ListBox list = new ListBox { Height = 120, DisplayMemberPath = nameof(SqlUserSnippet.Shortcut) };
        private readonly TextBox shortcut = new TextBox { MaxLength = 32, MinHeight = 26 };
        private readonly TextBox title = new TextBox { MaxLength = 120, MinHeight = 26 };
        private readonly TextBox body = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            Height = 140,
            FontFamily = new FontFamily("Consolas"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        internal SnippetEditorControl(
            ProductivityProfile profile,
            Func<ProductivityProfile, Task> save,
            Action<string> preview,
            Action clearPreview,
            Action<string> status,
            Func<bool> closed,
            Action<bool> busy)
        {
            this.profile = profile;
            this.save = save;
            this.preview = preview;
            this.clearPreview = clearPreview;
            this.status = status;
            this.closed = closed;
            this.busy = busy;
            list.ItemsSource = profile.Snippets;
            list.SelectionChanged += (sender, args) =>
            {
                // SelectionChanged is a routed event, so changes bubbling up from other elements
                // are ignored; a null selection, as after New or a rebind, leaves the boxes as
                // they are.
                if (!ReferenceEquals(args.Source, list) || !(list.SelectedItem is SqlUserSnippet snippet)) return;
                shortcut.Text = snippet.Shortcut;
                title.Text = snippet.Title;
                body.Text = snippet.Body;
                Show(snippet);
            };
            Children.Add(list);
            Children.Add(Label("Workspace.SnippetShortcut"));
            Children.Add(shortcut);
            Children.Add(Label("Workspace.SnippetTitle"));
            Children.Add(title);
            Children.Add(Label("Workspace.SnippetBody"));
            Children.Add(body);
            var actions = new WrapPanel();
            Children.Add(actions);
            actions.Children.Add(Button("Workspace.SnippetNew", () =>
            {
                list.SelectedItem = null;
                shortcut.Text = title.Text = body.Text = "";
                clearPreview();
                return Task.CompletedTask;
            }));
            actions.Children.Add(Button("Workspace.SnippetSave", async () =>
            {
                var snippet = new SqlUserSnippet { Shortcut = shortcut.Text.Trim(), Title = title.Text.Trim(), Body = body.Text };
                // The selected snippet's shortcut is removed before the new entry is added, so
                // saving with a changed shortcut replaces the old entry: selecting "sel" and
                // saving as "Sel2" removes "sel" and adds "Sel2".
                var edited = (list.SelectedItem as SqlUserSnippet)?.Shortcut;
                var copy = Copy();
                copy.Snippets.RemoveAll(item => Same(item, edited));
                copy.Snippets.Add(snippet);
                await StoreAsync(copy);
                // Selecting the stored snippet in the rebound list raises SelectionChanged, which
                // refills the boxes and refreshes the preview.
                list.SelectedItem = profile.Snippets.FirstOrDefault(item => Same(item, snippet.Shortcut));
                status(UiText.Get("Workspace.SnippetSaved"));
            }));
            actions.Children.Add(Button("Workspace.SnippetDelete", async () =>
            {
                if (!(list.SelectedItem is SqlUserSnippet selected)) return;
                var copy = Copy();
                copy.Snippets.RemoveAll(item => Same(item, selected.Shortcut));
                await StoreAsync(copy);
                shortcut.Text = title.Text = body.Text = "";
                clearPreview();
                status(UiText.Get("Workspace.SnippetDeleted"));
            }));
        }

        private void Show(SqlUserSnippet snippet)
        {
            try
            {
                // When a snippet's template cannot be built, CreateDefinition throws
                // ArgumentException; the preview is then cleared and the message is shown as
                // status instead.
                preview(SqlUserSnippetCatalog.CreateDefinition(snippet).TemplateText);
            }
            catch (ArgumentException exception)
            {
                clearPreview();
                status(exception.Message);
            }
        }

        /// <summary>
        /// Builds the working copy by encoding the shown profile and decoding the result, so Save
        /// and Delete edit that copy rather than the bound list.
        /// </summary>
        private ProductivityProfile Copy() => ProductivityProfileStore.Decode(ProductivityProfileStore.Encode(profile));

        /// <summary>
        /// Shortcuts are compared ordinally and without case, so "SEL" and "sel" name the same
        /// snippet.
        /// </summary>
        private static bool Same(SqlUserSnippet item, string shortcut)
            => string.Equals(item.Shortcut, shortcut, StringComparison.OrdinalIgnoreCase);

        private async Task StoreAsync(ProductivityProfile copy)
        {
            // The profile and list change only after save completes. If save throws, the exception
            // reaches the button handler and the shown snippets stay as they were, while finally
            // still clears the busy state unless the host has closed.
            busy(true);
            try
            {
                await save(copy);
                profile.Snippets = copy.Snippets;
                list.ItemsSource = profile.Snippets;
            }
            finally
            {
                if (!closed()) busy(false);
            }
        }

        private static TextBlock Label(string key)
            => new TextBlock { Text = UiText.Get(key), Margin = new Thickness(0, 8, 0, 4) };

        private Button Button(string key, Func<Task> action)
        {
            var button = new Button
            {
                Content = UiText.Get(key),
                Margin = new Thickness(0, 8, 8, 0),
                Padding = new Thickness(12, 5, 12, 5)
            };
            // ArgumentException and InvalidDataException carry messages shown on the status line;
            // any other exception is logged under "productivity-snippets" and shown as a generic
            // failure text.
            button.Click += (sender, args) => ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await action();
                }
                catch (Exception exception) when (exception is ArgumentException || exception is InvalidDataException)
                {
                    if (!closed()) status(exception.Message);
                }
                catch (Exception exception)
                {
                    ExtensionLog.Record("productivity-snippets", exception);
                    if (!closed()) status(UiText.Get("Workspace.Failed"));
                }
            });
            return button;
        }
    }
}
