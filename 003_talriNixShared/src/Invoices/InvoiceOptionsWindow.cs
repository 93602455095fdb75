/*
 * Builds a WPF dialog entirely in code for invoice balance and e-mail settings, plus a log of
 * queued mail deliveries. On Loaded it opens a connection from the supplied factory, calls
 * InvoiceDb.EnsureAsync, copies the stored InvoiceOptions into the controls and fills the log
 * grid. Saving and testing both read the form through Values, which validates it before anything
 * touches the database or the SMTP server. Each handler opens its own connection from the factory
 * and disposes it when done. The password box is written to the secret store but never filled from
 * it.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace talriNix.Shared.Invoices;

public sealed class InvoiceOptionsWindow : Window
{
    /// <summary>
    /// Called once per operation, and every caller disposes the connection it gets through await
    /// using.
    /// </summary>
    private readonly Func<System.Data.Common.DbConnection> connection;
    private readonly CheckBox balance = new() { Content = "Prikaži knjiženi saldo kupca na A4 / PDF računu" };
    private readonly CheckBox enabled = new() { Content = "Uključi e-mail slanje računa" };
    private readonly CheckBox automatic = new() { Content = "Automatski pošalji nakon potvrđene fiskalizacije" };
    /// <summary>
    /// Starts checked, so a new form assumes authentication until Loaded copies the stored value
    /// over it.
    /// </summary>
    private readonly CheckBox auth = new() { Content = "SMTP traži korisničko ime i lozinku", IsChecked = true };
    /// <summary>
    /// When checked at save time, an empty string is written to the secret store instead of the
    /// typed password.
    /// </summary>
    private readonly CheckBox clearPassword = new() { Content = "Obriši sačuvanu lozinku" };
    /// <summary>
    /// The port starts as the text 587 until Loaded replaces it, and Values rejects any text that
    /// does not parse to a number from 1 to 65535.
    /// </summary>
    private readonly TextBox account = new(), fromName = new(), fromEmail = new(), host = new(), port = new() { Text = "587" },
              user = new(), subject = new(), body = new() { AcceptsReturn = true, Height = 90, TextWrapping = TextWrapping.Wrap,
                  VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly PasswordBox password = new();
    /// <summary>
    /// Only these two strings are offered; TestAsync maps "SSL" to SslOnConnect and any other value
    /// to StartTls.
    /// </summary>
    private readonly ComboBox security = new() { ItemsSource = new[] { "STARTTLS", "SSL" }, SelectedIndex = 0 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 4) };
    /// <summary>
    /// Columns are generated from the aliases in RefreshAsync's query, and RetryAsync reads the
    /// "Status" and "ID" columns by those names.
    /// </summary>
    private readonly DataGrid deliveries = new() { IsReadOnly = true, AutoGenerateColumns = true, Height = 210,
        SelectionMode = DataGridSelectionMode.Single };

    public InvoiceOptionsWindow(Func<System.Data.Common.DbConnection> connection)
    {
        this.connection = connection;
        Title = "Računi — saldo kupca i e-mail";
        Width = 850; Height = 790; MinWidth = 680; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(18) };
        Content = root;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        // Appends each button to the bottom bar, so the buttons appear from left to right in the
        // order they are created.
        Button Action(string title, RoutedEventHandler click)
        {
            var b = new Button { Content = title, Padding = new(12, 6, 12, 6), Margin = new(6) };
            b.Click += click;
            actions.Children.Add(b);
            return b;
        }
        Action("Provjeri SMTP (bez slanja)", TestAsync);
        Action("Snimi podešavanja", SaveAsync);
        Action("Zatvori", (s, e) => Close());

        var tabs = new TabControl();
        root.Children.Add(tabs);
        var options = new StackPanel { Margin = new(12) };
        tabs.Items.Add(new TabItem
        { Header = "Saldo / e-mail", Content = new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        options.Children.Add(balance);
        // Puts a caption above each control and gives the control a minimum height of 28.
        void field(string label, Control control)
        {
            options.Children.Add(new TextBlock { Text = label, Margin = new(0, 8, 0, 3) });
            control.MinHeight = 28; options.Children.Add(control);
        }
        field("Fallback konto kupca u Global_accounts (prazno znači MP/E):", account);
        options.Children.Add(new TextBlock { Text = "Saldo se čita iz GK po kontu + tipu + šifri komitenta, na današnji datum. Fizička lica K/0 se izostavljaju. Ako je saldo nula, štampa se zahvala; negativan saldo je pretplata.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 14) });
        options.Children.Add(enabled);
        options.Children.Add(automatic);
        options.Children.Add(new TextBlock { Text = "Primaoc se čita iz Komitenti.MAIL. Bez ispravne adrese ili potpunih SMTP podešavanja račun se ne šalje. E-mail greška ne poništava račun, fiskalizaciju ili lager.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 8) });
        field("Ime pošiljaoca:", fromName); field("E-mail pošiljaoca:", fromEmail); field("SMTP host:", host);
        field("SMTP port:", port); field("Sigurnosni režim:", security); options.Children.Add(auth);
        field("Korisničko ime:", user); field("Lozinka:", password); options.Children.Add(clearPassword);
        options.Children.Add(new TextBlock { Text = "Lozinka se čuva šifrovano za ovog Windows korisnika i ovu poslovnu bazu. Drugi računar/korisnik upisuje svoju lozinku.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 4) });
        field("Predmet ({RacunBroj} i {Kupac} su dostupni):", subject);
        field("Poruka:", body); options.Children.Add(status);

        var log = new StackPanel { Margin = new(12) };
        tabs.Items.Add(new TabItem { Header = "Evidencija slanja", Content = log });
        log.Children.Add(deliveries);
        var refresh = new Button { Content = "Osvježi evidenciju", Margin = new(0, 8, 0, 0), Padding = new(8) };
        // The lambda catches errors itself because an exception leaving an async void handler
        // would reach the dispatcher instead of the user.
        refresh.Click += async (s, e) => { try { await RefreshAsync(); } catch (Exception x) { MessageBox.Show(this, x.Message); } }; log.Children.Add(refresh);
        var process = new Button { Content = "Obradi račune na čekanju", Margin = new(0, 8, 0, 0), Padding = new(8) };
        process.Click += async (s, e) =>
        {
            // Disabling the button stops a second click from starting another ProcessOneAsync call
            // while one is running, and finally re-enables it even after a failure.
            process.IsEnabled = false;
            try { await InvoiceMail.ProcessOneAsync(connection); await RefreshAsync(); }
            catch (Exception x) { MessageBox.Show(this, x.Message); }
            finally { process.IsEnabled = true; }
        };
        log.Children.Add(process);
        var retry = new Button { Content = "Ponovi označeno neuspjelo slanje", Margin = new(0, 8, 0, 0), Padding = new(8) };
        retry.Click += RetryAsync; log.Children.Add(retry);
        log.Children.Add(new TextBlock { Text = "SENT = SMTP prihvatio poruku; to nije potvrda da je kupac pročitao e-mail. UNKNOWN / SENDING nakon prekida zahtijeva provjeru servera prije ručnog ponovnog slanja. Takva slanja se ne ponavljaju automatski.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });
        // If EnsureAsync, loading or refreshing fails, the message goes to the status line and any
        // controls not yet assigned keep their defaults.
        Loaded += async (s, e) =>
        {
            try
            {
                await using var cn = connection(); await cn.OpenAsync();
                await InvoiceDb.EnsureAsync(cn);
                var saved = await InvoiceDb.LoadOptionsAsync(cn);
                balance.IsChecked = saved.ShowCustomerBalance; account.Text = saved.FallbackCustomerAccount;
                enabled.IsChecked = saved.EmailEnabled; automatic.IsChecked = saved.AutoAfterFiscal;
                fromName.Text = saved.SenderName; fromEmail.Text = saved.SenderEmail; host.Text = saved.Host;
                port.Text = saved.Port.ToString(); security.SelectedItem = saved.Security;
                auth.IsChecked = saved.RequireAuthentication; user.Text = saved.UserName;
                subject.Text = saved.Subject; body.Text = saved.Body;
                await RefreshAsync();
            }
            catch (Exception x) { status.Text = x.Message; }
        };
    }

    /// <summary>
    /// Throws InvalidOperationException on bad input, so callers stop before opening a connection.
    /// int.TryParse allows surrounding spaces, so " 25 " becomes 25, while "0" or "70000" is
    /// rejected. A blank sender e-mail is accepted and only non-blank text is validated. The
    /// subject must fit on one line of at most 255 characters, and it and the body are kept
    /// untrimmed.
    /// </summary>
    private InvoiceOptions Values()
    {
        if (!int.TryParse(port.Text, out var parsedPort) || parsedPort is <= 0 or > 65535) throw new InvalidOperationException("Neispravan SMTP port.");
        if (fromEmail.Text.Trim() != "") CustomerContact.Validate(fromEmail.Text);
        if (subject.Text.Contains('\r') || subject.Text.Contains('\n') || subject.Text.Length > 255 || body.Text.Length > 4000)
            throw new InvalidOperationException("Predmet je jedan red do 255 znakova; poruka do 4000 znakova.");
        // Security falls back to STARTTLS when the combo box has no selected string.
        return new InvoiceOptions
        {
            ShowCustomerBalance = balance.IsChecked == true, FallbackCustomerAccount = account.Text.Trim(),
            EmailEnabled = enabled.IsChecked == true, AutoAfterFiscal = automatic.IsChecked == true,
            SenderName = fromName.Text.Trim(), SenderEmail = fromEmail.Text.Trim(), Host = host.Text.Trim(),
            Port = parsedPort, Security = security.SelectedItem as string ?? "STARTTLS",
            RequireAuthentication = auth.IsChecked == true, UserName = user.Text.Trim(),
            Subject = subject.Text, Body = body.Text
        };
    }

    /// <summary>
    /// Validates first, then writes the secret, then the options, then clears the password inputs
    /// and reports whether InvoiceMail.Configured accepts the saved options with the secret read
    /// back from the store.
    /// </summary>
    private async void SaveAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var options = Values();
            await using var cn = connection(); await cn.OpenAsync();
            // An empty password box with the clear option unchecked leaves the stored secret as it
            // was, so saving other settings does not erase it.
            if (password.Password != "" || clearPassword.IsChecked == true)
                SmtpSecret.Save(SmtpSecret.Key(cn, options), clearPassword.IsChecked == true ? "" : password.Password);
            await InvoiceDb.SaveOptionsAsync(cn, options);
            // Clearing the inputs means a second save with an empty box again leaves the secret
            // alone rather than rewriting it.
            password.Clear(); clearPassword.IsChecked = false;
            status.Text = "Podešavanja su snimljena. " + (InvoiceMail.Configured(options, SmtpSecret.Read(SmtpSecret.Key(cn, options))) ? "SMTP je podešen." : "Slanje se preskače dok podešavanja nisu potpuna i uključena.");
        }
        catch (Exception x) { status.Text = x.Message; }
    }

    /// <summary>
    /// Checks that connecting and authenticating work, using the current form values without saving
    /// them or sending any message.
    /// </summary>
    private async void TestAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            var options = Values();
            await using var cn = connection(); await cn.OpenAsync();
            // A password typed into the box takes precedence, so it can be tested before it is
            // saved; otherwise the stored secret is used.
            var secret = password.Password != "" ? password.Password : SmtpSecret.Read(SmtpSecret.Key(cn, options));
            if (string.IsNullOrWhiteSpace(options.Host)) throw new InvalidOperationException("Unesite SMTP server.");
            // The timeout is 15000 ms, so an unreachable host fails after about 15 seconds instead
            // of hanging.
            using var smtp = new MailKit.Net.Smtp.SmtpClient { Timeout = 15000 };
            await smtp.ConnectAsync(options.Host, options.Port,
                options.Security == "SSL" ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls);
            // Authentication is skipped when it is not required, so the test then only checks the
            // connection and the TLS mode.
            if (options.RequireAuthentication) await smtp.AuthenticateAsync(options.UserName, secret);
            // Passing true sends QUIT before closing the connection.
            await smtp.DisconnectAsync(true);
            status.Text = "SMTP veza i prijava su uspješni. Nijedan e-mail nije poslan.";
        }
        catch (Exception x) { status.Text = "SMTP provjera: " + x.Message; }
    }

    /// <summary>
    /// Shows the 100 most recently queued deliveries, newest first. Errors are not caught here, so
    /// each caller handles them.
    /// </summary>
    private async Task RefreshAsync()
    {
        await using var cn = connection(); await cn.OpenAsync();
        // If the table does not exist yet, the method returns and the grid keeps whatever it
        // showed before, which is empty on first load.
        if (!await InvoiceDb.ExistsAsync(cn, "talriNix_InvoiceMail")) return;
        await using var cmd = InvoiceDb.Cmd(cn, null, "SELECT TOP(100) ID,QueuedAt AS Vrijeme,Recipient AS Primaoc,Subject AS Predmet,State AS Status,SentAt AS Poslano,LastError AS Greska FROM dbo.talriNix_InvoiceMail ORDER BY QueuedAt DESC");
        await using var reader = await cmd.ExecuteReaderAsync();
        var table = new DataTable(); table.Load(reader);
        deliveries.ItemsSource = table.DefaultView;
    }

    /// <summary>
    /// Only rows in state ERROR or SKIPPED can be reset to PENDING, and any other state gets an
    /// explanation instead. The reset does not send anything itself.
    /// </summary>
    private async void RetryAsync(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the click does nothing.
        if (deliveries.SelectedItem is not DataRowView row) return;
        var state = row["Status"].ToString();
        if (state is not ("ERROR" or "SKIPPED"))
        {
            MessageBox.Show(this, "Ovo slanje se ne ponavlja automatski. Za neizvjestan ishod prvo provjerite SMTP server, a potvrđeno ponovno slanje pokrenite iz računa.");
            return;
        }
        try
        {
            await using var cn = connection(); await cn.OpenAsync();
            // The WHERE clause repeats the state check, so a row whose state changed after the
            // grid loaded is updated zero times and no error is shown; the refresh then shows its
            // current state.
            await using var cmd = InvoiceDb.Cmd(cn, null, "UPDATE dbo.talriNix_InvoiceMail SET State='PENDING',LastError='' WHERE ID=@id AND State IN ('ERROR','SKIPPED')", ("@id", row["ID"]));
            await cmd.ExecuteNonQueryAsync(); await RefreshAsync();
        }
        catch (Exception x) { MessageBox.Show(this, x.Message); }
    }
}
