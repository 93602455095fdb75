/*
 * Dialog that adds one municipality row to the Opstine table of the current company's database. On
 * load it fills the four fixed location choices and suggests the next free code. Save validates
 * the inputs, rejects a duplicate code or name, inserts the row and hands the new code back
 * through SavedId. Any validation or database error is shown in a message box, and the dialog
 * stays open so the user can correct it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using talriNix.Services;
using talriNix.Data;
using Microsoft.Data.SqlClient;
using talriNix.Models;
using System.Data;

namespace talriNix.Views
{
    public partial class MunicipalityEditWindow : Window
    {
        /// <summary>
        /// Code of the inserted row, set only after a successful insert; the caller reads it once
        /// the dialog returns true.
        /// </summary>
        public int SavedId { get; private set; }
        public MunicipalityEditWindow()
        {
            InitializeComponent();
            Loaded += async (_, __) => await InitAsync();
        }
        private async Task InitAsync()
        {
            cmbLocation.ItemsSource = new[] { new LookupItem { Id = 0, Name = "BiH - Federacija" }, new LookupItem { Id = 1, Name = "BiH - Republika Srpska" }, new LookupItem { Id = 2, Name = "BiH - Brčko distrikt" }, new LookupItem { Id = 3, Name = "Inostranstvo" } };
            cmbLocation.SelectedValue = 0;
            try
            {
                await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma!.Baza);
                await cn.OpenAsync();
                // Suggests one past the highest existing code, so an empty table gives
                // ISNULL(NULL,0)+1 = 1 and a maximum of 17 gives 18.
                await using var cmd = new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM Opstine", cn);
                txtCode.Text = Convert.ToInt32(await cmd.ExecuteScalarAsync()).ToString();
            }
            catch { txtCode.Text = ""; }
        }
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!int.TryParse(txtCode.Text, out var id) || id <= 0) throw new InvalidOperationException("Šifra opštine nije ispravna.");
                var name = txtName.Text.Trim();
                if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Unesite naziv opštine/mjesta.");
                // The location must be an int from 0 to 3, which are the four Ids offered in
                // InitAsync.
                int loc = cmbLocation.SelectedValue is int v && v >= 0 && v <= 3 ? v : throw new InvalidOperationException("Odaberite lokaciju.");
                await using var cn = DbConnectionFactory.Create(AppSession.Config, AppSession.Firma!.Baza);
                await cn.OpenAsync();
                // Matches on either the code or the name, compared in upper case so that "Tuzla"
                // and "TUZLA" count as the same; a NULL name is compared as empty.
                await using var chk = new SqlCommand("SELECT COUNT(*) FROM Opstine WHERE SIFRA=@id OR UPPER(ISNULL(NAZIV,''))=UPPER(@n)", cn);
                chk.Parameters.Add("@id", SqlDbType.Int).Value = id; chk.Parameters.Add("@n", SqlDbType.NVarChar, 50).Value = name;
                if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0) throw new InvalidOperationException("Opština sa tom šifrom ili nazivom već postoji.");
                await using var cmd = new SqlCommand("INSERT INTO Opstine(SIFRA,NAZIV,LOKACIJA,SYNC) VALUES(@id,@n,@l,0)", cn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = id; cmd.Parameters.Add("@n", SqlDbType.NVarChar, 50).Value = name; cmd.Parameters.Add("@l", SqlDbType.TinyInt).Value = (byte)loc;
                // DialogResult becomes true only after the insert has succeeded, which closes the
                // window with SavedId already set.
                await cmd.ExecuteNonQueryAsync(); SavedId = id; DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Nova opština", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
