/*
 * Builds the main grid's text columns, holds two small helper types for item display and printing,
 * and refreshes the searchable partner (komitent) combo box. Each column binds through
 * VeziGridPolje and is editable only where JeGridPoljeIzmjenjivo allows it. The combo refresh
 * cancels any earlier search through _komitentSearchCts, optionally waits out a short debounce,
 * and then queries the repository. It throws the result away if the current document or the typed
 * text changed in the meantime. While new items are applied it sets _refreshKomitentSearch, and it
 * stores the latest list in _komitenti.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;
using FinansWpf.Views;
using System.Windows.Controls.Primitives;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        #region Grid helpers

        /// <summary>
        /// Adds a column bound to property path p, which also serves as the sort path. The
        /// StringFormat f is applied only when it is not blank, and the column is read-only unless
        /// JeGridPoljeIzmjenjivo accepts p.
        /// </summary>
        private void DodajKolonu(string h, string p, double w, string f = null)
        {
            var b = VeziGridPolje(p);
            if (!string.IsNullOrWhiteSpace(f)) b.StringFormat = f;

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = h,
                Binding = b,
                SortMemberPath = p,
                IsReadOnly = !JeGridPoljeIzmjenjivo(p),
                Width = new DataGridLength(w)
            });
        }

        /// <summary>
        /// Builds its column with exactly the same binding, format, sort and read-only rules as
        /// DodajKolonu.
        /// </summary>
        private void DodajKolonuStavki(string h, string p, double w, string f = null)
        {
            var b = VeziGridPolje(p);
            if (!string.IsNullOrWhiteSpace(f)) b.StringFormat = f;

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = h,
                Binding = b,
                SortMemberPath = p,
                IsReadOnly = !JeGridPoljeIzmjenjivo(p),
                Width = new DataGridLength(w)
            });
        }

        /// <summary>
        /// Wraps a Roba for list display. Prikaz joins its code, barcode, name and unit with spaced
        /// pipe separators.
        /// </summary>
        private sealed class GridRobaPredlog
        {
            public required FinansWpf.Models.Roba Roba { get; init; }

            public string Prikaz =>
                $"{Roba.SifRob}   |   {Roba.BarKod}   |   {Roba.Naziv}   |   {Roba.Jmj}";
        }

        /// <summary>
        /// Describes one printed column: its header, its width, and a function that turns a
        /// RobnaStavka into the cell text.
        /// </summary>
        private sealed record PrintColumn(
            string Header,
            double Width,
            Func<RobnaStavka, string> Value);

        #endregion

        private async Task RefreshKomitentDropdownAsync(
            Komitent? selected,
            string text,
            bool delay = false)
        {
            // Opozovi prethodno zakazanu sporu pretragu
            _komitentSearchCts?.Cancel();

            // The field lets the next call cancel this one, while the local variable keeps this
            // call's own token for the checks after each await.
            CancellationTokenSource cts = _komitentSearchCts =
                new CancellationTokenSource();

            // The document type and number are captured before any await, so a result fetched for
            // an earlier document can be recognised and dropped.
            string tip = _dok.TipKom;
            int brDok = _dok.BrDok;

            // Mali debounce samo za kucanje teksta u editable textbox.
            if (delay)
            {
                try
                {
                    // A newer call cancels this 180 ms wait, and this call then ends silently.
                    await Task.Delay(180, cts.Token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }

            try
            {
                // The search uses the trimmed text and is limited to 80 results.
                List<Komitent> listaZaDok =
                    await _repo.DajTrazeneKomitenteAsync(
                        tip,
                        text.Trim(),
                        80);

                // Dokument je mogao promijeniti/odbaciti.
                if (cts.IsCancellationRequested ||
                    tip != _dok.TipKom ||
                    brDok != _dok.BrDok)
                    return;
                // Ako je korisnik, dok je dohvat bio u toku,
                // obrisao ili promijenio tekst, ovaj rezultat više ne smije prepisati novije kucanje.
                if (delay &&
                    cmbKomitent.Text != text)
                    return;

                // Caret and selection are read from the template's textbox so that Apply can
                // restore them. Without a template, the caret goes to the end of the text with no
                // selection.
                TextBox? editableTextBox =
                    cmbKomitent.Template?.FindName(
                        "PART_EditableTextBox",
                        cmbKomitent) as TextBox;

                int selectionStart =
                    editableTextBox?.SelectionStart ?? text.Length;

                int selectionLength =
                    editableTextBox?.SelectionLength ?? 0;

                // The flag stays true while items are swapped, and the finally block clears it
                // even if applying the items throws.
                _refreshKomitentSearch = true;

                try
                {
                    // A selected komitent missing from the results (matched on Tip and Sifra) is
                    // inserted first so that it can stay selected.
                    if (selected != null &&
                        listaZaDok.All(x =>
                            x.Tip != selected.Tip ||
                            x.Sifra != selected.Sifra))
                    {
                        listaZaDok.Insert(0, selected);
                    }

                    _komitenti = listaZaDok;

                    EditableComboResults.Apply(
                        cmbKomitent,
                        listaZaDok,
                        text,
                        selectionStart,
                        selectionLength);

                    if (selected != null)
                    {
                        // First always finds a match, because the block above guarantees that the
                        // selected komitent is in the list.
                        cmbKomitent.SelectedItem =
                            listaZaDok.First(x =>
                                x.Tip == selected.Tip &&
                                x.Sifra == selected.Sifra);
                    }
                }
                finally
                {
                    _refreshKomitentSearch = false;
                }
            }
            catch (OperationCanceledException)
            {
                /* novije kucanje je poslalo novu pretragu */
            }
            catch (Exception ex)
            {
                // Any other failure is reported in the status bar instead of being thrown to the
                // caller.
                txtStatus.Text = "Pretraga komitenta nije završena: " + ex.Message;
            }
        }
    }
}
