/*
 * Stores and deletes per-worker fixed deduction rows, and sets fund hours on, closes or deletes a
 * calculation row in dbo.PlateObracuni. Each public method first calls ModuleAccess.DemandAsync
 * with "Ostalo2" and an Edit or Delete right, then EnsureReadyAsync, whose result is used as
 * FirmaID, and opens its own connection to PayrollDatabase. Setting fund hours and closing only
 * change a row whose Status is 'Radna'. Closing moves it to 'Zaključan', so later calls to
 * SetFundHoursAsync on that row fail. Deleting a calculation refuses a row with BrNal set and
 * removes child rows before the parent inside one transaction.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Security;

namespace talriNix.Services;

public sealed partial class PayrollService
{
    /// <summary>
    /// An o.ID of 0 inserts a new row, and any other ID updates. The update matches ID, FirmaID and
    /// RadnikID together, so an ID belonging to another firm or worker changes nothing and raises
    /// no error.
    /// </summary>
    public async Task SaveWorkerFixedDeductionAsync(int workerId, PayrollDeduction o)
    {
        await ModuleAccess.DemandAsync("Ostalo2", RightAction.Edit);
        int fid = await EnsureReadyAsync();
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        SqlCommand c = o.ID == 0
            ? new SqlCommand(@"INSERT dbo.PlateRadnikObustave(FirmaID,RadnikID,VrstaID,Naziv,Iznos,Primatelj,BrojRacuna,DatumOd,DatumDo,Napomena,Aktivan) VALUES(@f,@r,@v,@n,@i,@p,@b,@od,@do,@o,@a)", cn)
            : new SqlCommand(@"UPDATE dbo.PlateRadnikObustave SET VrstaID=@v,Naziv=@n,Iznos=@i,Primatelj=@p,BrojRacuna=@b,DatumOd=@od,DatumDo=@do,Napomena=@o,Aktivan=@a WHERE ID=@id AND FirmaID=@f AND RadnikID=@r", cn);
        if (o.ID != 0) c.Parameters.AddWithValue("@id", o.ID);
        c.Parameters.AddWithValue("@f", fid);
        c.Parameters.AddWithValue("@r", workerId);
        // A VrstaID of 0 or below is stored as NULL instead of as a key value.
        c.Parameters.AddWithValue("@v", o.VrstaID > 0 ? o.VrstaID : DBNull.Value);
        c.Parameters.AddWithValue("@n", o.Naziv);
        c.Parameters.AddWithValue("@i", o.Iznos);
        // Null, empty or whitespace-only text is stored as NULL rather than as an empty string;
        // the same holds for BrojRacuna and Napomena.
        c.Parameters.AddWithValue("@p", !string.IsNullOrWhiteSpace(o.Primatelj) ? o.Primatelj : DBNull.Value);
        c.Parameters.AddWithValue("@b", !string.IsNullOrWhiteSpace(o.BrojRacuna) ? o.BrojRacuna : DBNull.Value);
        c.Parameters.AddWithValue("@od", o.DatumOd);
        // A missing DatumDo is stored as NULL, leaving the deduction with no end date.
        c.Parameters.AddWithValue("@do", o.DatumDo.HasValue ? o.DatumDo.Value : DBNull.Value);
        c.Parameters.AddWithValue("@o", !string.IsNullOrWhiteSpace(o.Napomena) ? o.Napomena : DBNull.Value);
        c.Parameters.AddWithValue("@a", o.Aktivan);
        await c.ExecuteNonQueryAsync();
        await c.DisposeAsync();
    }

    /// <summary>
    /// The delete matches firm and worker as well as ID, so an unknown or foreign ID deletes
    /// nothing and returns without an error.
    /// </summary>
    public async Task DeleteWorkerFixedDeductionAsync(int workerId, int id)
    {
        await ModuleAccess.DemandAsync("Ostalo2", RightAction.Delete);
        int fid = await EnsureReadyAsync();
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        SqlCommand c = new SqlCommand("DELETE dbo.PlateRadnikObustave WHERE ID=@id AND FirmaID=@f AND RadnikID=@r", cn);
        try
        {
        c.Parameters.AddWithValue("@id", id);
        c.Parameters.AddWithValue("@f", fid);
        c.Parameters.AddWithValue("@r", workerId);
        await c.ExecuteNonQueryAsync();
        return;
        }
        finally { if (c is not null) await c.DisposeAsync(); }
    }

    public async Task SetFundHoursAsync(int oid, int hours)
    {
        await ModuleAccess.DemandAsync("Ostalo2", RightAction.Edit);
        await EnsureReadyAsync();
        // Hours of 0 or below are rejected before any connection is opened.
        if (hours <= 0) throw new InvalidOperationException("Fond sati mora biti veći od nule.");
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        // Zero affected rows means the row is missing or no longer 'Radna', and both cases raise
        // the same message.
        SqlCommand c = new SqlCommand("UPDATE dbo.PlateObracuni SET FondSatiMjeseca=@h WHERE ID=@o AND Status='Radna'", cn);
        try
        {
        c.Parameters.AddWithValue("@h", hours);
        c.Parameters.AddWithValue("@o", oid);
        if (await c.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("Zaključan obračun se ne može mijenjati.");
        }
        finally { if (c is not null) await c.DisposeAsync(); }
    }

    public async Task DeleteCalculationAsync(int oid)
    {
        await ModuleAccess.DemandAsync("Ostalo2", RightAction.Delete);
        int fid = await EnsureReadyAsync();
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        // All five statements share this transaction. Any exception rolls it back, so a failure
        // partway through leaves the child rows in place.
        DbTransaction tr = await cn.BeginTransactionAsync();
        try
        {
            int? brNal = null;
            SqlCommand q = new SqlCommand("SELECT BrNal FROM dbo.PlateObracuni WHERE ID=@o AND FirmaID=@f", cn, (SqlTransaction)tr);
            try
            {
            q.Parameters.AddWithValue("@o", oid);
            q.Parameters.AddWithValue("@f", fid);
            object? x = await q.ExecuteScalarAsync();
            // ExecuteScalarAsync gives null when no row matches the ID and firm, and DBNull when
            // the row exists with BrNal NULL.
            if (x is null) throw new InvalidOperationException("Obračun nije pronađen.");
            if (x is not DBNull) brNal = Convert.ToInt32(x);
            }
            finally { if (q is not null) await q.DisposeAsync(); }
            // A set BrNal blocks deletion; for example, BrNal 17 raises an error that names nalog
            // 17.
            if (brNal.HasValue) throw new InvalidOperationException($"Obračun je već knjižen u GK (nalog {brNal.Value}) i ne može se obrisati.");
            // Deductions and income rows are found by joining through PlateObracunStavke, so both
            // must be deleted before the stavke rows they join on.
            q = new SqlCommand("DELETE o FROM dbo.PlateObracunObustave o INNER JOIN dbo.PlateObracunStavke s ON s.ID=o.ObracunStavkaID WHERE s.ObracunID=@o", cn, (SqlTransaction)tr);
            try { q.Parameters.AddWithValue("@o", oid); await q.ExecuteNonQueryAsync(); } finally { if (q is not null) await q.DisposeAsync(); }
            q = new SqlCommand("DELETE p FROM dbo.PlateObracunStavkePrihodi p INNER JOIN dbo.PlateObracunStavke s ON s.ID=p.ObracunStavkaID WHERE s.ObracunID=@o", cn, (SqlTransaction)tr);
            try { q.Parameters.AddWithValue("@o", oid); await q.ExecuteNonQueryAsync(); } finally { if (q is not null) await q.DisposeAsync(); }
            q = new SqlCommand("DELETE FROM dbo.PlateObracunStavke WHERE ObracunID=@o", cn, (SqlTransaction)tr);
            try { q.Parameters.AddWithValue("@o", oid); await q.ExecuteNonQueryAsync(); } finally { if (q is not null) await q.DisposeAsync(); }
            // FirmaID and BrNal IS NULL are checked again at the final delete. If zero rows are
            // affected, the throw rolls back the child deletes as well.
            q = new SqlCommand("DELETE FROM dbo.PlateObracuni WHERE ID=@o AND FirmaID=@f AND BrNal IS NULL", cn, (SqlTransaction)tr);
            try { q.Parameters.AddWithValue("@o", oid); q.Parameters.AddWithValue("@f", fid); if (await q.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("Obračun nije moguće obrisati."); }
            finally { if (q is not null) await q.DisposeAsync(); }
            await tr.CommitAsync();
        }
        catch { await tr.RollbackAsync(); throw; }
        finally { if (tr is not null) await tr.DisposeAsync(); }
    }

    public async Task CloseCalculationAsync(int oid)
    {
        await ModuleAccess.DemandAsync("Ostalo2", RightAction.Edit);
        await EnsureReadyAsync();
        await using SqlConnection cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
        await cn.OpenAsync();
        // The lock time comes from the database server's GETDATE(), not the client clock. Because
        // only a 'Radna' row matches, closing an already closed calculation fails.
        SqlCommand c = new SqlCommand("UPDATE dbo.PlateObracuni SET Status='Zaključan',DatumZakljucavanja=GETDATE() WHERE ID=@o AND Status='Radna'", cn);
        try
        {
        c.Parameters.AddWithValue("@o", oid);
        if (await c.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("Obračun nije u statusu Radna.");
        }
        finally { if (c is not null) await c.DisposeAsync(); }
    }
}
