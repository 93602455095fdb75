/*
 * Backs a WPF window for entering or viewing one goods document, held in `_dok` and shown in a
 * grid bound to its items. The constructor derives the document's behaviour from `tipDok`: a sign
 * multiplier, a production mode, the partner type and which buttons are visible. Database work
 * waits for `Loaded`, when `InitAsync` checks the connection and schema, then either loads an
 * existing document number or starts a new one with empty lookup lists. Leaving a price text box,
 * or pressing Enter in one, runs `PreracunajPolja`, which derives one field from the others and
 * then calls `Recalc` to refresh RUC and the totals. For own-production and transfer documents,
 * the destination object's price is fetched asynchronously, and answers that arrive after a newer
 * request or an item change are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.Http;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using FinansWpf.UserControls;
using talriNix.Shared.Numbers;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        private readonly RegistrySettings _registry;
        private readonly FinansRepository _repo;
        private readonly PeriodLockRepository _periodRepo;
        private readonly GridSettingsRepository _gridRepo;
        private readonly KalkulacijaTroskoviRepository _kalkTroskoviRepo;
        /// <summary>
        /// The document being edited; the grid is bound to its `Stavke` collection, and the totals
        /// in `Recalc` are summed from it.
        /// </summary>
        private readonly RobniDokument _dok = new();
        /// <summary>
        /// Goods and partner lists start empty and are filled on demand; see
        /// `PripremiLazySifarnikeAsync`.
        /// </summary>
        private List<Roba> _robe = [];
        private List<Komitent> _komitenti = [];
        private CancellationTokenSource? _komitentSearchCts;
        private RobnaStavka? _edit;
        /// <summary>
        /// Sign multiplier: -1 for document types above 50 and 1 otherwise, e.g. type 52 gives -1
        /// and type 5 gives 1.
        /// </summary>
        private readonly int _mult;
        /// <summary>
        /// 0 for types 1, 21 and 53; 1 for types 5 and 56; 2 for every other type.
        /// </summary>
        private readonly int _proizvodZaDokument;
        private bool _snimljen;
        private readonly string _nazivObjekta;
        private readonly string _opisTipa;
        private bool _brzaPretragaPopunjava;
        /// <summary>
        /// When set, `InitAsync` loads this document number instead of preparing a new document.
        /// </summary>
        private readonly int? _pocetniBrojDokumenta;
        private CancellationTokenSource? _brzaRobaCts;
        /// <summary>
        /// Replaced on each destination-price request so that an earlier request can recognise that
        /// it has been superseded.
        /// </summary>
        private CancellationTokenSource? _cijenaOdredistaCts;
        private Roba? _odabranaRoba;
        private bool _periodZakljucan;
        private List<KalkulacijaTrosak> _troskoviKalkulacije = [];

        private bool _gridUnosAktivan;
        /// <summary>
        /// `StaysOpen = false` lets the suggestion popup close when focus or a click moves outside
        /// it.
        /// </summary>
        private readonly Popup _gridRobaPopup = new()
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        private readonly ListBox _gridRobaLista = new()
        {
            MinWidth = 520,
            MaxHeight = 260
        };
        private TextBox? _gridRobaEditor;
        private string _gridRobaPolje = "";
        private RobnaStavka? _gridRobaStavka;
        private bool _ucitavaDug;

        public MainWindow(string tipObj, int sifObj, int tipDok, string opisTipa, string nazivObjekta = "", int? brojDokumenta = null)
        {
            // Settings are read first because each repository created below takes its connection
            // string from them.
            _registry = RegistrySettings.Load();
            InitializeComponent();
            _gridRobaLista.DisplayMemberPath = "Prikaz";
            // Double-clicking a suggestion accepts it, the same as choosing it in the grid editor.
            _gridRobaLista.MouseDoubleClick += (_, _) => PrihvatiGridRobaPredlog();
            _gridRobaPopup.Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(180, 190, 202)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(3),
                Child = _gridRobaLista
            };
            OsvjeziStilStampeMeni();
            _nazivObjekta = nazivObjekta;
            _pocetniBrojDokumenta = brojDokumenta;
            _opisTipa = opisTipa;
            PostaviNaslovForme(tipObj, sifObj, tipDok, opisTipa, nazivObjekta);
            _repo = new FinansRepository(_registry.MainConnectionString);
            _periodRepo = new PeriodLockRepository(_registry.MainConnectionString);
            _gridRepo = new GridSettingsRepository(_registry.SettingsConnectionString);
            _kalkTroskoviRepo = new KalkulacijaTroskoviRepository(_registry.MainConnectionString);
            _dok.TipObj = tipObj; _dok.SifObj = sifObj; _dok.TipDok = tipDok;
            _dok.TipKom = OdrediTipKomitenta(tipObj, tipDok);
            _mult = tipDok > 50 ? -1 : 1;
            // Example: type 56 gives 1, type 53 gives 0, and type 101 gives 2.
            _proizvodZaDokument = (tipDok == 1 || tipDok == 21 || tipDok == 53) ? 0 : (tipDok == 5 || tipDok == 56 ? 1 : 2);
            // The costs button appears only for calculation (1) and pre-calculation (21); the two
            // AI entry buttons appear only for type 1.
            btnTroskoviKalkulacije.Visibility = (tipDok == 1 || tipDok == 21) ? Visibility.Visible : Visibility.Collapsed;
            btnAiUnosFakture.Visibility = tipDok == 1 ? Visibility.Visible : Visibility.Collapsed;
            btnAiMobilni.Visibility = tipDok == 1 ? Visibility.Visible : Visibility.Collapsed;
            grid.ItemsSource = _dok.Stavke;
            // The document, invoice and delivery dates all default to today.
            dpDatum.SelectedDate = dpFaktura.SelectedDate = dpIsporuka.SelectedDate = DateTime.Today;
            // Loading runs after the window is shown; `InitAsync` catches its own exceptions, so
            // this handler does not fault.
            Loaded += async (_, _) => await InitAsync();
        }

        /// <summary>
        /// Builds the header text and window title; for example, `tipObj` "M" with code 3 and no
        /// name gives "Maloprodaja 3", and any other object code gives "Objekat" plus the code.
        /// </summary>
        private void PostaviNaslovForme(string tipObj, int sifObj, int tipDok, string opisTipa, string nazivObjekta)
        {
            // A non-blank description passed by the caller takes precedence over the built-in name
            // for the document type.
            string naslov = string.IsNullOrWhiteSpace(opisTipa)
                ? NazivTipaDokumenta(tipObj, tipDok)
                : opisTipa.Trim();

            txtNazivDokumenta.Text = naslov;

            string objekatTekst = tipObj == "M"
                ? "Maloprodaja"
                : tipObj == "V"
                    ? "Veleprodaja"
                    : "Objekat " + tipObj;

            if (!string.IsNullOrWhiteSpace(nazivObjekta))
                objekatTekst += $" {sifObj} — {nazivObjekta}";
            else
                objekatTekst += $" {sifObj}";

            txtOpisDokumentaForme.Text =
                $"{objekatTekst}   •   TIPDOK {tipDok}";

            Title = $"eSRobno — {naslov} — {tipObj}{sifObj}";
        }


        /// <summary>
        /// Types 1, 2 and 21 depend on whether the object is retail ("M") or wholesale; unknown
        /// types fall back to a generic label that shows the number.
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
                51 => "Prenos robe u vlastiti objekat",
                52 => "Otpis robe",
                53 => "Povrat robe dobavljaču",
                54 => "Prenos robe u vlastiti objekat istog tipa",
                55 => "Relokacija robe",
                56 => "Povrat robe u proizvodnju",
                101 => "Račun / otpremnica",
                102 => "Predračun",
                103 => "Račun / otpremnica",
                110 => "Interni račun poslovne svrhe",
                111 => "Interna faktura",
                122 => "Ponuda",
                132 => "Narudžba",
                _ => $"Robni dokument — TIPDOK {tipDok}",
            };
        }


        /// <summary>
        /// The order of checks matters: 132 is matched by the 2/51/132 rule, and 110/111 are
        /// matched before the general "above 100" rule, so they give "F" rather than "K". For
        /// example, object "V" with type 51 gives "M". The result "-" means the document has no
        /// partner, and the partner combo box is then disabled.
        /// </summary>
        private static string OdrediTipKomitenta(string tipObj, int tipDok)
        {
            if (tipDok is 0 or 4 or 52) return "-";
            if (tipDok is 1 or 21 or 53) return "K";
            if (tipDok is 2 or 51 or 132) return tipObj == "V" ? "M" : "V";
            if (tipDok is 110 or 111) return "F";
            if (tipDok > 100) return "K";
            if (tipDok == 56) return "G";
            if (tipDok == 5) return "R";
            if (tipDok is 6 or 54) return tipObj == "V" ? "V" : "M";
            if (tipDok == 55) return "S";
            return "K";
        }

        private async Task InitAsync()
        {
            try
            {
                txtStatus.Text = "Povezivanje sa SQL Serverom...";
                await _repo.TestConnectionAsync();
                // A default vehicle is ensured for the object only for an opening-stock document
                // (type 0) of a retail or wholesale object.
                if (_dok.TipDok == 0 && (_dok.TipObj == "M" || _dok.TipObj == "V"))
                    await _repo.OsigurajDefaultVoziloAsync(_dok.TipObj, _dok.SifObj);
                await _repo.OsigurajOsnovnaVozilaZaSveAsync();
                await _periodRepo.OsigurajShemuAsync();
                PodesiPoljaPoDokumentu();
                await UcitajNapomeneAsync(null);

                // An existing document is loaded and shown before grid settings; `Task.Yield`
                // returns control to the dispatcher once in between.
                if (_pocetniBrojDokumenta != null)
                {
                    await UcitajBrojAsync(_pocetniBrojDokumenta.Value, false);
                    txtStatus.Text = $"Dokument {_dok.BrDok} prikazan | učitavam šifrarnike...";
                    await Task.Yield();
                    await UcitajGridSettingsAsync();
                }
                else
                {
                    // A new document gets empty lookup lists and grid settings before
                    // `NoviDokumentAsync` resets the entry fields.
                    await PripremiLazySifarnikeAsync();
                    await UcitajGridSettingsAsync();
                    await NoviDokumentAsync();
                }
                if (_pocetniBrojDokumenta != null)
                {
                    txtStatus.Text = $"Učitan dokument {_dok.BrDok} | {_dok.Stavke.Count} stavki | SQL OK | šifrarnici po potrebi";
                }
                else
                {
                    txtStatus.Text = $"SQL OK | {_dok.TipObj}{_dok.SifObj} | Tip {_dok.TipDok} | MULT {_mult}";
                }
            }
            catch (Exception ex) { txtStatus.Text = "Greška pri učitavanju"; MessageBox.Show(ex.Message, "Učitavanje dokumenta", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Creates new empty list instances and binds them to the combo boxes, so items are added
        /// only when needed; nothing here is asynchronous apart from the completed task.
        /// </summary>
        private async Task PripremiLazySifarnikeAsync()
        {
            _dok.TipKom = OdrediTipKomitenta(_dok.TipObj, _dok.TipDok);
            cmbKomitent.IsEnabled = _dok.TipKom != "-";

            _komitenti = new List<Komitent>();
            cmbKomitent.ItemsSource = _komitenti;

            _robe = [];
            cmbRoba.ItemsSource = _robe;

            await Task.CompletedTask;
        }

        /// <summary>
        /// After the lists are reset, the current partner is fetched and added back so that the
        /// combo box can still show the selection. `Items.Refresh` is needed because a plain `List`
        /// does not notify the view.
        /// </summary>
        private async Task OsvjeziSifarnikeAsync() { await PripremiLazySifarnikeAsync(); if (_dok.TipKom != "-" && _dok.KomitId > 0) { var k = await _repo.DajKomitentaDetaljnoAsync(_dok.TipKom, _dok.KomitId); if (k != null) { _komitenti.Add(k); cmbKomitent.Items.Refresh(); cmbKomitent.SelectedItem = k; } } }

        /// <summary>
        /// These are own production (5) and the two transfer types (51, 54), which take their
        /// selling price from the destination object.
        /// </summary>
        private bool JeCijenaOdredistaDokument()
        {
            return _dok.TipDok == 5 || _dok.TipDok == 51 || _dok.TipDok == 54;
        }

        /// <summary>
        /// For transfers, the destination object type comes from the selected partner when it is
        /// "M" or "V"; otherwise it falls back to the document's own object type.
        /// </summary>
        private string TipObjZaCijenu()
        {
            if (_dok.TipDok == 5) return _dok.TipObj;
            if (_dok.TipDok == 51 || _dok.TipDok == 54)
            {
                var k = cmbKomitent.SelectedItem as Komitent;
                if (k != null && (k.Tip == "M" || k.Tip == "V")) return k.Tip;
            }
            return _dok.TipObj;
        }

        /// <summary>
        /// Resolves the destination, fetches its price, fills the price fields and recalculates.
        /// For type 5 the destination is the document's own object; for transfers it is the
        /// selected partner.
        /// </summary>
        private async Task PrimijeniCijenuOdredistaAsync(Roba r)
        {
            if (!JeCijenaOdredistaDokument()) return;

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
                var k = cmbKomitent.SelectedItem as Komitent;
                if (k == null || (k.Tip != "M" && k.Tip != "V"))
                {
                    txtStatus.Text = "Za prenos prvo odaberi odredišni MP/VP objekat.";
                    return;
                }
                tipOdredista = k.Tip;
                sifOdredista = k.Sifra;
                nazivOdredista = k.Naziv;
            }

            // The token is not passed to the repository; it is checked only after the await, so a
            // superseded result is discarded rather than the query being stopped.
            _cijenaOdredistaCts?.Cancel();
            var cts = _cijenaOdredistaCts = new CancellationTokenSource();
            try
            {
                var info = await _repo.DajCijenuOdredistaAsync(tipOdredista, sifOdredista, r.SifRob, r.Asortiman);
                if (cts.IsCancellationRequested) return;
                // The result is ignored if the user has meanwhile selected a different item.
                if (cmbRoba.SelectedItem is not Roba trenutna || trenutna.SifRob != r.SifRob) return;

                double nc = D(txtNc);
                // When the NC field is empty or zero, the item's own NC is used, and FC is used if
                // that NC is not positive.
                if (nc <= 0) nc = r.Nc > 0 ? r.Nc : r.Fc;
                double cijena;
                string izvor;
                // Priority: an existing destination price above 0.000001, then the assortment's
                // minimum margin, then the item's source price. Example: NC 10, margin 20%, VAT
                // 17% and a retail destination give 12 without VAT, so the price is 14.04.
                if (info.Postoji && info.Cijena > 0.000001)
                {
                    cijena = info.Cijena;
                    izvor = "postojeća cijena odredišnog objekta";
                }
                else if (info.ImaMinMarzu)
                {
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
                // Transfers leave the debit price field unchanged; only own production writes it.
                if (_dok.TipDok != 51 && _dok.TipDok != 54) txtDuzCijena.Text = cijena.ToString("N4");
                txtKrajnjaCijena.Text = cijena.ToString("N4");
                Recalc(true);
                txtStatus.Text = $"Odredište {tipOdredista}{sifOdredista} {nazivOdredista}: {izvor}. Cijenu/RUC možeš promijeniti prije Dodaj i Knjiži.";
            }
            catch (Exception ex)
            {
                // Errors from a request that was already superseded are not reported.
                if (!cts.IsCancellationRequested)
                    txtStatus.Text = "Cijena odredišta nije učitana: " + ex.Message;
            }
        }

        /// <summary>
        /// Input that cannot be parsed, including an empty field, counts as 0.
        /// </summary>
        private static double D(TextBox t) => DecimalInput.TryParseDouble(t.Text, out var value) ? value : 0;
        private static int I(TextBox t) => int.TryParse(t.Text, out var value) ? value : 0;

        /// <summary>
        /// Recomputes RUC from the entry fields and refreshes the document totals. The final price
        /// is rewritten only for sales types (above 100) and only when `osvjeziKrajnju` is true.
        /// </summary>
        private void Recalc(bool osvjeziKrajnju = true)
        {
            double nc = D(txtNc), c = D(txtCijena), pdv = D(txtPdvProc), rabat = D(txtRabat);
            // A zero NC shows "0,00" instead of dividing by zero.
            txtRuc.Text = nc == 0 ? "0,00" : IzracunajRucPoTipu(nc, c, pdv, rabat).ToString("N2");

            if (osvjeziKrajnju && _dok.TipDok > 100)
            {
                // Final price equals the price after discount; for example, 100 with a 15%
                // discount gives 85.0000.
                txtKrajnjaCijena.Text = (c * (100 - rabat) / 100).ToString("N4");
            }

            txtFakUk.Text = _dok.Stavke.Sum(x => x.FakturnaVrijednost).ToString("N2");
            txtNabUk.Text = _dok.Stavke.Sum(x => x.NabavnaVrijednost).ToString("N2");
            // Sales types (above 100) total the VAT and value after discount; other types use the
            // amounts before discount.
            txtPdvUk.Text = (_dok.TipDok > 100 ? _dok.Stavke.Sum(x => x.PdvIznosNakonRabata) : _dok.Stavke.Sum(x => x.PdvIznos)).ToString("N2");
            txtUkupno.Text = (_dok.TipDok > 100 ? _dok.Stavke.Sum(x => x.VrijednostNakonRabata) : _dok.Stavke.Sum(x => x.Vrijednost)).ToString("N2");
        }

        private bool DobavljacJePdvObveznik()
        {
            return cmbKomitent.SelectedItem is Komitent k && k.Pdv;
        }

        /// <summary>
        /// NC equals FC without VAT plus ZT. For calculations (1, 21), VAT is removed only if the
        /// selected supplier is a VAT payer; for other types it depends on the VAT checkbox.
        /// Example: FC 117, VAT 17% and ZT 3 give 100 + 3 = 103.
        /// </summary>
        private double IzracunajNcIzFcIZt(double fc, double zt, double pdvProc)
        {
            bool ulazniDok = _dok.TipDok == 1 || _dok.TipDok == 21;
            bool izbrisiPdv = ulazniDok ? DobavljacJePdvObveznik() : chkPdv.IsChecked == true;
            double fcNeto = izbrisiPdv && pdvProc > 0 ? fc / (1 + pdvProc / 100) : fc;
            return fcNeto + zt;
        }

        /// <summary>
        /// RUC percentage over NC. The price is stripped of VAT for calculations or a retail
        /// target, and discount is applied only to sales types, clamped to 0–100%. Example: NC 80,
        /// price 117 and VAT 17% at retail give 100, so the result is 25%.
        /// </summary>
        private double IzracunajRucPoTipu(double nc, double cijena, double pdvProc, double rabat)
        {
            string tipObj = TipObjZaCijenu();
            double marzaInputBezPdv =
                (_dok.TipDok == 1 || _dok.TipDok == 21 || tipObj == "M") && pdvProc > 0
                    ? cijena / (1 + pdvProc / 100)
                    : cijena;

            double marzaNakonRabata = _dok.TipDok > 100
                ? marzaInputBezPdv * (100 - Math.Clamp(rabat, 0, 100)) / 100
                : marzaInputBezPdv;

            return nc == 0 ? 0 : 100.0 * (marzaNakonRabata - nc) / nc;
        }

        private void PreracunajPolja(object? sender = null)
        {
            // The field that was just left decides which value is derived: NC from FC or ZT, price
            // from RUC, or discount from the final price.
            if (sender == txtFc || sender == txtZt)
            {
                txtNc.Text = IzracunajNcIzFcIZt(D(txtFc), D(txtZt), D(txtPdvProc)).ToString("N4");
            }
            else if (sender == txtRuc)
            {
                // For other document types an edited RUC is not turned into a price; control falls
                // through to the plain `Recalc` at the end.
                if (_dok.TipDok == 1 || _dok.TipDok == 21 || JeCijenaOdredistaDokument())
                {
                    double nc = D(txtNc);
                    double ruc = D(txtRuc);
                    double pdv = D(txtPdvProc);
                    if (nc > 0)
                    {
                        // Inverse of the RUC formula: NC 80, RUC 25% and VAT 17% at retail give
                        // 100, then 117.
                        double bezPdv = nc * (1 + ruc / 100);
                        double cijena = (_dok.TipDok == 1 || _dok.TipDok == 21 || TipObjZaCijenu() == "M") && pdv > 0 ? bezPdv * (1 + pdv / 100) : bezPdv;
                        txtCijena.Text = cijena.ToString("N4");
                        if (_dok.TipDok != 51 && _dok.TipDok != 54) txtDuzCijena.Text = cijena.ToString("N4");
                    }
                    Recalc();
                    return;
                }
            }
            else if (sender == txtKrajnjaCijena && _dok.TipDok > 100)
            {
                double cijena = D(txtCijena);
                double krajnja = D(txtKrajnjaCijena);
                if (cijena > 0)
                {
                    // Discount is derived from the final price, e.g. price 100 and final price 85
                    // give 15, clamped to 0–100. `Recalc(false)` follows so that the typed final
                    // price is not overwritten.
                    double rabat = 100.0 * (1.0 - krajnja / cijena);
                    if (rabat < 0) rabat = 0;
                    if (rabat > 100) rabat = 100;
                    txtRabat.Text = rabat.ToString("N2");
                }
                Recalc(false);
                return;
            }
            Recalc();
        }

        private void Calc_LostFocus(object sender, RoutedEventArgs e) => PreracunajPolja(sender);
        private void PrenosMarza_LostFocus(object sender, RoutedEventArgs e) => PreracunajPolja(sender);

        /// <summary>
        /// Enter acts as "recalculate and move to the next field" in text boxes. The barcode box,
        /// quick search, its result list and buttons are excluded so that they keep their own Enter
        /// handling.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (Keyboard.FocusedElement == txtBarKod || Keyboard.FocusedElement == txtBrzaPretraga || Keyboard.FocusedElement == lstBrzaRezultati || Keyboard.FocusedElement is ListBoxItem)
                return;
            if (Keyboard.FocusedElement is Button)
                return;
            if (Keyboard.FocusedElement is TextBox tx)
            {
                // Marking the key as handled stops the default Enter behaviour of the text box.
                e.Handled = true;
                PreracunajPolja(tx);
                IdiNaSljedecePoljeUnosa(tx);
            }
        }
    }
}
