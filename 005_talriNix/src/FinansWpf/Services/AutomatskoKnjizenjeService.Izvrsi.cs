/*
 * Runs automatic financial posting for one goods document. After a schema step and a
 * vehicle-document guard, it opens a serializable transaction and reads the document's posting
 * rule. It returns early when automation is off, when the rule is NE_KNJIZI, when the rule is
 * PERIODICNO outside the periodicnoIzMp case, or when the document type is not handled. Otherwise
 * it locks and reads the posting status, keeps what is already posted, and picks per TipDok which
 * sum loader and which KUF, KIF and GK writers run on the shared connection and transaction.
 * Status is saved once just before commit, so a failure rolls back every entry together and is
 * reported in the result instead of thrown.
 */
using System;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;

#nullable enable
namespace FinansWpf.Services
{
    public sealed partial class AutomatskoKnjizenjeService
    {
        /// <summary>
        /// Only the TipDok 7 or 56 rejection sits outside the outer try and reaches the caller as
        /// an exception. Every later failure comes back as a result with Greska filled, so callers
        /// must check Greska and Uspjesno rather than rely on exceptions.
        /// </summary>
        public async Task<AutomatskoKnjizenjeRezultat> IzvrsiAsync(AutomatikaDokument d)
        {
            var @out = new AutomatskoKnjizenjeRezultat();
            if (d.TipDok == 7 || d.TipDok == 56)
                throw new InvalidOperationException("Povezani povrat/prenos knjiži se kroz eSRobno ili izvorni materijalni modul.");

            try
            {
                await new AutomatikaRepository(_cs).EnsureSchemaAsync();
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                // The OBJECT_ID guard yields 0 when the vehicle table does not exist, so such
                // databases pass. A match throws into the outer catch, giving an error result and
                // a logged error instead of postings.
                await using (var gcmd = new SqlCommand("IF OBJECT_ID('dbo.FinansVoziloDokument','U') IS NOT NULL SELECT COUNT(*) FROM dbo.FinansVoziloDokument WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b ELSE SELECT 0", cn))
                {
                    gcmd.Parameters.AddWithValue("@o", d.TipObj); gcmd.Parameters.AddWithValue("@s", d.SifObj);
                    gcmd.Parameters.AddWithValue("@t", d.TipDok); gcmd.Parameters.AddWithValue("@b", d.BrDok);
                    if (Convert.ToInt32(await gcmd.ExecuteScalarAsync()) > 0)
                        throw new InvalidOperationException("Finansijsko knjiženje vozila radi kroz modul Polovna vozila u eSRobno, koji obračunava poseban PDV postupak.");
                }
                // Serializable isolation keeps the rows read by the rule, status and sum queries
                // from changing under this transaction until it commits or rolls back.
                await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
                try
                {
                    var konf = await DajKonfigAsync(cn, tx, d);
                    // Automation counts as off when no rule is found, the rule is inactive, or
                    // none of GK, KUF and KIF is enabled. The transaction is still committed so it
                    // ends cleanly, and Pokusano stays unset.
                    if (konf == null || !konf.Aktivan || (!konf.Gk && !konf.Kuf && !konf.Kif))
                    {
                        @out.Poruka = "Za ovaj dokument finansijska automatika nije uključena.";
                        await tx.CommitAsync();
                        return @out;
                    }
                    if (string.Equals(konf.Nacin, "NE_KNJIZI", StringComparison.OrdinalIgnoreCase))
                    {
                        @out.Poruka = "Pravilo dokumenta je podešeno na NE_KNJIZI.";
                        await tx.CommitAsync();
                        return @out;
                    }
                    // True only for TipObj M in any letter case with TipDok 101 and a positive
                    // KomitId. Such documents stay on the direct path even when the rule says
                    // PERIODICNO.
                    bool periodicnoIzMp = string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase)
                        && d.TipDok == 101 && d.KomitId > 0;
                    if (string.Equals(konf.Nacin, "PERIODICNO", StringComparison.OrdinalIgnoreCase) && !periodicnoIzMp)
                    {
                        @out.Poruka = "Dokument je podešen za PERIODIČNO finansijsko knjiženje — direktni GK/KUF/KIF nije pokrenut.";
                        await tx.CommitAsync();
                        return @out;
                    }
                    // Besides this list, the filter below also admits TipObj V with TipDok 101 and
                    // the periodicnoIzMp case. Anything else returns with a message and no status
                    // change.
                    bool poznatTip = d.TipDok is 1 or 2 or 3 or 4 or 5 or 6 or 30 or 31 or 51 or 52 or 53 or 54 or 55 or 56 or 110 or 111;
                    if (!poznatTip && !(d.TipObj == "V" && d.TipDok == 101) && !periodicnoIzMp)
                    {
                        @out.Poruka = "Finansijska pravila za ovaj tip dokumenta još nisu aktivirana.";
                        await tx.CommitAsync();
                        return @out;
                    }

                    // Pokusano marks that the posting path was entered. It stays true if a later
                    // step fails and the outer catch builds the error result.
                    @out.Pokusano = true;
                    // Locking comes before the status read, so the writes below are decided on the
                    // status seen inside this transaction.
                    await ZakljucajStatusAsync(cn, tx, d);
                    var st = await DajStatusAsync(cn, tx, d);
                    // Returns early only when every enabled part is already posted. Example: with
                    // Gk and Kuf enabled, GkKnjizeno true and KufKifKnjizeno false, the condition
                    // is false, so the switch runs, skips GK and writes KUF.
                    if ((!konf.Gk || st.GkKnjizeno) && (!(konf.Kuf || konf.Kif) || st.KufKifKnjizeno))
                    {
                        @out.Uspjesno = true; @out.GkKnjizeno = st.GkKnjizeno; @out.BrNalog = st.BrNalog;
                        @out.KufKifKnjizeno = st.KufKifKnjizeno; @out.KufKifTip = st.KufKifTip; @out.KufKifDio = (int?)st.KufKifId;
                        @out.Poruka = "Finansijsko knjiženje je već provedeno — nema dupliranja.";
                        await tx.CommitAsync();
                        return @out;
                    }

                    // gkBr starts at the stored order number when GK was posted earlier, so the
                    // saved status and the result keep that number when no new GK order is
                    // written.
                    int? kufDio = null; string kufTip = ""; int? gkBr = st.GkKnjizeno ? (int?)st.BrNalog : null;
                    switch (d.TipDok)
                    {
                        case 1:
                        {
                            var s = await DajUlazSumAsync(cn, tx, d);
                            // For a storno the VAT rate is forced negative whatever its stored
                            // sign, so 17 and -17 both become -17 before KUF and GK use it.
                            if (JeStorno(d)) s.PdvProc = -Math.Abs(s.PdvProc);
                            if (konf.Kuf) { kufTip = "KUF"; kufDio = await UpisiKufAsync(cn, tx, d, s); }
                            // Within a case, KUF or KIF is written before GK from the same sums
                            // object, so both entries come from identical totals.
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkUlazAsync(cn, tx, d, s);
                            break;
                        }
                        case 5: case 56:
                        {
                            var s = await DajUlazSumAsync(cn, tx, d);
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkProizvodnjaAsync(cn, tx, d, s, d.TipDok == 56);
                            break;
                        }
                        case 2: case 6:
                        {
                            var s = await DajPrenosSumAsync(cn, tx, d);
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkPrenosUlazAsync(cn, tx, d, s);
                            break;
                        }
                        case 51: case 54: case 55:
                        {
                            var s = await DajPrenosSumAsync(cn, tx, d);
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkPrenosIzlazAsync(cn, tx, d, s);
                            break;
                        }
                        case 30: case 31:
                        {
                            var s = await DajNivelacijuAsync(cn, tx, d);
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkNivelacijaAsync(cn, tx, d, s);
                            break;
                        }
                        case 110: case 111:
                        {
                            var s = await DajIzlazSumAsync(cn, tx, d);
                            if (konf.Kif) { kufTip = "KIF"; kufDio = await UpisiKifAsync(cn, tx, d, s); }
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkInterniAsync(cn, tx, d, s);
                            break;
                        }
                        case 3:
                        {
                            var s = await DajIzlazSumAsync(cn, tx, d);
                            // Negiraj is applied once, before both the KIF and the GK writer, so
                            // the customer return uses the same adjusted sums in both.
                            Negiraj(s);
                            if (konf.Kif) { kufTip = "KIF"; kufDio = await UpisiKifAsync(cn, tx, d, s); }
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkPovratKupcaAsync(cn, tx, d, s);
                            break;
                        }
                        case 4: case 52:
                        {
                            var s = await DajPrenosSumAsync(cn, tx, d);
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkVisakOtpisAsync(cn, tx, d, s, d.TipDok == 52);
                            break;
                        }
                        case 53:
                        {
                            var s = await DajUlazSumAsync(cn, tx, d);
                            // For the return to the supplier the sums likewise go through Negiraj
                            // before both the KUF and the GK writer.
                            Negiraj(s);
                            if (konf.Kuf) { kufTip = "KUF"; kufDio = await UpisiKufAsync(cn, tx, d, s); }
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkPovratDobavljacuAsync(cn, tx, d, s);
                            break;
                        }
                        // TipDok 101 is split by TipObj. V posts through UpisiGkIzlazVpAsync, and
                        // M with a positive KomitId through UpisiGkIzlazMpAsync; both write KIF
                        // first when enabled.
                        case 101 when d.TipObj == "V":
                        {
                            var s = await DajIzlazSumAsync(cn, tx, d);
                            if (konf.Kif) { kufTip = "KIF"; kufDio = await UpisiKifAsync(cn, tx, d, s); }
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkIzlazVpAsync(cn, tx, d, s);
                            break;
                        }
                        case 101 when d.TipObj == "M" && d.KomitId > 0:
                        {
                            var s = await DajIzlazSumAsync(cn, tx, d);
                            if (konf.Kif) { kufTip = "KIF"; kufDio = await UpisiKifAsync(cn, tx, d, s); }
                            if (konf.Gk && !st.GkKnjizeno) gkBr = await UpisiGkIzlazMpAsync(cn, tx, d, s);
                            break;
                        }
                    }
                    // Status is written only after every writer has succeeded. kufDio and kufTip
                    // stay null and empty when no KUF or KIF was written, and gkBr holds either
                    // the new or the earlier order number.
                    await SnimiStatusAsync(cn, tx, d, kufDio, kufTip, gkBr);
                    await tx.CommitAsync();
                    @out.Uspjesno = true;
                    // These flags describe this run only: KufKifKnjizeno is true when a KUF or KIF
                    // id came back now. The early return copies the stored flags instead.
                    @out.KufKifKnjizeno = kufDio.HasValue;
                    @out.KufKifTip = kufTip;
                    @out.KufKifDio = kufDio;
                    @out.GkKnjizeno = gkBr.HasValue;
                    @out.BrNalog = gkBr;
                    // SastaviPoruku reads the filled result, so every field above must be set
                    // before it runs.
                    @out.Poruka = SastaviPoruku(@out);
                    return @out;
                }
                catch (Exception ex)
                {
                    // Greška unutar ove transakcije (upis GK naloga, KUF/KIF) vraća i status
                    // zaključavanja — status se snima samo na kraju, pa bi u suprotnom dokument
                    // ostao zaključan za GK/KUF/KIF ali nekompletiran.
                    await tx.RollbackAsync();
                    // Rethrowing after the rollback hands the exception to the outer catch, which
                    // turns it into the error result with the GK and KUF/KIF entries undone.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Roba je već uredno snimljena. Ovdje samo bilježimo status finansijske automatike.
                @out.Greska = ex.Message; @out.Poruka = "Robni dokument je knjižen, ali finansijsko knjiženje nije uspjelo: " + ex.Message;
                // UpisiGreskuAsync is called without the connection or transaction used above. Any
                // failure while logging is swallowed, so the caller still gets the result with the
                // original message.
                try { await UpisiGreskuAsync(d, ex.Message); } catch { }
                return @out;
            }
        }
    }
}
