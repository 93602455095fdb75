/*
 * Builds a preview of the automatic posting for one document: it checks that the document may be
 * posted here, then writes the KUF/KIF and general ledger entries inside one transaction. It reads
 * those entries back into review rows and rolls the transaction back, so nothing persists. The
 * document's object type and document type pick one pair of Dajs and Upisi helpers. Each helper
 * gets the same connection and transaction.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using FinansWpf.Models;
using FinansWpf.Data;

namespace FinansWpf.Services;

/// <summary>
/// Servis automatskog knjiženja: prema konfiguraciji automatike priprema knjiženje dokumenta
/// u KUF/KIF i glavnu knjigu i vraća pregled knjiženih stavki.
/// </summary>
public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Returns an empty list whenever the configuration disables or excludes the document.
    /// Otherwise it returns one row per general ledger line, plus at most one KUF or KIF summary
    /// row.
    /// </summary>
    public async Task<List<FinansijskiPregledRed>> KnjiziAsync(FinansijskaKomitModel d)
    {
        // The schema is ensured before the connection opens, so the configuration read and the
        // writes below find their tables.
        await new AutomatikaRepository(_cs).EnsureSchemaAsync();
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync();

        // Dokumenti vozila knjiže se kroz modul Polovna vozila.
        await using (var cmdVoz = new SqlCommand("IF OBJECT_ID('dbo.FinansVoziloDokument','U') IS NOT NULL SELECT COUNT(*) FROM dbo.FinansVoziloDokument WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b ELSE SELECT 0", conn))
        {
            cmdVoz.Parameters.AddWithValue("@o", d.TipObj);
            cmdVoz.Parameters.AddWithValue("@s", d.SifObj);
            cmdVoz.Parameters.AddWithValue("@t", d.TipDok);
            cmdVoz.Parameters.AddWithValue("@b", d.BrDok);
            // If any row matches the document's four keys, the method throws before a transaction
            // starts. When the vehicle table does not exist, the query yields 0 and posting
            // continues.
            if (Convert.ToInt32(await cmdVoz.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("Finansijsko knjiženje vozila radi kroz modul Polovna vozila u eSRobno, koji obračunava poseban PDV postupak.");
        }

        // The transaction is serializable and is rolled back on every path, including success.
        // This lets the helpers write real rows that are then only read back.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var k = await DajKonfigAsync(conn, tx, d);
            // A missing or inactive configuration yields an empty result, as does one that enables
            // none of GK, KUF and KIF.
            if (k is null || !k.Aktivan || (!k.Gk && !k.Kuf && !k.Kif)) { await tx.RollbackAsync(); return new(); }
            // A periodic transfer is type M, case-insensitive, document 101 with a positive party
            // id. Only such a document gets past the PERIODICNO mode check below.
            bool prenosPeriodan = string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase) && d.TipDok == 101 && d.KomitId > 0;
            if (string.Equals(k.Nacin, "NE_KNJIZI", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(k.Nacin, "PERIODICNO", StringComparison.OrdinalIgnoreCase) && !prenosPeriodan))
            { await tx.RollbackAsync(); return new(); }

            int[] podrzaniDokumenti = { 1, 2, 3, 4, 5, 6, 30, 31, 51, 52, 53, 54, 55, 56, 110, 111 };
            // Type V with 101 passes even though 101 is not in the list. A periodic transfer also
            // passes.
            if (!podrzaniDokumenti.Contains(d.TipDok) && !(d.TipObj == "V" && d.TipDok == 101) && !prenosPeriodan)
            { await tx.RollbackAsync(); return new(); }

            // These stay null when a book is disabled or the switch has no branch. A null value
            // skips the matching read-back below.
            int? brnalKuf = null, brnalGk = null;
            string nazivKuf = "";
            switch (d.TipDok)
            {
                case 1:
                {
                    var s = await DajUlazSumAsync(conn, tx, d);
                    // For a storno receipt, the VAT rate is forced negative, whatever sign it had.
                    // For example, 20 or -20 both become -20.
                    if (JeStorno(d)) s.PdvProc = -Math.Abs(s.PdvProc);
                    if (k.Kuf) { nazivKuf = "KUF"; brnalKuf = await UpisiKufAsync(conn, tx, d, s); }
                    if (k.Gk) brnalGk = await UpisiGkUlazAsync(conn, tx, d, s);
                    break;
                }
                case 5:
                case 56:
                {
                    var s = await DajUlazSumAsync(conn, tx, d);
                    // Document 56 passes true and document 5 passes false, so one writer covers
                    // both production variants.
                    if (k.Gk) brnalGk = await UpisiGkProizvodnjaAsync(conn, tx, d, s, d.TipDok == 56);
                    break;
                }
                case 2:
                case 6:
                {
                    var s = await DajPrenosSumAsync(conn, tx, d);
                    if (k.Gk) brnalGk = await UpisiGkPrenosUlazAsync(conn, tx, d, s);
                    break;
                }
                case 51:
                case 54:
                case 55:
                {
                    var s = await DajPrenosSumAsync(conn, tx, d);
                    if (k.Gk) brnalGk = await UpisiGkPrenosIzlazAsync(conn, tx, d, s);
                    break;
                }
                case 30:
                case 31:
                {
                    var s = await DajNivelacijuAsync(conn, tx, d);
                    if (k.Gk) brnalGk = await UpisiGkNivelacijaAsync(conn, tx, d, s);
                    break;
                }
                case 110:
                case 111:
                {
                    var s = await DajIzlazSumAsync(conn, tx, d);
                    if (k.Kif) { nazivKuf = "KIF"; brnalKuf = await UpisiKifAsync(conn, tx, d, s); }
                    if (k.Gk) brnalGk = await UpisiGkInterniAsync(conn, tx, d, s);
                    break;
                }
                case 3:
                {
                    var s = await DajIzlazSumAsync(conn, tx, d);
                    // A customer return reuses the outgoing sums with their sign reversed before
                    // the KIF and GL writes.
                    Negiraj(s);
                    if (k.Kif) { nazivKuf = "KIF"; brnalKuf = await UpisiKifAsync(conn, tx, d, s); }
                    if (k.Gk) brnalGk = await UpisiGkPovratKupcaAsync(conn, tx, d, s);
                    break;
                }
                case 4:
                case 52:
                {
                    var s = await DajPrenosSumAsync(conn, tx, d);
                    if (k.Gk) brnalGk = await UpisiGkVisakOtpisAsync(conn, tx, d, s, d.TipDok == 52);
                    break;
                }
                case 53:
                {
                    var s = await DajUlazSumAsync(conn, tx, d);
                    // A return to the supplier mirrors case 3 on the incoming side: the incoming
                    // sums are negated, then go to KUF and GL.
                    Negiraj(s);
                    if (k.Kuf) { nazivKuf = "KUF"; brnalKuf = await UpisiKufAsync(conn, tx, d, s); }
                    if (k.Gk) brnalGk = await UpisiGkPovratDobavljacuAsync(conn, tx, d, s);
                    break;
                }
                case 101:
                    // The type checks here are case-sensitive, unlike the periodic-transfer test
                    // above. Only exact V or M takes one of the branches.
                    if (d.TipObj == "V")
                    {
                        var s = await DajIzlazSumAsync(conn, tx, d);
                        if (k.Kif) { nazivKuf = "KIF"; brnalKuf = await UpisiKifAsync(conn, tx, d, s); }
                        if (k.Gk) brnalGk = await UpisiGkIzlazVpAsync(conn, tx, d, s);
                    }
                    else if (d.TipObj == "M" && d.KomitId > 0)
                    {
                        var s = await DajIzlazSumAsync(conn, tx, d);
                        if (k.Kif) { nazivKuf = "KIF"; brnalKuf = await UpisiKifAsync(conn, tx, d, s); }
                        if (k.Gk) brnalGk = await UpisiGkIzlazMpAsync(conn, tx, d, s);
                    }
                    break;
            }

            // Ispiši tačno šta je knjiženo
            var lista = new List<FinansijskiPregledRed>();
            // The reader is disposed at the end of this block, before the KUF/KIF query runs on
            // the same connection and transaction.
            if (brnalGk is not null)
            {
                await using var cmd = new SqlCommand(@"SELECT RTRIM(ISNULL(konto,'')),RTRIM(ISNULL(TipAnalitike,'')),ISNULL(analitika,0),ISNULL(opis,''),ISNULL(duguje,0),ISNULL(potrazuje,0)
FROM dbo.GlavnaKnjiga WHERE brnal=@n ORDER BY rbr", conn, tx);
                // The GL lines are fetched by the journal number returned from the GL writer, in
                // rbr order.
                cmd.Parameters.AddWithValue("@n", brnalGk.Value);
                await using var r = await cmd.ExecuteReaderAsync();
                // NULL columns become empty strings or zero in SQL. Analitika joins the type and
                // the number: type K with 12 gives K12, and an empty type with NULL gives 0.
                while (await r.ReadAsync())
                    lista.Add(new FinansijskiPregledRed
                    {
                        Knjiga = "GK",
                        Konto = r.GetString(0).Trim(),
                        Analitika = $"{r.GetString(1).Trim()}{Convert.ToInt32(r.GetValue(2))}",
                        Opis = r.GetString(3).Trim(),
                        Duguje = Convert.ToDecimal(r.GetValue(4)),
                        Potrazuje = Convert.ToDecimal(r.GetValue(5))
                    });
            }
            if (brnalKuf is not null)
            {
                string tipKomit = nazivKuf == "KUF" ? "U" : "I";
                // Without an invoice number, the document's keys build one. For example, M, 3, 101
                // and 45 give M3/101-45.
                string brFak = string.IsNullOrWhiteSpace(d.BrFak) ? $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}" : d.BrFak.Trim();
                await using var cmdF = new SqlCommand(@"SELECT TOP 1 RTRIM(ISNULL(TIPFAK,'')),ISNULL(OSNOVICA,0),ISNULL(PDV,0),ISNULL(IZNOSSAPDV,0),ISNULL(PDVZAODBITI,0),ISNULL(PDVNEODBITI,0)
FROM dbo.KufKifKartica WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d AND TIPKOM=@tk AND SIFKOM=@sk AND BRFAK=@bf ORDER BY RBR DESC", conn, tx);
                cmdF.Parameters.AddWithValue("@t", tipKomit); cmdF.Parameters.AddWithValue("@o", d.TipObj);
                // The value returned by the KUF/KIF writer is matched against the DIO column.
                cmdF.Parameters.AddWithValue("@s", d.SifObj); cmdF.Parameters.AddWithValue("@d", brnalKuf.Value);
                cmdF.Parameters.AddWithValue("@tk", d.TipKom); cmdF.Parameters.AddWithValue("@sk", d.KomitId); cmdF.Parameters.AddWithValue("@bf", brFak);
                await using var rF = await cmdF.ExecuteReaderAsync();
                // TOP 1 with RBR DESC takes the most recent matching row. If nothing matches, no
                // KUF/KIF row is added.
                if (await rF.ReadAsync())
                    lista.Add(new FinansijskiPregledRed
                    {
                        Knjiga = nazivKuf,
                        Opis = $"{nazivKuf} / tip fakture {rF.GetString(0).Trim()}",
                        Osnovica = Convert.ToDecimal(rF.GetValue(1)),
                        Pdv = Convert.ToDecimal(rF.GetValue(2)),
                        IznosSaPdv = Convert.ToDecimal(rF.GetValue(3)),
                        Napomena = $"PDV za odbiti/rabat: {Convert.ToDecimal(rF.GetValue(4)):N2}; PDV neodbitni: {Convert.ToDecimal(rF.GetValue(5)):N2}"
                    });
            }

            // The rollback comes after both reads, because the rows being reported exist only
            // inside this transaction.
            await tx.RollbackAsync();
            return lista;
        }
        catch { try { await tx.RollbackAsync(); } catch { } throw; }
    }
}
