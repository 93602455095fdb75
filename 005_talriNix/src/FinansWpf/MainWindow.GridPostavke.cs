/*
 * Lays out the goods-document item entry for the main window, in two modes: a classic form of text
 * fields and an editable data grid. The document type in `_dok.TipDok` decides which form panels
 * show, the order Enter moves focus through them, which grid columns exist and are visible, and
 * which cells may be edited. Grid columns come from stored grid settings when any map to
 * `RobnaStavka` properties, otherwise from fixed layouts. Editability is worked out again from
 * `_gridUnosAktivan`, `_dok.Knjizeno` and `_periodZakljucan` after every column rebuild and mode
 * switch. Grid rows are filled from a chosen `Roba`; for types 51 and 54 a destination price is
 * then loaded in the background.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Views;

namespace FinansWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Repository handed to the goods search dialog and used for the destination-price lookup.
        /// </summary>
        private readonly FinansRepository _repo;
        /// <summary>
        /// Source of stored grid column settings, read once per load by `UcitajGridSettingsAsync`.
        /// </summary>
        private readonly GridSettingsRepository _gridRepo;
        /// <summary>
        /// Document being edited; `TipDok` selects the layout, `Knjizeno` locks editing, and
        /// `Stavke` holds the grid rows.
        /// </summary>
        private readonly RobniDokument _dok;
        /// <summary>
        /// Passed unchanged to the goods search dialog opened from the grid.
        /// </summary>
        private readonly int _proizvodZaDokument;
        /// <summary>
        /// Cleared whenever a grid row is added or its prices change, so the document counts as
        /// unsaved.
        /// </summary>
        private bool _snimljen;

        /// <summary>
        /// Together with `Knjizeno` and `_gridUnosAktivan`, makes the whole grid read-only when
        /// true.
        /// </summary>
        private bool _periodZakljucan;
        /// <summary>
        /// Set only by `PostaviNacinUnosa`; while false, every grid cell is read-only.
        /// </summary>
        private bool _gridUnosAktivan;

        /// <summary>
        /// Moves focus to the next visible input after `trenutno` on Enter, and calls `Dodaj_Click`
        /// when no field follows. Any text box not listed here does nothing.
        /// </summary>
        private void IdiNaSljedecePoljeUnosa(TextBox trenutno)
        {
            // Focuses the box and selects all of its text, so typing replaces the old value.
            void F(TextBox x) { x.Focus(); x.SelectAll(); }
            if (ReferenceEquals(trenutno, txtKolicina))
            {
                // From quantity, types 1 and 21 go to the invoice price, and the 10x/110/111/122
                // types go straight to the price. Any other type goes to the first of NC or price
                // that `PodesiPoljaPoDokumentu` made visible; if neither is shown, the item is
                // added at once.
                if (_dok.TipDok == 1 || _dok.TipDok == 21) F(txtFc);
                else if (_dok.TipDok == 101 || _dok.TipDok == 102 || _dok.TipDok == 103 || _dok.TipDok == 110 || _dok.TipDok == 111 || _dok.TipDok == 122) F(txtCijena);
                else if (pnlNc.Visibility == Visibility.Visible) F(txtNc);
                else if (pnlCijena.Visibility == Visibility.Visible) F(txtCijena);
                else Dodaj_Click(this, new RoutedEventArgs());
                return;
            }
            // FC then ZT then NC are chained with no visibility check, because
            // `PodesiPoljaPoDokumentu` shows those three panels together, for types 1 and 21 only.
            if (ReferenceEquals(trenutno, txtFc)) { F(txtZt); return; }
            if (ReferenceEquals(trenutno, txtZt)) { F(txtNc); return; }
            if (ReferenceEquals(trenutno, txtNc))
            {
                // After NC comes RUC, then price, whichever is visible first; types 0 and 4 show
                // no RUC, so they go from NC to price.
                if (pnlRuc.Visibility == Visibility.Visible) F(txtRuc);
                else if (pnlCijena.Visibility == Visibility.Visible) F(txtCijena);
                else Dodaj_Click(this, new RoutedEventArgs());
                return;
            }
            if (ReferenceEquals(trenutno, txtRuc)) { F(txtCijena); return; }
            if (ReferenceEquals(trenutno, txtCijena))
            {
                // For the 10x/110/111/122 types the chain goes price, discount, final price; types
                // that show neither of the last two add the item straight from price.
                if (pnlRabat.Visibility == Visibility.Visible) F(txtRabat);
                else if (pnlKrajnjaCijena.Visibility == Visibility.Visible) F(txtKrajnjaCijena);
                else Dodaj_Click(this, new RoutedEventArgs());
                return;
            }
            if (ReferenceEquals(trenutno, txtRabat))
            {
                if (pnlKrajnjaCijena.Visibility == Visibility.Visible) F(txtKrajnjaCijena);
                else Dodaj_Click(this, new RoutedEventArgs());
                return;
            }
            // The last field of either chain adds the item; `txtDuzCijena` is reached here only
            // when focus is placed on it directly, since no step above moves to it.
            if (ReferenceEquals(trenutno, txtKrajnjaCijena) || ReferenceEquals(trenutno, txtDuzCijena))
            {
                Dodaj_Click(this, new RoutedEventArgs());
                return;
            }
        }

        /// <summary>
        /// Rebuilds the classic form for the current document type. Every panel is collapsed first
        /// so nothing from an earlier type stays visible, and then only the panels that type needs
        /// are shown.
        /// </summary>
        private void PodesiPoljaPoDokumentu()
        {
            void V(FrameworkElement g, bool v) =>
                g.Visibility = v ? Visibility.Visible : Visibility.Collapsed;

            foreach (var g in new FrameworkElement[]
            {
                pnlKolicina, pnlFc, pnlZt, pnlNc, pnlRuc, pnlCijena,
                pnlRabat, pnlDuzCijena, pnlKrajnjaCijena, pnlBarkod, pnlInfo
            })
                V(g, false);

            // For types 51 and 54 this field shows the source price and is read-only; other types
            // can edit it.
            lblDuzCijena.Text = (_dok.TipDok == 51 || _dok.TipDok == 54) ? "Cijena izvora" : "Dužena cijena";
            txtDuzCijena.IsReadOnly = (_dok.TipDok == 51 || _dok.TipDok == 54);

            // Quantity, barcode and info panels are shown for every type, including 132, which
            // gets no price fields at all.
            V(pnlKolicina, true);
            V(pnlBarkod, true);
            V(pnlInfo, true);

            // The fetch button is shown for types 1, 5 and 101; its text and tooltip change for 5
            // and 1. It is enabled only for type 1, or for 101 once a `Komitent` is selected in
            // `cmbKomitent`.
            btnPreuzmiPredracun.Visibility =
                (_dok.TipDok == 1 || _dok.TipDok == 5 || _dok.TipDok == 101)
                ? Visibility.Visible : Visibility.Collapsed;
            btnPretvoriURacun.Visibility = _dok.TipDok == 102 ? Visibility.Visible : Visibility.Collapsed;
            // Converting is allowed only for a type-102 document that already has a number (`BrDok
            // > 0`).
            btnPretvoriURacun.IsEnabled = _dok.TipDok == 102 && _dok.BrDok > 0;
            if (_dok.TipDok == 5)
            {
                btnPreuzmiPredracun.Content = "🏭 Proizvodnja";
                btnPreuzmiPredracun.ToolTip = "Preuzmi gotove proizvode iz dokumenta proizvodnje";
            }
            else if (_dok.TipDok == 1)
            {
                btnPreuzmiPredracun.Content = _dok.TipObj == "M" ? "📋 Priprema KCM" : "📋 Priprema KCV";
                btnPreuzmiPredracun.ToolTip = "Preuzmi stavke iz pripreme kalkulacije TIP 21";
            }
            btnPreuzmiPredracun.IsEnabled = _dok.TipDok == 1 || (_dok.TipDok == 101 && cmbKomitent.SelectedItem is Komitent);
            // The note panel is shown for type 100 and above.
            pnlNapomena.Visibility = _dok.TipDok >= 100 ? Visibility.Visible : Visibility.Collapsed;

            switch (_dok.TipDok)
            {
                case 1:
                case 21:
                    V(pnlFc, true); V(pnlZt, true); V(pnlNc, true);
                    V(pnlRuc, true); V(pnlCijena, true); V(pnlDuzCijena, true);
                    break;

                case 0:
                case 4:
                    V(pnlNc, true); V(pnlCijena, true); V(pnlDuzCijena, true);
                    break;

                case 3:
                    V(pnlCijena, true);
                    break;

                case 101:
                case 102:
                case 103:
                case 110:
                case 111:
                case 122:
                    V(pnlCijena, true);
                    V(pnlRabat, true);
                    V(pnlKrajnjaCijena, true);
                    break;

                case 5:
                case 51:
                case 54:
                    V(pnlNc, true);
                    V(pnlRuc, true);
                    V(pnlCijena, true);
                    V(pnlDuzCijena, true);
                    break;

                case 132:
                    break;

                // Types not listed below 50 show only NC; unlisted types from 50 up show no price
                // panel.
                default:
                    if (_dok.TipDok < 50)
                        V(pnlNc, true);
                    break;
            }

            // Unit and VAT rate are skipped by Tab. The barcode box keeps its tab stop because its
            // panel was made visible above.
            txtJmj.IsTabStop = false;
            txtPdvProc.IsTabStop = false;
            txtBarKod.IsTabStop = pnlBarkod.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Builds the grid columns from stored settings, with key "FAKMP" for types above 100 and
        /// "URUMP" otherwise (type 100 included). When no settings are stored, or the read throws,
        /// the fixed fallback layout is used. In every path the type-specific step runs afterwards:
        /// types above 100 and 51/54 replace all columns with their fixed layouts, so stored
        /// settings shape the grid only for the remaining types.
        /// </summary>
        private async Task UcitajGridSettingsAsync()
        {
            string gridId = _dok.TipDok > 100 ? "FAKMP" : "URUMP";
            try
            {
                var settings = await _gridRepo.DajAsync(gridId, "sa");
                // An empty settings list is not an error: it falls back silently and only reports
                // the reason in the status bar.
                if (settings.Count == 0)
                {
                    KreirajFallbackGrid();
                    if (_dok.TipDok > 100)
                        KreirajGridRacun();
                    else if (_dok.TipDok == 51 || _dok.TipDok == 54)
                        KreirajGridPrenos();
                    else
                        PrimijeniVidljivostGridKolona();
                    PrimijeniGridEditabilnost();
                    txtStatus.Text = "Grid " + gridId + ": nema postavki u Settings bazi - korišten rezervni raspored.";
                    return;
                }

                grid.Columns.Clear();
                foreach (var s in settings)
                {
                    // Settings entries whose field maps to no `RobnaStavka` property are skipped,
                    // so a stored layout can yield fewer columns than entries, or none.
                    string? property = MapirajGridPolje(s.DbName, s.Name);
                    if (property == null)
                        continue;

                    Binding b = VeziGridPolje(property);
                    string format = WpfFormat(s.Format);
                    if (!string.IsNullOrEmpty(format))
                        b.StringFormat = format;

                    // The header falls back to the database field name, and widths below 35 are
                    // raised to 35 (a stored size of 20 gives 35). Read-only state is set here and
                    // set again by `PrimijeniGridEditabilnost` below.
                    var col = new DataGridTextColumn
                    {
                        Header = string.IsNullOrWhiteSpace(s.Name) ? s.DbName : s.Name,
                        Binding = b,
                        SortMemberPath = property,
                        IsReadOnly = !JeGridPoljeIzmjenjivo(property),
                        Width = new DataGridLength(Math.Max(35, s.Size), DataGridLengthUnitType.Pixel)
                    };
                    // Stored alignment codes: 1 centres, 2 right-aligns, and any other value
                    // left-aligns.
                    TextAlignment ta = s.Alignment switch
                    {
                        1 => TextAlignment.Center,
                        2 => TextAlignment.Right,
                        _ => TextAlignment.Left
                    };
                    // The style targets the `TextBlock` the column shows outside edit mode, so
                    // alignment and vertical centring do not apply while a cell is being edited.
                    var style = new System.Windows.Style(typeof(TextBlock));
                    style.Setters.Add(new System.Windows.Setter(TextBlock.TextAlignmentProperty, ta));
                    style.Setters.Add(new System.Windows.Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
                    col.ElementStyle = style;
                    grid.Columns.Add(col);
                }

                // If every stored entry was skipped, the fallback layout replaces the empty grid.
                if (grid.Columns.Count == 0)
                    KreirajFallbackGrid();

                if (_dok.TipDok > 100)
                    KreirajGridRacun();
                else if (_dok.TipDok == 51 || _dok.TipDok == 54)
                    KreirajGridPrenos();
                else
                    PrimijeniVidljivostGridKolona();

                PrimijeniGridEditabilnost();
            }
            catch (Exception ex)
            {
                // Any failure while reading or building (repository, mapping, styles) ends in the
                // same fallback sequence as empty settings, and the exception text goes to the
                // status bar.
                KreirajFallbackGrid();
                if (_dok.TipDok > 100)
                    KreirajGridRacun();
                else if (_dok.TipDok == 51 || _dok.TipDok == 54)
                    KreirajGridPrenos();
                else
                    PrimijeniVidljivostGridKolona();
                PrimijeniGridEditabilnost();
                txtStatus.Text = "Grid Settings nije učitan: " + ex.Message;
            }
        }

        /// <summary>
        /// Maps a stored column to a `RobnaStavka` property name. It uses `dbName`, or `name` when
        /// that is blank, trimmed and upper-cased, so " naziv " becomes "NAZIV" and maps to
        /// `NazivRobe`. "TAR" and every unknown key return null, and the caller skips them.
        /// </summary>
        private static string? MapirajGridPolje(string dbName, string name)
        {
            string k = (string.IsNullOrWhiteSpace(dbName) ? name : dbName).Trim().ToUpperInvariant();
            return k switch
            {
                "RBR" => nameof(RobnaStavka.Rbr),
                "SIFROB" => nameof(RobnaStavka.SifRob),
                "BARKOD" => nameof(RobnaStavka.BarKod),
                "NAZIV" or "NAZIVROBE" => nameof(RobnaStavka.NazivRobe),
                "JMJ" => nameof(RobnaStavka.Jmj),
                "KOLICINA" => nameof(RobnaStavka.Kolicina),
                "FC" => nameof(RobnaStavka.Fc),
                "ZT" => nameof(RobnaStavka.ZavisniTrosak),
                "NC" => nameof(RobnaStavka.Nc),
                "RUC" => nameof(RobnaStavka.Ruc),
                "CIJENA" => nameof(RobnaStavka.Cijena),
                "DUZCIJENA" => nameof(RobnaStavka.DuzCijena),
                "RABAT" => nameof(RobnaStavka.Rabat),
                "FV" => nameof(RobnaStavka.FakturnaVrijednost),
                "NV" => nameof(RobnaStavka.NabavnaVrijednost),
                "IZNOS" or "VRIJEDNOST" => nameof(RobnaStavka.Vrijednost),
                "PPP" => nameof(RobnaStavka.PdvProc),
                "POREZ" => nameof(RobnaStavka.PdvIznos),
                "RABATIZNOS" => nameof(RobnaStavka.RabatIznos),
                "CIJENARABAT" or "KRAJNJACIJENA" => nameof(RobnaStavka.CijenaNakonRabata),
                "OSNOVICA" => nameof(RobnaStavka.OsnovicaNakonRabata),
                "PDVNARABAT" => nameof(RobnaStavka.PdvIznosNakonRabata),
                "UKUPNORABAT" => nameof(RobnaStavka.VrijednostNakonRabata),
                "TAR" => null,
                _ => null
            };
        }

        /// <summary>
        /// Turns a stored printf-style number format into a .NET "N" format by the first precision
        /// marker it finds, checked from ".10" down to ".2". For example "%12.2f" gives "N2" and
        /// "%.4f" gives "N4". Blank, "%s" and formats with no listed precision give "", and no
        /// string format is applied then.
        /// </summary>
        private static string WpfFormat(string format)
        {
            string s = (format ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(s) || s == "%s") return "";
            if (s.Contains(".10")) return "N10";
            if (s.Contains(".8")) return "N8";
            if (s.Contains(".7")) return "N7";
            if (s.Contains(".6")) return "N6";
            if (s.Contains(".4")) return "N4";
            if (s.Contains(".3")) return "N3";
            if (s.Contains(".2")) return "N2";
            return "";
        }

        /// <summary>
        /// Binds a column to `property`. The binding is two-way only when the model property has a
        /// setter, and values are written back when the cell loses focus. `double` properties also
        /// get the shared decimal input converter.
        /// </summary>
        private static Binding VeziGridPolje(string property)
        {
            var b = new Binding(property)
            {
                Mode = JeModelPoljeUpisivo(property) ? BindingMode.TwoWay : BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            };
            var pi = typeof(RobnaStavka).GetProperty(property);
            if (pi?.PropertyType == typeof(double)) b.Converter = talriNix.Shared.Numbers.DecimalInputConverter.Instance;
            return b;
        }

        /// <summary>
        /// Default layout used when stored settings are missing, unusable or fail to load. Each
        /// call clears the grid and adds thirteen columns in this fixed order. The third argument
        /// is the width and the optional fourth the number format.
        /// </summary>
        private void KreirajFallbackGrid()
        {
            grid.Columns.Clear();
            DodajFallbackKolonu("#", nameof(RobnaStavka.Rbr), 42);
            DodajFallbackKolonu("Šifra", nameof(RobnaStavka.SifRob), 65);
            DodajFallbackKolonu("Barkod", nameof(RobnaStavka.BarKod), 105);
            DodajFallbackKolonu("Naziv robe", nameof(RobnaStavka.NazivRobe), 260);
            DodajFallbackKolonu("JMJ", nameof(RobnaStavka.Jmj), 55);
            DodajFallbackKolonu("Količina", nameof(RobnaStavka.Kolicina), 75, "N3");
            DodajFallbackKolonu("FC", nameof(RobnaStavka.Fc), 82, "N4");
            DodajFallbackKolonu("ZT", nameof(RobnaStavka.ZavisniTrosak), 75, "N4");
            DodajFallbackKolonu("NC", nameof(RobnaStavka.Nc), 82, "N4");
            DodajFallbackKolonu("RUC %", nameof(RobnaStavka.Ruc), 68, "N2");
            DodajFallbackKolonu("Cijena", nameof(RobnaStavka.Cijena), 82, "N4");
            DodajFallbackKolonu("Rabat %", nameof(RobnaStavka.Rabat), 68, "N2");
            DodajFallbackKolonu("Vrijednost", nameof(RobnaStavka.Vrijednost), 90, "N2");
        }

        /// <summary>
        /// Fixed layout for types 51 and 54, where source NC and source price sit beside the
        /// destination price, RUC and value. It applies editability itself, so it is also safe to
        /// call on its own.
        /// </summary>
        private void KreirajGridPrenos()
        {
            grid.Columns.Clear();
            DodajKolonuPrenosa("#", nameof(RobnaStavka.Rbr), 42);
            DodajKolonuPrenosa("Šifra", nameof(RobnaStavka.SifRob), 72);
            DodajKolonuPrenosa("EAN kod", nameof(RobnaStavka.BarKod), 105);
            DodajKolonuPrenosa("Naziv robe", nameof(RobnaStavka.NazivRobe), 260);
            DodajKolonuPrenosa("Količina", nameof(RobnaStavka.Kolicina), 82, "N3");
            DodajKolonuPrenosa("JMJ", nameof(RobnaStavka.Jmj), 58);
            DodajKolonuPrenosa("NC izvora", nameof(RobnaStavka.Nc), 88, "N4");
            DodajKolonuPrenosa("Cijena izvora", nameof(RobnaStavka.DuzCijena), 100, "N4");
            DodajKolonuPrenosa("Cijena odredišta", nameof(RobnaStavka.Cijena), 112, "N4");
            DodajKolonuPrenosa("RUC odredišta %", nameof(RobnaStavka.Ruc), 100, "N2");
            DodajKolonuPrenosa("PDV %", nameof(RobnaStavka.PdvProc), 65, "N2");
            DodajKolonuPrenosa("Vrijednost odredišta", nameof(RobnaStavka.Vrijednost), 120, "N2");
            PrimijeniGridEditabilnost();
        }

        /// <summary>
        /// Fixed invoice layout for types above 100, including discount and the after-discount
        /// base, VAT and total. Unlike the transfer layout it does not apply editability, so each
        /// caller does that afterwards.
        /// </summary>
        private void KreirajGridRacun()
        {
            grid.Columns.Clear();
            DodajKolonuRacuna("#", nameof(RobnaStavka.Rbr), 42);
            DodajKolonuRacuna("Šifra", nameof(RobnaStavka.SifRob), 72);
            DodajKolonuRacuna("EAN kod", nameof(RobnaStavka.BarKod), 105);
            DodajKolonuRacuna("Naziv robe", nameof(RobnaStavka.NazivRobe), 275);
            DodajKolonuRacuna("Količina", nameof(RobnaStavka.Kolicina), 82, "N3");
            DodajKolonuRacuna("JMJ", nameof(RobnaStavka.Jmj), 58);
            DodajKolonuRacuna("Cijena", nameof(RobnaStavka.Cijena), 90, "N4");
            DodajKolonuRacuna("Rabat %", nameof(RobnaStavka.Rabat), 72, "N2");
            DodajKolonuRacuna("Rabat KM", nameof(RobnaStavka.RabatIznos), 88, "N2");
            DodajKolonuRacuna("Cijena poslije rabata", nameof(RobnaStavka.CijenaNakonRabata), 125, "N4");
            DodajKolonuRacuna("PDV %", nameof(RobnaStavka.PdvProc), 65, "N2");
            DodajKolonuRacuna("Osnovica", nameof(RobnaStavka.OsnovicaNakonRabata), 92, "N2");
            DodajKolonuRacuna("PDV", nameof(RobnaStavka.PdvIznosNakonRabata), 82, "N2");
            DodajKolonuRacuna("Ukupno", nameof(RobnaStavka.VrijednostNakonRabata), 100, "N2");
        }

        /// <summary>
        /// Hides columns by bound property. Types 1 and 21 show only the listed whitelist, so a
        /// column with no `SortMemberPath` is hidden. Every other type shows everything except FC,
        /// ZT, RUC and discount %.
        /// </summary>
        private void PrimijeniVidljivostGridKolona()
        {
            foreach (var col in grid.Columns)
            {
                string? p = col.SortMemberPath;
                bool vidljivo = (_dok.TipDok == 1 || _dok.TipDok == 21)
                    ? (p == nameof(RobnaStavka.Rbr) || p == nameof(RobnaStavka.Jmj) || p == nameof(RobnaStavka.Ruc)
                       || p == nameof(RobnaStavka.SifRob) || p == nameof(RobnaStavka.BarKod) || p == nameof(RobnaStavka.Cijena)
                       || p == nameof(RobnaStavka.NazivRobe) || p == nameof(RobnaStavka.Kolicina) || p == nameof(RobnaStavka.PdvIznos) || p == nameof(RobnaStavka.Fc) || p == nameof(RobnaStavka.Nc) || p == nameof(RobnaStavka.FakturnaVrijednost) || p == nameof(RobnaStavka.ZavisniTrosak) || p == nameof(RobnaStavka.PdvProc) || p == nameof(RobnaStavka.Vrijednost))
                    : !(p == nameof(RobnaStavka.Fc) || p == nameof(RobnaStavka.ZavisniTrosak)
                        || p == nameof(RobnaStavka.Ruc) || p == nameof(RobnaStavka.Rabat));
                col.Visibility = vidljivo ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reflection check; a property that does not exist on `RobnaStavka` counts as not writable
        /// and gets a one-way binding.
        /// </summary>
        private static bool JeModelPoljeUpisivo(string property)
        {
            var pi = typeof(RobnaStavka).GetProperty(property);
            return pi?.CanWrite == true;
        }

        /// <summary>
        /// Decides cell editability per column. Nothing is editable while grid mode is off, the
        /// document is posted, or the period is locked. Otherwise the code, barcode, name and
        /// quantity are always editable, and the other fields follow the type. Types 1 and 21 are
        /// checked first, then above 100, then 51/54; every remaining type allows only NC and
        /// price.
        /// </summary>
        private bool JeGridPoljeIzmjenjivo(string property)
        {
            if (!_gridUnosAktivan || _dok.Knjizeno || _periodZakljucan)
                return false;
            if (property == nameof(RobnaStavka.SifRob) || property == nameof(RobnaStavka.BarKod)
                || property == nameof(RobnaStavka.NazivRobe) || property == nameof(RobnaStavka.Kolicina))
                return true;
            if (_dok.TipDok == 1 || _dok.TipDok == 21)
                return property == nameof(RobnaStavka.Fc)
                    || property == nameof(RobnaStavka.ZavisniTrosak)
                    || property == nameof(RobnaStavka.Nc)
                    || property == nameof(RobnaStavka.Ruc)
                    || property == nameof(RobnaStavka.Cijena)
                    || property == nameof(RobnaStavka.DuzCijena);
            if (_dok.TipDok > 100)
                return property == nameof(RobnaStavka.Cijena)
                    || property == nameof(RobnaStavka.Rabat);
            if (_dok.TipDok == 51 || _dok.TipDok == 54)
                return property == nameof(RobnaStavka.Cijena)
                    || property == nameof(RobnaStavka.Ruc);
            return property == nameof(RobnaStavka.Nc)
                || property == nameof(RobnaStavka.Cijena);
        }

        /// <summary>
        /// Sets the grid-level read-only flag and each column's flag. Columns with no
        /// `SortMemberPath` are always read-only, so `JeGridPoljeIzmjenjivo` gets a name in every
        /// call.
        /// </summary>
        private void PrimijeniGridEditabilnost()
        {
            grid.IsReadOnly = !_gridUnosAktivan || _dok.Knjizeno || _periodZakljucan;
            foreach (var col in grid.Columns)
            {
                string? property = col.SortMemberPath;
                col.IsReadOnly = string.IsNullOrWhiteSpace(property)
                    || !JeGridPoljeIzmjenjivo(property);
            }
        }

        /// <summary>
        /// Switches between classic and grid entry. The flag is set first because
        /// `PrimijeniGridEditabilnost` reads it. Going to classic mode keeps the columns and only
        /// makes them read-only. Going to grid mode rebuilds the type-specific layout, or reapplies
        /// visibility for other types.
        /// </summary>
        private void PostaviNacinUnosa(bool gridMode)
        {
            _gridUnosAktivan = gridMode;
            cardUnosStavke.Visibility = gridMode ? Visibility.Collapsed : Visibility.Visible;
            btnGridDodajRed.Visibility = gridMode ? Visibility.Visible : Visibility.Collapsed;
            btnGridPromijeniArtikal.Visibility = gridMode ? Visibility.Visible : Visibility.Collapsed;
            btnNovaStavka.Visibility = gridMode ? Visibility.Collapsed : Visibility.Visible;
            btnModKlasicni.Style = (Style)FindResource(gridMode ? "BtnGhost" : "BtnPrimary");
            btnModGrid.Style = (Style)FindResource(gridMode ? "BtnPrimary" : "BtnGhost");
            if (gridMode && _dok.TipDok > 100)
                KreirajGridRacun();
            else if (gridMode && (_dok.TipDok == 51 || _dok.TipDok == 54))
                KreirajGridPrenos();
            else if (gridMode)
                PrimijeniVidljivostGridKolona();
            PrimijeniGridEditabilnost();
            txtStatus.Text = gridMode
                ? "GRID unos — traži po šifri, barkodu ili nazivu; ↓/↑ bira, Enter potvrđuje, F2 puni šifarnik."
                : "Klasični unos uključen — postojeći način rada nije mijenjan.";
        }

        private void KlasicniUnos_Click(object sender, RoutedEventArgs e) => PostaviNacinUnosa(false);
        private void GridUnos_Click(object sender, RoutedEventArgs e) => PostaviNacinUnosa(true);

        /// <summary>
        /// Opens the goods search modally, owned by this window, and returns the chosen item only
        /// when the dialog reports success; cancelling gives null.
        /// </summary>
        private async Task<Roba?> IzaberiRobuZaGridAsync()
        {
            var dlg = new DlgTraziRobu(_repo, _dok.TipObj, _dok.SifObj, _proizvodZaDokument) { Owner = this };
            return dlg.ShowDialog() == true ? dlg.OdabranaRoba : null;
        }

        /// <summary>
        /// Builds a new row from a catalogue item with quantity 1 and no discount. `Rbr` is count +
        /// 1, which assumes the row is not yet in `Stavke`. ZT is NC minus FC (FC 10, NC 12 gives
        /// ZT 2), except for 51/54 where it is 0. The source price starts equal to the catalogue
        /// price.
        /// </summary>
        private RobnaStavka GridStavkaIzRobe(Roba r)
        {
            var s = new RobnaStavka
            {
                Rbr = _dok.Stavke.Count + 1,
                SifRob = r.SifRob,
                BarKod = r.BarKod,
                NazivRobe = r.Naziv,
                Jmj = r.Jmj,
                Kolicina = 1,
                Fc = r.Fc,
                Nc = r.Nc,
                ZavisniTrosak = _dok.TipDok == 51 || _dok.TipDok == 54 ? 0 : r.Nc - r.Fc,
                Cijena = r.Cijena,
                DuzCijena = r.Cijena,
                Rabat = 0,
                PdvProc = r.PdvProc
            };
            // The row is recalculated as if the price had been edited, so its derived values match
            // the copied prices before the row is shown.
            PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
            // For 51/54 the destination price is loaded without waiting. The lookup catches its
            // own exceptions, so discarding the task loses no error.
            if (_dok.TipDok == 51 || _dok.TipDok == 54)
                _ = PrimijeniCijenuOdredistaGridAsync(s, r);
            return s;
        }

        /// <summary>
        /// Replaces a transfer row's price with the destination's price. Only types 51 and 54 with
        /// a `Komitent` of `Tip` "M" or "V" qualify. A stored destination price above 0.000001
        /// wins. Failing that, a minimum margin gives NC × (1 + margin/100), and VAT is added on
        /// top only for "M" with a positive rate: NC 10 and margin 20 give 12, and with 17 % VAT
        /// 14.04. With neither, the catalogue price stays.
        /// </summary>
        private async Task PrimijeniCijenuOdredistaGridAsync(RobnaStavka s, Roba r)
        {
            try
            {
                if (_dok.TipDok != 51 && _dok.TipDok != 54)
                    return;

                if (!(cmbKomitent.SelectedItem is Komitent k) || (k.Tip != "M" && k.Tip != "V"))
                    return;

                var info = await _repo.DajCijenuOdredistaAsync(k.Tip, k.Sifra, r.SifRob, r.Asortiman);

                // Ako je korisnik odmah promijenio stavku ili drugi artikal, ne diraj noviju stavku.
                if (!_dok.Stavke.Contains(s) || s.SifRob != r.SifRob)
                    return;

                double cijena = r.Cijena;

                if (info.Postoji && info.Cijena > 0.000001)
                {
                    cijena = info.Cijena;
                }
                else if (info.ImaMinMarzu)
                {
                    double bezPdv = s.Nc * (1.0 + info.MinMarza / 100.0);
                    cijena = (k.Tip == "M" && s.PdvProc > 0)
                        ? bezPdv * (1.0 + s.PdvProc / 100.0)
                        : bezPdv;
                }

                s.Cijena = cijena;
                PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
                _snimljen = false;
                // The price change is pushed through `Recalc(true)` and the document is marked
                // unsaved, because this runs after the row was already added.
                Recalc(true);
            }
            catch (Exception ex)
            {
                // Errors only reach the status bar, because callers start this without awaiting
                // it.
                txtStatus.Text = "Cijena odredišta nije učitana: " + ex.Message;
            }
        }

        /// <summary>
        /// Adds an empty grid row (quantity 1) and opens its code cell for typing, or its barcode
        /// cell when no code column exists. Rows cannot be added to a posted document, and the
        /// period check runs before anything changes. Being `async void`, it catches every
        /// exception and shows it in a message box.
        /// </summary>
        private async void GridDodajRed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_dok.Knjizeno) throw new InvalidOperationException("Knjižen dokument se ne može mijenjati.");
                await ProvjeriPeriodAsync("unos stavke dokumenta");

                var s = new RobnaStavka { Rbr = _dok.Stavke.Count + 1, Kolicina = 1 };
                _dok.Stavke.Add(s);
                RenumerisiGridStavke();
                _snimljen = false;

                // The row is selected and scrolled into view, and layout is forced, so its cells
                // exist before the current cell is set.
                grid.SelectedItem = s;
                grid.ScrollIntoView(s);
                grid.UpdateLayout();

                var col = grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.SifRob))
                       ?? grid.Columns.FirstOrDefault(c => c.SortMemberPath == nameof(RobnaStavka.BarKod));
                if (col != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(s, col);
                    grid.Focus();
                    // Editing is started through the dispatcher at input priority, so it runs
                    // after the focus change above has been handled.
                    Dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()),
                        System.Windows.Threading.DispatcherPriority.Input);
                }
                txtStatus.Text = "GRID: upiši šifru ili barkod pa Enter. F2 otvara šifarnik robe.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Grid unos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the article on the selected row with one picked from the goods search.
        /// Confirmation is asked only when the row already holds a different, non-zero code.
        /// Quantity and `Rbr` are kept, while the prices, VAT rate and ZT are taken from the
        /// catalogue and the discount is reset to 0.
        /// </summary>
        private async void GridPromijeniArtikal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (grid.SelectedItem is not RobnaStavka s)
                    throw new InvalidOperationException("Označi red koji želiš promijeniti.");
                if (_dok.Knjizeno)
                    throw new InvalidOperationException("Knjižen dokument se ne može mijenjati.");
                await ProvjeriPeriodAsync("izmjenu stavke dokumenta");

                var r = await IzaberiRobuZaGridAsync();
                if (r == null) return;
                if (s.SifRob != 0 && s.SifRob != r.SifRob &&
                    MessageBox.Show($"Promijeniti artikal {s.SifRob} — {s.NazivRobe} u {r.SifRob} — {r.Naziv}?\n\nCijene reda će biti preuzete iz šifarnika.",
                        "Grid unos", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // `GridStavkaIzRobe` serves only as a template here. For 51/54 the lookup it
                // starts for this temporary row stops at its `Contains` check, so the lookup
                // started at the end on `s` is the one that takes effect.
                var nova = GridStavkaIzRobe(r);
                s.SifRob = nova.SifRob;
                s.BarKod = nova.BarKod;
                s.NazivRobe = nova.NazivRobe;
                s.Jmj = nova.Jmj;
                s.Fc = nova.Fc;
                s.Nc = nova.Nc;
                s.ZavisniTrosak = nova.ZavisniTrosak;
                s.Cijena = nova.Cijena;
                s.DuzCijena = nova.DuzCijena;
                s.Rabat = 0;
                s.PdvProc = nova.PdvProc;
                PreracunajGridStavku(s, nameof(RobnaStavka.Cijena));
                _snimljen = false;
                // The grid is refreshed by hand so that all the copied values are displayed.
                grid.Items.Refresh();
                Recalc(true);
                if (_dok.TipDok == 51 || _dok.TipDok == 54)
                    _ = PrimijeniCijenuOdredistaGridAsync(s, r);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Grid unos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
