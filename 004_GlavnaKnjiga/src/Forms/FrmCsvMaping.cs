/*
 * Lets the user map the columns of a bank CSV export to transaction fields and turns its rows into
 * BankTransakcija objects. The constructor reads only the first line to choose the separator and
 * the header. IzgradiUI builds one combo per field, and AutoMap preselects columns from header
 * keywords. Clicking the import button runs ParseCsv, which reads either a fixed tab layout or the
 * chosen columns, and keeps the list for DajTransakcije after the dialog closes.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Windows.Forms;
namespace NorneRia.Forms {
 /// <summary>Jedan red iz CSV-a vraćen kao generički DTO.</summary>
 internal class BankTransakcija {
  /// <summary>
  /// Stays today's date when the row's date is missing or can't be parsed.
  /// </summary>
  public DateTime Datum            { get; set; } = DateTime.Today;
  public string   Opis             { get; set; } = "";
  public string   Referenca        { get; set; } = "";
  public decimal  Iznos            { get; set; }
  public string   Racun            { get; set; } = "";
  public string   Smjer            { get; set; } = "U";   // default
 }
 internal class FrmCsvMaping : Form {
  private readonly string _path;
  private readonly string[] _zaglavlje;
  // comboboxi za mapiranje kolona
  private ComboBox cmbDatum, cmbOpis, cmbReferenca, cmbIznos, cmbSmjer;
  /// <summary>
  /// Null until the import button is clicked; DajTransakcije substitutes an empty list.
  /// </summary>
  private List<BankTransakcija> _rezultat;

  private char _separator = ';';   // default semicolon
  public FrmCsvMaping(string path)
  {
   _path = path;
   var first = File.ReadLines(path).FirstOrDefault() ?? "";
   // Tab wins over semicolon, and semicolon over comma, so a header containing both ';' and ','
   // splits on ';'. An empty file gives a comma and a single empty header entry.
   _separator = first.Contains('\t') ? '\t' : first.Contains(';') ? ';' : ',';
   _zaglavlje = first.Split(_separator);
   Text = "CSV maping kolona";
   Size = new Size(420, 350);
   StartPosition = FormStartPosition.CenterParent;
   Font = new Font("Segoe UI", 9f);

   IzgradiUI();
  }
  private void IzgradiUI()
  {
   int y = 12;
   // Entries read like "0: Datum". Item 0 of each combo is the placeholder, so item k always means
   // column k-1.
   var items = _zaglavlje.Select((h, i) => $"{i}: {h}").ToArray();
   // -- Datum --
   dodajPolje("Datum:", ref cmbDatum);
   // -- Opis --
   dodajPolje("Opis:", ref cmbOpis);
   // -- Referenca --
   dodajPolje("Referenca:", ref cmbReferenca);
   // -- Iznos --
   dodajPolje("Iznos:", ref cmbIznos);
   // -- Smjer --
   dodajPolje("Smjer (D/C):", ref cmbSmjer);
   // Must run after every combo exists, since it sets their SelectedIndex.
   AutoMap();
   // Dugmad
   var uvezi = new Button { Text = "✔  Uvezi", Left = 120, Top = y + 10, Width = 110, Height = 30,
    DialogResult = DialogResult.OK, BackColor = Color.FromArgb(15,109,56), ForeColor = Color.White,
    FlatStyle = FlatStyle.Flat };
   uvezi.FlatAppearance.BorderSize = 0;
   // Parses on click, and the button's DialogResult then closes the modal dialog, so the list is
   // ready for DajTransakcije.
   uvezi.Click += (s, e) => _rezultat = ParseCsv();
   Controls.Add(uvezi);
   var otkazi = new Button { Text = "Otkaži", Left = 240, Top = y + 10, Width = 90, Height = 30,
    DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
   Controls.Add(otkazi);
   // pomoćna lokalna funkcija
   void dodajPolje(string naziv, ref ComboBox cmb)
   {
    // y is shared with the enclosing method, so each call places its row 34 pixels below the
    // previous one, and the buttons land below the last row.
    Controls.Add(new Label { Text = naziv, Left = 16, Top = y + 3, Width = 100, AutoSize = true });
    cmb = new ComboBox { Left = 120, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
    cmb.Items.Add("-- nije --");
    cmb.Items.AddRange(items);
    cmb.SelectedIndex = 0;
    Controls.Add(cmb);
    y += 34;
   }
  }
  private void AutoMap()
  {
   // Prođi kroz zaglavlje i dodijeli tipične nazive
   for (int i = 0; i < _zaglavlje.Length; i++)
   {
    var h = _zaglavlje[i].ToLower();
    // i + 1 skips the placeholder item. Every column is tested, so a later matching header
    // overrides an earlier one, and one header can match several fields.
    if (h.Contains("dat"))    { cmbDatum.SelectedIndex      = i + 1; }
    if (h.Contains("opis") || h.Contains("nalog") || h.Contains("svrha")) { cmbOpis.SelectedIndex = i + 1; }
    if (h.Contains("ref"))    { cmbReferenca.SelectedIndex  = i + 1; }
    if (h.Contains("izn") || h.Contains("iznos") || h.Contains("amount")) { cmbIznos.SelectedIndex = i + 1; }
    // Plain substring checks, so any header containing "dc" maps here.
    if (h.Contains("smjer") || h.Contains("type") || h.Contains("dc"))   { cmbSmjer.SelectedIndex = i + 1; }
   }
  }

  private List<BankTransakcija> ParseCsv()
  {
   var lista = new List<BankTransakcija>();
   // Rows are decoded with code page 1250, while the header was read with File.ReadLines' default
   // encoding.
   var lines = File.ReadAllLines(_path, Encoding.GetEncoding(1250)); // Win-1250
   // Helvetia export has fixed column layout – no mapping UI needed
   bool isHelvetia = _zaglavlje.Length >= 10 && lines.Length > 1 && lines[1].Split('\t').Length >= 10;
   // The fixed layout is assumed when the header has at least 10 fields and the second line has at
   // least 10 tab-separated fields. That path starts at row 0, so the header is parsed too and is
   // kept only if its amount yields a nonzero value.
   for (int i = isHelvetia ? 0 : 1; i < lines.Length; i++)   // preskoči header za non-Helvetia
   {
    if (string.IsNullOrWhiteSpace(lines[i])) continue;
    var kolone = lines[i].Split(_separator);
    var bt = new BankTransakcija();
    try
    {
     if (isHelvetia && kolone.Length >= 10)
     {
      // 0:C/D 1:Datum 2:Referenca 3:Protu-korisnik 4:Protu-račun 5:IBAN 6:Tip platbe 7:Debet/Kredit 8:Detalji 9:Svrha 10:Valuta 11:Iznos
      var cd = kolone[0].Trim();
      // Only a literal "-" marks outgoing; any other value, including empty, is incoming.
      bt.Smjer      = cd == "-" ? "I" : "U";  // "-" = izlaz, inače ulaz
      if (DateTime.TryParse(kolone[1].Trim(), out var dH)) bt.Datum = dH;
      bt.Referenca = kolone.Length > 2 ? kolone[2].Trim() : "";
      bt.Opis      = kolone.Length > 9 ? kolone[9].Trim() : "";   // Svrha
      if (string.IsNullOrEmpty(bt.Opis) && kolone.Length > 8) bt.Opis = kolone[8].Trim(); // Detalji fallback
      // Iznos je u koloni 11, inače u zadnjoj koloni
      var iznosStr = kolone.Length > 11 ? kolone[11].Trim() : kolone[kolone.Length-1].Trim();
      // With 12 or more columns the amount is column 11, otherwise the last column. The sign is
      // dropped because direction comes from column 0.
      if (decimal.TryParse(NormalizirajIznos(iznosStr),
        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var i2))
       bt.Iznos = Math.Abs(i2);
     }
     else
     {
      // Generička maping logika
      if (cmbDatum.SelectedIndex > 0 && cmbDatum.SelectedIndex <= kolone.Length
       && DateTime.TryParse(kolone[cmbDatum.SelectedIndex - 1], out var dGen)) bt.Datum = dGen;
      // Each field uses its column only when one is selected and present in this row, so shorter
      // rows keep the defaults.
      if (cmbOpis.SelectedIndex > 0 && cmbOpis.SelectedIndex <= kolone.Length)
       bt.Opis = kolone[cmbOpis.SelectedIndex - 1];
      if (cmbReferenca.SelectedIndex > 0 && cmbReferenca.SelectedIndex <= kolone.Length)
       bt.Referenca = kolone[cmbReferenca.SelectedIndex - 1];
      if (cmbIznos.SelectedIndex > 0 && cmbIznos.SelectedIndex <= kolone.Length
       && decimal.TryParse(NormalizirajIznos(kolone[cmbIznos.SelectedIndex - 1]),
              System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var iGen))
       bt.Iznos = Math.Abs(iGen);
      if (cmbSmjer.SelectedIndex > 0 && cmbSmjer.SelectedIndex <= kolone.Length)
      {
       var sm = kolone[cmbSmjer.SelectedIndex - 1].Trim().ToUpper();   // D/debit/isplata/"-" = izlaz
       // Example: "DEBIT" or "ISPLATA" become I, while "CREDIT" or "UPLATA" become U.
       bt.Smjer = sm.StartsWith("D") || sm.StartsWith("I") || sm == "-" ? "I" : "U";
      }
     }
     // Rows with a zero or unparsed amount are dropped, and any exception skips just that row.
     if (bt.Iznos > 0) lista.Add(bt);
    }
    catch { /* preskoči problematični red */ }
   }
   return lista;
  }
  // Zadnji od ',' i '.' je decimalni separator, drugi je separator tisućica
  private static string NormalizirajIznos(string s)
  {
   s = s.Trim();
   // Example: in "1.234,56" the comma comes last, so dots are removed and the comma becomes a
   // point, giving "1234.56". "1,234.56" just loses its commas. With neither mark, both indexes
   // are -1 and the string stays unchanged.
   return s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(",", ".") : s.Replace(",", "");
  }
  /// <summary>Vraća parsirane transakcije nakon što je uzet dijalog.</summary>
  public List<BankTransakcija> DajTransakcije() => _rezultat ?? new List<BankTransakcija>();
 }
}
