/*
 * Shows an 800 by 500 dialog, centered on its parent, whose only content is a label directing the
 * user to a tab on another screen.
 */
using System.Drawing;
using System.Windows.Forms;
using OsnovnaSredstva.Helpers;
namespace OsnovnaSredstva.Forms {
public class RashodPregledForm : Form
{
    public RashodPregledForm()
    {
        Text = "📋  Pregled rashoda"; Size = new Size(800, 500); StartPosition = FormStartPosition.CenterParent;
        // The newline splits the message over two lines, and AutoSize lets the label grow to fit
        // both at the larger font.
        var lbl = new Label { Text = "Za pregled rashoda koristite:\n🗑️ Rashod/Prodaja → Tab 'Pregled rashoda'",
            Location = new Point(30, 50), AutoSize = true, Font = new Font("Segoe UI", 11) };
        Controls.Add(lbl);
        HelpService.Attach(this, "rashod-prodaja.html");
    }
}
}
