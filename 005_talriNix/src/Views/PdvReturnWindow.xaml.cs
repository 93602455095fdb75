/*
 * Shows a VAT return for one month and one VatBookObject in form fields, built by
 * PdvReturnService, and lets the user edit it, print it or save a local snapshot. LoadAsync fills
 * _data and ShowData copies it into the boxes. Before printing or saving, ReadData copies the
 * edited boxes back into the same _data object, so both see the figures on screen. Refresh
 * rebuilds _data from the service and drops unsaved edits, and the Sources button counts the book
 * entries behind the return fields as a cross-check.
 */
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Numbers;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace talriNix.Views
{
    public partial class PdvReturnWindow:Window
    {
        private readonly int _year;
        private readonly int _month;
        /// <summary>
        /// Supplies TipObj and SifObj, which key every service call in this window.
        /// </summary>
        private readonly VatBookObject _obj;
        /// <summary>
        /// Stays null until the first load succeeds; each method that reads it checks for null
        /// first, so Print and Snapshot do nothing before data arrives.
        /// </summary>
        private PdvReturnData _data;

        public PdvReturnWindow(int year,int month,VatBookObject obj)
        {
            InitializeComponent();

            _year=year;
            _month=month;
            _obj=obj;
            // Preselects the first return type so ReadData normally finds a ComboBoxItem to read.
            cmbReturnType.SelectedIndex=0;

            // Loading starts once the window has loaded, not in the constructor; LoadAsync catches
            // its own errors, so nothing escapes this async lambda.
            Loaded+=async(_,__)=>await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                // A successful build replaces _data with a new object, so a Refresh discards edits
                // not yet read back; on failure _data keeps its previous value and the form is
                // unchanged.
                _data=await new PdvReturnService().BuildAsync(_year,_month,_obj.TipObj,_obj.SifObj);
                ShowData();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"PDV prijava",MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }

        private void ShowData()
        {
            if(_data==null)return;

            f1.Text=_data.IdBroj;
            f2.Text=_data.Period;
            f3.Text=_data.Naziv;
            f4.Text=_data.Adresa;
            f5.Text=_data.Mjesto;
            // Every amount goes through N, so the boxes show two decimals with the current
            // culture's separators.
            p11.Text=N(_data.P11);
            p12.Text=N(_data.P12);
            p13.Text=N(_data.P13);

            p21.Text=N(_data.P21);
            p22.Text=N(_data.P22);
            p23.Text=N(_data.P23);

            p41.Text=N(_data.P41);
            p42.Text=N(_data.P42);
            p43.Text=N(_data.P43);

            p51.Text=N(_data.P51);

            p61.Text=N(_data.P61);
            p71.Text=N(_data.P71);

            p32.Text=N(_data.P32FbiH);
            p33.Text=N(_data.P33Rs);
            p34.Text=N(_data.P34Brcko);
            p80.IsChecked=_data.P80Povrat;
        }

        private void ReadData()
        {
            if(_data==null)return;

            // If no ComboBoxItem is selected or its Content is null, the return type defaults to
            // "Redovna".
            _data.VrstaPrijave=
                (cmbReturnType.SelectedItem is ComboBoxItem item
                    ? item.Content?.ToString()
                    : null)
                ?? "Redovna";

            // Text that DecimalInput cannot parse is stored as 0, so a typo zeroes that field
            // instead of stopping the print or snapshot.
            _data.P11=D(p11.Text);
            _data.P12=D(p12.Text);
            _data.P13=D(p13.Text);

            _data.P21=D(p21.Text);
            _data.P22=D(p22.Text);
            _data.P23=D(p23.Text);

            _data.P41=D(p41.Text);
            _data.P42=D(p42.Text);
            _data.P43=D(p43.Text);

            _data.P51=D(p51.Text);

            _data.P32FbiH=D(p32.Text);
            _data.P33Rs=D(p33.Text);
            _data.P34Brcko=D(p34.Text);

            // An indeterminate (null) checkbox counts as false.
            _data.P80Povrat=p80.IsChecked==true;

            // Fields 61 and 71 are not read from the form; their boxes are rewritten from _data,
            // so anything typed into them is replaced.
            p61.Text=N(_data.P61);
            p71.Text=N(_data.P71);
        }

        private async void Refresh_Click(object s,RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private void Print_Click(object s,RoutedEventArgs e)
        {
            // Edits are read back first so the printout matches the screen.
            ReadData();

            if(_data!=null)
            {
                PdvReturnPrintService.Show(this,_data);
            }
        }

        private async void Sources_Click(object s,RoutedEventArgs e)
        {
            try
            {
                var svc=new VatBookService();

                // Both book lists are loaded for the object and _month only; the year appears only
                // in the message heading.
                var outp=await svc.LoadAsync(
                    "I",
                    _obj.TipObj,
                    _obj.SifObj,
                    _month);

                var inp=await svc.LoadAsync(
                    "U",
                    _obj.TipObj,
                    _obj.SifObj,
                    _month);

                // Output items are split three ways by TipFak: "I", "O" and everything else, so
                // the three counts add up to outp's total. Input items are split the same way by
                // "U", "P" and the rest. Fields 32 to 34 show the text currently typed, not values
                // from _data.
                MessageBox.Show(
                    $"IZVORI POLJA PDV PRIJAVE {_month:00}/{_year}\n\n" +
                    $"11 Isporuke: {outp.Count(x=>x.TipFak!="I" && x.TipFak!="O")} stavki\n" +
                    $"12 Izvoz: {outp.Count(x=>x.TipFak=="I")} stavki\n" +
                    $"13 Oslobođeno: {outp.Count(x=>x.TipFak=="O")} stavki\n" +
                    $"21 Ostale nabavke: {inp.Count(x=>x.TipFak!="U" && x.TipFak!="P")} stavki\n" +
                    $"22 Uvoz: {inp.Count(x=>x.TipFak=="U")} stavki\n" +
                    $"23 Poljoprivrednici: {inp.Count(x=>x.TipFak=="P")} stavki\n\n" +
                    $"51 izlazni PDV: {outp.Sum(x=>x.Pdv):N2} KM\n" +
                    $"Odbitni ulazni PDV: {inp.Sum(x=>x.PdvZaOdbiti):N2} KM\n" +
                    $"Neodbitni PDV: {inp.Sum(x=>x.PdvNeOdbiti):N2} KM\n\n" +
                    $"32 FBiH: {p32.Text} KM\n" +
                    $"33 RS: {p33.Text} KM\n" +
                    $"34 Brčko: {p34.Text} KM",
                    "Izvori PDV prijave",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"Izvori PDV prijave",MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }

        private void Snapshot_Click(object s,RoutedEventArgs e)
        {
            // ReadData runs first so the snapshot holds the user's edits; it is filed under year,
            // month, object type, object code and return type.
            ReadData();
            if(_data==null)return;

            VatPeriodStateService.SavePdvSnapshot(
                _year,
                _month,
                _obj.TipObj,
                _obj.SifObj,
                _data.VrstaPrijave,
                _data);

            MessageBox.Show(
                "Kontrolna kopija PDV prijave je sačuvana lokalno, bez promjene SQL baze.",
                "PDV prijava",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void Close_Click(object s,RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Example: 1234.5 shows as 1,234.50 under an en-US culture.
        /// </summary>
        private static string N(decimal d)=>d.ToString("N2");

        private static decimal D(string s)
        {
            // Example: "abc" becomes 0.
            return DecimalInput.TryParse(s,out var value)
                ? value
                : 0;
        }
    }
}
