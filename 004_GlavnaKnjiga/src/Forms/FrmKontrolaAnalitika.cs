/*
 * Loads a control report for a range of accounts from 1 January of the chosen date's year up to
 * that date, shows it in the inherited grid, and highlights rows that have invalid entries.
 * Loading happens only when the filter panel's button is clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
	public class FrmKontrolaAnalitika : ReportBase
	{
		/// <summary>
		/// The two lookup boxes bound the account range by their typed text; the date picker sets
		/// both the cut-off date and the year.
		/// </summary>
		private SearchLookupBox from = new SearchLookupBox(), to = new SearchLookupBox(); private DateTimePicker date = new DateTimePicker();
		public FrmKontrolaAnalitika()
		{
			Text = "Kontrola GK i analitika"; var p=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(8)}; from.Search=s=>SearchLookupBox.Accounts(s);to.Search=s=>SearchLookupBox.Accounts(s);from.Width=to.Width=190;
			date.Format=DateTimePickerFormat.Short;date.Value=DatabaseManager.Instance.PeriodDo();
			p.Controls.Add(new Label{ Text="Konto od:", AutoSize=true });p.Controls.Add(from);p.Controls.Add(new Label{ Text="do:", AutoSize=true });p.Controls.Add(to);p.Controls.Add(date);Button b=new Button{Text="Provjeri",AutoSize=true};b.Click+=(s,e)=>UcitajPodatke();p.Controls.Add(b);pnlFilter.Controls.Add(p);
		}
		/// <summary>
		/// The range always starts on 1 January of the selected year, so 15.03.2024 gives
		/// 01.01.2024–15.03.2024. Any exception while loading is shown in a message box rather than
		/// propagated.
		/// </summary>
		protected override void UcitajPodatke(){try{var t=LedgerReports.LoadControl(new LedgerFilter{AccountFrom=from.Text,AccountTo=to.Text,From=new DateTime(date.Value.Year,1,1),To=date.Value});PrikaziUGrid(t,"Kontrola GK i analitika");foreach(DataGridViewRow row in grid.Rows)if(Convert.ToInt32(row.Cells["Neispravnih stavki"].Value)>0)row.DefaultCellStyle.BackColor=Color.MistyRose;}catch(Exception e){MessageBox.Show(this,e.Message);}}
		/// <summary>
		/// Describes the current filter as text lines, with the date formatted as dd.MM.yyyy.
		/// </summary>
		protected override string[] DajFilterInfo(){return new[]{"Stanje na dan "+date.Value.ToString("dd.MM.yyyy"),"Konta: "+from.Text+" — "+to.Text,"Neispravne stavke uključene su u saldo GK i posebno označene."};}
	}
}
