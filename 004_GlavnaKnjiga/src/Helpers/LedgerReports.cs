/*
 * Builds general-ledger reports from dbo.GlavnaKnjiga as DataTables: account card, trial balance
 * and analysis control. LedgerFilter validates the user's choices and turns them into the
 * parameters the shared Filter clause expects, so each query is run with f.Parameters(). LoadCard
 * fetches raw postings and hands them to PrepareCard for opening rows and running balances; the
 * other loaders aggregate in SQL.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using NorneRia;

namespace NorneRia.Helpers
{
    public sealed class LedgerFilter
    {
        public DateTime From, To;
        public string AccountFrom = "", AccountTo = "", Type = "";
        public int? AnalysisFrom, AnalysisTo;
        public void Validate()
        {
            if (From.Date > To.Date) throw new InvalidOperationException("Datum Od ne može biti poslije datuma Do.");
            // Accounts are compared ordinally as text, so "2" is greater than "10"; the check runs
            // only when both ends are given.
            if (AccountFrom.Length>0 && AccountTo.Length>0 && string.CompareOrdinal(AccountFrom,AccountTo)>0) throw new InvalidOperationException("Neispravan raspon konta.");
            if (AnalysisFrom.HasValue && AnalysisTo.HasValue && AnalysisFrom>AnalysisTo) throw new InvalidOperationException("Neispravan raspon analitika.");
        }
        public SqlParameter[] Parameters() => new[]{new SqlParameter("@od",From.Date),new SqlParameter("@do",To.Date.AddDays(1)),new SqlParameter("@ko",AccountFrom.Trim()),new SqlParameter("@kd",string.IsNullOrWhiteSpace(AccountTo)?AccountFrom.Trim():AccountTo.Trim()),new SqlParameter("@tip",Type.Trim()),new SqlParameter("@a",(object)AnalysisFrom??DBNull.Value),new SqlParameter("@b",(object)(AnalysisTo??AnalysisFrom)??DBNull.Value)};
    }
    public static class LedgerReports
    {
        const string Filter = "(@ko='' OR LTRIM(RTRIM(g.konto))>=@ko) AND (@kd='' OR LTRIM(RTRIM(g.konto))<=@kd OR LTRIM(RTRIM(g.konto)) LIKE REPLACE(REPLACE(REPLACE(@kd,'[','[[]'),'%','[%]'),'_','[_]')+'%') AND (@tip='' OR g.TipAnalitike=@tip) AND (@a IS NULL OR g.analitika>=@a) AND (@b IS NULL OR g.analitika<=@b)";
        public static DataTable LoadCard(LedgerFilter f, bool monthly = false)
        {
            f.Validate();
            // COL_LENGTH returns NULL when the DATDOK column does not exist, so the document date
            // falls back to the posting date.
            string qt=DatabaseManager.Instance.IzvrsiUpit("SELECT COL_LENGTH('dbo.GlavnaKnjiga','DATDOK') C").Rows[0][0] is DBNull?"g.datnal":"ISNULL(g.DATDOK,g.datnal)";
            // Postings before From are kept on purpose, because PrepareCard needs them for the
            // opening balance.
            var raw=DatabaseManager.Instance.IzvrsiUpit("SELECT LTRIM(RTRIM(g.konto)) Konto,ISNULL(g.TipAnalitike,'-') Tip,ISNULL(g.analitika,0) Analitika,ISNULL(k.NAZ1,'[bez naziva analitike]') Naziv,g.brnal Nalog,g.rbr Rbr,g.datnal Datum,"+qt+" [Datum dokumenta],ISNULL(g.brojdok,'') Dokument,ISNULL(g.opis,'') Opis,g.valuta Valuta,CAST(ISNULL(g.duguje,0) AS decimal(24,4)) Duguje,CAST(ISNULL(g.potrazuje,0) AS decimal(24,4)) Potrazuje FROM dbo.GlavnaKnjiga g LEFT JOIN dbo.Komitenti k ON k.TIP=g.TipAnalitike AND k.SIFRA=g.analitika WHERE (g.brnal=0 OR g.datnal<@do) AND "+Filter+" ORDER BY g.konto,g.TipAnalitike,g.analitika,g.datnal,g.brnal,g.rbr",f.Parameters());
            return PrepareCard(raw,f.From,monthly);
        }
        public static DataTable PrepareCard(DataTable raw, DateTime from, bool monthly)
        {
            // SaldoGroups tells ExportHelper to total Saldo from each group's last row instead of
            // summing running balances.
            var result=raw.Clone(); result.Columns.Add("Početno",typeof(decimal)); result.Columns.Add("Saldo",typeof(decimal)); result.ExtendedProperties["SaldoGroups"]="Konto|Tip|Analitika";
            foreach(var group in raw.Rows.Cast<DataRow>().GroupBy(r=>Convert.ToString(r["Konto"])+"\t"+r["Tip"]+"\t"+r["Analitika"]))
            {
                // The opening balance is debit minus credit of every brnal 0 row and every row
                // dated before from.
                var rows=group.ToList(); var first=rows[0]; decimal saldo=rows.Where(r=>Convert.ToInt32(r["Nalog"])==0||Convert.ToDateTime(r["Datum"])<from.Date).Sum(r=>Convert.ToDecimal(r["Duguje"])-Convert.ToDecimal(r["Potrazuje"]));
                // Every group starts with a DONOS row dated from, with zero turnover and the
                // opening balance in Početno and Saldo, even when it is zero.
                var opening=result.NewRow(); foreach(string c in new[]{"Konto","Tip","Analitika","Naziv"}) opening[c]=first[c]; opening["Nalog"]=0;opening["Rbr"]=0;opening["Datum"]=from.Date;opening["Dokument"]="DONOS";opening["Opis"]="Početno stanje i promet prije perioda";opening["Duguje"]=0m;opening["Potrazuje"]=0m;opening["Početno"]=saldo;opening["Saldo"]=saldo;result.Rows.Add(opening);
                // Only numbered postings from the period remain, ordered by date, document and
                // line, the order the running balance follows.
                IOrderedEnumerable<DataRow> go=rows.Where(r=>Convert.ToInt32(r["Nalog"])!=0&&Convert.ToDateTime(r["Datum"])>=from.Date).OrderBy(r=>Convert.ToDateTime(r["Datum"])).ThenBy(r=>Convert.ToInt32(r["Nalog"])).ThenBy(r=>Convert.ToInt32(r["Rbr"]));
                if(monthly)
                {
                    // Monthly mode makes one row per yyyy-MM key, dated at the month's first
                    // posting, with the key as Dokument.
                    foreach(var m in go.GroupBy(r=>Convert.ToDateTime(r["Datum"]).ToString("yyyy-MM")))
                    {
                        var row=result.NewRow(); foreach(string c in new[]{"Konto","Tip","Analitika","Naziv"}) row[c]=first[c]; row["Nalog"]=0;row["Rbr"]=0;row["Datum"]=Convert.ToDateTime(m.First()["Datum"]).Date;row["Dokument"]=m.Key;row["Opis"]="Promet mjeseca "+m.Key;row["Duguje"]=m.Sum(r=>Convert.ToDecimal(r["Duguje"]));row["Potrazuje"]=m.Sum(r=>Convert.ToDecimal(r["Potrazuje"]));row["Početno"]=0m;
                        // The balance carries forward: opening 100 plus a month of 50 debit and 30
                        // credit gives 120.
                        saldo+=Convert.ToDecimal(row["Duguje"])-Convert.ToDecimal(row["Potrazuje"]);row["Saldo"]=saldo;result.Rows.Add(row);
                    }
                }
                else foreach(var r in go)
                {
                    var row=result.NewRow(); foreach(DataColumn c in raw.Columns) row[c.ColumnName]=r[c];
                    saldo+=Convert.ToDecimal(r["Duguje"])-Convert.ToDecimal(r["Potrazuje"]);row["Početno"]=0m;row["Saldo"]=saldo;result.Rows.Add(row);
                }
            }
            return result;
        }
        public static DataTable LoadTrial(LedgerFilter f, int level)
        {
            f.Validate();
            // Level 3 groups by the first account digit, 2 by two digits, 1 by three; level 4 and
            // any other value use the full account.
            string expr=level==3?"LEFT(LTRIM(RTRIM(g.konto)),1)":level==2?"LEFT(LTRIM(RTRIM(g.konto)),2)":level==1?"LEFT(LTRIM(RTRIM(g.konto)),3)":"LTRIM(RTRIM(g.konto))";
            // Only level 4 adds and groups by analysis type, code and partner name.
            bool detail=level==4; string analysis=level==4?",ISNULL(g.TipAnalitike,'-') Tip,ISNULL(g.analitika,0) Analitika,ISNULL(MAX(km.NAZ1),'[bez naziva analitike]') [Naziv analitike]":"";string groupAnalysis=detail?",ISNULL(g.TipAnalitike,'-'),ISNULL(g.analitika,0)":"";
            // PocD, PocP and PocSaldo sum brnal 0 rows and postings before @od; Duguje and
            // Potrazuje sum numbered postings from @od up to @do. Konta is joined on the grouped
            // prefix, so the name is that prefix account's.
            return DatabaseManager.Instance.IzvrsiUpit("SELECT "+expr+" Konto,ISNULL(MAX(k.opis),'') [Naziv konta]"+analysis+",CAST(SUM(CASE WHEN g.brnal=0 OR g.datnal<@od THEN ISNULL(g.duguje,0) ELSE 0 END) AS decimal(24,2)) PocD,CAST(SUM(CASE WHEN g.brnal=0 OR g.datnal<@od THEN ISNULL(g.potrazuje,0) ELSE 0 END) AS decimal(24,2)) PocP,CAST(SUM(CASE WHEN g.brnal=0 OR g.datnal<@od THEN ISNULL(g.duguje,0)-ISNULL(g.potrazuje,0) ELSE 0 END) AS decimal(24,2)) PocSaldo,CAST(SUM(CASE WHEN g.brnal<>0 AND g.datnal>=@od THEN ISNULL(g.duguje,0) ELSE 0 END) AS decimal(24,2)) Duguje,CAST(SUM(CASE WHEN g.brnal<>0 AND g.datnal>=@od THEN ISNULL(g.potrazuje,0) ELSE 0 END) AS decimal(24,2)) Potrazuje FROM dbo.GlavnaKnjiga g LEFT JOIN dbo.Konta k ON LTRIM(RTRIM(k.konto))="+expr+" LEFT JOIN dbo.Komitenti km ON km.TIP=g.TipAnalitike AND km.SIFRA=g.analitika WHERE (g.brnal=0 OR g.datnal<@do) AND "+Filter+" GROUP BY "+expr+groupAnalysis+" ORDER BY "+expr+groupAnalysis,f.Parameters());
        }
        public static DataTable LoadControl(LedgerFilter f)
        {
            // Per trimmed account, Saldo GK nets every row up to the end date, not only the
            // period. A row is correct when its account exists and either needs no analysis type
            // (null, blank or '-') or its partner exists with the account's type; Razlika and the
            // count take rows whose account is missing, or whose partner is missing or typed
            // differently.
            f.Validate(); return DatabaseManager.Instance.IzvrsiUpit("SELECT LTRIM(RTRIM(g.konto)) Konto,ISNULL(MAX(k.opis),'[konto ne postoji]') [Naziv konta],CAST(SUM(ISNULL(g.duguje,0)-ISNULL(g.potrazuje,0)) AS decimal(24,2)) [Saldo GK],CAST(SUM(CASE WHEN k.konto IS NOT NULL AND (NULLIF(NULLIF(LTRIM(RTRIM(k.TipAnalitike)),''),'-') IS NULL OR km.SIFRA IS NOT NULL AND km.TIP=k.TipAnalitike) THEN ISNULL(g.duguje,0)-ISNULL(g.potrazuje,0) ELSE 0 END) AS decimal(24,2)) [Saldo ispravne analitike],CAST(SUM(CASE WHEN k.konto IS NULL OR NULLIF(NULLIF(LTRIM(RTRIM(k.TipAnalitike)),''),'-') IS NOT NULL AND (km.SIFRA IS NULL OR ISNULL(g.TipAnalitike,'')<>k.TipAnalitike) THEN ISNULL(g.duguje,0)-ISNULL(g.potrazuje,0) ELSE 0 END) AS decimal(24,2)) Razlika,SUM(CASE WHEN k.konto IS NULL OR NULLIF(NULLIF(LTRIM(RTRIM(k.TipAnalitike)),''),'-') IS NOT NULL AND (km.SIFRA IS NULL OR ISNULL(g.TipAnalitike,'')<>k.TipAnalitike) THEN 1 ELSE 0 END) [Neispravnih stavki] FROM dbo.GlavnaKnjiga g LEFT JOIN dbo.Konta k ON k.konto=g.konto LEFT JOIN dbo.Komitenti km ON km.TIP=g.TipAnalitike AND km.SIFRA=g.analitika WHERE (g.brnal=0 OR g.datnal<@do) AND "+Filter+" GROUP BY LTRIM(RTRIM(g.konto)) ORDER BY Konto",f.Parameters());
        }
    }
}
