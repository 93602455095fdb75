/*
 * Reads report data from SQL Server for review screens: payment methods, per-document daily sales,
 * landed-cost breakdowns of goods receipts, per-object stock of one item and an item's movement
 * card. Each method opens its own connection from the stored connection string and disposes it
 * through await using, so the methods share no open state. Object-scoped reports go through
 * UserAccess first: the sales and landed-cost queries are guarded up front by DemandAsync, while
 * the two item queries filter rows afterwards with CanViewAsync. Result columns are read by
 * ordinal, so each SELECT list and its mapping must stay in the same order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data
{
    public sealed class RobniPreglediRepository
    {
        /// <summary>
        /// Connection string passed unchanged to every SqlConnection and to the UserAccess and
        /// FiskalizacijaRepository calls.
        /// </summary>
        private readonly string _cs;

        public RobniPreglediRepository(string cs)
        {
            _cs = cs;
        }

        public async Task<List<NacinUplateInfo>> DajNacineUplateAsync()
        {
            // The leading entry with Id -1 stands for "all methods"; passing -1 as nacinUplate to
            // DajPazarAsync disables the payment filter, so the two methods line up.
            List<NacinUplateInfo> result = new List<NacinUplateInfo>
            {
                new NacinUplateInfo { Id = -1, Naziv = "Svi načini uplate" }
            };

            await using SqlConnection cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            await using SqlCommand cmd = new SqlCommand(
                "SELECT UID,ISNULL(Naziv,'') FROM NacinUplate ORDER BY Naziv", cn);

            await using SqlDataReader rdr = await cmd.ExecuteReaderAsync();

            while (await rdr.ReadAsync())
            {
                result.Add(new NacinUplateInfo
                {
                    Id = Convert.ToInt32(rdr.GetValue(0)),
                    Naziv = Convert.ToString(rdr.GetValue(1))?.Trim() ?? ""
                });
            }

            return result;
        }

        public async Task<List<PazarRed>> DajPazarAsync(
            string tipObj,
            int sifObj,
            DateTime od,
            DateTime doD,
            int nacinUplate = -1)
        {
            // The access check is awaited before any connection is opened or SQL is built.
            await UserAccess.DemandAsync(_cs, tipObj, sifObj);

            // The RacunSqlObracun helpers return SQL fragments spliced into the query text. The
            // second argument passes 0 when the document's PDV flag is null or 0, otherwise the
            // item tariff's R.PPP from vwRobeTarife.
            string netExpr = RacunSqlObracun.Net(
                "K",
                "CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(R.PPP,0) END");
            string vatExpr = RacunSqlObracun.Vat(
                "K",
                "CASE WHEN ISNULL(D.PDV,0)=0 THEN 0 ELSE ISNULL(R.PPP,0) END");
            string grossExpr = RacunSqlObracun.Gross("K");

            // One row per posted document of type 101 (KNJIZENO non-zero). RUC is net minus the
            // rounded KOLICINA*NC cost, and RABAT is the DUZCIJENA value minus gross. The fiscal
            // number prefers a FinansFiskalniStatus row with status FISKALIZIRAN and falls back to
            // D.FISKRACUN as text when it is above 0, else ''. A document with no UPLATA is
            // treated as method 1, so filtering on 1 includes it.
            string sql = $@"SELECT D.BRDOK,D.DATUM,ISNULL(D.KOMITID,0),ISNULL(KO.NAZ1,''),ISNULL(U.Naziv,''),
SUM(ROUND(K.KOLICINA*K.NC,2)) NABAVNA,
SUM(({netExpr}-ROUND(K.KOLICINA*K.NC,2))) RUC,
SUM({netExpr}) OSNOVICA,
SUM({vatExpr}) PDV,
SUM({grossExpr}) IZNOS,
SUM((ROUND(K.KOLICINA*K.DUZCIJENA,2)-{grossExpr})) RABAT,
SUM(ROUND(K.KOLICINA*K.DUZCIJENA,2)) DUZENA,
ISNULL(FS.FISKALNIBROJ,CASE WHEN ISNULL(D.FISKRACUN,0)>0 THEN CONVERT(varchar(30),D.FISKRACUN) ELSE '' END) FISKALNI
FROM RobaDokument D
JOIN RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
LEFT JOIN vwRobeTarife R ON R.SIFROB=K.SIFROB
LEFT JOIN Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
LEFT JOIN NacinUplate U ON U.UID=D.UPLATA
LEFT JOIN FinansFiskalniStatus FS ON FS.TIPOBJ=D.TIPOBJ AND FS.SIFOBJ=D.SIFOBJ AND FS.TIPDOK=D.TIPDOK AND FS.BRDOK=D.BRDOK AND FS.STATUS='FISKALIZIRAN'
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=101 AND ISNULL(D.KNJIZENO,0)<>0 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
AND (@upl<0 OR ISNULL(D.UPLATA,1)=@upl)
GROUP BY D.BRDOK,D.DATUM,D.KOMITID,KO.NAZ1,U.Naziv,FS.FISKALNIBROJ,D.FISKRACUN
ORDER BY D.DATUM,D.BRDOK";

            List<PazarRed> result = new List<PazarRed>();

            await using SqlConnection cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            FiskalizacijaRepository sharedFiskal = new FiskalizacijaRepository(_cs);
            // Awaited before the query runs, and the query joins FinansFiskalniStatus.
            await sharedFiskal.OsigurajShemuAsync();

            await using SqlCommand cmd = new SqlCommand(sql, cn);

            cmd.Parameters.AddWithValue("@to", tipObj);
            cmd.Parameters.AddWithValue("@so", sifObj);
            // The lower bound uses od as given, including any time part, while the upper bound
            // below is cut to the date.
            cmd.Parameters.AddWithValue("@od", od);
            // The SQL adds one day to the date and compares with <, so the whole end day is
            // included. For example, doD 2024-05-10 15:30 becomes 2024-05-10, and rows before
            // 2024-05-11 00:00 match.
            cmd.Parameters.AddWithValue("@do", doD.Date);
            cmd.Parameters.AddWithValue("@upl", nacinUplate);

            await using SqlDataReader rdr = await cmd.ExecuteReaderAsync();

            while (await rdr.ReadAsync())
            {
                result.Add(new PazarRed
                {
                    BrDok = Convert.ToInt32(rdr.GetValue(0)),
                    Datum = rdr.GetDateTime(1),
                    KomitId = Convert.ToInt32(rdr.GetValue(2)),
                    Komitent = Convert.ToString(rdr.GetValue(3))?.Trim() ?? "",
                    NacinUplate = Convert.ToString(rdr.GetValue(4))?.Trim() ?? "",
                    Nabavna = Convert.ToDouble(rdr.GetValue(5)),
                    Ruc = Convert.ToDouble(rdr.GetValue(6)),
                    Osnovica = Convert.ToDouble(rdr.GetValue(7)),
                    Pdv = Convert.ToDouble(rdr.GetValue(8)),
                    Iznos = Convert.ToDouble(rdr.GetValue(9)),
                    Rabat = Convert.ToDouble(rdr.GetValue(10)),
                    Duzena = Convert.ToDouble(rdr.GetValue(11)),
                    FiskalniBroj = Convert.ToString(rdr.GetValue(12))?.Trim() ?? ""
                });
            }

            return result;
        }

        public async Task<List<ZavisniTrosakPregledRed>> DajZavisneTroskoveAsync(
            string tipObj,
            int sifObj,
            DateTime od,
            DateTime doD)
        {
            // Same up-front access guard as the sales report.
            await UserAccess.DemandAsync(_cs, tipObj, sifObj);
            List<ZavisniTrosakPregledRed> result = new List<ZavisniTrosakPregledRed>();

            await using SqlConnection cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // Covers documents of type 1, with no posted-status filter, and rounds each line
            // before summing. For example, 10 units with FC 2.00 and NC 2.35 give FAK 20.00, ZT
            // 3.50 and NAB 23.50, so FAK+ZT equals NAB per line.
            await using SqlCommand cmd = new SqlCommand(@"SELECT D.BRDOK,D.DATUM,ISNULL(D.BRFAK,''),ISNULL(KO.NAZ1,''),
SUM(ROUND(K.KOLICINA*K.FC,2)) FAK,
SUM(ROUND(K.KOLICINA*(K.NC-K.FC),2)) ZT,
SUM(ROUND(K.KOLICINA*K.NC,2)) NAB
FROM RobaDokument D JOIN RobaKartica K ON K.TIPOBJ=D.TIPOBJ AND K.SIFOBJ=D.SIFOBJ AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
LEFT JOIN Komitenti KO ON KO.TIP=D.TIPKOM AND KO.SIFRA=D.KOMITID
WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=1 AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
GROUP BY D.BRDOK,D.DATUM,D.BRFAK,KO.NAZ1 ORDER BY D.DATUM,D.BRDOK", cn);

            cmd.Parameters.AddWithValue("@to", tipObj);
            cmd.Parameters.AddWithValue("@so", sifObj);
            cmd.Parameters.AddWithValue("@od", od);
            cmd.Parameters.AddWithValue("@do", doD.Date);

            await using SqlDataReader rdr = await cmd.ExecuteReaderAsync();

            while (await rdr.ReadAsync())
            {
                result.Add(new ZavisniTrosakPregledRed
                {
                    BrDok = Convert.ToInt32(rdr.GetValue(0)),
                    Datum = rdr.GetDateTime(1),
                    BrFak = Convert.ToString(rdr.GetValue(2))?.Trim() ?? "",
                    Dobavljac = Convert.ToString(rdr.GetValue(3))?.Trim() ?? "",
                    FakturnaVrijednost = Convert.ToDouble(rdr.GetValue(4)),
                    ZavisniTrosak = Convert.ToDouble(rdr.GetValue(5)),
                    NabavnaVrijednost = Convert.ToDouble(rdr.GetValue(6))
                });
            }

            return result;
        }

        /// <summary>
        /// Returns stock, cost price and price of one item in each object of type 'M' or 'V',
        /// keeping only the objects the user may view; no exception is raised for hidden ones.
        /// </summary>
        public async Task<List<ArtikalKarticaStanje>> DajStanjeArtiklaPoObjektimaAsync(int sifRob)
        {
            List<ArtikalKarticaStanje> result = new List<ArtikalKarticaStanje>();

            await using SqlConnection cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // The object name comes from Komitenti, matched on the object's type and code; an
            // object with no matching row gets ''.
            await using SqlCommand cmd = new SqlCommand(@"SELECT K.TIPOBJ,K.SIFOBJ,ISNULL(O.NAZ1,''),ISNULL(K.KOLICINA,0),ISNULL(K.NC,0),ISNULL(K.CIJENA,0)
FROM RobaKolicina K LEFT JOIN Komitenti O ON O.TIP=K.TIPOBJ AND O.SIFRA=K.SIFOBJ
WHERE K.SIFROB=@s AND K.TIPOBJ IN ('M','V') ORDER BY K.TIPOBJ,K.SIFOBJ", cn);

            cmd.Parameters.AddWithValue("@s", sifRob);

            await using SqlDataReader rdr = await cmd.ExecuteReaderAsync();

            while (await rdr.ReadAsync())
            {
                result.Add(new ArtikalKarticaStanje
                {
                    TipObj = Convert.ToString(rdr.GetValue(0))?.Trim() ?? "",
                    SifObj = Convert.ToInt32(rdr.GetValue(1)),
                    Objekat = Convert.ToString(rdr.GetValue(2))?.Trim() ?? "",
                    Kolicina = Convert.ToDouble(rdr.GetValue(3)),
                    Nc = Convert.ToDouble(rdr.GetValue(4)),
                    Cijena = Convert.ToDouble(rdr.GetValue(5))
                });
            }

            // Filtering runs after the reader is fully drained, with one CanViewAsync call per
            // row.
            List<ArtikalKarticaStanje> allowed = new List<ArtikalKarticaStanje>();
            foreach (ArtikalKarticaStanje row in result)
                if (await UserAccess.CanViewAsync(_cs, row.TipObj, row.SifObj))
                    allowed.Add(row);

            return allowed;
        }

        public async Task<List<ArtikalKarticaPrometRed>> DajKarticuArtiklaAsync(
            int sifRob,
            DateTime od,
            DateTime doD)
        {
            List<ArtikalKarticaPrometRed> result = new List<ArtikalKarticaPrometRed>();

            await using SqlConnection cn = new SqlConnection(_cs);
            await cn.OpenAsync();

            // TOP 500 newest lines across all objects is applied before the per-row access filter.
            // The result can therefore hold fewer than 500 rows even when more visible movements
            // exist further back.
            await using SqlCommand cmd = new SqlCommand(@"SELECT TOP 500 D.DATUM,K.TIPOBJ,K.SIFOBJ,K.TIPDOK,K.BRDOK,K.MULT,K.KOLICINA,K.NC,K.CIJENA,
ISNULL(P.NAZ1,'') PARTNER
FROM RobaKartica K INNER JOIN RobaDokument D ON D.TIPOBJ=K.TIPOBJ AND D.SIFOBJ=K.SIFOBJ AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK
LEFT JOIN Komitenti P ON P.TIP=D.TIPKOM AND P.SIFRA=D.KOMITID
WHERE K.SIFROB=@s AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do)
ORDER BY D.DATUM DESC,K.BRDOK DESC,K.RBR DESC", cn);

            cmd.Parameters.AddWithValue("@s", sifRob);
            // Both bounds are cut to the date, so the range covers od's whole day through doD's
            // whole day.
            cmd.Parameters.AddWithValue("@od", od.Date);
            cmd.Parameters.AddWithValue("@do", doD.Date);

            await using SqlDataReader rdr = await cmd.ExecuteReaderAsync();

            while (await rdr.ReadAsync())
            {
                string tipObj = Convert.ToString(rdr.GetValue(1))?.Trim() ?? "";
                int sifObj = Convert.ToInt32(rdr.GetValue(2));
                int td = Convert.ToInt32(rdr.GetValue(3));
                int bd = Convert.ToInt32(rdr.GetValue(4));
                int mult = Convert.ToInt32(rdr.GetValue(5));
                double kol = Convert.ToDouble(rdr.GetValue(6));
                double cij = Convert.ToDouble(rdr.GetValue(8));

                // The access check runs per row while the reader is still open; rows from objects
                // the user cannot see are skipped.
                if (!await UserAccess.CanViewAsync(_cs, tipObj, sifObj))
                    continue;

                result.Add(new ArtikalKarticaPrometRed
                {
                    Datum = rdr.GetDateTime(0),
                    Dokument = $"{tipObj}{sifObj}/{td}-{bd}",
                    Objekat = $"{tipObj}{sifObj}",
                    Smjer = mult >= 0 ? "ULAZ" : "IZLAZ",
                    Kolicina = kol,
                    Nc = Convert.ToDouble(rdr.GetValue(7)),
                    Cijena = cij,
                    Vrijednost = Math.Round(kol * cij, 2),
                    Partner = Convert.ToString(rdr.GetValue(9))?.Trim() ?? ""
                });
            }

            return result;
        }
    }
}
