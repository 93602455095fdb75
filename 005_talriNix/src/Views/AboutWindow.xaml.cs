/*
 * Shows the running assembly's version as Major.Minor.Build after the product name, or just the
 * name when no version is available.
 */
using System.Reflection;
using System.Windows;

namespace talriNix.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            txtVersion.Text = version == null ? "talriNix" : $"talriNix {version.Major}.{version.Minor}.{version.Build}";
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
