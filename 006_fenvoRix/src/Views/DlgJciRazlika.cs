/*
 * Asks the user why the JCI amount exceeds the purchase value and records the answer in
 * CarinskaProcjena. The window is built entirely in code: a heading with the difference, an
 * explanation, and three buttons. Either choice button sets the flag and then sets DialogResult to
 * true, which closes the dialog. Cancelling gives a false result, so callers check the ShowDialog
 * result before reading the flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace FinansWpf.Views
{
    /// <summary>
    /// Razlika JCI može biti carinska procjena, iznos koji treba platiti
    /// ili greška unosa i svaki scenarij ima drugačije računovodstveno dejstvo.
    /// </summary>
    public sealed class DlgJciRazlika : Window
    {
        /// <summary>
        /// Defaults to false and stays false on cancel, so it only has meaning after a true dialog
        /// result.
        /// </summary>
        public bool CarinskaProcjena { get; private set; }

        public DlgJciRazlika(double razlika)
        {
            Title = "Razlog razlike JCI i nabavne vrijednosti";
            Width = 650;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            var panel = new StackPanel { Margin = new Thickness(20) };

            // The razlika value is formatted with two decimals and group separators from the
            // current culture, e.g. 1234.5 becomes 1,234.50 under an English culture.
            panel.Children.Add(new TextBlock
            {
                Text = $"JCI je veća od nabavne vrijednosti za {razlika:N2} KM",
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Ako je carina robu procijenila više od stvarno plaćene cijene, razlika procjene nije novi trošak niti obaveza dobavljaču. NC ostaje stvarna nabavna vrijednost. Stvarna carina i drugi troškovi unose se zasebno.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 16)
            });

            // IsDefault lets Enter pick the customs-assessment option.
            var btnCarina = new Button
            {
                Content = "Carinska procjena — zabilježi bez promjene NC",
                Padding = new Thickness(12, 8, 12, 8),
                IsDefault = true,
                Margin = new Thickness(0, 0, 0, 8)
            };
            btnCarina.Click += (_, _) =>
            {
                CarinskaProcjena = true;
                DialogResult = true;
            };
            panel.Children.Add(btnCarina);

            var btnTrosak = new Button
            {
                Content = "Stvarni dodatni trošak — odaberi dobavljača i dodaj u NC",
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            btnTrosak.Click += (_, _) =>
            {
                // Set explicitly so that the caller treats the difference as a real extra cost.
                CarinskaProcjena = false;
                DialogResult = true;
            };
            panel.Children.Add(btnTrosak);

            // IsCancel lets Escape or this button close the dialog with a false result.
            var btnCancel = new Button
            {
                Content = "Odustani",
                IsCancel = true,
                Padding = new Thickness(12, 8, 12, 8)
            };
            panel.Children.Add(btnCancel);

            Content = panel;
        }
    }
}
