/*
 * Edits a periodic invoice template on a form and saves it through PeriodicInvoiceService. The
 * constructor works on a property-by-property copy of the passed template, or on a new one, so the
 * caller's object is never changed, even after a save. On load, the partner and payment lists are
 * fetched and the copy's values are pushed into the controls. The account and service buttons can
 * fill the account, description, amount and VAT from lookup dialogs. Save validates the inputs,
 * writes them into the copy, stores it and closes the dialog with a true result.
 */
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;
using System;
using System.Windows;
using System.Windows.Controls;

namespace talriNix.Views
{
    public partial class PeriodicInvoiceEditWindow
    {
        /// <summary>
        /// The working copy the form reads from and writes to; it keeps the source's Id.
        /// </summary>
        private readonly PeriodicInvoiceTemplate _item;
        private readonly PeriodicInvoiceService _periodic = new();
        private readonly FinancialDocumentService _docs = new();

        public PeriodicInvoiceEditWindow(PeriodicInvoiceTemplate item=null)
        {
            InitializeComponent();
            // A null argument gives a template with default values; any property not listed here
            // also stays at its default in the copy.
            _item= item == null ? new PeriodicInvoiceTemplate() : new PeriodicInvoiceTemplate
            {
                Id=item.Id,
                PartnerType=item.PartnerType,
                PartnerId=item.PartnerId,
                PartnerName=item.PartnerName,
                Description=item.Description,
                RevenueAccount=item.RevenueAccount,
                AmountWithVat=item.AmountWithVat,
                Pdv=item.Pdv,
                RevenueType=item.RevenueType,
                Active=item.Active,
                InvoiceDay=item.InvoiceDay,
                DueDays=item.DueDays,
                PaymentId=item.PaymentId,
                DateFrom=item.DateFrom,
                DateTo=item.DateTo,
                Note=item.Note
            };
            Loaded+=LoadedAsync;
        }

        private async void LoadedAsync(object sender,RoutedEventArgs e)
        {
            try
            {
                // Lists are bound before any SelectedValue is set, because selecting by value can
                // only match items already present; partners are loaded for type "K", the same
                // type Save writes.
                cmbPartner.ItemsSource=await _docs.LoadPartnersAsync("K");
                cmbPayment.ItemsSource=await _docs.LoadPaymentsAsync();
                cmbPartner.SelectedValue=_item.PartnerId;
                // If the stored partner is not found, the first partner is preselected; an empty
                // list leaves nothing selected, which Save then rejects.
                if(cmbPartner.SelectedIndex<0 && cmbPartner.Items.Count>0) cmbPartner.SelectedIndex=0;
                cmbPayment.SelectedValue=_item.PaymentId;
                if(cmbPayment.SelectedIndex<0 && cmbPayment.Items.Count>0) cmbPayment.SelectedIndex=0;
                txtDescription.Text=_item.Description;
                txtAccount.Text=_item.RevenueAccount;
                txtAmount.Text=_item.AmountWithVat.ToString("0.00");
                chkPdv.IsChecked=_item.Pdv;
                // A blank revenue type falls back to "R", the same default Save uses.
                cmbRevenueType.SelectedValue=string.IsNullOrWhiteSpace(_item.RevenueType) ? "R" : _item.RevenueType;
                txtDay.Text=_item.InvoiceDay.ToString();
                txtDueDays.Text=_item.DueDays.ToString();
                dpFrom.SelectedDate=_item.DateFrom;
                dpTo.SelectedDate=_item.DateTo;
                chkActive.IsChecked=_item.Active;
                txtNote.Text=_item.Note;
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"Mjesečne fakture",MessageBoxButton.OK,MessageBoxImage.Error);
                // A failed load closes the window instead of leaving a half-filled form.
                Close();
            }
        }

        private void SearchAccount_Click(object sender,RoutedEventArgs e)
        {
            var dlg=new AccountSearchWindow("") { Owner=this };
            // The field changes only when the dialog returns true with an account picked, and the
            // account is trimmed.
            if(dlg.ShowDialog()==true && dlg.SelectedAccount!=null)
                txtAccount.Text=dlg.SelectedAccount.Konto.Trim();
        }

        private async void Service_Click(object sender,RoutedEventArgs e)
        {
            try
            {
                var dlg=new ServiceCatalogWindow { Owner=this };
                if(dlg.ShowDialog()!=true || dlg.SelectedService==null) return;
                var service=dlg.SelectedService;
                // Description prefers Opis and uses Naziv when Opis is blank.
                txtDescription.Text=string.IsNullOrWhiteSpace(service.Opis) ? service.Naziv : service.Opis;
                txtAccount.Text=await new ServiceCatalogService().ResolveRevenueAccountAsync(service.KontoPrihoda);
                // A service without a price keeps the amount already typed.
                if(service.Cijena!=null) txtAmount.Text=service.Cijena.Value.ToString("0.00");
                // VAT is ticked for any positive rate; Save still clears it for revenue types
                // other than "R".
                chkPdv.IsChecked=service.PdvStopa>0;
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"Usluge",MessageBoxButton.OK,MessageBoxImage.Warning);
            }
        }

        private async void Save_Click(object sender,RoutedEventArgs e)
        {
            try
            {
                // Checks run in order, and the first failure is shown as a warning with the window
                // left open, so nothing is written to _item until all three pass.
                if(!(cmbPartner.SelectedValue is int partnerId)) throw new InvalidOperationException("Odaberite komitenta.");
                if(!DecimalInput.TryParse(txtAmount.Text,out var amount)) throw new InvalidOperationException("Iznos nije ispravan.");
                if(!int.TryParse(txtDay.Text,out var day) || !int.TryParse(txtDueDays.Text,out var days))
                    throw new InvalidOperationException("Dan fakturisanja i rok plaćanja moraju biti brojevi.");

                _item.PartnerId=partnerId;
                _item.PartnerType="K";
                _item.Description=txtDescription.Text.Trim();
                _item.RevenueAccount=txtAccount.Text.Trim();
                _item.AmountWithVat=amount;
                _item.RevenueType=(cmbRevenueType.SelectedValue?.ToString()) ?? "R";
                // VAT applies only to revenue type "R": for example, any other type with the box
                // ticked saves Pdv as false.
                _item.Pdv=_item.RevenueType=="R" && chkPdv.IsChecked==true;
                _item.Active=chkActive.IsChecked==true;
                _item.InvoiceDay=day;
                _item.DueDays=days;
                // When no payment is selected, 0 is stored.
                _item.PaymentId=cmbPayment.SelectedValue is int paymentId ? paymentId : 0;
                _item.DateFrom=dpFrom.SelectedDate;
                _item.DateTo=dpTo.SelectedDate;
                _item.Note=txtNote.Text.Trim();
                // DialogResult is set only after the save returns, so an exception here keeps the
                // dialog open and the caller gets no true result.
                await _periodic.SaveTemplateAsync(_item);
                DialogResult=true;
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"Snimanje",MessageBoxButton.OK,MessageBoxImage.Warning);
            }
        }
    }
}
