/*
 * Builds a tariff edit form entirely in code and pre-fills it from a given tariff. On save it
 * validates the input, copies it into its own separate Tarifa instance and closes with
 * DialogResult true. The passed tariff is only read, so cancelling leaves it unchanged, and the
 * caller takes the result from the Tarifa property.
 */
using FinansWpf.Data;
using FinansWpf.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FinansWpf.Views
{
    public sealed class DlgTarifaEdit : Window
    {
        /// <summary>
        /// A fresh object that is filled only by a valid save. Only the properties assigned in the
        /// save handler come from the form.
        /// </summary>
        public Tarifa Tarifa { get; } = new();
        public DlgTarifaEdit(FinansRepository repo, Tarifa t, bool nova)
        {
            Title = nova ? "Nova tarifa" : "Izmjena tarife";
            Width = 620; Height = 670;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new DockPanel { Margin = new Thickness(18) };
            Content = root;
            var buttons = new StackPanel {Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right};
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            // IsDefault makes Enter trigger the save. The IsCancel button closes the modal dialog
            // with a false result on Esc or click.
            var save = new Button {Content = "Snimi", Padding = new Thickness(16,8,16,8), IsDefault = true};
            buttons.Children.Add(save);
            buttons.Children.Add(new Button {Content = "Odustani", Padding = new Thickness(16,8,16,8), Margin = new Thickness(8,0,0,0), IsCancel = true});
            var panel = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // Adds a caption and a text box to the scrolling panel and returns the box. A max of 0
            // leaves MaxLength unlimited, and konto adds a lookup button that writes the chosen
            // account into this box.
            TextBox Polje(string label, string value, int max = 0, bool konto = false)
            {
                panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
                var line = new DockPanel(); panel.Children.Add(line);
                var box = new TextBox { Text = value, MinHeight = 28, MaxLength = max };
                // The button is docked right and added before the box, so the box, as the
                // DockPanel's last child, fills the remaining width.
                if (konto) { var b = new Button { Content = "Traži konto", Margin = new Thickness(6,0,0,0), Padding = new Thickness(8,2,8,2) }; DockPanel.SetDock(b, Dock.Right); line.Children.Add(b); b.Click += (_, _) => { var d = new DlgTraziKonto(repo) { Owner = this }; if (d.ShowDialog() == true) box.Text = d.OdabraniKonto; }; }
                line.Children.Add(box); return box;
            }
            // The code can only be typed for a new tariff; for an existing one it stays as loaded.
            var sif = Polje("Šifra", t.SifTar.ToString(), 0); sif.IsReadOnly = !nova;
            var tar = Polje("Oznaka tarife", t.Tar, 5); var opis = Polje("Opis", t.Opis, 50);
            // Rates are shown with N2 in the current culture and parsed back with the same culture
            // and NumberStyles.Number. A rate of 17 shown as 17.00 or 17,00, with any group
            // separators, therefore round-trips.
            var pdv = Polje("PDV / PPP %", t.Ppp.ToString("N2"));
            var ppu = Polje("PPU %", t.Ppu.ToString("N2"));
            var k = Polje("Konto", t.Konto, 9, true); var ob = Polje("Konto obaveze", t.KontoOb, 9, true);
            var z = Polje("Žiro PPP", t.ZiroPpp, 30); var w = Polje("Žiro PPU", t.ZiroPpu, 30);
            var f = Polje("Fiskalna oznaka (0–99)", t.FiskId.ToString());
            save.Click += (_, _) => {
                // Every check must pass before anything is copied: code 0–32767, a non-blank
                // tariff mark, a fiscal mark 0–99, and both rates finite and within 0–100. For
                // example, a PPU of 120 or a fiscal mark of 100 shows the message and keeps the
                // dialog open.
                if (!int.TryParse(sif.Text, out var sifra) || sifra is < 0 or > 32767 || string.IsNullOrWhiteSpace(tar.Text) ||
                    !int.TryParse(f.Text, out var fisk) || fisk is < 0 or > 99 ||
                    !double.TryParse(pdv.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var ppp) ||
                    !double.TryParse(ppu.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var stopaPpu) ||
                    !double.IsFinite(ppp) || !double.IsFinite(stopaPpu) ||
                    ppp is < 0 or > 100 || stopaPpu is < 0 or > 100)
                {
                    MessageBox.Show(this, "Provjeri šifru, oznaku, stope i fiskalnu oznaku.");
                    return;
                }
                // Text fields are trimmed as they are copied, and setting DialogResult at the end
                // closes the window.
                Tarifa.SifTar = sifra; Tarifa.Tar = tar.Text.Trim(); Tarifa.Opis = opis.Text.Trim();
                Tarifa.Ppp = ppp; Tarifa.Ppu = stopaPpu; Tarifa.Konto = k.Text.Trim(); Tarifa.KontoOb = ob.Text.Trim();
                Tarifa.ZiroPpp = z.Text.Trim(); Tarifa.ZiroPpu = w.Text.Trim(); Tarifa.FiskId = fisk; DialogResult = true;
            };
        }
    }
}
