/*
 * Edits a production recipe: the finished product, its code, quantity, sales price, tax tariff,
 * material lines and extra costs. From these it builds a ProductionRecipe that ProductionService
 * saves. The constructor fills the pickers and copies an existing recipe's lines and costs into
 * observable collections bound to the two grids. The Loaded handler then fetches tariffs and, for
 * a new recipe, suggests the next code. Add and remove handlers change the collections and
 * recompute the totals, and Save_Click checks the input and closes the dialog with true once the
 * save succeeds.
 */
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

namespace talriNix.Views;

public partial class ProductionRecipeEditWindow : Window
{
    private readonly ProductionService _svc;
    /// <summary>
    /// Null when creating a new recipe; otherwise Save_Click keeps its ReceptId and Gp_Changed uses
    /// it to choose the price lookup.
    /// </summary>
    private readonly ProductionRecipe? _source;
    /// <summary>
    /// New line objects are built from the recipe's items, so grid edits reach the recipe only
    /// through Save_Click.
    /// </summary>
    private readonly ObservableCollection<ProductionRecipeLine> _lines = new();
    private readonly ObservableCollection<ProductionRecipeCost> _costs = new();

    private readonly List<ProductionMaterialItem> _materials;
    /// <summary>
    /// This is the caller's list object, so items added by NewGp_Click and LinkMaterial_Click also
    /// appear in the list the caller holds.
    /// </summary>
    private readonly List<ProductionGpItem> _gp;
    /// <summary>
    /// Empty until the Loaded handler finishes, so until then no tariff is selected and the gross
    /// price is computed with zero VAT.
    /// </summary>
    private List<ProductionTariffChoice> _tariffs = new();

    public ProductionRecipeEditWindow(ProductionService svc,
                                      List<ProductionMaterialItem> materials,
                                      List<ProductionGpItem> gp,
                                      List<ProductionCostType> costs,
                                      ProductionRecipe? recipe = null)
    {
        InitializeComponent();
        _svc = svc;
        _source = recipe;
        _materials = materials;
        _gp = gp;

        cmbMaterial.ItemsSource = _materials;
        cmbGp.ItemsSource = _gp;
        // Only active cost types can be added, but costs of inactive types already on the recipe
        // still load into the grid.
        cmbCost.ItemsSource = costs.Where(x => x.Aktivan).ToList();
        gridLines.ItemsSource = _lines;
        gridCosts.ItemsSource = _costs;

        if (recipe != null)
        {
            txtGpCode.Text = recipe.SifRobGp.ToString();
            txtGpName.Text = recipe.NazivGp;
            // Matched by the stored product code; a null SifProizv leaves nothing selected.
            cmbGp.SelectedItem = gp.FirstOrDefault(x => recipe.SifProizv is int p && x.SifRob == p);
            txtQty.Text = recipe.Kolicina.ToString();
            txtProdCijena.Text = recipe.Cijena.ToString();
            txtOpis.Text = recipe.Opis;
            foreach (var st in recipe.Stavke)
            {
                // The unit price comes from the current material list, not the saved line, and is
                // 0 if the material is no longer listed.
                var source = materials.FirstOrDefault(x => x.Sifra == st.MatId);
                _lines.Add(new() {
                    Rbr = st.Rbr,
                    MatId = st.MatId,
                    TipMat = st.TipMat,
                    Naziv = st.Naziv,
                    Jmj = st.Jmj,
                    Normativ = st.Normativ,
                    Kalo = st.Kalo,
                    Cijena = source?.Cijena ?? 0
                });
            }
            foreach (var k in recipe.Troskovi)
                _costs.Add(new() { VrstaId = k.VrstaId, Naziv = k.Naziv, Iznos = k.Iznos });
        }
        UpdateTotal();
        Loaded += async (_, _) => {
            try {
            _tariffs = await _svc.GetTariffsAsync();
            cmbTarifa.ItemsSource = _tariffs;
            // Falls back to the first tariff when the stored tariff code is not in the list.
            if (recipe != null)
                cmbTarifa.SelectedItem = _tariffs.FirstOrDefault(x => x.Sifra == recipe.SifTar)
                                         ?? _tariffs.FirstOrDefault();
            else
            {
                cmbTarifa.SelectedItem = _tariffs.FirstOrDefault();
                // Only a new recipe gets a suggested composite code; an existing one keeps its
                // saved code.
                txtGpCode.Text = (await _svc.NextCompositeCodeAsync()).ToString();
            }
            // Recomputed here because a tariff is selected only now.
            UpdateGrossPrice();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "talriNix • Sastavnica", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
    }

    private async void Gp_Changed(object s, SelectionChangedEventArgs e)
    {
        if (cmbGp.SelectedItem is not ProductionGpItem gp) return;
        if (string.IsNullOrWhiteSpace(txtGpName.Text))
            txtGpName.Text = gp.Naziv;

        // Pri promjeni GP automatski napuni prodajnu cijenu jednog GP: za postojeći recept
        // koristi zapamćeni GP iz sastavnice, a inače predloženu cijenu izabranog artikla.
        try
        {
            // With no source recipe the comparison is false, so the suggested price of the chosen
            // article is used; only re-selecting the recipe's own product reads the stored price
            // of its GP code.
            var source = _source?.SifProizv == gp.SifRob
                ? await _svc.GetGpSalesPriceAsync(_source.SifRobGp)
                : await _svc.GetGpProductSuggestedPriceAsync(gp.SifRob);

            // Ne prepisuj novu cijenu ako je korisnik u međuvremenu odabrao drugi GP.
            if (cmbGp.SelectedItem != gp) return;
            // Shows up to four decimals with no trailing zeros, e.g. 12.5 becomes "12.5".
            txtProdCijena.Text = source.Net.ToString("0.####");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                "Prodajna cijena GP");
        }
    }

    private void Tarifa_Changed(object s, SelectionChangedEventArgs e) => UpdateGrossPrice();

    private void Price_Changed(object s, TextChangedEventArgs e) => UpdateGrossPrice();

    private void UpdateGrossPrice()
    {
        if (txtCijenaSaPdv == null) return;
        DecimalInput.TryParse(txtProdCijena?.Text, out var cijena);
        var pdv = (cmbTarifa?.SelectedItem as ProductionTariffChoice)?.Pdv ?? 0;
        // Gross equals net times (1 + VAT percent / 100), rounded to four places; with no tariff
        // selected the VAT is 0 and gross equals net.
        txtCijenaSaPdv.Text = Math.Round(cijena * (1 + pdv / 100), 4).ToString("N4");
    }

    private void NewGp_Click(object s, RoutedEventArgs e)
    {
        var w = new ProductionGpEditWindow(_svc) { Owner = this };
        // A cancelled dialog, or one that created no item, leaves the list and selection
        // unchanged.
        if (w.ShowDialog() != true || w.CreatedItem == null)
            return;

        _gp.Add(w.CreatedItem);
        // The plain List does not notify the combo box, so it must be refreshed after an add.
        cmbGp.Items.Refresh();
        cmbGp.SelectedItem = w.CreatedItem;
    }

    private async void LinkMaterial_Click(object s, RoutedEventArgs e)
    {
        if (cmbMaterial.SelectedItem is not ProductionMaterialItem mat)
        {
            MessageBox.Show("Odaberite materijal.");
            return;
        }

        // A material that already has a Robe code must not be linked again.
        if (mat.SifRob != null)
        {
            MessageBox.Show($"Materijal je već povezan sa Robe: {mat.SifRob}");
            return;
        }

        try
        {
            // The service creates the Robe article for the material; the returned item joins the
            // GP list, and both combo boxes are refreshed so they re-read their items.
            var gp = await _svc.EnsureMaterialRobaLinkAsync(mat);
            _gp.Add(gp);
            cmbGp.Items.Refresh();
            cmbMaterial.Items.Refresh();
            MessageBox.Show($"Kreiran artikal Robe {gp.SifRob} - {gp.Naziv} i povezan sa materijalom {mat.Sifra}.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Veza materijal-roba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AddMaterial_Click(object s, RoutedEventArgs e)
    {
        if (cmbMaterial.SelectedItem is not ProductionMaterialItem mat)
        { MessageBox.Show("Odaberite materijal."); return; }
        // The quantity per unit must parse and be positive, while kalo is optional and its parse
        // result is ignored.
        if (!DecimalInput.TryParse(txtNorm.Text, out var norm) || norm <= 0)
        { MessageBox.Show("Unesite normativ veći od nule."); return; }
        DecimalInput.TryParse(txtKalo.Text, out var kalo);

        // Each material appears on one line only: adding it again overwrites its quantity, kalo
        // and price and keeps its position number.
        var existing = _lines.FirstOrDefault(x => x.MatId == mat.Sifra);
        if (existing != null)
        {
            existing.Normativ = norm;
            existing.Kalo = kalo;
            existing.Cijena = mat.Cijena;
            // The grid is refreshed by hand because the line was changed in place.
            gridLines.Items.Refresh();
        }
        else
        {
            _lines.Add(new() {
                Rbr = _lines.Count + 1,
                MatId = mat.Sifra,
                TipMat = mat.Tip,
                Naziv = mat.Naziv,
                Jmj = mat.Jmj,
                Normativ = norm,
                Kalo = kalo,
                Cijena = mat.Cijena
            });
        }
        // The inputs are cleared only after a line was added or updated.
        txtNorm.Text = "";
        txtKalo.Text = "";
        UpdateTotal();
    }

    private void RemoveMaterial_Click(object s, RoutedEventArgs e)
    {
        if (gridLines.SelectedItem is ProductionRecipeLine line) _lines.Remove(line);
        // Renumbers after a removal so Rbr stays 1..n; removing the second of three lines makes
        // the third one number 2.
        for (var i = 0; i < _lines.Count; i++) _lines[i].Rbr = i + 1;
        UpdateTotal();
    }

    private void AddCost_Click(object s, RoutedEventArgs e)
    {
        if (cmbCost.SelectedItem is not ProductionCostType type)
        { MessageBox.Show("Odaberite vrstu troška."); return; }
        if (!DecimalInput.TryParse(txtCost.Text, out var value) || value < 0)
        { MessageBox.Show("Unesite ispravan iznos."); return; }

        // One entry per cost type; adding an existing type replaces its amount, and zero is
        // allowed.
        var existing = _costs.FirstOrDefault(x => x.VrstaId == type.VrstaId);
        if (existing != null) { existing.Iznos = value; gridCosts.Items.Refresh(); }
        else _costs.Add(new() { VrstaId = type.VrstaId, Naziv = type.Naziv, Iznos = value });
        txtCost.Text = "";
        UpdateTotal();
    }

    private void RemoveCost_Click(object s, RoutedEventArgs e)
    {
        if (gridCosts.SelectedItem is ProductionRecipeCost cost) _costs.Remove(cost);
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        var ma = _lines.Sum(x => x.PlanskiIznos);
        var ot = _costs.Sum(x => x.Iznos);
        // The total is planned material (the sum of each line's PlanskiIznos) plus the extra
        // costs, each shown to two decimals.
        txtTotal.Text = $"Planski materijal: {ma:N2} KM   +   dodatni troškovi: {ot:N2} KM   =   ukupno: {ma + ot:N2} KM";
    }

    private async void Save_Click(object s, RoutedEventArgs e)
    {
        if (cmbGp.SelectedItem is not ProductionGpItem gp)
        {
            MessageBox.Show("Odaberite Robe artikal povezan sa GP.");
            return;
        }
        // The composite code must be a positive integer.
        if (!int.TryParse(txtGpCode.Text, out var sif) || sif <= 0)
        {
            MessageBox.Show("Unesite šifru GP / kompozitnog artikla.");
            return;
        }
        // A missing, invalid or non-positive quantity falls back to 1 without warning.
        if (!DecimalInput.TryParse(txtQty.Text, out var qty) || qty <= 0)
            qty = 1;

        // An empty name falls back to the name of the selected GP article.
        var name = string.IsNullOrWhiteSpace(txtGpName.Text) ? gp.Naziv : txtGpName.Text.Trim();

        try
        {
            DecimalInput.TryParse(txtProdCijena.Text, out var prod);
            var tariff = cmbTarifa.SelectedItem as ProductionTariffChoice;
            var recipe = new ProductionRecipe
            {
                ReceptId = _source?.ReceptId ?? sif,
                SifRobGp = sif,
                SifProizv = gp.SifRob,
                NazivGp = name,
                Jmj = gp.Jmj,
                Kolicina = qty,
                SifTar = tariff?.Sifra ?? 1,
                Cijena = prod,
                PdvStopa = tariff?.Pdv ?? 0,
                Opis = txtOpis.Text.Trim(),
                Stavke = _lines.ToList(),
                Troskovi = _costs.ToList()
            };
            await _svc.SaveRecipeAsync(recipe);
            // Setting DialogResult closes the window; on an exception the window stays open with
            // the user's input intact.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "talriNix • Sastavnica", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
