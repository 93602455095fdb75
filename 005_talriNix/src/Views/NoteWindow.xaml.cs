/*
 * Edits a free-text note and lets the user manage reusable prepared notes, stored per object type
 * and type id through FinancialReportService. Prepared notes load when the window opens and reload
 * after each save or delete. Selecting one copies it into the short name and text boxes, from
 * where it can be appended to the note. NoteText keeps the starting text until OK copies the
 * edited text into it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class NoteWindow : Window
    {
        private readonly FinancialReportService _service = new();
        private readonly string _objectType;
        private readonly int _typeId;
        public string NoteText { get; private set; }
        public NoteWindow(string objectType, int typeId, string current)
        {
            _objectType = objectType; _typeId = typeId; NoteText = current;
            InitializeComponent(); txtNote.Text = current;
            Loaded += async (_, _) => await ReloadAsync();
        }
        private async System.Threading.Tasks.Task ReloadAsync()
        {
            try { lstNotes.ItemsSource = await _service.LoadNotesAsync(_objectType, _typeId); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        private void Notes_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (lstNotes.SelectedItem is PreparedNote n) { txtShort.Text = n.ShortName; txtPrepared.Text = n.Text; }
        }
        private void Append_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtPrepared.Text)) return;
            // Starts the prepared text on a new line unless the note is empty or already ends with
            // a line break.
            if (txtNote.Text.Length > 0 && !txtNote.Text.EndsWith(Environment.NewLine)) txtNote.AppendText(Environment.NewLine);
            txtNote.AppendText(txtPrepared.Text);
        }
        private async void SavePrepared_Click(object sender, RoutedEventArgs e)
        {
            try { await _service.SaveNoteAsync(_objectType, _typeId, txtShort.Text, txtPrepared.Text); await ReloadAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        private async void DeletePrepared_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtShort.Text)) return;
            if (MessageBox.Show("Obrisati pripremljenu napomenu?", "talriNix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Prepared notes are deleted by their short name, so that box must be filled; both
            // boxes are cleared before the list reloads.
            try { await _service.DeleteNoteAsync(_objectType, _typeId, txtShort.Text); txtShort.Clear(); txtPrepared.Clear(); await ReloadAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        private void Ok_Click(object sender, RoutedEventArgs e) { NoteText = txtNote.Text; DialogResult = true; }
        /// <summary>
        /// Cancel leaves NoteText at the value passed to the constructor.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
