/*
 * Refreshes an editable ComboBox with search results while keeping the user's typed text and
 * selection.
 */
using System.Windows.Controls;

namespace FinansWpf.Services;

public static class EditableComboResults
{
    public static void Apply(ComboBox combo, System.Collections.IEnumerable results,
        string query, int selectionStart, int selectionLength)
    {
        combo.IsTextSearchEnabled = false;
        combo.ItemsSource = results;
        combo.SelectedItem = null;
        combo.Text = query;
        if (combo.Template?.FindName("PART_EditableTextBox", combo) is TextBox text)
        {
            text.Text = query;
            // For example, start 8 and length 5 on a 6-character query clamp to start 6 and length
            // 0.
            int start = Math.Clamp(selectionStart, 0, query.Length);
            text.Select(start, Math.Clamp(selectionLength, 0, query.Length - start));
        }
        // The list opens only when there are results and the combo has keyboard focus.
        combo.IsDropDownOpen = combo.Items.Count > 0 && combo.IsKeyboardFocusWithin;
    }
}
