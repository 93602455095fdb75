/*
 * A Windows Forms screen for year-end work on the general ledger table. It shows balances of
 * accounts starting with 5 or 6 for the chosen year. It posts one entry that brings each of those
 * balances to zero against a user-given account. It also copies the balances of accounts starting
 * with 0 to 4 into brnal 0 rows dated 1 January of the next year. Every action reads the year from
 * numGodina and works straight on dbo.GlavnaKnjiga and dbo.OpisNaloga through
 * DatabaseManager.Instance. After a successful closing, the preview is refreshed.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Drawing;

namespace NorneRia.Forms
{
    /// <summary>
    /// Plain data holder: a date, two decimal amounts, four strings that start as empty so they are
    /// not null until assigned, and a bool flag.
    /// </summary>
    public class IzvodStavka
    {
        public DateTime Datum;
        public decimal Uplata;
        public decimal Isplata;
        public string Opis = "";
        public string KontoBanka = "";
        public string KontoProtu = "";
        public string RefBroj = "";
        public bool Knjizeno;
    }

    // Forma za zatvaranje poslovne godine
    public class FrmZatvaranjePG : Form
    {
        /// <summary>
        /// Selected year, limited to 2000–2100; every query and posting in the form takes its date
        /// range from this value.
        /// </summary>
        NumericUpDown numGodina;
        /// <summary>
        /// Account that receives the balancing line of the closing entry; it starts as "821".
        /// </summary>
        TextBox txtKontoPrenos;
        TextBox   txtOpisNaloga;
        DataGridView gridPregled;
        Label lblSaldo, lblInfo;
        /// <summary>
        /// When checked, the preview groups by the first character of the account instead of the
        /// whole trimmed account.
        /// </summary>
        CheckBox chkSumirajKlase;

        public FrmZatvaranjePG()
        {
            Text = "Zatvaranje poslovne godine"; Size = new Size(1100, 720);
            StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized;
            Font = new Font("Segoe UI",9f); BackColor = Color.FromArgb(245,247,250);
            // Any failure to set the icon is ignored so the form still opens.
            try { Helpers.AppHelper.PostaviIkonu(this); } catch {}
            Izgradi();
        }

        void Izgradi()
        {
            // ToolStrip
            var ts = new ToolStrip { BackColor=Color.White, GripStyle=ToolStripGripStyle.Hidden,
                Padding=new Padding(5), RenderMode=ToolStripRenderMode.System };
            // The toolstrip buttons call the same handlers as the panel buttons below, so both
            // routes behave identically.
            TsBtn(ts,"🔍 Prikaži pregled",Color.FromArgb(24,95,165),Color.White).Click += (s,e)=>PrikaziPregled();
            TsBtn(ts,"✔  Zatvori godinu", Color.FromArgb(15,109,56), Color.White).Click += (s,e)=>ZatvoriGodinu();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts,"📋 Početno stanje", Color.FromArgb(80,80,80), Color.White).Click += (s,e)=>KreirajPocetnoStanje();
            ts.Items.Add(new ToolStripSeparator());
            TsBtn(ts,"⊠  Zatvori",        Color.FromArgb(60,60,60), Color.White).Click += (s,e)=>Close();

            // Panel za parametre
            var pnlF = new Panel { Dock=DockStyle.Top, Height=86, BackColor=Color.White,
                Padding=new Padding(12,8,12,6) };
            // Draws a one-pixel separator along the bottom edge of the parameter panel on every
            // repaint.
            pnlF.Paint += (s,e) =>
                e.Graphics.DrawLine(new System.Drawing.Pen(Color.FromArgb(220,225,235)),
                    0, pnlF.Height-1, pnlF.Width, pnlF.Height-1);

            void Lbl(string t,int x,int y)
            {
                pnlF.Controls.Add(new Label { Text=t, Location=new Point(x,y), AutoSize=true,
                    Font=new Font("Segoe UI",7.5f), ForeColor=Color.FromArgb(80,80,80) });
            }

            Lbl("Godina:",0,4);
            numGodina=new NumericUpDown { Location=new Point(0,18), Width=80, Minimum=2000, Maximum=2100,
                Value=DateTime.Today.Year, Font=new Font("Consolas",10f,FontStyle.Bold) };
            // Replaces the default current year with the stored working year; if the call throws,
            // or the value falls outside 2000–2100 and the NumericUpDown rejects it, the current
            // year stays.
            try { numGodina.Value=Helpers.DatabaseManager.Instance.DohvatiRadnuGodinu(); } catch {}
            pnlF.Controls.Add(numGodina);

            Lbl("Konto zaključnog lista:",98,4);
            txtKontoPrenos=new TextBox { Location=new Point(98,18), Width=90,
                Text="821", Font=new Font("Consolas",10f) };
            pnlF.Controls.Add(txtKontoPrenos);

            Lbl("Opis naloga:",202,4);
            txtOpisNaloga=new TextBox { Location=new Point(202,18), Width=360,
                Text=$"Zatvaranje poslovne godine {DateTime.Today.Year}" };
            pnlF.Controls.Add(txtOpisNaloga);

            chkSumirajKlase=new CheckBox { Location=new Point(0,50), AutoSize=true,
                Text="Sumiraj po klasama (ne po kontima)", Font=new Font("Segoe UI",8.5f) };
            pnlF.Controls.Add(chkSumirajKlase);

            Btn(pnlF,"🔍 Prikaži pregled",
                Color.FromArgb(24,95,165),Color.White,580,14).Click+=(s,e)=>PrikaziPregled();
            Btn(pnlF,"✔ Zatvori godinu",
                Color.FromArgb(15,109,56),Color.White,580,46).Click+=(s,e)=>ZatvoriGodinu();
            Btn(pnlF,"📋 Početno stanje naredne",
                Color.FromArgb(80,80,80),Color.White,750,46).Click+=(s,e)=>KreirajPocetnoStanje();

            // Status bar
            var stat=new Panel { Dock=DockStyle.Bottom, Height=28,
                BackColor=Color.FromArgb(24,95,165), Padding=new Padding(8,4,8,0) };
            lblInfo=new Label { Dock=DockStyle.Left, AutoSize=true, ForeColor=Color.White,
                Font=new Font("Segoe UI",8.5f,FontStyle.Bold),
                Text="  Prikaži pregled da vidite stanje klasa 5 i 6" };
            lblSaldo=new Label { Dock=DockStyle.Right, AutoSize=true,
                ForeColor=Color.FromArgb(180,230,180),
                Font=new Font("Consolas",8.5f,FontStyle.Bold) };
            stat.Controls.Add(lblSaldo); stat.Controls.Add(lblInfo);

            gridPregled=IzgradiGrid();
            // Changing the year rewrites the entry description, discarding any text the user
            // typed.
            numGodina.ValueChanged+=(s,e)=>
                txtOpisNaloga.Text=$"Zatvaranje poslovne godine {(int)numGodina.Value}";

            // Docking is laid out from the last-added control backwards, so the toolstrip takes
            // the top edge first, the parameter panel sits under it, the status bar takes the
            // bottom and the grid fills what is left.
            Controls.Add(gridPregled); Controls.Add(stat);
            Controls.Add(pnlF); Controls.Add(ts);
            // The preview is loaded once the form is shown, so the grid is never empty on first
            // display.
            Load+=(s,e)=>PrikaziPregled();
        }

        /// <summary>
        /// Fills the grid with per-account totals for classes 5 and 6 and shows the grand balance
        /// and its outcome in the status bar.
        /// </summary>
        void PrikaziPregled()
        {
            int god=(int)numGodina.Value;
            DateTime od=new DateTime(god,1,1),
                     do_=new DateTime(god,12,31);
            try
            {
                // The grouping expression is spliced into the SQL text three times; in class mode
                // each row's Konto is just "5" or "6" and Opis is the greatest description among
                // its accounts.
                string gkDetKon=chkSumirajKlase.Checked?"LEFT(LTRIM(RTRIM(gk.konto)),1)":
                    "LTRIM(RTRIM(gk.konto))";
                // PS + tekuća godina
                var dt=Helpers.DatabaseManager.Instance.IzvrsiUpit(
                    @"
SELECT " + gkDetKon + @" AS Konto,
    ISNULL(MAX(k.opis),'') AS Opis,
    CAST(SUM(CASE WHEN gk.brnal=0 THEN gk.duguje-gk.potrazuje ELSE 0 END) AS decimal(18,2)) AS [Poc.saldo],
    CAST(SUM(CASE WHEN gk.brnal<>0 THEN gk.duguje    ELSE 0 END) AS decimal(18,2)) AS Duguje,
    CAST(SUM(CASE WHEN gk.brnal<>0 THEN gk.potrazuje ELSE 0 END) AS decimal(18,2)) AS Potrazuje,
    CAST(SUM(gk.duguje)-SUM(gk.potrazuje) AS decimal(18,2)) AS [Ukupni saldo]
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.Konta k ON k.konto=gk.konto
WHERE LEFT(LTRIM(RTRIM(gk.konto)),1) IN ('5','6')
  AND (gk.brnal=0 OR gk.datnal BETWEEN @od AND @do)
GROUP BY " + gkDetKon + @"
ORDER BY " + gkDetKon,
                    P("@od",od),P("@do",do_));

                // Clearing the source first makes the grid rebuild its columns from the new table,
                // which can differ in row set.
                gridPregled.DataSource=null;
                gridPregled.DataSource=dt;
                // Widths are set by column name; any lookup failure is swallowed so the data still
                // shows unformatted.
                try
                {
                    gridPregled.Columns["Konto"].Width=90;
                    gridPregled.Columns["Opis"].Width=280;
                    gridPregled.Columns["Poc.saldo"].Width=110;
                    gridPregled.Columns["Duguje"].Width=115;
                    gridPregled.Columns["Potrazuje"].Width=115;
                    gridPregled.Columns["Ukupni saldo"].Width=120;
                    foreach (DataGridViewColumn c in gridPregled.Columns)
                        if(c.Name!="Konto"&&c.Name!="Opis")
                        {c.DefaultCellStyle.Format="N2";
                        c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}
                }
                catch {}

                // Grand balance as debit minus credit over all rows; for example rows of 1,000.00
                // and -1,500.00 give -500.00, which is shown as DOBIT in green.
                decimal ukupno=0;
                foreach(DataRow row in dt.Rows) ukupno+=Convert.ToDecimal(row["Ukupni saldo"]);
                string ishod=ukupno<0?"DOBIT":(ukupno>0?"GUBITAK":"IZJEDNAČENO");

                lblInfo.Text=$"  Klase 5 i 6 · {god} · Konta: {dt.Rows.Count}";
                lblSaldo.Text=$"  Ukupni saldo: {ukupno:#,##0.00}  →  {ishod}  ";
                lblSaldo.ForeColor=ukupno<=0?Color.FromArgb(150,230,150):Color.FromArgb(255,130,80);
            }
            catch (Exception ex){lblInfo.Text="  Greška: "+ex.Message;}
        }

        /// <summary>
        /// Posts one closing entry that zeroes every class 5 and 6 account for the year and books
        /// the net amount to the account in txtKontoPrenos.
        /// </summary>
        void ZatvoriGodinu()
        {
            // Requires the "Edit" right; without it the method returns silently.
            if (!Services.UserAccess.Check("Edit")) return;
            string kontoPG=txtKontoPrenos.Text.Trim();
            if (string.IsNullOrWhiteSpace(kontoPG))
                {MessageBox.Show("Unesite konto zaključnog lista!");return;}
            int god=(int)numGodina.Value;
            DateTime od=new DateTime(god,1,1),do_=new DateTime(god,12,31);

            if (MessageBox.Show(
                $"Zatvoriti poslovnu godinu {god}?\n\nKonto: {kontoPG}\n"+
                "Ovaj nalog zatvara klase 5 i 6.",
                "Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;

            // The balance query matches the preview: brnal 0 rows count whatever their date, other
            // rows only inside the year, and accounts whose balance is within half a cent of zero
            // are dropped.
            try
            {
                // Saldo konta klasa 5 i 6 u godini
                var dt=Helpers.DatabaseManager.Instance.IzvrsiUpit(@"
SELECT LTRIM(RTRIM(gk.konto)) AS Konto,
    CAST(SUM(gk.duguje)-SUM(gk.potrazuje) AS decimal(18,2)) AS Saldo
FROM dbo.GlavnaKnjiga gk
WHERE LEFT(LTRIM(RTRIM(gk.konto)),1) IN ('5','6')
  AND (gk.brnal=0 OR gk.datnal BETWEEN @od AND @do)
GROUP BY LTRIM(RTRIM(gk.konto))
HAVING ABS(SUM(gk.duguje)-SUM(gk.potrazuje))>0.005
ORDER BY LTRIM(RTRIM(gk.konto))",
                    P("@od",od),P("@do",do_));
                // If no account has a balance, nothing is written, not even the header.
                if (dt.Rows.Count==0){MessageBox.Show("Nema salda za zatvaranje.");return;}

                // New entry number is one above the highest in dbo.OpisNaloga, or 1 when the table
                // is empty.
                int brNal=Convert.ToInt32(Helpers.DatabaseManager.Instance.
                    IzvrsiUpit("SELECT ISNULL(MAX(BRNAL),0)+1 FROM dbo.OpisNaloga", new System.Data.SqlClient.SqlParameter[0]).Rows[0][0]);
                DateTime datNal=do_; // datum zaključnog lista = 31.12.

                // Zaglavlje
                try
                {
                    // The header is tried first with ODDOK and DODOK set to empty strings; if that
                    // insert throws, it is retried without those two columns.
                    Helpers.DatabaseManager.Instance.IzvrsiNaredbu(
                        "INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,SYNC)" +
                        "VALUES(@b,@d,@o,'ZAK','','',0)",
                        P("@b",brNal),P("@d",datNal),P("@o",txtOpisNaloga.Text));
                }
                catch
                {
                    Helpers.DatabaseManager.Instance.IzvrsiNaredbu(
                        "INSERT INTO dbo.OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,SYNC)" +
                        "VALUES(@b,@d,@o,'ZAK',0)",
                        P("@b",brNal),P("@d",datNal),P("@o",txtOpisNaloga.Text));
                }

                // rbr numbers the lines from 1 in posting order; zbrojS accumulates the signed
                // balances of the lines actually posted.
                int rbr=0;decimal zbrojS=0;
                foreach (DataRow row in dt.Rows)
                {
                    string konto=row["Konto"].ToString().Trim();
                    decimal saldo=Convert.ToDecimal(row["Saldo"]);
                    if (Math.Abs(saldo)<0.005m) continue;
                    rbr++;
                    // Each line is the reverse of the balance: an account with a debit balance of
                    // 1,000.00 is credited 1,000.00, and one with -1,500.00 is debited 1,500.00.
                    decimal du=saldo>0?0:Math.Abs(saldo);
                    decimal pt=saldo>0?saldo:0;
                    try
                    {
                        // Accounts are padded to 9 characters on insert, while every query trims
                        // them, so padded and unpadded rows group together.
                        Helpers.DatabaseManager.Instance.IzvrsiNaredbu(
                            @"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)VALUES(@b,@r,@d,@k,' ',0,@du,@p,@bd,@o)",
                            P("@b",brNal),P("@r",rbr),P("@d",datNal),
                            P("@k",konto.PadRight(9)),
                            P("@du",du),P("@p",pt),
                            P("@bd", $"ZAK{god}"),
                            P("@o",$"Zatvaranje {god} - {konto}"));
                    }
                    catch { throw; }
                    zbrojS+=saldo;
                }

                // Zaključni list
                if (Math.Abs(zbrojS)>0.005m)
                {
                    rbr++;
                    decimal du=zbrojS>0?zbrojS:0;
                    decimal pt=zbrojS<0?Math.Abs(zbrojS):0;
                    try
                    {
                        Helpers.DatabaseManager.Instance.IzvrsiNaredbu(
                            @"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)VALUES(@b,@r,@d,@k,' ',0,@du,@p,@bd,@o)",
                            P("@b",brNal),P("@r",rbr),P("@d",datNal),
                            P("@k",kontoPG.PadRight(9)),
                            P("@du",du),P("@p",pt),
                            P("@bd", $"ZAK{god}"),
                            P("@o",$"Zaklj.lista {god}: {zbrojS:#,##0.00}"));
                    }
                    catch { throw; }
                }

                // The log line and message report rbr, which includes the balancing line when one
                // was posted.
                Helpers.AppHelper.UpisRegLog(
                    $"Zatvaranje PG {god} nalog {brNal}, {rbr} stavki");
                MessageBox.Show(
                    $"Uspješno!\n\nNalog br.: {brNal}\nStavki: {rbr}\n"+
                    $"Saldo: {zbrojS:#,##0.00}",
                    "Zatvaranje PG",MessageBoxButtons.OK,MessageBoxIcon.Information);
                // Re-running the preview after closing shows the new zero balances, since the
                // entry is dated inside the year.
                PrikaziPregled();
            }
            catch (Exception ex){MessageBox.Show("Greška:\n"+ex.Message);}
        }

        /// <summary>
        /// Writes opening-balance rows for the following year from the year's balances of accounts
        /// starting with 0 to 4.
        /// </summary>
        void KreirajPocetnoStanje()
        {
            // Requires the "Create" right; otherwise nothing happens.
            if (!Services.UserAccess.Check("Create")) return;
            int god=(int)numGodina.Value, novaGodina=god+1;
            if (MessageBox.Show(
                $"Prenijeti početno stanje za {novaGodina}?\n\n"+
                "Prenose se saldo-i konta klasa 0,1,2,3,4.",
                "Potvrda",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;

            DateTime od=new DateTime(god,1,1), do_=new DateTime(god,12,31), psStart=new DateTime(novaGodina,1,1);
            try
            {
                // Provjera da ne već postoji PS za novu godinu
                int postoji=Convert.ToInt32(
                    Helpers.DatabaseManager.Instance.IzvrsiUpit(
                        "SELECT COUNT(*) FROM dbo.GlavnaKnjiga WHERE brnal=0 AND datnal=@d AND LEFT(LTRIM(RTRIM(konto)),1) IN ('0','1','2','3','4')",
                        P("@d",psStart)).Rows[0][0]);
                if (postoji>0)
                {
                    if (MessageBox.Show($"PS za {novaGodina} već postoji. Obrisati i kreirati novo?",
                        "Upozorenje",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
                    // The old rows are deleted only after a second confirmation; declining leaves
                    // them and creates nothing.
                    Helpers.DatabaseManager.Instance.IzvrsiNaredbu(
                        "DELETE FROM dbo.GlavnaKnjiga WHERE brnal=0 AND datnal=@d AND LEFT(LTRIM(RTRIM(konto)),1) IN ('0','1','2','3','4')",
                        P("@d",psStart));
                }

                // Balances are kept separately per analytic type and analytic number; only rows
                // dated inside the year count, so brnal 0 rows dated 1 January of that year are
                // included.
                var dt=Helpers.DatabaseManager.Instance.IzvrsiUpit(@"
SELECT LTRIM(RTRIM(gk.konto)) AS Konto, gk.TipAnalitike, gk.analitika,
    CAST(SUM(gk.duguje)-SUM(gk.potrazuje) AS decimal(18,2)) AS Saldo
FROM dbo.GlavnaKnjiga gk
WHERE LEFT(LTRIM(RTRIM(gk.konto)),1) IN ('0','1','2','3','4')
  AND gk.datnal BETWEEN @od AND @do
GROUP BY LTRIM(RTRIM(gk.konto)),gk.TipAnalitike,gk.analitika
HAVING ABS(SUM(gk.duguje)-SUM(gk.potrazuje))>0.005
ORDER BY LTRIM(RTRIM(gk.konto))", P("@od",od), P("@do",do_));

                int cnt=0;
                foreach (DataRow row in dt.Rows)
                {
                    string konto=row["Konto"].ToString().Trim();
                    string tip=row["TipAnalitike"].ToString().Trim();
                    // A null analytic number is stored as 0.
                    int an=row["analitika"]==DBNull.Value?0:Convert.ToInt32(row["analitika"]);
                    decimal saldo=Convert.ToDecimal(row["Saldo"]);
                    if (Math.Abs(saldo)<0.005m) continue;
                    // Unlike the closing entry, the sign is kept: a positive balance becomes a
                    // debit, and -250.00 becomes a credit of 250.00.
                    decimal du=saldo>0?saldo:0;
                    decimal pt=saldo<0?Math.Abs(saldo):0;
                    cnt++;
                    try
                    {
                        // Every row goes in with brnal 0 and a running rbr, so the new rows show
                        // up as opening balances in later queries that test brnal 0.
                        Helpers.DatabaseManager.Instance.IzvrsiNaredbu(
                            @"INSERT INTO dbo.GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis)VALUES(0,@rbr,@d,@k,@ta,@a,@du,@p,@bd,@o)",
                            P("@rbr",cnt),P("@d",psStart),
                            P("@k",konto.PadRight(9)),
                            P("@ta", tip.Length>0 ? tip : " "),
                            P("@a",an),P("@du",du),P("@p",pt),
                            P("@bd", "PS"+novaGodina.ToString()),
                            P("@o","Pocetno stanje "+novaGodina.ToString()));
                    }
                    catch { throw; }
                }
                Helpers.AppHelper.UpisRegLog($"Pocetno stanje {novaGodina}: {cnt} stavki");
                MessageBox.Show($"Početno stanje {novaGodina} kreirano!\nStavki: {cnt}",
                    "Gotovo",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch (Exception ex){MessageBox.Show("Greška:\n"+ex.Message);}
        }

        /// <summary>
        /// Builds the read-only, single-selection, full-row grid used for the preview, with its
        /// columns generated from the bound table.
        /// </summary>
        DataGridView IzgradiGrid()
        {
            var grid=new DataGridView { Dock=DockStyle.Fill, ReadOnly=true,
                AllowUserToAddRows=false, AllowUserToDeleteRows=false,
                AllowUserToResizeRows=false, MultiSelect=false,
                SelectionMode=DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible=false, BorderStyle=BorderStyle.None,
                BackgroundColor=Color.White,
                GridColor=Color.FromArgb(230,234,240),
                ColumnHeadersHeight=26,
                RowTemplate={Height=21},
                Font=new Font("Segoe UI",8.5f),
                EnableHeadersVisualStyles=false,
                AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,
                CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle
                {
                    BackColor=Color.FromArgb(24,95,165), ForeColor=Color.White,
                    Font=new Font("Segoe UI",8.5f,FontStyle.Bold),
                    SelectionBackColor=Color.FromArgb(24,95,165)
                },
                DefaultCellStyle=new DataGridViewCellStyle
                {
                    BackColor=Color.White, ForeColor=Color.FromArgb(30,30,30),
                    SelectionBackColor=Color.FromArgb(214,229,248),
                    Padding=new Padding(4,0,4,0)
                },
                AlternatingRowsDefaultCellStyle=new DataGridViewCellStyle
                {
                    BackColor=Color.FromArgb(246,249,253),
                    SelectionBackColor=Color.FromArgb(214,229,248)
                }
            };
            return grid;
        }

        /// <summary>
        /// Adds a flat, borderless, auto-sized button at the given position on the panel and
        /// returns it so the caller can attach a Click handler.
        /// </summary>
        Button Btn(Panel p,string t,Color bg,Color fg,int x,int y)
        {
            var b=new Button { Text=t, Location=new Point(x,y), AutoSize=true, Height=26,
                BackColor=bg, ForeColor=fg, FlatStyle=FlatStyle.Flat,
                Font=new Font("Segoe UI",8.5f) };
            b.FlatAppearance.BorderSize=0; p.Controls.Add(b); return b;
        }
        /// <summary>
        /// Appends a text-only toolstrip button with the given colours and returns it for wiring.
        /// </summary>
        ToolStripButton TsBtn(ToolStrip ts,string t,Color bg,Color fg)
        {
            var b=new ToolStripButton(t){BackColor=bg,ForeColor=fg,
                Padding=new Padding(8,2,8,2),Margin=new Padding(2),
                DisplayStyle=ToolStripItemDisplayStyle.Text,Font=new Font("Segoe UI",9f)};
            ts.Items.Add(b); return b;
        }
        /// <summary>
        /// Builds a SQL parameter whose null value is turned into DBNull.Value, so a null argument
        /// is sent as SQL NULL.
        /// </summary>
        static System.Data.SqlClient.SqlParameter P(string n,object v)
        {return new System.Data.SqlClient.SqlParameter(n,v??DBNull.Value);}
    }
}
