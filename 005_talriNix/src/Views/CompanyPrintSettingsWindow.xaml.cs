/*
 * Loads the company print settings through the memorandum service, shows them in the form and
 * previews the top and bottom letterhead images. Reload fills every control and stores a snapshot
 * of the company fields. Save checks the numeric fields, compares the company fields with that
 * snapshot and warns about a malformed PDV number. It then copies the controls back into the
 * shared settings object and saves it along with a company-changed flag. The image buttons write
 * straight into that object, so their changes reach storage only through Save.
 */
using talriNix.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Threading.Tasks;
namespace talriNix.Views;

public partial class CompanyPrintSettingsWindow : Window
{
    /// <summary>
    /// One service instance serves both loading and saving.
    /// </summary>
    private readonly CompanyMemorandumService svc = new(null);
    /// <summary>
    /// The settings being edited. Reload replaces this object, the image handlers change it at
    /// once, and Save fills in the remaining fields.
    /// </summary>
    private CompanyPrintSettings settings = new();
    /// <summary>
    /// Snapshot of the company fields from the last load or successful save. It stays empty until
    /// the Loaded handler has run.
    /// </summary>
    private string[] originalCompanyValues=Array.Empty<string>(); 

    public CompanyPrintSettingsWindow()
    {
        InitializeComponent();
        // Settings are fetched asynchronously after the window loads, so the window can appear
        // before the data arrive.
        Loaded += async (_,__)=>await Reload();
    }

    private async Task Reload()
    {
        settings = await svc.LoadSettingsAsync();
            // The snapshot is taken from the stored values, so Save measures the user's edits
            // against what was loaded.
            originalCompanyValues=CompanyPrintValidation.Values(settings,true);
        txtNaziv.Text = settings.Naziv;
        txtAdresa.Text = settings.Adresa;
        txtMjesto.Text = settings.Mjesto;
        txtJib.Text = settings.Jib;
        txtPdv.Text = settings.PdvBroj;
        txtTelefon.Text = settings.Telefon;
        txtZiro.Text = settings.ZiroRacun;
        txtBanka.Text = settings.Banka;
        txtDodatno1.Text = settings.Dodatno1;
        txtDodatno2.Text = settings.Dodatno2;
        txtRokKupci.Text=settings.RokKupciDana.ToString();
        txtRokDob.Text=settings.RokDobavljaciDana.ToString();
        chkUseTop.IsChecked = settings.KoristiMemorandum;
        // Clamping keeps out-of-range stored values inside the ranges that Save accepts. For
        // example, a stored width of 20 shows as 30, and saving then writes 30 back.
        cmbTopMode.SelectedIndex = Math.Clamp(settings.MemorandumNacin,0,3);
        txtTopWidth.Text = Math.Clamp(settings.MemorandumSirinaPct,30,100).ToString();
        txtTopMaxHeight.Text = Math.Clamp(settings.MemorandumVisina,40,500).ToString();
        chkTopKeepRatio.IsChecked = settings.MemorandumZadrziProporcije;
        txtTopMarginL.Text = Math.Clamp(settings.MemorandumMarginaL,0,120).ToString();
        txtTopMarginR.Text = Math.Clamp(settings.MemorandumMarginaR,0,120).ToString();
        // This label checks only for null, whereas ShowImages also needs a non-empty array before
        // it decodes.
        lblTop.Text = settings.Memorandum==null?"Gornji memorandum nije postavljen.":"Aktivan: "+settings.MemorandumNaziv;

        chkUseBottom.IsChecked = settings.KoristiMemorandumDolje;
        cmbBottomMode.SelectedIndex = Math.Clamp(settings.MemorandumDoljeNacin,0,3);
        txtBottomWidth.Text = Math.Clamp(settings.MemorandumDoljeSirinaPct,30,100).ToString();
        // The bottom height's lower bound is 35, not 40 as for the top, matching the bounds Save
        // enforces.
        txtBottomMaxHeight.Text = Math.Clamp(settings.MemorandumDoljeVisina,35,500).ToString();
        chkBottomKeepRatio.IsChecked = settings.MemorandumDoljeZadrziProporcije;
        txtBottomMarginL.Text = Math.Clamp(settings.MemorandumDoljeMarginaL,0,120).ToString();
        txtBottomMarginR.Text = Math.Clamp(settings.MemorandumDoljeMarginaR,0,120).ToString();
        lblBottom.Text = settings.MemorandumDolje==null?"Donji memorandum nije postavljen.":"Aktivan: "+settings.MemorandumDoljeNaziv;
        ShowImages();
    }

    /// <summary>
    /// OnLoad decodes the pixels during EndInit, so the stream can be disposed when the using block
    /// ends. Freeze makes the bitmap immutable. Bytes that cannot be decoded make EndInit throw to
    /// the caller.
    /// </summary>
    private static BitmapImage ToBitmap(byte[] data)
    {
        BitmapImage bmp = new BitmapImage();
        using (MemoryStream ms = new MemoryStream(data))
        {
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
    }

    /// <summary>
    /// Both sources are cleared first, so a removed image disappears. An empty but non-null array
    /// hides the "no image" label and still shows no picture.
    /// </summary>
    private void ShowImages()
    {
        imgTop.Source=null;
        lblNoImageTop.Visibility=settings.Memorandum==null?Visibility.Visible:Visibility.Collapsed;
        if(settings.Memorandum!=null && settings.Memorandum.Length>0) imgTop.Source=ToBitmap(settings.Memorandum);

        imgBottom.Source=null;
        lblNoImageBottom.Visibility=settings.MemorandumDolje==null?Visibility.Visible:Visibility.Collapsed;
        if(settings.MemorandumDolje!=null && settings.MemorandumDolje.Length>0) imgBottom.Source=ToBitmap(settings.MemorandumDolje);
    }

    /// <summary>
    /// Cancelling the dialog leaves the settings untouched. A chosen file replaces the top image
    /// bytes and turns the top letterhead on, but nothing is stored until Save.
    /// </summary>
    private async void LoadTop_Click(object s, RoutedEventArgs e)
    {
        OpenFileDialog f = new OpenFileDialog { Filter="Slike (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if(f.ShowDialog()!=true) return;

        settings.Memorandum = await File.ReadAllBytesAsync(f.FileName);
        settings.MemorandumNaziv = Path.GetFileName(f.FileName);
        chkUseTop.IsChecked = true;
        lblTop.Text = "Aktivan: "+settings.MemorandumNaziv;
        ShowImages();
    }

    private void RemoveTop_Click(object s, RoutedEventArgs e)
    {
        // Clearing the bytes and name and unchecking the box takes effect in storage only when
        // Save runs.
        settings.Memorandum=null;
        settings.MemorandumNaziv="";
        chkUseTop.IsChecked=false;
        lblTop.Text="Gornji memorandum nije postavljen.";
        ShowImages();
    }

    /// <summary>
    /// Mirrors LoadTop_Click for the bottom letterhead fields.
    /// </summary>
    private async void LoadBottom_Click(object s, RoutedEventArgs e)
    {
        OpenFileDialog f = new OpenFileDialog { Filter="Slike (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if(f.ShowDialog()!=true) return;

        settings.MemorandumDolje = await File.ReadAllBytesAsync(f.FileName);
        settings.MemorandumDoljeNaziv = Path.GetFileName(f.FileName);
        chkUseBottom.IsChecked = true;
        lblBottom.Text = "Aktivan: "+settings.MemorandumDoljeNaziv;
        ShowImages();
    }

    private void RemoveBottom_Click(object s, RoutedEventArgs e)
    {
        settings.MemorandumDolje=null;
        settings.MemorandumDoljeNaziv="";
        chkUseBottom.IsChecked=false;
        lblBottom.Text="Donji memorandum nije postavljen.";
        ShowImages();
    }

    /// <summary>
    /// Validation stops at the first bad field and focuses it. Settings are changed only after
    /// every check passes, apart from image changes already made.
    /// </summary>
    private async void Save_Click(object s, RoutedEventArgs e)
    {
        if(!int.TryParse(txtRokKupci.Text.Trim(),out int rokKup) || rokKup<0 || rokKup>3650)
        {
            MessageBox.Show("Rok kupaca mora biti broj dana od 0 do 3650.","talriNix");
            txtRokKupci.Focus();
            return;
        }
        if(!int.TryParse(txtRokDob.Text.Trim(),out int rokDob) || rokDob<0 || rokDob>3650)
        {
            MessageBox.Show("Rok dobavljača mora biti broj dana od 0 do 3650.","talriNix");
            txtRokDob.Focus();
            return;
        }
        if(!TryMargin(txtTopWidth,30,100,"Širina gornjeg memoranduma",out int topW)) return;
        if(!TryMargin(txtTopMaxHeight,40,500,"Max visina gornjeg memoranduma",out int topH)) return;
        if(!TryMargin(txtTopMarginL,0,120,"Lijeva margina gornjeg memoranduma",out int topL)) return;
        if(!TryMargin(txtTopMarginR,0,120,"Desna margina gornjeg memoranduma",out int topR)) return;
        if(!TryMargin(txtBottomWidth,30,100,"Širina donjeg memoranduma",out int bottomW)) return;
        if(!TryMargin(txtBottomMaxHeight,35,500,"Max visina donjeg memoranduma",out int bottomH)) return;
        if(!TryMargin(txtBottomMarginL,0,120,"Lijeva margina donjeg memoranduma",out int bottomL)) return;
        if(!TryMargin(txtBottomMarginR,0,120,"Desna margina donjeg memoranduma",out int bottomR)) return;
        // Raw text box contents go into the comparison, while the trimmed values are what get
        // saved.
        bool companyChanged=!CompanyPrintValidation.Same(originalCompanyValues,new string[]{txtNaziv.Text,txtAdresa.Text,txtMjesto.Text,txtJib.Text,txtPdv.Text,txtTelefon.Text,txtZiro.Text,txtBanka.Text,txtDodatno1.Text,txtDodatno2.Text});
        // Only digits are counted. For example, "40-1234567890" has 12 digits and passes, while
        // "4012345" has 7 and triggers the warning. The warning appears only when company data
        // changed and the PDV field isn't blank.
        string digits=new string(txtPdv.Text.Where(char.IsDigit).ToArray());
        if(companyChanged && !string.IsNullOrWhiteSpace(txtPdv.Text) && digits.Length!=12)
        {
            MessageBoxResult pdv=MessageBox.Show("PDV broj nema 12 cifara. UIO e-Evidencije neće moći napraviti izvoz dok PDV broj ne bude ispravan.\n\nŽelite li ipak sačuvati podatke?","PDV broj",MessageBoxButton.YesNo,MessageBoxImage.Warning);
            if(pdv!=MessageBoxResult.Yes){txtPdv.Focus();return;}
        }

        settings.KoristiMemorandum = chkUseTop.IsChecked == true;
        // A SelectedIndex of -1, meaning no selection, is stored as 0.
        settings.MemorandumNacin = Math.Max(0,cmbTopMode.SelectedIndex);
        settings.MemorandumSirinaPct = topW;
        settings.MemorandumVisina = topH;
        // Only an explicit unchecked state counts as false, so an indeterminate checkbox keeps
        // proportions. The use flags, by contrast, require an explicit check.
        settings.MemorandumZadrziProporcije = chkTopKeepRatio.IsChecked != false;
        settings.MemorandumMarginaL = topL;
        settings.MemorandumMarginaR = topR;

        settings.KoristiMemorandumDolje = chkUseBottom.IsChecked == true;
        settings.MemorandumDoljeNacin = Math.Max(0,cmbBottomMode.SelectedIndex);
        settings.MemorandumDoljeSirinaPct = bottomW;
        settings.MemorandumDoljeVisina = bottomH;
        settings.MemorandumDoljeZadrziProporcije = chkBottomKeepRatio.IsChecked != false;
        settings.MemorandumDoljeMarginaL = bottomL;
        settings.MemorandumDoljeMarginaR = bottomR;
        settings.RokKupciDana=rokKup;
        settings.RokDobavljaciDana=rokDob;
        settings.Naziv=txtNaziv.Text.Trim();
        settings.Adresa=txtAdresa.Text.Trim();
        settings.Mjesto=txtMjesto.Text.Trim();
        settings.Jib=txtJib.Text.Trim();
        settings.PdvBroj=txtPdv.Text.Trim();
        settings.Telefon=txtTelefon.Text.Trim();
        settings.ZiroRacun=txtZiro.Text.Trim();
        settings.Banka=txtBanka.Text.Trim();
        settings.Dodatno1=txtDodatno1.Text.Trim();
        settings.Dodatno2=txtDodatno2.Text.Trim();

        try
        {
            // The change flag is passed to the service together with the settings.
            await svc.SaveSettingsAsync(settings,companyChanged);
            // The snapshot is refreshed only after a successful save, so saving again without
            // edits reports no company change. If the save throws, the old snapshot stays and the
            // next Save still sees the change.
            originalCompanyValues=CompanyPrintValidation.Values(settings,true);
            MessageBox.Show(companyChanged?"Podaci firme su sačuvani i sinhronizovani u Podesenja i Komitenti F/0. Memorandumi su ažurirani.":"Memorandumi i rokovi su sačuvani.","talriNix",MessageBoxButton.OK,MessageBoxImage.Information);
        }
        catch(Exception ex) { MessageBox.Show("Greška pri snimanju podešenja firme:\n"+ex.Message,"talriNix",MessageBoxButton.OK,MessageBoxImage.Error); }
    }

    /// <summary>
    /// Used for widths and heights as well as margins, with inclusive bounds. On failure it shows
    /// the message and focuses the box. The out value is then 0 if parsing failed, or the
    /// out-of-range number that was entered.
    /// </summary>
    internal static bool TryMargin(TextBox box,int min,int max,string naziv,out int value)
    {
        if(!int.TryParse(box.Text.Trim(),out value) || value<min || value>max)
        {
            MessageBox.Show($"{naziv} mora biti broj od {min} do {max}.","talriNix");
            box.Focus();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Closing without Save leaves any image changes unstored, because they live only in this
    /// window's settings object.
    /// </summary>
    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
