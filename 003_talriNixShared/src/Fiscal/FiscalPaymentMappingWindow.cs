/*
 * A WPF window lets the user choose the fiscal payment kind for each payment method in
 * dbo.NacinUplate and stores the choices in dbo.talriNix_FiscalPaymentMap. When the window loads,
 * LoadAsync fills an observable list of Row objects, and the grid edits these rows in place. The
 * Save button runs SaveAsync, which rewrites the mapping for every row inside one serializable
 * transaction. The string "AUTO" means no stored mapping, and every other value is a
 * FiscalPaymentKind name.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;

namespace talriNix.Shared.Fiscal;

public sealed class FiscalPaymentMappingWindow:Window{
 private readonly Func<DbConnection> _connection;
 private readonly ObservableCollection<Row> _rows=new();
 private readonly DataGrid _grid=new(){AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false};
 private readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,10)};
 private readonly Button _save=new(){Content="Sačuvaj mapiranje",Padding=new(16,8,16,8),IsEnabled=false};
 /// <summary>
 /// This is set for the whole of a load or a save. While it is true, SaveAsync returns early and
 /// the Closing handler cancels the close.
 /// </summary>
 private bool _busy;
 public FiscalPaymentMappingWindow(Func<DbConnection> connection){_connection=connection;Title="Fiskalni načini plaćanja";Width=790;Height=540;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var root=new DockPanel{Margin=new(16)};
  var note=new TextBlock{Text="Odaberite kako se postojeći načini plaćanja šalju fiskalnom uređaju. Šifre i nazivi u šifrarniku ostaju sačuvani. Automatski izbor prepoznaje gotovinu, karticu, ček i virman; neodređene avanse/kredite treba podesiti. Bon/vaučer se u TRING-u evidentira kao Ček, a u OFS-u kao Voucher.",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)};
  DockPanel.SetDock(note,Dock.Top);root.Children.Add(note);
  var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);bottom.Children.Add(_status);bottom.Children.Add(_save);root.Children.Add(bottom);
  _grid.Columns.Add(new DataGridTextColumn{Header="Šifra",Binding=new System.Windows.Data.Binding(nameof(Row.Id)),IsReadOnly=true,Width=new(65)});
  _grid.Columns.Add(new DataGridTextColumn{Header="Naziv u bazi",Binding=new System.Windows.Data.Binding(nameof(Row.Name)),IsReadOnly=true,MinWidth=300,Width=new(1,DataGridLengthUnitType.Star)});
  // Option keys are enum member names taken with nameof, so SaveAsync can parse a chosen key back
  // into the enum. "AUTO" is the only key outside the enum. PropertyChanged writes a selection to
  // Row.Kind as soon as it changes.
  _grid.Columns.Add(new DataGridComboBoxColumn{Header="Fiskalni način",SelectedValueBinding=new System.Windows.Data.Binding(nameof(Row.Kind)){UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged},SelectedValuePath="Key",DisplayMemberPath="Label",Width=new(225),ItemsSource=new Option[]{new("AUTO","Automatski prema nazivu"),new(nameof(FiscalPaymentKind.Cash),"Gotovina"),new(nameof(FiscalPaymentKind.Card),"Kartica"),new(nameof(FiscalPaymentKind.Check),"Ček"),new(nameof(FiscalPaymentKind.WireTransfer),"Virman / žiralno"),new(nameof(FiscalPaymentKind.Voucher),"Vaučer / bon")}});
  _grid.ItemsSource=_rows;root.Children.Add(_grid);Content=root;Loaded+=async(_,_)=>await LoadAsync();_save.Click+=async(_,_)=>await SaveAsync();Closing+=(_,e)=>{if(_busy)e.Cancel=true;};}
 /// <summary>
 /// The LEFT JOIN lists every payment method, even one with no stored mapping, and such a row gets
 /// Kind "AUTO". Save is enabled only after all rows have loaded, so a failed load leaves it
 /// disabled with the error text shown.
 /// </summary>
 private async Task LoadAsync(){_busy=true;try{await using var cn=_connection();await cn.OpenAsync();await FiscalPaymentMapping.EnsureAsync(cn);using var cmd=cn.CreateCommand();cmd.CommandText="SELECT U.UID,ISNULL(U.Naziv,''),M.FiscalKind FROM dbo.NacinUplate U LEFT JOIN dbo.talriNix_FiscalPaymentMap M ON M.PaymentId=U.UID ORDER BY U.UID";using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())_rows.Add(new(){Id=Convert.ToInt32(r[0]),Name=Convert.ToString(r[1])??"",Kind=r[2] is DBNull?"AUTO":Convert.ToString(r[2])??"AUTO"});_save.IsEnabled=true;_status.Text="Podešenja se čuvaju za trenutno odabranu poslovnu bazu.";}catch(Exception ex){_status.Text=ex.Message;}finally{_busy=false;}}
 /// <summary>
 /// Committing the open cell edit and row edit first pushes a selection that is still being edited
 /// into Row.Kind before the rows are read.
 /// </summary>
 private async Task SaveAsync(){if(_busy)return;_grid.CommitEdit(DataGridEditingUnit.Cell,true);_grid.CommitEdit(DataGridEditingUnit.Row,true);_busy=true;_save.IsEnabled=false;try{await using var cn=_connection();await cn.OpenAsync();await FiscalPaymentMapping.EnsureAsync(cn);await using var tx=await cn.BeginTransactionAsync(IsolationLevel.Serializable);
    // Enum.TryParse also accepts numeric text, so IsDefined is needed to reject a number that
    // matches no member. A throw here skips CommitAsync, and the transaction is then disposed
    // without being committed.
    foreach(var row in _rows){if(row.Kind!="AUTO"&&(!Enum.TryParse<FiscalPaymentKind>(row.Kind,out var kind)||!Enum.IsDefined(kind)))throw new InvalidOperationException("Odaberite ispravan fiskalni način.");
     // Each row first loses its stored mapping, so an AUTO row is saved simply by having none.
     using var cmd=cn.CreateCommand();cmd.Transaction=tx;cmd.CommandText="DELETE FROM dbo.talriNix_FiscalPaymentMap WHERE PaymentId=@id;";FiscalPaymentMapping.Parameter(cmd,"@id",row.Id);
     if(row.Kind!="AUTO"){cmd.CommandText+=" INSERT dbo.talriNix_FiscalPaymentMap(PaymentId,FiscalKind) VALUES(@id,@kind);";FiscalPaymentMapping.Parameter(cmd,"@kind",row.Kind);}
     await cmd.ExecuteNonQueryAsync();}
    await tx.CommitAsync();_status.Text="Fiskalni načini plaćanja su sačuvani.";}catch(Exception ex){_status.Text=ex.Message;}finally{_busy=false;_save.IsEnabled=true;}}
 /// <summary>
 /// Kind is a string rather than the enum, so it can hold "AUTO" and bind directly to the combo box
 /// Key.
 /// </summary>
 public sealed class Row{public int Id{get;set;}public string Name{get;set;}="";public string Kind{get;set;}="AUTO";}private sealed record Option(string Key,string Label);
}
