/*
 * Reads partners with TIP 'K' from the Komitenti table in three shapes. DobaviKomitente gives a
 * full list of trimmed columns plus a combined code-and-name label, DobaviDobavljacaPoSifri gives
 * one row looked up by code, and DobaviZaGrid gives a grid view with display headings and a Da/Ne
 * flag. The two list methods take the same optional filter, turned into one %text% LIKE pattern
 * reused across several columns. All three read through _db.IzvrsiUpit and write nothing.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace OsnovnaSredstva.Database
{
    public class KomitentiDAL
    {
        private readonly DatabaseManager _db = DatabaseManager.Instance;

        // =================================================================
        // DOHVAT SVIH DOBAVLJAČA (TIP='K', Komitenti tabela)
        // =================================================================
        public DataTable DobaviKomitente(string filter = "")
        {
            // ISNULL with RTRIM returns '' for missing values, so callers get strings instead of
            // DBNull, and PDV defaults to 0. SIFRA itself is returned untrimmed here, while
            // PuniNaziv trims both of its parts.
            string sql = @"
                SELECT
                    SIFRA,
                    RTRIM(NAZ1)                                         AS Naziv,
                    ISNULL(RTRIM(NAZ3), '')                             AS PDVBroj,
                    ISNULL(RTRIM(NAZ4), '')                             AS Adresa,
                    ISNULL(RTRIM(POSTA), '')                            AS Posta,
                    ISNULL(RTRIM(NAZ5), '')                             AS Telefon,
                    ISNULL(RTRIM(NAZ6), '')                             AS ZiroRacun1,
                    ISNULL(RTRIM(NAZ7), '')                             AS ZiroRacun2,
                    ISNULL(RTRIM(konto), '')                            AS KontoKupca,
                    ISNULL(RTRIM(PDVBROJ), '')                          AS IDBroj,
                    ISNULL(RTRIM(PROTUKONTO), '')                       AS KontoDobavljaca,
                    ISNULL(PDV, 0)                                      AS UPDVSistemu,
                    RTRIM(SIFRA) + '  —  ' + RTRIM(NAZ1)               AS PuniNaziv
                FROM Komitenti
                WHERE TIP = 'K'";

            // A blank filter adds no condition and no parameter, so every TIP 'K' row is listed.
            // Otherwise the trimmed text is matched anywhere in SIFRA, NAZ1, NAZ3 or PDVBROJ;
            // 'abc' becomes '%abc%'.
            if (!string.IsNullOrWhiteSpace(filter))
                sql += " AND (SIFRA LIKE @f OR NAZ1 LIKE @f OR NAZ3 LIKE @f OR PDVBROJ LIKE @f)";

            sql += " ORDER BY SIFRA";

            SqlParameter[] p = string.IsNullOrWhiteSpace(filter) ? null :
                new[] { new SqlParameter("@f", "%" + filter.Trim() + "%") };

            return _db.IzvrsiUpit(sql, p);
        }

        // =================================================================
        // DOHVAT JEDNOG DOBAVLJAČA PO ŠIFRI — vraća DataRow ili null
        // =================================================================
        public DataRow DobaviDobavljacaPoSifri(string sifra)
        {
            // The stored code is RTRIM'd and the argument trimmed before comparing, so trailing
            // padding in the table and spaces around the argument don't matter. A null argument
            // becomes ''.
            DataTable dt = _db.IzvrsiUpit(@"
                SELECT
                    RTRIM(SIFRA)                                        AS SIFRA,
                    RTRIM(NAZ1)                                         AS Naziv,
                    ISNULL(RTRIM(NAZ3), '')                             AS PDVBroj,
                    ISNULL(RTRIM(NAZ4), '')                             AS Adresa,
                    ISNULL(RTRIM(POSTA), '')                            AS Posta,
                    ISNULL(RTRIM(NAZ5), '')                             AS Telefon,
                    ISNULL(RTRIM(NAZ6), '')                             AS ZiroRacun1,
                    ISNULL(RTRIM(NAZ7), '')                             AS ZiroRacun2,
                    ISNULL(RTRIM(konto), '')                            AS KontoKupca,
                    ISNULL(RTRIM(PDVBROJ), '')                          AS IDBroj,
                    ISNULL(RTRIM(PROTUKONTO), '')                       AS KontoDobavljaca,
                    ISNULL(PDV, 0)                                      AS UPDVSistemu
                FROM Komitenti
                WHERE TIP = 'K' AND RTRIM(SIFRA) = @sifra",
                new SqlParameter("@sifra", sifra?.Trim() ?? ""));

            // Returns only the first matching row, or null when no row has that code.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        // =================================================================
        // DOHVAT ZA GRID — bez žiro računa
        // =================================================================
        public DataTable DobaviZaGrid(string filter = "")
        {
            // Reads the same rows as DobaviKomitente, but with display headings and without
            // NAZ6/NAZ7. A PDV of 1 shows as 'Da', while 0 or NULL shows as 'Ne'.
            string sql = @"
                SELECT
                    RTRIM(SIFRA)                                        AS [Šifra],
                    RTRIM(NAZ1)                                         AS [Naziv],
                    ISNULL(RTRIM(NAZ4), '')                             AS [Adresa],
                    ISNULL(RTRIM(POSTA), '')                            AS [Pošt. br.],
                    ISNULL(RTRIM(NAZ3), '')                             AS [PDV broj],
                    ISNULL(RTRIM(PDVBROJ), '')                          AS [ID/JMB],
                    ISNULL(RTRIM(NAZ5), '')                             AS [Telefon],
                    ISNULL(RTRIM(konto), '')                            AS [K-Kupca],
                    ISNULL(RTRIM(PROTUKONTO), '')                       AS [K-Dobavljača],
                    CASE ISNULL(PDV,0) WHEN 1 THEN 'Da' ELSE 'Ne' END  AS [PDV]
                FROM Komitenti
                WHERE TIP = 'K'";

            // The grid filter also searches NAZ4, on top of the columns DobaviKomitente searches.
            if (!string.IsNullOrWhiteSpace(filter))
                sql += " AND (SIFRA LIKE @f OR NAZ1 LIKE @f OR NAZ3 LIKE @f OR PDVBROJ LIKE @f OR NAZ4 LIKE @f)";

            sql += " ORDER BY SIFRA";

            SqlParameter[] p = string.IsNullOrWhiteSpace(filter) ? null :
                new[] { new SqlParameter("@f", "%" + filter.Trim() + "%") };

            return _db.IzvrsiUpit(sql, p);
        }
    }
}
