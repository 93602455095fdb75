/*
 * Asks at startup whether to connect to an existing database or set up a new one. It opens the
 * connection setup in the matching mode and passes the resulting config back through ResultConfig.
 */
using System; using System.Windows;
using talriNix.Models; using talriNix.Services;
namespace talriNix.Views
{
    public partial class StartupChoiceWindow:Window
    {
        private readonly DatabaseConfig? _existing;
        public DatabaseConfig? ResultConfig { get; private set; }
        public StartupChoiceWindow(DatabaseConfig? existing=null){InitializeComponent();_existing=existing;}
        private void Existing_Click(object s,RoutedEventArgs e){
            // Only the existing-database path passes on the previously known config. Both paths
            // close this dialog only when setup returns true; otherwise the choice stays open.
            var w=new ConnectionSetupWindow(false,_existing); if(w.ShowDialog()==true){ResultConfig=w.ResultConfig;DialogResult=true;}
        }
        private void New_Click(object s,RoutedEventArgs e){
            var w=new ConnectionSetupWindow(true); if(w.ShowDialog()==true){ResultConfig=w.ResultConfig;DialogResult=true;}
        }
        private void Cancel_Click(object s,RoutedEventArgs e)=>DialogResult=false;
    }
}
