/*
 * Shows a Windows Forms dialog for an incoming document that records the receipt of a fixed asset,
 * and turns it into a printable HTML page. A caller sets the public properties after construction.
 * When the form loads, those values are copied into the controls the constructor built, and a
 * supplier code triggers a fresh lookup of the supplier's name, address, VAT and ID numbers. The
 * user can edit the document number, the supplier fields and the asset description, while status,
 * acquisition method, accounts and depreciation figures are shown read-only. The net value and VAT
 * rate drive a live total, and the print and save buttons write HTML that combines company data
 * from the database, the current control values and several properties read directly.
 */
namespace OsnovnaSredstva.Forms;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using OsnovnaSredstva.Database;

/// <summary>
/// Ulazni dokument — specifikacija nabavke osnovnog sredstva.
/// </summary>
public class UlazniDokumentForm : Form
{
    /// <summary>
    /// Shared database access object, used only when writing HTML, to fetch the company's own name,
    /// address, place, VAT and ID numbers for the header and the recipient block.
    /// </summary>
    private readonly DatabaseManager _db = DatabaseManager.Instance;

    // ══ Svojstva ═════════════════════════════════════════════════════════
    public string InvBroj          { get; set; } = "";
    /// <summary>
    /// Set these after constructing the form and before it is shown, because the Load handler
    /// copies them into the controls only once. Later changes reach only the parts of the HTML that
    /// read a property directly.
    /// </summary>
    public string NazivOS          { get; set; } = "";
    public string OpisOS           { get; set; } = "";
    public DateTime DatNabavke     { get; set; } = DateTime.Today;
    public DateTime DatAktivacije  { get; set; } = DateTime.Today;
    public string LokacijaOS       { get; set; } = "";
    public string OdgovornoLice    { get; set; } = "";
    public string GrupaOS          { get; set; } = "";
    public string KategorijaOS     { get; set; } = "";
    public string StatusOS         { get; set; } = "";
    public string NacinNabavkeOS   { get; set; } = "";
    public string KontoNabavkeOS   { get; set; } = "";
    public string KontoAmortizacijeOS { get; set; } = "";
    public string KontoIspravkeOS  { get; set; } = "";

    // Dobavljač
    public string DobavljacSifra   { get; set; } = "";
    /// <summary>
    /// Fallback name: the Load handler replaces it when the lookup by DobavljacSifra returns a row
    /// whose Naziv value is not null.
    /// </summary>
    public string DobavljacNaziv   { get; set; } = "";
    public string DobavljacPDVBroj { get; set; } = "";
    public string DobavljacKonto   { get; set; } = "";

    // Dokument
    public string BrojRacuna       { get; set; } = "";
    /// <summary>
    /// Copied into the receipt-date picker only when its year is after 2000; otherwise the picker
    /// keeps today's date.
    /// </summary>
    public DateTime DatumRacuna    { get; set; } = DateTime.Today;
    public string NapomenaOS       { get; set; } = "";

    // Vrijednost
    public decimal NabavnaVr       { get; set; }
    /// <summary>
    /// Accumulated depreciation, present value, rate and useful life cannot be edited. They appear
    /// as formatted labels and are written straight from these properties into the HTML details
    /// table.
    /// </summary>
    public decimal IspravkaVr      { get; set; }
    public decimal SadasnjaVr       { get; set; }
    public decimal StopaAmortizacije { get; set; }
    public int VijekTrajanjaGod    { get; set; }

    // Izračunato
    public decimal IznosBezPDV     { get; set; }
    public decimal IznosPDV        { get; set; }
    public decimal UkupnoSaPDV     { get; set; }

    // ══ Kontrole ══════════════════════════════════════════════════════════
    private TextBox txtBroj = null!, txtBrRacunaDob = null!;
    private TextBox txtDobNaziv = null!, txtDobAdresa = null!, txtDobPDV = null!, txtDobID = null!;
    private TextBox txtOSInvBroj = null!, txtOSNaziv = null!, txtOSOpis = null!;
    private TextBox txtGrupa = null!, txtOSKategorija = null!;
    private TextBox txtOSLokacija = null!, txtOSodgovornoLice = null!;
    private TextBox txtOSStatus = null!, txtOSNacin = null!;
    private TextBox txtKontoNab = null!, txtKontoAmo = null!, txtKontoIsp = null!;
    /// <summary>
    /// AzurirajIznose and SacuvajHTML both read these two Value properties afresh on each call, so
    /// no total is cached between them.
    /// </summary>
    private NumericUpDown numNabavna = null!, numPDV = null!;
    private Label lblIznos = null!, lblPDVIznos = null!, lblUkupno = null!;
    private Label lblIspravka = null!, lblSadVr = null!;
    private Label lblStopa = null!, lblVijek = null!;
    private Label lblDatNab = null!, lblDatAkt = null!;
    /// <summary>
    /// The note label and its read-only box start hidden and are shown only when NapomenaOS has
    /// non-whitespace text.
    /// </summary>
    private Label lblNapomena = null!;
    private TextBox txtNapomenaPolje = null!;
    private DateTimePicker dtpDatum = null!;

    /// <summary>
    /// Builds every control first and defers filling them to the Load event, so properties assigned
    /// between construction and showing the form are still picked up.
    /// </summary>
    public UlazniDokumentForm()
    {
        InicijalizirajFormu();
        this.Load += (_, _) => PopuniPodatkeIzProperties();
    }

    /// <summary>Puni form podacima koji su postavljeni kroz Properties.</summary>
    private void PopuniPodatkeIzProperties()
    {
        // Properties se mogu set-ovati ili ostaviti prazne za rucni unos
        txtBroj.Text = string.IsNullOrEmpty(BrojRacuna) ? $"PRIJ-{DateTime.Now.Year}-001" : BrojRacuna;
        // The supplier invoice box gets BrojRacuna unchanged. With an empty BrojRacuna it stays
        // empty, while the document number above gets a generated value of the form PRIJ-<current
        // year>-001.
        txtBrRacunaDob.Text = BrojRacuna;

        // The year test also excludes DateTime.MinValue (year 1); any year after 2000 lies inside
        // the picker's default allowed range.
        if (DatumRacuna != DateTime.MinValue && DatumRacuna.Year > 2000)
            dtpDatum.Value = DatumRacuna;

        // Name and VAT number from the properties are a first fill; a successful supplier lookup
        // below overwrites them with trimmed database values.
        txtDobNaziv.Text   = DobavljacNaziv;
        txtDobPDV.Text     = DobavljacPDVBroj;

        // Pokusaj dohvaćenje PDV-a i adrese iz baze ako imamo šifru
        if (!string.IsNullOrWhiteSpace(DobavljacSifra))
        {
            // Any failure of the lookup is swallowed, leaving the property values in place so the
            // form still opens for manual entry.
            try
            {
                var dal  = new OsnovnaSredstva.Database.KomitentiDAL();
                var dob  = dal.DobaviDobavljacaPoSifri(DobavljacSifra);
                if (dob != null)
                {
                    txtDobNaziv.Text   = dob["Naziv"]?.ToString()?.Trim() ?? DobavljacNaziv;
                    txtDobAdresa.Text  = dob["Adresa"]?.ToString()?.Trim() ?? "";
                    txtDobPDV.Text     = dob["PDVBroj"]?.ToString()?.Trim() ?? DobavljacPDVBroj;
                    // Separate try: if reading IDBroj from the row throws, only the ID box is left
                    // untouched, while name, address and VAT number keep their looked-up values.
                    try { txtDobID.Text = dob["IDBroj"]?.ToString()?.Trim() ?? ""; } catch { }
                }
            }
            catch { }
        }

        // The HTML later reads these text boxes, not the properties, so user edits to them are
        // what gets printed.
        txtOSInvBroj.Text   = InvBroj;
        txtOSNaziv.Text     = NazivOS;
        txtOSOpis.Text      = OpisOS;
        txtGrupa.Text       = GrupaOS;
        txtOSKategorija.Text = KategorijaOS;
        txtOSLokacija.Text  = LokacijaOS;
        txtOSodgovornoLice.Text = OdgovornoLice;
        txtOSStatus.Text    = StatusOS;
        txtOSNacin.Text     = NacinNabavkeOS;
        // Dates are shown as dd.MM.yyyy labels and cannot be edited on the form.
        lblDatNab.Text      = DatNabavke.ToString("dd.MM.yyyy");
        lblDatAkt.Text      = DatAktivacije.ToString("dd.MM.yyyy");

        txtKontoNab.Text    = KontoNabavkeOS;
        txtKontoAmo.Text    = KontoAmortizacijeOS;
        txtKontoIsp.Text    = KontoIspravkeOS;

        // Only positive values are copied, so zero or negative input leaves the spinner at 0. A
        // value above the spinner's 99,999,999 maximum makes this assignment throw. Setting Value
        // raises ValueChanged, which already recalculates the totals.
        if (NabavnaVr > 0) numNabavna.Value = NabavnaVr;
        lblIspravka.Text    = $"{IspravkaVr:N2} KM";
        lblSadVr.Text       = $"{SadasnjaVr:N2} KM";
        lblStopa.Text       = $"{StopaAmortizacije:N2} %";
        lblVijek.Text       = $"{VijekTrajanjaGod} god.";

        if (!string.IsNullOrWhiteSpace(NapomenaOS))
        {
            txtNapomenaPolje.Text = NapomenaOS;
            txtNapomenaPolje.Visible = true;
            lblNapomena.Visible = true;
        }

        // Recomputes the totals in case numNabavna was left unchanged above and raised no
        // ValueChanged event.
        AzurirajIznose();
    }

    // ── Inicijalizacija forme ─────────────────────────────────────────────
    private void InicijalizirajFormu()
    {
        // Builds every control by hand at absolute coordinates inside one scrolling panel. y is
        // the running vertical offset: about 30 pixels after a row and 40 after a section.
        this.Text          = "🖨️  Ulazni dokument — nabavka OS";
        this.Size          = new Size(820, 780);
        this.StartPosition = FormStartPosition.CenterParent;
        this.Font          = new Font("Segoe UI", 9f);
        this.MinimumSize   = new Size(700, 650);

        // Header
        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(30, 64, 115) };
        new Label
        {
            Text = "  🖨️  Ulazni dokument — nabavka OS",
            ForeColor = Color.White, Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }.Also(l => pnlTop.Controls.Add(l));

        // AutoScroll lets the fixed-position layout scroll when the window is shrunk toward its
        // 700×650 minimum; ctr is just another name for this panel.
        var main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15), AutoScroll = true };
        var ctr  = main;
        int y    = 10;

        // ── Zaglavlje dokumenta ──────────────────────────────────────────
        UlSekcijaLabel(ctr, "Podaci dokumenta", 10, y); y += 28;
        ctr.Controls.Add(UlL("Broj dokumenta:", 10, y));
        txtBroj = UlTB(185, y, 150); ctr.Controls.Add(txtBroj);
        ctr.Controls.Add(UlL("Datum prijema:", 343, y));
        // The picker's value is printed in the HTML header as the receipt date.
        dtpDatum = new DateTimePicker { Location = new Point(465, y), Width = 130, Format = DateTimePickerFormat.Short };
        ctr.Controls.Add(dtpDatum);
        y += 32;
        ctr.Controls.Add(UlL("Br. računa dobavljača:", 10, y));
        txtBrRacunaDob = UlTB(185, y, 180); ctr.Controls.Add(txtBrRacunaDob);
        y += 40;

        // ── Dobavljač ────────────────────────────────────────────────────
        UlSekcijaLabel(ctr, "Dobavljač", 10, y);

        // The button sits on the same row as the section title, so y is advanced only after it has
        // been added.
        var btnOdaberiDob = new Button
        {
            Text = "🔍 Odaberi dobavljača...",
            Location = new Point(475, y - 4),
            Size = new Size(165, 26),
            BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f)
        };
        btnOdaberiDob.FlatAppearance.BorderSize = 0;
        ctr.Controls.Add(btnOdaberiDob);
        y += 28;

        ctr.Controls.Add(UlL("Naziv:", 10, y));
        txtDobNaziv = UlTB(185, y, 280); ctr.Controls.Add(txtDobNaziv); y += 30;
        ctr.Controls.Add(UlL("Adresa:", 10, y));
        txtDobAdresa = UlTB(185, y, 280); ctr.Controls.Add(txtDobAdresa); y += 30;
        ctr.Controls.Add(UlL("PDV broj:", 10, y));
        txtDobPDV = UlTB(185, y, 160); ctr.Controls.Add(txtDobPDV);
        ctr.Controls.Add(UlL("ID broj:", 353, y));
        txtDobID = UlTB(425, y, 160); ctr.Controls.Add(txtDobID);

        // Choosing a supplier takes the name and VAT number from the dialog. It then looks the
        // supplier up by the chosen code only to fetch the address and ID, and unlike the Load
        // lookup it does not trim them. Any exception is shown in a message box and the form stays
        // open.
        btnOdaberiDob.Click += (_, _) =>
        {
            try
            {
                var df = new OdaberiDobavljacaForm();
                if (df.ShowDialog(this) == DialogResult.OK)
                {
                    txtDobNaziv.Text = df.OdabranNaziv ?? "";
                    txtDobPDV.Text   = df.OdabranPDVBroj ?? "";
                    var dfKomDal = new OsnovnaSredstva.Database.KomitentiDAL();
                    var dob = dfKomDal.DobaviDobavljacaPoSifri(df.OdabranaSifra);
                    if (dob != null)
                    {
                        txtDobAdresa.Text = dob["Adresa"]?.ToString() ?? "";
                        try { txtDobID.Text = dob["IDBroj"]?.ToString() ?? ""; } catch { }
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        };
        y += 40;

        // ── Primljeno OS ─────────────────────────────────────────────────
        UlSekcijaLabel(ctr, "Primljeno osnovno sredstvo", 10, y); y += 28;

        // Red 1: inv.broj + status + način
        ctr.Controls.Add(UlL("Inv. broj:", 10, y));
        txtOSInvBroj = UlTB(185, y, 120); ctr.Controls.Add(txtOSInvBroj);
        ctr.Controls.Add(UlL("Status:", 315, y));
        // Status and acquisition method are read-only and shaded, so they can come only from
        // StatusOS and NacinNabavkeOS.
        txtOSStatus = UlTB(375, y, 120);
        txtOSStatus.ReadOnly = true;
        txtOSStatus.BackColor = Color.FromArgb(240, 243, 248);
        ctr.Controls.Add(txtOSStatus);
        ctr.Controls.Add(UlL("Način nabavke:", 505, y));
        txtOSNacin = UlTB(605, y, 120);
        txtOSNacin.ReadOnly = true;
        txtOSNacin.BackColor = Color.FromArgb(240, 243, 248);
        ctr.Controls.Add(txtOSNacin);
        y += 30;

        ctr.Controls.Add(UlL("Naziv / opis:", 10, y));
        txtOSNaziv = UlTB(185, y, 380); ctr.Controls.Add(txtOSNaziv); y += 30;
        ctr.Controls.Add(UlL("Opis:", 10, y));
        txtOSOpis  = UlTB(185, y, 380); ctr.Controls.Add(txtOSOpis);  y += 30;
        ctr.Controls.Add(UlL("Grupa OS:", 10, y));
        txtGrupa   = UlTB(185, y, 200); ctr.Controls.Add(txtGrupa);
        ctr.Controls.Add(UlL("Kategorija:", 395, y));
        txtOSKategorija = UlTB(475, y, 200); ctr.Controls.Add(txtOSKategorija);
        y += 30;
        ctr.Controls.Add(UlL("Lokacija:", 10, y));
        txtOSLokacija   = UlTB(185, y, 200); ctr.Controls.Add(txtOSLokacija);
        ctr.Controls.Add(UlL("Odgovorno lice:", 395, y));
        txtOSodgovornoLice = UlTB(495, y, 200); ctr.Controls.Add(txtOSodgovornoLice);
        y += 30;
        ctr.Controls.Add(UlL("Dat. nabavke:", 10, y));
        lblDatNab = new Label { Text = "", Location = new Point(185, y + 3), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        ctr.Controls.Add(lblDatNab);
        ctr.Controls.Add(UlL("Dat. aktivacije:", 305, y));
        lblDatAkt = new Label { Text = "", Location = new Point(425, y + 3), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        ctr.Controls.Add(lblDatAkt);
        y += 30;

        ctr.Controls.Add(UlL("Konto nabavke:", 10, y));
        // The three account boxes are read-only and are filled only from the Konto properties.
        txtKontoNab = UlTB(185, y, 90);  txtKontoNab.ReadOnly = true; txtKontoNab.BackColor = Color.FromArgb(240,243,248);
        ctr.Controls.Add(txtKontoNab);
        ctr.Controls.Add(UlL("Konto amo.:", 285, y));
        txtKontoAmo = UlTB(360, y, 90);  txtKontoAmo.ReadOnly = true; txtKontoAmo.BackColor = Color.FromArgb(240,243,248);
        ctr.Controls.Add(txtKontoAmo);
        ctr.Controls.Add(UlL("Konto ispravke:", 460, y));
        txtKontoIsp = UlTB(560, y, 90);  txtKontoIsp.ReadOnly = true; txtKontoIsp.BackColor = Color.FromArgb(240,243,248);
        ctr.Controls.Add(txtKontoIsp);
        y += 40;

        // ── Vrijednost ───────────────────────────────────────────────────
        UlSekcijaLabel(ctr, "Vrijednost", 10, y); y += 28;
        ctr.Controls.Add(UlL("Nabavna vrijednost (bez PDV):", 10, y));
        // Two decimals with thousands separators; this maximum also caps the largest NabavnaVr the
        // Load handler can copy in.
        numNabavna = new NumericUpDown { Location = new Point(185, y), Width = 130, DecimalPlaces = 2, Maximum = 99999999, ThousandsSeparator = true };
        // This handler reads numPDV, which is created a few lines below. It cannot fire before
        // then, because numNabavna starts at 0 and nothing changes it during construction.
        numNabavna.ValueChanged += (_, _) => AzurirajIznose();
        ctr.Controls.Add(numNabavna);
        ctr.Controls.Add(UlL("PDV %:", 323, y));
        // Whole-number VAT percentage from 0 to 100, defaulting to 17; it is printed as, for
        // example, 17% in both the totals panel and the HTML.
        numPDV = new NumericUpDown { Location = new Point(375, y), Width = 65, DecimalPlaces = 0, Maximum = 100, Value = 17 };
        numPDV.ValueChanged += (_, _) => AzurirajIznose();
        ctr.Controls.Add(numPDV);
        y += 30;

        ctr.Controls.Add(UlL("Ispravka vrijednosti:", 10, y));
        // These value labels show zero until the Load handler replaces them with the property
        // values.
        lblIspravka = new Label { Text = "0,00 KM", Location = new Point(185, y + 3), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.DarkOrange };
        ctr.Controls.Add(lblIspravka);
        ctr.Controls.Add(UlL("Sadašnja vr.:", 315, y));
        lblSadVr = new Label { Text = "0,00 KM", Location = new Point(405, y + 3), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.DarkGreen };
        ctr.Controls.Add(lblSadVr);
        y += 30;

        ctr.Controls.Add(UlL("Godišnja stopa (%):", 10, y));
        lblStopa = new Label { Text = "0,00 %", Location = new Point(185, y + 3), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        ctr.Controls.Add(lblStopa);
        ctr.Controls.Add(UlL("Vijek trajanja:", 285, y));
        lblVijek = new Label { Text = "0 god.", Location = new Point(380, y + 3), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        ctr.Controls.Add(lblVijek);
        y += 35;

        // ── Okvir sa iznosima ────────────────────────────────────────────
        var pnlIznosi = new Panel
        {
            Location = new Point(185, y), Size = new Size(380, 72),
            BackColor = Color.FromArgb(240, 243, 248), BorderStyle = BorderStyle.FixedSingle
        };
        // The three lines of the totals box; only AzurirajIznose sets their text.
        lblIznos    = new Label { Location = new Point(10, 8),  AutoSize = true };
        lblPDVIznos = new Label { Location = new Point(10, 27), AutoSize = true };
        lblUkupno   = new Label { Location = new Point(10, 46), AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 64, 115) };
        pnlIznosi.Controls.AddRange(new Control[] { lblIznos, lblPDVIznos, lblUkupno });
        ctr.Controls.Add(pnlIznosi);
        y += 82;

        // Napomena (ako ima)
        lblNapomena = UlL("Napomena:", 10, y); lblNapomena.Visible = false;
        ctr.Controls.Add(lblNapomena);
        txtNapomenaPolje = UlTB(185, y, 480);
        txtNapomenaPolje.ReadOnly = true;
        txtNapomenaPolje.BackColor = Color.FromArgb(255, 253, 235);
        txtNapomenaPolje.Visible = false;
        ctr.Controls.Add(txtNapomenaPolje);
        y += 40;

        // ── Dugmad ───────────────────────────────────────────────────────
        var btnGen = new Button
        {
            Text = "🖨️  Štampaj / Pregled", Location = new Point(10, y),
            Size = new Size(185, 34), BackColor = Color.FromArgb(30, 64, 115),
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        btnGen.FlatAppearance.BorderSize = 0;
        // Writes the HTML to the temp folder and opens it in the default program.
        btnGen.Click += (_, _) => GenerirajIStampaj();
        ctr.Controls.Add(btnGen);

        var btnHTML = new Button
        {
            Text = "💾  Sačuvaj HTML", Location = new Point(203, y),
            Size = new Size(145, 34), BackColor = Color.FromArgb(150, 150, 150),
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat
        };
        btnHTML.FlatAppearance.BorderSize = 0;
        // Asks for a destination through a save dialog; the returned path is not used here.
        btnHTML.Click += (_, _) => SacuvajHTML(false);
        ctr.Controls.Add(btnHTML);

        // The fill panel is added before the header because WinForms docks the last-added control
        // first. That way the header takes its top strip and the fill panel gets the remaining
        // area.
        this.Controls.Add(ctr);
        this.Controls.Add(pnlTop);

        // Fills the totals box once so it is not blank before Load; numNabavna is 0 here, so it
        // shows zero amounts at 17% VAT.
        AzurirajIznose();
    }

    /// <summary>
    /// Recomputes VAT and gross from the two spinners, rounding VAT to two decimals before adding
    /// it. Example: 1000.00 at 17% gives 170.00 VAT and 1170.00 total; 123.45 at 17% gives 20.9865,
    /// which rounds to 20.99, for a total of 144.44. SacuvajHTML repeats this formula, so both must
    /// change together.
    /// </summary>
    private void AzurirajIznose()
    {
        decimal nab  = numNabavna.Value;
        decimal pdv  = Math.Round(nab * numPDV.Value / 100m, 2);
        decimal ukup = nab + pdv;
        lblIznos.Text    = $"Iznos bez PDV:  {nab:N2} KM";
        lblPDVIznos.Text = $"PDV ({numPDV.Value:0}%):       {pdv:N2} KM";
        lblUkupno.Text   = $"UKUPNO za plaćanje:  {ukup:N2} KM";
    }

    /// <summary>
    /// UseShellExecute hands the path to the system's registered handler for .html files. Nothing
    /// is opened when no path comes back.
    /// </summary>
    private void GenerirajIStampaj()
    {
        string? path = SacuvajHTML(true);
        if (!string.IsNullOrEmpty(path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// With temp true, writes to the user's temp folder without asking and overwrites any file of
    /// the same name. With temp false, shows a save dialog and returns null if it is cancelled. The
    /// file name is the document number with slashes turned into dashes, so PRIJ/5 becomes
    /// ulazni_PRIJ-5.html.
    /// </summary>
    private string? SacuvajHTML(bool temp)
    {
        // Company data is fetched before the dialog opens, so the database is read even when the
        // user then cancels.
        var p      = _db.DobaviObrotiaPodatke();
        decimal nab  = numNabavna.Value;
        // Uses the same rounding as AzurirajIznose, so the document matches the totals on screen.
        decimal pdv  = Math.Round(nab * numPDV.Value / 100m, 2);
        decimal ukup = nab + pdv;

        string? path = temp ? Path.Combine(Path.GetTempPath(), "ulazni_" + txtBroj.Text.Replace("/","-") + ".html") : null;
        if (!temp)
        {
            var sfd = new SaveFileDialog { Filter = "HTML|*.html", FileName = "Ulazni_dok_" + txtBroj.Text.Replace("/","-") + ".html" };
            if (sfd.ShowDialog() != DialogResult.OK) return null;
            path = sfd.FileName;
        }
        // Encoding.UTF8 writes a byte-order mark, and the page also declares UTF-8, so characters
        // such as č, š and the emoji display correctly.
        File.WriteAllText(path!, GenerirajHTMLUlazni(p, nab, pdv, ukup), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Builds the whole page as one interpolated verbatim string, so CSS braces are doubled and
    /// attributes use single quotes. Number, supplier, asset description, location, responsible
    /// person and accounts come from the text boxes. Dates, depreciation figures, acquisition
    /// method, note and the footer location come from the properties, so edits to txtOSLokacija do
    /// not reach the footer line. The on-page print button is hidden by the print stylesheet.
    /// </summary>
    private string GenerirajHTMLUlazni(OsnovnaSredstva.Database.ObrotiaPodaci p, decimal nab, decimal pdvIzn, decimal ukupno)
    {
        return $@"<!DOCTYPE html>
<html lang='bs'><head><meta charset='UTF-8'>
<title>Ulazni dokument {UlEsc(txtBroj.Text)}</title>
<style>
  body {{ font-family: Arial, sans-serif; font-size: 12px; margin: 20mm 15mm; color: #111; }}
  .header {{ display: flex; justify-content: space-between; margin-bottom: 8mm; }}
  .firma h2 {{ font-size: 16px; margin: 0 0 4px; color: #1e4073; }}
  .doc-title {{ text-align: right; }}
  .doc-title h1 {{ font-size: 20px; color: #1e4073; margin: 0; }}
  .separator {{ border-top: 2px solid #1e4073; margin: 4mm 0; }}
  .stranke {{ display: flex; gap: 20mm; margin-bottom: 6mm; }}
  .stranka {{ flex: 1; border: 1px solid #ddd; padding: 8px; border-radius: 4px; font-size: 11px; }}
  .stranka h3 {{ font-size: 11px; color: #1e4073; margin: 0 0 5px; text-transform: uppercase; border-bottom: 1px solid #ddd; padding-bottom: 3px; }}
  table {{ width: 100%; border-collapse: collapse; margin: 5mm 0; }}
  th {{ background: #1e4073; color: white; padding: 6px 8px; text-align: left; font-size: 11px; }}
  td {{ padding: 5px 8px; border-bottom: 1px solid #eee; font-size: 11px; }}
  .iznosi {{ margin-left: auto; width: 65mm; margin-top: 4mm; }}
  .iznosi td {{ border: none; padding: 3px 5px; }}
  .total {{ font-weight: bold; font-size: 13px; background: #f0f4f8; color: #1e4073; }}
  .potpisi {{ display: flex; justify-content: space-between; margin-top: 15mm; }}
  .potpis {{ text-align: center; width: 55mm; border-top: 1px solid #333; padding-top: 3mm; font-size: 10px; }}
  .detalji {{ font-size: 10px; margin: 4mm 0; background: #f8f9fa; padding: 6px 10px; border-radius: 4px; border: 1px solid #e0e0e0; }}
  .detalji td {{ border: none; padding: 2px 8px; font-size: 10px; }}
  .detalji .lbl {{ color: #666; width: 130px; }}
  @media print {{ button {{ display: none; }} }}
  .print-btn {{ background: #1e4073; color: white; border: none; padding: 8px 18px; cursor: pointer; border-radius: 4px; font-size: 13px; margin-bottom: 8mm; }}
</style></head><body>
<button class='print-btn' onclick='window.print()'>🖨️ Štampaj</button>

<div class='header'>
  <div class='firma'>
    <h2>{UlEsc(p.Naziv)}</h2>
    {UlEsc(p.Adresa)}{(p.Mjesto.Length>0?", "+UlEsc(p.Mjesto):"")}<br>
    PDV: {UlEsc(p.PDVBroj)} &nbsp;|&nbsp; ID: {UlEsc(p.IDBroj)}
  </div>
  <div class='doc-title'>
    <h1>ULAZNI DOKUMENT<br>PRIJEM OSNOVNOG SREDSTVA</h1>
    <div style='font-weight:bold'>Broj: {UlEsc(txtBroj.Text)}</div>
    <div>Datum prijema: {dtpDatum.Value:dd.MM.yyyy}</div>
    <div>Br. rac. dob.: {UlEsc(txtBrRacunaDob.Text)}</div>
  </div>
</div>
<div class='separator'></div>

<div class='stranke'>
  <div class='stranka'>
    <h3>Dobavljač (Isporučilac)</h3>
    <strong>{UlEsc(txtDobNaziv.Text)}</strong><br>
    {UlEsc(txtDobAdresa.Text)}<br>
    {(txtDobPDV.Text.Length>0?"PDV: "+UlEsc(txtDobPDV.Text):"")}&nbsp;
    {(txtDobID.Text.Length>0?"ID: "+UlEsc(txtDobID.Text):"")}
  </div>
  <div class='stranka'>
    <h3>Primatelj (Naša firma)</h3>
    <strong>{UlEsc(p.Naziv)}</strong><br>
    {UlEsc(p.Adresa)}{(p.Mjesto.Length>0?", "+UlEsc(p.Mjesto):"")}<br>
    PDV: {UlEsc(p.PDVBroj)} &nbsp;|&nbsp; ID: {UlEsc(p.IDBroj)}
  </div>
</div>

<table>
  <tr>
    <th style='width:12%'>Inv. broj</th>
    <th style='width:28%'>Naziv / Opis OS</th>
    <th style='width:12%'>Grupa OS</th>
    <th style='width:12%'>Kategorija</th>
    <th style='width:12%' align='right'>Nabavna vr.</th>
    <th style='width:10%' align='center'>PDV%</th>
    <th style='width:14%' align='right'>Ukupno</th>
  </tr>
  <tr>
    <td>{UlEsc(txtOSInvBroj.Text)}</td>
    <td>{UlEsc(txtOSNaziv.Text)}{(txtOSOpis.Text.Length>0?"<br><small>"+UlEsc(txtOSOpis.Text)+"</small>":"")}</td>
    <td>{UlEsc(txtGrupa.Text)}</td>
    <td>{UlEsc(txtOSKategorija.Text)}</td>
    <td align='right'>{nab:N2}</td>
    <td align='center'>{numPDV.Value:0}%</td>
    <td align='right'>{ukupno:N2}</td>
  </tr>
</table>

<!-- Detalji OS -->
<div class='detalji'>
  <table>
    <tr>
      <td class='lbl'>Datum nabavke:</td><td><strong>{DatNabavke:dd.MM.yyyy}</strong></td>
      <td class='lbl'>Datum aktivacije:</td><td><strong>{DatAktivacije:dd.MM.yyyy}</strong></td>
    </tr>
    <tr>
      <td class='lbl'>Lokacija:</td><td>{UlEsc(txtOSLokacija?.Text)}</td>
      <td class='lbl'>Odgovorno lice:</td><td>{UlEsc(txtOSodgovornoLice?.Text)}</td>
    </tr>
    <tr>
      <td class='lbl'>Ispravka vr.:</td><td>{IspravkaVr:N2} KM</td>
      <td class='lbl'>Sadašnja vr.:</td><td><strong>{SadasnjaVr:N2} KM</strong></td>
    </tr>
    <tr>
      <td class='lbl'>Stopa amo. (god.):</td><td>{StopaAmortizacije:N2} %</td>
      <td class='lbl'>Vijek trajanja:</td><td>{VijekTrajanjaGod} god.</td>
    </tr>
    <tr>
      <td class='lbl'>Konto nabavke:</td><td>{UlEsc(txtKontoNab?.Text)}</td>
      <td class='lbl'>Konto amo.:</td><td>{UlEsc(txtKontoAmo?.Text)}</td>
    </tr>
    <tr>
      <td class='lbl'>Konto ispravke:</td><td>{UlEsc(txtKontoIsp?.Text)}</td>
      <td class='lbl'>Način nabavke:</td><td>{UlEsc(NacinNabavkeOS)}</td>
    </tr>
    {(!string.IsNullOrWhiteSpace(NapomenaOS) ? $"<tr><td class='lbl'>Napomena:</td><td colspan='3'>{UlEsc(NapomenaOS)}</td></tr>" : "")}
  </table>
</div>

<div class='iznosi'>
  <table>
    <tr><td>Iznos bez PDV:</td><td align='right'>{nab:N2} KM</td></tr>
    <tr><td>PDV ({numPDV.Value:0}%):</td><td align='right'>{pdvIzn:N2} KM</td></tr>
    <tr class='total'><td>UKUPNO:</td><td align='right'>{ukupno:N2} KM</td></tr>
  </table>
</div>

<div style='margin-top:6mm; font-size:10px; color:#555;'>
  Datum aktivacije u upotrebu: {DatAktivacije:dd.MM.yyyy} &nbsp;|&nbsp; Lokacija: {UlEsc(LokacijaOS)}
</div>

<div class='potpisi'>
  <div class='potpis'>Primio / Komisija</div>
  <div class='potpis'>Materijalno knjigovodstvo</div>
  <div class='potpis'>Finansijska služba</div>
</div>
</body></html>";
    }

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quote and apostrophe with XML entities,
    /// so values cannot break the markup or the single-quoted attributes; null becomes an empty
    /// string.
    /// </summary>
    private string UlEsc(string? s) => System.Security.SecurityElement.Escape(s ?? "");

    /// <summary>
    /// Section headings use the same dark blue as the window header and the HTML title.
    /// </summary>
    private void UlSekcijaLabel(Panel p, string text, int x, int y)
        => p.Controls.Add(new Label { Text = text, Location = new Point(x, y), AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 64, 115) });

    /// <summary>
    /// Labels sit 3 pixels below the y passed in so their text lines up with the 23-pixel text box
    /// on the same row.
    /// </summary>
    private Label UlL(string t, int x, int y) => new Label { Text = t, Location = new Point(x, y + 3), AutoSize = true };
    /// <summary>
    /// Every text box is 23 pixels high; only position and width vary.
    /// </summary>
    private TextBox UlTB(int x, int y, int w) => new TextBox { Location = new Point(x, y), Width = w, Height = 23 };
}
