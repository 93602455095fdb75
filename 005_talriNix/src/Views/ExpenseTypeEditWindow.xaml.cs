/*
 * Edits one expense type in a dialog. A supplied item is copied into a new instance, so the
 * editing works on that copy, and a new item starts out active. Save writes the field values into
 * the copy and stores it through ExpenseLookupService.
 */
using System;
using System.Windows;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views
{
    public partial class ExpenseTypeEditWindow : Window
    {
        private readonly ExpenseLookupService _svc = new();
        private readonly ExpenseTypeItem _item;

        public ExpenseTypeEditWindow(ExpenseTypeItem? src = null)
        {
            InitializeComponent();
            _item = src == null ? new ExpenseTypeItem { Aktivan = true } : new ExpenseTypeItem
            {
                Id = src.Id,
                Sifra = src.Sifra,
                Naziv = src.Naziv,
                Konto = src.Konto,
                Aktivan = src.Aktivan
            };
            txtCode.Text = _item.Sifra;
            txtName.Text = _item.Naziv;
            txtAccount.Text = _item.Konto;
            chkActive.IsChecked = _item.Aktivan;
        }
        /// <summary>
        /// Only a confirmed search with a chosen account replaces the account text; the search
        /// starts with empty text.
        /// </summary>
        private void Account_Click(object sender,RoutedEventArgs e){var w=new AccountSearchWindow(""){Owner=this};if(w.ShowDialog()==true&&w.SelectedAccount!=null)txtAccount.Text=w.SelectedAccount.Konto;}

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _item.Sifra = txtCode.Text;
                _item.Naziv = txtName.Text;
                _item.Konto = txtAccount.Text;
                _item.Aktivan = chkActive.IsChecked == true;
                await _svc.SaveExpenseAsync(_item);
                // The dialog closes as accepted only after the save finishes; if the save throws,
                // it stays open and shows the message.
                DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Trošak", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
