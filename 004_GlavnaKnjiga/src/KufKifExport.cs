/*
 * Builds a semicolon-separated VAT ledger file from general-ledger data. KufKifService runs one
 * grouped SQL query per ledger side (purchases in GetKuf, sales in GetKif) over a date range and
 * maps each document group to a KufKifRow. EPdvExportService.Export then writes those rows between
 * a header line and a totals line, classifying each row through GetTip. The two classes share only
 * the row type, so the caller passes the list from either query to Export.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.IO;
using NorneRia.Helpers;

public class KufKifRow
{
    /// <summary>
    /// Record type is fixed at "2", the same literal Export writes for each detail line.
    /// </summary>
    public string TipSloga { get => "2"; }

    public string TipDokumenta { get; set; } = "01";

    public int BrojNaloga { get; set; }
    public int RedniBroj { get; set; }

    /// <summary>
    /// Invoice and receipt dates are both read-only mirrors of Datum, so setting Datum sets both.
    /// </summary>
    public DateTime DatumFakture => Datum;
    public DateTime DatumPrijema => Datum;

    public DateTime Datum { get; set; }
    public string BrojDokumenta { get; set; }

    public string Partner { get; set; }
    public string PDVBroj { get; set; }

    public bool JeUPdv { get; set; }

    public decimal Osnovica { get; set; }
    public decimal PDV { get; set; }

    public string Period { get; set; }
}




public class EPdvExportService
{
    /// <summary>
    /// Writes the whole file in one call and overwrites filePath. Rows are emitted in list order
    /// and numbered from 1 by Export's own counter, not by the row's RedniBroj.
    /// </summary>
    public void Export(string filePath, List<KufKifRow> data, string pdvBroj)
    {
        var sb = new StringBuilder();

        // The header period comes from the first row, or from the current month as yyMM when the
        // list is empty. An empty list still produces a header and a zero totals line.
        string period = data.FirstOrDefault()?.Period
            ?? DateTime.Now.ToString("yyMM");

        sb.AppendLine("1;" + pdvBroj + ";" + period);

        int r = 1;

        foreach (var d in data)
        {
            string tip = GetTip(d);

            // Detail fields are: type 2, the row's period, the sequence number, the
            // classification, the document number, the date as dd.MM.yyyy, the partner, the VAT
            // number, and the base and VAT amounts with two decimals.
            sb.AppendLine(string.Join(";",
                "2",
                d.Period,
                r++,
                tip,
                d.BrojDokumenta,
                d.Datum.ToString("dd.MM.yyyy"),
                d.Partner,
                d.PDVBroj,
                d.Osnovica.ToString("0.00"),
                d.PDV.ToString("0.00")
            ));
        }

        // Totals are summed from the unrounded decimals, not from the two-decimal text above, so
        // rounding happens once on the totals line.
        decimal os = data.Sum(x => x.Osnovica);
        decimal pd = data.Sum(x => x.PDV);

        sb.AppendLine($"3;{os:0.00};{pd:0.00}");

        File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Any row with a positive VAT amount is OP, whatever the partner. A zero or negative VAT row
    /// is NEO when the partner has no VAT number or is flagged as in VAT, and IZVOZ otherwise. For
    /// example, PDV 0 with an empty PDVBroj gives NEO.
    /// </summary>
    private string GetTip(KufKifRow row)
    {
        if (row.PDV > 0)
            return "OP";

        if (string.IsNullOrEmpty(row.PDVBroj) || row.JeUPdv)
            return "NEO";

        return "IZVOZ";
    }
}




public class KufKifService
{
    /// <summary>
    /// Returns one row per group of nalog, date and document number whose debits land on cost or
    /// input-VAT accounts between od and _do inclusive. Nalog 0 is excluded, and rows are numbered
    /// 1, 2, … in reader order.
    /// </summary>
    public List<KufKifRow> GetKuf(DateTime od, DateTime _do)
    {
        var list = new List<KufKifRow>();

        // The base sums debits on accounts starting 5 or described with 'trosk'. VAT sums debits
        // on accounts starting 27 or described with 'pretporez'. HAVING drops groups where both
        // sums together are zero. The partner join only matches komitent types flagged
        // KOMITENTZAKUF = 'Y', so other partners leave NAZ1, PDVBROJ and PDV null.
        string sql = @"
        SELECT 
            o.BRNAL,
            o.DATUM,
            g.brojdok,

            MAX(k.NAZ1) AS NAZ1,
            MAX(k.PDVBROJ) AS PDVBROJ,
            MAX(k.PDV) AS PDV,

            SUM(CASE 
                WHEN ko.opis LIKE '%trosk%' OR g.konto LIKE '5%' 
                THEN g.duguje ELSE 0 END) AS Osnovica,

            SUM(CASE 
                WHEN ko.opis LIKE '%pretporez%' OR g.konto LIKE '27%'
                THEN g.duguje ELSE 0 END) AS PDV

        FROM GlavnaKnjiga g
        JOIN OpisNaloga o ON o.BRNAL = g.brnal
        LEFT JOIN Komitenti k 
            ON k.SIFRA = g.analitika AND k.TIP = g.TipAnalitike
            AND k.TIP IN (SELECT TIP FROM TipKomitenta WHERE KOMITENTZAKUF = 'Y')
        JOIN Konta ko ON ko.konto = g.konto

        WHERE g.datnal BETWEEN @od AND @do
        AND g.brnal <> 0

        GROUP BY 
            o.BRNAL, o.DATUM, g.brojdok
        HAVING SUM(CASE WHEN ko.opis LIKE '%trosk%' OR g.konto LIKE '5%' OR ko.opis LIKE '%pretporez%' OR g.konto LIKE '27%' THEN g.duguje ELSE 0 END) <> 0
        ";

        using (var conn = DatabaseManager.Instance.GetConnection())
        using (var cmd = new SqlCommand(sql, conn))
        {
            cmd.Parameters.AddWithValue("@od", od);
            cmd.Parameters.AddWithValue("@do", _do);

            var r = cmd.ExecuteReader();
            int rb = 1;

            while (r.Read())
            {
                // Null columns from the left join arrive as DBNull, whose ToString() gives an
                // empty string. Unmatched partners therefore get an empty Partner and PDVBroj
                // rather than null.
                var row = new KufKifRow
                {
                    BrojNaloga = r.GetInt32(0),
                    Datum = r.GetDateTime(1),
                    BrojDokumenta = r["brojdok"]?.ToString(),
                    Partner = r["NAZ1"]?.ToString(),
                    PDVBroj = r["PDVBROJ"]?.ToString(),

                    JeUPdv = r["PDV"] != DBNull.Value && Convert.ToInt32(r["PDV"]) == 1,
                    Osnovica = r["Osnovica"] != DBNull.Value ? Convert.ToDecimal(r["Osnovica"]) : 0,
                    PDV = r[7] != DBNull.Value ? Convert.ToDecimal(r[7]) : 0,
                    RedniBroj = rb++,
                    Period = r.GetDateTime(1).ToString("yyMM")
                };

                list.Add(row);
            }
        }

        return list;
    }


    /// <summary>
    /// Same shape as GetKuf but for sales. The base sums credits on accounts starting 6, and VAT
    /// sums credits only where the account starts 47 and its description contains PDV (both are
    /// required). The same partner-type filter applies.
    /// </summary>
    public List<KufKifRow> GetKif(DateTime od, DateTime _do)
    {
        var list = new List<KufKifRow>();

        string sql = @"
        SELECT 
            o.BRNAL,
            o.DATUM,
            g.brojdok,

            MAX(k.NAZ1) AS NAZ1,
            MAX(k.PDVBROJ) AS PDVBROJ,
            MAX(k.PDV) AS PDV,

            SUM(CASE 
                WHEN g.konto LIKE '6%' 
                THEN g.potrazuje ELSE 0 END) AS Osnovica,

            SUM(CASE 
                WHEN ko.opis LIKE '%PDV%' AND g.konto LIKE '47%' 
                THEN g.potrazuje ELSE 0 END) AS PDV

        FROM GlavnaKnjiga g
        JOIN OpisNaloga o ON o.BRNAL = g.brnal
        LEFT JOIN Komitenti k 
            ON k.SIFRA = g.analitika AND k.TIP = g.TipAnalitike
            AND k.TIP IN (SELECT TIP FROM TipKomitenta WHERE KOMITENTZAKUF = 'Y')
        JOIN Konta ko ON ko.konto = g.konto

        WHERE g.datnal BETWEEN @od AND @do
        AND g.brnal <> 0

        GROUP BY 
            o.BRNAL, o.DATUM, g.brojdok
        HAVING SUM(CASE WHEN g.konto LIKE '6%' OR (ko.opis LIKE '%PDV%' AND g.konto LIKE '47%') THEN g.potrazuje ELSE 0 END) <> 0
        ";

        using (var conn = DatabaseManager.Instance.GetConnection())
        using (var cmd = new SqlCommand(sql, conn))
        {
            cmd.Parameters.AddWithValue("@od", od);
            cmd.Parameters.AddWithValue("@do", _do);

            var r = cmd.ExecuteReader();
            int rb = 1;

            while (r.Read())
            {
                var row = new KufKifRow
                {
                    BrojNaloga = r.GetInt32(0),
                    Datum = r.GetDateTime(1),
                    BrojDokumenta = r["brojdok"]?.ToString(),
                    Partner = r["NAZ1"]?.ToString(),
                    PDVBroj = r["PDVBROJ"]?.ToString(),

                    JeUPdv = r["PDV"] != DBNull.Value && Convert.ToInt32(r["PDV"]) == 1,
                    Osnovica = r["Osnovica"] != DBNull.Value ? Convert.ToDecimal(r["Osnovica"]) : 0,
                    PDV = r[7] != DBNull.Value ? Convert.ToDecimal(r[7]) : 0,
                    RedniBroj = rb++,
                    Period = r.GetDateTime(1).ToString("yyMM")
                };

                list.Add(row);
            }
        }

        return list;
    }
}
