/*
 * Acts as a settings hub that opens administrative and user dialogs, each as a modal child owned
 * by this window. Seven handlers first call RequireAdmin, and most of them also call
 * RequireCompany. Both checks throw InvalidOperationException, which the handler's catch turns
 * into a warning box, so a single pattern both gates access and reports the reason. The invoice
 * mail, password, connection, fiscal and about handlers skip RequireAdmin. The connection handler
 * writes its result back to AppSession.Config and the saved configuration.
 */
using System; using System.Windows; using talriNix.Services; using talriNix.Shared; using talriNix.Shared.Invoices;
namespace talriNix.Views { public partial class SettingsWindow : Window {
/// <summary>
/// The delivery service is built from the current connection settings. Any failure during that
/// setup is shown in a message box instead of opening the options dialog.
/// </summary>
private void InvoiceMailSettings_Click(object sender,RoutedEventArgs e){try{var cfg=InvoiceDeliveryService.CurrentConnection();var svc=InvoiceDeliveryService.Factory(cfg);var window=new InvoiceOptionsWindow(svc){Owner=this};window.ShowDialog();}catch(Exception ex){MessageBox.Show(this,ex.Message);}}
 public SettingsWindow(){ InitializeComponent(); // Fiskalna kasa je vidljiva svima, ali pristup je provjeren po pravu korisnika.
 // Only administrators can start the database update. DatabaseUpdate_Click restores the button to
 // this same rule after every attempt.
 btnDbUpdate.IsEnabled=AppSession.User.Admin; }
 private void RequireAdmin(string message) { if(!AppSession.User.Admin) throw new InvalidOperationException(message); }
 private void RequireCompany() { if(AppSession.Firma==null) throw new InvalidOperationException("Prvo odaberite firmu."); }
 /// <summary>
 /// The admin check runs before the company check, so a non-admin sees the admin message even when
 /// no company is selected.
 /// </summary>
 private void Users_Click(object sender,RoutedEventArgs e){try{RequireAdmin("Samo administrator može uređivati korisnike.");RequireCompany();new UsersWindow(AppSession.Firma!){Owner=this}.ShowDialog();}catch(Exception ex){MessageBox.Show(ex.Message,"talriNix • Korisnici",MessageBoxButton.OK,MessageBoxImage.Warning);}}
 /// <summary>
 /// The password dialog receives a UserRow built from the logged-in user's ID, name and admin flag,
 /// so it always targets the current user.
 /// </summary>
 private void Password_Click(object sender,RoutedEventArgs e){new ChangePasswordWindow(new UserRow(){KorisnikID=AppSession.User.ID,UserName=AppSession.User.UserName,Ime=AppSession.User.Ime,Prezime=AppSession.User.Prezime,Admin=AppSession.User.Admin},false){Owner=this}.ShowDialog();}
 private void Company_Click(object sender,RoutedEventArgs e){try{RequireAdmin("Samo administrator može mijenjati memorandum firme.");RequireCompany();new CompanyPrintSettingsWindow{Owner=this}.ShowDialog();}catch(Exception ex){MessageBox.Show(ex.Message,"talriNix • Firma",MessageBoxButton.OK,MessageBoxImage.Warning);}}
 private void InventorySettings_Click(object sender,RoutedEventArgs e)
 {
     try { RequireAdmin("Samo administrator može mijenjati postavke zaliha i PDV-a."); RequireCompany();
         var window=new CompanyInventorySettingsWindow{Owner=this}; window.ShowDialog();
     } catch(Exception ex){MessageBox.Show(ex.Message,"talriNix — Robno",MessageBoxButton.OK,MessageBoxImage.Warning);}
 }

 private void Import_Click(object sender,RoutedEventArgs e){
     // Import checks only the admin right. Unlike the neighbouring handlers, it does not require a
     // selected company.
     try{RequireAdmin("Uvoz podataka je administratorska operacija.");new DataImportWindow{Owner=this}.ShowDialog();}
     catch(Exception ex){MessageBox.Show(ex.Message,"talriNix • Uvoz",MessageBoxButton.OK,MessageBoxImage.Warning);}
 }
 private void AccessMigration_Click(object sender,RoutedEventArgs e){
     try{RequireAdmin("Migracija Access → talriNix je administratorska operacija.");RequireCompany();new AccessMigrationWindow{Owner=this}.ShowDialog();}
     catch(Exception ex){MessageBox.Show(ex.Message,"talriNix • Migracija",MessageBoxButton.OK,MessageBoxImage.Warning);}
 }
 private void AutoPosting_Click(object sender,RoutedEventArgs e)
 {
     try { RequireAdmin("Samo administrator može mijenjati podešenja automatskog knjiženja."); RequireCompany();
         new AutoPostingSettingsWindow{Owner=this}.ShowDialog();
     } catch(Exception ex){MessageBox.Show(ex.Message,"talriNix • Automatsko knjiženje",MessageBoxButton.OK,MessageBoxImage.Warning);}
 }
 private async void DatabaseUpdate_Click(object sender,RoutedEventArgs e)
 {
     try
     {
         RequireAdmin("Samo administrator može pokrenuti update baze.");
         RequireCompany();
         // The button is disabled while the update is awaited, so it cannot be started a second
         // time from this window.
         btnDbUpdate.IsEnabled=false;
         var result=await DatabaseUpdateService.EnsureCurrentCompanyAsync();
         // A run that returns Success false is not an exception. Its result text is shown with a
         // warning icon and title instead of the information variant.
         MessageBox.Show(result.ToDisplayText(),result.Success?"talriNix • Baza je ažurna":"talriNix • Kontrola baze",MessageBoxButton.OK,result.Success?MessageBoxImage.Information:MessageBoxImage.Warning);
     }
     catch(Exception ex)
     {
         MessageBox.Show("Update baze nije završen.\n\n"+ex.Message,"talriNix • Update baze",MessageBoxButton.OK,MessageBoxImage.Error);
     }
     finally
     {
         // The finally block re-enables the button after both success and failure, using the same
         // admin rule as the constructor.
         btnDbUpdate.IsEnabled=AppSession.User.Admin;
     }
 }
 private void Connection_Click(object sender,RoutedEventArgs e)
 {
     var w=new ConnectionSetupWindow(false, AppSession.Config){Owner=this};
     // A cancelled dialog or a null ResultConfig leaves both the session and the saved
     // configuration unchanged.
     if(w.ShowDialog()==true && w.ResultConfig!=null)
     {
         // The session config is replaced first and then persisted. The confirmation shows the
         // selected company's database name, or nothing when no company is selected.
         AppSession.Config=w.ResultConfig;
         new ConfigurationService().Save(AppSession.Config);
         MessageBox.Show($"Konekcija je sačuvana.\n\nServer: {AppSession.Config.Server}\nSettings: {AppSession.Config.SettingsDatabase}\nFirma: {AppSession.Firma?.Baza}","talriNix • SQL konekcija",MessageBoxButton.OK,MessageBoxImage.Information);
     }
 }
 private void Fiscal_Click(object sender,RoutedEventArgs e)
 {
     // Administrators always get in. Other users need a FiskalnaKasa value above zero.
     if(!AppSession.User.Admin && AppSession.User.FiskalnaKasa<=0)
     { MessageBox.Show("Nemate pravo pristupa Fiskalnoj kasi.","talriNix",MessageBoxButton.OK,MessageBoxImage.Warning); return; }
     new FiscalCashWindow{Owner=this}.ShowDialog();
 }
 private void About_Click(object sender,RoutedEventArgs e)
 {
     new AboutWindow{ Owner=this }.ShowDialog();
 }
 private void Close_Click(object sender,RoutedEventArgs e)=>Close();
}}
