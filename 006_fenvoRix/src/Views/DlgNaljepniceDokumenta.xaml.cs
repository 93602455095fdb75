/*
 * Lets the user pick items from a goods document and print price labels for them. The constructor
 * merges document lines by item code into the bindable Stavke list and restores saved layout
 * settings. The user can tick items and set copy counts. One of two print builders then turns the
 * ticked items into a FlowDocument. Pregled_Click builds a configurable label grid from the form's
 * fields and saves those fields to a JSON file first. Standardne_Click builds fixed A4 labels with
 * three per row, showing the firm, the outlet and a TK number. Both builders hand the result to
 * DlgPregledStampe as a modal preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using FinansWpf.Models;

namespace FinansWpf.Views
{
    public partial class DlgNaljepniceDokumenta : Window
    {
        /// <summary>
        /// One label row per distinct item code. XAML bindings reach it because the constructor
        /// sets DataContext to the window itself.
        /// </summary>
        public ObservableCollection<StavkaZaNaljepnicu> Stavke { get; } = new();

        /// <summary>
        /// These values come from the caller and do not change afterwards. The date supplies both
        /// the document heading and the year in the TK number. The firm and object fields are used
        /// only by the standard label header.
        /// </summary>
        private readonly string _brojDokumenta;
        private readonly DateTime _datum;
        private readonly string _firma;
        private readonly string _tipObj;
        private readonly int _sifObj;
        private readonly string _nazivObjekta;
        private readonly int? _brojTk;

        public DlgNaljepniceDokumenta(IEnumerable<RobnaStavka> stavke, string brojDokumenta, DateTime datum, string firma = "", string tipObj = "", int sifObj = 0, string nazivObjekta = "", int? brojTk = null)
        {
            InitializeComponent();
            // DataContext must be set before Stavke is filled so that bindings see the same
            // collection instance.
            DataContext = this;

            _brojDokumenta = brojDokumenta;
            _datum = datum;
            _firma = firma;
            _tipObj = tipObj;
            _sifObj = sifObj;
            _nazivObjekta = nazivObjekta;
            _brojTk = brojTk;
            // Prefills the editable TK box. StandardnaCelija later reads the box, not this field,
            // so edits made in the dialog win.
            BrojTkBox.Text = brojTk?.ToString(CultureInfo.InvariantCulture) ?? "";

            // Lines that share SifRob collapse into one label. GroupBy keeps the order in which
            // codes first appear. For example, two lines for code 5 with quantities 2 and 3 become
            // one row with Kolicina 5.
            foreach (var g in stavke.GroupBy(s => s.SifRob))
            {
                // Name, barcode, unit and price are taken from the last line of the group.
                // Quantities are summed over all of its lines.
                var s = g.Last();
                Stavke.Add(new StavkaZaNaljepnicu
                {
                    Sifra = s.SifRob,
                    Barkod = s.BarKod,
                    Naziv = s.NazivRobe,
                    Jmj = s.Jmj,
                    Cijena = CijenaZaNaljepnicu(s),
                    Kolicina = g.Sum(x => x.Kolicina),
                    BrojKopija = 1
                });
            }
            // Settings are loaded after the lists are filled. If there is no saved file, the form
            // keeps its XAML defaults.
            UcitajPostavke();
        }

        /// <summary>
        /// Checking the box sets copies to the rounded quantity, with a floor of 1. For example,
        /// 2.5 becomes 3, while 0.4 or a negative quantity becomes 1. Unchecking resets every row
        /// to 1.
        /// </summary>
        private void Kopije_Changed(object sender, RoutedEventArgs e)
        {
            bool kolicina = ((CheckBox)sender).IsChecked == true;
            foreach (var s in Stavke)
                s.BrojKopija = kolicina ? Math.Max(1, (int)Math.Round(s.Kolicina, MidpointRounding.AwayFromZero)) : 1;
            // Refresh forces the grid to re-read BrojKopija after the bulk change.
            CollectionViewSource.GetDefaultView(Stavke).Refresh();
        }

        /// <summary>
        /// Chooses the price to print with a 0.0001 tolerance for a zero discount. If DuzCijena
        /// 100, Rabat 10 and Cijena 90 are given, 100 times 0.9 is within 0.01 of 90, so Cijena is
        /// treated as already discounted and 90 is returned. If DuzCijena is not higher, a Cijena
        /// of 100 with 10 percent off gives 90.
        /// </summary>
        private static double CijenaZaNaljepnicu(RobnaStavka s)
        {
            if (s.Rabat <= 0.0001) return s.Cijena;
            if (s.DuzCijena > s.Cijena + 0.0001 && Math.Abs(s.DuzCijena * (1 - s.Rabat / 100.0) - s.Cijena) < 0.01) return s.Cijena;
            return s.Cijena * (1 - s.Rabat / 100.0);
        }

        /// <summary>
        /// Converts centimetres to WPF device-independent units at 96 per inch. For example, 2 cm
        /// gives about 75.59.
        /// </summary>
        private static double Cm(double cm) => cm * 96.0 / 2.54;
        /// <summary>
        /// Accepts either a comma or a dot as the decimal separator and parses invariantly. So
        /// "1,5" reads as 1.5. Empty, unparsable or negative text falls back to def.
        /// </summary>
        private static double ProcitajBroj(string s, double def) => double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : def;

        /// <summary>
        /// Snapshot of the layout fields used by KreirajDokument and persisted by SnimiPostavke.
        /// PoRedu is truncated and clamped, so "3.7" gives 3 and "0" gives 1. Height is kept at 1
        /// cm or more. The gaps and margins may be zero.
        /// </summary>
        private NaljepnicaPodesavanja PostavkeIzForme() => new()
        {
            PoRedu = Math.Max(1, (int)ProcitajBroj(PoReduBox.Text, 5)),
            VisinaCm = Math.Max(1, ProcitajBroj(VisinaBox.Text, 2.0)),
            RazmakXcm = ProcitajBroj(RazmakXBox.Text, 0.20),
            RazmakYcm = ProcitajBroj(RazmakYBox.Text, 0.30),
            GornjaMarginaCm = ProcitajBroj(GornjaMarginaBox.Text, 1.0),
            DonjaMarginaCm = ProcitajBroj(DonjaMarginaBox.Text, 2.0),
            Sitna = SitnaBox.IsChecked == true
        };

        /// <summary>
        /// Per-user settings path under the roaming application data folder.
        /// </summary>
        private static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBROTIA", "FinansWpf", "naljepnice.json");

        /// <summary>
        /// Copies the saved values back into the text boxes as invariant strings, which
        /// ProcitajBroj reads back unchanged. Any read or parse exception is swallowed, leaving the
        /// form as it was.
        /// </summary>
        private void UcitajPostavke()
        {
            try
            {
                if (!File.Exists(SettingsFile)) return;
                var p = JsonSerializer.Deserialize<NaljepnicaPodesavanja>(File.ReadAllText(SettingsFile));
                if (p == null) return;
                PoReduBox.Text = p.PoRedu.ToString(CultureInfo.InvariantCulture);
                VisinaBox.Text = p.VisinaCm.ToString(CultureInfo.InvariantCulture);
                RazmakXBox.Text = p.RazmakXcm.ToString(CultureInfo.InvariantCulture);
                RazmakYBox.Text = p.RazmakYcm.ToString(CultureInfo.InvariantCulture);
                GornjaMarginaBox.Text = p.GornjaMarginaCm.ToString(CultureInfo.InvariantCulture);
                DonjaMarginaBox.Text = p.DonjaMarginaCm.ToString(CultureInfo.InvariantCulture);
                SitnaBox.IsChecked = p.Sitna;
            }
            catch { }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file. Any I/O or serialization exception
        /// is swallowed, so a failed save never blocks printing.
        /// </summary>
        private static void SnimiPostavke(NaljepnicaPodesavanja p)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
                File.WriteAllText(SettingsFile, JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
        private void OznaciSve_Click(object sender, RoutedEventArgs e)
        {
            foreach (var s in Stavke) s.Ukljuci = true;
        }
        private void OdznaciSve_Click(object sender, RoutedEventArgs e)
        {
            foreach (var s in Stavke) s.Ukljuci = false;
        }

        /// <summary>
        /// Builds the configurable label sheet. Every ticked item is repeated BrojKopija times, and
        /// the labels are laid out left to right across PoRedu columns. The side margins are fixed
        /// at 0.8 cm, and the top and bottom margins come from the settings.
        /// </summary>
        private FlowDocument KreirajDokument(NaljepnicaPodesavanja p)
        {
            var lista = Stavke.Where(x => x.Ukljuci)
                .SelectMany(x => Enumerable.Repeat(x, x.BrojKopija))
                .ToList();
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 9.5,
                PagePadding = new Thickness(Cm(.8), Cm(p.GornjaMarginaCm), Cm(.8), Cm(p.DonjaMarginaCm)),
                ColumnWidth = double.PositiveInfinity
            };

            doc.Blocks.Add(new Paragraph(new Run($"Cijene iz dokumenta {_brojDokumenta} — {_datum:dd.MM.yyyy}"))
            { FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });

            // CellSpacing applies the horizontal gap setting. RazmakYcm is read into the settings,
            // but this layout does not use it.
            var table = new Table { CellSpacing = Cm(p.RazmakXcm), Margin = new Thickness(0) };
            for (int i = 0; i < p.PoRedu; i++) table.Columns.Add(new TableColumn());
            var tbody = new TableRowGroup();
            table.RowGroups.Add(tbody);

            // The index advances inside the inner loop, so each pass of the outer loop produces
            // one row of exactly PoRedu cells.
            for (int i = 0; i < lista.Count;)
            {
                var row = new TableRow();
                tbody.Rows.Add(row);

                for (int k = 0; k < p.PoRedu; k++)
                {
                    // The last row is padded with borderless empty cells so that its filled cells
                    // keep the same width as the cells above.
                    if (i >= lista.Count)
                    {
                        row.Cells.Add(new TableCell(new Paragraph(new Run(""))) { Padding = new Thickness(2) });
                        continue;
                    }

                    var s = lista[i++];
                    var cell = new TableCell
                    {
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(0.7),
                        Padding = new Thickness(5)
                    };

                    var box = new Section
                    {
                        Margin = new Thickness(0),
                        Padding = new Thickness(0)
                    };

                    // The small layout prints only the name, code and price. The normal layout
                    // also adds the unit and, when present, the barcode, with a larger price.
                    if (p.Sitna)
                    {
                        // sitni natpisi
                        box.Blocks.Add(new Paragraph(new Run(s.Naziv))
                        {
                            FontSize = 7,
                            Margin = new Thickness(0, 0, 0, 1),
                            TextAlignment = TextAlignment.Center
                        });

                        box.Blocks.Add(new Paragraph(new Run($"{s.Sifra}"))
                        {
                            FontSize = 8,
                            Margin = new Thickness(0),
                            TextAlignment = TextAlignment.Center
                        });

                        box.Blocks.Add(new Paragraph(new Run($"{s.Cijena:N2} KM"))
                        {
                            FontSize = 23,
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(0, 2, 0, 0),
                            TextAlignment = TextAlignment.Center
                        });
                    }
                    else
                    {
                        box.Blocks.Add(new Paragraph(new Run(s.Naziv))
                        {
                            FontSize = 8.2,
                            FontWeight = FontWeights.SemiBold,
                            Margin = new Thickness(0, 0, 0, 2),
                            TextAlignment = TextAlignment.Center
                        });

                        box.Blocks.Add(new Paragraph(new Run($"Šifra: {s.Sifra}    {s.Jmj}"))
                        {
                            FontSize = 11.5,
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(0),
                            TextAlignment = TextAlignment.Center
                        });

                        if (!string.IsNullOrWhiteSpace(s.Barkod))
                        {
                            box.Blocks.Add(new Paragraph(new Run(s.Barkod))
                            {
                                FontSize = 8.5,
                                Margin = new Thickness(0),
                                TextAlignment = TextAlignment.Center
                            });
                        }

                        box.Blocks.Add(new Paragraph(new Run($"{s.Cijena:N2} KM"))
                        {
                            FontSize = 28,
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(0, 3, 0, 0),
                            TextAlignment = TextAlignment.Center
                        });
                    }

                    // Label height only influences vertical padding. Above 70 units, which is
                    // about 1.85 cm, the content block is centred by splitting the extra height
                    // over 58 evenly. For example, 3 cm is about 113.4 units, giving about 27.7
                    // top and bottom. At 1.5 cm the height is about 56.7, so the padding stays at
                    // 5.
                    var visinaEtikete = Cm(p.VisinaCm);

                    if (visinaEtikete > 70)
                    {
                        cell.Padding = new Thickness(
                            5,
                            Math.Max(5, (visinaEtikete - 58) / 2),
                            5,
                            Math.Max(5, (visinaEtikete - 58) / 2)
                        );
                    }

                    cell.Blocks.Add(box);
                    row.Cells.Add(cell);
                }
            }

            // The table is added after the title paragraph, so the heading prints once above the
            // labels.
            doc.Blocks.Add(table);
            return doc;
        }

        // Samo za ovu vrstu štampe: dokument 210 x 297 mm, 3 etikete u redu.
        // Lista se puni red po red, kolona po kolona.
        private FlowDocument KreirajStandardne()
        {
            // Ignores the layout settings from the form; margins, sizes and the column count are
            // fixed here.
            var lista = Stavke.Where(x => x.Ukljuci)
                .SelectMany(x => Enumerable.Repeat(x, x.BrojKopija))
                .ToList();
            
            var doc = new FlowDocument
            {
                PageWidth = 794,   // 210 mm
                PageHeight = 1123,  // 297 mm
                PagePadding = new Thickness(20),
                FontFamily = new FontFamily("Segoe UI"),
                ColumnGap = 0
            };
            // Setting the column width to the page width keeps the document to one column.
            doc.ColumnWidth = doc.PageWidth;

            var table = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0)
            };

            // 3 stavke u jednom redu, svaka 1/3 širine
            for (int i = 0; i < 3; i++)
                table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });

            var body = new TableRowGroup();

            // Takes three labels at a time. A short final row is filled with empty, borderless
            // cells so the star columns stay equal.
            for (int i = 0; i < lista.Count; i += 3)
            {
                var row = new TableRow();

                foreach (var s in lista.Skip(i).Take(3))
                    row.Cells.Add(StandardnaCelija(s));

                for (int j = row.Cells.Count; j < 3; j++)
                    row.Cells.Add(new TableCell(new Paragraph())
                    {
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(0)
                    });

                body.Rows.Add(row);
            }

            table.RowGroups.Add(body);
            doc.Blocks.Add(table);
            return doc;
        }

        /// <summary>
        /// Builds one fixed 150-unit label as a WPF Grid with five rows. Only the name row is
        /// star-sized, so it absorbs any height the other rows leave over. Because Border and Grid
        /// are UI elements, the label is wrapped in a BlockUIContainer to sit inside a table cell.
        /// </summary>
        private TableCell StandardnaCelija(StavkaZaNaljepnicu s)
        {
            // Local helper that draws a thin rule under each section row.
            Border Line(UIElement x) => new()
            {
                Child = x,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 0.8),
                Padding = new Thickness(2, 1, 2, 1)
            };

            var g = new Grid
            {
                Height = 150
            };
            for (int i = 0; i < 5; i++)
                g.RowDefinitions.Add(new RowDefinition
                {
                    Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });

            // 1. element: Firma | Maloprodaja: šifra - naziv objekta
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            header.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(_firma) ? "Finans" : _firma,
                FontSize = 7.3,
                FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // Only "M" and "V" map to specific labels; any other object type, including an empty
            // one, prints "Objekat".
            var tip = _tipObj == "M" ? "Maloprodaja" : _tipObj == "V" ? "Veleprodaja" : "Objekat";
            // The object name and its dash are omitted when the name is blank.
            var objekat = $"{tip}: {_sifObj}" + (string.IsNullOrWhiteSpace(_nazivObjekta) ? "" : " - " + _nazivObjekta);
            var centar = new TextBlock { Text = objekat, FontSize = 7.3, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(centar, 1);
            header.Children.Add(centar);

            var headerLine = Line(header);
            Grid.SetRow(headerLine, 0);
            g.Children.Add(headerLine);

            // 2. element: barkod+šifra
            var kod = new Grid();
            kod.ColumnDefinitions.Add(new ColumnDefinition());
            kod.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            kod.Children.Add(new TextBlock { Text = "Kod: " + s.Barkod, FontSize = 8.5, FontWeight = FontWeights.SemiBold });
            var sifraOdmah = new TextBlock { Text = "Šifra: " + s.Sifra.ToString(), FontSize = 14.5, FontWeight = FontWeights.Bold, Margin = new Thickness(5, 0, 0, 0) };
            Grid.SetColumn(sifraOdmah, 1);
            kod.Children.Add(sifraOdmah);
            var kodLine = Line(kod);
            Grid.SetRow(kodLine, 1);
            g.Children.Add(kodLine);

            // 3. element: Evid. broj TK
            int? brojTk = int.TryParse(BrojTkBox.Text?.Trim(), out var tkv) && tkv > 0 ? tkv : null;
            // Empty, unparsable, zero or negative box text prints a blank underscore field for
            // filling in by hand. The year always comes from the document date.
            var evidText = brojTk.HasValue ? $"Evid. broj TK: {brojTk.Value}/{_datum:yyyy}" : $"Evid. broj TK: ______/{_datum:yyyy}";
            var evidBroj = Line(new TextBlock { Text = evidText, FontSize = 7, FontWeight = FontWeights.Bold });
            Grid.SetRow(evidBroj, 2);
            g.Children.Add(evidBroj);

            // 4. element: Naziv
            var naziv = Line(new TextBlock
            {
                Text = s.Naziv,
                FontSize = s.Naziv.Length > 35 ? 7.2 : 8.4,
                FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, MaxHeight = 38
            });
            Grid.SetRow(naziv, 3);
            g.Children.Add(naziv);

            // 5. element: Cijena
            var cijena = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            cijena.ColumnDefinitions.Add(new ColumnDefinition());
            cijena.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cijena.Children.Add(new TextBlock { Text = "Cijena:", FontSize = 7, VerticalAlignment = VerticalAlignment.Bottom });

            var iznos = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            iznos.Children.Add(new TextBlock
            {
                Text = s.Cijena.ToString("0.00", CultureInfo.GetCultureInfo("bs-Latn-BA")),
                FontSize = 36, FontWeight = FontWeights.Bold,
                TextDecorations = TextDecorations.Underline
            });
            iznos.Children.Add(new TextBlock { Text = " KM", FontSize = 12.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 7, 0, 0) });
            Grid.SetColumn(iznos, 1);
            cijena.Children.Add(iznos);
            Grid.SetRow(cijena, 4);
            g.Children.Add(cijena);

            // The outer border repeats the 150 height so the box keeps a fixed size inside the
            // flow table.
            var box = new Border { Child = g, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1.2), Padding = new Thickness(5, 2, 5, 3), Height = 150, Margin = new Thickness(0) };
            var cell = new TableCell { BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            cell.Blocks.Add(new BlockUIContainer(box) { Margin = new Thickness(0), Padding = new Thickness(0) });
            return cell;
        }
        /// <summary>
        /// Needs at least one ticked item. Unlike Pregled_Click, it neither reads nor saves the
        /// layout settings.
        /// </summary>
        private void Standardne_Click(object sender, RoutedEventArgs e)
        {
            if (!Stavke.Any(x => x.Ukljuci))
            {
                MessageBox.Show("Nijedan artikal nije uključen za štampu.");
                return;
            }

            var prozor = new DlgPregledStampe(
                KreirajStandardne(),
                "Standardne cijene " + _brojDokumenta, false)
            {
                Owner = this
            };

            prozor.ShowDialog();
        }

        private void Pregled_Click(object sender, RoutedEventArgs e)
        {
            if (!Stavke.Any(x => x.Ukljuci))
            {
                MessageBox.Show("Nijedan artikal nije uključen za štampu.", "Cijene", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Settings are saved before the preview opens, so they persist even if the user closes
            // the preview without printing.
            var p = PostavkeIzForme();
            SnimiPostavke(p);
            new DlgPregledStampe(KreirajDokument(p), "Cijene " + _brojDokumenta, false) { Owner = this }.ShowDialog();
        }
    }
}
