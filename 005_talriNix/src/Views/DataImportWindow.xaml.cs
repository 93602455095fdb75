/*
 * Drives a table import into a chosen target. The user picks a target, loads a CSV or Excel file
 * through TabularImportReader, and maps each target field to a source column with one combo box
 * per field. DataImportService then auto-maps, validates and runs the import, and the history grid
 * is refreshed afterwards. _data, _target and _mapBoxes are shared state, and BuildMapping must
 * run again whenever the target or the loaded table changes, because each combo box lists the
 * current column names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;
using Microsoft.Win32;

namespace talriNix.Views
{
    public partial class DataImportWindow : Window
    {
        /// <summary>
        /// Provides the automatic mapping, validation, execution and import history used below.
        /// </summary>
        private readonly DataImportService _svc = new();
        /// <summary>
        /// Holds the loaded table together with its sheet names and active sheet; it is null until
        /// a file reads successfully, and Validate and Import refuse to run while it is null.
        /// </summary>
        private TabularImportData? _data;
        private DataImportTarget? _target;
        /// <summary>
        /// Set while the sheet list is filled, so Sheet_Changed does not read the file a second
        /// time.
        /// </summary>
        private bool _loadingSheet;
        /// <summary>
        /// Maps each target field name to the combo box that picks its source column; lookups
        /// ignore case.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _mapBoxes = new(StringComparer.OrdinalIgnoreCase);

        public DataImportWindow()
        {
            InitializeComponent();
            cmbTarget.ItemsSource = DataImportService.Targets;
            cmbTarget.SelectedIndex = 0;
            cmbMode.SelectedIndex = 0;
            // History is loaded asynchronously once the window has been shown.
            Loaded += async (_, _) => await LoadHistoryAsync();
        }

        private void AccessMigration_Click(object sender, RoutedEventArgs e)
        {
            new AccessMigrationWindow { Owner = this }.ShowDialog();
        }

        private void Target_Changed(object sender, SelectionChangedEventArgs e)
        {
            _target = cmbTarget.SelectedItem as DataImportTarget;
            txtDescription.Text = _target?.Description ?? "";
            BuildMapping();
        }

        private void Template_Click(object sender, RoutedEventArgs e)
        {
            if (_target == null) return;
            var d = new SaveFileDialog
            {
                Filter = "CSV za Excel (*.csv)|*.csv",
                FileName = $"talriNix_Uvoz_{_target.Key}.csv"
            };
            if (d.ShowDialog() != true) return;
            // Field labels become one semicolon-separated header row, and any semicolon inside a
            // label becomes a comma so the label stays in one column, e.g. "Naziv; opis" is
            // written as "Naziv, opis".
            var header = string.Join(";", _target.Fields.Select(x => x.Label.Replace(";", ",")));
            File.WriteAllText(d.FileName, "\uFEFF" + header + Environment.NewLine, System.Text.Encoding.UTF8);
            MessageBox.Show("Predložak je sačuvan. Otvorite ga u Excelu, popunite podatke i sačuvajte kao CSV ili XLSX.", "talriNix • Uvoz podataka");
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var d = new OpenFileDialog
            {
                Filter = "Excel / CSV (*.xlsx;*.csv;*.xls)|*.xlsx;*.csv;*.xls|Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv|Svi fajlovi (*.*)|*.*"
            };
            if (d.ShowDialog() != true) return;
            txtFile.Text = d.FileName;
            try
            {
                _data = TabularImportReader.Read(d.FileName);
                // The guard stays on while the sheet list and selection are set, so the sheet
                // change this causes is ignored.
                _loadingSheet = true;
                cmbSheet.ItemsSource = _data.SheetNames;
                cmbSheet.SelectedItem = _data.ActiveSheet;
                _loadingSheet = false;
                gridPreview.ItemsSource = _data.Table.DefaultView;
                status.Text = $"Učitano: {_data.Table.Rows.Count} redova, {_data.Table.Columns.Count} kolona.";
                // Rebuilt so the combo boxes offer the new file's column names.
                BuildMapping();
                // Brings the first tab, the preview, to the front.
                tabs.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Clearing the data makes Validate and Import refuse to run until a file loads.
                _data = null;
                gridPreview.ItemsSource = null;
                MessageBox.Show(ex.Message, "talriNix • Uvoz podataka", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Sheet_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingSheet || string.IsNullOrWhiteSpace(txtFile.Text)) return;
            if (cmbSheet.SelectedItem is not string sheet) return;
            try
            {
                // The file is read again for the chosen sheet, and because that sheet's columns
                // may differ, the mapping is rebuilt.
                _data = TabularImportReader.Read(txtFile.Text, sheet);
                gridPreview.ItemsSource = _data.Table.DefaultView;
                BuildMapping();
                status.Text = $"List {sheet}: {_data.Table.Rows.Count} redova.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void BuildMapping()
        {
            // Old rows and combo boxes are dropped, so manual choices are lost on every rebuild.
            mappingPanel.Children.Clear();
            _mapBoxes.Clear();
            if (_target == null) return;
            // With no file loaded the column list is empty, so each combo box offers only the "(ne
            // uvozi)" entry.
            var cols = _data?.Table.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList() ?? new List<string>();
            var auto = _svc.AutoMap(_target, cols);
            foreach (var field in _target.Fields)
            {
                var row = new Border
                {
                    BorderBrush = System.Windows.Media.Brushes.LightGray,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(4, 7, 4, 7)
                };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Required fields get a " *" suffix and a semibold font.
                var label = new TextBlock { Text = field.Label + (field.Required ? " *" : ""), VerticalAlignment = VerticalAlignment.Center, FontWeight = field.Required ? FontWeights.SemiBold : FontWeights.Normal };
                var cmb = new ComboBox { ItemsSource = new[] { "(ne uvozi)" }.Concat(cols).ToList(), MinWidth = 220 };
                // Preselects the column AutoMap suggested for this field, for example a field
                // mapped to "Naziv artikla" shows that column; otherwise it shows "(ne uvozi)".
                cmb.SelectedItem = auto.TryGetValue(field.Name, out var map) ? map : "(ne uvozi)";
                Grid.SetColumn(cmb, 1);
                grid.Children.Add(label);
                grid.Children.Add(cmb);
                row.Child = grid;
                mappingPanel.Children.Add(row);
                // If two fields share a name when case is ignored, only the last combo box is
                // kept.
                _mapBoxes[field.Name] = cmb;
            }
        }

        /// <summary>
        /// Returns field name to column name for each combo box with a real column selected; fields
        /// set to "(ne uvozi)" or left empty do not appear at all.
        /// </summary>
        private Dictionary<string, string> Mapping()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _mapBoxes)
            {
                var col = kv.Value.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(col) && col != "(ne uvozi)") map[kv.Key] = col;
            }
            return map;
        }

        /// <summary>
        /// Rebuilding discards the user's manual choices and reapplies the automatic suggestions.
        /// </summary>
        private void AutoMap_Click(object sender, RoutedEventArgs e) => BuildMapping();

        private void Validate_Click(object sender, RoutedEventArgs e)
        {
            if (_data == null || _target == null) { MessageBox.Show("Prvo odaberite fajl i vrstu uvoza."); return; }
            var rows = _svc.Validate(_data.Table, _target, Mapping());
            gridValidation.ItemsSource = rows;
            // Statuses are counted by the exact strings the service returns.
            var errors = rows.Count(x => x.Status == "GREŠKA");
            txtValidationSummary.Text = errors == 0 ? $"✓ {rows.Count(x => x.Status == "OK")} redova spremno; {rows.Count(x => x.Status == "PRESKOČENO")} redova bez stanja preskočeno zbog barkoda." : $"⚠ Greške u {errors} redova.";
            // Tab index 2 shows the validation grid.
            tabs.SelectedIndex = 2;
            status.Text = txtValidationSummary.Text;
        }

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            if (_data == null || _target == null) { MessageBox.Show("Prvo odaberite fajl i vrstu uvoza."); return; }
            var map = Mapping();
            // Validation runs again with the same mapping, so nothing is imported while errors
            // exist, even if the user never pressed Validate.
            var validation = _svc.Validate(_data.Table, _target, map);
            var errors = validation.Count(x => x.Status == "GREŠKA");
            if (errors > 0)
            {
                gridValidation.ItemsSource = validation;
                txtValidationSummary.Text = $"⚠ Greške u {errors} redova.";
                tabs.SelectedIndex = 2;
                MessageBox.Show("Uvoz nije pokrenut. Ispravite greške u provjeri.");
                return;
            }
            var modeTag = (cmbMode.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // A missing or unknown Tag falls back to ValidateOnly, and that mode skips the
            // confirmation below.
            var mode = modeTag switch { "ADD" => DataImportMode.AddOnly, "UPDATE" => DataImportMode.AddAndUpdate, _ => DataImportMode.ValidateOnly };
            if (mode != DataImportMode.ValidateOnly)
            {
                var ask = MessageBox.Show($"Pokrenuti uvoz?\n\n{_target.Title}\nRedova: {_data.Table.Rows.Count}\nRežim: {(cmbMode.SelectedItem as ComboBoxItem)?.Content}\n\nPreporuka: prije prvog uvoza napravite backup baze.", "talriNix • Uvoz podataka", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ask != MessageBoxResult.Yes) return;
            }
            // Disables the whole window while the import runs; the finally block enables it again,
            // even on failure.
            IsEnabled = false;
            try
            {
                // The file path is passed along with the table and mapping.
                var result = await _svc.ExecuteAsync(_data.Table, _target, map, mode, txtFile.Text);
                status.Text = result.Summary;
                MessageBox.Show(result.Summary + (result.Messages.Count > 0 ? "\n\n" + string.Join("\n", result.Messages) : ""), "talriNix • Uvoz završen", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadHistoryAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Uvoz podataka", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; }
        }

        private async void History_Click(object sender, RoutedEventArgs e) => await LoadHistoryAsync();

        private async System.Threading.Tasks.Task LoadHistoryAsync()
        {
            // A failure here is ignored, and the grid keeps whatever it showed before.
            try { gridHistory.ItemsSource = (await _svc.LoadHistoryAsync()).DefaultView; }
            catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
