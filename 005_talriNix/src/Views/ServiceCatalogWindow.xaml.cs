/*
 * Lists catalog services in a grid, lets the user edit an existing service or create a new one in
 * the form fields, and returns a saved service to the caller. Selecting a row copies it into cur.
 * Save_Click fills cur from the fields, persists it and reloads the grid. Use_Click hands cur back
 * through SelectedService and closes the dialog.
 */
using System; using System.Collections.Generic; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls;
using talriNix.Models; using talriNix.Services; using talriNix.Shared.Numbers;
namespace talriNix.Views {
public partial class ServiceCatalogWindow : Window {
 public ServiceCatalogItem SelectedService { get; private set; }
 /// <summary>
 /// cur is the item the form edits. After a row is selected it is the grid's own object, so saving
 /// writes the field values into that same instance.
 /// </summary>
 private readonly ServiceCatalogService svc = new(); private ServiceCatalogItem cur = new();
 public ServiceCatalogWindow(){InitializeComponent();Loaded += async(_,__)=>await Load();}
 private async Task Load(){dg.ItemsSource=await svc.GetAsync(true);}
 private void Sel(object s,SelectionChangedEventArgs e){if(dg.SelectedItem is ServiceCatalogItem x){cur=x;sifra.Text=x.Sifra;naziv.Text=x.Naziv;opis.Text=x.Opis;konto.Text=x.KontoPrihoda;cijena.Text=x.Cijena?.ToString("0.00")??"";pdv.Text=x.PdvStopa.ToString("0.##");aktivna.IsChecked=x.Aktivna;}}
 /// <summary>
 /// A new entry starts with a PDV rate of 17 and is marked active, with all other fields cleared.
 /// </summary>
 private void New_Click(object s,RoutedEventArgs e){cur=new ServiceCatalogItem();sifra.Clear();naziv.Clear();opis.Clear();konto.Clear();cijena.Clear();pdv.Text="17";aktivna.IsChecked=true;}
 private decimal D(string x){if(!DecimalInput.TryParse(x,out var v))throw new InvalidOperationException("Provjerite cijenu i PDV stopu. Primjer: 17,50.");return v;}
 /// <summary>
 /// An empty price becomes null, but the PDV rate must always parse. If D throws, the save stops
 /// before SaveAsync and the message is shown in a box titled Usluge.
 /// </summary>
 private async void Save_Click(object s,RoutedEventArgs e){try{cur.Sifra=sifra.Text.Trim();cur.Naziv=naziv.Text.Trim();cur.Opis=opis.Text.Trim();cur.KontoPrihoda=konto.Text.Trim();cur.Cijena=string.IsNullOrWhiteSpace(cijena.Text)?null:D(cijena.Text);cur.PdvStopa=D(pdv.Text);cur.Aktivna=aktivna.IsChecked==true;await svc.SaveAsync(cur);await Load();status.Text="Sačuvano.";}catch(Exception ex){MessageBox.Show(ex.Message,"Usluge");}}
 private void Account_Click(object s,RoutedEventArgs e){var w=new AccountSearchWindow(konto.Text){Owner=this};if(w.ShowDialog()==true&&w.SelectedAccount!=null)konto.Text=w.SelectedAccount.Konto;}
 /// <summary>
 /// The row selected in the grid takes priority over cur. An item whose ID is zero or below is
 /// refused, and the dialog stays open.
 /// </summary>
 private void Use_Click(object s,RoutedEventArgs e){if(dg.SelectedItem is ServiceCatalogItem x)cur=x;if(cur.ID<=0){MessageBox.Show("Odaberite sačuvanu uslugu.");return;}SelectedService=cur;DialogResult=true;}
}}
