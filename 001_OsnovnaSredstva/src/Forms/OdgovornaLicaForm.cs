/*
 * Edits the OS_OdgovornaLica records, each holding a full name, a department and an e-mail,
 * through a read-only grid and an input panel below it. Picking a row loads its values and ID into
 * the panel. _editID then makes Save issue an UPDATE for that ID, or an INSERT while it is 0.
 * Every write goes through the shared DatabaseManager instance and ends with UcitajPodatke
 * rebinding the grid and the panel being cleared. Only the full name is required; the department
 * and e-mail may stay empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using OsnovnaSredstva.Database;

namespace OsnovnaSredstva.Forms
{
    public class OdgovornaLicaForm : Form
    {
        DataGridView _grid;
        TextBox _txtIme, _txtOdjel, _txtEmail;
        Button _btnSpremi, _btnNovi, _btnObrisi;
        /// <summary>
        /// ID of the person loaded into the panel, or 0 when the panel holds a new entry; both Save
        /// and Obriši branch on it.
        /// </summary>
        int _editID;
        readonly DatabaseManager _db = DatabaseManager.Instance;

        public OdgovornaLicaForm()
        {
            Text          = "👥  Odgovorna lica";
            Size          = new Size(720, 500);
            StartPosition = FormStartPosition.CenterParent;
            Font          = new Font("Segoe UI", 9f);

            var pnlTop = new Panel { Dock=DockStyle.Top, Height=46, BackColor=Color.FromArgb(30,64,115) };
            new Label { Text="  👥  Odgovorna lica", ForeColor=Color.White,
                Dock=DockStyle.Fill, Font=new Font("Segoe UI",12f,FontStyle.Bold), TextAlign=ContentAlignment.MiddleLeft }.Also(l=>pnlTop.Controls.Add(l));

            var pnlEdit = new Panel { Dock=DockStyle.Bottom, Height=130, BackColor=Color.FromArgb(245,247,250), Padding=new Padding(10) };
            pnlEdit.Controls.Add(new Label{Text="Ime i prezime:",Location=new Point(10,14),AutoSize=true});
            _txtIme=new TextBox{Location=new Point(115,11),Width=240,Height=23};
            pnlEdit.Controls.Add(_txtIme);
            pnlEdit.Controls.Add(new Label{Text="Odjel/Sektor:",Location=new Point(10,46),AutoSize=true});
            _txtOdjel=new TextBox{Location=new Point(115,43),Width=200,Height=23};
            pnlEdit.Controls.Add(_txtOdjel);
            pnlEdit.Controls.Add(new Label{Text="E-mail:",Location=new Point(330,46),AutoSize=true});
            _txtEmail=new TextBox{Location=new Point(378,43),Width=220,Height=23};
            pnlEdit.Controls.Add(_txtEmail);

            _btnSpremi = Btn("💾  Spremi",  Color.FromArgb(39,174,96),  10, 82, 110);
            _btnNovi   = Btn("➕  Novi",    Color.FromArgb(52,152,219),  128, 82, 90);
            _btnObrisi = Btn("🗑️  Obriši",  Color.FromArgb(231,76,60),   226, 82, 90);
            _btnSpremi.Click += BtnSpremi_Click;
            // Novi resets _editID to 0 and clears all three boxes, so the following Save inserts;
            // the database is not touched here.
            _btnNovi.Click   += (s,e) => {_editID=0;_txtIme.Clear();_txtOdjel.Clear();_txtEmail.Clear();_txtIme.Focus();};
            _btnObrisi.Click += BtnObrisi_Click;
            pnlEdit.Controls.AddRange(new Control[]{_btnSpremi,_btnNovi,_btnObrisi});

            _grid = new DataGridView{
                Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false,
                AllowUserToDeleteRows=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor=Color.White, BorderStyle=BorderStyle.None,
                RowHeadersVisible=false, ColumnHeadersHeight=30, RowTemplate={Height=25},
                ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{
                    BackColor=Color.FromArgb(30,64,115),ForeColor=Color.White,
                    Font=new Font("Segoe UI",9f,FontStyle.Bold)},
                AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(248,250,255)},
            };
            // With a handler attached, the grid shows no default error dialog for values it can't
            // format.
            _grid.DataError+=(s,e)=>e.Cancel=true;
            _grid.SelectionChanged+=(s,e)=>{
                if(_grid.SelectedRows.Count==0)return;
                // The item behind each row is a DataRowView of the loaded table; a row without one
                // leaves the panel unchanged.
                var row=(_grid.SelectedRows[0].DataBoundItem as DataRowView)?.Row;
                if(row==null)return;
                _editID=Convert.ToInt32(row["ID"]);
                // Odjel and Email arrive as empty strings when the stored value is missing,
                // because the query replaces nulls with ''.
                _txtIme.Text=row["ImePrezime"].ToString()!;
                _txtOdjel.Text=row["Odjel"].ToString()!;
                _txtEmail.Text=row["Email"].ToString()!;
            };

            // Adding the Fill grid first lets the top and bottom panels dock before it, so the
            // grid fills the area between them.
            Controls.Add(_grid); Controls.Add(pnlEdit); Controls.Add(pnlTop);
            UcitajPodatke();
            Helpers.HelpService.Attach(this, "sifarnici.html");
        }

        void UcitajPodatke()
        {
            try
            {
                _grid.DataSource=null;_grid.Columns.Clear();
                var dt=_db.IzvrsiUpit("SELECT ID, ImePrezime, ISNULL(Odjel,'') AS Odjel, ISNULL(Email,'') AS Email FROM OS_OdgovornaLica ORDER BY ImePrezime");
                _grid.DataSource=dt;
                // Widths are set by name only when all four columns exist. ID stays bound so
                // SelectionChanged can read it, but it is hidden from view.
                if(_grid.Columns.Count>=4){_grid.Columns["ID"].Visible=false;
                    _grid.Columns["ImePrezime"].Width=220;
                    _grid.Columns["Odjel"].Width=180;
                    _grid.Columns["Email"].Width=240;}
            }
            catch(Exception ex){MessageBox.Show($"Greška: {ex.Message}","Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        void BtnSpremi_Click(object? sender, EventArgs e)
        {
            // A name made only of whitespace counts as empty and ends the save with a warning.
            if(string.IsNullOrWhiteSpace(_txtIme.Text)){MessageBox.Show("Unesite ime i prezime!","Upozorenje",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            try{
                // With _editID 5, for example, the UPDATE rewrites all three fields of row 5; with
                // 0, a new row is inserted instead. All values are trimmed before they are stored.
                if(_editID>0)
                    _db.IzvrsiNaredbu("UPDATE OS_OdgovornaLica SET ImePrezime=@i, Odjel=@o, Email=@e WHERE ID=@id",
                        new SqlParameter("@i",_txtIme.Text.Trim()),new SqlParameter("@o",_txtOdjel.Text.Trim()),
                        new SqlParameter("@e",_txtEmail.Text.Trim()),new SqlParameter("@id",_editID));
                else
                    _db.IzvrsiNaredbu("INSERT INTO OS_OdgovornaLica (ImePrezime, Odjel, Email) VALUES (@i, @o, @e)",
                        new SqlParameter("@i",_txtIme.Text.Trim()),new SqlParameter("@o",_txtOdjel.Text.Trim()),
                        new SqlParameter("@e",_txtEmail.Text.Trim()));
                // The grid is reloaded first, and then the selection and fields are cleared,
                // because the rebind may select a row and copy its data into the panel.
                UcitajPodatke();_grid.ClearSelection();_editID=0;_txtIme.Clear();_txtOdjel.Clear();_txtEmail.Clear();
            }catch(Exception ex){MessageBox.Show($"Greška: {ex.Message}","Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        void BtnObrisi_Click(object? sender,EventArgs e)
        {
            // Nothing happens unless a person was first picked from the grid.
            if(_editID<=0)return;
            // The prompt names the person using whatever is currently in the name box.
            if(MessageBox.Show($"Obrisati '{_txtIme.Text}'?","Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
            {
                try{_db.IzvrsiNaredbu("DELETE FROM OS_OdgovornaLica WHERE ID=@id",new SqlParameter("@id",_editID));
                    // After the delete, _editID goes back to 0 before the grid is rebound.
                    _editID=0;_txtIme.Clear();_txtOdjel.Clear();_txtEmail.Clear();UcitajPodatke();
                }catch(Exception ex){MessageBox.Show($"Greška: {ex.Message}","Greška",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            }
        }

        /// <summary>
        /// Uses the same flat, borderless button style as LokacijeForm: height 26, white text, and
        /// the colour, position and width chosen by the caller.
        /// </summary>
        Button Btn(string t,Color bg,int x,int y,int w)
        {
            var b=new Button{Text=t,Location=new Point(x,y),Size=new Size(w,26),BackColor=bg,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
            b.FlatAppearance.BorderSize=0;return b;
        }
    }
}
