/*
 * Reads and lists goods documents, business partners and payment methods from SQL Server. Every
 * public method opens its own connection from the stored connection string, runs one parameterized
 * command and maps the rows into model objects. The only state shared between calls is the
 * connection string. The document list first runs a view-rights check for the object, then
 * computes each document's amount and storno flag inside a single query.
 */
using FinansWpf.Models;
using FinansWpf.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data
{
    public sealed partial class FinansRepository
    {
        /// <summary>
        /// Connection string used by every method; each call opens and disposes its own connection,
        /// so calls never share a connection or transaction.
        /// </summary>
        private readonly string _cs;
        /// <summary>
        /// Idempotent DDL: the table is created only when OBJECT_ID returns NULL. The five-column
        /// primary key allows one row per document line (object type, object code, document type,
        /// number, line number).
        /// </summary>
        private const string UlazniRabatSchema =
            "\nIF OBJECT_ID('dbo.talriNix_UlazniRabat','U') IS NULL" +
            "\n CREATE TABLE dbo.talriNix_UlazniRabat(" +
            "\n TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL," +
            "\n RBR int NOT NULL,SIFROB int NOT NULL,BAZNAFC float NOT NULL,RABAT float NOT NULL," +
            "\n EFEKTIVNAFC float NOT NULL," +
            "\n CONSTRAINT PK_talriNix_UlazniRabat PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR));";

        /// <summary>
        /// The string is stored unchecked, so a bad connection string only fails when a method
        /// first opens a connection.
        /// </summary>
        public FinansRepository(string connectionString) { _cs = connectionString; }

        /// <summary>
        /// Returns true when the server answers SELECT 1; a connection that cannot be opened throws
        /// instead of returning false.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT 1", cn);
            var r = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(r) == 1;
        }

        /// <summary>
        /// Next free number is the current maximum plus one within the same object and document
        /// type. Existing numbers 1, 2 and 5 give 6, and an empty set gives ISNULL(NULL,0)+1 = 1.
        /// Document type 0 returns 1 without querying.
        /// </summary>
        public async Task<int> DajNoviDokumentAsync(string tipObj, int sifObj, int tipDok)
        {
            if (tipDok == 0) return 1;
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WHERE TIPOBJ=@tipObj AND SIFOBJ=@sifObj AND TIPDOK=@tipDok", cn);
            cmd.Parameters.AddWithValue("@tipObj", tipObj);
            cmd.Parameters.AddWithValue("@sifObj", sifObj);
            cmd.Parameters.AddWithValue("@tipDok", tipDok);
            var res = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(res);
        }

        /// <summary>
        /// Largest existing number strictly below brDok, or null when there is none.
        /// </summary>
        public async Task<int?> DajPrethodniBrojAsync(string tipObj, int sifObj, int tipDok, int brDok) =>
            await DajBrojAsync("SELECT MAX(BRDOK) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK<@bd", tipObj, sifObj, tipDok, brDok);

        /// <summary>
        /// Smallest existing number strictly above brDok, or null when there is none.
        /// </summary>
        public async Task<int?> DajSljedeciBrojAsync(string tipObj, int sifObj, int tipDok, int brDok) =>
            await DajBrojAsync("SELECT MIN(BRDOK) FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK>@bd", tipObj, sifObj, tipDok, brDok);

        /// <summary>
        /// MAX or MIN over no rows still returns one row holding NULL, which arrives as DBNull and
        /// is mapped to null here.
        /// </summary>
        private async Task<int?> DajBrojAsync(string sql, string tipObj, int sifObj, int tipDok, int brDok)
        {
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            await using var c = new SqlCommand(sql, cn);
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj);
            c.Parameters.AddWithValue("@td", tipDok); c.Parameters.AddWithValue("@bd", brDok);
            var r = await c.ExecuteScalarAsync();
            return r is null || r == DBNull.Value ? null : Convert.ToInt32(r);
        }

        /// <summary>
        /// Maps columns by position, so every SELECT using it must list the eight columns in this
        /// exact order. GetString throws on a database NULL, which is why the queries wrap the text
        /// columns in ISNULL. A NULL PDV defaults to 1 and maps to true.
        /// </summary>
        private static Komitent ReadKomitentSearchRow(IDataRecord rd) => new()
        {
            Tip = rd.GetString(0).Trim(),
            Sifra = rd.GetInt32(1),
            Naziv = rd.GetString(2).Trim(),
            IdBroj = rd.GetString(3).Trim(),
            PdvBroj = rd.GetString(4).Trim(),
            Adresa = rd.GetString(5).Trim(),
            Mjesto = rd.GetString(6).Trim(),
            Pdv = Convert.ToInt32(rd.GetValue(7)) != 0
        };

        /// <summary>
        /// A type of "-" returns an empty list without a query. Document types 6 and 54 exclude the
        /// object's own code. A non-"M" object with a document type above 100, other than 101 and
        /// 103, excludes code 0; for example, type 102 takes that branch and type 101 does not. All
        /// other cases list every partner of the type.
        /// </summary>
        public async Task<List<Komitent>> DajKomitenteAsync(string tipKom, string tipObj, int sifObj, int tipDok)
        {
            var result = new List<Komitent>();
            if (tipKom == "-") return result;
            string sql = (tipDok is 6 or 54)
                ? "SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,''),ISNULL(PDV,1) FROM Komitenti WHERE TIP=@tip AND SIFRA<>@sifObj ORDER BY SIFRA"
                : (tipObj != "M" && tipDok > 100 && tipDok != 101 && tipDok != 103)
                    ? "SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,''),ISNULL(PDV,1) FROM Komitenti WHERE TIP=@tip AND SIFRA<>0 ORDER BY SIFRA"
                    : "SELECT TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,''),ISNULL(PDV,1) FROM Komitenti WHERE TIP=@tip ORDER BY SIFRA";
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@tip", tipKom);
            cmd.Parameters.AddWithValue("@sifObj", sifObj);
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync()) result.Add(ReadKomitentSearchRow(rd));
            return result;
        }

        public async Task<List<Komitent>> DajTrazeneKomitenteAsync(string tipKom, string upit, int max = 100)
        {
            var result = new List<Komitent>();
            if (string.IsNullOrWhiteSpace(tipKom) || tipKom == "-") return result;
            upit = (upit ?? "").Trim();
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand(@"SELECT TOP (@max) TIP,SIFRA,ISNULL(NAZ1,''),ISNULL(PDVBROJ,''),ISNULL(NAZ3,''),ISNULL(NAZ4,''),ISNULL(NAZ5,''),ISNULL(PDV,1) FROM Komitenti WHERE TIP=@tip AND (@qExact='' OR CONVERT(varchar(20),SIFRA) LIKE @qStart OR ISNULL(NAZ1,'') LIKE @qAny OR ISNULL(PDVBROJ,'') LIKE @qAny OR ISNULL(NAZ3,'') LIKE @qAny OR ISNULL(NAZ4,'') LIKE @qAny OR ISNULL(NAZ5,'') LIKE @qAny) ORDER BY CASE WHEN @qExact='' THEN 3 WHEN CONVERT(varchar(20),SIFRA)=@qExact THEN 0 WHEN ISNULL(PDVBROJ,'')=@qExact OR ISNULL(NAZ3,'')=@qExact THEN 0 WHEN ISNULL(NAZ1,'') LIKE @qStart THEN 1 ELSE 2 END, SIFRA, NAZ1", cn);
            cmd.Parameters.AddWithValue("@max", max);
            cmd.Parameters.AddWithValue("@tip", tipKom);
            cmd.Parameters.AddWithValue("@qExact", upit);
            cmd.Parameters.AddWithValue("@qStart", upit + "%");
            cmd.Parameters.AddWithValue("@qAny", "%" + upit + "%");
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync()) result.Add(ReadKomitentSearchRow(rd));
            return result;
        }

        /// <summary>
        /// Payment methods come back in UID order, and any nonzero GOTOVINSKO value maps to true.
        /// </summary>
        public async Task<List<NacinUplateInfo>> DajNacineUplateZaDokumentAsync()
        {
            var list = new List<NacinUplateInfo>();
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT UID,ISNULL(NAZIV,''),ISNULL(GOTOVINSKO,0) FROM NacinUplate ORDER BY UID", cn);
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync()) list.Add(new NacinUplateInfo { Id = Convert.ToInt32(rd[0]), Naziv = Convert.ToString(rd[1])?.Trim() ?? "", Gotovinsko = Convert.ToInt32(rd[2]) != 0 });
            return list;
        }

        /// <summary>
        /// An empty or whitespace query returns an empty list without touching the database.
        /// Take(max) caps the result even when the delegated search returns more rows.
        /// </summary>
        public async Task<List<Roba>> DajBrzuPretraguRobeAsync(string tipObj, int sifObj, int proizvod, string upit, int max = 30)
        {
            upit = (upit ?? "").Trim();
            if (upit.Length < 1) return new List<Roba>();
            return (await DajTrazeneRobeAsync(tipObj, sifObj, proizvod, -1, upit, "", "", true, max)).Take(max).ToList();
        }

        public async Task<List<DokumentListaRed>> DajListuDokumenataAsync(string tipObj, int sifObj, DateTime od, DateTime doDatuma, int? tipDok = null, string tipKom = null, int? komitId = null, int status = 0, string broj = null)
        {
            // The view right for this object is demanded before any connection is opened.
            await UserAccess.DemandAsync(_cs, tipObj, sifObj, talriNix.Shared.Security.RightAction.View);
            var list = new List<DokumentListaRed>();
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // The amount depends on type and posting state. Type 21 uses the FC total from
            // RobaKarticaPredracuna. Types 102 and 132 use that table's price total. Type 1 uses
            // the RobaKartica FC total when posted, otherwise the FC total from
            // RobaKarticaPredracuna when it exists. Other posted documents use the RobaKartica
            // price total. Other unposted ones use the RobaKarticaPredracuna price total, falling
            // back to RobaKartica. STORNIRAN is set when a posted document of the same object
            // carries the reference text followed by a non-digit. The appended space lets a
            // reference at the very end still match, and [^0-9] stops document 12 matching a
            // reference to 123.
            await using var c = new SqlCommand(@"SELECT D.TIPOBJ,D.SIFOBJ,D.TIPDOK,D.BRDOK,D.DATUM,ISNULL(D.TIPKOM,''),ISNULL(D.KOMITID,0),
ISNULL(KO.NAZ1,''),ISNULL(D.KNJIZENO,0),
CASE 
 WHEN D.TIPDOK=21 THEN ISNULL(P.IZNOS_FC,0)
 WHEN D.TIPDOK IN (102,132) THEN ISNULL(P.IZNOS_CIJENA,0)
 WHEN D.TIPDOK=1 AND ISNULL(D.KNJIZENO,0)<>0 THEN ISNULL(R.IZNOS_FC,0)
 WHEN D.TIPDOK=1 AND P.IZNOS_FC IS NOT NULL THEN P.IZNOS_FC
 WHEN ISNULL(D.KNJIZENO,0)<>0 THEN ISNULL(R.IZNOS_CIJENA,0)
 WHEN P.IZNOS_CIJENA IS NOT NULL THEN P.IZNOS_CIJENA
 ELSE ISNULL(R.IZNOS_CIJENA,0) -- legacy: ranije snimljen neknjižen dokument može još biti u RobaKartica
END AS IZNOS,
CASE WHEN EXISTS (SELECT 1 FROM RobaDokument S WHERE S.TIPOBJ=D.TIPOBJ AND S.SIFOBJ=D.SIFOBJ AND ISNULL(S.KNJIZENO,0)=1 AND ISNULL(S.OPIS,'')+' ' LIKE '%STORNO DOKUMENTA '+D.TIPOBJ+CONVERT(varchar(12),D.SIFOBJ)+'/'+CONVERT(varchar(12),D.TIPDOK)+'-'+CONVERT(varchar(20),D.BRDOK)+'[^0-9]%') THEN 1 ELSE 0 END AS STORNIRAN
FROM RobaDokument D
LEFT JOIN Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
LEFT JOIN (SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SUM(KOLICINA*CIJENA) IZNOS_CIJENA,SUM(KOLICINA*FC) IZNOS_FC FROM RobaKartica GROUP BY TIPOBJ,SIFOBJ,TIPDOK,BRDOK) R
 ON R.TIPOBJ=D.TIPOBJ AND R.SIFOBJ=D.SIFOBJ AND R.TIPDOK=D.TIPDOK AND R.BRDOK=D.BRDOK
LEFT JOIN (SELECT TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SUM(KOLICINA*CIJENA) IZNOS_CIJENA,SUM(KOLICINA*FC) IZNOS_FC FROM RobaKarticaPredracuna GROUP BY TIPOBJ,SIFOBJ,TIPDOK,BRDOK) P
 ON P.TIPOBJ=D.TIPOBJ AND P.SIFOBJ=D.SIFOBJ AND P.TIPDOK=D.TIPDOK AND P.BRDOK=D.BRDOK
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
 AND (@td IS NULL OR D.TIPDOK=@td)
 AND (@tk IS NULL OR D.TIPKOM=@tk)
 AND (@kom IS NULL OR D.KOMITID=@kom)
 AND (@status=0 OR (@status=1 AND ISNULL(D.KNJIZENO,0)=0) OR (@status=2 AND ISNULL(D.KNJIZENO,0)<>0))
 AND (@broj='' OR CONVERT(varchar(20),D.BRDOK) LIKE @broj+'%')
ORDER BY D.DATUM DESC,D.TIPDOK,D.BRDOK DESC", cn);
            c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj);
            // Both bounds are truncated to dates, and the filter uses < DATEADD(day,1,@do). A
            // range from the 1st to the 3rd therefore includes everything before midnight starting
            // the 4th.
            c.Parameters.AddWithValue("@od", od.Date); c.Parameters.AddWithValue("@do", doDatuma.Date);
            // A null filter is sent as DBNull, which makes its "IS NULL OR" clause true and
            // disables that filter.
            c.Parameters.AddWithValue("@td", tipDok ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("@tk", tipKom ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("@kom", komitId ?? (object)DBNull.Value);
            // Status 0 lists all documents, 1 only unposted ones, and 2 only posted ones.
            c.Parameters.AddWithValue("@status", status);
            // An empty number disables the filter; otherwise the number matches as a text prefix,
            // so "1" matches 1, 10 and 150.
            c.Parameters.AddWithValue("@broj", (broj ?? "").Trim());
            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The document type is read separately because it also selects the display name.
                int td = Convert.ToInt32(r.GetValue(2));
                // A NULL DATUM is shown as today's date; the amount comes back as a double from
                // the KOLICINA*CIJENA or KOLICINA*FC sums.
                list.Add(new DokumentListaRed { TipObj=Convert.ToString(r.GetValue(0))?.Trim() ?? tipObj, SifObj=Convert.ToInt32(r.GetValue(1)), TipDok=td, BrDok=Convert.ToInt32(r.GetValue(3)), Datum=r.IsDBNull(4)?DateTime.Today:r.GetDateTime(4), TipKom=Convert.ToString(r.GetValue(5))?.Trim() ?? "", KomitId=Convert.ToInt32(r.GetValue(6)), Komitent=Convert.ToString(r.GetValue(7))?.Trim() ?? "", Knjizeno=Convert.ToInt32(r.GetValue(8))!=0, Iznos=Convert.ToDouble(r.GetValue(9)), Storniran=Convert.ToInt32(r.GetValue(10))!=0, NazivDokumenta=NazivTipa(td) });
            }
            // Rows keep the query order: newest date first, then by document type, then highest
            // number first.
            return list;
        }
    }
}
