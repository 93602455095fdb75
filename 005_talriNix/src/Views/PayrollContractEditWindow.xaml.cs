/*
 * A WPF dialog for creating or editing one payroll contract for a worker. On load it fills the
 * worker list and default choices, then copies in the fields of any row passed to the constructor.
 * The input-mode combo box and the Bruto/Neto radio buttons are kept pointing at the same mode.
 * Recalc asks PayrollService for the gross needed to reach a target net, and Save builds a
 * PayrollContract from the controls and closes the dialog only after the service call succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;

namespace talriNix.Views;
public partial class PayrollContractEditWindow : Window {
    private readonly PayrollService _svc = new();
    private readonly PayrollContractRow _edit;
    /// <summary>
    /// A null row means a new contract; loading waits for Loaded so every named control exists.
    /// </summary>
    public PayrollContractEditWindow(PayrollContractRow edit = null) { InitializeComponent(); _edit = edit; Loaded += LoadAsync; }
    /// <summary>
    /// Defaults are set first and then overwritten by the edited row; the radio buttons are set
    /// last, from whatever mode the combo box ended on.
    /// </summary>
    private async void LoadAsync(object s, RoutedEventArgs e) { try { cmbWorker.ItemsSource = await _svc.GetWorkersAsync(true); cmbType.SelectedIndex = 0; cmbCalcType.SelectedIndex = 0; cmbInput.SelectedIndex = 0; dpFrom.SelectedDate = DateTime.Today; if (_edit != null) { cmbWorker.SelectedValue = _edit.RadnikID; Select(cmbType, _edit.TipUgovora); Select(cmbCalcType, _edit.TipObracuna); Select(cmbInput, _edit.NacinUnosaPlate); txtGross.Text = _edit.PlataBruto.ToString("0.00"); txtTargetNet.Text = _edit.CiljnaNetoPlata?.ToString("0.00") ?? ""; txtHourly.Text = _edit.SatnicaBruto?.ToString("0.0000") ?? ""; txtDaily.Text = _edit.DnevnicaBruto?.ToString("0.00") ?? ""; txtHours.Text = _edit.BrojSati.ToString(); txtDays.Text = _edit.BrojDana.ToString("0.##"); txtSeniority.Text = _edit.MinuliRadProcenat?.ToString("0.###") ?? ""; dpFrom.SelectedDate = _edit.DatumOd; dpTo.SelectedDate = _edit.DatumDo; txtJob.Text = _edit.RadnoMjesto; txtNote.Text = _edit.Napomena; } rbNeto.IsChecked = C(cmbInput) == "Neto"; rbBruto.IsChecked = rbNeto.IsChecked != true; } catch (Exception ex) { MessageBox.Show(ex.Message); } }
    /// <summary>
    /// The match ignores case, and when no item matches, the current selection is left as it was.
    /// </summary>
    private static void Select(ComboBox c, string v) { foreach (ComboBoxItem i in c.Items) if (string.Equals(i.Content?.ToString(), v, StringComparison.OrdinalIgnoreCase)) { c.SelectedItem = i; break; } }
    private string C(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
    private static decimal D(string s) => talriNix.Shared.Numbers.DecimalInput.TryParse(s, out var d) ? d : 0;
    /// <summary>
    /// Does nothing without a selected worker and a positive target net; a blank seniority field is
    /// sent as null rather than 0.
    /// </summary>
    private async void Recalc_Click(object s, RoutedEventArgs e) { if (cmbWorker.SelectedValue is not int id || D(txtTargetNet.Text) <= 0) return; try { var b = await _svc.FindGrossForNetAsync(id, D(txtTargetNet.Text), string.IsNullOrWhiteSpace(txtSeniority.Text) ? null : D(txtSeniority.Text)); txtGross.Text = b.ToString("0.00"); txtCalcInfo.Text = $"Za ciljnu neto {D(txtTargetNet.Text):N2} KM potreban bruto osnovice je {b:N2} KM."; } catch (Exception ex) { MessageBox.Show(ex.Message); } }
    private void InputMode_Changed(object s, SelectionChangedEventArgs e) { if (!IsLoaded) return; bool neto = C(cmbInput) == "Neto"; txtTargetNet.IsEnabled = neto; txtGross.IsReadOnly = neto; if (neto) rbNeto.IsChecked = true; else rbBruto.IsChecked = true; }
    /// <summary>
    /// The null check covers Checked firing during InitializeComponent, before cmbInput is
    /// assigned.
    /// </summary>
    private void BrutoMode_Checked(object s, RoutedEventArgs e) { if (cmbInput == null) return; Select(cmbInput, "Bruto"); }
    private void NetoMode_Checked(object s, RoutedEventArgs e) { if (cmbInput == null) return; Select(cmbInput, "Neto"); }
    /// <summary>
    /// Only "Satni" enables the hourly rate and only "Dnevni" the daily rate.
    /// </summary>
    private void CalcType_Changed(object s, SelectionChangedEventArgs e) { if (!IsLoaded) return; var t = C(cmbCalcType); txtHourly.IsEnabled = t == "Satni"; txtDaily.IsEnabled = t == "Dnevni"; }
    /// <summary>
    /// Zero hourly or daily rates are stored as null, target net is kept only in Neto mode, and
    /// hours are truncated, so 7.9 becomes 7.
    /// </summary>
    private async void Save_Click(object s, RoutedEventArgs e) { if (cmbWorker.SelectedValue is not int id) { MessageBox.Show("Odaberite radnika."); return; } var c = new PayrollContract { ID = _edit?.ID ?? 0, RadnikID = id, TipUgovora = C(cmbType), TipObracuna = C(cmbCalcType), NacinUnosaPlate = C(cmbInput), PlataBruto = D(txtGross.Text), CiljnaNetoPlata = C(cmbInput) == "Neto" ? D(txtTargetNet.Text) : null, SatnicaBruto = D(txtHourly.Text) == 0 ? null : D(txtHourly.Text), DnevnicaBruto = D(txtDaily.Text) == 0 ? null : D(txtDaily.Text), BrojSati = (int)D(txtHours.Text), BrojDana = D(txtDays.Text), MinuliRadProcenat = string.IsNullOrWhiteSpace(txtSeniority.Text) ? null : D(txtSeniority.Text), DatumOd = dpFrom.SelectedDate ?? DateTime.Today, DatumDo = dpTo.SelectedDate, RadnoMjesto = txtJob.Text.Trim(), Napomena = txtNote.Text.Trim() }; try { await _svc.SaveContractAsync(c); DialogResult = true; } catch (Exception ex) { MessageBox.Show(ex.Message); } }
    private void Cancel_Click(object s, RoutedEventArgs e) { DialogResult = false; }
}
