/*
 * Builds printable previews of employment papers for one payroll contract: contracts, decisions,
 * certificates, requests and official insurance or tax forms. On load, the window fetches company
 * print data, the contract's worker and up to three recent locked payroll amounts, then renders
 * the document picked in the list box. Every list selection change or edit to the document number
 * rebuilds the whole FlowDocument from scratch through Build and CreateDocument. CreateDocument
 * writes free-text documents itself and hands the seven form tags to CreateOfficialForm. The small
 * helpers P, Header, AddParties, Sign and FieldTable append blocks in call order, so the order of
 * calls is the order on the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class PayrollDocumentsWindow : Window
    {
        /// <summary>
        /// Contract the window was opened for; it supplies the worker ID, dates, hours, gross pay
        /// and job title to every document.
        /// </summary>
        private readonly PayrollContractRow _contract;
        /// <summary>
        /// Service instance used only during loading to read workers and payroll calculations.
        /// </summary>
        private readonly PayrollService _svc = new PayrollService();

        /// <summary>
        /// Worker whose ID matches the contract's RadnikID; it stays null if no match was loaded,
        /// and Build then renders nothing.
        /// </summary>
        private talriNix.Models.PayrollWorker? _worker;
        /// <summary>
        /// Company print data, possibly null; every use goes through ?. so missing company data
        /// prints as empty text.
        /// </summary>
        private PayrollCompanyPrintInfo? _company;

        /// <summary>
        /// Keeps the contract and defers all data loading to the Loaded event, so the constructor
        /// does no I/O.
        /// </summary>
        public PayrollDocumentsWindow(PayrollContractRow contract)
        {
            InitializeComponent();
            _contract = contract;
            // Loading is async and needs the controls to exist, so it runs after the window is
            // shown and not in the constructor.
            Loaded += LoadedAsync;
        }

        /// <summary>
        /// Up to three (period, gross, net) entries for the income certificate, newest first; empty
        /// when nothing was found or loading failed.
        /// </summary>
        private List<(string period, decimal bruto, decimal neto)> _primanja = new();

        /// <summary>
        /// The order matters: company, then worker, then income history must all be in place before
        /// the first Build. Any exception is shown in a message box, and the preview stays empty.
        /// </summary>
        private async void LoadedAsync(object s, RoutedEventArgs e)
        {
            try
            {
                _company = await PayrollReportsService.GetCompanyInfoAsync();
                var workers = await _svc.GetWorkersAsync(true);
                // Workers are read with the flag set to true and matched by ID. No match leaves
                // _worker null, and Build then returns without a document.
                _worker = workers.FirstOrDefault(x => x.ID == _contract.RadnikID);
                // The income list must be ready before Build runs, because the potvrda_primanja
                // table reads _primanja only once, at render time.
                await LoadPrimanjaAsync();
                txtWorker.Text = $"{_contract.Radnik} • {_contract.TipUgovora} • {_contract.Status}";
                // Default document number is year and contract ID padded to three digits: ID 7
                // gives "-007" after the year, while ID 1234 keeps all four digits. Setting the
                // text may raise Number_Changed.
                txtNumber.Text = $"{DateTime.Today.Year}-{_contract.ID:000}";
                // Choosing index 0 raises no selection change if the index is already 0, so the
                // explicit Build below makes sure a first document appears.
                lstDocs.SelectedIndex = 0;
                Build();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Makes one table row of three centred, thin-bordered cells from the given texts. With
        /// bold set, each text is wrapped in Bold, which is how the income table draws its header
        /// row.
        /// </summary>
        internal static System.Windows.Documents.TableRow Row(string a, string b, string c, bool bold = false)
        {
            var r = new System.Windows.Documents.TableRow();
            foreach (var t in new[] { a, b, c })
            {
                System.Windows.Documents.Inline inline = bold ? new System.Windows.Documents.Bold(new System.Windows.Documents.Run(t)) : new System.Windows.Documents.Run(t);
                var para = new System.Windows.Documents.Paragraph(inline) { Margin = new System.Windows.Thickness(2), TextAlignment = System.Windows.TextAlignment.Center };
                r.Cells.Add(new System.Windows.Documents.TableCell(para) { BorderBrush = System.Windows.Media.Brushes.Black, BorderThickness = new System.Windows.Thickness(0.7), Padding = new System.Windows.Thickness(3) });
            }
            return r;
        }
        /// <summary>
        /// Collects the worker's gross and net pay from locked calculations, up to 12 taken newest
        /// first by year, then month. Items are fetched per calculation and the loop stops once
        /// three matches exist. If the worker appears in only two of those 12, the list holds two
        /// entries.
        /// </summary>
        private async Task LoadPrimanjaAsync()
        {
            try
            {
                var list = new List<(string period, decimal bruto, decimal neto)>();
                // Only calculations whose status equals "Zaključan" are used; the Take(12) caps
                // how many calculations are searched, not how many rows are shown.
                var calcs = (await _svc.GetCalculationsAsync()).Where(c => c.Status == "Zaključan")
                    .OrderByDescending(c => c.Godina).ThenByDescending(c => c.Mjesec).Take(12).ToList();
                foreach (var calc in calcs)
                {
                    // The check comes before fetching items, so no further service call is made
                    // once three periods are found.
                    if (list.Count >= 3) break;
                    // Only the first item for this worker in each calculation counts; calculations
                    // without the worker are skipped.
                    var it = (await _svc.GetCalculationItemsAsync(calc.ID)).FirstOrDefault(x => x.RadnikID == _contract.RadnikID);
                    if (it != null) list.Add((calc.Period, it.Bruto, it.NetoZaIsplatu));
                }
                // The field is replaced only after the loop finishes, so a failure part-way never
                // leaves a partial list.
                _primanja = list;
            }
            catch { _primanja = new List<(string, decimal, decimal)>(); }
        }

        /// <summary>
        /// Reads the document key from the selected ListBoxItem's Tag; with no selection or no tag,
        /// the default is the indefinite-term contract.
        /// </summary>
        private string SelectedTag()
        {
            return (lstDocs.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "ugovor_neodredjeno";
        }

        /// <summary>
        /// Selection changes during window construction are ignored; once loaded, each change
        /// rebuilds the preview.
        /// </summary>
        private void Doc_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded) Build();
        }

        /// <summary>
        /// Edits to the document number rebuild at once, so the header always shows the current
        /// text.
        /// </summary>
        private void Number_Changed(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsLoaded) Build();
        }

        /// <summary>
        /// Refreshes the title and entity line, then swaps in a newly built document. Nothing is
        /// done until a worker was found, which also lets CreateDocument use _worker! without a
        /// null check.
        /// </summary>
        private void Build()
        {
            if (_worker == null) return;
            var tag = SelectedTag();
            // The title shown above the preview is the list item's content, falling back to
            // "Dokument"; this same text is passed to the print preview.
            txtTitle.Text = ((lstDocs.SelectedItem as ListBoxItem)?.Content?.ToString()) ?? "Dokument";
            txtInfo.Text = $"Entitet: {_worker.Entitet} • Podaci iz ugovora od {_contract.DatumOd:dd.MM.yyyy}";
            reader.Document = CreateDocument(tag);
        }

        /// <summary>
        /// Starts a page-sized document with its bold centred title as the first block. The size
        /// 793.7 × 1122.5 at 96 units per inch equals 210 × 297 mm. The compact variant (Arial 9,
        /// padding 28, title 16) is used for the dense official forms; otherwise Times New Roman 15
        /// with padding 62 and title 20.
        /// </summary>
        private System.Windows.Documents.FlowDocument NewDoc(string title, bool compact = false)
        {
            var d = new System.Windows.Documents.FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily(compact ? "Arial" : "Times New Roman"),
                FontSize = compact ? 9 : 15,
                PageWidth = 793.7,
                PageHeight = 1122.5,
                PagePadding = new System.Windows.Thickness(compact ? 28 : 62),
                ColumnWidth = double.PositiveInfinity
            };
            d.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(title)))
            {
                FontSize = compact ? 16 : 20,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });
            return d;
        }

        /// <summary>
        /// Appends one justified paragraph. A non-blank head is written in bold on its own line
        /// above the text; an empty head, as used for the place-and-date line, gives plain text
        /// only.
        /// </summary>
        private void P(System.Windows.Documents.FlowDocument d, string head, string text)
        {
            var p = new System.Windows.Documents.Paragraph { Margin = new System.Windows.Thickness(0, 7, 0, 4), TextAlignment = System.Windows.TextAlignment.Justify };
            if (!string.IsNullOrWhiteSpace(head)) p.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(head + "\n")));
            p.Inlines.Add(new System.Windows.Documents.Run(text));
            d.Blocks.Add(p);
        }

        /// <summary>
        /// Builds a borderless two-column band with company name, address and JIB on the left, and
        /// number, today's date and the worker's entity on the right in a fixed 210-wide column.
        /// </summary>
        private void Header(System.Windows.Documents.FlowDocument d, string br)
        {
            var c = _company;
            var t = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            t.Columns.Add(new System.Windows.Documents.TableColumn());
            t.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(210) });
            var g = new System.Windows.Documents.TableRowGroup();
            var r = new System.Windows.Documents.TableRow();
            // With no company data the ?. operators yield null, which interpolation prints as
            // empty, so the labels still appear with blank values.
            r.Cells.Add(Cell($"{c?.Naziv}\n{c?.Adresa} {c?.Mjesto}\nJIB: {c?.JIB}", true));
            r.Cells.Add(Cell($"Broj: {br}\nDatum: {DateTime.Today:dd.MM.yyyy}\nEntitet: {_worker?.Entitet}", false, System.Windows.TextAlignment.Right));
            g.Rows.Add(r);
            t.RowGroups.Add(g);
            // Inserted before the first block, which at this point is the title from NewDoc, so
            // the header sits above the title.
            d.Blocks.InsertBefore(d.Blocks.FirstBlock, t);
        }

        /// <summary>
        /// Cell for the header band with a transparent border, so the table lays out text without
        /// drawing lines.
        /// </summary>
        private static System.Windows.Documents.TableCell Cell(string text, bool bold = false, System.Windows.TextAlignment align = System.Windows.TextAlignment.Left)
        {
            var p = new System.Windows.Documents.Paragraph { Margin = new System.Windows.Thickness(3), TextAlignment = align };
            p.Inlines.Add(bold ? new System.Windows.Documents.Bold(new System.Windows.Documents.Run(text)) : new System.Windows.Documents.Run(text));
            return new System.Windows.Documents.TableCell(p) { BorderBrush = System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(2) };
        }

        /// <summary>
        /// Appends a two-column table of boxed party details, employer on the left and worker on
        /// the right; missing values print as empty through ?..
        /// </summary>
        private void AddParties(System.Windows.Documents.FlowDocument d)
        {
            var t = new System.Windows.Documents.Table { CellSpacing = 6, Margin = new System.Windows.Thickness(0, 8, 0, 10) };
            t.Columns.Add(new System.Windows.Documents.TableColumn());
            t.Columns.Add(new System.Windows.Documents.TableColumn());
            var g = new System.Windows.Documents.TableRowGroup();
            var r = new System.Windows.Documents.TableRow();
            r.Cells.Add(Box($"POSLODAVAC\n{_company?.Naziv}\n{_company?.Adresa}, {_company?.Mjesto}\nJIB: {_company?.JIB}\nOdgovorno lice: {_company?.OdgovornoLice}"));
            r.Cells.Add(Box($"RADNIK\n{_worker?.Ime} {_worker?.Prezime}\nJMBG: {_worker?.JMBG}\nPrebivalište: {_worker?.Adresa}, {_worker?.Grad}"));
            g.Rows.Add(r);
            t.RowGroups.Add(g);
            d.Blocks.Add(t);
        }

        /// <summary>
        /// Grey-bordered cell used for the party boxes.
        /// </summary>
        private static System.Windows.Documents.TableCell Box(string text)
        {
            var p = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { Margin = new System.Windows.Thickness(4) };
            return new System.Windows.Documents.TableCell(p) { BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(6) };
        }

        private void Sign(System.Windows.Documents.FlowDocument d, bool worker = true)
        {
            var t = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0, 38, 0, 0) };
            t.Columns.Add(new System.Windows.Documents.TableColumn());
            t.Columns.Add(new System.Windows.Documents.TableColumn());
            var g = new System.Windows.Documents.TableRowGroup();
            var r = new System.Windows.Documents.TableRow();
            r.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("____________________________\nPOSLODAVAC")) { TextAlignment = System.Windows.TextAlignment.Center }));
            r.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(worker ? "____________________________\nRADNIK" : "____________________________\nPODNOSILAC")) { TextAlignment = System.Windows.TextAlignment.Center }));
            g.Rows.Add(r);
            t.RowGroups.Add(g);
            d.Blocks.Add(t);
        }

        /// <summary>
        /// Right-aligned signature block for the employer only, with a stamp marker and the
        /// company's responsible person's name below the line.
        /// </summary>
        private void SignEmployer(System.Windows.Documents.FlowDocument d)
        {
            d.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("M.P.\n\n____________________________\nOdgovorno lice poslodavca\n" + _company?.OdgovornoLice))
            {
                TextAlignment = System.Windows.TextAlignment.Right,
                Margin = new System.Windows.Thickness(0, 38, 0, 0)
            });
        }

        /// <summary>
        /// Right-aligned signature line under the worker's full name. By default it also appends a
        /// blank receipt section for the employer, which every request document in this file uses.
        /// </summary>
        private void SignWorkerOnly(System.Windows.Documents.FlowDocument d, bool receipt = true)
        {
            d.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("____________________________\n" + _worker?.Ime + " " + _worker?.Prezime))
            {
                TextAlignment = System.Windows.TextAlignment.Right,
                Margin = new System.Windows.Thickness(0, 38, 0, 0)
            });
            if (receipt)
                P(d, "Prijem kod poslodavca", "Primljeno dana: ____________   Primio/la: ____________________________   Broj protokola: __________");
        }

        /// <summary>
        /// Place is the company's town and the date is always today's, so reprinting on another day
        /// changes the date.
        /// </summary>
        private string PlaceDate() => $"{_company?.Mjesto}, {DateTime.Today:dd.MM.yyyy}";

        /// <summary>
        /// Counts as federal for any entity other than "RS" or "BD", including a missing worker or
        /// empty entity. This choice drives the legal-remedy text, the probation clause and the
        /// form banner.
        /// </summary>
        private bool IsFbih => _worker?.Entitet != "RS" && _worker?.Entitet != "BD";

        /// <summary>
        /// Returns the legal-remedy paragraph, always ending with the law's name in parentheses.
        /// For the federal case the deadlines are spelled out (30 days to ask the employer, then 90
        /// days to sue). Otherwise it only refers to the applicable law.
        /// </summary>
        private string Pouka(string zakon)
        {
            if (!IsFbih)
                return "Radnik koji smatra da mu je povrijeđeno pravo iz radnog odnosa može zaštitu tog prava tražiti u rokovima i na način propisan mjerodavnim zakonom (" + zakon + ").";
            return "Radnik koji smatra da mu je poslodavac povrijedio pravo iz radnog odnosa može u roku od 30 dana od dostave odluke, odnosno od saznanja za povredu prava, zahtijevati od poslodavca ostvarivanje tog prava. Ako poslodavac u roku od 30 dana od podnošenja zahtjeva ne udovolji zahtjevu, radnik može u daljnjem roku od 90 dana podnijeti tužbu nadležnom sudu (" + zakon + ").";
        }

        /// <summary>
        /// Maps the tag to a title and builds the document. The seven official-form tags go to
        /// CreateOfficialForm; every other tag gets a header, then contract clauses or one of the
        /// switch cases. An unknown tag yields title "DOKUMENT" with the header only, because no
        /// case matches.
        /// </summary>
        private System.Windows.Documents.FlowDocument CreateDocument(string tag)
        {
            // These tags need the compact form layout, so they return before any header or party
            // block is added.
            if (tag is "js3100" or "js3120" or "js3540" or "js3100e" or "asd1032" or "prijava_radnik" or "odjava_radnik")
                return CreateOfficialForm(tag);
            string title = tag switch
            {
                "ugovor_neodredjeno" => "UGOVOR O RADU NA NEODREĐENO VRIJEME",
                "ugovor_odredjeno" => "UGOVOR O RADU NA ODREĐENO VRIJEME",
                "ugovor_probni" => "UGOVOR O RADU — PROBNI RAD",
                "ugovor_nepuno" => "UGOVOR O RADU S NEPUNIM RADNIM VREMENOM",
                "ugovor_direktor" => "UGOVOR O RADU DIREKTORA",
                "ugovor_pripravnik" => "UGOVOR O RADU PRIPRAVNIKA",
                "anex_ugovora" => "ANEX UGOVORA O RADU",
                "odluka_plata" => "ODLUKA O PROMJENI / POVEĆANJU PLATE",
                "odluka_godisnji" => "RJEŠENJE O KORIŠTENJU GODIŠNJEG ODMORA",
                "odluka_prestanak" => "RJEŠENJE O PRESTANKU RADNOG ODNOSA",
                "odluka_prekovremeni" => "ODLUKA O PREKOVREMENOM RADU",
                "odluka_sluzbenput" => "PUTNI NALOG / ODLUKA O SLUŽBENOM PUTU",
                "potvrda_zaposlenje" => "POTVRDA O ZAPOSLENJU",
                "potvrda_primanja" => "POTVRDA O PRIMANJIMA",
                "zahtjev_godisnji" => "ZAHTJEV ZA KORIŠTENJE GODIŠNJEG ODMORA",
                "zahtjev_potvrda" => "MOLBA ZA IZDAVANJE POTVRDE",
                "zahtjev_neplaceno" => "ZAHTJEV ZA NEPLAĆENO ODSUSTVO",
                "rjesenje_odsustvo" => "RJEŠENJE O PLAĆENOM / NEPLAĆENOM ODSUSTVU",
                "otkaz_radnik" => "IZJAVA O OTKAZU UGOVORA O RADU (OTKAZ RADNIKA)",
                "sporazum_prestanak" => "SPORAZUM O PRESTANKU RADNOG ODNOSA",
                "opomena" => "PISMENA OPOMENA PRIJE OTKAZA",
                _ => "DOKUMENT"
            };

            var d = NewDoc(title);
            // A blank or whitespace document number falls back to the same year-ID default as at
            // load time, so the header never shows "Broj: " alone.
            Header(d, string.IsNullOrWhiteSpace(txtNumber.Text) ? $"{DateTime.Today.Year}-{_contract.ID:000}" : txtNumber.Text);
            string radnik = _worker!.Ime + " " + _worker.Prezime;
            // Law name by entity: "RS" and "BD" get their own law, and every other value gets the
            // Federation law, matching IsFbih.
            string zakon = _worker.Entitet == "RS" ? "Zakon o radu Republike Srpske" :
                           _worker.Entitet == "BD" ? "Zakon o radu Brčko distrikta BiH" : "Zakon o radu Federacije BiH";

            // All tags starting with "ugovor_" share one clause set; the variants only swap or add
            // single articles.
            if (tag.StartsWith("ugovor_"))
            {
                bool nepuno = tag == "ugovor_nepuno";
                AddParties(d);
                // The term sentence depends on both the end date and the tag. With no DatumDo and
                // any tag but ugovor_odredjeno, it is indefinite. Otherwise it is fixed-term up to
                // DatumDo, or a blank line when ugovor_odredjeno has no end date.
                P(d, "Član 1. — Zasnivanje radnog odnosa", $"Radnik {radnik}, JMBG {_worker.JMBG}, sa prebivalištem u {_worker.Adresa}, {_worker.Grad}, zasniva radni odnos kod poslodavca {_company?.Naziv}, počev od {_contract.DatumOd:dd.MM.yyyy}. " + (_contract.DatumDo == null && tag != "ugovor_odredjeno" ? "Radni odnos se zasniva na neodređeno vrijeme." : "Radni odnos se zasniva na određeno vrijeme i traje do " + (_contract.DatumDo?.ToString("dd.MM.yyyy") ?? "__________") + "."));
                P(d, "Član 2. — Mjesto rada, radno mjesto i opis poslova", $"Mjesto rada je {_company?.Adresa}, {_company?.Mjesto}. Radnik se raspoređuje na radno mjesto: {_contract.RadnoMjesto}. Zanimanje: {_worker.Zanimanje}. Stručna sprema: {_worker.StrucnaSprema}. Kratak opis poslova: ______________________________________________. Poslodavac može radnika privremeno rasporediti na drugo mjesto rada ili druge poslove samo u slučajevima i na način predviđen zakonom.");
                // Only the probation contract gets article 3, and its wording depends on IsFbih.
                if (tag == "ugovor_probni") P(d, "Član 3. — Probni rad", IsFbih
                    ? "Ugovara se probni rad u trajanju od 3 (tri) mjeseca, što ne prelazi zakonski maksimum od 6 (šest) mjeseci. Ako ugovor prestane prije isteka probnog rada, otkazni rok iznosi 7 (sedam) dana. Ocjenu radne sposobnosti radnika daje poslodavac."
                    : "Ugovara se probni rad u trajanju od 3 (tri) mjeseca, u skladu sa zakonom. Otkazni rok i ostala prava za vrijeme probnog rada određuju se prema mjerodavnom zakonu.");
                // Trainee and director contracts each add their own extra article (3a or 3b); the
                // other contract types skip both.
                if (tag == "ugovor_pripravnik") P(d, "Član 3a. — Pripravnički staž", "Radnik zasniva radni odnos kao pripravnik radi osposobljavanja za samostalan rad u struci, prema programu osposobljavanja poslodavca. Trajanje pripravničkog staža: __________ mjeseci. Mentor: ______________________. Po isteku staža pripravnik polaže pripravnički/stručni ispit u skladu sa zakonom i aktima poslodavca.");
                if (tag == "ugovor_direktor") P(d, "Član 3b. — Ovlaštenja i odgovornost", "Radnik obavlja poslove direktora u skladu sa statutom/osnivačkim aktom poslodavca i zakonom, u okviru ovlaštenja koja mu daju osnivač odnosno skupština. Posebna prava i obaveze: ______________________________.");
                // Part-time contracts leave the weekly hours blank and print only the monthly
                // fund. Full-time ones state 40 hours a week plus the worker's daily hours and
                // minutes.
                P(d, "Član 4. — Radno vrijeme", nepuno
                    ? $"Radnik radi u nepunom radnom vremenu od ______ sati sedmično, odnosno {_contract.BrojSati} sati mjesečno. Raspored radnog vremena: ______________________."
                    : $"Radnik radi u punom radnom vremenu od 40 sati sedmično (fond: {_contract.BrojSati} sati mjesečno). Dnevno radno vrijeme: {_worker.DnevnoRadnoSati} sati i {_worker.DnevnoRadnoMinuta} minuta. Raspored radnog vremena utvrđuje poslodavac u skladu sa zakonom.");
                // Gross pay is printed with N2, giving two decimals and the current culture's
                // group separators.
                P(d, "Član 5. — Plata i naknade", $"Radniku pripada bruto plata u iznosu od {_contract.PlataBruto:N2} KM mjesečno. Iz bruto plate poslodavac obračunava i uplaćuje doprinose i porez na dohodak u skladu sa zakonom, a radniku isplaćuje neto iznos. Plata se isplaćuje najkasnije do ______ u mjesecu za prethodni mjesec. Radnik ima pravo na naknade (topli obrok, prevoz, regres) i uvećanje plate za prekovremeni, noćni rad i rad u dane praznika, u skladu sa zakonom, kolektivnim ugovorom i pravilnikom o radu.");
                P(d, "Član 6. — Godišnji odmor", "Radnik ima pravo na plaćeni godišnji odmor u trajanju od najmanje 20 radnih dana u kalendarskoj godini, odnosno u dužini utvrđenoj kolektivnim ugovorom ili pravilnikom o radu ako je povoljnija. Radnik stiče pravo na godišnji odmor i srazmjerni dio u skladu sa zakonom.");
                P(d, "Član 7. — Prestanak ugovora i otkazni rok", "Ugovor o radu prestaje u slučajevima i na način propisan zakonom (sporazum, otkaz, istek vremena i dr.). Otkazni rok iznosi ______ dana i ne može biti kraći od zakonom propisanog. Otkaz se daje u pisanoj formi.");
                P(d, "Član 8. — Forma ugovora i primjena propisa", "Ugovor je sačinjen u pisanoj formi u 2 (dva) istovjetna primjerka, po jedan za svaku stranu. Radnik će primjerak ugovora dobiti najkasnije prvog dana rada. Na sva pitanja koja nisu uređena ovim ugovorom primjenjuju se " + zakon + ", kolektivni ugovor i pravilnik o radu poslodavca.");
                // Place-and-date line, then both parties' signatures; contracts return here and
                // skip the switch below.
                P(d, "", "U " + PlaceDate()); Sign(d);
                return d;
            }

            switch (tag)
            {
                // Annex: the party boxes, then the contract's current pay, job and hours as the
                // new terms, effective from the contract's start date.
                case "anex_ugovora":
                    AddParties(d);
                    P(d, "Član 1. — Predmet anexa", $"Ovim aneksom mijenjaju se odredbe ugovora o radu radnika {radnik}, JMBG {_worker.JMBG}, zaključenog dana ______________, broj ______. Nova bruto plata: {_contract.PlataBruto:N2} KM; radno mjesto: {_contract.RadnoMjesto}; fond sati: {_contract.BrojSati} h/mj.");
                    P(d, "Član 2. — Ostale odredbe", "Sve ostale odredbe osnovnog ugovora ostaju nepromijenjene. Anex je sačinjen u pisanoj formi uz saglasnost obje strane.");
                    P(d, "Član 3. — Stupanje na snagu", $"Anex se primjenjuje od {_contract.DatumOd:dd.MM.yyyy}. Sačinjen je u 2 (dva) istovjetna primjerka.");
                    P(d, "", "U " + PlaceDate()); Sign(d);
                    break;
                // Employer decisions such as this one end with the legal remedy for the worker's
                // entity and only the employer's signature.
                case "odluka_plata":
                    P(d, "ODLUKA", $"Radniku {radnik}, JMBG {_worker.JMBG}, na radnom mjestu {_contract.RadnoMjesto}, utvrđuje se nova bruto plata u iznosu od {_contract.PlataBruto:N2} KM mjesečno, počev od {_contract.DatumOd:dd.MM.yyyy}.");
                    P(d, "Obrazloženje", "Odluka se donosi radi usklađivanja plate sa ugovorom o radu, pravilnikom o radu i kolektivnim ugovorom. Razlog izmjene: ______________________________.");
                    P(d, "Dostava", "Odluka se dostavlja radniku, računovodstvu i personalnom dosijeu.");
                    P(d, "Pravna pouka", Pouka(zakon));
                    P(d, "", "U " + PlaceDate()); SignEmployer(d);
                    break;
                // Leave decision: the dates and day counts are left blank to be filled by hand; a
                // worker receipt line follows the employer's signature.
                case "odluka_godisnji":
                    P(d, "RJEŠENJE", $"Radniku {radnik}, JMBG {_worker.JMBG}, na radnom mjestu {_contract.RadnoMjesto}, odobrava se korištenje godišnjeg odmora za ______ godinu u trajanju od ______ radnih dana, u periodu od __________ do __________, s povratkom na posao dana __________.");
                    P(d, "Dio odmora", "☐ Godišnji odmor se koristi u cjelini   ☐ Godišnji odmor se koristi u dijelovima (prvi dio: ______ radnih dana, ostatak do ________ ). Ukupno pripada ______ radnih dana, ranije iskorišteno ______, preostalo ______.");
                    P(d, "Naknada plate", "Za vrijeme godišnjeg odmora radniku pripada naknada plate u visini utvrđenoj zakonom, kolektivnim ugovorom i pravilnikom o radu.");
                    P(d, "Obrazloženje", "Rješenje je doneseno na osnovu plana korištenja godišnjih odmora, zahtjeva radnika i potreba procesa rada.");
                    P(d, "Pravna pouka", Pouka(zakon));
                    P(d, "", "U " + PlaceDate()); SignEmployer(d);
                    P(d, "Prijem rješenja", "Rješenje primio/la radnik dana: ____________   Potpis: ____________________________");
                    break;
                // The end date is the contract's DatumDo, or today's date when the contract has
                // none.
                case "odluka_prestanak":
                    P(d, "RJEŠENJE", $"Radniku {radnik}, JMBG {_worker.JMBG}, na radnom mjestu {_contract.RadnoMjesto}, prestaje radni odnos dana {_contract.DatumDo ?? DateTime.Today:dd.MM.yyyy}.");
                    P(d, "Osnov prestanka", "☐ istek vremena na koje je zasnovan radni odnos   ☐ sporazum stranaka   ☐ otkaz radnika   ☐ otkaz poslodavca   ☐ drugi osnov: ______________________  (član/osnov zakona: ______________).");
                    P(d, "Obrazloženje", "Razlog prestanka radnog odnosa: ______________________________________________. Kod otkaza poslodavca navode se činjenice i dokazi koji opravdavaju otkaz, a ako je otkaz zbog ponašanja ili rada radnika, potrebno je dokazati da je radniku omogućeno da iznese odbranu i da je prethodno upozoren (opomena).");
                    P(d, "Otkazni rok", "Otkazni rok iznosi ______ dana i teče od dana dostave rješenja. ☐ Radnik se oslobađa obaveze rada u toku otkaznog roka.");
                    P(d, "Obaveze poslodavca", "Radniku se obračunavaju i isplaćuju dospjela plata, naknade, naknada za neiskorišteni godišnji odmor i druga prava (uključujući otpremninu ako je zakonom ili aktom poslodavca predviđena), te se izdaje potvrda o zaposlenju i vrši odjava s osiguranja u zakonskom roku.");
                    P(d, "Obaveze radnika", "Radnik predaje sredstva, opremu i dokumentaciju poslodavca.");
                    P(d, "Pravna pouka", Pouka(zakon));
                    P(d, "", "U " + PlaceDate()); SignEmployer(d);
                    P(d, "Prijem rješenja", "Rješenje primio/la radnik dana: ____________   Potpis: ____________________________");
                    break;
                // Overtime order: blank period and hours, signed by both parties through Sign.
                case "odluka_prekovremeni":
                    P(d, "ODLUKA", $"Radniku {radnik}, radno mjesto {_contract.RadnoMjesto}, nalaže se prekovremeni rad u periodu od __________ do __________, ukupno ______ sati, zbog ______________________________ (vanredni povećani obim posla / nepredviđeni poslovi).");
                    P(d, "Ograničenja", "Prekovremeni rad ne može trajati duže od zakonom dozvoljenog broja sati sedmično i godišnje. Maloljetnici, trudnice i drugi radnici zaštićeni zakonom ne mogu raditi prekovremeno.");
                    P(d, "Naknada", "Prekovremeni rad se uvećano plaća prema zakonu, kolektivnom ugovoru i pravilniku o radu.");
                    P(d, "", "U " + PlaceDate()); Sign(d);
                    break;
                // Travel order and its cost sheet are mostly blank lines to fill in by hand, with
                // only the worker and job filled from data.
                case "odluka_sluzbenput":
                    P(d, "PUTNI NALOG", $"Radnik: {radnik}\nRadno mjesto: {_contract.RadnoMjesto}\nDestinacija: __________________________\nSvrha putovanja: __________________________\nDatum polaska: __________  Datum povratka: __________\nPrevozno sredstvo: ☐ vlastiti automobil  ☐ autobus  ☐ avion  ☐ ostalo\nAkontacija: __________ KM");
                    P(d, "OBRAČUN TROŠKOVA", "Prevoz: __________ KM\nDnevnica: __________ KM\nSmještaj: __________ KM\nOstalo: __________ KM\nUKUPNO: __________ KM");
                    P(d, "", "U " + PlaceDate()); Sign(d);
                    break;
                // The employment certificate uses the worker's own hire date, not the contract
                // start. The term clause follows DatumDo. Hours of 160 or more per month read as
                // full time; for example 120 prints "120 sati mjesečno".
                case "potvrda_zaposlenje":
                    P(d, "POTVRDA", $"Potvrđuje se da je {radnik}, JMBG {_worker.JMBG}, zaposlen/a kod {_company?.Naziv}, JIB {_company?.JIB}, od {_worker.DatumZaposlenja:dd.MM.yyyy}, na radnom mjestu {_contract.RadnoMjesto}, po ugovoru o radu: {_contract.TipUgovora} (" + (_contract.DatumDo != null ? $"na određeno vrijeme do {_contract.DatumDo:dd.MM.yyyy}" : "na neodređeno vrijeme") + "), uz radno vrijeme od " + (_contract.BrojSati >= 160 ? "punog radnog vremena" : $"{_contract.BrojSati} sati mjesečno") + ".");
                    P(d, "Namjena", "Potvrda se izdaje na zahtjev radnika, a služi radi ostvarivanja prava kod: __________________________ i u druge svrhe se ne može koristiti.");
                    P(d, "", "U " + PlaceDate()); SignEmployer(d);
                    break;
                // Income certificate: a three-column table with a bold header row, then one row
                // per loaded period.
                case "potvrda_primanja":
                    P(d, "POTVRDA O PRIMANJIMA", $"Potvrđuje se da je {radnik}, JMBG {_worker.JMBG}, zaposlen/a kod {_company?.Naziv}, JIB {_company?.JIB}, na radnom mjestu {_contract.RadnoMjesto}, te da je ostvario/la sljedeća primanja:");
                    var tbl = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0, 4, 0, 8) };
                    tbl.Columns.Add(new System.Windows.Documents.TableColumn());
                    tbl.Columns.Add(new System.Windows.Documents.TableColumn());
                    tbl.Columns.Add(new System.Windows.Documents.TableColumn());
                    var tg = new System.Windows.Documents.TableRowGroup();
                    tbl.RowGroups.Add(tg);
                    tg.Rows.Add(Row("Mjesec / godina", "Bruto plata (KM)", "Neto plata (KM)", true));
                    // When no income periods were loaded, three blank rows are printed instead, so
                    // the form can still be filled by hand.
                    if (_primanja.Count > 0)
                        foreach (var pr in _primanja)
                            tg.Rows.Add(Row(pr.period, pr.bruto.ToString("N2"), pr.neto.ToString("N2")));
                    else
                        foreach (var i in Enumerable.Range(0, 3))
                            tg.Rows.Add(Row("____/______", "____________", "____________"));
                    d.Blocks.Add(tbl);
                    // The contracted gross pay is printed separately from the table, so it appears
                    // even when the payroll history is empty.
                    P(d, "Ugovorena plata", $"Ugovorena bruto plata prema važećem ugovoru o radu iznosi {_contract.PlataBruto:N2} KM mjesečno.");
                    P(d, "Namjena", "Potvrda se izdaje na zahtjev radnika radi ostvarivanja prava kod: __________________________ i u druge svrhe se ne može koristiti.");
                    P(d, "", "U " + PlaceDate()); SignEmployer(d);
                    break;
                // Requests are signed by the worker with an employer receipt section; this one
                // also adds an approve-or-reject line.
                case "zahtjev_godisnji":
                    P(d, "ZAHTJEV", $"Ja, {radnik}, JMBG {_worker.JMBG}, zaposlen/a na radnom mjestu {_contract.RadnoMjesto}, molim odobrenje korištenja godišnjeg odmora za ______ godinu, u periodu od __________ do __________, ukupno ______ radnih dana. ☐ u cjelini ☐ u dijelovima. Napomena: ______________________________.");
                    P(d, "", "U " + PlaceDate()); SignWorkerOnly(d);
                    P(d, "Odobrenje", "☐ Odobreno   ☐ Odbijeno, razlog: ____________________________   Datum: __________   Potpis: ____________________________");
                    break;
                // The certificate request offers tick boxes for the kind of certificate and has no
                // approval section.
                case "zahtjev_potvrda":
                    P(d, "MOLBA", $"Ja, {radnik}, JMBG {_worker.JMBG}, zaposlen/a na radnom mjestu {_contract.RadnoMjesto}, molim da mi se izda:\n☐ Potvrda o zaposlenju   ☐ Potvrda o primanjima (period: __________)   ☐ Uvjerenje o radnom stažu   ☐ Ostalo: ______________________\nPotvrda mi je potrebna radi: ______________________________ (npr. banka, ambasada, škola, centar za socijalni rad).");
                    P(d, "", "U " + PlaceDate()); SignWorkerOnly(d);
                    break;
                // One form covers both paid and unpaid leave through tick boxes, followed by a
                // note and an approval line.
                case "zahtjev_neplaceno":
                    P(d, "ZAHTJEV", $"Ja, {radnik}, JMBG {_worker.JMBG}, zaposlen/a na radnom mjestu {_contract.RadnoMjesto}, molim odobrenje:\n☐ plaćenog odsustva (razlog: ☐ sklapanje braka ☐ rođenje djeteta ☐ smrt člana uže porodice ☐ teža bolest člana porodice ☐ selidba ☐ ostalo: __________) u trajanju od ______ radnih dana\n☐ neplaćenog odsustva u periodu od __________ do __________, ukupno ______ radnih dana.\nObrazloženje: ______________________________________________.");
                    P(d, "Napomena", "Za vrijeme neplaćenog odsustva radniku miruju prava i obaveze iz radnog odnosa u skladu sa zakonom, a doprinosi se uplaćuju samo ako je to zakonom ili ugovorom predviđeno. Dokaz o razlogu odsustva prilaže se uz zahtjev.");
                    P(d, "", "U " + PlaceDate()); SignWorkerOnly(d);
                    P(d, "Odobrenje", "☐ Odobreno   ☐ Odbijeno, razlog: ____________________________   Datum: __________   Potpis: ____________________________");
                    break;
                // Leave ruling: the employer grants paid or unpaid leave and adds the legal remedy
                // for the worker's entity.
                case "rjesenje_odsustvo":
                    P(d, "RJEŠENJE", $"Radniku {radnik}, JMBG {_worker.JMBG}, na radnom mjestu {_contract.RadnoMjesto}, odobrava se ☐ plaćeno odsustvo   ☐ neplaćeno odsustvo u trajanju od ______ radnih dana, u periodu od __________ do __________.");
                    P(d, "Osnov", "Odsustvo se odobrava na osnovu zahtjeva radnika od __________ i priloženog dokaza: ______________________, u skladu sa zakonom, kolektivnim ugovorom i pravilnikom o radu.");
                    P(d, "Naknada plate", "Za vrijeme plaćenog odsustva radniku pripada naknada plate u visini utvrđenoj zakonom i pravilnikom o radu. Za vrijeme neplaćenog odsustva radniku ne pripada plata.");
                    P(d, "Pravna pouka", Pouka(zakon));
                    P(d, "", "U " + PlaceDate()); SignEmployer(d);
                    break;
                // Resignation by the worker: signed by the worker only, with a receipt section for
                // the employer.
                case "otkaz_radnik":
                    P(d, "IZJAVA", $"Ja, {radnik}, JMBG {_worker.JMBG}, zaposlen/a kod {_company?.Naziv} na radnom mjestu {_contract.RadnoMjesto}, otkazujem ugovor o radu zaključen dana ______________.");
                    P(d, "Otkazni rok", "Otkazni rok iznosi ______ dana i počinje teći od dana predaje ove izjave. Posljednji radni dan: __________. Ugovor o radu prestaje istekom otkaznog roka.");
                    P(d, "Napomena", "Radnik koji otkazuje ugovor o radu nije dužan obrazlagati razloge otkaza. Izjava se daje u pisanoj formi.");
                    P(d, "", "U " + PlaceDate()); SignWorkerOnly(d);
                    break;
                // Mutual termination: the party boxes, three articles that name the applicable
                // law, and both signatures.
                case "sporazum_prestanak":
                    AddParties(d);
                    P(d, "Član 1.", $"Poslodavac {_company?.Naziv} i radnik {radnik}, JMBG {_worker.JMBG}, sporazumno utvrđuju da radni odnos radnika na radnom mjestu {_contract.RadnoMjesto} prestaje sporazumom dana __________, u skladu sa {zakon}.");
                    P(d, "Član 2.", "Poslodavac se obavezuje da radniku obračuna i isplati dospjelu platu, naknadu za neiskorišteni godišnji odmor, te ostala potraživanja najkasnije do ____________, i da izda potvrdu o zaposlenju i izvrši odjavu s osiguranja u zakonskom roku. ☐ Otpremnina u iznosu ______ KM.");
                    P(d, "Član 3.", "Radnik izjavljuje da je sporazum zaključio slobodno i da nema drugih potraživanja prema poslodavcu osim navedenih u ovom sporazumu. Sporazum je sačinjen u 2 (dva) istovjetna primjerka, po jedan za svaku stranu.");
                    P(d, "", "U " + PlaceDate()); Sign(d);
                    break;
                // Written warning: the employer signs, then a receipt line allows for a refused
                // delivery by post or with a witness.
                case "opomena":
                    P(d, "OPOMENA", $"Radniku {radnik}, JMBG {_worker.JMBG}, na radnom mjestu {_contract.RadnoMjesto}, upućuje se pismena opomena zbog: ______________________________________________ (opis povrede radne obaveze, datum i mjesto događaja, dokazi).");
                    P(d, "Upozorenje", "Radnik se upozorava da će, ukoliko ponovi navedenu ili sličnu povredu radne obaveze, poslodavac pokrenuti postupak za otkaz ugovora o radu u skladu sa zakonom. Radnik ima pravo da u roku od ______ dana (najmanje 3 radna dana) iznese pisanu odbranu.");
                    P(d, "Pravna pouka", Pouka(zakon));
                    P(d, "", "U " + PlaceDate()); SignEmployer(d);
                    P(d, "Prijem opomene", "Opomenu primio/la radnik dana: ____________   Potpis: ____________________________   (u slučaju odbijanja prijema: ☐ dostavljeno poštom / uz svjedoka: ____________)");
                    break;
            }
            // Every switch case falls through to here, and so does an unmatched tag, which returns
            // the header and title only.
            return d;
        }

        /// <summary>
        /// Renders the compact tax or insurance forms. Both prijava_radnik and odjava_radnik become
        /// js3100 with a flag that pre-ticks the kind of filing. Sections are added in a fixed
        /// order. asd1032 stops after its own income sections, and js3100 and js3540 get their own
        /// third part.
        /// </summary>
        private System.Windows.Documents.FlowDocument CreateOfficialForm(string tag)
        {
            // Prijava/odjava radnika koriste isti obrazac JS3100
            bool prijPoziv = tag == "prijava_radnik";
            // Both flags are read before tag is overwritten, since afterwards they are the only
            // record of which of the two was chosen.
            bool odjava = tag == "odjava_radnik";
            if (prijPoziv || odjava) tag = "js3100";
            // Any tag not listed, in practice only js3540, falls to the default title.
            string title = tag switch
            {
                "js3100" => "Obrazac JS3100 — Prijava/Promjena/Odjava osiguranja",
                "js3100e" => "Obrazac JS3100E — Prijava/Promjena/Odjava osiguranja",
                "js3120" => "Obrazac JS3120 — Prijava/Odjava lica osiguranih po drugim osnovama",
                "asd1032" => "Obrazac ASD-1032 — Akontacija poreza po odbitku",
                _ => "Obrazac JS3540 — Zahtjev za promjenu podataka u uvjerenju"
            };
            var d = NewDoc(title, true);

            // Local helper that appends a grey, boxed, centred section title; it captures d, so it
            // writes only into this document.
            void Sec(string ttl)
            {
                d.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(ttl)))
                {
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Background = System.Windows.Media.Brushes.Gainsboro,
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new System.Windows.Thickness(1),
                    Padding = new System.Windows.Thickness(3),
                    Margin = new System.Windows.Thickness(0, 4, 0, 0)
                });
            }

            // Placed above the title. Federal workers get the authority heading; others get a
            // dark-red notice that the form belongs to the Federation, naming the worker's entity.
            d.Blocks.InsertBefore(d.Blocks.FirstBlock, IsFbih
                ? new System.Windows.Documents.Paragraph(new System.Windows.Documents.Bold(new System.Windows.Documents.Run("Federacija Bosne i Hercegovine\nPOREZNA UPRAVA FEDERACIJE BOSNE I HERCEGOVINE")))
                {
                    FontSize = 9,
                    Margin = new System.Windows.Thickness(0, 0, 0, 3)
                }
                : new System.Windows.Documents.Paragraph(new System.Windows.Documents.Bold(new System.Windows.Documents.Run("UPOZORENJE: Obrazac je propisan za Federaciju BiH. Radnik ima entitet " + _worker?.Entitet + ". Za prijavu/odjavu osiguranja koristite obrasce nadležne poreske uprave odnosno fonda tog entiteta (RS: Poreska uprava Republike Srpske / Fond PIO RS; BD: nadležni organ Brčko distrikta BiH).")))
                {
                    FontSize = 9,
                    Foreground = System.Windows.Media.Brushes.DarkRed,
                    Margin = new System.Windows.Thickness(0, 0, 0, 3)
                });

            // Filing kind: the first box is ticked for prijava_radnik, the third for
            // odjava_radnik, and none for a direct form tag.
            string vrstaPoziv = prijPoziv ? "☒ Prijava osiguranja    ☐ Promjena podataka    ☐ Odjava osiguranja" :
                odjava ? "☐ Prijava osiguranja    ☐ Promjena podataka    ☒ Odjava osiguranja" :
                "☐ Prijava osiguranja    ☐ Promjena podataka    ☐ Odjava osiguranja";
            // The payer section is common to all forms; missing company values become empty
            // strings so every row still prints.
            Sec("Prvi dio – Podaci o obvezniku uplate doprinosa");
            d.Blocks.Add(FieldTable(
                ("1) JIB/JMB", _company?.JIB ?? ""),
                ("2) Naziv obveznika", _company?.Naziv ?? ""),
                ("3) Adresa obveznika", _company?.Adresa ?? ""),
                ("4) Grad i poštanski broj", _company?.Mjesto ?? ""),
                ("5) Šifra općine", ""),
                ("6) Vrsta prijave", vrstaPoziv),
                ("7) Telefon", _company?.Telefon ?? ""),
                ("8) E-mail", "")
            ));

            // The tax form shows the contract's gross pay as income and leaves the tax figures
            // blank. It returns here, so it has no worker identity section and no final receipt
            // part.
            if (tag == "asd1032")
            {
                Sec("Dio 2 – Podaci o prihodima, porezu i doprinosima");
                d.Blocks.Add(FieldTable(
                    ("6) JMB poreznog obveznika", _worker?.JMBG ?? ""),
                    ("7) Prezime i ime", _worker?.ImePrezime ?? ""),
                    ("8) Iznos dohotka", $"{_contract.PlataBruto:N2}"),
                    ("9) Zdravstveno osiguranje na teret osiguranika", ""),
                    ("10) Osnovica za porez", ""),
                    ("11) Iznos poreza", ""),
                    ("12) PIO na teret isplatioca", "")
                ));
                Sec("Dio 3 – Izjava isplatioca");
                d.Blocks.Add(FieldTable(
                    ("Potpis poreznog obveznika", "____________________________"),
                    ("Datum", DateTime.Today.ToString("dd/MM/yyyy"))
                ));
                return d;
            }

            // js3120 puts an insurance-date section before the insured person, so the person
            // section becomes the third part. The date falls back to today when the worker has no
            // date.
            if (tag == "js3120")
            {
                Sec("Drugi dio – Podaci o osiguranju");
                d.Blocks.Add(FieldTable(
                    ("1) Datum prijave/odjave osiguranja", odjava ? (_worker?.DatumPrestanka ?? DateTime.Today).ToString("dd/MM/yyyy") : (_worker?.DatumZaposlenja ?? DateTime.Today).ToString("dd/MM/yyyy")),
                    ("2) Osnov za uplatu doprinosa", _worker?.OsnovUplateDoprinosa ?? "")
                ));
                Sec("Treći dio – Podaci o osiguraniku");
            }
            else
            {
                Sec("Drugi dio – Podaci o osiguraniku");
            }
            // Insured-person fields shared by the remaining forms. Null worker values become
            // empty, and the joined fields are trimmed so missing parts leave no stray spaces at
            // the ends.
            d.Blocks.Add(FieldTable(
                ("1) JMB / identifikacioni broj", _worker?.JMBG ?? ""),
                ("2) Prezime i ime", _worker?.ImePrezime ?? ""),
                ("3) Djevojačko prezime", _worker?.DjevojackoPrezime ?? ""),
                ("4) Datum rođenja", _worker?.DatumRodjenja?.ToString("dd/MM/yyyy") ?? ""),
                ("5) Spol", _worker?.Spol == "Ž" ? "☒ Ženski   ☐ Muški" : _worker?.Spol == "M" ? "☐ Ženski   ☒ Muški" : "☐ Ženski   ☐ Muški"),
                ("6) Adresa prebivališta", (_worker?.Adresa + " " + _worker?.Grad).Trim()),
                ("7) Općina prebivališta", (_worker?.Opcina + "   Šifra: " + _worker?.SifraOpcine).Trim()),
                ("8) Kontakt adresa — ulica i broj", _worker?.KontaktAdresa ?? ""),
                ("9) Kontakt — poštanski broj i mjesto", (_worker?.PostanskiBroj + " " + _worker?.Grad).Trim()),
                ("10) E-mail", _worker?.Email ?? ""),
                ("11) Stručna sprema", _worker?.StrucnaSprema ?? "")
            ));

            // Insurance details for js3100 and js3100e. Daily time prints two-digit hours and
            // minutes, and the occupation falls back to the contract's job title when the worker's
            // occupation is blank.
            if (tag is "js3100" or "js3100e")
            {
                Sec("Treći dio – Podaci o osiguranju");
                d.Blocks.Add(FieldTable(
                    ("1) Dnevno radno vrijeme", $"Sati: {_worker?.DnevnoRadnoSati:00}   Minuta: {_worker?.DnevnoRadnoMinuta:00}"),
                    ("2) Osnova osiguranja", _worker?.OsnovaOsiguranja ?? ""),
                    ("3) Zanimanje", string.IsNullOrWhiteSpace(_worker?.Zanimanje) ? _contract.RadnoMjesto : _worker!.Zanimanje),
                    ("4) Stručna sprema koja se traži", _worker?.StrucnaSpremaRM ?? ""),
                    ("5) Datum prijave/odjave/promjene", odjava ? (_worker?.DatumPrestanka ?? _contract.DatumDo ?? DateTime.Today).ToString("dd/MM/yyyy") : (_worker?.DatumZaposlenja ?? DateTime.Today).ToString("dd/MM/yyyy")),
                    ("6) Osnov za uplatu doprinosa", _worker?.OsnovUplateDoprinosa ?? ""),
                    ("7) Staž sa uvećanim trajanjem", (_worker?.BeneficiraniStaz ?? false) ? $"Šifra radnog mjesta: {_worker!.SifraRadnogMjestaUT}   Stepen uvećanja: {_worker.StepenUvecanja}/12" : "")
                ));
            }
            else if (tag == "js3540")
            {
                // Change request for the current year, with the contract's gross pay as the earned
                // amount and tick boxes for the attached proofs.
                Sec("Treći dio – Podaci o zahtijevanoj promjeni");
                d.Blocks.Add(FieldTable(
                    ("1) Godina za koju se zahtjeva promjena", DateTime.Today.Year.ToString()),
                    ("2) Šifra dokumenta godišnjeg uvjerenja", ""),
                    ("3) Ostvarena bruto plaća kod poslodavca", $"{_contract.PlataBruto:N2} KM"),
                    ("4) Priloženi dokazi", "☐ Ugovor o radu   ☐ Platna lista   ☐ Izvodi iz banke   ☐ Ostalo"),
                    ("5) Opis tražene promjene", "")
                ));
            }
            // The closing confirmation and receipt part is added for every form except asd1032,
            // which returned earlier.
            Sec("Četvrti dio – Potvrda i prijem");
            d.Blocks.Add(FieldTable(
                ("Potpis podnosioca prijave", "____________________________"),
                ("Ime i prezime lica koje je popunilo prijavu", ""),
                ("Telefonski broj lica koje je popunilo prijavu", ""),
                ("Datum", DateTime.Today.ToString("dd/MM/yyyy")),
                ("Ovjera prijema u Poreznoj upravi", "")
            ));
            return d;
        }

        /// <summary>
        /// Does nothing before a document exists; otherwise it opens a modal print preview owned by
        /// this window, with the current document and title.
        /// </summary>
        private void Print_Click(object s, System.Windows.RoutedEventArgs e)
        {
            if (reader.Document == null) return;
            new PrintPreviewWindow(reader.Document, txtTitle.Text) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Builds a bordered two-column table, with the bold label in a fixed 235-wide column and
        /// the value in the remaining width, one row per pair in the given order. No pairs yield a
        /// table with columns but no rows.
        /// </summary>
        internal static System.Windows.Documents.Table FieldTable(params (string k, string v)[] data)
        {
            var t = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0) };
            t.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(235) });
            t.Columns.Add(new System.Windows.Documents.TableColumn());
            var g = new System.Windows.Documents.TableRowGroup();
            t.RowGroups.Add(g);
            foreach (var (k, v) in data)
            {
                var r = new System.Windows.Documents.TableRow();
                r.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Bold(new System.Windows.Documents.Run(k))) { Margin = new System.Windows.Thickness(1) })
                {
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new System.Windows.Thickness(0.7),
                    Padding = new System.Windows.Thickness(3)
                });
                r.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Run(v)) { Margin = new System.Windows.Thickness(1) })
                {
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new System.Windows.Thickness(0.7),
                    Padding = new System.Windows.Thickness(3)
                });
                g.Rows.Add(r);
            }
            return t;
        }
    }
}
