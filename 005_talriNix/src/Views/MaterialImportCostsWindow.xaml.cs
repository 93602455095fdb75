/*
 * A WPF dialog that edits the import cost lines of one receipt. It works on cloned lines, so the
 * caller's list is untouched until it reads Result. The editor fields feed Add_Click, which either
 * appends a new line or overwrites the row that Edit_Click stored in _editingRow. Rows linked to a
 * financial document cannot be edited, deleted or reversed here. Instead they are rebuilt from
 * F/49 documents whose reference matches _reference. After each change the grid is re-read and
 * Refresh rewrites the summary.
 */
using System.Linq;
using System.Windows;
using FinansWpf.Services;
using FinansWpf.Views;
using talriNix.Models;
using talriNix.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System;

namespace talriNix.Views
{
 public partial class MaterialImportCostsWindow:Window
 {
 /// <summary>
 /// Working copies shown in the grid; Rbr is kept as the 1-based position by Renumber and by the
 /// linked-cost reload.
 /// </summary>
 readonly ObservableCollection<MaterialImportCostLine> _rows;
 /// <summary>
 /// Only partners with Tip "K"; NewPartner_Click refills this same instance, so the ReferenceEquals
 /// check in Partner_DropDownOpened keeps holding.
 /// </summary>
 readonly List<MaterialPartner> _allPartners;
 readonly string _reference;
 readonly DateTime _referenceDate;
 /// <summary>
 /// Null means Add_Click appends a new row; otherwise it points at the row in _rows being edited
 /// until it is saved or ClearEditor runs.
 /// </summary>
 MaterialImportCostLine _editingRow;

 // PDV kalkulator mora se otvoriti i prije nego što je odabrana vrsta troška.
 bool PdvJeUvoz()
 {
 // Empty when no type is selected, which makes the result false.
 var tekst=(cmbType.SelectedItem as ComboBoxItem)?.Content?.ToString()??"";
 return tekst.StartsWith("JCI",StringComparison.OrdinalIgnoreCase)
 || tekst.Equals("Uvozni PDV",StringComparison.OrdinalIgnoreCase);
 }
 void OsvjeziPdvKalkulator()
 {
 if(PdvKalkulatorButton!=null)
 {
 PdvKalkulatorButton.IsEnabled=true;
 // The button is enabled for any type; only its caption depends on whether the VAT is import VAT.
 PdvKalkulatorButton.Content=PdvJeUvoz()?"OSNOVICA IZ PDV-a":"PRERAČUN PDV-a";
 }
 }
 void PdvKalkulator_Click(object sender,RoutedEventArgs e)
 {
 try
 {
 // An empty base becomes 0 while an empty VAT is passed as null, so the dialog can tell "no VAT
 // entered" from zero; parse errors land in the catch as a warning.
 var unesenaOsnovica=string.IsNullOrWhiteSpace(txtBase.Text)?0m:PdvTroskaObracun.Procitaj(txtBase.Text);
 decimal? unesenPdv=string.IsNullOrWhiteSpace(txtVat.Text)?null:PdvTroskaObracun.Procitaj(txtVat.Text);
 var dijalog=new DlgPdvTroska(unesenaOsnovica,unesenPdv,PdvJeUvoz()) { Owner=this };
 // On cancel the fields keep their values.
 if(dijalog.ShowDialog()!=true) return;
 txtBase.Text=dijalog.Rezultat.Osnovica.ToString("0.00");
 txtVat.Text=dijalog.Rezultat.Pdv.ToString("0.00");
 txtTotal.Text=dijalog.Rezultat.Ukupno.ToString("0.00");
 }
 catch(Exception ex) { MessageBox.Show(this,ex.Message,"Preračun PDV-a",MessageBoxButton.OK,MessageBoxImage.Warning); }
 }

 /// <summary>
 /// Returns fresh clones, so edits made after the caller reads it do not reach that list.
 /// </summary>
 public List<MaterialImportCostLine> Result => _rows.Select(Clone).ToList();
 public MaterialImportCostsWindow(IEnumerable<MaterialImportCostLine> existing,IEnumerable<MaterialPartner> partners,string reference,DateTime referenceDate)
 {
 // Input lines are cloned, so nothing changes for the caller unless Result is taken.
 InitializeComponent();_rows=new ObservableCollection<MaterialImportCostLine>(existing.Select(Clone));_allPartners=partners.Where(x=>x.Tip=="K").ToList();
 // A null reference becomes empty and the time part of the date is dropped; both are used when
 // searching for linked documents.
 _reference=(reference??"").Trim();_referenceDate=referenceDate.Date;
 grid.ItemsSource=_rows;cmbPartner.ItemsSource=_allPartners;
 dpDate.SelectedDate=_referenceDate;txtLink.Text=_reference;
 Refresh();
 }
 /// <summary>
 /// Field-by-field copy; any property not listed here is lost in Result, in the constructor copies
 /// and in storno rows.
 /// </summary>
 static MaterialImportCostLine Clone(MaterialImportCostLine x)=>
  new MaterialImportCostLine { Rbr=x.Rbr,Vrsta=x.Vrsta,BrojDok=x.BrojDok,Datum=x.Datum,
  TipKom=x.TipKom,KomitId=x.KomitId,Komitent=x.Komitent,Osnovica=x.Osnovica,Pdv=x.Pdv,
  UlaziUNabavnu=x.UlaziUNabavnu,FinObjectType=x.FinObjectType,FinTypeId=x.FinTypeId,FinNumber=x.FinNumber,FinAccount=x.FinAccount };

 // Program odbija čuvanje ako nema komitenta, broja dokumenta ili ispravne vrijednosti.
 void Add_Click(object sender,RoutedEventArgs e)
 {
 var partner=ResolvePartner();
 if(partner==null)
 {
  MessageBox.Show("Odaberite komitenta za dokument troška.");
  cmbPartner.Focus();
  return;
 }
 if(string.IsNullOrWhiteSpace(txtDoc.Text))
 {
  MessageBox.Show("Unesite broj dokumenta troška / JCI.");
  txtDoc.Focus();
  return;
 }
 // Both amounts must parse and be non-negative; negative lines only arise from Storno_Click.
 if(!TryDecimal(txtBase.Text,out var osnovica) || osnovica<0 || !TryDecimal(txtVat.Text,out var pdv) || pdv<0)
 {
  MessageBox.Show("Osnovica/PDV nisu ispravni.");
  return;
 }
 // With no type selected the line gets "Ostalo".
 var vrsta=(cmbType.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Ostalo";
 if(_editingRow==null)
 {
  _rows.Add(new MaterialImportCostLine
  {
   Rbr=_rows.Count+1,
   Vrsta=vrsta,
   BrojDok=txtDoc.Text.Trim(),
   Datum=dpDate.SelectedDate??DateTime.Today,
   TipKom=partner.Tip,
   KomitId=partner.Sifra,
   Komitent=partner.Naziv,
   Osnovica=Math.Round(osnovica,2),
   Pdv=Math.Round(pdv,2),
   UlaziUNabavnu=chkNc.IsChecked==true
  });
 }
 else
 {
  // Editovanje istog reda: ne duplati trošak, nego ispravi osnovicu/PDV/komitenta/broj dokumenta.
  _editingRow.Vrsta=vrsta;
  // The edited row keeps its Rbr and its Fin* fields.
  _editingRow.BrojDok=txtDoc.Text.Trim();
  _editingRow.Datum=dpDate.SelectedDate??DateTime.Today;
  _editingRow.TipKom=partner.Tip;
  _editingRow.KomitId=partner.Sifra;
  _editingRow.Komitent=partner.Naziv;
  _editingRow.Osnovica=Math.Round(osnovica,2);
  _editingRow.Pdv=Math.Round(pdv,2);
  _editingRow.UlaziUNabavnu=chkNc.IsChecked==true;
  _editingRow=null;
  btnAdd.Content="DODAJ";
 }
 // Items.Refresh re-reads the rows so values changed on existing objects show in the grid.
 ClearEditor();grid.Items.Refresh();Refresh();
 }

 void Delete_Click(object sender,RoutedEventArgs e)
 {
 if(grid.SelectedItem is not MaterialImportCostLine row) return;
 if(row.IsFinancialLinked)
 {
 MessageBox.Show("Povezani finansijski dokument se ne briše iz Materijalnog. Otvorite finansijski dokument i tamo uradite ispravku/storno.");
 return;
 }
 if(MessageBox.Show($"Obrisati odabrani trošak: {row.Vrsta} {row.BrojDok}?","Troškovi uvoza",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)
 return;
 // Renumber closes the gap, e.g. deleting row 2 of 3 turns old row 3 into row 2.
 _rows.Remove(row);Renumber();grid.Items.Refresh();Refresh();
 }
 void Edit_Click(object sender,RoutedEventArgs e)
 {
  if(grid.SelectedItem is not MaterialImportCostLine row)
  return;
  if(row.IsFinancialLinked)
  {
   MessageBox.Show("Povezani račun troška mijenja se u Finansijskim dokumentima.");
   return;
  }
  _editingRow=row;
  SelectType(row.Vrsta);txtDoc.Text=row.BrojDok;dpDate.SelectedDate=row.Datum;
  // If the partner is not in the "K" list, the next line puts "id - name" (or just the name when
  // KomitId is 0 or less) into the text, and ResolvePartner matches that text on save.
  cmbPartner.SelectedItem=_allPartners.FirstOrDefault(p=>p.Tip==row.TipKom&&p.Sifra==row.KomitId);
  if(cmbPartner.SelectedItem==null) cmbPartner.Text=row.KomitId>0?$"{row.KomitId} - {row.Komitent}":row.Komitent;
  txtBase.Text=row.Osnovica.ToString("0.00");txtVat.Text=row.Pdv.ToString("0.00");chkNc.IsChecked=row.UlaziUNabavnu;btnAdd.Content="SAČUVAJ IZMJENU";
  txtDoc.Focus();
 }

 void Storno_Click(object sender,RoutedEventArgs e)
 {
  if(grid.SelectedItem is not MaterialImportCostLine row)
  return;
  if(row.IsFinancialLinked)
  {
   MessageBox.Show("Povezani račun troška stornira se u Finansijskim dokumentima. Nakon toga kliknite OSVJEŽI POVEZANE.");
   return;
  }

  // Storno reda: dodaje kontra red sa negativnom vrijednošću istog komitenta/dokumenta.
  if(row.Osnovica<0||row.Pdv<0||row.Vrsta.Contains("STORNO",StringComparison.OrdinalIgnoreCase))
  {
   MessageBox.Show("Odabrani red je već storno/korektivni red.");
   return;
  }
  if(MessageBox.Show($"Napraviti storno reda {row.Vrsta} {row.BrojDok}?\n\nProgram će dodati kontra-red sa negativnom osnovicom/PDV-om.","Storno troška uvoza",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
   return;
  // The clone keeps partner and UlaziUNabavnu; the Fin* fields are cleared below so the counter
  // row is not linked.
  var storno=Clone(row);
  storno.Rbr=_rows.Count+1;
  storno.Vrsta=row.Vrsta+" STORNO";
  // E.g. "123" becomes "123-ST"; an empty number becomes "STORNO".
  storno.BrojDok=string.IsNullOrWhiteSpace(row.BrojDok)?"STORNO":row.BrojDok+"-ST";
  storno.Datum=DateTime.Today;
  // E.g. base 100.00 and VAT 17.00 give -100.00 and -17.00, so the pair nets to zero in the
  // summary.
  storno.Osnovica=-Math.Abs(row.Osnovica);
  storno.Pdv=-Math.Abs(row.Pdv);
  storno.FinObjectType="";storno.FinTypeId=0;storno.FinNumber=0;storno.FinAccount="";
  _rows.Add(storno);Renumber();grid.Items.Refresh();Refresh();
 }

 void ClearEditor()
 {
 // Partner, type, date and the NC checkbox are left as they are for the next entry.
 txtDoc.Clear();txtBase.Text="0";txtVat.Text="0";txtTotal.Text="0";
 _editingRow=null;btnAdd.Content="DODAJ";
 }

 void Renumber()
 {
 int i=0;
 foreach(var row in _rows) row.Rbr=++i;
 }

 void SelectType(string vrsta)
 {
 // An item matches when its caption equals vrsta or vrsta starts with it, so "X STORNO" selects
 // "X"; the first match in list order wins, and with no match the selection is unchanged.
 foreach(var item in cmbType.Items.OfType<ComboBoxItem>())
  if(string.Equals(item.Content?.ToString(),vrsta,StringComparison.OrdinalIgnoreCase) ||
     (!string.IsNullOrWhiteSpace(vrsta) && vrsta.StartsWith(item.Content?.ToString()??"",StringComparison.OrdinalIgnoreCase)))
  { cmbType.SelectedItem=item;return; }
 }

void ToggleNc_Click(object sender,RoutedEventArgs e)
 {
  if(grid.SelectedItem is not MaterialImportCostLine row)
  return;
  // Also allowed on linked rows; RefreshLinkedFinancialCostsAsync keeps the toggled value.
  row.UlaziUNabavnu=!row.UlaziUNabavnu;
  grid.Items.Refresh();
  Refresh();
 }
 /// <summary>
 /// Base is summed only over rows with UlaziUNabavnu, VAT over all rows; e.g. bases 100 (in NC) and
 /// 50 (not) with VAT 17 and 8.5 show 100.00 and 25.50.
 /// </summary>
 void Refresh() { txtSummary.Text=$"U NC: {_rows.Where(x=>x.UlaziUNabavnu).Sum(x=>x.Osnovica):N2} KM   •   PDV: {_rows.Sum(x=>x.Pdv):N2} KM"; }
 /// <summary>
 /// Setting DialogResult closes a window opened with ShowDialog.
 /// </summary>
 void Ok_Click(object sender,RoutedEventArgs e)=>DialogResult=true;
 void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;

 // Sifra/naziv iz polja.
 MaterialPartner ResolvePartner()
  {
   // A picked item wins over the typed text.
   if(cmbPartner.SelectedItem is MaterialPartner selected) return selected;
   var q=(cmbPartner.Text??"").Trim();
   if(q.Length==0) return null;
   // Text must equal the Sifra exactly, or equal Naziv or Display ignoring case; the first match
   // is returned.
   return _allPartners.FirstOrDefault(x=>x.Sifra.ToString()==q || x.Naziv.Equals(q,StringComparison.OrdinalIgnoreCase) || x.Display.Equals(q,StringComparison.OrdinalIgnoreCase));
  }
 
  void Partner_DropDownOpened(object sender,EventArgs e)
   {
    // Ovdje drop-down opet vraća punu listu.
    if(!ReferenceEquals(cmbPartner.ItemsSource,_allPartners)) cmbPartner.ItemsSource=_allPartners;
   }

   void Partner_KeyUp(object sender,System.Windows.Input.KeyEventArgs e)
   {
    // Navigation keys skip filtering so arrows can move through the open list.
    if(e.Key==System.Windows.Input.Key.Tab || e.Key==System.Windows.Input.Key.Escape || e.Key==System.Windows.Input.Key.Up || e.Key==System.Windows.Input.Key.Down) return;
    var q=(cmbPartner.Text??"").Trim();
     // Empty text gives back the full list instance; otherwise up to 100 partners whose code, name
     // or display contains the text.
     var lista=string.IsNullOrWhiteSpace(q)
      ? _allPartners
      : _allPartners.Where(x=>x.Sifra.ToString().Contains(q,StringComparison.OrdinalIgnoreCase) ||
        x.Naziv.Contains(q,StringComparison.OrdinalIgnoreCase) || x.Display.Contains(q,StringComparison.OrdinalIgnoreCase))
       .Take(100).ToList();
    cmbPartner.ItemsSource=lista;
    cmbPartner.IsDropDownOpen=true;
    // Enter takes the first match and closes the list.
    if(e.Key==System.Windows.Input.Key.Enter && lista.Count>0)
    {
     cmbPartner.SelectedItem=lista[0];
     cmbPartner.IsDropDownOpen=false;
    }
  }

   async void NewPartner_Click(object sender,RoutedEventArgs e)
   {
    var w=new QuickSupplierWindow{Owner=this};
    if(w.ShowDialog()!=true) return;
    try
    {
     // The returned id selects the new supplier after the reload.
     var id=await new MaterialService().CreateSupplierAsync(w.SupplierName,w.SupplierJib,w.SupplierPdv,w.SupplierAddress);
     var partneri=await new MaterialService().GetPartnersAsync("K","");
     // Refilled in place because the field is readonly and other handlers compare against this
     // instance.
     _allPartners.Clear();
     _allPartners.AddRange(partneri);
     cmbPartner.ItemsSource=_allPartners;
     cmbPartner.SelectedItem=_allPartners.FirstOrDefault(x=>x.Sifra==id);
    }
    catch(Exception ex) { MessageBox.Show(ex.Message,"Novi dobavljač",MessageBoxButton.OK,MessageBoxImage.Error); }
   }

   async void OpenFinancialCost_Click(object sender,RoutedEventArgs e)
   {
    // The reference is required because linked documents are found by it.
    if(string.IsNullOrWhiteSpace(_reference)) { MessageBox.Show("Nema Poziva / broja veze. Vratite se na primku i prvo ga unesite."); return; }
    // No partner resolved leaves PartnerId at 0.
    var p=ResolvePartner();
    // An F/49 entry must exist in FinancialDocuments, or First throws.
    var type=FinancialDocumentType.FinancialDocuments.First(x=>x.ObjectType=="F" && x.TypeId==49);
    var d=new FinancialDocumentHeader
    {
     ObjectType="F",TypeId=49,PartnerType="K",PartnerId=p?.Sifra??0,
     Date=dpDate.SelectedDate??_referenceDate,Reference=_reference,ReferenceDate=_referenceDate,
     Description="Trošak uvoza / " + ((cmbType.SelectedItem as ComboBoxItem)?.Content?.ToString()??"JCI"),
     Pdv=true
    };
    // Gross amount, e.g. 100 + 17 gives 117; if either field fails to parse it is 0, which is why
    // PdvIncluded is true.
    var line=new FinancialDocumentLine
    {
     Opis=d.Description,
     Iznos=(double)(TryDecimal(txtBase.Text,out var osnovica)&&TryDecimal(txtVat.Text,out var pdv)?Math.Round(osnovica+pdv,2):0),
     PdvIncluded=true,Odbit=100,TipKom="F",SifKom=0
    };
    new FinancialDocumentWindow(type,d,new[]{line}) { Owner=this }.ShowDialog();
    // Runs after the modal window closes, whether or not a document was saved.
    await RefreshLinkedFinancialCostsAsync();
   }

   async void RefreshLinked_Click(object sender,RoutedEventArgs e)
   {
    await RefreshLinkedFinancialCostsAsync();
   }

   async System.Threading.Tasks.Task RefreshLinkedFinancialCostsAsync()
   {
    try
    {
     // Čuvaj zadnje stanje NC za već povezane račune troška.
     var keepNc=_rows.Where(x=>x.IsFinancialLinked).ToDictionary(x=>x.FinNumber,x=>x.UlaziUNabavnu);
     // ToList takes a snapshot because removing from the collection while enumerating it would
     // throw.
     foreach(var old in _rows.Where(x=>x.IsFinancialLinked).ToList()) _rows.Remove(old);
     var svc=new FinancialDocumentService(null,null);
     // Only F/49 documents whose trimmed Reference equals _reference ignoring case, in number
     // order.
     foreach(var h in (await svc.LoadDocumentListAsync("F",0,49)).Where(x=>string.Equals((x.Reference??"").Trim(),_reference,StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.Number).ToList())
     {
      var (header,lines)=await svc.LoadAsync("F",0,49,h.Number);
// Each line's flag is set from the header before BaseAmount and FullVat are summed.
foreach(var x in lines) x.PdvIncluded=h.Pdv;
      decimal osn=(decimal)lines.Sum(x=>x.BaseAmount),pdv=(decimal)lines.Sum(x=>x.FullVat);
      // The first non-empty account among the lines.
      var account=lines.Select(x=>(x.Konto??"").Trim()).FirstOrDefault(x=>x.Length>0)??"";
      var p=_allPartners.FirstOrDefault(x=>x.Sifra==h.PartnerId);
       var naziv=string.IsNullOrWhiteSpace(h.Description)?"Zavisni trošak":h.Description.Trim();
       // Unposted documents are marked in the type text.
       if(!h.Posted) naziv += " [NEKNJIŽEN]";
       _rows.Add(new MaterialImportCostLine
      {
       Rbr=_rows.Count+1,Vrsta=naziv,BrojDok=h.Number.ToString(),Datum=h.Date,
       TipKom=h.PartnerType,KomitId=h.PartnerId,Komitent=p?.Naziv??$"{h.PartnerType}{h.PartnerId}",
       Osnovica=Math.Round(osn,2),Pdv=Math.Round(pdv,2),UlaziUNabavnu=keepNc.TryGetValue(h.Number,out bool nc)?nc:true,
       FinObjectType="F",FinTypeId=49,FinNumber=h.Number,FinAccount=account
      });
     }
     // Linked rows end up after the manual ones and everything is renumbered 1..n.
     int i=0;foreach(var row in _rows) row.Rbr=++i;
     grid.Items.Refresh();Refresh();
    }
    catch(Exception ex) { MessageBox.Show(ex.Message,"Povezani računi troška",MessageBoxButton.OK,MessageBoxImage.Error); }
   }

 // Kad operater odabere vrstu troška, nove stavke odmah se pripremaju za NC.
 // Uvozni PDV ne ulazi u NC.
 void Type_Changed(object sender,SelectionChangedEventArgs e)
 {
 // SelectionChanged can fire during InitializeComponent before chkNc exists.
 if(chkNc==null) return;
 var vrsta=(cmbType.SelectedItem as ComboBoxItem)?.Content?.ToString()??"";
 // Only "Uvozni PDV" unchecks the box; every other type checks it.
 chkNc.IsChecked=!vrsta.Equals("Uvozni PDV",StringComparison.OrdinalIgnoreCase);
 OsvjeziPdvKalkulator();
 }

 // Zbir osnovice i PDV-a se samo ispisuje kao "Ukupno".
 void Base_Changed(object sender,TextChangedEventArgs e)=>RecalcTotalOnly();
 void Vat_Changed(object sender,TextChangedEventArgs e)=>RecalcTotalOnly();
 void RecalcTotalOnly()
 {
 // TextChanged also fires during initialization, before the window is loaded.
 if(!IsLoaded) return;
 decimal osn=TryDecimal(txtBase.Text,out var b)?b:0,pdv=TryDecimal(txtVat.Text,out var p)?p:0;
 txtTotal.Text=Math.Round(osn+pdv,2).ToString("0.00");
 }

 void Base_LostFocus(object sender,RoutedEventArgs e)
 {
 // Parsed values are reformatted to two decimals; unparsable text is left as typed.
 if(TryDecimal(txtBase.Text,out var v)) txtBase.Text=v.ToString("0.00");
 }
 void Vat_LostFocus(object sender,RoutedEventArgs e)
 {
 if(TryDecimal(txtVat.Text,out var v)) txtVat.Text=v.ToString("0.00");
 }

static bool TryDecimal(string text,out decimal value)
  {
   // Null becomes empty and spaces are removed, e.g. "1 234,50" becomes "1234,50", before
   // DecimalInput parses it.
   text=(text??"").Trim().Replace(" ","");
   return talriNix.Shared.Numbers.DecimalInput.TryParse(text,out value);
  }
 }
}
