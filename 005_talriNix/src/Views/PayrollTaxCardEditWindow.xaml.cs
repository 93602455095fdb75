/*
 * Dialog for creating or editing a worker's payroll tax card. On load it fills the worker list,
 * copies any passed card into the inputs and shows a monthly deduction preview. Saving builds a
 * card from the inputs and closes with DialogResult true only when the service save succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views;
public partial class PayrollTaxCardEditWindow:Window
{
    private readonly PayrollService _svc=new();
    private readonly PayrollTaxCard? _edit;
    public PayrollTaxCardEditWindow(PayrollTaxCard? e=null){InitializeComponent();_edit=e;Loaded+=LoadAsync;}
    private async void LoadAsync(object s,RoutedEventArgs e)
    {
        // A failed worker load only shows the message, and loading continues without a worker
        // list.
        try{cmbWorker.ItemsSource=await _svc.GetWorkersAsync(true);}catch(Exception ex){MessageBox.Show(ex.Message);}
        dpFrom.SelectedDate=DateTime.Today;
        if(_edit!=null)
        {
            cmbWorker.SelectedValue=_edit.RadnikID;txtBase.Text=_edit.OsnovniOdbitak.ToString();txtFactor.Text=_edit.Faktor.ToString();txtChildren.Text=_edit.BrojDjece.ToString();txtChildFactor.Text=_edit.FaktorDjeca.ToString();txtDependents.Text=_edit.BrojUzdrzavanih.ToString();txtDepFactor.Text=_edit.FaktorUzdrzavani.ToString();dpFrom.SelectedDate=_edit.DatumOd;dpTo.SelectedDate=_edit.DatumDo;txtNote.Text=_edit.Napomena;
        }
        Update();
    }
    private static decimal D(string s)=>talriNix.Shared.Numbers.DecimalInput.TryParse(s,out var d)?d:0;
    /// <summary>
    /// For example, base 300 with factors 1, 0.5 and 0.5 gives 300 × 2 / 12 = 50.00.
    /// </summary>
    private void Update()=>txtMonthly.Text=$"Mjesečni odbitak: {D(txtBase.Text)*(D(txtFactor.Text)+D(txtChildFactor.Text)+D(txtDepFactor.Text))/12:N2} KM";
    private async void Save_Click(object s,RoutedEventArgs e)
    {
        if(cmbWorker.SelectedValue is not int rid){MessageBox.Show("Odaberite radnika.");return;}
        // ID 0 marks a new card. Counts are truncated, so "2.7" becomes 2, and text that does not
        // parse becomes 0.
        var card=new PayrollTaxCard{ID=_edit?.ID??0,RadnikID=rid,OsnovniOdbitak=D(txtBase.Text),Faktor=D(txtFactor.Text),BrojDjece=(int)D(txtChildren.Text),FaktorDjeca=D(txtChildFactor.Text),BrojUzdrzavanih=(int)D(txtDependents.Text),FaktorUzdrzavani=D(txtDepFactor.Text),DatumOd=dpFrom.SelectedDate??DateTime.Today,DatumDo=dpTo.SelectedDate,Napomena=txtNote.Text.Trim()};
        try{await _svc.SaveTaxCardAsync(card);DialogResult=true;}
        catch(Exception ex){MessageBox.Show(ex.Message);}
    }
    private void Cancel_Click(object s,RoutedEventArgs e)=>DialogResult=false;
}
