/*
 * Report window that loads a financial journal for one document type and object over a date range,
 * optionally for a single partner. It shows the result in a grid and can print it. Partner lists
 * load when the window loads and again whenever the partner type changes, and the All checkbox
 * disables both partner selectors. Load_Click keeps the service result in _result, and Print_Click
 * needs it.
 */
using System;using System.Data;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using talriNix.Models;using talriNix.Services;
namespace talriNix.Views;
public partial class JournalReportWindow:Window
{
 readonly FinancialDocumentService _lookup=new();readonly FinancialReportService _service=new();readonly FinancialDocumentType _type;readonly int _objectId;FinancialReportResult _result;
 public JournalReportWindow(FinancialDocumentType type,int objectId)
 {
  _type=type;_objectId=objectId;InitializeComponent();txtTitle.Text=TitleFor(type);txtContext.Text=$"{AppSession.Firma?.Opis} • {AppSession.Firma?.BazaGodina} • baza {AppSession.Firma?.Baza}";
  // The range defaults to January 1 of the company's database year, or of the current year if no
  // company is set, through today.
  dpFrom.SelectedDate=new DateTime(AppSession.Firma?.BazaGodina??DateTime.Today.Year,1,1);dpTo.SelectedDate=DateTime.Today;
  // Cash-desk document types default to partner type U and all others to K.
  cmbPartnerType.ItemsSource=new[]{"U","N","V","M","S","K"};cmbPartnerType.SelectedItem=type.IsCashDesk?"U":"K";
  Loaded+=async(_,_)=>await LoadPartnersAsync();
 }
 /// <summary>
 /// Cash-desk types get one title whatever their id. Known type ids get fixed titles, with 21/22
 /// and 71/72 each sharing one, and any other type falls back to its name.
 /// </summary>
 static string TitleFor(FinancialDocumentType t)=>t.IsCashDesk?"BLAGAJNIČKI IZVJEŠTAJ":t.TypeId switch{49=>"Dnevnik zavisnih troškova KC",41=>"Dnevnik ulaznih računa",104=>"TRGOVAČKA KNJIGA USLUGA - TKU",112=>"PRIJEDLOZI ZA KOMPENZACIJU",102=>"KNJIŽNE OBAVIJESTI",21 or 22=>"Dnevnik ulaza avansa",71 or 72=>"Dnevnik izlaza avansa",_=>"Dnevnik - "+t.Name}; 
 /// <summary>
 /// ApplyAllState runs even after a failed load, so the selectors' enabled state still matches the
 /// checkbox.
 /// </summary>
 async Task LoadPartnersAsync(){try{var type=cmbPartnerType.SelectedItem?.ToString()??"U";cmbPartner.ItemsSource=await _lookup.LoadPartnersAsync(type);if(cmbPartner.Items.Count>0)cmbPartner.SelectedIndex=0;}catch(Exception ex){status.Text=ex.Message;}ApplyAllState();}
 /// <summary>
 /// Returns early while any of these controls is still null, guarding calls made before
 /// InitializeComponent has assigned them.
 /// </summary>
 void ApplyAllState(){if(chkAll==null||cmbPartnerType==null||cmbPartner==null)return;bool enabled=!(chkAll.IsChecked==true);cmbPartnerType.IsEnabled=enabled;cmbPartner.IsEnabled=enabled;}
 /// <summary>
 /// Setting SelectedItem in the constructor also raises this event. The IsLoaded check leaves that
 /// first load to the Loaded handler, so partners are not fetched twice.
 /// </summary>
 async void PartnerType_Changed(object sender,SelectionChangedEventArgs e){if(IsLoaded)await LoadPartnersAsync();}
 void All_Changed(object sender,RoutedEventArgs e)=>ApplyAllState();
 async void Load_Click(object sender,RoutedEventArgs e)
 {try{var from=dpFrom.SelectedDate??DateTime.Today;var to=dpTo.SelectedDate??DateTime.Today;if(to<from)throw new InvalidOperationException("Datum do mora biti nakon datuma od.");
  // Partner 0 is sent when nothing is selected. Type and partner are still sent when All is
  // checked; the service receives that flag separately.
  string tip=cmbPartnerType.SelectedItem?.ToString()??(_type.IsCashDesk?"U":"K");int partner=cmbPartner.SelectedValue is int p?p:0;
  _result=await _service.LoadJournalAsync(_type.ObjectType,_objectId,_type.TypeId,from,to,chkAll.IsChecked==true,tip,partner);
  grid.ItemsSource=_result.Table.DefaultView;status.Text=$"Redova: {_result.Table.Rows.Count}   Period: {from:dd.MM.yyyy} - {to:dd.MM.yyyy}";
  // Cash desks show one net opening balance, Opening1 minus Opening2; for example, 500 and 120
  // give 380.00. Other journals show both openings, plus Opening3 under the PDV odbit label.
  txtOpening.Text=_type.IsCashDesk?$"Donos: {_result.Opening1-_result.Opening2:N2} KM":$"Donos: {_result.Opening1:N2} / {_result.Opening2:N2}   PDV odbit: {_result.Opening3:N2}";
 }catch(Exception ex){MessageBox.Show(ex.Message,"talriNix",MessageBoxButton.OK,MessageBoxImage.Error);}}
 /// <summary>
 /// Printing reuses the title, status line and opening text on screen, so it prints what was last
 /// loaded.
 /// </summary>
 void Print_Click(object sender,RoutedEventArgs e){ if(_result==null||_result.Table.Rows.Count==0){MessageBox.Show("Prvo prikažite podatke.");return;}PrintService.PrintTable(this,txtTitle.Text,_result.Table,status.Text,txtOpening.Text);}
}
