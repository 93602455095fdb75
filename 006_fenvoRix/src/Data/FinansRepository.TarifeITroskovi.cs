/*
 * Repository methods for tax-rate rows (dbo.Tarife), dependent-cost types (dbo.ZavisniTroskovi,
 * TIP=1) and per-item input discounts of calculation documents. Each public method opens its own
 * connection from _cs and closes it on return. The private discount helpers instead run on a
 * connection, and for saving a transaction, supplied by the caller, so discount rows are written
 * together with the rest of the document. New codes are read as MAX+1 in a separate query before
 * the insert.
 */
namespace FinansWpf.Data;

using System.Data;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Microsoft.Data.SqlClient;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Shared;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Returns the highest SIFTAR read as an int, plus one, or 1 on an empty table; a non-numeric
    /// SIFTAR makes the CONVERT fail. The number is only computed, not reserved.
    /// </summary>
    public async Task<int> DajNovuSifruTarifeAsync()
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var c = new SqlCommand(
            "SELECT ISNULL(MAX(CONVERT(int,SIFTAR)),0)+1 FROM dbo.Tarife", cn);
        object? z = await c.ExecuteScalarAsync();
        return Convert.ToInt32(z);
    }

    /// <summary>
    /// nova chooses between INSERT and UPDATE. The access check runs before any validation or
    /// database work.
    /// </summary>
    public async Task SnimiTarifuAsync(Tarifa t, bool nova)
    {
        await FinansWpf.Services.UserAccess.DemandMasterAsync(_cs, nova);
        if (t.SifTar < 0 || t.SifTar > 32767 || string.IsNullOrWhiteSpace(t.Tar) || t.Tar.Length > 5 || t.Opis.Length > 50)
            throw new InvalidOperationException("Provjeri šifru, oznaku (do 5 znakova) i opis (do 50 znakova).");
        // IsFinite is needed because NaN fails both range comparisons and would otherwise pass; an
        // infinite rate is rejected the same way.
        if (!double.IsFinite(t.Ppp) || !double.IsFinite(t.Ppu) || t.Ppp < 0 || t.Ppp > 100 || t.Ppu < 0 || t.Ppu > 100 || t.FiskId < 0 || t.FiskId > 99)
            throw new InvalidOperationException("Stope moraju biti 0–100, fiskalna oznaka 0–99.");
        if (t.Konto.Length > 9 || t.KontoOb.Length > 9 || t.ZiroPpp.Length > 30 || t.ZiroPpu.Length > 30)
            throw new InvalidOperationException("Konto može imati do 9 znakova, žiro račun do 30.");
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Blank and "0" accounts are not looked up, and Distinct avoids a second query when Konto
        // equals KontoOb. Any account missing from dbo.Konta aborts before writing.
        foreach (var konto in new[] { t.Konto, t.KontoOb }.Where(k => !string.IsNullOrWhiteSpace(k) && k != "0").Distinct())
        {
            await using var ck = new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE KONTO=@k", cn);
            ck.Parameters.AddWithValue("@k", konto);
            if (Convert.ToInt32(await ck.ExecuteScalarAsync()) == 0)
                throw new InvalidOperationException($"Konto {konto} ne postoji u kontnom planu.");
        }
        // An insert fills TIPANAL, ANALITIKA and SYNC with fixed defaults; an update leaves
        // TIPANAL and ANALITIKA unchanged but resets SYNC to 0.
        string sql = nova
            ? @"INSERT INTO dbo.Tarife(SIFTAR,TAR,OPIS,PPP,PPU,KONTO,KONTOOB,ZIROPPP,ZIROPPU,FISKID,TIPANAL,ANALITIKA,SYNC)
VALUES(@s,@t,@o,@p,@u,@k,@b,@z,@w,@f,'-',0,0)"
            : @"UPDATE dbo.Tarife SET TAR=@t,OPIS=@o,PPP=@p,PPU=@u,KONTO=@k,KONTOOB=@b,ZIROPPP=@z,ZIROPPU=@w,FISKID=@f,SYNC=0 WHERE SIFTAR=@s";
        await using var c = new SqlCommand(sql, cn);
        c.Parameters.AddWithValue("@s", t.SifTar);
        c.Parameters.AddWithValue("@t", t.Tar.Trim());
        c.Parameters.AddWithValue("@o", t.Opis.Trim());
        c.Parameters.AddWithValue("@p", t.Ppp);
        c.Parameters.AddWithValue("@u", t.Ppu);
        // A blank account is stored as "0", the same value the lookup loop above skips.
        c.Parameters.AddWithValue("@k", string.IsNullOrWhiteSpace(t.Konto) ? "0" : t.Konto);
        c.Parameters.AddWithValue("@b", string.IsNullOrWhiteSpace(t.KontoOb) ? "0" : t.KontoOb);
        c.Parameters.AddWithValue("@z", t.ZiroPpp);
        c.Parameters.AddWithValue("@w", t.ZiroPpu);
        c.Parameters.AddWithValue("@f", t.FiskId);
        // For an update, zero affected rows means no tariff has this SIFTAR.
        if (await c.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("Tarifa nije snimljena; osvježi listu.");
    }
    /// <summary>
    /// Only calculation document types are handled. The schema command runs first, then all of the
    /// document's stored discount rows are deleted, so the rows inserted below fully replace them.
    /// </summary>
    private static async Task SaveUlazniRabatAsync(SqlConnection cn, SqlTransaction tx, RobniDokument d)
    {
        if (!UlazniRabatObracun.JeKalkulacija(d.TipDok)) return;
        await using (var schema = new SqlCommand(UlazniRabatSchema, cn, tx)) await schema.ExecuteNonQueryAsync();
        await using (var cmd = new SqlCommand(
            "DELETE FROM dbo.talriNix_UlazniRabat WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn, tx))
        { AddKey(cmd, d); await cmd.ExecuteNonQueryAsync(); }
        int row = 0;
        foreach (var s in d.Stavke)
        {
            // RBR counts every item, including skipped ones, so it stays the 1-based item
            // position: the third item gets 3 even if the first two had no discount.
            int rbr = ++row;
            var (osnova, popust) = UlazniRabatObracun.ZaUcitavanje(s.Fc, s.UlaznaBaznaFc, s.UlazniRabat);
            // Items whose computed discount is zero get no row; loading treats a missing row as no
            // discount.
            if (popust == 0) continue;
            await using var cmd = new SqlCommand(
                @"INSERT dbo.talriNix_UlazniRabat(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,BAZNAFC,RABAT,EFEKTIVNAFC) VALUES(@to,@so,@td,@bd,@r,@s,@b,@p,@f)", cn, tx);
            AddKey(cmd, d); cmd.Parameters.AddWithValue("@r", rbr); cmd.Parameters.AddWithValue("@s", s.SifRob);
            cmd.Parameters.AddWithValue("@b", osnova); cmd.Parameters.AddWithValue("@p", popust); cmd.Parameters.AddWithValue("@f", s.Fc);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Every item is first reset to base price = Fc and discount 0, so items without a matching
    /// stored row, or a missing table, keep these defaults. ToDictionary throws if two items share
    /// the same (Rbr, SifRob).
    /// </summary>
    private static async Task LoadUlazniRabatAsync(SqlConnection cn, RobniDokument d)
    {
        if (!UlazniRabatObracun.JeKalkulacija(d.TipDok)) return;
        foreach (var s in d.Stavke) { s.UlaznaBaznaFc = s.Fc; s.UlazniRabat = 0; }
        var stavke = d.Stavke.ToDictionary(x => (x.Rbr, x.SifRob));
        await using var exists = new SqlCommand("SELECT OBJECT_ID('dbo.talriNix_UlazniRabat','U')", cn);
        var t = await exists.ExecuteScalarAsync(); if (t == null || t is DBNull)
            return;
        await using var c = new SqlCommand(
            "SELECT RBR,SIFROB,BAZNAFC,RABAT,EFEKTIVNAFC FROM dbo.talriNix_UlazniRabat WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn);
        AddKey(c, d);
        await using var rd = await c.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            // Rows are matched to items by RBR and SIFROB; rows for items no longer on the
            // document are ignored.
            if (!stavke.TryGetValue((Convert.ToInt32(rd[0]), Convert.ToInt32(rd[1])), out var s)) continue;
            // A row is skipped when its stored effective price no longer matches the item's Fc.
            // The tolerance is the larger of 1e-8 and Fc×1e-9: for Fc = 1000 it is 1e-6.
            if (Math.Abs(s.Fc - Convert.ToDouble(rd[4])) > Math.Max(1e-8, Math.Abs(s.Fc) * 1e-9)) continue;
            var (baza, popust) = UlazniRabatObracun.ZaUcitavanje(s.Fc, Convert.ToDouble(rd[2]), Convert.ToDouble(rd[3]));
            s.UlaznaBaznaFc = baza; s.UlazniRabat = popust;
        }
    }

    /// <summary>
    /// Reads only TIP=1 rows, ordered by code. Null descriptions and accounts become empty strings,
    /// and both are trimmed.
    /// </summary>
    public async Task<List<ZavisniTrosakVrsta>> DajVrsteZavisnihTroskovaAsync()
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT TROSAK,ISNULL(OPIS,''),ISNULL(KONTO_TROSKA,'') FROM dbo.ZavisniTroskovi WHERE TIP=1 ORDER BY TROSAK", cn);
        await using var rd = await cmd.ExecuteReaderAsync();
        var lista = new List<ZavisniTrosakVrsta>();
        while (await rd.ReadAsync())
            lista.Add(new ZavisniTrosakVrsta
            {
                Sifra = Convert.ToInt32(rd.GetValue(0)),
                Opis = Convert.ToString(rd.GetValue(1))?.Trim() ?? "",
                Konto = Convert.ToString(rd.GetValue(2))?.Trim() ?? ""
            });
        return lista;
    }

    /// <summary>
    /// A null sifra inserts a new type under the next free code; otherwise the existing row is
    /// updated. Either way the code used is returned. Description must be 1–30 characters after
    /// trimming, and the account at most 9.
    /// </summary>
    public async Task<int> SnimiVrstuZavisnogTroskaAsync(int? sifra, string opis, string konto)
    {
        opis = opis.Trim(); konto = konto.Trim();
        if (opis.Length == 0 || opis.Length > 30 || konto.Length > 9)
            throw new InvalidOperationException("Unesi opis (do 30 znakova) i konto (do 9).");
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        int cilj;
        if (sifra is null)
        {
            await using var max = new SqlCommand("SELECT ISNULL(MAX(CONVERT(int,TROSAK)),0)+1 FROM dbo.ZavisniTroskovi WHERE TIP=1", cn);
            cilj = Convert.ToInt32(await max.ExecuteScalarAsync());
            await using var c = new SqlCommand(
                "INSERT INTO dbo.ZavisniTroskovi(TIP,TROSAK,OPIS,ZIRO,KONTO_TROSKA) VALUES(1,@s,@o,'',@k)", cn);
            c.Parameters.AddWithValue("@s", cilj);
            c.Parameters.AddWithValue("@o", opis);
            c.Parameters.AddWithValue("@k", konto);
            await c.ExecuteNonQueryAsync();
        }
        else
        {
            cilj = sifra.Value;
            await using var c = new SqlCommand(
                "UPDATE dbo.ZavisniTroskovi SET OPIS=@o,KONTO_TROSKA=@k WHERE TIP=1 AND TROSAK=@s", cn);
            c.Parameters.AddWithValue("@s", cilj);
            c.Parameters.AddWithValue("@o", opis);
            c.Parameters.AddWithValue("@k", konto);
            // Zero affected rows means the code no longer exists under TIP=1.
            if (await c.ExecuteNonQueryAsync() != 1)
                throw new InvalidOperationException("Šifra troška nije nađena; osvježi listu.");
        }
        return cilj;
    }

    /// <summary>
    /// Trims the value, with null becoming "", and cuts it to the column's maximum only when the
    /// column is listed with a positive maximum. Example: max 5 and "  abcdefg " gives "abcde"; an
    /// unlisted column is only trimmed.
    /// </summary>
    private static string Izreži(string kolona, string? vrijednost, Dictionary<string, int> maxDuzine)
    {
        string v = (vrijednost ?? "").Trim();
        return maxDuzine.TryGetValue(kolona, out int max) && max > 0 && v.Length > max ? v[..max] : v;
    }
    public sealed record CijenaOdredistaInfo(bool Postoji, double Cijena, double Nc, double Fc, double MinMarza, bool ImaMinMarzu);
}
