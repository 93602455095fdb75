/*
 * Gathers SQL connection settings for a new install or for an existing one and hands them back in
 * ResultConfig with DialogResult true. Config() builds a fresh DatabaseConfig from the controls on
 * each call. TypeChanged and AuthChanged keep the server box and credential fields in step with
 * the chosen engine and login mode. Test only probes the connection. Use probes and then saves,
 * while Install checks the server, asks for the first admin account and creates the settings
 * database. The config is saved only after these steps succeed.
 */
using talriNix.Models; using talriNix.Services; using System.Windows;
namespace talriNix.Views;
public partial class ConnectionSetupWindow:Window
{
    readonly bool _newInstall;
    public DatabaseConfig? ResultConfig { get; private set; }
    public ConnectionSetupWindow(bool newInstall):this(newInstall,null){}
    public ConnectionSetupWindow(bool newInstall,DatabaseConfig? existing)
    {
        // The Install button is shown only for a new install.
        InitializeComponent(); _newInstall=newInstall; btnInstall.Visibility=newInstall?Visibility.Visible:Visibility.Collapsed;
        txtTitle.Text=newInstall?"Nova instalacija":"Postojeća instalacija / SQL konekcija";
        if (existing is not null)
        {
            if (existing.EngineType == DatabaseEngineType.LocalDb) rbLocalDb.IsChecked = true; else rbSql.IsChecked = true;
            txtServer.Text = existing.Server ?? "";
            // A blank settings database name is shown as "Settings".
            txtSettings.Text = string.IsNullOrWhiteSpace(existing.SettingsDatabase) ? "Settings" : existing.SettingsDatabase;
            chkIntegrated.IsChecked = existing.IntegratedSecurity;
            txtUser.Text = existing.SqlUser ?? "";
            txtPassword.Password = existing.SqlPassword ?? "";
        }
        // Both handlers are called once with null arguments so the enabled states match the
        // prefilled values.
        TypeChanged(null,null); AuthChanged(null,null);
    }
    /// <summary>
    /// Text fields are trimmed, but the password is taken exactly as typed.
    /// </summary>
    DatabaseConfig Config()=>new(){EngineType=rbLocalDb.IsChecked==true?DatabaseEngineType.LocalDb:DatabaseEngineType.SqlServer,Server=txtServer.Text.Trim(),
        SettingsDatabase=txtSettings.Text.Trim(),IntegratedSecurity=chkIntegrated.IsChecked==true,SqlUser=txtUser.Text.Trim(),SqlPassword=txtPassword.Password};
    private void TypeChanged(object? s,RoutedEventArgs? e)
    {
        // Returns early if the handler runs before the server box is assigned.
        if (txtServer is null) return;
        // LocalDB puts in the default instance unless the name already mentions localdb, then
        // locks the box and forces integrated security. Going back to SQL Server turns a localdb
        // name into .\SQLEXPRESS and keeps any other name.
        if (rbLocalDb.IsChecked == true) { if (string.IsNullOrWhiteSpace(txtServer.Text) || !txtServer.Text.Contains("localdb", StringComparison.OrdinalIgnoreCase)) txtServer.Text = @"(localdb)\MSSQLLocalDB"; txtServer.IsEnabled = false; chkIntegrated.IsChecked = true; }
        else { txtServer.IsEnabled = true; if (txtServer.Text.Contains("localdb", StringComparison.OrdinalIgnoreCase)) txtServer.Text = @".\SQLEXPRESS"; }
        // Reapplies the credential state, since integrated security may just have been forced on.
        AuthChanged(null,null);
    }
    private void AuthChanged(object? s,RoutedEventArgs? e)
    {
        if (txtUser is null) return;
        // Login and password can be edited only when integrated security is off.
        bool manual=chkIntegrated.IsChecked!=true; txtUser.IsEnabled=manual; txtPassword.IsEnabled=manual;
    }
    /// <summary>
    /// For LocalDB the instance is created first so the probe can reach it; a failure shows the
    /// probe's message.
    /// </summary>
    async void Test_Click(object s,RoutedEventArgs e){var cfg=Config();if(cfg.EngineType==DatabaseEngineType.LocalDb)DatabaseService.TryCreateLocalDbInstance();var probe=await DatabaseService.ProbeAsync(cfg,cfg.SettingsDatabase!);txtStatus.Text=probe.Ok?"✓ SQL veza je dostupna.":"✗ SQL veza nije otvorena.";if(!probe.Ok)MessageBox.Show(this,probe.Message,"Test SQL veze");}
    async void Install_Click(object s,RoutedEventArgs e)
    {
        var cfg=Config(); if(cfg.EngineType==DatabaseEngineType.LocalDb) DatabaseService.TryCreateLocalDbInstance();
        // Only the server is tested here, because the settings database does not exist yet.
        if(!await DatabaseService.TestServerAsync(cfg)){MessageBox.Show("SQL instanca nije dostupna. Za LocalDB instalirajte Microsoft SQL Server Express LocalDB.");return;}
        // Cancelling the admin dialog stops before anything is created.
        var admin=new InitialAdminWindow(); if(admin.ShowDialog()!=true)return;
        // Saving and closing follow only a successful creation; an exception keeps the dialog
        // open.
        try{await new DatabaseInstallerService().CreateSettingsAsync(cfg,admin.UserName,admin.PasswordValue,admin.Ime,admin.Prezime);new ConfigurationService().Save(cfg);ResultConfig=cfg;DialogResult=true;}
        catch(Exception ex){MessageBox.Show(ex.Message,"Kreiranje baze",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    /// <summary>
    /// Use saves only when the settings database itself answers.
    /// </summary>
    async void Use_Click(object s,RoutedEventArgs e){var cfg=Config();var probe=await DatabaseService.ProbeAsync(cfg,cfg.SettingsDatabase!);if(probe.Ok){new ConfigurationService().Save(cfg);ResultConfig=cfg;DialogResult=true;}else MessageBox.Show(this,probe.Message,"SQL veza");}
    void Cancel_Click(object s,RoutedEventArgs e)=>DialogResult=false;
}
