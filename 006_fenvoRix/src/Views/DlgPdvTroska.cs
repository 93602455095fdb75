/*
 * Builds in code a dialog that works out an expense's base, VAT and total from any one of them
 * plus a VAT rate, using PdvTroskaObracun. The constructor builds the layout, guesses the rate,
 * seeds Rezultat from the arguments and only then wires the events. While code writes into the
 * boxes, _postavljam is true so those writes are not taken as edits. A user edit records _izvor
 * and _izmijenjeno; Enter or Primijeni then runs Obracunaj from that source before moving focus or
 * closing. After DialogResult true the caller reads Rezultat.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FinansWpf.Services;

namespace FinansWpf.Views;

public sealed class DlgPdvTroska : Window
{
    /// <summary>
    /// _izvor is the amount box the next calculation starts from; _izmijenjeno marks edits made
    /// since the last successful calculation.
    /// </summary>
    private PdvTroskaIzvor _izvor;
    private bool _izmijenjeno;
    public PdvTroskaIznosi Rezultat { get; private set; }
    private readonly TextBox _osnovica = new(); private readonly TextBox _pdv = new();
    private readonly TextBox _ukupno = new(); private readonly TextBox _stopa = new();
    /// <summary>
    /// Starts true so that the constructor's own text writes are not counted as user edits.
    /// </summary>
    private bool _postavljam = true;

    public DlgPdvTroska(decimal osnovica, decimal? pdv = null, bool izPdv = false)
    {
        Title = "Preračun PDV-a na trošku"; Width = 660; Height = 400;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White; Foreground = Brushes.Black;
        var root = new StackPanel { Margin = new Thickness(20) };
        Content = root;
        root.Children.Add(new TextBlock { Text = "PRERAČUN TROŠKA I PDV-a", FontSize = 20, FontWeight = FontWeights.Bold });
        root.Children.Add(new TextBlock {
            Text = "Unesi poznati iznos u odgovarajuće polje. Zadnje izmijenjeno polje određuje obračun; možeš koristiti i dugmad ispod.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) });
        var grid = new Grid();
        foreach (var w in new double[] { 85, 170, 170, 170 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        var boxes = new[] { _stopa, _osnovica, _pdv, _ukupno };
        var labels = new[] { "PDV %", "Osnovica bez PDV-a", "Iznos PDV-a", "Ukupno sa PDV-om" };
        for (int i = 0; i < boxes.Length; i++)
        {
            var p = new StackPanel { Margin = new Thickness(0, 0, 10, 0) }; p.Children.Add(new TextBlock { Text = labels[i] });
            boxes[i].Padding = new Thickness(7); boxes[i].Margin = new Thickness(0, 4, 0, 0); p.Children.Add(boxes[i]);
            Grid.SetColumn(p, i); grid.Children.Add(p);
        }
        root.Children.Add(grid);
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 12) };
        foreach (var a in new (string T, PdvTroskaIzvor M)[] { ("Iz osnovice", PdvTroskaIzvor.Osnovica), ("Iz ukupnog iznosa", PdvTroskaIzvor.Ukupno), ("Iz iznosa PDV-a", PdvTroskaIzvor.Pdv) })
        { var btn = new Button { Content = a.T, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 0) }; var mode = a.M; btn.Click += (_, __) => Obracunaj(mode); actions.Children.Add(btn); }
        root.Children.Add(actions);
        root.Children.Add(new TextBlock {
            Text = "Primjer: ukupno 117,00 KM uz 17% → osnovica 100,00 KM i PDV 17,00 KM. Ovim se ne mijenja pravo na odbitak niti način knjiženja troška.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var cancel = new Button { Content = "Odustani", IsCancel = true, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0) };
        var apply = new Button { Content = "Primijeni", Padding = new Thickness(20, 7, 20, 7) };
        bottom.Children.Add(cancel); bottom.Children.Add(apply); root.Children.Add(bottom);
        // If a VAT amount is given and it differs from 17% of the base, the rate is derived from
        // it to four decimals. For example, base 200 with VAT 20 gives 34 ≠ 20, so the rate is
        // 20*100/200 = 10. Otherwise, and always when izPdv is set, the rate is 17.
        var stopa = !izPdv && osnovica > 0 && pdv.HasValue && pdv.Value > 0
            && Math.Round(osnovica * 0.17m, 2, MidpointRounding.AwayFromZero) != pdv.Value
            ? Math.Round(pdv.Value * 100 / osnovica, 4) : 17m;
        _stopa.Text = stopa.ToString("0.####", PdvTroskaObracun.Kultura);
        // A given VAT is kept exactly as passed, with the total as base plus VAT; without one, the
        // values are computed from the base at the chosen rate.
        Rezultat = pdv.HasValue ? new PdvTroskaIznosi(osnovica, pdv.Value, osnovica + pdv.Value) : PdvTroskaObracun.Izracunaj(osnovica, stopa, PdvTroskaIzvor.Osnovica);
        Prikazi(); _postavljam = false;
        _osnovica.TextChanged += (_, __) => Promijenjeno(PdvTroskaIzvor.Osnovica);
        _pdv.TextChanged += (_, __) => Promijenjeno(PdvTroskaIzvor.Pdv);
        _ukupno.TextChanged += (_, __) => Promijenjeno(PdvTroskaIzvor.Ukupno);
        // A rate edit only marks the values as changed and keeps _izvor, so the next calculation
        // reruns from the last amount box with the new rate.
        _stopa.TextChanged += (_, __) => { if (!_postavljam) _izmijenjeno = true; };
        // With izPdv the first calculation starts from the VAT box even if the user edits nothing.
        if (izPdv) { _izvor = PdvTroskaIzvor.Pdv; _izmijenjeno = true; }
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (Keyboard.FocusedElement is Button button) { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); return; }
            // If the calculation fails, its warning has already been shown and focus stays where
            // it is.
            if (_izmijenjeno && !Obracunaj(_izvor)) return;
            var controls = new Control[] { _stopa, _osnovica, _pdv, _ukupno, apply };
            // FindIndex gives -1 when focus is outside these controls, which moves focus to the
            // rate box. From the apply button, index 4 is capped at 4, so focus stays there.
            int current = Array.FindIndex(controls, x => x.IsKeyboardFocusWithin);
            var next = controls[Math.Min(current + 1, controls.Length - 1)]; next.Focus();
            if (next is TextBox t) t.SelectAll();
        };
        // Closes only when there is no pending edit or when recalculating it succeeds.
        apply.Click += (_, __) => { if (!_izmijenjeno || Obracunaj(_izvor)) DialogResult = true; };
    }

    /// <summary>
    /// Raises _postavljam around its own writes so their TextChanged events do not mark edits.
    /// </summary>
    private void Prikazi() { _postavljam = true; _osnovica.Text = Rezultat.Osnovica.ToString("N2", PdvTroskaObracun.Kultura); _pdv.Text = Rezultat.Pdv.ToString("N2", PdvTroskaObracun.Kultura); _ukupno.Text = Rezultat.Ukupno.ToString("N2", PdvTroskaObracun.Kultura); _postavljam = false; }
    private bool Obracunaj(PdvTroskaIzvor source)
    {
        // Reads the source box and the rate through Procitaj. On success it records the source,
        // shows the formatted values and clears the edit flag. Any exception is shown as a warning
        // and returns false, leaving Rezultat and the flags unchanged.
        try { var box = source == PdvTroskaIzvor.Pdv ? _pdv : source == PdvTroskaIzvor.Osnovica ? _osnovica : _ukupno; Rezultat = PdvTroskaObracun.Izracunaj(PdvTroskaObracun.Procitaj(box.Text), PdvTroskaObracun.Procitaj(_stopa.Text), source); _izvor = source; Prikazi(); _izmijenjeno = false; return true; }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
    }
    private void Promijenjeno(PdvTroskaIzvor source) { if (!_postavljam) { _izvor = source; _izmijenjeno = true; } }
}
