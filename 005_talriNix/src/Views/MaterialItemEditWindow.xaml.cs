/*
 * A WPF dialog that creates or edits a material master record, always working on a private copy of
 * the item it is given. When the window loads, it fills the text boxes from that copy and fetches
 * the assortment, VAT tariff and goods (Robe) lists from MaterialService, preselecting matching
 * entries. The user can link the material to a goods article through the picker on cmbRoba, create
 * a new article from the unsaved fields, clear the link, or add an assortment or tariff through
 * small dialogs built in code that reload the matching list. Save copies the fields back into the
 * copy, requires a name and a tariff code of at least 1, publishes the result in SavedItem and
 * closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;

namespace talriNix.Views;

public partial class MaterialItemEditWindow : Window
{
    private readonly MaterialService _svc;
    private readonly bool _isNew;
    private readonly MaterialItem _item;

    /// <summary>
    /// Stays null until SaveMaterialMasterAsync returns. Callers should read it only after
    /// ShowDialog returned true.
    /// </summary>
    public MaterialItem? SavedItem { get; private set; }

    /// <summary>
    /// Raw article list kept so CreateRoba_Click can append a newly created article and rebuild the
    /// choices from it.
    /// </summary>
    private List<ProductionGpItem> _roba = new();
    /// <summary>
    /// The picker reads this field through a lambda on each access, so reassigning the list in
    /// CreateRoba_Click is seen without rebuilding the picker.
    /// </summary>
    private List<RobaChoice> _robaChoices = new();
    private List<MaterialAsortimanChoice> _asortimani = new();
    private List<MaterialTariffChoice> _tarife = new();

    /// <summary>
    /// forceNew makes Save treat the record as new even when an existing item is passed. Its values
    /// are still copied into the form.
    /// </summary>
    public MaterialItemEditWindow(MaterialService svc, MaterialItem? item = null, bool forceNew = false)
    {
        InitializeComponent();
        _svc = svc;
        _isNew = forceNew || item is null;
        // The picker gets the live choice list, a filter that matches when the article code's text
        // or the name contains the query ignoring case, Display for the text, a handler that
        // refreshes the link text and moves focus to Save, and a delegate that writes a hint into
        // txtLinkInfo.
        new talriNix.Controls.ArticlePicker<RobaChoice>(cmbRoba, () => _robaChoices, (x, q) => x.SifRob.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) || x.Naziv.Contains(q, StringComparison.OrdinalIgnoreCase), x => x.Display, x => { UpdateLinkInfo(); btnSave.Focus(); }, () => txtLinkInfo.Text = "Izaberite Robu sa liste i potvrdite Enterom.");
        // Edits go into a fresh object, so the caller's item is never modified, even when the user
        // cancels. A new record starts with Tip "M" and Jmj "KOM".
        _item = item is null
            ? new MaterialItem { Tip = "M", Jmj = "KOM" }
            : new MaterialItem
            {
                Tip = item.Tip,
                Sifra = item.Sifra,
                Naziv = item.Naziv,
                Jmj = item.Jmj,
                Cijena = item.Cijena,
                MinKolicina = item.MinKolicina,
                SifRob = item.SifRob,
                Stanje = item.Stanje,
                Asortiman = item.Asortiman,
                SifTar = item.SifTar
            };

        // Loading waits for the Loaded event. Errors from any service call there are shown in a
        // message box instead of escaping the async handler.
        Loaded += async (_, __) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix • Šifarnik materijala", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        txtTitle.Text = _isNew ? "NOVI MATERIJAL" : "IZMJENA MATERIJALA";
        // For a new record the code field shows a placeholder. Save never reads txtSifra back, so
        // the code typed or shown here has no effect.
        txtSifra.Text = _isNew ? "automatski" : _item.Sifra.ToString();
        txtNaziv.Text = _item.Naziv;
        // A blank unit falls back to "KOM" in the text box, and Save later writes that value into
        // the item.
        txtJmj.Text = string.IsNullOrWhiteSpace(_item.Jmj) ? "KOM" : _item.Jmj;
        txtCijena.Text = _item.Cijena.ToString();
        txtMin.Text = _item.MinKolicina.ToString();

        _asortimani = await _svc.GetMaterialAsortimaniAsync();
        cmbAsortiman.ItemsSource = _asortimani;
        // If no entry matches the stored code, the first entry is selected. With an empty list
        // both lookups give null and nothing is selected.
        cmbAsortiman.SelectedItem = _asortimani.FirstOrDefault(x => x.Sifra == _item.Asortiman) ?? _asortimani.FirstOrDefault();

        _tarife = await _svc.GetMaterialTariffsAsync();
        cmbTarifa.ItemsSource = _tarife;
        cmbTarifa.SelectedItem = _tarife.FirstOrDefault(x => x.Sifra == _item.SifTar) ?? _tarife.FirstOrDefault();

        // The article list is fetched with an empty query and wrapped into RobaChoice items for
        // the picker.
        _roba = await _svc.GetRobaChoicesAsync("");
        _robaChoices = _roba.Select(x => new RobaChoice(x)).ToList();
        cmbRoba.ItemsSource = _robaChoices;
        // A link is preselected only when the item already has one. An article code missing from
        // the list leaves the combo empty.
        if (_item.SifRob is not null)
            cmbRoba.SelectedItem = ((List<RobaChoice>)cmbRoba.ItemsSource).FirstOrDefault(x => x.SifRob == _item.SifRob.Value);

        UpdateLinkInfo();
        txtNaziv.Focus();
    }

    private void UpdateLinkInfo()
    {
        // Called after load, after a pick, on selection change, after creating an article and
        // after clearing the link.
        if (cmbRoba.SelectedItem is RobaChoice selected)
            txtLinkInfo.Text = $"Povezano: Robe SIFROB {selected.SifRob} - {selected.Naziv}";
        else
            txtLinkInfo.Text = "Materijal trenutno nema vezu sa Robe.";
    }

    private async void CreateRoba_Click(object sender, RoutedEventArgs e)
    {
        // The article is built from the current, unsaved form values rather than from _item.
        // MinKolicina is not carried over.
        var item = new MaterialItem
        {
            Tip = "M",
            Sifra = _item.Sifra,
            Naziv = txtNaziv.Text.Trim(),
            Jmj = txtJmj.Text.Trim(),
            Cijena = ParseDecimal(txtCijena.Text),
            SifTar = SelectedTarifa()
        };

        if (string.IsNullOrWhiteSpace(item.Naziv))
        {
            MessageBox.Show("Prvo unesite naziv materijala.");
            return;
        }

        try
        {
            var created = await _svc.CreateRobaForMaterialAsync(item, SelectedAsortiman());
            // After a create, the choices are rebuilt sorted by name, while the initial load keeps
            // the service's order.
            _roba.Add(created);
            _robaChoices = _roba.OrderBy(x => x.Naziv).Select(x => new RobaChoice(x)).ToList();
            cmbRoba.ItemsSource = _robaChoices;
            // Selecting the new article raises Roba_SelectionChanged, so the link is recorded in
            // _item only when Save runs.
            cmbRoba.SelectedItem = ((List<RobaChoice>)cmbRoba.ItemsSource).FirstOrDefault(x => x.SifRob == created.SifRob);
            UpdateLinkInfo();
            MessageBox.Show($"Kreiran artikal Robe {created.SifRob} i povezan sa materijalom.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Veza materijal-roba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearLink_Click(object sender, RoutedEventArgs e)
    {
        // Clearing both the selection and the typed text makes Save write a null SifRob, which
        // removes the link.
        cmbRoba.SelectedItem = null;
        cmbRoba.Text = "";
        UpdateLinkInfo();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtNaziv.Text))
        {
            MessageBox.Show("Unesite naziv materijala.");
            return;
        }

        // These assignments happen before the tariff check. A rejected save leaves _item changed
        // but unsaved, and the next attempt overwrites it.
        _item.Naziv = txtNaziv.Text.Trim();
        _item.Jmj = txtJmj.Text.Trim();
        // Unparsable text becomes 0, so a typo in price or minimum quantity saves as zero without
        // a warning.
        _item.Cijena = ParseDecimal(txtCijena.Text);
        _item.MinKolicina = ParseDecimal(txtMin.Text);
        _item.Asortiman = SelectedAsortiman();

        _item.SifTar = SelectedTarifa();
        _item.SifRob = (cmbRoba.SelectedItem as RobaChoice)?.SifRob;

        // SelectedTarifa returns 0 when nothing is selected, which this check rejects.
        if (_item.SifTar < 1)
        {
            MessageBox.Show("Odaberite PDV tarifu.");
            return;
        }

        try
        {
            // The assortment code is also passed separately, even though _item.Asortiman already
            // holds the same value.
            SavedItem = await _svc.SaveMaterialMasterAsync(_item, _item.SifTar, SelectedAsortiman(), _isNew);
            // Setting DialogResult closes the window. WPF allows this only for a window opened
            // with ShowDialog.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Šifarnik materijala", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns 0 when no assortment is selected.
    /// </summary>
    private int SelectedAsortiman() => (cmbAsortiman.SelectedItem as MaterialAsortimanChoice)?.Sifra ?? 0;

    private int SelectedTarifa() => (cmbTarifa.SelectedItem as MaterialTariffChoice)?.Sifra ?? 0;

    private void Roba_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateLinkInfo();

    private async void NewAsortiman_Click(object sender, RoutedEventArgs e)
    {
        // The input dialog is built in code and owned by this window, so it stays centred on top
        // of it.
        var dlg = new Window
        {
            Title = "Novi asortiman materijala",
            Width = 440,
            Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize
        };

        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var title = new TextBlock { Text = "Naziv asortimana", Margin = new Thickness(0, 0, 0, 6) };
        var tb = new TextBox { Padding = new Thickness(8), FontSize = 14 };
        Grid.SetRow(tb, 1);

        var btns = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        Grid.SetRow(btns, 2);
        var cancel = new Button { Content = "Odustani", Width = 95, Height = 34, IsCancel = true };
        var save = new Button { Content = "SAČUVAJ", Width = 110, Height = 34, Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        // The dialog closes with true only when the name is not blank. Esc triggers the IsCancel
        // button, and Enter triggers the IsDefault button.
        save.Click += (_, __) =>
        {
            if (string.IsNullOrWhiteSpace(tb.Text)) { MessageBox.Show("Unesite naziv asortimana."); return; }
            dlg.DialogResult = true;
        };
        btns.Children.Add(cancel);
        btns.Children.Add(save);

        root.Children.Add(title);
        root.Children.Add(tb);
        root.Children.Add(btns);
        dlg.Content = root;
        dlg.Loaded += (_, __) => tb.Focus();

        // ShowDialog blocks until the dialog closes. Any result other than true, including closing
        // the window, stops without a service call.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var created = await _svc.CreateMaterialAsortimanAsync(tb.Text.Trim());
            // The whole list is reloaded instead of inserting the created entry, and the new entry
            // is then selected by its code.
            _asortimani = await _svc.GetMaterialAsortimaniAsync();
            cmbAsortiman.ItemsSource = _asortimani;
            cmbAsortiman.SelectedItem = _asortimani.FirstOrDefault(x => x.Sifra == created.Sifra);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix • Asortiman", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void NewTarifa_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Window
        {
            Title = "Nova PDV tarifa",
            Width = 500,
            Height = 310,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize
        };

        var root = new Grid { Margin = new Thickness(18) };
        for (var i = 0; i < 4; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        var oznakaLbl = new TextBlock { Text = "Oznaka tarife", VerticalAlignment = VerticalAlignment.Center };
        // The tariff mark is prefilled with "T" and is not validated, so a blank mark is passed on
        // trimmed.
        var oznaka = new TextBox { Padding = new Thickness(8), Text = "T" };
        Grid.SetColumn(oznaka, 1);
        var nazivLbl = new TextBlock { Text = "Naziv / opis", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(nazivLbl, 1);
        var naziv = new TextBox { Padding = new Thickness(8), Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(naziv, 1); Grid.SetColumn(naziv, 1);
        var pdvLbl = new TextBlock { Text = "PDV %", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(pdvLbl, 2);
        var pdv = new TextBox { Padding = new Thickness(8), Margin = new Thickness(0, 10, 0, 0), Text = "17" };
        Grid.SetRow(pdv, 2); Grid.SetColumn(pdv, 1);

        var btns = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        Grid.SetRow(btns, 3); Grid.SetColumnSpan(btns, 2);
        var cancel = new Button { Content = "Odustani", Width = 95, Height = 34, IsCancel = true };
        var save = new Button { Content = "SAČUVAJ", Width = 110, Height = 34, Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        save.Click += (_, __) =>
        {
            if (string.IsNullOrWhiteSpace(naziv.Text)) { MessageBox.Show("Unesite naziv tarife."); return; }
            // The rate must parse and lie between 0 and 100 inclusive. For example, "17" passes
            // and "150" or "abc" show the error and keep the dialog open.
            if (!DecimalInput.TryParse(pdv.Text, out decimal oper) || oper < 0 || oper > 100)
            {
                MessageBox.Show("PDV stopa mora biti između 0 i 100.");
                return;
            }
            dlg.DialogResult = true;
        };
        btns.Children.Add(cancel);
        btns.Children.Add(save);

        root.Children.Add(oznakaLbl); root.Children.Add(oznaka);
        root.Children.Add(nazivLbl); root.Children.Add(naziv);
        root.Children.Add(pdvLbl); root.Children.Add(pdv);
        root.Children.Add(btns);
        dlg.Content = root;
        dlg.Loaded += (_, __) => naziv.Focus();

        if (dlg.ShowDialog() != true) return;
        try
        {
            // The value is parsed again because the checked one is local to the Click lambda. Its
            // result can be ignored, since only text that passed the check reaches this point.
            DecimalInput.TryParse(pdv.Text, out decimal parsedPdv);
            var created = await _svc.CreateMaterialTariffAsync(oznaka.Text.Trim(), naziv.Text.Trim(), parsedPdv);
            _tarife = await _svc.GetMaterialTariffsAsync();
            cmbTarifa.ItemsSource = _tarife;
            cmbTarifa.SelectedItem = _tarife.FirstOrDefault(x => x.Sifra == created.Sifra);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "talriNix • Tarifa", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Falls back to 0m when DecimalInput cannot parse the text, so "abc" gives 0.
    /// </summary>
    private static decimal ParseDecimal(string s) => DecimalInput.TryParse(s, out decimal value) ? value : 0m;
    /// <summary>
    /// Returns 0 when int.TryParse fails, so "12a" gives 0.
    /// </summary>
    private static int ParseInt(string s) => int.TryParse(s, out var v) ? v : 0;

    /// <summary>
    /// Snapshot of an article's code and name, used for the picker and for the combo display.
    /// </summary>
    private sealed class RobaChoice
    {
        public RobaChoice(ProductionGpItem x)
        {
            SifRob = x.SifRob;
            Naziv = x.Naziv;
        }

        public int SifRob { get; }
        public string Naziv { get; }
        /// <summary>
        /// For example, code 105 named "Vijak" shows as "105 - Vijak".
        /// </summary>
        public string Display => $"{SifRob} - {Naziv}";
    }

    public sealed class MaterialAsortimanChoice
    {
        public int Sifra { get; set; }
        public string Naziv { get; set; } = "";
        /// <summary>
        /// The combo text is the code, then the name.
        /// </summary>
        public string Display => $"{Sifra} - {Naziv}";
    }

    public sealed class MaterialTariffChoice
    {
        public int Sifra { get; set; }
        public string Oznaka { get; set; } = "";
        public string Naziv { get; set; } = "";
        public decimal Pdv { get; set; }
        /// <summary>
        /// The rate uses two decimals in the current culture, so code 3, name "Opća" and rate 17
        /// show as "3 - Opća (17.00%)" with that culture's separators.
        /// </summary>
        public string Display => $"{Sifra} - {Naziv} ({Pdv:N2}%)";
    }
}
