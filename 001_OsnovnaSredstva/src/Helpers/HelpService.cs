/*
 * Binds F1 on a form to opening a named help page from the Help folder beside the executable, and
 * reports a failed open in a message box.
 */
using System.Diagnostics;
using System.IO;

namespace OsnovnaSredstva.Helpers
{
    /// <summary>Pomoć: F1 na ekranu otvara njegovu stranicu iz foldera Help pored programa.</summary>
    public static class HelpService
    {
        public static void Attach(Form form, string page)
        {
            // KeyPreview lets the form see F1 before the focused control does, and Handled then
            // stops that control from also acting on the key.
            form.KeyPreview = true;
            form.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.F1) return;
                e.Handled = true;
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", page);
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                catch (Exception ex)
                {
                    MessageBox.Show("Ne mogu otvoriti pomoć:\n" + path + "\n\n" + ex.Message, "Pomoć",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
        }
    }
}
