/*
 * Handles printing of the current document and a few window-level UI events and grid setup
 * helpers. The print handler first rejects empty or unsaved documents, then picks a print path
 * from the document type: the shared preview service, a calculation or transfer form, an order or
 * invoice form, or a generic preview dialog. Forms that show company and client data load them
 * from the repository right before building. Grid column helpers bind each column through
 * VeziGridPolje and let JeGridPoljeIzmjenjivo decide whether it can be edited.
 */
using System;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Data;
using Microsoft.Data.SqlClient;

namespace FinansWpf;

public partial class MainWindow : Window
{
    private async void Stampaj_Click(object sender, RoutedEventArgs e)
    {
        // Any failure in the lookups or form building is shown in an error box. Without this
        // catch, an exception in an async void handler would reach the dispatcher unhandled.
        try
        {
            if (_dok.Stavke.Count == 0) { MessageBox.Show("U dokumentu nema stavki za štampu. Dokument je prazan."); return; }
            // Nesačuvan dokument nema validan ID — preview/PDF bi se dohvatio po krivom broju ili otvorio prazan.
            if (!_snimljen)
            {
                MessageBox.Show("Dokument mora biti snimljen prije štampe.", "Štampa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // SyncHeader is called before TipDok or any other header field is read, so every
            // branch below sees its result.
            SyncHeader();
            // Branches are checked in order, and the first match returns. For example, TipDok 4
            // falls in the 2..7 range and goes straight to the shared preview service.
            if (_dok.TipDok is 0 or (>= 2 and <= 7) or (>= 51 and <= 56))
            {
                await DokumentStampanjeService.PregledAsync(this, _repo, _dok, _nazivObjekta);
                return;
            }

            if (_dok.TipDok is 1 or 21)
            {
                var firma = await _repo.DajFirmaLinijeAsync();
                Komitent? komit = null;
                // The client is looked up only when there is a positive ID and TipKom is not "-".
                // Otherwise komit stays null and the form is built without client data.
                if (_dok.KomitId > 0 && _dok.TipKom != "-")
                    komit = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);
                var doc = FinansObrasci.Kalkulacija(_dok, _nazivObjekta, firma, komit);
                // The title uses KCM when TipObj is "M" and KCV for any other value.
                Stampanje.Pregled(this, doc, "Obrazac " + (_dok.TipObj == "M" ? "KCM" : "KCV") + " — " + BrojDokumenta(), headerImage: true);
                return;
            }

            if (_dok.TipDok is 51 or 54 or 55)
            {
                var firma = await _repo.DajFirmaLinijeAsync();
                Komitent? komit = null;
                if (_dok.KomitId > 0 && _dok.TipKom != "-")
                    komit = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);
                var doc = FinansObrasci.Prenos(_dok, _nazivObjekta, firma, komit);
                Stampanje.Pregled(this, doc, "Prenos robe — " + BrojDokumenta(), headerImage: true);
                return;
            }

            if (_dok.TipDok == 132)
            {
                var firma = await _repo.DajFirmaLinijeAsync();
                // Unlike the other branches, this lookup checks only for a positive KomitId and
                // does not test TipKom.
                Komitent? komit = _dok.KomitId > 0
                    ? await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId)
                    : null;
                Stampanje.Pregled(this, ModerniRacunObrazac.Napravi(_dok, _nazivObjekta, firma, komit, null, null, null, null), "Narudžba dobavljaču", headerImage: false);
                return;
            }

            // This branch is skipped when the saved style is "classic", compared
            // case-insensitively, so "Classic" also falls through to the generic dialog.
            if (_dok.TipDok is 101 or 102 or 103 or 110 or 111 or 122 or 132
                && !string.Equals(PrintStyleSettings.Load().RacunStil, "classic", StringComparison.OrdinalIgnoreCase))
            {
                var firma = await _repo.DajFirmaLinijeAsync();
                Komitent? komit = null;
                if (_dok.KomitId > 0 && _dok.TipKom != "-")
                    komit = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);
                string? predracunTip = null;
                var vrstaDok = _dok.TipDok == 102 ? "Predračun" : _dok.TipDok == 122 ? "Ponuda" : "Račun";
                // For type 102 the user picks the print variant. Yes prints PREDRAČUN, No prints
                // PONUDA and renames the title, and Cancel leaves without printing.
                if (_dok.TipDok == 102)
                {
                    var izbor = MessageBox.Show("Kako želiš odštampati ovaj dokument?\n\nDA = PREDRAČUN\nNE = PONUDA\nODUSTANI = bez štampe",
                        "Vrsta štampe", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (izbor == MessageBoxResult.Cancel) return;
                    if (izbor == MessageBoxResult.No)
                    {
                        predracunTip = "PONUDA";
                        vrstaDok = "Ponuda";
                    }
                    else
                        predracunTip = "PREDRAČUN";
                }
                var doc = ModerniRacunObrazac.Napravi(_dok, _nazivObjekta, firma, komit, predracunTip, null, null, null);
                Stampanje.Pregled(this, doc, $"{vrstaDok} {BrojDokumenta()}", headerImage: false);
                return;
            }

            var prikazi = _dok.TipDok is 0 or 2 or 4 or 5 or 6;
            // Any type not matched above ends here. Owner is set so the modal dialog stays over
            // this window.
            var dlg = new DlgPregledStampe(KreirajPregledStampe(), $"Finans {BrojDokumenta()}", prikazi) { Owner = this };
            dlg.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Pregled štampe", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Double-clicking the suggestion grid accepts the chosen item, just as PrihvatiGridRobaPredlog
    /// does from elsewhere.
    /// </summary>
    private void GridRobaPredlog_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        PrihvatiGridRobaPredlog();
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitAsync();
    }

    /// <summary>
    /// Builds a text column bound through VeziGridPolje and sorted by the same property path. The
    /// format is applied only when it is not blank, and the column is read-only unless
    /// JeGridPoljeIzmjenjivo allows editing that field.
    /// </summary>
    private void DodajKolonu(string naslov, string polje, double sirina, string? format = null)
    {
        var binding = VeziGridPolje(polje);
        if (!string.IsNullOrWhiteSpace(format))
            binding.StringFormat = format;
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = naslov,
            Binding = binding,
            SortMemberPath = polje,
            IsReadOnly = !JeGridPoljeIzmjenjivo(polje),
            Width = new DataGridLength(sirina)
        });
    }

    /// <summary>
    /// Builds the column the same way as DodajKolonu: same binding, format rule, sort path and
    /// editability check.
    /// </summary>
    private void DodajKolonuGrida(string naslov, string polje, double sirina, string? format = null)
    {
        var binding = VeziGridPolje(polje);
        if (!string.IsNullOrWhiteSpace(format))
            binding.StringFormat = format;
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = naslov,
            Binding = binding,
            SortMemberPath = polje,
            IsReadOnly = !JeGridPoljeIzmjenjivo(polje),
            Width = new DataGridLength(sirina)
        });
    }

    /// <summary>
    /// Builds the column the same way as DodajKolonu, adding it to the same grid.
    /// </summary>
    private void DodajKolonuStavke(string naslov, string polje, double sirina, string? format = null)
    {
        var binding = VeziGridPolje(polje);
        if (!string.IsNullOrWhiteSpace(format))
            binding.StringFormat = format;
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = naslov,
            Binding = binding,
            SortMemberPath = polje,
            IsReadOnly = !JeGridPoljeIzmjenjivo(polje),
            Width = new DataGridLength(sirina)
        });
    }

    /// <summary>
    /// Wraps an article for the suggestion list. Prikaz joins code, barcode, name and unit with
    /// pipe separators into one display line.
    /// </summary>
    private sealed class GridRobaPredlog
    {
        public required Roba Roba { get; init; }

        public string Prikaz => $"{Roba.SifRob}   |   {Roba.BarKod}   |   {Roba.Naziv}   |   {Roba.Jmj}";
    }

    private sealed partial record PrintColumn
    {
        private readonly string naslov;
        private readonly double sirina;
        /// <summary>
        /// Produces the cell text of this column for one item row. naslov and sirina hold the
        /// header and width.
        /// </summary>
        private readonly Func<RobnaStavka, string> vrijednost;
    }
}
