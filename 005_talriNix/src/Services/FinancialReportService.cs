/*
 * Reads financial reports from the company database chosen in AppSession and keeps reusable text
 * notes in the settings database. Each public method opens a fresh connection and runs either a
 * stored procedure or inline SQL. The journal path branches on the object type: "B" is computed
 * with two inline queries, and every other type goes to the DajDnevnikBlagajne procedure. Both
 * branches give a FinancialReportResult holding a row table and three opening values. Each note
 * method first makes sure the Napomene table exists, so they work on a fresh settings database in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services;

public sealed class FinancialReportService
{
    /// <summary>
    /// Throws when no firm is selected in the session, before any connection object is built; the
    /// returned connection is not opened, so each caller opens and disposes it.
    /// </summary>
    private SqlConnection CompanyConnection()
    {
        if (AppSession.Firma == null)
        {
            throw new InvalidOperationException("Nije odabrana poslovna baza.");
        }

        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    /// <summary>
    /// Targets the database named by Config.SettingsDatabase, which is where notes live,
    /// independent of the selected firm.
    /// </summary>
    private SqlConnection SettingsConnection()
    {
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Config.SettingsDatabase);
    }

    /// <summary>
    /// Returns journal rows for one object and date range plus opening values; partnerType and
    /// partnerId only narrow the rows when allPartners is false.
    /// </summary>
    public async Task<FinancialReportResult> LoadJournalAsync(
        string objectType,
        int objectId,
        int documentType,
        DateTime from,
        DateTime to,
        bool allPartners,
        string partnerType,
        int partnerId)
    {
        await using var cn = CompanyConnection();
        await cn.OpenAsync();

        // Type "B" reuses the already opened connection for the inline-query path and skips the
        // stored procedure entirely.
        if (objectType == "B")
        {
            return await LoadCashDeskJournalDirectAsync(
                cn,
                objectId,
                from,
                to,
                allPartners,
                partnerType,
                partnerId);
        }

        await using var cmd = new SqlCommand("DajDnevnikBlagajne", cn);
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandTimeout = 120;

        cmd.Parameters.Add("@tip", SqlDbType.Char, 1).Value = objectType;
        cmd.Parameters.Add("@BlagID", SqlDbType.Int).Value = objectId;
        cmd.Parameters.Add("@tipKomit", SqlDbType.Char, 1).Value = partnerType;
        cmd.Parameters.Add("@komitID", SqlDbType.Int).Value = partnerId;
        // Traced: allPartners true, type "F", documentType 104 gives 104; allPartners true, type
        // "F", documentType 5 gives 1; allPartners false gives 0 for any type.
        var sviKomit = allPartners
            ? (objectType == "F" && (documentType == 102 ||
                                    documentType == 104 ||
                                    documentType == 112))
                ? documentType
                : 1
            : 0;
        cmd.Parameters.Add("@sviKomit", SqlDbType.Int).Value = sviKomit;
        cmd.Parameters.Add("@odDatuma", SqlDbType.DateTime).Value = from.Date;
        // The end of the range is the last moment of the to day at the 3 ms precision of SQL
        // Server datetime, i.e. 23:59:59.997, so the whole day is covered without reaching the
        // next midnight.
        cmd.Parameters.Add("@doDatuma", SqlDbType.DateTime).Value = to.Date.AddDays(1).AddMilliseconds(-3);

        // This parameter is both input and output: it carries documentType into the procedure and
        // its returned value becomes Opening1.
        var naplata = cmd.Parameters.Add("@naplataDoDatuma", SqlDbType.Float);
        naplata.Direction = ParameterDirection.InputOutput;
        naplata.Value = documentType;

        var isplata = cmd.Parameters.Add("@isplataDoDatuma", SqlDbType.Float);
        isplata.Direction = ParameterDirection.Output;

        var odbitak = cmd.Parameters.Add("@odbitDoDatuma", SqlDbType.Float);
        odbitak.Direction = ParameterDirection.Output;

        var dt = new DataTable();
        // Output parameter values are only filled once the reader is closed, so the reader is
        // disposed in this block before the values are read below.
        await using (var rd = await cmd.ExecuteReaderAsync())
        {
            dt.Load(rd);
        }

        return new FinancialReportResult
        {
            Table = dt,
            Opening1 = ToDouble(naplata.Value),
            Opening2 = ToDouble(isplata.Value),
            Opening3 = ToDouble(odbitak.Value)
        };
    }

    /// <summary>
    /// Opening balances come from documents dated strictly before from; journal rows come from the
    /// from to to range, so the two never overlap.
    /// </summary>
    private static async Task<FinancialReportResult> LoadCashDeskJournalDirectAsync(
        SqlConnection cn,
        int objectId,
        DateTime from,
        DateTime to,
        bool allPartners,
        string partnerType,
        int partnerId)
    {
        decimal openingIn = 0;
        decimal openingOut = 0;

        // Card lines with MULT 1 add to the incoming sum and MULT -1 to the outgoing sum, each
        // amount rounded to two decimals before summing; ISNULL makes an empty history yield 0, 0.
        await using (var opening = new SqlCommand(@"
SELECT
 ISNULL(SUM(CASE WHEN K.MULT=1  THEN ROUND(K.IZNOS,2) ELSE 0 END),0),
 ISNULL(SUM(CASE WHEN K.MULT=-1 THEN ROUND(K.IZNOS,2) ELSE 0 END),0)
FROM BlagajnaDokument D
JOIN BlagajnaKartica K ON K.TIPBLAG=D.TIPBLAG AND K.BLAGID=D.BLAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK
WHERE D.TIPBLAG='B' AND D.BLAGID=@id AND D.DATUM<@od
  AND (@svi=1 OR (D.TIPKOM=@tk AND D.KOMITID=@sk));", cn))
        {
            opening.Parameters.AddWithValue("@id", objectId);
            opening.Parameters.AddWithValue("@od", from.Date);
            // With @svi = 1 the partner condition is bypassed and @tk and @sk are ignored.
            opening.Parameters.AddWithValue("@svi", allPartners ? 1 : 0);
            opening.Parameters.AddWithValue("@tk", partnerType);
            opening.Parameters.AddWithValue("@sk", partnerId);

            await using var rd = await opening.ExecuteReaderAsync();
            if (await rd.ReadAsync())
            {
                openingIn = rd.IsDBNull(0) ? 0 : Convert.ToDecimal(rd.GetValue(0));
                openingOut = rd.IsDBNull(1) ? 0 : Convert.ToDecimal(rd.GetValue(1));
            }
        }

        var dt = new DataTable();

        // The subquery nets each document's card lines into one signed amount; the LEFT JOINs keep
        // documents lacking a partner record or card lines, with empty names and IZNOS 0.
        await using (var journal = new SqlCommand(@"
SELECT D.KOMITID,D.TIPDOK,D.BRDOK,D.TIPKOM,D.KOMITID,
       ISNULL(KOM.NAZ1,'') NAZ1,ISNULL(KOM.NAZ2,'') NAZ2,ISNULL(KOM.NAZ3,'') NAZ3,
       D.DATUM,D.OPIS,ISNULL(S.IZNOS,0) IZNOS
FROM BlagajnaDokument D
LEFT JOIN Komitenti KOM ON KOM.TIP=D.TIPKOM AND KOM.SIFRA=D.KOMITID
LEFT JOIN (
   SELECT TIPBLAG,BLAGID,TIPDOK,BRDOK,SUM(ROUND(IZNOS*MULT,2)) IZNOS
   FROM BlagajnaKartica
   WHERE TIPBLAG='B' AND BLAGID=@id
   GROUP BY TIPBLAG,BLAGID,TIPDOK,BRDOK
) S ON S.TIPBLAG=D.TIPBLAG AND S.BLAGID=D.BLAGID AND S.TIPDOK=D.TIPDOK AND S.BRDOK=D.BRDOK
WHERE D.TIPBLAG='B' AND D.BLAGID=@id
  AND D.DATUM>=@od AND D.DATUM<@do
  AND (@svi=1 OR (D.TIPKOM=@tk AND D.KOMITID=@sk))
ORDER BY D.DATUM,D.BRDOK;", cn))
        {
            journal.Parameters.AddWithValue("@id", objectId);
            journal.Parameters.AddWithValue("@od", from.Date);
            // The half-open range from.Date up to but excluding the day after to.Date includes all
            // of the to day.
            journal.Parameters.AddWithValue("@do", to.Date.AddDays(1));
            journal.Parameters.AddWithValue("@svi", allPartners ? 1 : 0);
            journal.Parameters.AddWithValue("@tk", partnerType);
            journal.Parameters.AddWithValue("@sk", partnerId);

            await using var rd = await journal.ExecuteReaderAsync();
            dt.Load(rd);
        }

        // This path has no third opening figure, so Opening3 is always 0 here.
        return new FinancialReportResult
        {
            Table = dt,
            Opening1 = (double)openingIn,
            Opening2 = (double)openingOut,
            Opening3 = 0
        };
    }

    /// <summary>
    /// The installments flag picks between two procedures that take the same four parameters; the
    /// reader's result set is returned as is.
    /// </summary>
    public async Task<DataTable> LoadPartnerBalanceAsync(
        string objectType,
        int objectId,
        string partnerType,
        int viewType,
        bool installments)
    {
        await using var cn = CompanyConnection();
        await cn.OpenAsync();

        var procedure = installments
            ? "DajBilansBlagajnickihRata"
            : "DajBilansBlagajnickihKomitenta";

        await using var cmd = new SqlCommand(procedure, cn)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 120
        };

        cmd.Parameters.Add("@tipBlag", SqlDbType.Char, 1).Value = objectType;
        cmd.Parameters.Add("@blagID", SqlDbType.Int).Value = objectId;
        cmd.Parameters.Add("@tipKom", SqlDbType.Char, 1).Value = partnerType;
        cmd.Parameters.Add("@tipPregleda", SqlDbType.Int).Value = viewType;

        var dt = new DataTable();
        await using var rd = await cmd.ExecuteReaderAsync();
        dt.Load(rd);
        return dt;
    }

    /// <summary>
    /// State is debit minus credit, e.g. debit 150 and credit 40 give State 110; a missing output
    /// counts as 0.
    /// </summary>
    public async Task<(double Debit, double Credit, double State)> LoadFinancialStateAsync(
        string partnerType,
        int partnerId)
    {
        await using var cn = CompanyConnection();
        await cn.OpenAsync();

        await using var cmd = new SqlCommand("DajBilansKomitenta", cn)
        {
            CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.Add("@tipKom", SqlDbType.Char, 1).Value = partnerType;
        cmd.Parameters.Add("@komit", SqlDbType.Int).Value = partnerId;

        var debit = cmd.Parameters.Add("@dug", SqlDbType.Float);
        debit.Direction = ParameterDirection.Output;
        var credit = cmd.Parameters.Add("@pot", SqlDbType.Float);
        credit.Direction = ParameterDirection.Output;

        await cmd.ExecuteNonQueryAsync();
        var dug = ToDouble(debit.Value);
        var pot = ToDouble(credit.Value);
        return (dug, pot, dug - pot);
    }

    /// <summary>
    /// Creates the notes table only when OBJECT_ID finds none, so calling it again does nothing;
    /// the key (TIPOBJ, TIPDOK, SKRNAZ) allows one note per short name per object and document
    /// type.
    /// </summary>
    public async Task EnsureNotesTableAsync()
    {
        await using var cn = SettingsConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(@"IF OBJECT_ID('dbo.Napomene') IS NULL
CREATE TABLE dbo.Napomene(
 TIPOBJ char(1) NOT NULL,
 TIPDOK int NOT NULL,
 SKRNAZ nvarchar(30) NOT NULL,
 NAPOMENA nvarchar(max) NOT NULL,
 CONSTRAINT PK_talriNix_Napomene PRIMARY KEY(TIPOBJ,TIPDOK,SKRNAZ));", cn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Notes come back sorted by short name; a null column value becomes an empty string.
    /// </summary>
    public async Task<List<PreparedNote>> LoadNotesAsync(string objectType, int documentType)
    {
        await EnsureNotesTableAsync();
        var list = new List<PreparedNote>();

        await using var cn = SettingsConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT SKRNAZ,NAPOMENA FROM dbo.Napomene WHERE TIPOBJ=@o AND TIPDOK=@t ORDER BY SKRNAZ", cn);
        cmd.Parameters.AddWithValue("@o", objectType);
        cmd.Parameters.AddWithValue("@t", documentType);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            list.Add(new PreparedNote
            {
                ShortName = rd["SKRNAZ"]?.ToString() ?? "",
                Text = rd["NAPOMENA"]?.ToString() ?? ""
            });
        }

        return list;
    }

    public async Task SaveNoteAsync(string objectType, int documentType, string shortName, string text)
    {
        // Empty or whitespace-only name or text is rejected before any database work.
        if (string.IsNullOrWhiteSpace(shortName) || string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException("Naziv i tekst napomene su obavezni.");
        }

        await EnsureNotesTableAsync();
        await using var cn = SettingsConnection();
        await cn.OpenAsync();
        // Acts as an upsert on the table key: an existing note has its text replaced, otherwise a
        // new row is inserted.
        await using var cmd = new SqlCommand(@"IF EXISTS(SELECT 1 FROM dbo.Napomene WHERE TIPOBJ=@o AND TIPDOK=@t AND SKRNAZ=@s)
UPDATE dbo.Napomene SET NAPOMENA=@n WHERE TIPOBJ=@o AND TIPDOK=@t AND SKRNAZ=@s
ELSE INSERT dbo.Napomene(TIPOBJ,TIPDOK,SKRNAZ,NAPOMENA) VALUES(@o,@t,@s,@n);", cn);
        cmd.Parameters.AddWithValue("@o", objectType);
        cmd.Parameters.AddWithValue("@t", documentType);
        // The short name is stored trimmed, so " A " and "A" address the same note when saving.
        cmd.Parameters.AddWithValue("@s", shortName.Trim());
        cmd.Parameters.AddWithValue("@n", text);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteNoteAsync(string objectType, int documentType, string shortName)
    {
        await EnsureNotesTableAsync();
        await using var cn = SettingsConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("DELETE dbo.Napomene WHERE TIPOBJ=@o AND TIPDOK=@t AND SKRNAZ=@s", cn);
        cmd.Parameters.AddWithValue("@o", objectType);
        cmd.Parameters.AddWithValue("@t", documentType);
        // The name is matched exactly as passed, with no trimming, and deleting an absent note
        // affects no rows and raises no error.
        cmd.Parameters.AddWithValue("@s", shortName);
        await cmd.ExecuteNonQueryAsync();
    }

    private static double ToDouble(object? v)
    {
        return v == null || v == DBNull.Value ? 0 : Convert.ToDouble(v);
    }
}
