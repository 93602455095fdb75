/*
 * Lays out the document-entry window for the document type in _dok.TipDok: which entry panels and
 * buttons show, where focus goes when a box is finished, and how the item grid's columns are built
 * and locked. Grid columns come first from stored settings fetched by grid id and mapped to
 * RobnaStavka property names. Hard-coded layouts are used when nothing is stored, nothing maps, or
 * loading throws. Type-specific layouts or column visibility are then applied, and
 * PrimijeniGridEditabilnost runs last so read-only state follows _gridUnosAktivan, _dok.Knjizeno
 * and _periodZakljucan. Focus navigation reads the panel visibility that PodesiPoljaPoDokumentu
 * sets, so the panels must be set up for the current document first.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FinansWpf.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace FinansWpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Moves focus to the next entry box that applies, and commits the line through Dodaj_Click
    /// when no further box is shown. For example, for type 101 the chain is Kolicina, Cijena,
    /// Rabat, KrajnjaCijena, IzlazniUkupnoRed, then add, because PodesiPoljaPoDokumentu shows all
    /// four of those panels for 101. A box not handled below causes no action.
    /// </summary>
    private void IdiNaSljedecePoljeUnosa(TextBox trenutno)
    {
        // Selecting all the text means typing replaces the old value instead of appending to it.
        void Idi(TextBox sljedece)
        {
            sljedece.Focus();
            sljedece.SelectAll();
        }

        if (trenutno == txtKolicina)
        {
            // Types 1 and 21 go to the invoice price, and the listed output types go straight to
            // the sale price. Other types check panel visibility so that focus never lands in a
            // collapsed box.
            if (_dok.TipDok is 1 or 21) Idi(txtFc);
            else if (_dok.TipDok is 101 or 102 or 103 or 110 or 111 or 122) Idi(txtCijena);
            else if (pnlNc.Visibility == Visibility.Visible) Idi(txtNc);
            else if (pnlCijena.Visibility == Visibility.Visible) Idi(txtCijena);
            else Dodaj_Click(this, new RoutedEventArgs());
            return;
        }

        if (trenutno == txtFc)
        {
            // Only an input calculation with the supplier discount panel shown stops at the
            // discount. Otherwise entry skips to the dependent cost.
            if (JeUlaznaKalkulacija() && pnlUlazniRabat.Visibility == Visibility.Visible) Idi(txtUlazniRabat);
            else Idi(txtZt);
            return;
        }

        if (trenutno == txtUlazniRabat)
        {
            if (pnlFakturnoRed.Visibility == Visibility.Visible) Idi(txtFakturnoRed);
            else Idi(txtZt);
            return;
        }

        if (trenutno == txtFakturnoRed)
        {
            Idi(txtZt);
            return;
        }

        if (trenutno == txtZt)
        {
            // Dependent cost always continues to NC, with no visibility check here.
            Idi(txtNc);
            return;
        }

        if (trenutno == txtNc)
        {
            if (pnlRuc.Visibility == Visibility.Visible) Idi(txtRuc);
            else if (pnlCijena.Visibility == Visibility.Visible) Idi(txtCijena);
            else Dodaj_Click(this, new RoutedEventArgs());
            return;
        }

        if (trenutno == txtRuc)
        {
            // With a dual sale price, the wholesale price without VAT is entered before the final
            // sale price.
            if (JeDvojnaProdajnaCijena())
                Idi(txtVpCijenaBezPdv);
            else
                Idi(txtCijena);
            return;
        }

        if (trenutno == txtVpCijenaBezPdv)
        {
            Idi(txtCijena);
            return;
        }

        if (trenutno == txtCijena)
        {
            if (pnlRabat.Visibility == Visibility.Visible) Idi(txtRabat);
            else if (pnlKrajnjaCijena.Visibility == Visibility.Visible) Idi(txtKrajnjaCijena);
            else Dodaj_Click(this, new RoutedEventArgs());
            return;
        }

        if (trenutno == txtRabat)
        {
            if (pnlKrajnjaCijena.Visibility == Visibility.Visible) Idi(txtKrajnjaCijena);
            else Dodaj_Click(this, new RoutedEventArgs());
            return;
        }

        if (trenutno == txtKrajnjaCijena)
        {
            if (pnlIzlazniUkupnoRed.Visibility == Visibility.Visible) Idi(txtIzlazniUkupnoRed);
            else Dodaj_Click(this, new RoutedEventArgs());
            return;
        }

        // Both closing boxes commit the line. txtDuzCijena is never a target of Idi in this
        // method, so focus only reaches it when the user moves there.
        if (trenutno == txtIzlazniUkupnoRed || trenutno == txtDuzCijena)
        {
            Dodaj_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Every panel in the list is collapsed first and the ones needed are then shown again. Because
    /// of this, calling the method after the document type changes leaves no panels from the
    /// previous type visible.
    /// </summary>
    private void PodesiPoljaPoDokumentu()
    {
        void V(FrameworkElement el, bool val)
        {
            el.Visibility = val ? Visibility.Visible : Visibility.Collapsed;
        }

        if (JeUlaznaKalkulacija())
        {
            chkPdv.Content = "PDV dobavljača";
            // This assumes the first child of pnlFc is its caption. If it is not a TextBlock, the
            // cast gives null and the rename is skipped.
            var fcLabel = pnlFc.Children[0] as TextBlock;
            if (fcLabel != null) fcLabel.Text = "Fakt. cijena bez PDV-a";
        }

        var polja = new FrameworkElement[]
        {
            pnlKolicina, pnlFc, pnlZt, pnlNc, pnlRuc, pnlCijena, pnlRabat,
            pnlDuzCijena, pnlKrajnjaCijena,
            pnlBarkod, pnlInfo, pnlUlazniRabat, pnlFakturnoRed, txtUlazniPomocniOpis,
            pnlIzlazniUkupnoRed, txtIzlazniPomocniOpis
        };

        foreach (var p in polja) V(p, false);

        // For transfer types 51 and 54 this box shows the source price and cannot be edited.
        lblDuzCijena.Text = _dok.TipDok is 51 or 54 ? "Cijena izvora" : "Dužena cijena";
        txtDuzCijena.IsReadOnly = _dok.TipDok is 51 or 54;
        pnlVpCijenaBezPdv.Visibility = JeDvojnaProdajnaCijena() ? Visibility.Visible : Visibility.Collapsed;
        // With a dual price, the sale-price container moves to column 1 with a span of 1.
        // Otherwise it starts at column 0 and spans 2. Its parent must be a UIElement.
        Grid.SetColumn(txtCijena.Parent as UIElement, JeDvojnaProdajnaCijena() ? 1 : 0);
        Grid.SetColumnSpan(txtCijena.Parent as UIElement, JeDvojnaProdajnaCijena() ? 1 : 2);
        lblProdajnaCijena.Text = JeDvojnaProdajnaCijena() ? "Prodajna sa PDV-om" : "Prodajna cijena";
        RefreshVpNetPrice();

        V(pnlKolicina, true);
        V(pnlBarkod, true);
        V(pnlInfo, true);

        // The take-over button exists only for types 1, 5 and 101. Convert-to-invoice appears only
        // for 102 and is enabled only once BrDok is positive.
        btnPreuzmiPredracun.Visibility = _dok.TipDok is 1 or 5 or 101 ? Visibility.Visible : Visibility.Collapsed;
        btnPretvoriURacun.Visibility = _dok.TipDok == 102 ? Visibility.Visible : Visibility.Collapsed;
        btnPretvoriURacun.IsEnabled = _dok.TipDok == 102 && _dok.BrDok > 0;
        if (_dok.TipDok == 5)
        {
            btnPreuzmiPredracun.Content = "🏭 Proizvodnja";
            btnPreuzmiPredracun.ToolTip = "Preuzmi gotove proizvode iz dokumenta proizvodnje";
        }
        else if (_dok.TipDok == 1)
        {
            // Object type "M" selects the KCM caption, and any other object type selects KCV.
            btnPreuzmiPredracun.Content = _dok.TipObj == "M" ? "📋 Priprema KCM" : "📋 Priprema KCV";
            btnPreuzmiPredracun.ToolTip = "Preuzmi stavke iz pripreme kalkulacije TIP 21";
        }
        // For type 101 the take-over button needs a Komitent selected in cmbKomitent. Types 1 and
        // 5 are always enabled.
        btnPreuzmiPredracun.IsEnabled = _dok.TipDok is 1 or 5 || (_dok.TipDok == 101 && cmbKomitent.SelectedItem is Komitent);
        // The note panel shows for every type from 100 upward.
        pnlNapomena.Visibility = _dok.TipDok >= 100 ? Visibility.Visible : Visibility.Collapsed;
        if (_dok.TipDok is 101 or 103)
        {
            lblDatumDokumenta.Text = "Datum računa";
            lblBrFak.Text = "Poziv / narudžba / ugovor";
            lblBrDop.Text = "Broj otpremnice / veza";
            lblFakDat.Text = "Datum poziva / narudžbe";
            lblDopDat.Text = "Datum isporuke";
        }
        else
        {
            lblDatumDokumenta.Text = "Datum dokumenta";
            lblBrFak.Text = "Broj fakture / dokumenta";
            lblBrDop.Text = "Poziv na broj";
            lblFakDat.Text = "Datum fakture";
            lblDopDat.Text = "Datum isporuke";
        }

        // Each case shows the extra panels for its type. Type 132 adds nothing beyond quantity,
        // barcode and info. Unlisted types below 50 get NC only, so type 2 shows NC while type 60
        // shows nothing extra.
        switch (_dok.TipDok)
        {
            case 1:
            case 21:
                V(pnlFc, true);
                V(pnlZt, true);
                V(pnlNc, true);
                V(pnlRuc, true);
                V(pnlCijena, true);
                V(pnlDuzCijena, true);
                V(pnlUlazniRabat, true);
                V(pnlFakturnoRed, true);
                V(txtUlazniPomocniOpis, false);
                break;

            case 0:
            case 4:
                V(pnlNc, true);
                V(pnlCijena, true);
                V(pnlDuzCijena, true);
                break;

            case 3:
                V(pnlCijena, true);
                break;

            case 101:
            case 103:
                V(pnlCijena, true);
                V(pnlRabat, true);
                V(pnlKrajnjaCijena, true);
                V(pnlIzlazniUkupnoRed, true);
                V(txtIzlazniPomocniOpis, false);
                break;

            case 102:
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

            default:
                if (_dok.TipDok < 50)
                    V(pnlNc, true);
                break;
        }

        // Unit and VAT boxes are kept out of the Tab order. The barcode box is a tab stop only
        // while its panel is visible.
        txtJmj.IsTabStop = false;
        txtPdvProc.IsTabStop = false;
        txtBarKod.IsTabStop = pnlBarkod.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Builds the item grid columns. Type 105 uses "FAKMP" and type 1 uses "URUMP". Each stored
    /// setting becomes a text column bound to the mapped property, and settings that do not map are
    /// skipped. Any exception falls back to hard-coded columns and puts the message in txtStatus.
    /// </summary>
    private async Task UcitajGridSettingsAsync()
    {
        // WPF MainWindow koristi grid_id="URUMP" za ulaz i grid_id="FAKMP" za izlaz.
        string gridId = _dok.TipDok > 100 ? "FAKMP" : "URUMP";

        try
        {
            var settings = await _gridRepo.DajAsync(gridId, "sa");
            if (settings.Count == 0)
            {
                // With no stored settings, the fallback columns are built. For types above 100 and
                // for 51 or 54, they are then replaced by the invoice or transfer layout, since
                // those builders clear the grid. Other types only hide columns.
                KreirajFallbackGrid();
                if (_dok.TipDok > 100)
                    KreirajGridRacun();
                else if (_dok.TipDok == 51 || _dok.TipDok == 54)
                    KreirajGridPrenos();
                else
                    PrimijeniVidljivostGridKolona();
                PrimijeniGridEditabilnost();
                txtStatus.Text = $"Grid {gridId}: nema postavki u Settings bazi - korišten rezervni raspored.";
                return;
            }

            // Clearing first ensures that columns from a previous document are not kept alongside
            // the new ones.
            grid.Columns.Clear();
            foreach (var setting in settings)
            {
                string? property = MapirajGridPolje(setting.DbName, setting.Name);
                if (property == null) continue;

                var binding = VeziGridPolje(property);
                string format = WpfFormat(setting.Format);
                if (!string.IsNullOrEmpty(format)) binding.StringFormat = format;

                // The header falls back to DbName when Name is blank. Width has a floor of 35, so
                // a stored Size of 20 gives 35 and 120 stays 120. Editability is set per column
                // from the current document state.
                var column = new DataGridTextColumn
                {
                    Header = string.IsNullOrWhiteSpace(setting.Name) ? setting.DbName : setting.Name,
                    Binding = binding,
                    SortMemberPath = property,
                    IsReadOnly = !JeGridPoljeIzmjenjivo(property),
                    Width = new DataGridLength(Math.Max(35, setting.Size))
                };

                // Alignment code 1 centres, code 2 right-aligns, and any other value left-aligns.
                var align = setting.Alignment switch
                {
                    1 => TextAlignment.Center,
                    2 => TextAlignment.Right,
                    _ => TextAlignment.Left
                };

                var elementStyle = new Style(typeof(TextBlock));
                elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, align));
                elementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                column.ElementStyle = elementStyle;

                grid.Columns.Add(column);
            }

            // If no stored setting mapped, the fallback layout is used. Types above 100 and 51 or
            // 54 then discard the stored columns entirely, because KreirajGridRacun and
            // KreirajGridPrenos clear the grid. Stored layouts therefore survive only for the
            // remaining types.
            if (grid.Columns.Count == 0) KreirajFallbackGrid();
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
            // The fallback path mirrors the empty-settings branch, so the grid always ends up with
            // columns and editability applied.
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
    /// Picks DbName, or Name when DbName is blank, then trims and upper-cases it before matching.
    /// For example, " naziv " becomes "NAZIV" and maps to "NazivRobe". "TAR" and unknown keys
    /// return null, which makes the caller skip that setting.
    /// </summary>
    private static string? MapirajGridPolje(string dbName, string name)
    {
        string key = (string.IsNullOrWhiteSpace(dbName) ? name : dbName)
            .Trim().ToUpperInvariant();

        return key switch
        {
            "RBR" => "Rbr",
            "SIFROB" => "SifRob",
            "BARKOD" => "BarKod",
            "NAZIV" or "NAZIVROBE" => "NazivRobe",
            "JMJ" => "Jmj",
            "KOLICINA" => "Kolicina",
            "FC" => "Fc",
            "ZT" => "ZavisniTrosak",
            "NC" => "Nc",
            "RUC" => "Ruc",
            "CIJENA" => "Cijena",
            "DUZCIJENA" => "DuzCijena",
            "RABAT" => "Rabat",
            "ULRABAT" or "ULAZNIRABAT" => "UlazniRabat",
            "FV" => "FakturnaVrijednost",
            "NV" => "NabavnaVrijednost",
            "IZNOS" or "VRIJEDNOST" => "Vrijednost",
            "PPP" => "PdvProc",
            "POREZ" => "PdvIznos",
            "RABATIZNOS" => "RabatIznos",
            "CIJENARABAT" or "KRAJNJACIJENA" => "CijenaNakonRabata",
            "OSNOVICA" => "OsnovicaNakonRabata",
            "PDVNARABAT" => "PdvIznosNakonRabata",
            "UKUPNORABAT" => "VrijednostNakonRabata",
            "TAR" => null,
            _ => null
        };
    }

    /// <summary>
    /// Turns a stored printf-style format into a .NET numeric format by searching for the decimal
    /// part. For example, "%.2f" and "%10.2f" give "N2", and "%.4f" gives "N4". Blank, "%s", and
    /// unlisted precisions such as "%.5f" give "", which means the caller sets no StringFormat.
    /// </summary>
    private static string WpfFormat(string? format)
    {
        string f = (format ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(f) || f == "%s") return "";
        if (f.Contains(".10")) return "N10";
        if (f.Contains(".8")) return "N8";
        if (f.Contains(".7")) return "N7";
        if (f.Contains(".6")) return "N6";
        if (f.Contains(".4")) return "N4";
        if (f.Contains(".3")) return "N3";
        if (f.Contains(".2")) return "N2";
        return "";
    }

    /// <summary>
    /// Mode is TwoWay only when RobnaStavka has a settable property of that name, and OneWay
    /// otherwise. Edits reach the item when the cell loses focus.
    /// </summary>
    private static Binding VeziGridPolje(string property)
    {
        var binding = new Binding(property)
        {
            // Read-only kolone NE smiju koristiti TwoWay.
            Mode = JeModelPoljeUpisivo(property)
                ? BindingMode.TwoWay
                : BindingMode.OneWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
        };

        // Properties of type double get the shared decimal input converter. An unknown name yields
        // null here and gets no converter.
        var prop = typeof(RobnaStavka).GetProperty(property);
        if (prop?.PropertyType == typeof(double))
            binding.Converter = talriNix.Shared.Numbers.DecimalInputConverter.Instance;

        return binding;
    }

    /// <summary>
    /// Fixed column set used when stored settings are missing or fail to load. The arguments are
    /// header, bound property, width and numeric format, with null for text columns.
    /// </summary>
    private void KreirajFallbackGrid()
    {
        grid.Columns.Clear();

        DodajGridKolonu("#", "Rbr", 42, null);
        DodajGridKolonu("Šifra", "SifRob", 65, null);
        DodajGridKolonu("Barkod", "BarKod", 105, null);
        DodajGridKolonu("Naziv robe", "NazivRobe", 260, null);
        DodajGridKolonu("JMJ", "Jmj", 55, null);
        DodajGridKolonu("Količina", "Kolicina", 75, "N3");
        DodajGridKolonu("FC", "Fc", 82, "N4");
        DodajGridKolonu("Rabat dob. %", "UlazniRabat", 88, "N2");
        DodajGridKolonu("Fakturno ukupno", "FakturnaVrijednost", 105, "N2");
        DodajGridKolonu("ZT", "ZavisniTrosak", 75, "N4");
        DodajGridKolonu("NC", "Nc", 82, "N4");
        DodajGridKolonu("RUC %", "Ruc", 68, "N2");
        DodajGridKolonu("Cijena", "Cijena", 82, "N4");
        DodajGridKolonu("Rabat %", "Rabat", 68, "N2");
        DodajGridKolonu("Vrijednost", "Vrijednost", 90, "N2");
    }

    /// <summary>
    /// Transfer layout for types 51 and 54. Type 51 with object type "V" gets the full
    /// wholesale-to-retail breakdown, and every other case gets source and destination price
    /// columns. Editability is applied before each return.
    /// </summary>
    private void KreirajGridPrenos()
    {
        grid.Columns.Clear();
        DodajGridKolonu("#", "Rbr", 42, null);
        DodajGridKolonu("Šifra", "SifRob", 72, null);
        DodajGridKolonu("EAN kod", "BarKod", 105, null);
        DodajGridKolonu("Naziv robe", "NazivRobe", 260, null);
        DodajGridKolonu("Količina", "Kolicina", 82, "N3");
        DodajGridKolonu("JMJ", "Jmj", 58, null);

        if (_dok.TipDok == 51 && _dok.TipObj == "V")
        {
            DodajGridKolonu("NC", "Nc", 85, "N4");
            DodajGridKolonu("VP cijena bez PDV", "VpCijenaBezPdv", 90, "N4");
            DodajGridKolonu("VP vrijednost bez PDV", "VpVrijednost", 135, "N2");
            DodajGridKolonu("Zavisni trošak KM", "ZavisniTrosakVrijednost", 115, "N2");
            DodajGridKolonu("MP dodatni RUC %", "MpDodatniRucProc", 115, "N2");
            DodajGridKolonu("MP dodatni RUC vrijednost", "MpDodatniRucVrijednost", 150, "N2");
            DodajGridKolonu("MP vrijednost bez PDV", "MpVrijednostBezPdv", 135, "N2");
            DodajGridKolonu("Iznos PDV", "PdvIznos", 100, "N2");
            DodajGridKolonu("VP RUC KM/JM", "VpRuc", 95, "N4");
            DodajGridKolonu("MP dodatni RUC KM/JM", "MpDodatniRuc", 135, "N4");
            DodajGridKolonu("MPC bez PDV", "CijenaBezPdv", 100, "N4");
            DodajGridKolonu("PDV %", "PdvProc", 65, "N2");
            DodajGridKolonu("MPC sa PDV", "Cijena", 100, "N4");
            DodajGridKolonu("Ukupni RUC KM/JM", "UkupniRuc", 120, "N4");
            DodajGridKolonu("RUC % prema NC", "Ruc", 105, "N2");
            DodajGridKolonu("Vrijednost", "Vrijednost", 105, "N2");
            PrimijeniGridEditabilnost();
            return;
        }

        DodajGridKolonu("NC izvora", "Nc", 88, "N4");
        DodajGridKolonu("Cijena izvora", "DuzCijena", 100, "N4");
        DodajGridKolonu("Cijena odredišta", "Cijena", 112, "N4");
        DodajGridKolonu("RUC odredišta %", "Ruc", 100, "N2");
        DodajGridKolonu("PDV %", "PdvProc", 65, "N2");
        DodajGridKolonu("Vrijednost odredišta", "Vrijednost", 120, "N2");
        PrimijeniGridEditabilnost();
    }

    /// <summary>
    /// Invoice layout for types above 100. Decimal places come from PrintStyleSettings for retail
    /// ("M") or other object types and are clamped: quantity to 2–3 and price to 2–6. For example,
    /// a stored price precision of 8 gives "N6" and a quantity precision of 0 gives "N2".
    /// </summary>
    private void KreirajGridRacun()
    {
        grid.Columns.Clear();
        var ps = PrintStyleSettings.Load();
        bool mp = _dok.TipObj == "M";
        string qty = "N" + Math.Clamp(mp ? ps.MpKolicinaDecimale : ps.VpKolicinaDecimale, 2, 3);
        string pr = "N" + Math.Clamp(mp ? ps.MpCijenaDecimale : ps.VpCijenaDecimale, 2, 6);

        DodajGridKolonu("#", "Rbr", 42, null);
        DodajGridKolonu("Šifra", "SifRob", 72, null);
        DodajGridKolonu("EAN kod", "BarKod", 105, null);
        DodajGridKolonu("Naziv robe", "NazivRobe", 275, null);
        DodajGridKolonu("Količina", "Kolicina", 82, qty);
        DodajGridKolonu("JMJ", "Jmj", 58, null);
        // For object type "V", the price header reads as including VAT, and a separate
        // price-without-VAT column follows.
        DodajGridKolonu(_dok.TipObj == "V" ? "Cijena sa PDV" : "Cijena", "Cijena", 100, pr);
        if (_dok.TipObj == "V") DodajGridKolonu("Cijena bez PDV", "CijenaBezPdv", 105, pr);
        DodajGridKolonu("Rabat %", "Rabat", 72, "N2");
        DodajGridKolonu("Rabat KM", "RabatIznos", 88, "N2");
        DodajGridKolonu("Cijena poslije rabata", "CijenaNakonRabata", 125, pr);
        DodajGridKolonu("PDV %", "PdvProc", 65, "N2");
        DodajGridKolonu("Osnovica", "OsnovicaNakonRabata", 92, "N2");
        DodajGridKolonu("PDV", "PdvIznosNakonRabata", 82, "N2");
        DodajGridKolonu("Ukupno", "VrijednostNakonRabata", 100, "N2");
    }

    /// <summary>
    /// Visibility is decided by each column's SortMemberPath. Types 1 and 21 show only the
    /// whitelisted properties, so any other column, including one without a path, is hidden. All
    /// other types show everything except Fc, ZavisniTrosak, Ruc and Rabat.
    /// </summary>
    private void PrimijeniVidljivostGridKolona()
    {
        foreach (var col in grid.Columns)
        {
            string mp = col.SortMemberPath;
            bool vidi = _dok.TipDok is 1 or 21
                ? mp is "Rbr" or "Jmj" or "Ruc" or "SifRob" or "BarKod" or "Cijena" or "NazivRobe"
                       or "Kolicina" or "PdvIznos" or "Fc" or "Nc" or "UlazniRabat" or "FakturnaVrijednost"
                       or "ZavisniTrosak" or "PdvProc" or "Vrijednost"
                : mp is not "Fc" and not "ZavisniTrosak" and not "Ruc" and not "Rabat";
            col.Visibility = vidi ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// True only when RobnaStavka has a public property of that name with a setter. Unknown names
    /// give false.
    /// </summary>
    private static bool JeModelPoljeUpisivo(string property)
    {
        return typeof(RobnaStavka).GetProperty(property)?.CanWrite == true;
    }

    /// <summary>
    /// Nothing is editable while grid entry is off, the document is posted, or the period is
    /// locked. Otherwise quantity and the article lookup are always editable, and the rest depends
    /// on type. For example, type 110 with object type "V" also allows Cijena, Rabat,
    /// VrijednostNakonRabata and CijenaBezPdv.
    /// </summary>
    private bool JeGridPoljeIzmjenjivo(string property)
    {
        if (!_gridUnosAktivan || _dok.Knjizeno || _periodZakljucan) return false;
        if (property == "GridArtikalUpit" || property == "Kolicina") return true;

        if (_dok.TipDok is 1 or 21)
            return property is "Fc" or "UlazniRabat" or "FakturnaVrijednost" or "ZavisniTrosak" or "Ruc" or "Cijena";

        if (_dok.TipDok > 100)
            return property is "Cijena" or "Rabat" or "VrijednostNakonRabata"
                   || (_dok.TipObj == "V" && property == "CijenaBezPdv");

        if (_dok.TipDok is 51 or 54)
            return property is "Cijena" or "Ruc";

        return property == "Cijena";
    }

    /// <summary>
    /// Adds the article lookup column once when grid entry is active, places it right after Rbr,
    /// and locks the columns that identify the article.
    /// </summary>
    private void OsigurajGridArtikalKolonu()
    {
        if (!_gridUnosAktivan) return;
        var col = grid.Columns.FirstOrDefault(c => c.SortMemberPath == "GridArtikalUpit");
        if (col == null)
        {
            // PropertyChanged pushes every keystroke into GridArtikalUpit, unlike the LostFocus
            // bindings of the other columns.
            var binding = new Binding("GridArtikalUpit")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            col = new DataGridTextColumn
            {
                Header = "Artikal — šifra / barkod / naziv",
                Binding = binding,
                SortMemberPath = "GridArtikalUpit",
                Width = new DataGridLength(270),
                IsReadOnly = false
            };
            grid.Columns.Add(col);
        }

        var rbr = grid.Columns.FirstOrDefault(c => c.SortMemberPath == "Rbr");
        // Without an Rbr column the lookup goes first. The Math.Min clamp keeps DisplayIndex
        // within the column count when Rbr is the last column.
        col.DisplayIndex = rbr == null ? 0 : Math.Min(grid.Columns.Count - 1, rbr.DisplayIndex + 1);

        // These identity and VAT columns are forced read-only whatever their earlier setting.
        foreach (var x in new[] { "SifRob", "BarKod", "NazivRobe", "Jmj", "PdvProc" })
        {
            var c = grid.Columns.FirstOrDefault(y => y.SortMemberPath == x);
            if (c != null) c.IsReadOnly = true;
        }
    }

    /// <summary>
    /// Sets the grid-level lock from the same three conditions as JeGridPoljeIzmjenjivo, then
    /// re-evaluates each column. A column with a blank SortMemberPath is always read-only. This
    /// must run after any rebuild, because newly added columns carry their own IsReadOnly.
    /// </summary>
    private void PrimijeniGridEditabilnost()
    {
        grid.IsReadOnly = !_gridUnosAktivan || _dok.Knjizeno || _periodZakljucan;
        foreach (var col in grid.Columns)
        {
            var mp = col.SortMemberPath;
            col.IsReadOnly = string.IsNullOrWhiteSpace(mp) || !JeGridPoljeIzmjenjivo(mp);
        }
    }
}
