/*
 * Turns an editable WPF ComboBox into a type-to-filter picker. Each text edit queues a filter pass
 * on the dispatcher. The pass rebuilds ItemsSource from the source delegate, puts the caret back
 * and opens the drop-down. Up/Down step through the list, Return hands the selected item (or else
 * the first item) to the accept callback, and Escape closes the list. A revision counter discards
 * queued passes that have gone stale, and the _updating flag mutes TextChanged while this class
 * writes to the combo itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace talriNix.Controls;

internal sealed class ArticlePicker<T> where T : class
{
    private readonly ComboBox _combo;
    private readonly Func<IEnumerable<T>> _source;
    private readonly Func<T, string, bool> _matches;
    private readonly Func<T, string> _display;
    private readonly Action<T> _accept;
    private readonly Action _typing;
    /// <summary>
    /// Set while this class changes Text, ItemsSource or the selection, so those writes are not
    /// taken as typing.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Increased by every edit and every handled key. A queued action runs only if the revision it
    /// captured is still the current one.
    /// </summary>
    private int _revision;

    internal ArticlePicker(
        ComboBox combo,
        Func<IEnumerable<T>> source,
        Func<T, string, bool> matches,
        Func<T, string> display,
        Action<T> accept,
        Action typing = null)
    {
        _combo = combo;
        _source = source;
        _matches = matches;
        _display = display;
        _accept = accept;
        _typing = typing ?? (() => { });
        combo.IsTextSearchEnabled = false;
        // Required for editable WPF ComboBox: its internal TextBox reports edits via base TextBoxBase.TextChanged.
        combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(TextChanged));
        combo.PreviewKeyDown += KeyDown;
    }

    private void TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating || !_combo.IsKeyboardFocusWithin || e.OriginalSource is not TextBox box) return;
        var text = box.Text;
        // Skips text that equals the selected item's display string, such as the text Return
        // writes.
        if (_combo.SelectedItem is T selected && text == _display(selected)) return;

        // Apply after WPF handles this edit; TextList and SelectedItem must not be changed re-entrantly.
        var revision = ++_revision;
        _combo.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // A newer edit or key, lost focus, or changed text makes this request stale.
            if (revision != _revision || !_combo.IsKeyboardFocusWithin || box.Text != text) return;
            Filter(box, text, revision);
        }));
    }

    private void Filter(TextBox box, string text, int revision)
    {
        // Captured before ItemsSource and Text are replaced, so the caret and selection can be put
        // back afterwards.
        var start = box.SelectionStart;
        var length = box.SelectionLength;
        _updating = true;
        try
        {
            _typing();
            // Cleared first so an earlier pick does not stay selected while the list is rebuilt.
            _combo.SelectedItem = null;
            // An empty or all-space query lists every source item and leaves the drop-down closed.
            var query = text.Trim();
            _combo.ItemsSource = _source().Where(x => query.Length == 0 || _matches(x, query)).ToList();
            _combo.Text = text;
            _combo.IsDropDownOpen = query.Length > 0 && _combo.Items.Count > 0;
            RestoreSelection(box, text, start, length);
        }
        finally
        {
            _updating = false;
        }

        // Restores the selection once more after WPF's later input processing, under the same
        // staleness checks.
        _combo.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (revision == _revision && _combo.IsKeyboardFocusWithin && box.Text == text)
                RestoreSelection(box, text, start, length);
        }));
    }

    private static void RestoreSelection(TextBox box, string text, int start, int length)
    {
        // For example, with text "abc", start 5 and length 2, the selection becomes start 3 and
        // length 0.
        start = Math.Clamp(start, 0, text.Length);
        box.Select(start, Math.Clamp(length, 0, text.Length - start));
    }

    private void KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down)
        {
            // Arrow Up/Down are keyboard-selection commands; app shortcuts must wait until typing focus leaves this field.
            e.Handled = true;
            // Drops any pending filter pass so it cannot replace the list under the arrow
            // selection.
            _revision++;
            if (_combo.Items.Count == 0) return;
            _updating = true;
            try
            {
                var current = _combo.SelectedIndex;
                // With nothing selected, Down picks the first item and Up picks the last.
                // Otherwise the index moves by one and is clamped, so Up on index 0 stays at 0.
                _combo.SelectedIndex = current < 0 ? (e.Key == Key.Down ? 0 : _combo.Items.Count - 1)
                    : Math.Clamp(current + (e.Key == Key.Down ? 1 : -1), 0, _combo.Items.Count - 1);
                _combo.IsDropDownOpen = true;
                // The container may not be generated yet. In that case nothing is scrolled.
                var item = _combo.ItemContainerGenerator.ContainerFromIndex(_combo.SelectedIndex) as ComboBoxItem;
                item?.BringIntoView();
            }
            finally
            {
                _updating = false;
            }
        }
        else if (e.Key == Key.Return)
        {
            e.Handled = true;
            _revision++;
            // Falls back to the first listed item. If the list is empty, nothing happens.
            var selected = _combo.SelectedItem as T ?? _combo.Items.OfType<T>().FirstOrDefault();
            if (selected == null) return;
            _updating = true;
            try
            {
                _combo.SelectedItem = selected;
                _combo.Text = _display(selected);
                _combo.IsDropDownOpen = false;
                // Runs inside _updating, so text the callback sets does not start filtering.
                _accept(selected);
            }
            finally
            {
                _updating = false;
            }
        }
        else if (e.Key == Key.Escape)
        {
            // Also voids any pending filter pass. Text and selection are left as they are.
            _revision++;
            _combo.IsDropDownOpen = false;
            e.Handled = true;
        }
    }
}
