/*
 * Loads transfer-document lines and an article's stock movement ledger from SQL Server, each
 * method opening its own connection from CreateConnection and disposing it when it returns.
 * GetGpTransferLinesAsync first checks for a matching KPDokument header and reads lines from
 * KPDokumentKartica when one exists; otherwise it reads RobaKartica. GetArticleMovementAsync first
 * sums the movements dated before the start date into an opening balance. It then appends each
 * movement in the date range with a running balance.
 */
using System;
using System.Threading.Tasks;

namespace talriNix.Services
{
    /// <summary>Servis za proizvodnju.</summary>
    public sealed partial class ProductionService
    {
        /// <summary>
        /// Returns the lines of one document in RBR order. tipDok filters only the RobaKartica
        /// fallback and is not used for the KPDokument check or its lines.
        /// </summary>
        public async Task<System.Collections.Generic.List<talriNix.Models.GpTransferLine>> GetGpTransferLinesAsync(string tip,
            int sifObj, int brDok, int tipDok)
        {
            var list = new System.Collections.Generic.List<talriNix.Models.GpTransferLine>();
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            { await using var qk = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT COUNT(*) FROM KPDokument WHERE TIPMAG=@t AND MAGID=@s AND BRDOK=@b AND TIPKOM NOT IN('K','F')", cn);
              qk.Parameters.AddWithValue("@t",tip);qk.Parameters.AddWithValue("@s",sifObj);qk.Parameters.AddWithValue("@b",brDok);
              // A KPDokument header with this warehouse type, id and number, whose TIPKOM is
              // neither K nor F, makes the KP tables the source. A header with TIPKOM K or F falls
              // through to RobaKartica.
              if (Convert.ToInt32(await qk.ExecuteScalarAsync()) > 0)
              { await using var ck = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT K.RBR,K.SIFROB,ISNULL(P.NAZIV,''),ISNULL(P.JMJ,'KOM'),K.KOLICINA,ISNULL(K.NC,0) FROM KPDokumentKartica K " +
                    "LEFT JOIN KPOpis P ON P.SIFROB=K.SIFROB WHERE K.TIPMAG=@t AND K.MAGID=@s AND K.BRDOK=@b ORDER BY K.RBR", cn);
                ck.Parameters.AddWithValue("@t",tip);ck.Parameters.AddWithValue("@s",sifObj);ck.Parameters.AddWithValue("@b",brDok);
                { await using var rk = await ck.ExecuteReaderAsync();
                  while (await rk.ReadAsync())
                  {
                      // Columns are read by position in SELECT order. The SQL already replaces a
                      // missing name with an empty string, a missing unit with KOM and a missing
                      // NC with 0.
                      list.Add(new talriNix.Models.GpTransferLine { Rbr = Convert.ToInt32(rk[0]), SifRob = Convert.ToInt32(rk[1]),
                          Naziv = rk[2]?.ToString() ?? "", Jmj = rk[3]?.ToString() ?? "KOM",
                          Kolicina = Convert.ToDecimal(rk[4]), Nc = Convert.ToDecimal(rk[5]) });
                  }}
                // Returning here means the RobaKartica query never runs, even when the KP document
                // has no lines and the list is empty.
                return list; } }
            { await using var c = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT R.RBR,R.SIFROB,ISNULL(A.NAZIV,''),ISNULL(A.JMJ,'KOM'),R.KOLICINA,ISNULL(R.NC,0) FROM RobaKartica R " +
                "LEFT JOIN Robe A ON A.SIFROB=R.SIFROB WHERE R.TIPOBJ=@t AND R.SIFOBJ=@s AND R.TIPDOK=@td AND R.BRDOK=@b ORDER BY R.RBR", cn);
              c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",sifObj);
              c.Parameters.AddWithValue("@b",brDok);c.Parameters.AddWithValue("@td",tipDok);
              { await using var rd = await c.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                {
                    list.Add(new talriNix.Models.GpTransferLine { Rbr = Convert.ToInt32(rd[0]), SifRob = Convert.ToInt32(rd[1]),
                        Naziv = rd[2]?.ToString() ?? "", Jmj = rd[3]?.ToString() ?? "KOM",
                        Kolicina = Convert.ToDecimal(rd[4]), Nc = Convert.ToDecimal(rd[5]) });
                }}}
            // An empty list is returned when neither source has matching rows.
            return list;
        }

        /// <summary>
        /// Builds a ledger table with one opening-balance row followed by one row per movement from
        /// from to to inclusive. TIPDOK '1' counts as an inflow and every other TIPDOK counts as an
        /// outflow.
        /// </summary>
        public async Task<System.Data.DataTable> GetArticleMovementAsync(int sifRob, string tip, int sifObj,
            DateTime from, DateTime to)
        {
            var dt = new System.Data.DataTable();
            using var cn = CreateConnection();
            await cn.OpenAsync();
            decimal pocetno = 0;
            { using var qp = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT ISNULL(SUM(CASE WHEN TIPDOK='1' THEN KOLICINA ELSE -KOLICINA END),0) FROM RobaKartica " +
                "WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r AND DATUM<@from", cn);
              qp.Parameters.AddWithValue("@t",tip);qp.Parameters.AddWithValue("@s",sifObj);
              qp.Parameters.AddWithValue("@r",sifRob);qp.Parameters.AddWithValue("@from",from);
              // Entries dated before from net into the opening balance, for example inflows of 10
              // and 5 against an outflow of 3 give 12. With no earlier rows, ISNULL yields 0.
              var sv = await qp.ExecuteScalarAsync(); pocetno = Convert.ToDecimal(sv); }
            dt.Columns.Add("Datum",typeof(DateTime)); dt.Columns.Add("Vrsta",typeof(string));
            dt.Columns.Add("Dok",typeof(string)); dt.Columns.Add("Rel",typeof(string));
            dt.Columns.Add("Ulaz",typeof(decimal)); dt.Columns.Add("Izlaz",typeof(decimal));
            dt.Columns.Add("Stanje",typeof(decimal)); dt.Columns.Add("Cijena",typeof(decimal));
            var pRow = dt.NewRow(); pRow["Datum"]=from; pRow["Vrsta"]="POC"; pRow["Dok"]="Pocetno stanje";
            // A positive opening balance goes under Ulaz and a negative one under Izlaz as its
            // absolute value. A zero balance leaves both columns empty, and Cijena stays empty on
            // this row.
            pRow["Ulaz"]=pocetno>0?pocetno:DBNull.Value; pRow["Izlaz"]=pocetno<0?-pocetno:DBNull.Value;
            pRow["Stanje"]=pocetno; dt.Rows.Add(pRow);
            { using var c = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT R.DATUM,R.TIPDOK,R.TIPOBJ+CAST(R.SIFOBJ AS VARCHAR(20))+'-'+CAST(R.BRDOK AS VARCHAR(20)) AS Dok," +
                "CASE WHEN R.TIPDOK='1' THEN 'F' ELSE 'O' END AS Vrs,CASE WHEN R.TIPDOK='1' THEN R.KOLICINA ELSE 0 END AS Ul," +
                "CASE WHEN R.TIPDOK<>'1' THEN R.KOLICINA ELSE 0 END AS Iz,ISNULL(R.CIJENA,0) AS Cij " +
                "FROM RobaKartica R WHERE R.TIPOBJ=@t AND R.SIFOBJ=@s AND R.SIFROB=@r AND R.DATUM>=@from AND R.DATUM<=@to ORDER BY R.DATUM,R.TIPDOK", cn);
              c.Parameters.AddWithValue("@t",tip);c.Parameters.AddWithValue("@s",sifObj);
              c.Parameters.AddWithValue("@r",sifRob);c.Parameters.AddWithValue("@from",from);c.Parameters.AddWithValue("@to",to);
              { using var rd = await c.ExecuteReaderAsync();
                // The running balance starts from the opening row so that Stanje continues it. For
                // example, an opening of 12 followed by an inflow of 4 gives 16, and a following
                // outflow of 6 gives 10.
                decimal saldo = pocetno;
                while (await rd.ReadAsync())
                {
                    var dat = Convert.ToDateTime(rd["DATUM"]);
                    var vr = rd["Vrs"]?.ToString() ?? "";
                    var ul = Convert.ToDecimal(rd["Ul"]);
                    var iz = Convert.ToDecimal(rd["Iz"]);
                    var cij = Convert.ToDecimal(rd["Cij"]);
                    var row = dt.NewRow(); row["Datum"]=dat; row["Vrsta"]=vr; row["Dok"]=rd["Dok"]?.ToString()??"";
                    // Zero quantities are stored as DBNull, so each movement row shows only its
                    // inflow or its outflow.
                    row["Ulaz"]=ul>0?ul:DBNull.Value; row["Izlaz"]=iz>0?iz:DBNull.Value;
                    saldo += ul - iz; row["Stanje"]=saldo; row["Cijena"]=cij;
                    dt.Rows.Add(row);
                }}}
    // The table always holds at least the opening row, even when the range has no movements.
    return dt;
        }
    }
}
