/*
 * Builds an assortment code list window entirely in code. When the window loads, Ucitaj pulls
 * every record from the repository into items, and Filtriraj narrows that list into the grid as
 * the filter text changes. Uredi edits a copy in DlgAsortimanEdit, saves it through the
 * repository, then reloads and reselects the saved code. In picking mode, Odaberi or a
 * double-click stores the selected row in OdabraniAsortiman and closes with true. The busy flag
 * stops a second edit from starting while one is still awaiting.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Media; using FinansWpf.Data; using FinansWpf.Models;
namespace FinansWpf.Views;
public sealed class DlgAsortimani : Window
{
    readonly FinansRepository repo;
    readonly DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    readonly TextBox filter = new() { Margin = new Thickness(0, 0, 0, 10) };
    /// <summary>
    /// items holds the full loaded list, while the grid is always given a filtered copy of it.
    /// </summary>
    List<Asortiman> items = []; bool busy;
    public Asortiman? OdabraniAsortiman { get; private set; }
    public DlgAsortimani(FinansRepository repo, bool odabir = false)
    {
        this.repo = repo; Title = "Šifrarnik asortimana"; Width = 820; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var d = new DockPanel { Margin = new Thickness(16) }; Content = d;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(bar, Dock.Bottom); d.Children.Add(bar);
        Btn("+ Novi", () => Uredi(true));
        Btn("Izmijeni — F4", () => Uredi(false));
        if (odabir) Btn("Odaberi", Potvrdi);
        Btn("Zatvori", Close);
        DockPanel.SetDock(filter, Dock.Top); d.Children.Add(filter);
        filter.ToolTip = "Traži po šifri ili nazivu";
        filter.TextChanged += (_, _) => Filtriraj();
        // Each tuple is a column header, a bound property path and a width; only the margin column
        // gets the N2 format.
        foreach (var (h, p, w) in new[] { ("Šifra", "SifAsort", 80.0), ("Naziv", "Naziv", 350.0), ("Min. marža %", "MinMarza", 120.0), ("Bez kontrole količine", "BezKontroleKolicine", 180.0) })
        {
            var b = new Binding(p); if (p == "MinMarza") b.StringFormat = "N2";
            grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = b, Width = w });
        }
        d.Children.Add(grid);
        grid.MouseDoubleClick += (_, _) => { if (odabir) Potvrdi(); else Uredi(false); };
        // Handled at the window preview level, so F4 works even while the filter box has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F4) { e.Handled = true; Uredi(false); } else if (e.Key == Key.Escape) Close(); };
        // Load errors are shown in a message box instead of escaping the async event handler.
        Loaded += async (_, _) => { try { await Ucitaj(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Asortimani"); } };

        void Btn(string text, Action action)
        {
            var b = new Button { Content = text, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0) };
            b.Click += (_, _) => action(); bar.Children.Add(b);
        }
    }
    void Filtriraj()
    {
        var q = filter.Text.Trim();
        // An empty query matches every row. The code is matched as a plain digit substring, so
        // "12" finds 112 and 120. The name is matched ignoring case.
        grid.ItemsSource = items.Where(a => a.SifAsort.ToString().Contains(q) || a.Naziv.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }
    async Task Ucitaj(int? sifra = null)
    {
        items = await repo.DajAsortimaneAsync();
        Filtriraj();
        // With no code given, nothing matches a null code, so the first loaded item is selected.
        grid.SelectedItem = items.FirstOrDefault(a => a.SifAsort == sifra) ?? items.FirstOrDefault();
    }
    void Potvrdi() { if (grid.SelectedItem is Asortiman a) { OdabraniAsortiman = a; DialogResult = true; } }
    async void Uredi(bool novi)
    {
        // Uredi is async void, so without this flag clicks made during an await could open
        // overlapping edits.
        if (busy) return;
        if (!novi && grid.SelectedItem is not Asortiman) { MessageBox.Show(this, "Označi asortiman."); return; }
        busy = true;
        try
        {
            var orig = grid.SelectedItem as Asortiman;
            // A new record gets its next code from the repository. An edit works on a copy, so
            // cancelling leaves the grid's row untouched.
            var a = novi ? new Asortiman { SifAsort = await repo.DajNovuSifruAsortimanaAsync() } : new Asortiman
            {
                SifAsort = orig!.SifAsort, Naziv = orig.Naziv, MinMarza = orig.MinMarza, BezKontroleKolicine = orig.BezKontroleKolicine
            };
            // Returning on cancel still runs finally, which clears busy.
            if (new DlgAsortimanEdit(a, novi) { Owner = this }.ShowDialog() != true) return;
            // The novi flag is passed along to the repository. Reloading with the saved code then
            // selects that record again.
            await repo.SnimiAsortimanAsync(a, novi);
            await Ucitaj(a.SifAsort);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Asortiman"); } finally { busy = false; }
    }
}
