/*
 * Makes sure the database objects used by AI statement import exist. It runs three SQL batches in
 * one transaction on a connection from DatabaseManager. The batches add the '-' type to
 * TipKomitenta, add a partner of that type with code 0 to Komitenti, and create the AiRacunVeze
 * table. Each step checks first, and the two inserts are skipped entirely when their table is
 * absent. If any batch fails, the transaction is rolled back and the exception rethrown, so either
 * all missing pieces are added or none.
 */
using System.Data.SqlClient;
using NorneRia.Helpers;

namespace NorneRia.AI
{
    /// <summary>
    /// Sigurnosna provjera šeme za AI uvoz izvoda.
    /// Samo kreira tabele/sistemske redove ako već nisu tu; ne pravi pomjeranja,
    /// ne UPDATE/DELETE postojećih podataka i ništa ne odobrava.
    /// </summary>
    internal static class AiIzvodSchema
    {
        /// <summary>
        /// Repeated calls find everything already present and change nothing.
        /// </summary>
        public static void Osiguraj()
        {
            using (var conn = DatabaseManager.Instance.GetConnection())
            using (var tx = conn.BeginTransaction())
            {
                try
                {
                    // Sistemski tip '-' za konta bez subanalitike.
                    const string sql = @"
IF OBJECT_ID('dbo.TipKomitenta','U') IS NOT NULL
AND NOT EXISTS (SELECT 1 FROM dbo.TipKomitenta WHERE LTRIM(RTRIM(TIP))='-')
BEGIN
    INSERT INTO dbo.TipKomitenta(TIP,OPIS,KOMITENTZAKUF,OBJEKATZAKUF,OBJASNJENJE)
    VALUES('-','Bez analitike','N','N','Sistemski tip za konta bez subanalitike')
END";

                    using (var cmd = new SqlCommand(sql, conn, tx))
                        cmd.ExecuteNonQuery();

                    // Runs after the type insert in the same transaction, so the '-' partner is
                    // added together with its type. TIP is trimmed in the existence check so a
                    // padded '-' also counts.
                    const string sqlKomitent = @"
IF OBJECT_ID('dbo.Komitenti','U') IS NOT NULL
AND NOT EXISTS (SELECT 1 FROM dbo.Komitenti WHERE LTRIM(RTRIM(TIP))='-' AND SIFRA=0)
BEGIN
    INSERT INTO dbo.Komitenti
        (TIP,SIFRA,NAZ1,NAZ2,NAZ3,POSTA,NAZ5,PDVBROJ,konto,PROTUKONTO,PDV,SIFOPST,SYNC)
    VALUES
        ('-',0,'Bez analitike','','','','','','','',0,0,0)
END";

                    using (var cmd = new SqlCommand(sqlKomitent, conn, tx))
                        cmd.ExecuteNonQuery();

                    // The table is keyed by account number, so each account has at most one row.
                    // VrstaVeze is limited to K or O, and Aktivan and DatumIzmjene fill themselves
                    // in on insert when omitted.
                    const string sqlVeze = @"
IF OBJECT_ID('dbo.AiRacunVeze','U') IS NULL
BEGIN
    CREATE TABLE dbo.AiRacunVeze
    (
        Racun           VARCHAR(50)   NOT NULL,
        VrstaVeze       CHAR(1)       NOT NULL,
        TipAnalitike    VARCHAR(5)    NULL,
        Analitika       INT           NULL,
        Konto           VARCHAR(20)   NULL,
        Naziv           NVARCHAR(200) NULL,
        Banka           NVARCHAR(150) NULL,
        Aktivan         BIT           NOT NULL CONSTRAINT DF_AiRacunVeze_Aktivan DEFAULT(1),
        DatumIzmjene    DATETIME      NOT NULL CONSTRAINT DF_AiRacunVeze_Datum DEFAULT(GETDATE()),
        CONSTRAINT PK_AiRacunVeze PRIMARY KEY (Racun),
        CONSTRAINT CK_AiRacunVeze_Vrsta CHECK (VrstaVeze IN ('K','O'))
    )
END";

                    using (var cmd = new SqlCommand(sqlVeze, conn, tx))
                        cmd.ExecuteNonQuery();

                    tx.Commit();
                }
                catch
                {
                    // A failure during rollback is swallowed so that the original exception, not
                    // the rollback error, reaches the caller.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }
    }
}
