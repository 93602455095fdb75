/*
 * Runs the posting lifecycle of the goods document held in _dok from the main window: posting,
 * unposting, storno with a working correction, financial-only posting and unposting, a financial
 * preview, and UBL e-invoice export and import. Each handler checks the document state first, then
 * calls RobnoKnjizenjeService, AutomatskoKnjizenjeService, the fiscal services or EInvoiceService,
 * and then refreshes the screen. The handlers that change posted data are wrapped in
 * PocniKriticnuOperaciju and ZavrsiKriticnuOperaciju, and their failures are passed to
 * AuditGreskuAsync. They share _dok, _snimljen, _robe and _periodZakljucan with the rest of the
 * window. After posting, unposting or storno, only the cached _robe rows for the document's own
 * items are reloaded, and then the status panels are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Security.Claims;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using FinansWpf.Services;
using FinansWpf.Models;
using FinansWpf.Data;
using FinansWpf.Views;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Posts the saved document. The checks run in order: period, saved flag, not already
        /// posted, has items, grid rows. Any failure throws and ends in the shared catch, which
        /// audits the error and shows it.
        /// </summary>
        private async void Knjizi_Click(object sender, RoutedEventArgs e)
        {
            // If the critical-operation guard refuses, the handler returns before the try, so the
            // finally that releases the guard never runs for a start that was refused.
            if (!PocniKriticnuOperaciju("Knjiženje dokumenta")) return;
            try
            {
                await ProvjeriPeriodAsync("knjiženje dokumenta");
                // _snimljen must be true, meaning the user clicked Snimi. Import and other edits
                // clear it, so a document with unsaved changes cannot be posted.
                if (!_snimljen) throw new InvalidOperationException("Prvo klikni Snimi da se sačuva konačna radna verzija dokumenta.");
                if (_dok.Knjizeno) throw new InvalidOperationException("Dokument je već knjižen.");
                if (_dok.Stavke.Count == 0) throw new InvalidOperationException("Dokument nema stavki.");
                // Validates the grid rows after the document-level checks, so a document with no
                // items fails on the item count first.
                ProvjeriGridStavkeZaSnimanje();
                int tipDok = _dok.TipDok;
                // These four document types skip both previews and only ask for confirmation. The
                // confirmation text says they have no goods effect and are just marked posted and
                // locked.
                if (tipDok == 21 || tipDok == 102 || tipDok == 122 || tipDok == 132)
                {
                    if (MessageBox.Show("Ovaj dokument nema robni efekat. Knjiženje će ga samo označiti kao završen/knjižen i zaključati za izmjene.\n\nNastaviti?", "Knjiži dokument", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                }
                else
                {
                    // For all other types, the user must accept the goods preview. The financial
                    // preview is shown only when it has at least one entry, and cancelling either
                    // dialog stops before anything is posted.
                    var knjizenjeService = new RobnoKnjizenjeService(_registry.MainConnectionString, _repo);
                    var robniPregled = await knjizenjeService.PregledRobnogKnjizenjaAsync(_dok);
                    var robniDlg = new DlgPregledKnjizenja(_dok, robniPregled, false) { Owner = this };
                    if (robniDlg.ShowDialog() != true) return;

                    var finPregled = await knjizenjeService.PregledFinansijskogKnjizenjaAsync(_dok);
                    if (finPregled.Count > 0)
                    {
                        var finDlg = new DlgFinansijskiPregled(_dok, finPregled, false) { Owner = this };
                        if (finDlg.ShowDialog() != true) return;
                    }
                }

                var svc = new RobnoKnjizenjeService(_registry.MainConnectionString, _repo);
                // The callback is the service's way to ask a stock-control question. It returns
                // true only when the user answers Yes, so closing the box counts as No.
                var rezultat = await svc.KnjiziAsync(_dok, poruka => MessageBox.Show(this, poruka,
                    "Kontrola zaliha", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
                // Only the items of this document are refreshed in _robe. An item missing from
                // _robe is skipped, and a null result from the repository keeps the old cached
                // row.
                _snimljen = true;
                // Poslije uspješnog knjiženja osvježi samo stavke dokumenta u ekranskoj memoriji.
                foreach (var st in _dok.Stavke)
                {
                    int idx = _robe.FindIndex(x => x.SifRob == st.SifRob);
                    if (idx >= 0)
                    {
                        // Reloads the item for the document's own object (TipObj, SifObj) so that
                        // the cached stock and prices reflect the posting just made.
                        var svježa = await _repo.DajRobuDetaljnoAsync(_dok.TipObj, _dok.SifObj, st.SifRob);
                        if (svježa != null) _robe[idx] = svježa;
                    }
                }
                cmbRoba.Items.Refresh();
                AzurirajStatusKnjizenja();
                await OsvjeziFinansijskiStatusAsync();
                // Fiscal status is reloaded only for document type 101, the only type this file
                // queries for fiscal status.
                if (_dok.TipDok == 101) await OsvjeziFiskalniStatusAsync();
                txtStatus.Text = rezultat.Poruka;
                // Financial failure on the document or on its automatic receipt takes priority
                // over a fiscal failure, and either one turns the final box into a warning. With
                // no failures the box is informational.
                if ((rezultat.Finansije.Pokusano && !rezultat.Finansije.Uspjesno) ||
                    (rezultat.FinansijePrijem.Pokusano && !rezultat.FinansijePrijem.Uspjesno))
                    MessageBox.Show(txtStatus.Text +
                        "\n\nRobni izlaz i automatski robni prijem ostaju provedeni. Ispravi konta/podešenja pa ponovi finansijsko knjiženje odgovarajućeg dokumenta.",
                        "eSRobno — finansijsko knjiženje", MessageBoxButton.OK, MessageBoxImage.Warning);
                else if (rezultat.FiskalizacijaPokusana && !rezultat.FiskalizacijaUspjesna)
                    MessageBox.Show(txtStatus.Text, "eSRobno — fiskalizacija",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                else MessageBox.Show(txtStatus.Text, "eSRobno", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { await AuditGreskuAsync("KNJIŽI", ex); MessageBox.Show(ex.Message, "Knjiženje", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ZavrsiKriticnuOperaciju(); }
        }

        /// <summary>
        /// Previews the financial entries without posting them. The document needs a positive
        /// BrDok, which in this code means it has been saved.
        /// </summary>
        private async void PregledFinansija_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dok.BrDok <= 0) throw new InvalidOperationException("Dokument prvo mora biti snimljen.");
                // Pushes the on-screen header into _dok before the preview, so unsaved header
                // edits are part of what is previewed.
                SyncHeader();
                var pregled = await new AutomatskoKnjizenjeService(_registry.MainConnectionString).PregledAsync(_dok);
                var dlg = new DlgFinansijskiPregled(_dok, pregled, true) { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Pregled finansija", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unposts the whole document and turns it back into a working document. It needs
        /// correction rights, an open period, and a posted document with a positive BrDok.
        /// </summary>
        private async void Rasknjizi_Click(object sender, RoutedEventArgs e)
        {
            if (!PocniKriticnuOperaciju("Rasknjižavanje dokumenta")) return;
            try
            {
                await OsigurajPravoKorekcije("Rasknjiži");
                await ProvjeriPeriodAsync("rasknjižavanje dokumenta");
                if (!_dok.Knjizeno || _dok.BrDok <= 0)
                    throw new InvalidOperationException("Dokument nije knjižen.");
                var potvrda = "Rasknjižiti CIJELI dokument?\n\nBiće vraćeno robno stanje i cijene, uklonjeni KUF/KIF i GK, a dokument će ponovo postati RADNI za izmjenu.\n\nAko postoje kasniji/zavisni prometi, sistem će operaciju blokirati.";
                // For types 51, 54 and 55, the confirmation adds that the automatic receipt in the
                // other object or warehouse is reversed as well.
                if (_dok.TipDok is 51 or 54 or 55)
                    potvrda += "\n\nKod prenosa/relokacije vraća se i automatski prijem u drugom objektu/skladištu.";
                if (MessageBox.Show(potvrda, "Rasknjiži dokument", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                var svc = new RobnoKnjizenjeService(_registry.MainConnectionString, _repo);
                // The service returns the message shown in the status bar and in the final box.
                // Per the confirmation text, it blocks the operation when later dependent
                // movements exist.
                var poruka = await svc.RasknjiziAsync(_dok);
                _snimljen = true;
                foreach (var st in _dok.Stavke)
                {
                    int idx = _robe.FindIndex(x => x.SifRob == st.SifRob);
                    if (idx >= 0)
                    {
                        var svježa = await _repo.DajRobuDetaljnoAsync(_dok.TipObj, _dok.SifObj, st.SifRob);
                        if (svježa != null) _robe[idx] = svježa;
                    }
                }
                cmbRoba.Items.Refresh();
                // The lock state is reloaded before the posting status, because after unposting
                // the document is editable again.
                await OsvjeziZakljucavanjeAsync();
                AzurirajStatusKnjizenja();
                await OsvjeziFinansijskiStatusAsync();
                if (_dok.TipDok == 101) await OsvjeziFiskalniStatusAsync();
                txtStatus.Text = poruka;
                MessageBox.Show(poruka + "\n\nSada možeš izmijeniti dokument, kliknuti Snimi, pa ponovo Knjiži.", "Rasknjiži dokument",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { await AuditGreskuAsync("RASKNJIŽI", ex); MessageBox.Show(ex.Message, "Rasknjiži dokument", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ZavrsiKriticnuOperaciju(); }
        }

        /// <summary>
        /// Cancels a posted document. A fiscalized type-101 document takes a separate
        /// fiscal-correction path. Every other case creates a posted storno document dated after
        /// any locked period, and then a working correction copy.
        /// </summary>
        private async void Storno_Click(object sender, RoutedEventArgs e)
        {
            if (!PocniKriticnuOperaciju("Storno dokumenta")) return;
            try
            {
                await OsigurajPravoKorekcije("Storno");
                var original = _dok;

                // When the fiscal status is FISKALIZIRAN, FiskalnaIspravkaService sends the fiscal
                // storno and returns a new working copy, which is then loaded. This path returns
                // before the posted check below.
                if (_dok.BrDok > 0 && _dok.TipDok == 101)
                {
                    var trenutniFisStatus = await new FiskalizacijaService(_registry.MainConnectionString).DajStatusAsync(_dok);
                    if (string.Equals(trenutniFisStatus.Status, "FISKALIZIRAN", StringComparison.OrdinalIgnoreCase))
                    {
                        if (MessageBox.Show(
                            "Poslati fiskalni storno i otvoriti novu radnu kopiju? Original i storno ostaju sačuvani. Lager i finansije poništavaju se samo ako su provedeni.",
                            "Fiskalni storno i ispravka", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                        var ispr = await new FiskalnaIspravkaService(_registry.MainConnectionString, _repo, null).IspraviAsync(_dok);
                        await UcitajBrojAsync(ispr.BrDok, false);
                        txtStatus.Text = "Fiskalni storno potvrđen. Otvorena nova neknjižena radna kopija; ispravite je, snimite, pa posebno knjižite i fiskalizujte.";
                        return;
                    }
                }

                // From here on only posted, saved documents continue. An unposted one throws to
                // the shared catch.
                if (!_dok.Knjizeno || _dok.BrDok <= 0)
                    throw new InvalidOperationException("Stornirati se može samo knjižen dokument.");

                // The storno date is today, unless that falls inside the locked period. Example:
                // locked until 31.03 and today is 15.03, so the storno is dated 01.04.
                var period = await _periodRepo.DajAsync();
                var datumStorna = DateTime.Today;
                if (period.ZakljucanoDo.HasValue && datumStorna.Date <= period.ZakljucanoDo.Value.Date)
                    datumStorna = period.ZakljucanoDo.Value.Date.AddDays(1);

                var oznaka = $"{_dok.TipObj}{_dok.SifObj}/{_dok.TipDok}-{_dok.BrDok}";
                FiskalniStatusDokumenta? fisStatus = null;
                if (_dok.TipDok == 101)
                {
                    var impFis = new FiskalizacijaService(_registry.MainConnectionString);
                    fisStatus = await impFis.DajStatusAsync(_dok);
                }
                bool fiskalnoFiskaliziran = fisStatus != null &&
                    string.Equals(fisStatus.Status, "FISKALIZIRAN", StringComparison.OrdinalIgnoreCase);

                // The wording depends on _periodZakljucan. In both cases the original stays and a
                // new storno document is created.
                string poruka = _periodZakljucan
                    ? $"Period originala je zaključan. Kreirati STORNO dokument za {oznaka} sa datumom {datumStorna:dd.MM.yyyy}?\n\nOriginal ostaje nepromijenjen i knjižen. Novi dokument dobija suprotne količine/iznose i biće odmah knjižen."
                    : $"Kreirati trajni STORNO dokument za {oznaka} sa datumom {datumStorna:dd.MM.yyyy}?";
                if (fiskalnoFiskaliziran)
                    poruka += $"\n\nFISKAL: original je fiskaliziran" + (string.IsNullOrWhiteSpace(fisStatus!.FiskalniBroj) ? "" : " (" + fisStatus.FiskalniBroj + ")") + ". Prvo će se poslati REFUND/reklamirani račun na fiskalni uređaj, pa zatim robni i finansijski storno.";
                if (MessageBox.Show(poruka, "Storno dokument", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                FiskalniRefundRezultat? fiskRefund = null;
                // The fiscal refund is sent before the goods and ledger storno. fiskRefund stays
                // null when the original is not fiscalized.
                if (fiskalnoFiskaliziran)
                {
                    txtStatus.Text = "FISKAL: šaljem REFUND/reklamirani račun...";
                    var fisRefund = new FiskalizacijaService(_registry.MainConnectionString);
                    fiskRefund = await fisRefund.RefundirajAsync(original, false);
                    txtStatus.Text = "FISKAL REFUND potvrđen: " + fiskRefund.RefundFiskalniBroj + ". Nastavljam robni/GK storno...";
                }

                var svc = new RobnoKnjizenjeService(_registry.MainConnectionString, _repo);
                (RobniDokument, AutomatskoKnjizenjeRezultat, AutomatskoKnjizenjeRezultat) rez;
                // If StornirajAsync fails after the refund came back REFUNDIRAN, the error is
                // wrapped in a message telling the user not to resend a refund. In any other case
                // the filter is false and the original exception reaches the outer catch
                // unchanged.
                try
                {
                    rez = await svc.StornirajAsync(original, datumStorna);
                }
                catch (Exception stErr) when (fiskRefund != null &&
                    string.Equals(fiskRefund.Status, "REFUNDIRAN", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Fiskalni REFUND je USPJEŠNO izdat ({fiskRefund.RefundFiskalniBroj}), ali ERP storno nije završen: {stErr.Message}\n\n" +
                        "NE ŠALJI ručno novi fiskalni refund. Nakon otklanjanja greške ponovo pokreni STORNO; talriNix će prepoznati već izdat refund i neće ga duplirati.", stErr);
                }
                // Item1 of the service result is the storno document, and it supplies the
                // identifiers shown in the messages.
                var storno = rez.Item1;

                try
                {
                    // Creates a working copy linked to both the original and the storno. The box
                    // text says these links are kept in VezeDokumenata. The working copy is then
                    // loaded for editing.
                    var korekcija = await _repo.KreirajRadnuIspravkuNakonStornaAsync(original, storno, datumStorna);
                    txtStatus.Text = $"STORNO {storno.TipObj}{storno.SifObj}/{storno.TipDok}-{storno.BrDok} je knjižen; kreirana RADNA ISPRAVKA {korekcija.TipObj}{korekcija.SifObj}/{korekcija.TipDok}-{korekcija.BrDok}.";
                    MessageBox.Show(txtStatus.Text + (fiskRefund != null && string.Equals(fiskRefund.Status, "REFUNDIRAN", StringComparison.OrdinalIgnoreCase) ? $"\nFISKAL REFUND: {fiskRefund.RefundFiskalniBroj} (original {fiskRefund.OriginalniFiskalniBroj})." : "") + "\n\nOriginal ostaje nepromijenjen. Ispravka je KNJIZENO=0: promijeni potrebne podatke, klikni Snimi, pa Knjiži.\nVeze ORIGINAL → STORNO → ISPRAVKA sačuvane su u VezeDokumenata.",
                        "Storno + ispravka", MessageBoxButton.OK, MessageBoxImage.Information);
                    await UcitajBrojAsync(korekcija.BrDok, false);
                }
                catch (Exception postErr)
                {
                    // The storno is already posted at this point, so a failure while creating the
                    // copy is only reported. The storno document is loaded instead, and the user
                    // is told not to repeat the storno.
                    txtStatus.Text = $"STORNO {storno.TipObj}{storno.SifObj}/{storno.TipDok}-{storno.BrDok} je uspješno kreiran i knjižen, ali RADNA ISPRAVKA nije kreirana.";
                    MessageBox.Show(txtStatus.Text + "\n\nGreška pri kreiranju kopije: " + postErr.Message +
                        "\n\nSTORNO NEMOJ ponavljati. Otvori original/istoriju i kreiraj ispravku nakon otklanjanja greške.",
                        "Storno je uspješan - kopija nije", MessageBoxButton.OK, MessageBoxImage.Warning);
                    await UcitajBrojAsync(storno.BrDok, false);
                }
            }
            catch (Exception ex) { await AuditGreskuAsync("STORNO", ex); MessageBox.Show(ex.Message, "Storno dokument", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ZavrsiKriticnuOperaciju(); }
        }

        /// <summary>
        /// Removes only the KUF/KIF and general-ledger entries of a posted document, leaving goods
        /// stock as it is. It is guarded like the other corrections.
        /// </summary>
        private async void RasknjiziFinansije_Click(object sender, RoutedEventArgs e)
        {
            if (!PocniKriticnuOperaciju("Rasknjižavanje finansija")) return;
            try
            {
                await OsigurajPravoKorekcije("Rasknjiži finansije");
                await ProvjeriPeriodAsync("rasknjižavanje finansija");
                if (!_dok.Knjizeno || _dok.BrDok <= 0)
                    throw new InvalidOperationException("Dokument prvo mora biti robno knjižen.");
                if (MessageBox.Show(
                    "Rasknjižiti KUF/KIF i GK za ovaj dokument?\n\nRobno stanje se NEĆE mijenjati. Nakon korekcije konta možeš ponovo kliknuti Finansije.",
                    "Rasknjiži finansije", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                var svc = new AutomatskoKnjizenjeService(_registry.MainConnectionString);
                // Only the financial status is refreshed afterwards. Stock and the lock state are
                // not reloaded, because the goods side does not change.
                var poruka = await svc.RasknjiziFinansijeAsync(_dok);
                await OsvjeziFinansijskiStatusAsync();
                txtStatus.Text = poruka;
                MessageBox.Show(poruka, "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { await AuditGreskuAsync("RASKNJIŽI FIN", ex); MessageBox.Show(ex.Message, "Rasknjiži finansije", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ZavrsiKriticnuOperaciju(); }
        }

        /// <summary>
        /// Runs, or reruns, only the financial posting of a goods-posted document. The second
        /// argument to KnjiziAsync is passed as null.
        /// </summary>
        private async void Finansije_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ProvjeriPeriodAsync("finansijsko knjiženje dokumenta");
                if (!_dok.Knjizeno || _dok.BrDok <= 0) throw new InvalidOperationException("Dokument prvo mora biti robno knjižen.");
                var fin = await new AutomatskoKnjizenjeService(_registry.MainConnectionString).KnjiziAsync(_dok, null);
                await OsvjeziFinansijskiStatusAsync();
                txtStatus.Text = fin.Poruka;
                // The box uses a warning icon only when posting was attempted and failed. An
                // attempt that was skipped or succeeded shows as information.
                MessageBox.Show(fin.Poruka, "Finans — KUF/KIF + GK", MessageBoxButton.OK, fin.Pokusano && !fin.Uspjesno ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Finansijsko knjiženje", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports a type-101 or type-103 document as a UBL 2.1 XML file. It needs items and a
        /// customer selected in cmbKomitent, and it syncs the header before building the document.
        /// </summary>
        private async void ERacunIzvoz_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dok.TipDok is not (101 or 103))
                    throw new InvalidOperationException("eRačun izvoz je dostupan na izlaznom računu / otpremnici TIPDOK 101/103.");
                if (_dok.Stavke.Count == 0) throw new InvalidOperationException("Dokument nema stavki.");
                if (cmbKomitent.SelectedItem is not Komitent k) throw new InvalidOperationException("Odaberi kupca.");
                SyncHeader();
                var svc = new EInvoiceService(_registry.MainConnectionString);
                var document = await svc.FromRobnoAsync(_dok, k);
                var xml = svc.ToUbl(document);
                // Math.Max keeps a number of at least 1 in the suggested name. Example: TipObj
                // "M", SifObj 3, TipDok 101, BrDok 0 gives eRacun_M3_101_1.xml.
                var dlg = new SaveFileDialog
                {
                    Title = "Sačuvaj eRačun UBL 2.1",
                    Filter = "UBL/XML eRačun|*.xml",
                    FileName = $"eRacun_{_dok.TipObj}{_dok.SifObj}_{_dok.TipDok}_{Math.Max(_dok.BrDok, 1)}.xml"
                };
                if (dlg.ShowDialog() != true) return;
                // If the save dialog is cancelled, nothing is written or recorded. The export is
                // recorded with direction 'I' and status KREIRAN only after the file is written.
                await System.IO.File.WriteAllTextAsync(dlg.FileName, xml, System.Text.Encoding.UTF8);
                await svc.RecordAsync('I', _dok, document, xml, "KREIRAN");
                MessageBox.Show("eRačun je kreiran u UBL 2.1 XML formatu.",
                    "eSRobno • eRačun", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "eSRobno • eRačun", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports a supplier's UBL 2.1 invoice into an unposted type-1 document in an unlocked
        /// period. It sets the supplier and header fields, then replaces all items with the lines
        /// it can match.
        /// </summary>
        private async void ERacunUvoz_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dok.TipDok != 1)
                    throw new InvalidOperationException("Uvoz eRačuna je dostupan samo na ulaznoj kalkulaciji TIPDOK 1.");
                if (_dok.Knjizeno || _periodZakljucan)
                    throw new InvalidOperationException("Knjižen ili zaključan dokument se ne može mijenjati.");
                // The user is asked only when items already exist. Answering No cancels before any
                // file is opened.
                if (_dok.Stavke.Count > 0 &&
                    MessageBox.Show("Kalkulacija već ima stavke. Uvoz eRačuna će zamijeniti postojeće stavke. Nastaviti?",
                    "eSRobno • eRačun", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                var dlg = new OpenFileDialog
                {
                    Title = "Uvezi UBL 2.1 eRačun dobavljača",
                    Filter = "UBL/XML eRačun|*.xml|Sve datoteke|*.*"
                };
                if (dlg.ShowDialog() != true) return;

                var xml = await System.IO.File.ReadAllTextAsync(dlg.FileName);
                var svc = new EInvoiceService(_registry.MainConnectionString);
                var inv = svc.ParseUbl(xml);
                // The supplier must resolve to an existing partner with full details. Otherwise
                // the import throws, listing the name, VAT ID and JIB from the invoice.
                var partner = await svc.FindPartnerAsync(inv.Supplier);
                Komitent? dob = partner == null ? null
                    : await _repo.DajKomitentaDetaljnoAsync(partner.Tip, partner.Sifra);
                if (dob == null)
                    throw new InvalidOperationException(
                        $"Dobavljač iz eRačuna nije pronađen u Komitenti.\n\n{inv.Supplier.Name}\nPDV: {inv.Supplier.VatId}\nJIB: {inv.Supplier.Jib}\n\nPrvo dodajte/povežite dobavljača.");
                // Removes any cached entry with the same Tip and Sifra before adding the fresh
                // one. ItemsSource is reassigned and refreshed so that SelectedItem finds this
                // exact instance.
                _komitenti.RemoveAll(k => k.Tip == dob.Tip && k.Sifra == dob.Sifra);
                _komitenti.Add(dob);
                cmbKomitent.ItemsSource = _komitenti;
                cmbKomitent.Items.Refresh();
                cmbKomitent.SelectedItem = dob;
                chkPdv.IsChecked = dob.Pdv;

                // _syncRokDatumi is held true only while the header fields are filled, and the
                // finally clears it even if an assignment throws.
                _syncRokDatumi = true;
                try
                {
                    txtBrFak.Text = inv.InvoiceNumber;
                    dpFaktura.SelectedDate = inv.IssueDate;
                    // The payment term is the number of days from issue to due date, never below
                    // zero. Example: issued 01.03 and due 31.03 gives 30; a due date before the
                    // issue date gives 0.
                    txtRok.Text = Math.Max(0, (inv.DueDate.Date - inv.IssueDate.Date).Days).ToString();
                    txtDospijece.Text = inv.DueDate.ToString("dd.MM.yyyy.");
                    if (inv.DeliveryDate.HasValue) dpIsporuka.SelectedDate = inv.DeliveryDate.Value;
                    if (!string.IsNullOrWhiteSpace(inv.OrderReference)) txtPoziv.Text = inv.OrderReference;
                }
                finally { _syncRokDatumi = false; }

                var nove = new List<RobnaStavka>();
                var nepovezane = new List<string>();
                // Each invoice line is matched to an item in the catalogue. A line with no match
                // is listed as unlinked and skipped.
                foreach (var l in inv.Lines)
                {
                    Roba? r = null;
                    // A numeric seller item ID is tried first as the item code in this document's
                    // object.
                    if (int.TryParse(l.SellerItemId, out var sifRob))
                        r = await _repo.DajRobuDetaljnoAsync(_dok.TipObj, _dok.SifObj, sifRob);
                    if (r == null && !string.IsNullOrWhiteSpace(l.Name))
                    {
                        // If the ID gives no match, a name search returns up to 15 hits. The first
                        // hit whose trimmed name equals the line name, ignoring case, wins;
                        // otherwise a single hit is accepted, and several hits with no exact match
                        // leave the line unlinked.
                        var hitovi = await _repo.DajBrzuPretraguRobeAsync(_dok.TipObj, _dok.SifObj, _proizvodZaDokument, l.Name, 15);
                        r = hitovi.FirstOrDefault(x => string.Equals(x.Naziv.Trim(), l.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                            ?? (hitovi.Count == 1 ? hitovi[0] : null);
                    }
                    // The unlinked label joins the ID and the name and is trimmed, so a missing
                    // part leaves no stray space.
                    if (r == null) { nepovezane.Add((l.SellerItemId + " " + l.Name).Trim()); continue; }

                    // A positive VAT rate on the invoice line is used; a zero or negative one
                    // falls back to the item's PdvProc. The invoice unit net price becomes both Fc
                    // and Nc.
                    double pdv = decimal.ToDouble(l.VatRate > 0 ? l.VatRate : (decimal)r.PdvProc);
                    double fc = decimal.ToDouble(l.UnitNetPrice);
                    double nc = fc;
                    // The item's own price is kept when positive. Otherwise, for object type "M"
                    // with VAT, VAT is added to the cost: Nc 10 and VAT 17 give 11.7. In every
                    // other case the price equals Nc.
                    double cij = r.Cijena > 0 ? r.Cijena
                        : (_dok.TipObj == "M" && pdv > 0 ? nc * (1 + pdv / 100) : nc);
                    // A quantity of zero or less becomes 1. The unit comes from the item unless
                    // that is blank, in which case the invoice unit code is used.
                    var st = new RobnaStavka
                    {
                        Rbr = nove.Count + 1, SifRob = r.SifRob, BarKod = r.BarKod,
                        NazivRobe = r.Naziv, Jmj = string.IsNullOrWhiteSpace(r.Jmj) ? l.UnitCode : r.Jmj,
                        Kolicina = decimal.ToDouble(l.Quantity > 0 ? l.Quantity : 1),
                        Fc = fc, ZavisniTrosak = 0, Nc = nc, Cijena = cij, DuzCijena = cij,
                        Rabat = 0, PdvProc = pdv
                    };
                    // Ruc is worked out from Nc, Cijena and PdvProc, with 0 as the last argument,
                    // because the import sets no rebate.
                    st.Ruc = IzracunajRucPoTipu(st.Nc, st.Cijena, st.PdvProc, 0);
                    nove.Add(st);
                }
                // If no line matches, this throws before the items are touched. The supplier and
                // header fields set above stay changed.
                if (nove.Count == 0)
                    throw new InvalidOperationException("Nijedna stavka eRačuna nije povezana sa šifarnikom robe.");

                // Only now are the old items replaced. _snimljen is then cleared, so posting
                // requires a new Snimi.
                _dok.Stavke.Clear();
                foreach (var s in nove) _dok.Stavke.Add(s);
                RenumerisiGridStavke();
                _snimljen = false;
                grid.Items.Refresh();
                Recalc(true);
                NoviStavak();
                SyncHeader();
                // The import is recorded with direction 'U' and status UVEZEN after the grid and
                // header are updated, even though the document itself is not yet saved.
                await svc.RecordAsync('U', _dok, inv, xml, "UVEZEN");

                var poruka = $"Uvezen eRačun {inv.InvoiceNumber}: {nove.Count} stavki preneseno u kalkulaciju. Dokument još NIJE snimljen niti knjižen.";
                // Only the first 12 unlinked lines are listed, though the count covers all of
                // them. The status bar takes only the first line of the message.
                if (nepovezane.Count > 0)
                    poruka += $"\n\nNepovezane stavke ({nepovezane.Count}) nisu prenesene:\n- " + string.Join("\n- ", nepovezane.Take(12));
                MessageBox.Show(poruka, "eSRobno • eRačun", MessageBoxButton.OK,
                    nepovezane.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                txtStatus.Text = poruka.Split('\n')[0];
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "eSRobno • eRačun", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
