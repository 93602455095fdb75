/*
 * Keeps the price fields of a goods document window consistent while the user edits them, and
 * handles the startup load of that document. Type codes are mapped to a window title and to a
 * komitent kind. InitAsync either shows an existing document or prepares a new one, with the code
 * lists left empty until they are needed. Lost-focus and Enter handlers pass the edited box to
 * PreracunajPolja, which picks one derivation path from that box and the document type, and most
 * paths end in Recalc, which refreshes RUC, the final price and the totals. The _syncUlazniPomocni
 * flag and the _cijenaOdredistaCts source are shared state that stop programmatic text changes and
 * overlapping price lookups from feeding back into the calculation.
 */
using talriNix.Shared.Numbers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.Views;


namespace FinansWpf;


public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the title for a type code, and for some codes the object kind also matters: code 1
    /// gives the KCM title only when tipObj is "M", and any other tipObj gives KCV. Codes 101 and
    /// 103 share one title, and any unmapped code falls back to a generic title that contains the
    /// number.
    /// </summary>
    private static string NazivTipaDokumenta(string tipObj, int tipDok)
    {
        return tipDok switch
        {
            0 => "Početno stanje robe",
            1 => tipObj == "M" ? "Kalkulacija cijene — KCM" : "Kalkulacija cijene — KCV",
            2 => tipObj == "V" ? "Povrat robe iz maloprodaje" : "Ulaz robe iz veleprodaje",
            3 => "Povrat robe od kupca",
            4 => "Višak robe",
            5 => "Ulaz robe iz vlastite proizvodnje",
            6 => "Ulaz robe iz vlastitog objekta",
            21 => tipObj == "M" ? "Predkalkulacija cijene — KCM" : "Predkalkulacija cijene — KCV",
            51 => tipObj == "V" ? "Maloprodajna kalkulacija iz VP u MP" : "Prenos robe u VP",
            52 => "Otpis robe",
            53 => "Povrat robe dobavljaču",
            54 => "Prenos robe u vlastiti objekat istog tipa",
            55 => "Relokacija robe",
            56 => "Povrat robe u proizvodnju",
            101 or 103 => "Račun / otpremnica",
            102 => "Predračun",
            110 => "Interni račun poslovne svrhe",
            111 => "Interna faktura",
            122 => "Ponuda",
            132 => "Narudžba",
            _ => $"Robni dokument — TIPDOK {tipDok}"
        };
    }


/// <summary>
/// Switches between the full header card and the one-line summary bar, and the button caption tells
/// which action the next click will take.
/// </summary>
private void ToggleZaglavlje_Click(object sender, RoutedEventArgs e)
{
    if (cardZaglavlje.Visibility == Visibility.Collapsed)
    {
        cardZaglavlje.Visibility = Visibility.Visible;
        barZaglavljeSazetak.Visibility = Visibility.Collapsed;
        btnToggleZaglavlje.Content = "▲ Sakrij zaglavlje";
        return;
    }

    // The summary is rebuilt before the card is hidden so the bar shows the header values as they
    // are now, not what they were at the last collapse.
    OsvjeziSazetakZaglavlja();
    cardZaglavlje.Visibility = Visibility.Collapsed;
    barZaglavljeSazetak.Visibility = Visibility.Visible;
    btnToggleZaglavlje.Content = "▼ Prikaži zaglavlje";
}

/// <summary>
/// The komitent shown is the typed combo text first, then the Naziv of the selected item, then a
/// fixed placeholder when both are blank.
/// </summary>
private void OsvjeziSazetakZaglavlja()
{
    string komitent = cmbKomitent.Text?.Trim() ?? "";
    if (string.IsNullOrWhiteSpace(komitent) && cmbKomitent.SelectedItem is Komitent kom)
        komitent = kom.Naziv;
    if (string.IsNullOrWhiteSpace(komitent))
        komitent = "Bez komitenta";

    // A missing date falls back to today, an empty number shows "novi", and an empty due field
    // shows a dash.
    string datum = (dpDatum.SelectedDate ?? DateTime.Today).ToString("dd.MM.yyyy.");
    string broj = string.IsNullOrWhiteSpace(txtBrDok.Text) ? "novi" : txtBrDok.Text.Trim();
    string valuta = string.IsNullOrWhiteSpace(txtDospijece.Text) ? "—" : txtDospijece.Text.Trim();

    txtZaglavljeSazetak.Text = $"{komitent}   |   {txtNazivDokumenta.Text} {broj}   |   {datum}   |   Valuta {valuta}";
}


    /// <summary>
    /// Returns the komitent kind for a document. The checks run in order, and that order matters:
    /// 110, 111 and 132 are above 100 and would otherwise take the generic "K" branch. "-" means
    /// the document has no komitent, and PripremiLazySifarnikeAsync then disables the combo.
    /// </summary>
    private static string OdrediTipKomitenta(string tipObj, int tipDok)
    {
        if (tipDok is 0 or 4 or 52)
            return "-";

        if (tipDok is 1 or 21 or 53)
            return "K";

        // These codes take the opposite object kind: tipObj "V" gives "M", and any other value
        // gives "V".
        if (tipDok is 2 or 51 or 132)
            return tipObj == "V" ? "M" : "V";

        if (tipDok is 110 or 111)
            return "F";

        // Any remaining code above 100, such as 101, 102 or 122, gets "K".
        if (tipDok > 100)
            return "K";

        if (tipDok == 56)
            return "G";

        if (tipDok == 5)
            return "R";

        // These codes keep the same kind: "V" stays "V", and anything else becomes "M".
        if (tipDok is 6 or 54)
            return tipObj == "V" ? "V" : "M";

        if (tipDok == 55)
            return "S";

        // Codes not matched above, such as 3, fall back to "K".
        return "K";
    }

    /// <summary>
    /// Opens the PolovnaVozilaWindow for the current object as a modal dialog owned by this window.
    /// </summary>
    private void PolovnaVozila_Click(object sender, RoutedEventArgs e)
    {
        var q = new Views.PolovnaVozilaWindow(_dok.TipObj, _dok.SifObj, _nazivObjekta)
        {
            Owner = this
        };
        q.ShowDialog();
    }

    /// <summary>
    /// Runs startup in three guarded stages. A failure in the first stage stops initialization, a
    /// failure in the second is only reported, and a failure in the third shows a message box.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            if (_pocetniBrojDokumenta.HasValue)
            {
                // This key is used only for the PolovnaVozilaRepository lookup of the requested
                // number.
                var key = new RobniDokument
                {
                    TipObj = _dok.TipObj,
                    SifObj = _dok.SifObj,
                    TipDok = _dok.TipDok,
                    BrDok = _pocetniBrojDokumenta.Value
                };
                var pvRepo = new PolovnaVozilaRepository(_registry.MainConnectionString);
                var pv = await pvRepo.LoadAsync(key);
                // When that record exists, the PolovnaVozilaWindow opens in place of this window,
                // and this window closes once the dialog returns.
                if (pv != null)
                {
                    // The dialog gets this window's Owner rather than this window, because this
                    // window closes right after the dialog.
                    var prodajni = new Views.PolovnaVozilaWindow(_dok.TipObj, _dok.SifObj, _nazivObjekta, _dok.TipDok, key.BrDok)
                    {
                        Owner = Owner
                    };
                    prodajni.ShowDialog();
                    Close();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Provjera vrste dokumenta: " + ex.Message;
            return;
        }

        try
        {
            cmbNacinUplate.ItemsSource = await _repo.DajNacineUplateZaDokumentAsync();
            PostaviPlacanje(_dok.UplataId);
        }
        catch (Exception ex)
        {
            txtStatus.Text = "NacinUplate nije učitan: " + ex.Message;
        }

        try
        {
            txtStatus.Text = "Povezivanje sa SQL Serverom...";
            await _repo.TestConnectionAsync();
            await _repo.OsigurajKomitentiVozilaShemuAsync();
            await _periodRepo.OsigurajShemuAsync();
            _firmaPrintSettings = await new SharedCompanyPrintService(_registry.MainConnectionString).LoadAsync();
            PodesiPoljaPoDokumentu();
            await UcitajNapomeneAsync(null);

            // A requested number loads that document without preparing the code lists, and the
            // grid settings load after it is already on screen.
            if (_pocetniBrojDokumenta.HasValue)
            {
                // Pretraga dokumenta mora prikazati dokument bez otvaranja velikih šifrarnika (roba/komitent).
                await UcitajBrojAsync(_pocetniBrojDokumenta.Value, false);
                txtStatus.Text = $"Dokument {_dok.BrDok} prikazan | učitavam šifrarnike...";
                // Yields back to the dispatcher so the status update is not held behind the grid
                // settings load.
                await Task.Yield();
                await UcitajGridSettingsAsync();
                txtStatus.Text = $"Učitan dokument {_dok.BrDok} | {_dok.Stavke.Count} stavki | SQL OK | šifrarnici po potrebi";
            }
            else
            {
                // For a new document, the empty lists and the grid settings are prepared before
                // the document is created.
                await PripremiLazySifarnikeAsync();
                await UcitajGridSettingsAsync();
                await NoviDokumentAsync();
                txtStatus.Text = $"SQL OK | {_dok.TipObj}{_dok.SifObj} | Tip {_dok.TipDok} | MULT {_mult}";
            }
        }
        catch (Exception ex)
        {
            txtStatus.Text = "Greška pri učitavanju";
            MessageBox.Show(ex.Message, "Učitavanje dokumenta", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }



    /// <summary>
    /// Sets the komitent kind and binds both combos to fresh empty lists, so nothing is loaded
    /// here. Awaiting a completed task only keeps the async signature.
    /// </summary>
    private async Task PripremiLazySifarnikeAsync()
    {
        _dok.TipKom = OdrediTipKomitenta(_dok.TipObj, _dok.TipDok);
        cmbKomitent.IsEnabled = _dok.TipKom != "-";

        _komitenti = new List<Komitent>();
        cmbKomitent.ItemsSource = _komitenti;

        // Za veliki ERP sistem nikad odmah ne učitavamo punu tabelu ROBA.
        // Dokument se otvara odmah; šifrarnik robe učitava se tek kad korisnik nešto traži.
        _robe = new List<Roba>();
        cmbRoba.ItemsSource = _robe;
        await Task.CompletedTask;
    }

    /// <summary>
    /// After the reset, only the document's current komitent is fetched and selected, so the combo
    /// can show it without loading the whole table.
    /// </summary>
    private async Task OsvjeziSifarnikeAsync()
    {
        await PripremiLazySifarnikeAsync();

        if (_dok.TipKom != "-" && _dok.KomitId > 0)
        {
            var tekuci = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId);
            if (tekuci != null)
            {
                _komitenti.Add(tekuci);
                // A plain List raises no change notifications, so the combo view must be refreshed
                // by hand after the Add.
                cmbKomitent.Items.Refresh();
                cmbKomitent.SelectedItem = tekuci;
            }
        }
    }

    /// <summary>
    /// Types 5, 51 and 54 take their selling price from the destination object.
    /// </summary>
    private bool JeCijenaOdredistaDokument()
    {
        // Dokumenti kod kojih se cijena odabrane robe određuje prema odredišnom objektu.
        return _dok.TipDok == 5 || _dok.TipDok is 51 or 54;
    }

    /// <summary>
    /// Type 5 uses its own object kind. Types 51 and 54 use the selected komitent's kind when it is
    /// "M" or "V", and anything else falls back to the document's kind.
    /// </summary>
    private string TipObjZaCijenu()
    {
        if (_dok.TipDok == 5)
            return _dok.TipObj;
        if (_dok.TipDok is 51 or 54 && cmbKomitent.SelectedItem is Komitent komZaCijenu && komZaCijenu.Tip is "M" or "V")
            return komZaCijenu.Tip;
        return _dok.TipObj;
    }

    /// <summary>
    /// The destination is the document's own object for type 5, and the selected "M" or "V"
    /// komitent for 51 and 54. Each call starts a new lookup and cancels the previous one.
    /// </summary>
    private async Task PrimijeniCijenuOdredistaAsync(Roba r)
    {
        if (!JeCijenaOdredistaDokument())
            return;

        string tipOdredista;
        int sifOdredista;
        string nazivOdredista;
        if (_dok.TipDok == 5)
        {
            tipOdredista = _dok.TipObj;
            sifOdredista = _dok.SifObj;
            nazivOdredista = _nazivObjekta;
        }
        else
        {
            if (cmbKomitent.SelectedItem is not Komitent kom || kom.Tip is not ("M" or "V"))
            {
                txtStatus.Text = "Za prenos prvo odaberi odredišni MP/VP objekat.";
                return;
            }
            tipOdredista = kom.Tip;
            sifOdredista = kom.Sifra;
            nazivOdredista = kom.Naziv;
        }

        // Cancelling the old source marks any lookup still in flight as stale, and that call sees
        // the flag on its own captured source and returns.
        _cijenaOdredistaCts?.Cancel();
        var cts = _cijenaOdredistaCts = new CancellationTokenSource();

        try
        {
            var info = await _repo.DajCijenuOdredistaAsync(tipOdredista, sifOdredista, r.SifRob, r.Asortiman);
            // Checked after the await because a newer lookup may have started, or other goods may
            // have been selected, while this one ran.
            if (cts.IsCancellationRequested || cmbRoba.SelectedItem is not Roba trenutna || trenutna.SifRob != r.SifRob)
                return;

            double nc = D(txtNc);
            // An empty or zero Nc box falls back to the goods' Nc, then to its Fc.
            if (nc <= 0) nc = r.Nc > 0 ? r.Nc : r.Fc;

            double cijena;
            string izvor;
            // Price priority: an existing destination price above a tiny threshold, then the
            // MinMarza, then the source price.
            if (info.Postoji && info.Cijena > 0.000001)
            {
                cijena = info.Cijena;
                izvor = "postojeća cijena odredišnog objekta";
            }
            else if (info.ImaMinMarzu)
            {
                // Example: Nc 10 with MinMarza 20 gives 12. For an "M" destination with PdvProc
                // 17, that becomes 14.04.
                double bezPdv = nc * (1 + info.MinMarza / 100.0);
                cijena = tipOdredista == "M" && r.PdvProc > 0 ? bezPdv * (1 + r.PdvProc / 100.0) : bezPdv;
                izvor = $"MINMARZ asortimana {info.MinMarza:N2}%";
            }
            else
            {
                cijena = r.Cijena;
                izvor = "izvorna cijena — MINMARZ kolona ne postoji u ovoj bazi";
            }

            txtCijena.Text = cijena.ToString("N4");
            if (_dok.TipDok is not (51 or 54))
                txtDuzCijena.Text = cijena.ToString("N4");
            txtKrajnjaCijena.Text = cijena.ToString("N4");
            Recalc(true);
            txtStatus.Text = $"Odredište {tipOdredista}{sifOdredista} {nazivOdredista}: {izvor}. Cijenu/RUC možeš promijeniti prije Dodaj i Knjiži.";
        }
        catch (Exception ex)
        {
            // Errors from a cancelled lookup are ignored so they do not overwrite the status of
            // the newer lookup.
            if (!cts.IsCancellationRequested)
                txtStatus.Text = "Cijena odredišta nije učitana: " + ex.Message;
        }
    }

    /// <summary>
    /// Unparsable or empty text reads as 0 in every calculation that uses these helpers.
    /// </summary>
    private static double D(TextBox t) => DecimalInput.TryParseDouble(t.Text, out var v) ? v : 0;
    private static int I(TextBox t) => int.TryParse(t.Text, out var v) ? v : 0;

/// <summary>
/// Rebuilds RUC, the final price, the helper row total and the document totals from the current
/// boxes. When Nc is zero, RUC shows zero. For types above 100 with osvjeziKrajnju, the final price
/// follows the base price: 50 with rabat 10 gives 45. Passing false keeps a final price the user
/// typed.
/// </summary>
private void Recalc(bool osvjeziKrajnju = true)
{
    RefreshVpNetPrice();

    double nc = D(txtNc);
    double cijena = D(txtCijena);
    double pdv = D(txtPdvProc);
    double rabat = D(txtRabat);

    txtRuc.Text = nc != 0
        ? IzracunajRucPoTipu(nc, cijena, pdv, rabat).ToString("N2")
        : "0,00";

    // Pri automatskoj promjeni (osnovne cijene) krajnja cijena se prilagođava.
    // Pri ručnoj promjeni krajnje cijene osnovna cijena ostaje ista.
    if (osvjeziKrajnju && _dok.TipDok > 100)
        txtKrajnjaCijena.Text = (cijena * (100.0 - rabat) / 100.0).ToString("N4");

    // Quantity is floored at 0 and rabat is clamped to 0–100. Example: 3 × 20 with rabat 10 gives
    // 54.00.
    if (txtIzlazniUkupnoRed != null && pnlIzlazniUkupnoRed.Visibility == Visibility.Visible)
    {
        double qIzlaz = Math.Max(0.0, D(txtKolicina));
        double faktor = 1.0 - Math.Clamp(rabat, 0.0, 100.0) / 100.0;
        txtIzlazniUkupnoRed.Text = Math.Round(qIzlaz * cijena * faktor, 2).ToString("N2");
    }

    // Totals are summed over all lines on every call, not updated incrementally.
    txtFakUk.Text = _dok.Stavke.Sum(x => x.FakturnaVrijednost).ToString("N2");
    txtNabUk.Text = _dok.Stavke.Sum(x => x.NabavnaVrijednost).ToString("N2");

    // For types 1 and 21, PDV and the total come from each line's quantity, Fc and PDV rate, the
    // supplier's PDV status, and whether any cost has DokumentVrsta "JCI".
    if (JeUlaznaKalkulacija())
    {
        var zbir = UlaznaFakturaIznosi.Izracunaj(
            _dok.Stavke.Select(x => (x.Kolicina, x.Fc, x.PdvProc)),
            DobavljacJePdvObveznik(),
            _troskoviKalkulacije.Any(x => x.DokumentVrsta == "JCI"));
        txtPdvUk.Text = zbir.Pdv.ToString("N2");
        txtUkupno.Text = zbir.Ukupno.ToString("N2");
        // The caption is renamed only when it is the first child of the same StackPanel; otherwise
        // the pattern checks leave it unchanged.
        var pdvParent = txtPdvUk.Parent as StackPanel;
        if (pdvParent != null && pdvParent.Children[0] is TextBlock pdvNaziv) pdvNaziv.Text = "PDV dobavljača";
        var ukParent = txtUkupno.Parent as StackPanel;
        if (ukParent != null && ukParent.Children[0] is TextBlock ukNaziv)
        {
            ukNaziv.Text = "DOBAVLJAČU";
        }
    }
    else
    {
        // Types above 100 stamp each line with the document's Pdv before the line results are
        // summed.
        if (_dok.TipDok > 100)
            foreach (var s in _dok.Stavke) s.ObracunPdv = _dok.Pdv;
        txtPdvUk.Text = (_dok.TipDok > 100
            ? (double)_dok.Stavke.Sum(x => RacunObracun.Red(x, _dok.Pdv).Pdv)
            : _dok.Stavke.Sum(x => x.PdvIznos)).ToString("N2");
        txtUkupno.Text = (_dok.TipDok > 100
            ? _dok.Stavke.Sum(x => x.VrijednostNakonRabata)
            : _dok.Stavke.Sum(x => x.Vrijednost)).ToString("N2");
    }
}

    /// <summary>
    /// Uses the checkbox value when chkPdv exists and is not indeterminate, and otherwise the
    /// selected komitent's Pdv flag, which is false when no komitent is selected.
    /// </summary>
    private bool DobavljacJePdvObveznik()
    {
        return chkPdv?.IsChecked ?? cmbKomitent.SelectedItem is Komitent kom && kom.Pdv;
    }

    /// <summary>
    /// Types 1 and 21 delegate to UlaznaKalkulacijaTrosak. Otherwise PDV is removed from Fc only
    /// when the box is ticked and the rate is positive: Fc 117 at 17% gives 100, and Zt 5 then
    /// gives 105.
    /// </summary>
    private double IzracunajNcIzFcIZt(double fc, double zt, double pdvProc)
    {
        if (JeUlaznaKalkulacija())
            return UlaznaKalkulacijaTrosak.IzFc(fc, zt);

        double bez = chkPdv.IsChecked == true && pdvProc > 0
            ? fc / (1.0 + pdvProc / 100.0)
            : fc;
        return bez + zt;
    }

    private double IzracunajRucPoTipu(double nc, double cijena, double pdvProc, double rabat)
    {
        // Rabat takes part only for types above 100, and other types compute RUC with zero rabat.
        return PriceCalculation.MarkupFromGross(nc, cijena, pdvProc, _dok.TipDok > 100 ? rabat : 0);
    }

    private bool JeUlaznaKalkulacija() => _dok.TipDok is 1 or 21;

    /// <summary>
    /// Sets the helper rabat to 0 and the helper row to quantity × Fc, rounded to cents (4 × 2.5
    /// gives 10.00), and remembers the base Fc. The flag marks these writes as programmatic.
    /// </summary>
    private void ResetUlazniPomocniObracun(double? baznaFc = null)
    {
        // Rabat/fakturni red su pomoćni ulazni alati. Mijenjaju ulaznu FC, ali nikad ne ulaze u stavku kao trošak računa.
        if (!JeUlaznaKalkulacija() || txtUlazniRabat == null || txtFakturnoRed == null)
            return;
        _syncUlazniPomocni = true;
        try
        {
            _ulaznaBaznaFcKlasicni = baznaFc ?? D(txtFc);
            txtUlazniRabat.Text = "0";
            txtFakturnoRed.Text = Math.Round(Math.Max(0.0, D(txtKolicina)) * D(txtFc), 2).ToString("N2");
        }
        finally { _syncUlazniPomocni = false; }
    }

    /// <summary>
    /// Handles edits to the helper rabat, helper row, Fc or quantity for types 1 and 21, and
    /// returns true when it handled the edit so the caller stops. The remembered base Fc is the
    /// price before rabat, so a new rabat is always applied to that same base.
    /// </summary>
    private bool PreracunajUlazniPomocniObracun(object? sender)
    {
        if (!JeUlaznaKalkulacija() || _syncUlazniPomocni || txtUlazniRabat == null || txtFakturnoRed == null)
            return false;
        if (sender is not TextBox tb || (tb != txtUlazniRabat && tb != txtFakturnoRed && tb != txtFc && tb != txtKolicina))
            return false;

        double q = D(txtKolicina);
        double r = Math.Clamp(D(txtUlazniRabat), 0.0, 100.0);
        double f = 1.0 - r / 100.0;
        // With no base yet, it is rebuilt by undoing the rabat on the current Fc. At rabat 100 the
        // factor is near zero, so Fc is used as it stands.
        if (_ulaznaBaznaFcKlasicni <= 0 && D(txtFc) > 0)
            _ulaznaBaznaFcKlasicni = f > 0.0000001 ? D(txtFc) / f : D(txtFc);

        _syncUlazniPomocni = true;
        try
        {
            if (tb == txtUlazniRabat)
            {
                txtUlazniRabat.Text = r.ToString("N2");
                if (_ulaznaBaznaFcKlasicni > 0)
                    txtFc.Text = UlazniRabatObracun.EfektivnaFc(_ulaznaBaznaFcKlasicni, r).ToString("N8");
            }
            else if (tb == txtFakturnoRed && q > 0)
            {
                // Fc comes from the row total over the quantity. Row 100 with quantity 4 and rabat
                // 20 gives Fc 25 and a base of 31.25.
                double fc = Math.Max(0.0, D(txtFakturnoRed)) / q;
                txtFc.Text = fc.ToString("N8");
                _ulaznaBaznaFcKlasicni = f > 0.0000001 ? fc / f : fc;
            }
            else if (tb == txtFc)
            {
                double baza = D(txtFc);
                _ulaznaBaznaFcKlasicni = f > 0.0000001 ? baza / f : baza;
            }

            // The row is rewritten from the new Fc, so it always shows whole cents.
            if (q > 0)
                txtFakturnoRed.Text = Math.Round(q * D(txtFc), 2).ToString("N2");
            txtNc.Text = IzracunajNcIzFcIZt(D(txtFc), D(txtZt), D(txtPdvProc)).ToString("N8");
        }
        finally { _syncUlazniPomocni = false; }

        Recalc(true);
        return true;
    }

    /// <summary>
    /// Derives the unit price from a typed row total. Total 54, quantity 3 and rabat 10 give a
    /// price of 20 and a final price of 18. It throws for a zero quantity or rabat 100, and
    /// Recalc(false) keeps the computed final price.
    /// </summary>
    private bool PreracunajIzlazniUkupnoRed(object? sender)
    {
        // Izlazni red je čisto pomoćni: računa se prije prenosa u slog.
        // Cijena se izvodi iz ukupnog iznosa reda, količine i rabata.
        if (!JeIzlazniRacun() || txtIzlazniUkupnoRed == null || pnlIzlazniUkupnoRed.Visibility != Visibility.Visible)
            return false;
        if (sender != txtIzlazniUkupnoRed)
            return false;

        double q = D(txtKolicina);
        double ukupno = Math.Max(0.0, D(txtIzlazniUkupnoRed));
        double rabat = Math.Clamp(D(txtRabat), 0.0, 100.0);
        double faktor = 1.0 - rabat / 100.0;
        if (q <= 0) throw new InvalidOperationException("Količina mora biti veća od nule.");
        if (faktor <= 0.0000001) throw new InvalidOperationException("Kod rabata 100% nije moguće iz ukupnog izračunati jediničnu cijenu.");

        double cijena = ukupno / (q * faktor);
        txtCijena.Text = cijena.ToString("N4");
        txtKrajnjaCijena.Text = (cijena * faktor).ToString("N4");
        Recalc(false);
        return true;
    }

    /// <summary>
    /// Central dispatcher for field edits, where the order decides precedence: the VP price box,
    /// the incoming helper, the outgoing helper, Fc/Zt to Nc, RUC to price, the final price to
    /// rabat, and then a plain Recalc.
    /// </summary>
    private void PreracunajPolja(object? sender = null)
    {
        if (JeDvojnaProdajnaCijena() && sender == txtVpCijenaBezPdv)
        {
            ApplyVpNetPrice();
            Recalc(true);
            return;
        }

        // RUC is captured before the helper runs so it can be restored afterwards.
        double ruc = D(txtRuc);
        // After the helper changes Fc and Nc, the saved RUC is fed back through the RUC path, so
        // the selling price follows the new Nc while RUC stays as it was.
        if (PreracunajUlazniPomocniObracun(sender))
        {
            // Rabat/fakturni red ne smiju mijenjati RUC; cijene su već preračunate.
            if (JeUlaznaKalkulacija()) { txtRuc.Text = ruc.ToString("N2"); PreracunajPolja(txtRuc); }
            return;
        }
        if (PreracunajIzlazniUkupnoRed(sender))
        {
            return;
        }

        // Ulazna šema: FC je unos dobavljača, NC je izračunati rezultat.
        if (sender == txtFc || sender == txtZt || (JeUlaznaKalkulacija() && sender == txtPdvProc))
            txtNc.Text = IzracunajNcIzFcIZt(D(txtFc), D(txtZt), D(txtPdvProc)).ToString("N8");

        // For types 1 and 21 and destination-priced documents, the price is rebuilt from Nc and
        // RUC and rounded away from zero to ProdajneDecimale. With Nc of zero or less, the prices
        // stay as they are, but Recalc still runs.
        if (sender == txtRuc)
        {
            // Ulazna kalkulacija i cijena odredišta: NC ostaje zaključan, a cijena se računa preko RUC-a.
            if (_dok.TipDok is 1 or 21 || JeCijenaOdredistaDokument())
            {
                double ncU = D(txtNc);
                double rucU = D(txtRuc);
                double pdvU = D(txtPdvProc);
                if (ncU > 0)
                {
                    double maloprod = FinansWpf.Services.PriceCalculation.GrossFromMarkup(ncU, rucU, pdvU);
                    txtCijena.Text = Math.Round(maloprod, ProdajneDecimale, MidpointRounding.AwayFromZero).ToString("N" + ProdajneDecimale);
                    if (_dok.TipDok is not (51 or 54))
                        txtDuzCijena.Text = Math.Round(maloprod, ProdajneDecimale, MidpointRounding.AwayFromZero).ToString("N" + ProdajneDecimale);
                }
                Recalc(true);
                return;
            }
        }

           
        if (sender == txtKrajnjaCijena && _dok.TipDok > 100)
        {
            // Nova krajnja cijena određuje novi rabat. Osnovna cijena ostaje ista, RUC se osvježava u Recalc(false).
            double c = D(txtCijena);
            double k = D(txtKrajnjaCijena);
            if (c > 0)
            {
                // Price 50 with final price 45 gives rabat 10. A final price above the base price
                // clamps rabat to 0, and a base price of zero or less leaves rabat unchanged.
                double novi = 100.0 * (1.0 - k / c);
                if (novi < 0) novi = 0;
                if (novi > 100) novi = 100;
                txtRabat.Text = novi.ToString("N2");
            }
            Recalc(false);
            return;
        }

        Recalc(true);
    }

    /// <summary>
    /// Both handlers pass the edited box as the sender, which decides the path in PreracunajPolja.
    /// </summary>
    private void Calc_LostFocus(object sender, RoutedEventArgs e) => PreracunajPolja(sender);
    private void PrenosMarza_LostFocus(object sender, RoutedEventArgs e) => PreracunajPolja(sender);

    /// <summary>
    /// Enter works like Tab only in text boxes outside the komitent combo, the search boxes, the
    /// result list and buttons, where Enter keeps its own action.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Dok je fokus u izboru komitenta, Enter mora ostati za biranje upisanog/označenog partnera.
        if (cmbKomitent.IsKeyboardFocusWithin)
            return;

        // U pretrazi i listi rezultata Enter ima vlastitu akciju, ne prebacuje fokus na sljedeće polje unosa.
        if (Keyboard.FocusedElement == txtBarKod ||
            Keyboard.FocusedElement == txtBrzaPretraga ||
            Keyboard.FocusedElement == lstBrzaRezultati ||
            Keyboard.FocusedElement is ListBoxItem)
            return;

        // Enter nad dugmadi ostaje normalna Click akcija.
        if (Keyboard.FocusedElement is Button)
            return;

        // Robne linije: Enter je isto kao Tab — provjeri unos, preračunaj i skoči dalje.
        if (Keyboard.FocusedElement is TextBox tbEnter)
        {
            // Marking the event handled keeps Enter from reaching the text box before the fields
            // are recalculated and focus moves on.
            e.Handled = true;
            PreracunajPolja(tbEnter);
            IdiNaSljedecePoljeUnosa(tbEnter);
        }
    }
}
