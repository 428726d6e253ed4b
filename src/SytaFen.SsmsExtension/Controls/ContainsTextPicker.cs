/*
 * Wraps an editable WPF ComboBox so that typed text filters its items. An item stays in the list
 * when its caption contains the text anywhere, ignoring case, in place of the box's own prefix
 * search. The constructor turns built-in search off, loads the items through Replace, and hooks
 * the editable text box's TextChanged event and SelectionChanged. Replace swaps the whole list.
 * The updating flag keeps the handlers from reacting to changes the class makes itself. Dispose
 * detaches both handlers.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace SytaFen.SsmsExtension.Controls
{
    internal sealed class ContainsTextPicker<T> : IDisposable where T : class
    {
        private readonly ComboBox picker;
        private readonly Func<T, string> caption;
        private readonly TextChangedEventHandler textChanged;
        private ListCollectionView view;
        /// <summary>
        /// Set while this class changes SelectedItem, Text or the view, since those changes raise
        /// the same events it listens to.
        /// </summary>
        private bool updating;
        /// <summary>
        /// An empty query matches every item, because IndexOf with an empty string returns 0.
        /// </summary>
        private string query = "";

        internal ContainsTextPicker(ComboBox picker, System.Collections.Generic.IEnumerable<T> items,
            Func<T, string> caption)
        {
            this.picker = picker;
            this.caption = caption;
            // Turns off the ComboBox's own prefix matching, which would otherwise complete and
            // overwrite what the user typed.
            picker.IsTextSearchEnabled = false;
            picker.StaysOpenOnEdit = true;
            picker.IsSynchronizedWithCurrentItem = false;
            // The delegate is kept in a field so that Dispose removes the same instance that was
            // added.
            textChanged = OnTextChanged;
            Replace(items);
            picker.AddHandler(TextBoxBase.TextChangedEvent, textChanged);
            picker.SelectionChanged += OnSelectionChanged;
        }

        internal void Replace(System.Collections.Generic.IEnumerable<T> items)
        {
            updating = true;
            try
            {
                query = "";
                picker.IsDropDownOpen = false;
                picker.SelectedItem = null;
                picker.Text = "";
                // ToArray takes the items once, so later changes to the source sequence are not
                // shown until Replace runs again.
                view = new ListCollectionView(System.Linq.Enumerable.ToArray(items));
                // With query "ord", captions "Orders" and "WordList" pass and "Sales" does not.
                view.Filter = item => caption((T)item).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                picker.ItemsSource = view;
            }
            finally { updating = false; }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // Choosing an item clears the filter, so the full list shows the next time the
            // drop-down opens.
            if (updating || !(picker.SelectedItem is T item)) return;
            updating = true;
            try { query = ""; view.Refresh(); }
            finally { updating = false; }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            // Reacts only to edits in the template's editable text box. Any other TextBox whose
            // event bubbles up is ignored.
            if (updating || !(args.OriginalSource is TextBox box) || box.Name != "PART_EditableTextBox") return;
            var text = box.Text;
            // If the text equals the caption of the selected item, the change came from a
            // selection and not from typing, so the filter is left as it is.
            if (picker.SelectedItem is T selected && string.Equals(caption(selected), text, StringComparison.Ordinal)) return;
            // The caret and the selection are saved first, because clearing SelectedItem and
            // refreshing the view can rewrite the box text.
            int caret = box.SelectionStart;
            int selectedLength = box.SelectionLength;
            updating = true;
            try
            {
                picker.SelectedItem = null;
                query = text;
                view.Refresh();
                // clipped records that the refresh changed the box text. The next two lines put
                // the typed text back.
                bool clipped = box.Text != text;
                if (picker.Text != text) picker.Text = text;
                if (box.Text != text) box.Text = text;
                if (box.IsKeyboardFocused && picker.IsLoaded) picker.IsDropDownOpen = true;
                // Restores the caret within the text. With caret 5, selection length 3 and text
                // length 6, this selects (5, 1).
                if (clipped) box.Select(Math.Min(caret, text.Length), Math.Min(selectedLength, text.Length - Math.Min(caret, text.Length)));
            }
            finally { updating = false; }
        }

        public void Dispose()
        {
            picker.RemoveHandler(TextBoxBase.TextChangedEvent, textChanged);
            picker.SelectionChanged -= OnSelectionChanged;
        }
    }
}
