/*
 * Writes audit rows about a goods document into a SQL Server table, creating that table and its
 * two indexes when they do not yet exist. UpisiAsync opens its own connection and runs the schema
 * check before each insert. UpisiUTransakcijiAsync inserts through the caller's connection and
 * transaction, so the row commits or rolls back with that work, and it does no schema check.
 * UpisiSigurnoAsync wraps UpisiAsync and discards any exception. The recorded user comes from
 * ErpModuleSession.Current, falling back to the Windows domain and user name when there is no
 * session.
 */
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Data;

public sealed class DokumentAuditRepository
{
    private readonly string _cs;

    public DokumentAuditRepository(string connectionString) => _cs = connectionString;

    public async Task OsigurajShemuAsync()
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // The OBJECT_ID guard means the table and indexes are created only when no user table of
        // that name exists, so repeated calls cost just a lookup.
        await using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.FinansDokumentAudit','U') IS NULL
BEGIN
    CREATE TABLE dbo.FinansDokumentAudit(
        ID bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_FinansDokumentAudit PRIMARY KEY,
        OPERACIJAID uniqueidentifier NOT NULL,
        TIPOBJ char(1) NOT NULL,
        SIFOBJ int NOT NULL,
        TIPDOK int NOT NULL,
        BRDOK int NOT NULL,
        DOGADJAJ nvarchar(40) NOT NULL,
        STATUS nvarchar(20) NOT NULL,
        KORISNIKID int NULL,
        KORISNIK nvarchar(80) NOT NULL CONSTRAINT DF_FinansDokumentAudit_Korisnik DEFAULT(''),
        DATUM datetime2 NOT NULL CONSTRAINT DF_FinansDokumentAudit_Datum DEFAULT SYSUTCDATETIME(),
        DETALJ nvarchar(2000) NULL,
        GRESKA nvarchar(2000) NULL
    );
    CREATE INDEX IX_FinansDokumentAudit_Dokument
      ON dbo.FinansDokumentAudit(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,ID);
    CREATE INDEX IX_FinansDokumentAudit_Operacija
      ON dbo.FinansDokumentAudit(OPERACIJAID,ID);
END", cn);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task UpisiAsync(RobniDokument d, Guid operacijaId, string dogadjaj, string status, string? detalj = null, string? greska = null)
    {
        // The schema check uses its own connection, opened and closed before the insert's
        // connection below, so each call opens two connections.
        await OsigurajShemuAsync();
        var ses = ErpModuleSession.Current;
        string korisnik = ses == null ? Environment.UserDomainName + "\\" + Environment.UserName : (!string.IsNullOrWhiteSpace(ses.UserName) ? ses.UserName : ses.ImePrezime);
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(@"INSERT INTO dbo.FinansDokumentAudit
(OPERACIJAID,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DOGADJAJ,STATUS,KORISNIKID,KORISNIK,DETALJ,GRESKA)
VALUES(@op,@to,@so,@td,@bd,@dog,@st,@kid,@kor,@det,@err)", cn);
        cmd.Parameters.AddWithValue("@op", operacijaId);
        cmd.Parameters.AddWithValue("@to", d.TipObj);
        cmd.Parameters.AddWithValue("@so", d.SifObj);
        cmd.Parameters.AddWithValue("@td", d.TipDok);
        cmd.Parameters.AddWithValue("@bd", d.BrDok);
        // A null event or status becomes an empty string, so the NOT NULL columns always receive a
        // value.
        cmd.Parameters.AddWithValue("@dog", (dogadjaj ?? "").Trim());
        cmd.Parameters.AddWithValue("@st", (status ?? "").Trim());
        // Without a session, KORISNIKID is stored as NULL, since that column allows it.
        cmd.Parameters.AddWithValue("@kid", ses?.UserID ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@kor", korisnik ?? "");
        cmd.Parameters.AddWithValue("@det", Skrati(detalj, 2000) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@err", Skrati(greska, 2000) ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The caller must supply an open connection with its active transaction, and the table must
    /// already exist.
    /// </summary>
    public static async Task UpisiUTransakcijiAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, Guid operacijaId, string dogadjaj, string status, string? detalj = null, string? greska = null)
    {
        var ses = ErpModuleSession.Current;
        string korisnik = ses == null ? Environment.UserDomainName + "\\" + Environment.UserName : (!string.IsNullOrWhiteSpace(ses.UserName) ? ses.UserName : ses.ImePrezime);
        await using var cmd = new SqlCommand(@"INSERT INTO dbo.FinansDokumentAudit
(OPERACIJAID,TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DOGADJAJ,STATUS,KORISNIKID,KORISNIK,DETALJ,GRESKA)
VALUES(@op,@to,@so,@td,@bd,@dog,@st,@kid,@kor,@det,@err)", cn, tr);
        cmd.Parameters.AddWithValue("@op", operacijaId);
        cmd.Parameters.AddWithValue("@to", d.TipObj);
        cmd.Parameters.AddWithValue("@so", d.SifObj);
        cmd.Parameters.AddWithValue("@td", d.TipDok);
        cmd.Parameters.AddWithValue("@bd", d.BrDok);
        cmd.Parameters.AddWithValue("@dog", (dogadjaj ?? "").Trim());
        cmd.Parameters.AddWithValue("@st", (status ?? "").Trim());
        cmd.Parameters.AddWithValue("@kid", ses?.UserID ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@kor", korisnik ?? "");
        cmd.Parameters.AddWithValue("@det", Skrati(detalj, 2000) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@err", Skrati(greska, 2000) ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Any failure, including schema creation or opening the connection, is discarded, so a missing
    /// audit row raises no error for the caller.
    /// </summary>
    public async Task UpisiSigurnoAsync(RobniDokument d, Guid operacijaId, string dogadjaj, string status, string? detalj = null, string? greska = null)
    {
        try { await UpisiAsync(d, operacijaId, dogadjaj, status, detalj, greska); }
        catch { /* čuvanje posla nikad ne sme da se obori zbog audit sloja */ }
    }

    /// <summary>
    /// A null or whitespace-only text returns null, which the callers store as DB NULL. Longer text
    /// is cut to the first max characters to fit nvarchar(2000); for example, 2500 characters keep
    /// the first 2000.
    /// </summary>
    private static string? Skrati(string? s, int max)
        => string.IsNullOrWhiteSpace(s) ? null : (s.Length <= max ? s : s[..max]);
}
