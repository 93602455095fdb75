/*
 * Builds, entirely in code, a dialog for the invoice print options of VP and MP: the label above
 * the barcode, appending the code to the name, and quantity and price decimals. It loads
 * `PrintStyleSettings`, maps the stored values to combo indexes, and on save maps the indexes back
 * and persists them. `AddCombo` appends to the shared panel in call order, so the order of calls
 * in the constructor is the on-screen layout.
 */
using System.Windows;
using System.Windows.Controls;
using FinansWpf.Services;

namespace FinansWpf.Views;

public sealed class DlgRacunStampa : Window
{
    /// <summary>
    /// Assigned before any `AddCombo` call, which adds its controls to it.
    /// </summary>
    private readonly StackPanel panel;

    public DlgRacunStampa()
    {
        Title = "Štampa izlaznih računa — VP / MP";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var p = PrintStyleSettings.Load();
        panel = new StackPanel { Margin = new Thickness(20) };
        Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = "Barkod se uvijek prikazuje. Izbor važi za moderni i klasični račun.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // Only the stored value "katid" selects index 1. Any other value shows Šifra and is saved
        // back as "sifra".
        var vp = AddCombo("VP — oznaka iznad barkoda", new[] { "Šifra; uz naziv se dodaje KatID", "KatID; uz naziv se dodaje / šifra" }, p.VpOznaka == "katid" ? 1 : 0);
        var vs = new CheckBox { Content = "VP — dodaj / šifru uz naziv kada je izabran KatID", IsChecked = p.VpSifraUzNaziv, Margin = new Thickness(0, 7, 0, 0) };
        panel.Children.Add(vs);
        // A stored 3 selects index 1, and any other value shows 2 decimals.
        var vq = AddCombo("VP — decimale količine", new[] { "2", "3" }, p.VpKolicinaDecimale == 3 ? 1 : 0);
        // Clamped to 2..6 and shifted to index 0..4, e.g. a stored 8 becomes 6 and index 4, and a
        // stored 1 becomes 2 and index 0.
        var vc = AddCombo("VP — decimale jedinične cijene bez PDV-a", new[] { "2", "3", "4", "5", "6" }, Math.Clamp(p.VpCijenaDecimale, 2, 6) - 2);
        var mp = AddCombo("MP — oznaka iznad barkoda", new[] { "Šifra; uz naziv se dodaje KatID", "KatID; uz naziv se dodaje / šifra" }, p.MpOznaka == "katid" ? 1 : 0);
        var ms = new CheckBox { Content = "MP — dodaj / šifru uz naziv kada je izabran KatID", IsChecked = p.MpSifraUzNaziv, Margin = new Thickness(0, 7, 0, 0) };
        panel.Children.Add(ms);
        var mq = AddCombo("MP — decimale količine", new[] { "2", "3" }, p.MpKolicinaDecimale == 3 ? 1 : 0);
        var mc = AddCombo("MP — decimale jedinične cijene sa PDV-om", new[] { "2", "3", "4", "5", "6" }, Math.Clamp(p.MpCijenaDecimale, 2, 6) - 2);
        panel.Children.Add(new TextBlock
        {
            Text = "Iznosi, rabat i stopa PDV-a: 2 decimale. Ako KatID nedostaje, prikazuje se šifra. Postavke se čuvaju na ovom računaru.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 10)
        });
        var save = new Button
        {
            Content = "Sačuvaj",
            Width = 110,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };
        panel.Children.Add(save);
        save.Click += (_, _) =>
        {
            p.VpSifraUzNaziv = vs.IsChecked == true;
            p.MpSifraUzNaziv = ms.IsChecked == true;
            p.VpOznaka = vp.SelectedIndex == 1 ? "katid" : "sifra";
            p.MpOznaka = mp.SelectedIndex == 1 ? "katid" : "sifra";
            // Reverses the index mapping by adding 2, e.g. price index 2 saves 4 decimals.
            p.VpKolicinaDecimale = vq.SelectedIndex + 2;
            p.MpKolicinaDecimale = mq.SelectedIndex + 2;
            p.VpCijenaDecimale = vc.SelectedIndex + 2;
            p.MpCijenaDecimale = mc.SelectedIndex + 2;
            // `DialogResult` is set only after a successful save, so a failure leaves the dialog
            // open with the error shown.
            try { p.Save(); DialogResult = true; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Čuvanje postavki"); }
        };
    }
    /// <summary>
    /// Adds a caption and a combo preselected at `index` to the panel and returns the combo so its
    /// selection can be read on save.
    /// </summary>
    private ComboBox AddCombo(string label, string[] values, int index)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
        var cb = new ComboBox { ItemsSource = values, SelectedIndex = index };
        panel.Children.Add(cb);
        return cb;
    }
}
