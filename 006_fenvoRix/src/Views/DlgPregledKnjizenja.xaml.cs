/*
 * Shows two modal dialogs: one summarises the posting rows of a goods document and confirms the
 * posting, and one previews a FlowDocument and prints it. The posting dialog computes all its
 * counters once in the constructor and returns true only through Knjizi_Click, after a warning
 * about negative stock. The print dialog shows the same document object it later resizes and
 * prints.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FinansWpf.Models;

namespace FinansWpf.Views
{
    public partial class DlgPregledKnjizenja : Window
    {
        /// <summary>
        /// Kept so Knjizi_Click can recheck negative stock after construction.
        /// </summary>
        private readonly IReadOnlyList<KnjizenjePregledRed> _redovi;

        public DlgPregledKnjizenja(RobniDokument dokument, IReadOnlyList<KnjizenjePregledRed> redovi, bool samoPregled = false)
        {
            InitializeComponent();
            _redovi = redovi;
            grid.ItemsSource = redovi;
            txtOpis.Text = $"{dokument.TipObj}{dokument.SifObj} / TIP {dokument.TipDok} / broj {dokument.BrDok} / {dokument.Datum:dd.MM.yyyy}";
            txtStavki.Text = redovi.Count.ToString();
            // Only levelling types 30 and 31 are counted separately; rows with other types still
            // count in the item total and the amount sum.
            txtNiv30.Text = redovi.Count(x => x.TipNivelacije == 30).ToString();
            txtNiv31.Text = redovi.Count(x => x.TipNivelacije == 31).ToString();
            txtMinus.Text = redovi.Count(x => x.NegativnoStanje).ToString();
            // Signed sum, so rows such as 12.50 and -2.25 give 10.25 KM, formatted with the
            // current culture's separators.
            txtRazlika.Text = redovi.Sum(x => x.IznosNivelacije).ToString("N2") + " KM";

            // In review-only mode the post button is hidden and Zatvori becomes the default, so
            // Enter only closes.
            if (samoPregled)
            {
                Title = "Kontrola cijena";
                txtNaslov.Text = "Kontrola cijena prije knjiženja";
                btnKnjizi.Visibility = Visibility.Collapsed;
                btnZatvori.IsDefault = true;
                txtNapomena.Text = (dokument.TipDok is 21 or 102 or 122 or 132) ? "Ovo je pripremni/predračunski dokument i pregled ne mijenja stanje robe. Prikazane su cijene radi kontrole." : "Ovo je samo pregled. Ni stanje ni cijene nisu promijenjeni.";
            }
        }

        private void Knjizi_Click(object sender, RoutedEventArgs e)
        {
            if (_redovi.Any(x => x.NegativnoStanje))
            {
                // Answering No returns and leaves the dialog open without setting DialogResult.
                if (MessageBox.Show("Nakon knjiženja najmanje jedan artikal će imati NEGATIVNO STANJE.\n\nIpak nastaviti?",
                    "Upozorenje", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            }
            DialogResult = true;
            Close();
        }
    }

    public partial class DlgPregledStampe : Window
    {
        private readonly System.Windows.Documents.FlowDocument _doc;
        private readonly string _jobName;
        private readonly bool _landscape;

        public DlgPregledStampe(System.Windows.Documents.FlowDocument doc, string jobName, bool landscape = false)
        {
            InitializeComponent();
            _doc = doc; _jobName = jobName; _landscape = landscape;
            reader.Document = _doc;
        }

        private void Stampaj_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var pd = new System.Windows.Controls.PrintDialog();
                if (pd.ShowDialog() != true) return;
                try
                {
                    // A failure to set orientation is ignored, and printing goes on with the
                    // ticket's own orientation.
                    if (pd.PrintTicket != null)
                        pd.PrintTicket.PageOrientation = _landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
                }
                catch
                {
                }
                // The page is sized to the printable area, and a column as wide as the page keeps
                // the text in one column.
                _doc.PageWidth = pd.PrintableAreaWidth;
                _doc.PageHeight = pd.PrintableAreaHeight;
                _doc.ColumnWidth = pd.PrintableAreaWidth;
                pd.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)_doc).DocumentPaginator, _jobName);
            }
            catch (System.Exception ex)
            {
                // Any failure, including from the print dialog, is only reported, and the preview
                // stays open.
                MessageBox.Show(this, "Štampanje nije uspjelo.\n" + ex.Message, "Štampa", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
