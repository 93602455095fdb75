/*
 * Builds a Windows Forms dialog that prepares an outgoing invoice for the sale of a fixed asset
 * and renders it as a printable HTML page. The caller sets the public properties after
 * construction, and the Load handler then copies them into the controls, looking up the customer
 * by code when one is given. The price and VAT fields recalculate the totals panel on every
 * change. Both buttons go through IzSacuvajHTML, which recomputes the same amounts and builds the
 * HTML from the current control texts plus seller data taken from the database singleton. It
 * writes the result either to a temp file that is then opened or to a path the user chooses.
 */
using OsnovnaSredstva.Database;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// ============================================================================
//  IZLAZNI RAČUN  –  Prodaja osnovnog sredstva kupcu
// ============================================================================
namespace OsnovnaSredstva.Forms
{
    public class IzlazniRacunForm : Form
    {
        /// <summary>
        /// These inputs, apart from NabavnaVr and IspravkaVr, are read only once, in the Load
        /// handler, so they must be set before the form is shown; changes made after that never
        /// reach the controls.
        /// </summary>
        public string InvBroj        { get; set; } = "";
        public string NazivOS        { get; set; } = "";
        /// <summary>
        /// NabavnaVr and IspravkaVr are read each time the HTML is built and appear only in its
        /// note line; they play no part in the price or the VAT.
        /// </summary>
        public decimal NabavnaVr     { get; set; }
        public decimal IspravkaVr    { get; set; }
        public decimal ProdajnaCijena{ get; set; }
        /// <summary>
        /// The Load handler converts this with an int cast, so any fraction is dropped (17.5
        /// becomes 17), and the result must stay within numPDV's 0–100 range or assigning Value
        /// throws.
        /// </summary>
        public decimal PDVStopa      { get; set; } = 17m;
        public string KupacSifra     { get; set; } = "";
        public string KupacNaziv     { get; set; } = "";
        public string BrojFakture    { get; set; } = "";
        /// <summary>
        /// Shown as dd.MM.yyyy in a plain text box that is never parsed, so whatever the user types
        /// there goes into the HTML as it stands.
        /// </summary>
        public DateTime DatumFakture { get; set; } = DateTime.Today;

        /// <summary>
        /// Shared singleton, queried for the seller's details both when the place field is
        /// prefilled and each time HTML is generated.
        /// </summary>
        private readonly DatabaseManager _db = DatabaseManager.Instance;

        /// <summary>
        /// Created by InicijalizirajFormu, which the constructor runs first, so the Load handler
        /// and the HTML builder can rely on them; the HTML reads their current text, so user edits
        /// override prefilled values.
        /// </summary>
        private TextBox txtBroj, txtDatum, txtMjesto;
        private TextBox txtKupacNazivTB, txtKupacAdresa, txtKupacID, txtKupacPDV;
        private TextBox txtOSInvBroj, txtOSNaziv, txtOSOpis;
        private NumericUpDown numCijena, numPDV;
        private Label lblIznos, lblPDVIznos, lblUkupno;

        public IzlazniRacunForm()
        {
            InicijalizirajFormu();
            // Deferred to Load because callers set the properties after the constructor returns,
            // and filling the controls in the constructor would see only the defaults.
            Load += (s, e) => PopuniPodatkeIzProperties();
        }

        private void PopuniPodatkeIzProperties()
        {
            // An empty or whitespace BrojFakture yields a number built from the current year and
            // the two-digit month with a fixed 001 suffix, e.g. month 3 gives the -03- part.
            txtBroj.Text     = string.IsNullOrWhiteSpace(BrojFakture)
                ? $"FAK-{DateTime.Now.Year}-{DateTime.Now.Month:00}-001"
                : BrojFakture;
            txtDatum.Text    = DatumFakture.ToString("dd.MM.yyyy");

            // Auto-popuni kupca iz šifre
            if (!string.IsNullOrWhiteSpace(KupacSifra))
            {
                // A customer code takes priority over KupacNaziv, and the row found for it fills
                // name, address, VAT and ID. If no row is found or the lookup throws, only the
                // name is set, from KupacNaziv, and the other customer fields stay empty.
                try
                {
                    var dal = new KomitentiDAL();
                    var row = dal.DobaviDobavljacaPoSifri(KupacSifra);
                    if (row != null)
                    {
                        // Values are trimmed, and a null Naziv falls back to KupacNaziv.
                        txtKupacNazivTB.Text = row["Naziv"]?.ToString()?.Trim() ?? KupacNaziv;
                        txtKupacAdresa.Text  = row["Adresa"]?.ToString()?.Trim() ?? "";
                        txtKupacPDV.Text     = row["PDVBroj"]?.ToString()?.Trim() ?? "";
                        // Has its own try so that a failure reading IDBroj leaves the name,
                        // address and VAT already filled untouched.
                        try { txtKupacID.Text = row["IDBroj"]?.ToString()?.Trim() ?? ""; } catch { }
                    }
                    else
                        txtKupacNazivTB.Text = KupacNaziv;
                }
                catch
                {
                    txtKupacNazivTB.Text = KupacNaziv;
                }
            }
            else if (!string.IsNullOrWhiteSpace(KupacNaziv))
                txtKupacNazivTB.Text = KupacNaziv;

            txtOSInvBroj.Text = InvBroj;
            txtOSNaziv.Text   = NazivOS;

            // A zero or negative ProdajnaCijena leaves the control at its starting value of 0, and
            // a value above the 99999999 maximum would make the setter throw.
            if (ProdajnaCijena > 0)
                numCijena.Value = ProdajnaCijena;

            numPDV.Value = (int)PDVStopa;
            // Called explicitly because assigning an unchanged value raises no ValueChanged, e.g.
            // when the price stays 0 and the rate stays 17.
            IzAzurirajIznose();
        }

        private void InicijalizirajFormu()
        {
            Text = "🖨️  Izlazni račun — prodaja OS";
            Size = new Size(820, 680);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            MinimumSize = new Size(700, 580);

            var pnlTop = new Panel
            {
                Dock = DockStyle.Top, Height = 46,
                BackColor = Color.FromArgb(30, 64, 115)
            };
            new Label
            {
                Text = "  🖨️  Izlazni račun — prodaja OS",
                ForeColor = Color.White, Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            }.Also(l => pnlTop.Controls.Add(l));

            var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15), AutoScroll = true };
            // Running vertical cursor: each field row advances 30 pixels, each section heading 28
            // and the gap after a section 42. Inserting a row means adding its increment here so
            // that later controls don't overlap.
            int y = 10;

            IzSekcijaLabel(pnl, "Podaci računa", 10, y); y += 28;
            pnl.Controls.Add(IzL("Broj računa:", 10, y));
            txtBroj = IzTB(180, y, 160); pnl.Controls.Add(txtBroj);
            pnl.Controls.Add(IzL("Datum:", 348, y));
            txtDatum = IzTB(405, y, 110); pnl.Controls.Add(txtDatum);
            pnl.Controls.Add(IzL("Mjesto:", 523, y));
            // Added to the panel only after the prefill below, so a failed lookup still leaves the
            // empty box on the form.
            txtMjesto = IzTB(580, y, 140);
            // Prefill from Obrotia
            try
            {
                // Seller data supplies the place of issue. When it reports Ucitano as false, or
                // the call throws, the field starts empty and the user can type it.
                var ep = _db.DobaviObrotiaPodatke();
                txtMjesto.Text = ep.Ucitano ? ep.Mjesto : "";
            }
            catch { }
            pnl.Controls.Add(txtMjesto);
            y += 42;

            IzSekcijaLabel(pnl, "Kupac", 10, y);
            // Placed at y - 4 on the heading's row so it lines up with the section label; y
            // advances only afterwards.
            var btnPickKupac = new Button
            {
                Text = "🔍 Odaberi kupca...",
                Location = new System.Drawing.Point(470, y - 4),
                Size = new System.Drawing.Size(145, 26),
                BackColor = System.Drawing.Color.FromArgb(52, 152, 219),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 8.5f)
            };
            btnPickKupac.FlatAppearance.BorderSize = 0;
            pnl.Controls.Add(btnPickKupac);
            y += 28;
            pnl.Controls.Add(IzL("Naziv kupca:", 10, y));
            txtKupacNazivTB = IzTB(180, y, 280); pnl.Controls.Add(txtKupacNazivTB);
            y += 30;
            pnl.Controls.Add(IzL("Adresa:", 10, y));
            txtKupacAdresa = IzTB(180, y, 280); pnl.Controls.Add(txtKupacAdresa);
            y += 30;
            pnl.Controls.Add(IzL("ID broj:", 10, y));
            txtKupacID = IzTB(180, y, 160); pnl.Controls.Add(txtKupacID);
            pnl.Controls.Add(IzL("PDV broj:", 348, y));
            txtKupacPDV = IzTB(420, y, 160); pnl.Controls.Add(txtKupacPDV);

            // Wire up button event handler after all textboxes are created
            btnPickKupac.Click += (s, e) =>
            {
                try
                {
                    // Name and VAT come straight from the dialog, while address and ID come from a
                    // second lookup by the chosen code and, unlike on the Load path, are not
                    // trimmed. If that lookup finds nothing, address and ID keep their previous
                    // contents, and any exception is shown in a message box.
                    var dlg = new OdaberiDobavljacaForm();
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        txtKupacNazivTB.Text = dlg.OdabranNaziv ?? "";
                        txtKupacPDV.Text     = dlg.OdabranPDVBroj ?? "";
                        var dal = new KomitentiDAL();
                        var row = dal.DobaviDobavljacaPoSifri(dlg.OdabranaSifra);
                        if (row != null)
                        {
                            txtKupacAdresa.Text = row["Adresa"]?.ToString() ?? "";
                            try { txtKupacID.Text = row["IDBroj"]?.ToString() ?? ""; } catch { }
                        }
                    }
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            };
            y += 42;

            IzSekcijaLabel(pnl, "Predmet — osnovno sredstvo", 10, y); y += 28;
            pnl.Controls.Add(IzL("Inv. broj:", 10, y));
            txtOSInvBroj = IzTB(180, y, 120); pnl.Controls.Add(txtOSInvBroj);
            y += 30;
            pnl.Controls.Add(IzL("Naziv / opis:", 10, y));
            txtOSNaziv = IzTB(180, y, 380); pnl.Controls.Add(txtOSNaziv);
            y += 30;
            pnl.Controls.Add(IzL("Napomena:", 10, y));
            txtOSOpis = IzTB(180, y, 380); pnl.Controls.Add(txtOSOpis);
            y += 42;

            IzSekcijaLabel(pnl, "Cijena", 10, y); y += 28;
            pnl.Controls.Add(IzL("Prodajna cijena (bez PDV):", 10, y));
            // Two decimals and an upper bound of 99999999; the minimum is the control's default of
            // 0, so negative prices can't be entered.
            numCijena = new NumericUpDown
            {
                Location = new Point(180, y), Width = 130,
                DecimalPlaces = 2, Maximum = 99999999,
                ThousandsSeparator = true
            };
            numCijena.ValueChanged += (s, e) => IzAzurirajIznose();
            pnl.Controls.Add(numCijena);
            pnl.Controls.Add(IzL("PDV %:", 318, y));
            // Whole-percent rate from 0 to 100, starting at 17. The handler is attached after the
            // initial Value is set, so no recalculation runs before the total labels exist.
            numPDV = new NumericUpDown
            {
                Location = new Point(370, y), Width = 65,
                DecimalPlaces = 0, Maximum = 100, Value = 17
            };
            numPDV.ValueChanged += (s, e) => IzAzurirajIznose();
            pnl.Controls.Add(numPDV);
            y += 30;

            var pnlIznosi = new Panel
            {
                Location = new Point(180, y), Size = new Size(400, 70),
                BackColor = Color.FromArgb(240, 243, 248), BorderStyle = BorderStyle.FixedSingle
            };
            lblIznos    = new Label { Location = new Point(10, 8),  AutoSize = true, Font = new Font("Segoe UI", 9f) };
            lblPDVIznos = new Label { Location = new Point(10, 27), AutoSize = true, Font = new Font("Segoe UI", 9f) };
            lblUkupno   = new Label { Location = new Point(10, 46), AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 64, 115) };
            pnlIznosi.Controls.AddRange(new Control[] { lblIznos, lblPDVIznos, lblUkupno });
            pnl.Controls.Add(pnlIznosi);
            // First fill of the totals; it must come after the three labels are created, since the
            // method writes to all of them.
            IzAzurirajIznose();
            y += 82;

            var btnStampaj = new Button
            {
                Text = "🖨️  Štampaj / Pregled",
                Location = new Point(10, y), Size = new Size(185, 34),
                BackColor = Color.FromArgb(30, 64, 115), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            btnStampaj.FlatAppearance.BorderSize = 0;
            btnStampaj.Click += (s, e) => IzGenerirajIStampaj();
            pnl.Controls.Add(btnStampaj);

            var btnSacuvaj = new Button
            {
                Text = "💾  Sačuvaj HTML",
                Location = new Point(203, y), Size = new Size(145, 34),
                BackColor = Color.FromArgb(150, 150, 150), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnSacuvaj.FlatAppearance.BorderSize = 0;
            btnSacuvaj.Click += (s, e) => IzSacuvajHTML(false);
            pnl.Controls.Add(btnSacuvaj);

            Controls.Add(pnl);
            // The Fill panel is added before the Top panel, so the header is docked first and the
            // scrolling panel takes only the remaining area instead of sliding under it.
            Controls.Add(pnlTop);
        }

        /// <summary>
        /// Rounds only the VAT to two decimals and adds it to the price, e.g. 1000 at 17 % gives
        /// 170.00 VAT and 1170.00 in total. Math.Round on decimals rounds halves to even, so 0.50
        /// at 17 % gives 0.085, which shows as 0.08.
        /// </summary>
        private void IzAzurirajIznose()
        {
            decimal cij = numCijena.Value;
            decimal pdv = Math.Round(cij * numPDV.Value / 100m, 2);
            decimal ukupno = cij + pdv;
            lblIznos.Text    = $"Iznos bez PDV:  {cij:N2} KM";
            lblPDVIznos.Text = $"PDV ({numPDV.Value}%):       {pdv:N2} KM";
            lblUkupno.Text   = $"UKUPNO za plaćanje:  {ukupno:N2} KM";
        }

        /// <summary>
        /// Writes the invoice to the temp folder and opens it with the shell's default program for
        /// .html files; a null or empty path skips the open.
        /// </summary>
        private void IzGenerirajIStampaj()
        {
            var path = IzSacuvajHTML(true);
            if (!string.IsNullOrEmpty(path))
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }

        private string? IzSacuvajHTML(bool temp)
        {
            var p    = _db.DobaviObrotiaPodatke();
            // Recomputes the amounts with the same formula as IzAzurirajIznose so that the file
            // matches the on-screen totals.
            decimal cijena = numCijena.Value;
            decimal pdvIzn = Math.Round(cijena * numPDV.Value / 100m, 2);
            decimal ukupno = cijena + pdvIzn;

            // In temp mode the name comes from the invoice number with slashes turned into dashes,
            // and a file of the same name is overwritten.
            string? path = temp
                ? Path.Combine(Path.GetTempPath(), "izlazni_" + txtBroj.Text.Replace("/", "-") + ".html")
                : null;

            if (!temp)
            {
                var sfd = new SaveFileDialog();
                sfd.Filter   = "HTML|*.html";
                sfd.FileName = "Izlazni_racun_" + txtBroj.Text.Replace("/", "-") + ".html";
                // Cancelling the dialog returns null before anything is written.
                if (sfd.ShowDialog() != DialogResult.OK) return null;
                path = sfd.FileName;
            }

            string html = IzGenerirajHTMLIzlazni(p, cijena, pdvIzn, ukupno);
            // path is non-null here, because it was set either in the temp branch or from the
            // dialog.
            File.WriteAllText(path!, html, System.Text.Encoding.UTF8);
            return path;
        }

        private string IzGenerirajHTMLIzlazni(ObrotiaPodaci p, decimal cijena, decimal pdvIzn, decimal ukupno)
        {
            // Interpolated verbatim string, so every literal CSS brace is doubled; undoing a
            // doubling stops it from compiling. All text from controls and seller data passes
            // through IzEsc, while amounts use N2 in the current culture. The single item row has
            // a fixed quantity of 1, so unit price and line amount are both the price, customer
            // VAT and ID lines are omitted when empty, and the note shows NabavnaVr minus
            // IspravkaVr, e.g. 5000 and 3000 give 2000 formatted with N2.
            return $@"<!DOCTYPE html>
<html lang='bs'><head><meta charset='UTF-8'>
<title>Izlazni račun {IzEsc(txtBroj.Text)}</title>
<style>
  body {{ font-family: Arial, sans-serif; font-size: 12px; margin: 20mm 15mm; color: #111; }}
  .header {{ display: flex; justify-content: space-between; margin-bottom: 8mm; }}
  .firma {{ font-size: 11px; }}
  .firma h2 {{ font-size: 16px; margin: 0 0 4px; color: #1e4073; }}
  .doc-title {{ text-align: right; }}
  .doc-title h1 {{ font-size: 22px; color: #1e4073; margin: 0; }}
  .doc-title .broj {{ font-size: 14px; font-weight: bold; }}
  .separator {{ border-top: 2px solid #1e4073; margin: 4mm 0; }}
  .stranke {{ display: flex; gap: 20mm; margin-bottom: 6mm; }}
  .stranka {{ flex: 1; border: 1px solid #ddd; padding: 8px; border-radius: 4px; }}
  .stranka h3 {{ font-size: 11px; color: #1e4073; margin: 0 0 5px; text-transform: uppercase; border-bottom: 1px solid #ddd; padding-bottom: 3px; }}
  table {{ width: 100%; border-collapse: collapse; margin: 5mm 0; }}
  th {{ background: #1e4073; color: white; padding: 6px 8px; text-align: left; font-size: 11px; }}
  td {{ padding: 5px 8px; border-bottom: 1px solid #eee; font-size: 11px; }}
  .iznosi {{ margin-left: auto; width: 60mm; margin-top: 4mm; }}
  .iznosi table {{ width: 100%; }}
  .iznosi td {{ border: none; padding: 3px 5px; }}
  .iznosi .total {{ font-weight: bold; font-size: 13px; background: #f0f4f8; color: #1e4073; }}
  .napomena {{ margin-top: 8mm; font-size: 10px; color: #555; }}
  .potpisi {{ display: flex; justify-content: space-between; margin-top: 15mm; }}
  .potpis {{ text-align: center; width: 55mm; border-top: 1px solid #333; padding-top: 3mm; font-size: 10px; }}
  @media print {{ body {{ margin: 0; }} button {{ display: none; }} }}
  .print-btn {{ background: #1e4073; color: white; border: none; padding: 8px 18px; cursor: pointer; border-radius: 4px; font-size: 13px; margin-bottom: 8mm; }}
</style></head><body>
<button class='print-btn' onclick='window.print()'>🖨️ Štampaj</button>

<div class='header'>
  <div class='firma'>
    <h2>{IzEsc(p.Naziv)}</h2>
    {IzEsc(p.Adresa)}{(p.Mjesto.Length > 0 ? ", " + IzEsc(p.Mjesto) : "")}<br>
    PDV broj: {IzEsc(p.PDVBroj)}<br>
    ID broj: {IzEsc(p.IDBroj)}
  </div>
  <div class='doc-title'>
    <h1>IZLAZNI RAČUN</h1>
    <div class='broj'>Broj: {IzEsc(txtBroj.Text)}</div>
    <div>Datum: {IzEsc(txtDatum.Text)}</div>
    <div>Mjesto: {IzEsc(txtMjesto.Text)}</div>
  </div>
</div>
<div class='separator'></div>

<div class='stranke'>
  <div class='stranka'>
    <h3>Prodavac (Isporučilac)</h3>
    <strong>{IzEsc(p.Naziv)}</strong><br>
    {IzEsc(p.Adresa)}{(p.Mjesto.Length > 0 ? ", " + IzEsc(p.Mjesto) : "")}<br>
    PDV: {IzEsc(p.PDVBroj)} &nbsp;|&nbsp; ID: {IzEsc(p.IDBroj)}
  </div>
  <div class='stranka'>
    <h3>Kupac (Primatelj)</h3>
    <strong>{IzEsc(txtKupacNazivTB.Text)}</strong><br>
    {IzEsc(txtKupacAdresa.Text)}<br>
    {(txtKupacPDV.Text.Length > 0 ? "PDV: " + IzEsc(txtKupacPDV.Text) + "&nbsp;|&nbsp;" : "")}
    {(txtKupacID.Text.Length > 0 ? "ID: " + IzEsc(txtKupacID.Text) : "")}
  </div>
</div>

<table>
  <tr>
    <th style='width:12%'>Inv. broj</th>
    <th style='width:45%'>Opis</th>
    <th style='width:12%' align='right'>Jed. cijena</th>
    <th style='width:8%' align='center'>Kol.</th>
    <th style='width:11%' align='right'>Iznos (KM)</th>
    <th style='width:12%' align='right'>PDV%</th>
  </tr>
  <tr>
    <td>{IzEsc(txtOSInvBroj.Text)}</td>
    <td>{IzEsc(txtOSNaziv.Text)}{(txtOSOpis.Text.Length > 0 ? "<br><small>" + IzEsc(txtOSOpis.Text) + "</small>" : "")}</td>
    <td align='right'>{cijena:N2}</td>
    <td align='center'>1</td>
    <td align='right'>{cijena:N2}</td>
    <td align='right'>{numPDV.Value:0}%</td>
  </tr>
</table>

<div class='iznosi'>
  <table>
    <tr><td>Iznos bez PDV:</td><td align='right'>{cijena:N2} KM</td></tr>
    <tr><td>PDV ({numPDV.Value:0}%):</td><td align='right'>{pdvIzn:N2} KM</td></tr>
    <tr class='total'><td>UKUPNO:</td><td align='right'>{ukupno:N2} KM</td></tr>
  </table>
</div>

<div class='napomena'>
  Predmet prodaje: Osnovno sredstvo<br>
  Nabavna vrijednost: {NabavnaVr:N2} KM &nbsp;|&nbsp; Ispravka vrijednosti: {IspravkaVr:N2} KM &nbsp;|&nbsp; Sadašnja vrijednost: {(NabavnaVr - IspravkaVr):N2} KM
</div>

<div class='potpisi'>
  <div class='potpis'>Predao / Izdao</div>
  <div class='potpis'>Primio / Kupac</div>
  <div class='potpis'>Finansijska služba</div>
</div>
</body></html>";
        }

        /// <summary>
        /// Replaces the XML special characters (&amp;, &lt;, &gt;, quotes, apostrophes) with
        /// entities so that entered text shows as text instead of being read as markup, e.g.
        /// A&amp;B becomes A&amp;amp;B; null becomes an empty string.
        /// </summary>
        private string IzEsc(string s)
            => System.Security.SecurityElement.Escape(s ?? "");

        /// <summary>
        /// Unlike IzL and IzTB, adds the heading to the panel itself and returns nothing.
        /// </summary>
        private void IzSekcijaLabel(Panel p, string text, int x, int y)
            => p.Controls.Add(new Label
            {
                Text = text, Location = new Point(x, y), AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 115)
            });

        /// <summary>
        /// Shifted 3 pixels down so that the label text sits level with the 23-pixel text box
        /// placed at the same y.
        /// </summary>
        private Label IzL(string t, int x, int y)
            => new Label { Text = t, Location = new Point(x, y + 3), AutoSize = true };

        private TextBox IzTB(int x, int y, int w)
            => new TextBox { Location = new Point(x, y), Width = w, Height = 23 };
    }
}
