/*
 * Builds a preview of a goods document's financial postings and reverses those postings.
 * PregledAsync posts the document inside a serializable transaction, reads back the general-ledger
 * lines and KUF/KIF rows it just wrote, and then rolls everything back. The public
 * RasknjiziFinansijeAsync checks rights and the period lock and opens the transaction. The
 * overload that takes a connection does the per-document work: it reverses linked levels first,
 * locks and reads the status row, and deletes the ledger and tax rows. SastaviPoruku,
 * DajKonfigAsync, ZakljucajStatusAsync and DajStatusAsync are shared helpers that read
 * configuration and the per-document status row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Security;

namespace FinansWpf.Services;

/// <summary>
/// Automatsko finansijsko knjiženje robnih dokumenata: KUF/KIF + GK.
/// </summary>
public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Returns the rows a real posting would produce, without keeping any of them. The same posting
    /// methods run as in a real posting, so the preview matches their output. An empty list means
    /// the document is not configured, not active, set to NE_KNJIZI or PERIODICNO, or not a type
    /// that has automation.
    /// </summary>
    public async Task<System.Collections.Generic.List<FinansijskiPregledRed>> PregledAsync(RobniDokument d)
    {
        // The schema check runs on its own connection before the preview transaction is opened.
        await new AutomatikaRepository(_cs).EnsureSchemaAsync();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var tr = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // The used-vehicle record is loaded first because it changes several of the skip rules
            // below and the posting branch.
            d.PolovnoVozilo = await PolovnaVozilaRepository.LoadAsync(cn, tr, d);
            var cfg = await DajKonfigAsync(cn, tr, d);
            // A missing configuration row, an inactive one, or one with GK, KUF and KIF all off
            // gives an empty preview.
            if (cfg == null || !cfg.Aktivan || (!cfg.Gk && !cfg.Kuf && !cfg.Kif))
            { await tr.RollbackAsync(); return new(); }
            // A type 101 document on object type M with no used vehicle is flagged as otpis and
            // skipped entirely.
            bool otpis = string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase) && d.TipDok == 101 && d.PolovnoVozilo == null;
            // Without a used vehicle, PERIODICNO also skips. With a vehicle, PERIODICNO still goes
            // on to KnjiziVoziloAsync.
            if (string.Equals(cfg.Nacin, "NE_KNJIZI", StringComparison.OrdinalIgnoreCase)
                || otpis
                || (d.PolovnoVozilo == null && string.Equals(cfg.Nacin, "PERIODICNO", StringComparison.OrdinalIgnoreCase)))
            { await tr.RollbackAsync(); return new(); }
            // Only these document types, V/101, or any document carrying a used vehicle reach the
            // posting switch.
            bool hasAutomatika = d.TipDok is 1 or 2 or 3 or 4 or 5 or 6 or 30 or 31 or 51 or 52 or 53 or 54 or 55 or 56 or 110 or 111
                || (d.TipObj == "V" && d.TipDok == 101)
                || d.PolovnoVozilo != null;
            if (!hasAutomatika)
            { await tr.RollbackAsync(); return new(); }
            int? dio = null; string kkTip = ""; int? brNal = null;
            // The marker is unique per call, so the KUF/KIF query below selects only rows written
            // by this preview and not rows from real postings of the same document.
            string taxOwner = "PREVIEW:" + Guid.NewGuid().ToString("N");
            if (d.PolovnoVozilo != null)
            {
                (dio, kkTip, brNal) = await KnjiziVoziloAsync(cn, tr, d, cfg, taxOwner);
            }
            else switch (d.TipDok)
            {
                case 1: // prijem robe
                    // For a storno, the VAT percent is forced negative: 17 becomes -17, and an
                    // already negative -17 stays -17.
                    var u = await DajUlazSumAsync(cn, tr, d); if (JeStorno(d)) u.PdvProc = -Math.Abs(u.PdvProc);
                    // kkTip records which tax book was written, so the read-back below knows which
                    // TIP code and label to use.
                    if (cfg.Kuf) { kkTip = "KUF"; dio = await UpisiKufUvozIliRedovniAsync(cn, tr, d, u, taxOwner); }
                    if (cfg.Gk) brNal = await UpisiGkUlazAsync(cn, tr, d, u);
                    break;
                case 5: case 56: // proizvodnja — samo GK, bez KUF
                    var prod = await DajUlazSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkProizvodnjaAsync(cn, tr, d, prod, d.TipDok == 56);
                    break;
                case 2: case 6: // međumagacinski PRIJEM — samo GK, bez KUF/KIF
                    var mpu = await DajPrenosSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkPrenosUlazAsync(cn, tr, d, mpu);
                    break;
                case 51: case 54: case 55: // međumagacinski IZLAZ — samo GK, bez KUF/KIF
                    var mpi = await DajPrenosSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkPrenosIzlazAsync(cn, tr, d, mpi);
                    break;
                case 30: case 31: // nivelacija — knjiži GK, KUF/KIF ne dira
                    var nv = await DajNivelacijuAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkNivelacijaAsync(cn, tr, d, nv);
                    break;
                case 110: case 111: // interni izlaz
                    var ii = await DajIzlazSumAsync(cn, tr, d);
                    if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, ii, taxOwner); }
                    if (cfg.Gk) brNal = await UpisiGkInterniAsync(cn, tr, d, ii);
                    break;
                case 3: // povrat kupca (ulaz u magacin)
                    // A customer return passes its output totals through Negiraj, and both the KIF
                    // and GK postings use the result.
                    var stk = await DajIzlazSumAsync(cn, tr, d); Negiraj(stk);
                    if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, stk, taxOwner); }
                    if (cfg.Gk) brNal = await UpisiGkPovratKupcaAsync(cn, tr, d, stk);
                    break;
                case 4: case 52: // višak / otpis — samo GK, bez KUF/KIF
                    var pr = await DajPrenosSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkVisakOtpisAsync(cn, tr, d, pr, d.TipDok == 52);
                    break;
                case 53: // povrat dobavljaču (izlaz iz magacina)
                    // A return to the supplier does the same with the input totals before they go
                    // to KUF and GK.
                    var uld = await DajUlazSumAsync(cn, tr, d); Negiraj(uld);
                    if (cfg.Kuf) { kkTip = "KUF"; dio = await UpisiKufAsync(cn, tr, d, uld, taxOwner); }
                    if (cfg.Gk) brNal = await UpisiGkPovratDobavljacuAsync(cn, tr, d, uld);
                    break;
                default:
                    // Type 101 has no case label of its own, so it is handled here by object type.
                    if (d.TipObj == "V" && d.TipDok == 101)
                    {
                        var iv = await DajIzlazSumAsync(cn, tr, d);
                        if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, iv, taxOwner); }
                        if (cfg.Gk) brNal = await UpisiGkIzlazVpAsync(cn, tr, d, iv);
                    }
                    else if (d.TipObj == "M" && d.TipDok == 101 && d.KomitId > 0)
                    {
                        var im = await DajIzlazSumAsync(cn, tr, d);
                        if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, im, taxOwner); }
                        if (cfg.Gk) brNal = await UpisiGkIzlazMpAsync(cn, tr, d, im);
                    }
                    break;
            }
            // The list is filled with GK lines first, then KUF/KIF lines.
            var lista = new System.Collections.Generic.List<FinansijskiPregledRed>();
            if (brNal.HasValue)
            {
                // Lines are read in rbr order, and ISNULL defaults stop the reader from failing on
                // NULL columns.
                await using var cg = new SqlCommand("SELECT RTRIM(ISNULL(konto,'')),RTRIM(ISNULL(TipAnalitike,'')),ISNULL(analitika,0),ISNULL(opis,''),ISNULL(duguje,0),ISNULL(potrazuje,0)\r\nFROM dbo.GlavnaKnjiga WHERE brnal=@n ORDER BY rbr", cn, tr);
                cg.Parameters.AddWithValue("@n", brNal.Value);
                await using var rg = await cg.ExecuteReaderAsync();
                while (await rg.ReadAsync()) lista.Add(new FinansijskiPregledRed { Knjiga = "GK", Konto = rg.GetString(0).Trim(), Analitika = $"{rg.GetString(1).Trim()}{Convert.ToInt32(rg.GetValue(2))}", Opis = rg.GetString(3).Trim(), Duguje = Convert.ToDecimal(rg.GetValue(4)), Potrazuje = Convert.ToDecimal(rg.GetValue(5)) });
            }
            if (dio.HasValue)
            {
                // KUF rows are stored with TIP "U". Every other book, in practice KIF, uses "I".
                string ip = kkTip == "KUF" ? "U" : "I";
                await using var kc = new SqlCommand("SELECT RTRIM(ISNULL(TIPFAK,'')),ISNULL(OSNOVICA,0),ISNULL(PDV,0),ISNULL(IZNOSSAPDV,0),ISNULL(PDVZAODBITI,0),ISNULL(PDVNEODBITI,0)\r\nFROM dbo.KufKifKartica WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d AND talriNix_RobniDokument=@owner ORDER BY RBR", cn, tr);
                kc.Parameters.AddWithValue("@t", ip); kc.Parameters.AddWithValue("@o", d.TipObj); kc.Parameters.AddWithValue("@s", d.SifObj); kc.Parameters.AddWithValue("@d", dio.Value); kc.Parameters.AddWithValue("@owner", taxOwner);
                await using var rk = await kc.ExecuteReaderAsync();
                while (await rk.ReadAsync()) lista.Add(new FinansijskiPregledRed { Knjiga = kkTip, Opis = kkTip + " / tip fakture " + rk.GetString(0).Trim(), Osnovica = Convert.ToDecimal(rk.GetValue(1)), Pdv = Convert.ToDecimal(rk.GetValue(2)), IznosSaPdv = Convert.ToDecimal(rk.GetValue(3)), Napomena = $"PDV za odbiti/rabat: {Convert.ToDecimal(rk.GetValue(4)):N2}; PDV neodbitni: {Convert.ToDecimal(rk.GetValue(5)):N2}" });
            }
            // The rollback runs on success too, so the postings only existed long enough to be
            // read back.
            await tr.RollbackAsync();
            return lista;
        }
        catch
        {
            // A failing rollback is swallowed, so the caller sees the original exception.
            try { await tr.RollbackAsync(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Requires delete rights on the document and an open period before any transaction is started.
    /// </summary>
    public async Task<string> RasknjiziFinansijeAsync(RobniDokument d)
    {
        await UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj, RightAction.Delete);
        await new PeriodLockRepository(_cs).ProvjeriDozvoluAsync(d.Datum, "rasknjižavanje finansija");
        await new AutomatikaRepository(_cs).EnsureSchemaAsync();
        await new DokumentAuditRepository(_cs).OsigurajShemuAsync();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var tr = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // Parni prenos (izlaz + prijem) rasknjižava se za oba dokumenta u istoj transakciji.
            var par = await NadjiParPrenosaAsync(cn, tr, d);
            string msg;
            // When the document is one half of a paired transfer, the issue and the receipt are
            // both reversed and committed together. If either fails, the rollback undoes both.
            if (par is { } dokumenti)
            {
                string izlaz = await RasknjiziFinansijeAsync(dokumenti.Item1, cn, tr);
                string ulaz = await RasknjiziFinansijeAsync(dokumenti.Item2, cn, tr);
                msg = "Izlaz: " + izlaz + " Prijem: " + ulaz;
            }
            else
                msg = await RasknjiziFinansijeAsync(d, cn, tr);
            // This is the only commit. The per-document overload never commits, so nested
            // reversals of linked levels share this outcome.
            await tr.CommitAsync();
            return msg;
        }
        catch { await tr.RollbackAsync(); throw; }
    }

    /// <summary>Rasknjižava finansije jednog dokumenta unutar postojeće SQL
    /// transakcije.</summary>
    public async Task<string> RasknjiziFinansijeAsync(RobniDokument d, SqlConnection cn, SqlTransaction tr)
    {
        // Stops before any change when the document's key is managed by fiscal correction.
        await talriNix.Shared.Fiscal.FiscalCorrection.AssertNotManagedAsync(cn, tr,
            talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey("ROB", d.TipObj, d.SifObj, d.TipDok, d.BrDok));
        if (RobniDocumentRules.RequiresProductionLinkCheck(d.TipObj, d.TipDok))
            await FinansRepository.EnsureNotProductionLinkedAsync(cn, tr, d);
        d.PolovnoVozilo = await PolovnaVozilaRepository.LoadAsync(cn, tr, d);
        // Linked levels are reversed recursively before this document. Their changes stay in the
        // transaction even if this document turns out to have nothing posted.
        foreach (var dio in await LinkedLevelsAsync(cn, tr, d))
            await RasknjiziFinansijeAsync(dio, cn, tr);
        // Must precede DajStatusAsync: the status row then exists and stays locked until the
        // transaction ends, so a concurrent posting cannot change what is read.
        await ZakljucajStatusAsync(cn, tr, d);
        var st = await DajStatusAsync(cn, tr, d);
        if (!st.GkKnjizeno && !st.KufKifKnjizeno) return "Dokument nema finansijsko knjiženje za rasknjižavanje.";
        // Called after the status is known and before any deletion, so a shared nalog is checked
        // before its lines are removed.
        await ZastitiZajednickiNalogAsync(cn, tr, d, st);

        if (st.GkKnjizeno && st.BrNalog.HasValue)
        {
            // proizvodnja 56 za GP: veza naloga postoji i u RobaDokument i u KPDokument,
            // pa se briše u oba.
            if (d.TipDok == 56 && d.TipKom == "G")
            {
                // Only links that still point at this nalog are cleared. The reference is built as
                // TipObj, SifObj, "/", TipDok, "-", BrDok, for example "M12/56-7", and the
                // warehouse is d.KomitId.
                await using var gpLink = new SqlCommand("UPDATE RobaDokument SET BRNALDOK=NULL WHERE TIPOBJ='G' AND SIFOBJ=@s AND TIPDOK=2 AND BRDOP=@v AND BRNALDOK=@g; UPDATE KPDokument SET BRNALDOK=NULL WHERE TIPMAG='G' AND MAGID=@s AND POZNABR=@v AND BRNALDOK=@g", cn, tr);
                gpLink.Parameters.AddWithValue("@s", d.KomitId); gpLink.Parameters.AddWithValue("@v", $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}"); gpLink.Parameters.AddWithValue("@g", st.BrNalog.Value); await gpLink.ExecuteNonQueryAsync();
            }
            // The ledger lines and the nalog header are deleted by number, and then the document's
            // own link to the nalog is cleared.
            await using (var z = new SqlCommand("DELETE FROM dbo.GlavnaKnjiga WHERE brnal=@n", cn, tr)) { z.Parameters.AddWithValue("@n", st.BrNalog.Value); await z.ExecuteNonQueryAsync(); }
            await using (var z2 = new SqlCommand("DELETE FROM dbo.OpisNaloga WHERE BRNAL=@n", cn, tr)) { z2.Parameters.AddWithValue("@n", st.BrNalog.Value); await z2.ExecuteNonQueryAsync(); }
            await using (var up = new SqlCommand("UPDATE dbo.RobaDokument SET BRNALDOK=NULL WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b", cn, tr))
            { PDoc(up, d); await up.ExecuteNonQueryAsync(); }
        }
        // This can run without GK, for example when only KUF/KIF was posted.
        if (st.KufKifKnjizeno)
        {
            await UkloniKufKifRedoveAsync(cn, tr, d, st);
        }
        // The row always exists here because ZakljucajStatusAsync inserted it if it was missing,
        // so the update cannot miss.
        await using (var clear = new SqlCommand("UPDATE dbo.DokumentFinansijskiStatus SET KUFKIF_KNJIZENO=0,KUFKIF_TIP=NULL,KUFKIF_ID=NULL,GK_KNJIZENO=0,BRNAL=NULL,LASTERROR=NULL,UPDATED=SYSDATETIME() WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b", cn, tr))
        { PDoc(clear, d); await clear.ExecuteNonQueryAsync(); }
        // The audit text uses the status values read before the reset. A missing nalog or dio
        // appears as empty text.
        await Data.DokumentAuditRepository.UpisiUTransakcijiAsync(cn, tr, d, Guid.NewGuid(), "RASKNJIŽI FIN", "USPJEH", $"GK nalog {st.BrNalog}; {st.KufKifTip} dio {st.KufKifId}");
        // Only financial records are touched; stock quantities are left as they were.
        return "Finansijsko knjiženje je rasknjiženo. Robno stanje NIJE mijenjano.";
    }

    // ---- pomoćne metode ----

    private static string SastaviPoruku(AutomatskoKnjizenjeRezultat r)
    {
        var djelovi = new List<string>();
        if (r.KufKifKnjizeno) djelovi.Add($"{r.KufKifTip} ✓ (dio {r.KufKifDio})");
        if (r.GkKnjizeno) djelovi.Add($"GK ✓ (nalog {r.BrNalog})");
        return djelovi.Count > 0 ? string.Join(" | ", djelovi) : "Finansijska automatika nema stavki za ovaj dokument.";
    }

    /// <summary>
    /// Configuration is keyed by object type and document type only, so every object of the same
    /// type shares one row. A missing row returns null.
    /// </summary>
    private static async Task<Konfig?> DajKonfigAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d)
    {
        await using var c = new SqlCommand("SELECT AKTIVAN,KNJIZI_GK,KNJIZI_KUF,KNJIZI_KIF,KNJIZI_TKM,NACIN_KNJIZENJA,VRSTA_KNJIZENJA\r\nFROM dbo.AutomatikaDokumenta WHERE TIPOBJ=@o AND TIPDOK=@t", cn, tr);
        c.Parameters.AddWithValue("@o", d.TipObj); c.Parameters.AddWithValue("@t", d.TipDok);
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // NACIN and VRSTA are trimmed so that comparisons such as "PERIODICNO" still match values
        // with trailing padding.
        return new Konfig { Aktivan = r.GetBoolean(0), Gk = r.GetBoolean(1), Kuf = r.GetBoolean(2), Kif = r.GetBoolean(3), Tkm = r.GetBoolean(4), Nacin = r.GetString(5).Trim(), Vrsta = r.GetString(6).Trim() };
    }

    private static async Task ZakljucajStatusAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d)
    {
        // Red statusa se po potrebi ubacuje pod UPDLOCK+HOLDLOCK, tako da paralelna
        // knjiženja istog dokumenta čekaju jedno drugo.
        await using var ins = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.DokumentFinansijskiStatus WITH (UPDLOCK,HOLDLOCK)\r\n WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b)\r\nINSERT dbo.DokumentFinansijskiStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK) VALUES(@o,@s,@t,@b);", cn, tr);
        PDoc(ins, d); await ins.ExecuteNonQueryAsync();
        // red se zatim čita pod lockom, bilo da je upravo ubačen ili je već postojao.
        await using var lockPost = new SqlCommand("SELECT TIPOBJ FROM dbo.DokumentFinansijskiStatus WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b", cn, tr);
        PDoc(lockPost, d); await lockPost.ExecuteScalarAsync();
    }

    /// <summary>
    /// When no row exists, a new default status object is returned. KUFKIF_ID and BRNAL map NULL to
    /// null.
    /// </summary>
    private static async Task<FinansijskiStatusDokumenta> DajStatusAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d)
    {
        await using var c = new SqlCommand("SELECT KUFKIF_KNJIZENO,ISNULL(KUFKIF_TIP,''),KUFKIF_ID,GK_KNJIZENO,BRNAL\r\nFROM dbo.DokumentFinansijskiStatus WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b", cn, tr);
        PDoc(c, d);
        await using var r = await c.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return new FinansijskiStatusDokumenta();
        return new FinansijskiStatusDokumenta { KufKifKnjizeno = r.GetBoolean(0), KufKifTip = r.GetString(1).Trim(), KufKifId = r.IsDBNull(2) ? null : r.GetInt64(2), GkKnjizeno = r.GetBoolean(3), BrNalog = r.IsDBNull(4) ? null : r.GetInt32(4) };
    }
}
