/*
 * Shows the open, not fully paid general-ledger items of one partner type, for one partner or all
 * of them. It can filter them by age and balance, print a per-partner statement for the partner to
 * confirm, and offset each partner's debit and credit items against each other in FIFO order. The
 * filter rows built in DodajFiltere feed UcitajIosStavke, whose SQL computes each row's remaining
 * balance and age bucket as of the chosen date. FIFO closing runs in a fixed order:
 * UcitajFifoStavke loads the items, NapraviFifoPlan pairs them in memory, KreirajFifoPregled shows
 * the plan for approval, and only then does PrimijeniFifoPlan write it in one transaction through
 * AzurirajFifoStavku. Printing builds one PrintDocument per partner, and its PrintPage handler
 * pages through the rows using the _iosNext and _iosPage fields, which are reset on BeginPrint.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using NorneRia.Helpers;
using NorneRia.Services;
using Application = System.Windows.Forms.Application;

namespace NorneRia.Forms
{
    public class FrmIOS : ReportBase
    {
        /// <summary>
        /// Bound to TIP/OPIS rows. Its SelectedValue is the partner type code that every query here
        /// filters on.
        /// </summary>
        private ComboBox cmbTip;
        /// <summary>
        /// Its first row always has SIFRA -1, which means all partners of the chosen type.
        /// </summary>
        private ComboBox cmbKomitent;
        private DateTimePicker dtpDo;
        private ComboBox cmbStarost;
        private CheckBox chkSamoSaldo;
        private Label lblUkupno;
        /// <summary>
        /// Index of the next row of the statement table to print. It is shared by successive
        /// PrintPage calls of one document, so a table that runs past one page continues on the
        /// next.
        /// </summary>
        private int _iosNext;
        /// <summary>
        /// Page number printed in the footer. It is incremented at the start of each page and reset
        /// together with _iosNext.
        /// </summary>
        private int _iosPage;

        public FrmIOS()
        {
            Text = "IOS — potvrda otvorenih stavki";
            DodajIosDugmad(); DodajFiltere();
        }
        private void DodajIosDugmad()
        {
            // The buttons are inserted at positions 0 to 4, so they come before any items the base
            // report already placed on the toolbar.
            toolStrip.Items.Insert(0, NoviTsBtn("📄  Pregled IOS", Color.FromArgb(24,95,165), (s,e)=>PregledIos()));
            toolStrip.Items.Insert(1, NoviTsBtn("🖨  Štampaj IOS", Color.FromArgb(70,70,70), (s,e)=>StampajIos(false)));
            toolStrip.Items.Insert(2, NoviTsBtn("⚙  Automatski zatvori FIFO", Color.FromArgb(0,125,110), (s,e)=>AutomatskiZatvoriFifo()));
            toolStrip.Items.Insert(3, NoviTsBtn("🖨  Štampaj sve sa saldom", Color.FromArgb(120,70,30), (s,e)=>StampajSveIos()));
            toolStrip.Items.Insert(4, new ToolStripSeparator());
        }
        private ToolStripButton NoviTsBtn(string text, Color back, EventHandler click)
        {
            var b=new ToolStripButton(text){BackColor=back,ForeColor=Color.White,
                Padding=new Padding(8,2,8,2),Margin=new Padding(2),DisplayStyle=ToolStripItemDisplayStyle.Text};
            b.Click+=click; return b;
        }
        private void DodajFiltere()
        {
            // Clearing removes whatever the base class put in the filter panel. The height of 86
            // fits the two rows placed at Top 6 and Top 38.
            pnlFilter.Height = 86; pnlFilter.Controls.Clear();

            var r1 = new FlowLayoutPanel { Left = 8, Top = 6, Height = 28,
                FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
            r1.Controls.Add(Lbl("Tip:"));
            cmbTip = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
            // The types are filled before the SelectedIndexChanged handler is attached, so binding
            // does not trigger PuniKomitente here. PuniTipove therefore calls it itself.
            PuniTipove();
            cmbTip.SelectedIndexChanged += (s,e)=> PuniKomitente();
            r1.Controls.Add(cmbTip);
            r1.Controls.Add(Gap());
            r1.Controls.Add(Lbl("Komitent:"));
            cmbKomitent = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
            r1.Controls.Add(cmbKomitent);
            var bLook=new Button{Text="...",Width=28,Height=24,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(230,238,250)};
            bLook.Click+=(s,e)=>LookupKomitenta(); r1.Controls.Add(bLook);
            r1.Controls.Add(Gap());
            lblUkupno=new Label{AutoSize=true,ForeColor=Color.FromArgb(24,95,165),Font=new Font("Segoe UI",9F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
            r1.Controls.Add(lblUkupno);

            var r2 = new FlowLayoutPanel { Left = 8, Top = 38, Height = 30,
                FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
            r2.Controls.Add(Lbl("Knjiženja do:"));
            dtpDo = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 105,
                Value = PodrazumijevaniDatumIos() };
            r2.Controls.Add(dtpDo); r2.Controls.Add(Gap());
            r2.Controls.Add(Lbl("Starost:"));
            cmbStarost = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            // These texts must match the CASE labels in UcitajIosStavke exactly, because
            // FiltrujStarost compares strings. Index 0 ("Sve") means no age filter.
            cmbStarost.Items.AddRange(new object[] { "Sve", "Na vrijeme", "Do 30 dana",
                "31-60 dana", "61-90 dana", "Preko 90 dana" });
            cmbStarost.SelectedIndex = 0;
            r2.Controls.Add(cmbStarost); r2.Controls.Add(Gap());
            chkSamoSaldo = new CheckBox { Text = "Samo stavke sa saldom", Checked = true,
                AutoSize = true, Padding = new Padding(0,4,0,0) };
            r2.Controls.Add(chkSamoSaldo); r2.Controls.Add(Gap());
            var b = new Button { Text = "⟳  Prikaži", AutoSize = true,
                BackColor = Color.FromArgb(24, 95, 165), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => UcitajPodatke(); r2.Controls.Add(b);

            pnlFilter.Controls.Add(r1); pnlFilter.Controls.Add(r2);
        }
        private DateTime PodrazumijevaniDatumIos()
        {
            // Uses 31 December of the year in which the accounting period ends. For example, a
            // period ending in March gives 31 December of that same year. If the lookup throws,
            // the current year is used instead.
            try { DateTime dt=NorneRia.Helpers.DatabaseManager.Instance.PeriodDo(); return new DateTime(dt.Year,12,31); }
            catch { return new DateTime(DateTime.Today.Year,12,31); }
        }

        private void PuniTipove()
        {
            try
            {
                // Lists each distinct trimmed type code, skipping blank and '-' codes. When
                // TipKomitenta has no matching row, the description falls back to the code itself.
                var dt = NorneRia.Helpers.DatabaseManager.Instance.IzvrsiUpit(@"
SELECT DISTINCT LTRIM(RTRIM(gk.TipAnalitike)) AS TIP,
       ISNULL(tk.OPIS,LTRIM(RTRIM(gk.TipAnalitike))) AS OPIS
FROM dbo.GlavnaKnjiga gk
LEFT JOIN dbo.TipKomitenta tk ON tk.TIP=gk.TipAnalitike
WHERE LTRIM(RTRIM(ISNULL(gk.TipAnalitike,''))) NOT IN ('','-')
ORDER BY TIP");
                cmbTip.DataSource = dt; cmbTip.DisplayMember = "OPIS"; cmbTip.ValueMember = "TIP";
                if (dt.Rows.Count > 0) PuniKomitente();
            }
            catch { }
        }
        private void PuniKomitente()
        {
            // SelectedValue can still be null while the combo is being bound, so the method
            // returns early then.
            if (cmbTip?.SelectedValue == null) return;
            string tip = cmbTip.SelectedValue.ToString().Trim();
            try
            {
                var dt = new DataTable();
                dt.Columns.Add("SIFRA", typeof(int)); dt.Columns.Add("NAZIV", typeof(string));
                // The -1 row is added before the real partners. UcitajIosStavke treats @sifra=-1
                // as no partner filter, and DajJednogPartneraZaStampu rejects it for single
                // printing.
                dt.Rows.Add(-1, "-- Svi komitenti --");
                var q = NorneRia.Helpers.DatabaseManager.Instance.IzvrsiUpit(@"
SELECT SIFRA, LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) AS NAZIV
FROM dbo.Komitenti WHERE TIP=@tip ORDER BY NAZ1",
                    new SqlParameter("@tip", tip));
                foreach (DataRow r in q.Rows) dt.Rows.Add(r["SIFRA"], r["NAZIV"]);
                cmbKomitent.DataSource = dt; cmbKomitent.DisplayMember = "NAZIV"; cmbKomitent.ValueMember = "SIFRA";
            }
            catch { }
        }

        private void LookupKomitenta()
        {
            // An empty type is passed to the lookup as null.
            string tip = cmbTip?.SelectedValue?.ToString().Trim() ?? "";
            var f = FrmLookup.ZaKomitenta(tip.Length>0?tip:null, "");
            if (f.ShowDialog() != DialogResult.OK || f.OdabraniRed == null) return;
            int sifra = Convert.ToInt32(f.OdabraniRed["SIFRA"]);
            // Looks for the partner code among the combo's DataRowView items. If the chosen
            // partner is not in the list, for example because it has another type, the selection
            // stays unchanged.
            foreach (object item in cmbKomitent.Items) if (item is DataRowView drv && Convert.ToInt32(drv["SIFRA"])==sifra) { cmbKomitent.SelectedItem=drv; return; }
        }

        protected override void UcitajPodatke()
        {
            if (cmbTip?.SelectedValue == null) return;
            string tip = cmbTip.SelectedValue.ToString().Trim();
            // With nothing selected, -1 is used, so the grid shows all partners of the type.
            int sifra = cmbKomitent?.SelectedValue != null ? Convert.ToInt32(cmbKomitent.SelectedValue) : -1;
            try
            {
                var dt = UcitajIosStavke(tip, sifra, dtpDo.Value.Date);
                // The age and balance filters run in memory on the query result, in that order,
                // and each returns a new table.
                if (cmbStarost.SelectedIndex > 0) dt = FiltrujStarost(dt, cmbStarost.Text);
                if (chkSamoSaldo.Checked) dt = FiltrujSaldo(dt);
                PrikaziUGrid(dt, $"IOS — knjiženja do {dtpDo.Value:dd.MM.yyyy}, zatvaranja trenutno stanje");
                // DBNull balances count as zero in the total shown in the label.
                decimal ukupno = dt.Rows.Cast<DataRow>().Sum(r => r["Saldo"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Saldo"]));
                lblUkupno.Text = $"Saldo: {ukupno:#,##0.00} KM   •   Stavki: {dt.Rows.Count}";
                lblStatus.Text = "IOS spreman. Za službeni obrazac izaberite partnera i kliknite Pregled IOS.";
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        private DataTable UcitajIosStavke(string tip, int sifra, DateTime naDan)
        {
            // Rows with brnal 0 are kept whatever their date. datnal < @do + 1 day includes the
            // whole chosen day. Only rows not flagged Placeno, or flagged Placeno_Dio, with a
            // remainder above 0.005 in absolute value are returned, sorted by partner name and
            // then oldest due date.
            return NorneRia.Helpers.DatabaseManager.Instance.IzvrsiUpit(@"
SELECT km.SIFRA AS [Šifra],
       LTRIM(RTRIM(ISNULL(km.NAZ1,'')+' '+ISNULL(km.NAZ2,''))) AS [Komitent],
       ISNULL(km.PDVBROJ,'') AS [PDV broj],
       gk.brnal AS [Nalog], gk.rbr AS [Rbr], gk.datnal AS [Datum],
       gk.brojdok AS [Br.dok.], gk.opis AS [Opis], gk.konto AS [Konto],
       CAST(ISNULL(gk.duguje,0) AS decimal(18,2)) AS [Duguje],
       CAST(ISNULL(gk.potrazuje,0) AS decimal(18,2)) AS [Potražuje],
       CAST(ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0)-ISNULL(gk.Uplaceno,0) AS decimal(18,2)) AS [Saldo],
       gk.valuta AS [Rok valute],
       DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do) AS [Dana čekanja],
       CASE WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do)<=0 THEN 'Na vrijeme'
            WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do)<=30 THEN 'Do 30 dana'
            WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do)<=60 THEN '31-60 dana'
            WHEN DATEDIFF(DAY,ISNULL(gk.valuta,gk.datnal),@do)<=90 THEN '61-90 dana'
            ELSE 'Preko 90 dana' END AS [Starost]
FROM dbo.GlavnaKnjiga gk
JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE LTRIM(RTRIM(gk.TipAnalitike))=@tip
  AND (gk.brnal=0 OR gk.datnal<DATEADD(day,1,@do))
  AND (@sifra=-1 OR gk.analitika=@sifra)
  AND (gk.Placeno IS NULL OR gk.Placeno=0 OR gk.Placeno_Dio=1)
  AND ABS(ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0)-ISNULL(gk.Uplaceno,0))>0.005
ORDER BY km.NAZ1, ISNULL(gk.valuta,gk.datnal), gk.datnal, gk.brnal, gk.rbr",
                new SqlParameter("@tip", tip), new SqlParameter("@sifra", sifra), new SqlParameter("@do", naDan));
        }

        /// <summary>
        /// Clone copies only the schema. ImportRow then copies rows whose absolute Saldo exceeds
        /// 0.005.
        /// </summary>
        private DataTable FiltrujSaldo(DataTable dt){ var o=dt.Clone(); foreach(DataRow r in dt.Rows) if(Math.Abs(Convert.ToDecimal(r["Saldo"]))>0.005m) o.ImportRow(r); return o; }
        private DataTable FiltrujStarost(DataTable dt, string starost)
        {
            var o = dt.Clone();
            // Exact, case-sensitive text comparison against the Starost column.
            foreach (DataRow r in dt.Rows) if (r["Starost"].ToString() == starost) o.ImportRow(r);
            return o;
        }

        /// <summary>
        /// Makes no database change unless the preview dialog returns OK. After a successful apply,
        /// the grid is reloaded so that closed items disappear.
        /// </summary>
        private void AutomatskiZatvoriFifo()
        {
            if (cmbTip?.SelectedValue == null) return;
            string tip = cmbTip.SelectedValue.ToString().Trim();
            DateTime naDan=dtpDo.Value.Date;
            List<FifoStavka> sve;
            DataTable plan;
            decimal ukupno;
            // A load failure is reported and ends the method before any plan is built.
            try { sve=UcitajFifoStavke(tip,naDan); }
            catch(Exception ex){ PrikaziGresku(ex); return; }
            plan=NapraviFifoPlan(sve);
            // An empty plan means no group of konto, type and partner had both an open debit item
            // and an open credit item.
            if(plan.Rows.Count==0){ MessageBox.Show(
                $"Za tip '{cmbTip.Text}' nema suprotnih otvorenih stavki koje se mogu automatski zatvoriti do {naDan:dd.MM.yyyy.}.\n\n"+
                "Automatika zatvara samo stavke istog komitenta koje se međusobno mogu prebiti (dugovna i potražna strana).",
                "Automatsko zatvaranje FIFO",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
            ukupno=plan.Rows.Cast<DataRow>().Sum(r=>Convert.ToDecimal(r["Iznos"]));
            // Cancelling or closing the preview returns here, and the using block disposes the
            // dialog.
            using(var pregled=KreirajFifoPregled(plan,tip,naDan,ukupno))
            { if(pregled.ShowDialog(this)!=DialogResult.OK) return; }
            // If PrimijeniFifoPlan throws, its transaction has already been rolled back, so the
            // catch only reports the error.
            try{ PrimijeniFifoPlan(plan); UcitajPodatke(); lblStatus.Text=$"FIFO usaglašavanje završeno: {plan.Rows.Count} rasporeda, {ukupno:#,##0.00} KM. IOS je osvježen.";
                MessageBox.Show($"Automatsko zatvaranje je završeno.\n\nRasporeda: {plan.Rows.Count}\nUkupno zatvoreno: {ukupno:#,##0.00} KM\n\nIOS je ponovo učitan.","FIFO završeno",MessageBoxButtons.OK,MessageBoxIcon.Information);}
            catch(Exception ex){PrikaziGresku(ex);}
        }

        /// <summary>
        /// Uses the same open-item rules as UcitajIosStavke, but always covers every partner of the
        /// type and also returns konto, because the plan pairs items only within one account.
        /// </summary>
        private List<FifoStavka> UcitajFifoStavke(string tip,DateTime naDan)
        {
            DataTable dt=NorneRia.Helpers.DatabaseManager.Instance.IzvrsiUpit(@"
SELECT gk.konto, gk.brnal, gk.rbr, gk.datnal, gk.valuta, gk.brojdok,
       gk.TipAnalitike, gk.analitika,
       LTRIM(RTRIM(ISNULL(km.NAZ1,'')+' '+ISNULL(km.NAZ2,''))) AS Komitent,
       CAST(ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0)-ISNULL(gk.Uplaceno,0) AS decimal(18,2)) AS Saldo
FROM dbo.GlavnaKnjiga gk
JOIN dbo.Komitenti km ON km.TIP=gk.TipAnalitike AND km.SIFRA=gk.analitika
WHERE LTRIM(RTRIM(gk.TipAnalitike))=@tip
  AND (gk.brnal=0 OR gk.datnal<DATEADD(day,1,@do))
  AND (ISNULL(gk.Placeno,0)=0 OR ISNULL(gk.Placeno_Dio,0)=1)
  AND ABS(ISNULL(gk.duguje,0)-ISNULL(gk.potrazuje,0)-ISNULL(gk.Uplaceno,0))>0.005
ORDER BY gk.analitika, ISNULL(gk.valuta,gk.datnal), gk.datnal, gk.brnal, gk.rbr",
                new SqlParameter("@tip",tip),new SqlParameter("@do",naDan));
            var list=new List<FifoStavka>();
            foreach(DataRow r in dt.Rows) list.Add(new FifoStavka{
                Konto=Convert.ToString(r["konto"]).Trim(), Tip=r["TipAnalitike"].ToString().Trim(),
                Sifra=Convert.ToInt32(r["analitika"]), Komitent=r["Komitent"].ToString().Trim(),
                BrNal=Convert.ToInt32(r["brnal"]), Rbr=Convert.ToInt32(r["rbr"]), Datum=Convert.ToDateTime(r["datnal"]),
                Rok=r["valuta"]==DBNull.Value?Convert.ToDateTime(r["datnal"]):Convert.ToDateTime(r["valuta"]),
                Dokument=r["brojdok"]==DBNull.Value?"":r["brojdok"].ToString().Trim(), Saldo=Convert.ToDecimal(r["Saldo"])});
            return list;
        }

        /// <summary>
        /// Each plan row pairs one debit item with one credit item of the same konto, type, code
        /// and name, and holds the amount that closes both of them.
        /// </summary>
        private DataTable NapraviFifoPlan(List<FifoStavka> sve)
        {
            var plan=new DataTable();
            plan.Columns.Add("Konto",typeof(string));plan.Columns.Add("Tip",typeof(string)); plan.Columns.Add("Šifra",typeof(int)); plan.Columns.Add("Komitent",typeof(string));
            plan.Columns.Add("Duguje nalog",typeof(int));plan.Columns.Add("Duguje rbr",typeof(int));plan.Columns.Add("Duguje dokument",typeof(string));plan.Columns.Add("Duguje datum",typeof(DateTime));
            plan.Columns.Add("Potražuje nalog",typeof(int));plan.Columns.Add("Potražuje rbr",typeof(int));plan.Columns.Add("Potražuje dokument",typeof(string));plan.Columns.Add("Potražuje datum",typeof(DateTime));
            plan.Columns.Add("Iznos",typeof(decimal));
            foreach(var grp in sve.GroupBy(x=>new{x.Konto,x.Tip,x.Sifra,x.Komitent}))
            {
                // Debit items have a positive Saldo and credit items a negative one; the credit
                // remainders are stored as positive amounts. Both lists are sorted by oldest due
                // date, then date, order number and row.
                var duguj=grp.Where(x=>x.Saldo>0.005m).OrderBy(x=>x.Rok).ThenBy(x=>x.Datum).ThenBy(x=>x.BrNal).ThenBy(x=>x.Rbr).Select(x=>new{Stavka=x,Ostatak=x.Saldo}).ToList();
                var potraz=grp.Where(x=>x.Saldo<-0.005m).OrderBy(x=>x.Rok).ThenBy(x=>x.Datum).ThenBy(x=>x.BrNal).ThenBy(x=>x.Rbr).Select(x=>new{Stavka=x,Ostatak=Math.Abs(x.Saldo)}).ToList();
                // The remainders are copied into arrays because anonymous-type properties are
                // read-only. i and j point to the current debit and credit item.
                int i=0,j=0; decimal[] od=duguj.Select(x=>x.Ostatak).ToArray(),op=potraz.Select(x=>x.Ostatak).ToArray();
                // Example: debits 100 and 50, one credit of 120. Step 1 pairs 100, leaving
                // od=[0,50] and op=[20], and i advances. Step 2 pairs 20, leaving od[1]=30 and
                // op[0]=0, and j advances. The loop ends with 30 still open and 120 planned in
                // total.
                while(i<duguj.Count && j<potraz.Count)
                {
                    decimal iz=Math.Min(od[i],op[j]);
                    if(iz>0.005m)
                    {
                        var d=duguj[i].Stavka; var p=potraz[j].Stavka;
                        plan.Rows.Add(grp.Key.Konto,grp.Key.Tip,grp.Key.Sifra,grp.Key.Komitent,d.BrNal,d.Rbr,d.Dokument,d.Datum,p.BrNal,p.Rbr,p.Dokument,p.Datum,iz);
                        od[i]-=iz; op[j]-=iz;
                    }
                    // iz is the smaller remainder, so at least one side drops to 0.005 or below
                    // and advances on each pass. This guarantees the loop ends. When both
                    // remainders are equal, both pointers advance.
                    if(od[i]<=0.005m)i++; if(op[j]<=0.005m)j++;
                }
            }
            return plan;
        }

        /// <summary>
        /// Only builds the dialog; the caller shows and disposes it. The OK and Cancel buttons
        /// close it with their DialogResult.
        /// </summary>
        private Form KreirajFifoPregled(DataTable plan,string tip,DateTime naDan,decimal ukupno)
        {
            var f=new Form{Text="Simulacija — automatsko zatvaranje otvorenih stavki (FIFO)",StartPosition=FormStartPosition.CenterParent,Width=1180,Height=680,MinimizeBox=false,MaximizeBox=true,Font=new Font("Segoe UI",9F)};
            var lbl=new Label{Dock=DockStyle.Top,Height=58,Padding=new Padding(10,8,10,4),BackColor=Color.FromArgb(232,244,255),Text=$"TIP: {cmbTip.Text} ({tip})   •   Stanje do: {naDan:dd.MM.yyyy.}   •   Rasporeda: {plan.Rows.Count}   •   Ukupno: {ukupno:#,##0.00} KM\n"+"Najstarija dugovna stavka se zatvara najstarijom potražnom stavkom ISTOG konta, tipa i komitenta. Ovo je samo pregled — baza još nije izmijenjena."};
            var grid=new DataGridView{Dock=DockStyle.Fill,DataSource=plan,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false};
            // The grid creates its columns during binding, so decimal columns can only be
            // formatted once binding completes.
            grid.DataBindingComplete+=(s,e)=>{foreach(DataGridViewColumn c in grid.Columns)if(c.ValueType==typeof(decimal)){c.DefaultCellStyle.Format="N2";c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}};
            var panel=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=52,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
            var ok=new Button{Text="✓  Primijeni sve",Width=145,Height=32,BackColor=Color.FromArgb(0,125,80),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.OK};ok.FlatAppearance.BorderSize=0;
            var cancel=new Button{Text="Odustani",Width=100,Height=32,DialogResult=DialogResult.Cancel};
            // The Fill grid is added before the docked label and panel, so it takes only the space
            // they leave.
            panel.Controls.Add(ok);panel.Controls.Add(cancel);f.Controls.Add(grid);f.Controls.Add(lbl);f.Controls.Add(panel);f.AcceptButton=ok;f.CancelButton=cancel;return f;
        }

        /// <summary>
        /// Applies every plan row in one transaction. The debit item's Uplaceno grows by the
        /// amount, and the credit item's grows by its negative. Any exception rolls everything back
        /// and is rethrown.
        /// </summary>
        private void PrimijeniFifoPlan(DataTable plan)
        {
            using(var conn=NorneRia.Helpers.DatabaseManager.Instance.GetConnection())
            using(var tran=conn.BeginTransaction())
            {
                try
                {
                    foreach(DataRow r in plan.Rows)
                    {
                        decimal iz=Convert.ToDecimal(r["Iznos"]);
                        // Example: a 100 debit item paired at 100 ends with remainder 0 and
                        // becomes Placeno. A −120 credit item paired at 100 gets Uplaceno −100,
                        // ends at −20 and becomes Placeno_Dio.
                        AzurirajFifoStavku(conn,tran,Convert.ToInt32(r["Duguje nalog"]),Convert.ToInt32(r["Duguje rbr"]),iz,Convert.ToString(r["Konto"]),Convert.ToString(r["Tip"]),Convert.ToInt32(r["Šifra"]));
                        AzurirajFifoStavku(conn,tran,Convert.ToInt32(r["Potražuje nalog"]),Convert.ToInt32(r["Potražuje rbr"]),-iz,Convert.ToString(r["Konto"]),Convert.ToString(r["Tip"]),Convert.ToInt32(r["Šifra"]));
                    }
                    tran.Commit();
                }
                catch{try{tran.Rollback();}catch{}throw;}
            }
        }

        /// <summary>
        /// The Edit permission is demanded for each row updated. A failure throws inside the
        /// transaction, so the whole plan is rolled back.
        /// </summary>
        private void AzurirajFifoStavku(SqlConnection conn,SqlTransaction tran,int brnal,int rbr,decimal promjena,string expectedAccount,string expectedType,int expectedAnalysis)
        {
            UserAccess.Demand("Edit");
            // Reads the remainder under UPDLOCK and HOLDLOCK, so the row stays locked until
            // commit. Error 50001 is raised if no row matches the expected konto, type and code,
            // if the sign differs, or if the change exceeds the remainder by more than 0.005. A
            // remainder within 0.02 after the update marks the row Placeno; otherwise it is
            // Placeno_Dio.
            using(var q=new SqlCommand(@"
DECLARE @remaining decimal(24,4);
SELECT @remaining=CASE WHEN ISNULL(Placeno,0)=1 THEN 0 ELSE ISNULL(duguje,0)-ISNULL(potrazuje,0)-ISNULL(Uplaceno,0) END FROM dbo.GlavnaKnjiga WITH(UPDLOCK,HOLDLOCK) WHERE brnal=@br AND rbr=@rb AND LTRIM(RTRIM(konto))=@konto AND TipAnalitike=@tip AND analitika=@sifra;
IF @remaining IS NULL OR SIGN(@remaining)<>SIGN(@promjena) OR ABS(@remaining)+0.005<ABS(@promjena) THROW 50001,'Otvorena stavka je promijenjena. Osvježite FIFO plan prije primjene.',1;
UPDATE dbo.GlavnaKnjiga
SET Uplaceno = ISNULL(Uplaceno,0) + @promjena,
    Placeno = CASE WHEN ABS(ISNULL(duguje,0)-ISNULL(potrazuje,0)-(ISNULL(Uplaceno,0)+@promjena)) <= 0.02 THEN 1 ELSE 0 END,
    Placeno_Dio = CASE WHEN ABS(ISNULL(duguje,0)-ISNULL(potrazuje,0)-(ISNULL(Uplaceno,0)+@promjena)) <= 0.02 THEN 0 ELSE 1 END
WHERE brnal=@br AND rbr=@rb",conn,tran))
            {q.Parameters.AddWithValue("@konto",expectedAccount);q.Parameters.AddWithValue("@tip",expectedType);q.Parameters.AddWithValue("@sifra",expectedAnalysis);q.Parameters.AddWithValue("@promjena",promjena);q.Parameters.AddWithValue("@br",brnal);q.Parameters.AddWithValue("@rb",rbr);
             // The UPDATE matches on brnal and rbr only. Exactly one row must change; otherwise
             // the method throws.
             if(q.ExecuteNonQuery()!=1)throw new Exception($"Stavka naloga {brnal}/{rbr} nije pronađena ili nije jednoznačna.");}
        }

        /// <summary>
        /// The preview renders the same document that the Print button inside the preview uses.
        /// </summary>
        private void PregledIos()
        {
            var partner = DajJednogPartneraZaStampu();
            if (partner == null) return;
            using (var doc = KreirajIosPrintDocument(partner.Value.tip, partner.Value.sifra, partner.Value.naziv))
            using (var prev = new PrintPreviewDialog { Document = doc, Width = 1200, Height = 800 })
                prev.ShowDialog(this);
        }

        /// <summary>
        /// True sends the document straight to the default printer. The toolbar button passes false
        /// and shows the print dialog.
        /// </summary>
        private void StampajIos(bool bezDijaloga)
        {
            var partner = DajJednogPartneraZaStampu();
            if (partner == null) return;
            using (var doc = KreirajIosPrintDocument(partner.Value.tip, partner.Value.sifra, partner.Value.naziv))
            {
                if (bezDijaloga) { doc.Print(); return; }
                using (var dlg = new PrintDialog { Document = doc })
                    if (dlg.ShowDialog(this) == DialogResult.OK) doc.Print();
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or when the "all partners" row (-1) is chosen. The
        /// name is the combo's display text.
        /// </summary>
        private (string tip, int sifra, string naziv)? DajJednogPartneraZaStampu()
        {
            if (cmbTip?.SelectedValue == null || cmbKomitent?.SelectedValue == null) return null;
            int sifra = Convert.ToInt32(cmbKomitent.SelectedValue);
            if (sifra < 0) { MessageBox.Show("Za pojedinačni IOS izaberite konkretnog komitenta.\nZa sve koristite 'Štampaj sve sa saldom'.", "IOS", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
            return (cmbTip.SelectedValue.ToString().Trim(), sifra, cmbKomitent.Text);
        }

        /// <summary>
        /// Example: a partner with items +100 and −100 nets to 0 and is skipped. Each statement
        /// goes straight to the printer, the first error stops the run, and the status line reports
        /// how many were sent.
        /// </summary>
        private void StampajSveIos()
        {
            if (cmbTip?.SelectedValue == null) return;
            string tip = cmbTip.SelectedValue.ToString().Trim();
            // This query only decides which partners to print. KreirajIosPrintDocument queries
            // each partner's rows again.
            var svi = UcitajIosStavke(tip, -1, dtpDo.Value.Date).AsEnumerable()
                .GroupBy(r => new { Sifra = r.Field<int>("Šifra"), Naziv = r.Field<string>("Komitent") })
                .Select(g => new { g.Key.Sifra, g.Key.Naziv, Saldo = g.Sum(r => r.Field<decimal>("Saldo")) })
                .Where(x => Math.Abs(x.Saldo) > 0.005m).ToList();
            if (svi.Count == 0) { MessageBox.Show("Nema komitenata sa saldom na izabrani datum.", "IOS"); return; }
            if (MessageBox.Show($"Biće poslano na štampač {svi.Count} IOS obrazaca za datum {dtpDo.Value:dd.MM.yyyy}. Nastaviti?", "Masovna štampa IOS", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int ok = 0;
            foreach (var p in svi)
            {
                try { using (var doc = KreirajIosPrintDocument(tip, p.Sifra, p.Naziv)) { doc.Print(); ok++; } }
                catch (Exception ex) { MessageBox.Show("Štampa je zaustavljena kod " + p.Naziv + ":\n" + ex.Message, "IOS", MessageBoxButtons.OK, MessageBoxIcon.Error); break; }
            }
            lblStatus.Text = $"Masovna štampa IOS: poslano {ok} od {svi.Count} obrazaca.";
        }

        /// <summary>
        /// Loads the rows, partner and company data once, when the document is created, and every
        /// printed page draws from them.
        /// </summary>
        private PrintDocument KreirajIosPrintDocument(string tip, int sifra, string naziv)
        {
            var dt = UcitajIosStavke(tip, sifra, dtpDo.Value.Date);
            var kom = UcitajKomitenta(tip, sifra);
            var firma = UcitajFirmu();
            var doc = new PrintDocument
            {
                DocumentName = $"IOS_{sifra}_{dtpDo.Value:yyyyMMdd}",
                DefaultPageSettings = { Margins = new Margins(45,45,45,45) }
            };
            // The counters are reset at the start of every print run. Without this, printing from
            // the preview after rendering it would start past the last row.
            doc.BeginPrint += (s,e) => { _iosNext=0; _iosPage=0; };
            doc.PrintPage += (s, e) => NacrtajIos(e, firma, kom, dt, naziv);
            return doc;
        }

        private DataRow UcitajKomitenta(string tip,int sifra)
        {
            var dt=NorneRia.Helpers.DatabaseManager.Instance.IzvrsiUpit("SELECT TOP 1 * FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s",new SqlParameter("@t",tip),new SqlParameter("@s",sifra));
            return dt.Rows.Count>0?dt.Rows[0]:null;
        }
        /// <summary>
        /// Builds an 11-slot array. NacrtajIos reads only slots 0, 1 and 10.
        /// </summary>
        private string[] UcitajFirmu()
        {
            string[] firma=CompanyReportHeader.Load();
            // Slot 10 holds the ID with its "ID/JIB: " prefix removed. NacrtajIos adds the prefix
            // back when drawing.
            return new string[]{firma[0],firma[1],null,null,null,null,null,null,null,null,firma[2].Replace("ID/JIB: ","")};
        }

        /// <summary>
        /// Called once per page. It repeats the header, draws rows starting at _iosNext while space
        /// remains, and draws the total and signature block only once all rows fit.
        /// </summary>
        private void NacrtajIos(PrintPageEventArgs e, string[] firma, DataRow kom, DataTable dt, string naziv)
        {
            _iosPage++;
            var g=e.Graphics; float x=e.MarginBounds.Left, y=e.MarginBounds.Top, w=e.MarginBounds.Width;
            using(var f=new Font("Segoe UI",8)) using(var b=new Font("Segoe UI",9,FontStyle.Bold)) using(var h=new Font("Segoe UI",13,FontStyle.Bold))
            {
                foreach(var line in new[]{firma[0],firma[1],"ID/JIB: "+firma[10]}) { g.DrawString(line??"",f,Brushes.Black,x,y); y+=14; }
                g.DrawString("IZVOD OTVORENIH STAVKI", h, Brushes.Black, x, y); y+=25;
                g.DrawString("Partner: "+naziv,b,Brushes.Black,x,y); y+=18;
                g.DrawString($"Knjiženja do {dtpDo.Value:dd.MM.yyyy}; stanje zatvaranja na dan izrade {DateTime.Today:dd.MM.yyyy}",f,Brushes.Black,x,y); y+=18;
                g.DrawString("Istorijski raspored uplata bez datirane evidencije nije rekonstruisan.",f,Brushes.DimGray,x,y);y+=22;
                // Opis gets whatever width the five fixed columns leave inside the margins.
                float[] cols={30,70,110,w-30-70-110-80-80,80,80}; string[] hdr={"Rb","Datum","Dokument","Opis","Otvoreno D","Otvoreno P"};
                float cx=x; for(int i=0;i<hdr.Length;i++){g.DrawString(hdr[i],f,Brushes.Black,cx,y);cx+=cols[i];} y+=22;
                // Each row takes 22 units, and 40 units are kept free above the bottom margin for
                // the footer.
                while(_iosNext<dt.Rows.Count && y+22<e.MarginBounds.Bottom-40)
                {
                    DataRow r=dt.Rows[_iosNext]; decimal saldo=Convert.ToDecimal(r["Saldo"]);
                    // Numbering follows _iosNext, so it continues across pages. A positive Saldo
                    // goes to Otvoreno D and a negative one to Otvoreno P as a positive amount;
                    // for example, −35.5 prints as 0.00 and 35.50.
                    string[] vals={(_iosNext+1).ToString(),D(r,"Datum","dd.MM.yyyy"),S(r,"Br.dok."),S(r,"Opis"),(saldo>0?saldo:0).ToString("N2"),(saldo<0?-saldo:0).ToString("N2")};
                    cx=x;
                    for(int i=0;i<vals.Length;i++)
                    {
                        using(var sf=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap})
                        { sf.Alignment=i>=4?StringAlignment.Far:StringAlignment.Near; g.DrawString(vals[i],f,Brushes.Black,new RectangleF(cx,y,cols[i]-4,20),sf); }
                        cx+=cols[i];
                    }
                    y+=22; _iosNext++;
                }
                // When all rows are drawn but fewer than 180 units remain, another page is
                // requested. That page draws only the header, the column titles and the summary.
                bool more=_iosNext<dt.Rows.Count; if(!more && y+180>e.MarginBounds.Bottom-30) more=true;
                else if(!more)
                {
                    // The total covers every row of the table, not only the rows on this page.
                    decimal ukupno=dt.Rows.Cast<DataRow>().Sum(r=>Convert.ToDecimal(r["Saldo"])); g.DrawString("SALDO: "+ukupno.ToString("N2")+" KM",h,Brushes.Black,x,y+8);y+=40;
                    g.DrawString("Molimo potvrdu ili obrazloženo osporavanje navedenog stanja.",f,Brushes.Black,x,y);y+=30;
                    g.DrawString("Potvrđujem stanje: __________________    Osporavam iznos: __________________",f,Brushes.Black,x,y);y+=40;
                    g.DrawString("Mjesto i datum: __________________    Potpis i pečat: __________________",f,Brushes.Black,x,y); }
                // HasMorePages makes PrintDocument call this handler again for the next page.
                g.DrawString("IOS · "+naziv+"     Strana "+_iosPage,f,Brushes.DimGray,x,e.MarginBounds.Bottom-16); e.HasMorePages=more;
            }
        }
        /// <summary>
        /// Measures the height of the text wrapped to width w, draws it in a rectangle of that size
        /// and returns the height, so the caller can move y down by it.
        /// </summary>
        private float NacrtajWrap(Graphics g,string text,Font f,float x,float y,float w,float line)
        {
            var size=g.MeasureString(text,f,(int)w); g.DrawString(text,f,Brushes.Black,new RectangleF(x,y,w,size.Height)); return size.Height;
        }
        /// <summary>
        /// Returns an empty string for a null row, a missing column or DBNull.
        /// </summary>
        private string KomVal(DataRow r,string c){return r==null||!r.Table.Columns.Contains(c)||r[c]==DBNull.Value?"":r[c].ToString().Trim();}
        /// <summary>
        /// S, D and N return an empty string for DBNull, and otherwise trimmed text, a formatted
        /// date or a #,##0.00 amount.
        /// </summary>
        private string S(DataRow r,string c)=>r[c]!=DBNull.Value?r[c].ToString().Trim():"";
        private string D(DataRow r,string c,string fmt)=>r[c]!=DBNull.Value?Convert.ToDateTime(r[c]).ToString(fmt):"";
        private string N(DataRow r,string c)=>r[c]!=DBNull.Value?Convert.ToDecimal(r[c]).ToString("#,##0.00"):"";

        /// <summary>
        /// Example: 1234.56 splits into 1234 and 56 hundredths, giving "hiljadu dvjesto trideset
        /// četiri i 56/100". Hundredths of zero add nothing.
        /// </summary>
        private string IznosSlovima(decimal iznos)
        {
            long cijeli=(long)Math.Truncate(iznos); int fen=(int)Math.Round((iznos-cijeli)*100);
            string r=BrojSlovima(cijeli); if(fen>0) r+=$" i {fen:00}/100"; return r;
        }
        /// <summary>
        /// Splits the number into millions, thousands and the rest, and each part of up to three
        /// digits goes through trocifren. Example: 2005013 gives "dva miliona", then "pet hiljada",
        /// then "trinaest".
        /// </summary>
        private string BrojSlovima(long n)
        {
            if(n==0) return "nula"; if(n<0) return "minus "+BrojSlovima(-n);
            string[] j={"","jedan","dva","tri","četiri","pet","šest","sedam","osam","devet","deset","jedanaest","dvanaest","trinaest","četrnaest","petnaest","šesnaest","sedamnaest","osamnaest","devetnaest"};
            string[] d={"","","dvadeset","trideset","četrdeset","pedeset","šezdeset","sedamdeset","osamdeset","devedeset"};
            // Turns 0–999 into words, using special forms for 100–400. For 0 it returns an empty
            // string, so empty parts are simply not added.
            Func<long,string> trocifren=null; trocifren=v=>{ var p=new List<string>(); if(v>=100){ long st=v/100; p.Add(st==1?"sto":st==2?"dvjesto":st==3?"tristo":st==4?"četiristo":j[st]+"sto"); v%=100;} if(v>=20){ p.Add(d[v/10]); v%=10;} if(v>0) p.Add(j[v]); return string.Join(" ",p); };
            var dij=new List<string>();
            if(n>=1000000){long m=n/1000000; dij.Add(trocifren(m)+(m==1?" milion":" miliona")); n%=1000000;}
            // Thousands of 1 and 2 use the special forms "hiljadu" and "dvije hiljade"; every
            // other count uses "hiljada".
            if(n>=1000){long k=n/1000; dij.Add(k==1?"hiljadu":k==2?"dvije hiljade":trocifren(k)+" hiljada"); n%=1000;}
            if(n>0) dij.Add(trocifren(n)); return string.Join(" ",dij);
        }

        /// <summary>
        /// Null-conditional access keeps these lines from throwing if they are requested before the
        /// filter controls exist.
        /// </summary>
        protected override string[] DajFilterInfo() => new[] { "Tip: " + cmbTip?.Text, "Komitent: " + cmbKomitent?.Text,
            $"Knjiženja do: {dtpDo?.Value:dd.MM.yyyy}; zatvaranja trenutno stanje, izrađeno {DateTime.Today:dd.MM.yyyy}",
            "Starost: " + cmbStarost?.Text };

        private Label Lbl(string t) => new Label { Text = t, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        private Panel Gap() => new Panel { Width = 8, Height = 1 };
        /// <summary>
        /// One open ledger row. Saldo is signed, positive for debit and negative for credit, and
        /// Rok is the due date or, when there is none, the posting date.
        /// </summary>
        private sealed class FifoStavka{public string Konto,Tip,Komitent,Dokument;public int Sifra,BrNal,Rbr;public DateTime Datum,Rok;public decimal Saldo;}
    }
}
