/*
 * Lists the user's saved account views, lets the user create, edit, import and export them as XML,
 * and shows the balance report for the selected view. The `definitions` list is the shared state.
 * Each change to it is saved through `AnalyticViews` and then rebound to the `views` combo by
 * `Reload`. The combo's selection drives the description label, the lookup type for the analytic
 * search box and the view used by `UcitajPodatke`.
 */
using System; using System.Collections.Generic; using System.Data; using System.Drawing; using System.Linq; using System.Windows.Forms; using System.Data.SqlClient;
using NorneRia.Helpers;

namespace NorneRia.Forms
{
	public class FrmAnalitikaPregledi : ReportBase
	{
		private List<AnalyticView> definitions;
		/// <summary>
		/// `partner` stays disabled while `all` is checked, so a single analytic is only used when
		/// the user unchecks it.
		/// </summary>
		private ComboBox views = new ComboBox(); private DateTimePicker from = new DateTimePicker(), to = new DateTimePicker(); private SearchLookupBox partner = new SearchLookupBox(); private CheckBox all = new CheckBox(), saldo = new CheckBox(); private Label definition = new Label();
		public FrmAnalitikaPregledi()
		{
			Text = "Bilans analitike po kontima — moji pregledi"; pnlFilter.Height=132; var actions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=36,WrapContents=false,Padding=new Padding(8,4,0,0)};
			actions.Controls.Add(new Label{ Text="Pregled:", AutoSize=true, Margin=new Padding(4,6,8,0) }); views.Width=330; views.DropDownStyle=ComboBoxStyle.DropDownList; actions.Controls.Add(views);
			Add(actions,"+ Novi",()=>Edit(false)); Add(actions,"Uredi",()=>Edit(true)); Add(actions,"Uvezi XML",Import);
			Add(actions,"Izvezi XML",()=>{ using(var s=new SaveFileDialog{ Filter="XML|*.xml", FileName="PregledAnalitikePoKontima.xml" }) if(s.ShowDialog(this)==DialogResult.OK) AnalyticViews.Save(definitions,s.FileName); });
			// The period starts from the range returned by `DatabaseManager`, not from today's
			// date.
			var p=new FlowLayoutPanel{Dock=DockStyle.Top,Height=36,WrapContents=false,Padding=new Padding(8,2,0,0)}; from.Format=to.Format=DateTimePickerFormat.Short; from.Width=to.Width=110; from.Value=DatabaseManager.Instance.PeriodOd(); to.Value=DatabaseManager.Instance.PeriodDo();
			p.Controls.Add(new Label{ Text="Period od:", AutoSize=true }); p.Controls.Add(from); p.Controls.Add(new Label{ Text="do:", AutoSize=true }); p.Controls.Add(to);
			all.Text="Sve analitike"; all.AutoSize=true; all.Checked=true; p.Controls.Add(all); partner.Width=160; partner.Enabled=false;
			// The lookup searches analytics of the selected view's type, or "K" when nothing is
			// selected.
			partner.Search=q=>SearchLookupBox.Analytics((views.SelectedItem as AnalyticView)?.Type ?? "K",q); all.CheckedChanged+=(s,e)=>{partner.Enabled=!all.Checked;}; p.Controls.Add(partner);
			saldo.Text="Samo sa saldom"; saldo.AutoSize=true; p.Controls.Add(saldo);
			// Top-docked controls added later sit above earlier ones, so the final order is action
			// buttons, filter row, then the description label.
			Add(p,"Prikaži F5",UcitajPodatke); definition.Dock=DockStyle.Top;definition.Height=50;definition.Padding=new Padding(12,6,12,0);definition.BackColor=Color.FromArgb(235,243,251); pnlFilter.Controls.Add(definition); pnlFilter.Controls.Add(p); pnlFilter.Controls.Add(actions);
			// The handler is attached before `Reload`, so the first selection already fills the
			// description. It resets the partner search because a different view may have a
			// different analytic type.
			definitions=AnalyticViews.Load(); views.SelectedIndexChanged+=(s,e)=>{ partner.ResetSearch(); var a=views.SelectedItem as AnalyticView; definition.Text=a==null?"":"Tip "+a.Type+": "+string.Join("; ",a.Accounts)+"\nD-P = duguje − potražuje; P-D = potražuje − duguje. Zbir je informativni pregled salda.";}; Reload();
		}
		/// <summary>
		/// Clearing `DataSource` first forces the combo to rebind the same list after edits. The
		/// index is clamped: index 5 with 3 definitions selects index 2. An empty list leaves
		/// nothing selected.
		/// </summary>
		private void Reload(int index=0){ views.DataSource=null; views.DataSource=definitions; if(definitions.Count>0)views.SelectedIndex=Math.Min(index,definitions.Count-1); }
		private void Edit(bool existing)
		{
			// The dialog edits a deep copy, so Cancel leaves the stored view and its accounts
			// untouched.
			var old=existing?views.SelectedItem as AnalyticView:null; var model=old==null?new AnalyticView{Name="Novi pregled"}:new AnalyticView{Name=old.Name,Type=old.Type,Accounts=old.Accounts.Select(a=>new AnalyticAccount{From=a.From,To=a.To,Basis=a.Basis,Sign=a.Sign}).ToList()};
			using(var f=new Form{Text="Definicija pregleda",Width=790,Height=490,StartPosition=FormStartPosition.CenterParent,Font=Font})
			{
			var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=40,Padding=new Padding(8)}; var name=new TextBox{Text=model.Name,Width=380}; var type=new ComboBox{Width=230,DropDownStyle=ComboBoxStyle.DropDownList};
			// Only a stored type is preselected. A new view starts with whatever the combo picks
			// by default.
			type.BindingContext=f.BindingContext; type.DataSource=DatabaseManager.Instance.IzvrsiUpit("SELECT TIP,TIP+' — '+ISNULL(OPIS,'') Naziv FROM dbo.TipKomitenta ORDER BY TIP",Array.Empty<SqlParameter>()); type.DisplayMember="Naziv"; type.ValueMember="TIP"; if(model.Type!=null)type.SelectedValue=model.Type; top.Controls.Add(name);top.Controls.Add(type);
			// Column order matters, because Save reads the rows by position 0 to 3.
			var table=new DataTable(); foreach(string c in new[]{"Konto od","Konto do","Osnovica","Predznak"}) table.Columns.Add(c); foreach(var a in model.Accounts)table.Rows.Add(a.From,a.To,a.Basis,a.Sign);
			// New grid rows default to basis D-P and sign +.
			var g=new DataGridView{Dock=DockStyle.Fill,DataSource=table,AutoGenerateColumns=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AllowUserToAddRows=true,AllowUserToDeleteRows=true}; g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Konto od",HeaderText="Konto / grupa od"}); g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Konto do",HeaderText="Do (prazno = isto konto)"}); g.Columns.Add(new DataGridViewComboBoxColumn{DataPropertyName="Osnovica",HeaderText="Osnovica",DataSource=new[]{"D-P","P-D"}}); g.Columns.Add(new DataGridViewComboBoxColumn{DataPropertyName="Predznak",HeaderText="Predznak u zbiru",DataSource=new[]{"+","-"}}); g.DefaultValuesNeeded+=(s,e)=>{e.Row.Cells[2].Value="D-P";e.Row.Cells[3].Value="+";};
			// Pending cell and row edits are committed before the table is read. Deleted rows and
			// rows with an empty "Konto od" are dropped. If `Validate` throws, the message is
			// shown and the dialog stays open, because `DialogResult` is never set.
			var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=65,Padding=new Padding(8)}; Add(bottom,"Sačuvaj",()=>{try{g.EndEdit();((CurrencyManager)f.BindingContext[table]).EndCurrentEdit();model.Name=name.Text.Trim();model.Type=Convert.ToString(type.SelectedValue).Trim();model.Accounts=table.Rows.Cast<DataRow>().Where(r=>r.RowState!=DataRowState.Deleted&&Convert.ToString(r[0]).Trim().Length>0).Select(r=>new AnalyticAccount{From=Convert.ToString(r[0]).Trim(),To=Convert.ToString(r[1]).Trim(),Basis=Convert.ToString(r[2]),Sign=Convert.ToString(r[3])}).ToList();model.Validate();f.DialogResult=DialogResult.OK;} catch(Exception ex){MessageBox.Show(f,ex.Message);}}); Add(bottom,"Odustani",()=>f.DialogResult=DialogResult.Cancel); bottom.Controls.Add(new Label{Text="Primjer: kupac 2120 +(D-P); dobavljač 4320 −(P-D): 100 − 50 = 50.",AutoSize=true,Margin=new Padding(8)});
			// The edited copy replaces the original only if it is still in the list. Otherwise it
			// is appended, and `Reload(i)` selects it either way.
			f.Controls.Add(g);f.Controls.Add(top);f.Controls.Add(bottom); if(f.ShowDialog(this)==DialogResult.OK){bool replace=old!=null&&definitions.Contains(old);int i=replace?definitions.IndexOf(old):definitions.Count;if(replace)definitions[i]=model;else definitions.Add(model);AnalyticViews.Save(definitions);Reload(i);}
			}
		}
		/// <summary>
		/// Imported views are appended and the first one is selected: with 3 existing and 2
		/// imported, `Reload(3)` runs. An empty import gives an index equal to the count, which
		/// `Reload` clamps to the last view.
		/// </summary>
		private void Import(){ using(var d=new OpenFileDialog{Filter="XML|*.xml"}) if(d.ShowDialog(this)==DialogResult.OK)try{var v=AnalyticViews.Read(d.FileName);definitions.AddRange(v);AnalyticViews.Save(definitions);Reload(definitions.Count-v.Count);MessageBox.Show(this,"Pregledi su uvezeni. Provjerite osnovicu D-P / P-D i predznak u definiciji prije korištenja.");}catch(Exception ex){MessageBox.Show(this,ex.Message);} }
		/// <summary>
		/// With no view selected it returns silently. A single analytic must parse as a
		/// non-negative integer and sets both `AnalysisFrom` and `AnalysisTo`. The balance filter
		/// keeps rows with an absolute `Saldo` of at least 0.005, so 0.004 is dropped and 0.005 is
		/// kept.
		/// </summary>
		protected override void UcitajPodatke(){ try{var v=views.SelectedItem as AnalyticView;if(v==null)return;var f=new LedgerFilter{From=from.Value.Date,To=to.Value.Date};if(!all.Checked){int p;if(!int.TryParse(partner.Text,out p)||p<0)throw new InvalidOperationException("Odaberite analitiku ili uključite Sve analitike.");f.AnalysisFrom=f.AnalysisTo=p;}var data=AnalyticViews.LoadData(v,f);if(saldo.Checked){var n=data.Clone();foreach(DataRow r in data.Rows)if(Math.Abs(Convert.ToDecimal(r["Saldo"]))>=.005m)n.ImportRow(r);data=n;}PrikaziUGrid(ReportSummaries.Add(data,false),v.Name);if(grid.Columns.Contains("Naziv analitike"))grid.Columns["Naziv analitike"].Width=260;}catch(Exception e){MessageBox.Show(this,e.Message,"Pregled analitike");} }
		/// <summary>
		/// Newlines in the description are flattened so it fits on one filter-info line.
		/// </summary>
		protected override string[] DajFilterInfo(){return new[]{definition.Text.Replace("\n"," "),"Period: "+from.Value.ToString("dd.MM.yyyy")+" — "+to.Value.ToString("dd.MM.yyyy"),all.Checked?"Sve analitike":"Analitika: "+partner.DisplayText};}
		/// <summary>
		/// Creates a flat, auto-sized button on the given panel that runs the action when clicked.
		/// </summary>
		private static void Add(Control p,string text,Action action){Button b=new Button{Text=text,AutoSize=true,Height=27,FlatStyle=FlatStyle.Flat,Margin=new Padding(4,0,3,0)};b.Click+=(s,e)=>action();p.Controls.Add(b);}
	}
}
