/*
 * Lists one store object's saved supplier orders and their line items, and prints the selected
 * order. On load the repository fills the order grid. Selecting a row loads its items
 * asynchronously into _stavke and tags them with _stavkeZa, so the status line and printing match
 * the current selection. Printing builds a flow document with a header, an item table and a total,
 * then shows it in a print preview dialog.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace FinansWpf.Views;

public partial class DlgNarudzbeDobavljacu : Window
{
    private readonly MinMaxNarudzbaRepository _repo;
    private readonly string _tipObj;
    private readonly int _sifObj;
    private readonly string _nazivObjekta;
    private List<NarudzbaDobavljacuStavka> _stavke = new();
    /// <summary>
    /// Records which order the items in _stavke were loaded for; it stays null until the first item
    /// load finishes.
    /// </summary>
    private NarudzbaDobavljacuInfo? _stavkeZa;

    public DlgNarudzbeDobavljacu(string connectionString, string tipObj, int sifObj, string nazivObjekta)
    {
        InitializeComponent();
        _repo = new MinMaxNarudzbaRepository(connectionString);
        _tipObj = tipObj;
        _sifObj = sifObj;
        _nazivObjekta = nazivObjekta;
        txtNaslov.Text = $"Narudžbenice dobavljaču — {tipObj}{sifObj} {nazivObjekta}";
        // Constructors can't await, so the first load is attached to the Loaded event instead.
        Loaded += async (_, _) => await UcitajAsync();
    }

    private async Task UcitajAsync()
    {
        try
        {
            var rows = await _repo.DajNarudzbeAsync(_tipObj, _sifObj);
            gridNarudzbe.ItemsSource = rows;
            // Selecting the first row raises SelectionChanged, which loads that order's items.
            // With no rows, the item grid and status line are reset here instead.
            if (rows.Count > 0) gridNarudzbe.SelectedIndex = 0;
            else
            {
                gridStavke.ItemsSource = null;
                txtStatus.Text = "Nema snimljenih narudžbenica.";
            }
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Narudžbenice", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void GridNarudzbe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (gridNarudzbe.SelectedItem is not NarudzbaDobavljacuInfo n) return;
        try
        {
            var stavke = await _repo.DajStavkeNarudzbeAsync(n.Id);
            // If the user picked another order during the await, these results are stale and are
            // dropped, so a slow reply can't overwrite a newer selection.
            if (!ReferenceEquals(gridNarudzbe.SelectedItem, n)) return;
            _stavke = stavke;
            _stavkeZa = n;
            gridStavke.ItemsSource = _stavke;
            // For example, three items worth 10, 20.5 and 4.25 show a total of 34.75 KM.
            txtStatus.Text = $"Narudžba {n.Broj} — {n.DobavljacNaziv} | {_stavke.Count} stavki | {_stavke.Sum(x => x.Vrijednost):N2} KM";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private void GridNarudzbe_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Stampaj();

    private async void Osvjezi_Click(object sender, RoutedEventArgs e) => await UcitajAsync();

    private void Stampaj_Click(object sender, RoutedEventArgs e) => Stampaj();

    private void Stampaj()
    {
        if (gridNarudzbe.SelectedItem is not NarudzbaDobavljacuInfo n)
        {
            MessageBox.Show("Odaberi narudžbenicu.");
            return;
        }
        // Stops printing while the selected order's items are still loading or failed to load,
        // because _stavke would then hold another order's items.
        if (!ReferenceEquals(_stavkeZa, n))
        {
            MessageBox.Show("Stavke narudžbenice se još učitavaju.");
            return;
        }

        var doc = Stampanje.NoviDokument(true);
        doc.FontFamily = new FontFamily("Segoe UI");
        doc.FontSize = 9;
        doc.PagePadding = new Thickness(32);
        doc.Blocks.Add(new Paragraph(new Bold(new Run("NARUDŽBENICA DOBAVLJAČU"))) { FontSize = 17, TextAlignment = TextAlignment.Center });
        doc.Blocks.Add(new Paragraph(new Run($"Broj: {n.Broj}     Datum: {n.Datum:dd.MM.yyyy HH:mm}\nObjekat: {_tipObj}{_sifObj} {_nazivObjekta}\nDobavljač: {n.DobavljacId} - {n.DobavljacNaziv}\nAnaliza prometa: zadnjih {n.DanaPrometa} dana")));
        if (!string.IsNullOrWhiteSpace(n.Napomena)) doc.Blocks.Add(new Paragraph(new Run("Napomena: " + n.Napomena)));

        var table = new Table { CellSpacing = 0 };
        // Fixed column widths, one per header entry below and in the same order.
        foreach (var w in new[] { 45.0, 60, 235, 55, 70, 70, 80, 85 }) table.Columns.Add(new TableColumn { Width = new GridLength(w) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        group.Rows.Add(Row(new[] { "Rbr", "Šifra", "Artikal", "JMJ", "Stanje", "Prodato", "Naručeno", "Vrijednost" }, true));
        // Quantities are formatted with three decimals and the value with two.
        foreach (var s in _stavke)
            group.Rows.Add(Row(new[] { s.Rbr.ToString(), s.SifRob.ToString(), s.Naziv, s.Jmj, s.Stanje.ToString("N3"), s.ProdatoPeriod.ToString("N3"), s.Kolicina.ToString("N3"), s.Vrijednost.ToString("N2") }, false));
        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(new Bold(new Run($"UKUPNO: {_stavke.Sum(x => x.Vrijednost):N2} KM"))) { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 10, 0, 0) });

        // Owner ties the preview to this window, and ShowDialog blocks until the preview closes.
        var dlg = new DlgPregledStampe(doc, $"Narudžbenica {n.Broj}", true) { Owner = this };
        dlg.ShowDialog();
    }

    private static TableRow Row(IEnumerable<string> values, bool head)
    {
        var row = new TableRow();
        foreach (var v in values)
        {
            // Header and data cells share the same margins and bottom border; the head flag only
            // changes the font weight.
            var p = new Paragraph(new Run(v!)) { Margin = new Thickness(3, 2, 3, 2) };
            if (head) p.FontWeight = FontWeights.SemiBold;
            row.Cells.Add(new TableCell(p) { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, .5) });
        }
        return row;
    }

    private void Zatvori_Click(object sender, RoutedEventArgs e) => Close();
}
