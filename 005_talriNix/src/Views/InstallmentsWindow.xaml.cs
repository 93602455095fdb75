/*
 * Edits a 12-bit mask through twelve checkboxes, with bit i mapped to checkbox c(i+1).
 */
using System.Windows;using System.Windows.Controls;namespace talriNix.Views;
public partial class InstallmentsWindow:Window
{
  readonly CheckBox[] _checks;public int Mask{get;private set;}
  public InstallmentsWindow(int mask)
  {InitializeComponent();_checks=new[]{c1,c2,c3,c4,c5,c6,c7,c8,c9,c10,c11,c12};
   // Example: mask 5 (binary 101) checks c1 and c3. Mask keeps the input value until OK, so Cancel
   // hands it back unchanged.
   for(int i=0;i<12;i++)_checks[i].IsChecked=(mask&(1<<i))!=0;Mask=mask;}
  private void Ok_Click(object sender,RoutedEventArgs e)
  {Mask=0;for(int i=0;i<12;i++)if(_checks[i].IsChecked==true)Mask|=1<<i;DialogResult=true;}
  private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
}
