/*
 * Posts a goods document to the financial books (GK journal and KUF/KIF entries) inside one
 * serializable SQL transaction, driven by the document's posting rule and its stored financial
 * status. KnjiziAsync hands off to KnjiziDokumentIParAsync, which opens the connection and
 * transaction and checks whether the document belongs to a linked transfer pair. If it does, both
 * halves are posted and must finish with the same GK status; otherwise only the one document is
 * posted. KnjiziJedanAsync runs the guard checks, resolves the rule, skips parts the status table
 * already records, and dispatches by document type to the posting helpers before saving status and
 * an audit row. Failures roll back and come back as a result carrying the error instead of an
 * exception.
 */
using System;
using System.Threading.Tasks;
using FinansWpf.Data;
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using System.Data;

namespace FinansWpf.Services;

/// <summary>
/// Automatsko finansijsko knjiženje robnih dokumenata (GK, KUF, KIF) po pravilima dokumenta.
/// </summary>
public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Only the connection string is kept, and each posting call opens its own connection with it.
    /// </summary>
    private readonly string _cs;

    public AutomatskoKnjizenjeService(string connectionString) => _cs = connectionString;

    /// <summary>
    /// Otvara SQL transakciju, provjerava pravila i knjiži dokument.
    /// Povezani par prenosa (izlaz i prijem) knjiži se u istoj transakciji.
    /// </summary>
    public async Task<AutomatskoKnjizenjeRezultat> KnjiziAsync(
        RobniDokument d,
        FinansijskiStatusDokumenta? obrnutiStatus = null)
    {
        // Errors are caught and returned inside prvi, so no try block is needed here.
        var (prvi, drugi) = await KnjiziDokumentIParAsync(d, obrnutiStatus);
        // drugi is set only when a linked pair was posted and committed together.
        if (drugi != null)
        {
            // Objediniti poruke, kako korisnik ne bi mislio da je par ostao nepotpun.
            prvi.Poruka = $"{prvi.Poruka} Povezani dokument: {drugi.Poruka}";
        }
        return prvi;
    }

    /// <summary>
    /// Returns the document's own result with null as the second item, or for a transfer pair the
    /// two halves' results, with the half returned first chosen by document type.
    /// </summary>
    internal async Task<(AutomatskoKnjizenjeRezultat Prvi, AutomatskoKnjizenjeRezultat? Drugi)> KnjiziDokumentIParAsync(
        RobniDokument d,
        FinansijskiStatusDokumenta? obrnutiStatus = null)
    {
        var rez = new AutomatskoKnjizenjeRezultat();
        try
        {
            // Schema setup runs before the connection opens and outside the transaction; a failure
            // here lands in the outer catch like any other error.
            await new DokumentAuditRepository(_cs).OsigurajShemuAsync();
            await new AutomatikaRepository(_cs).EnsureSchemaAsync();
            await using var cn = new SqlConnection(_cs);
            await cn.OpenAsync();
            // Serializable isolation keeps the status read and the status write of a posting in
            // one isolated unit, so the same document can't be posted twice at once.
            await using var tr = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);

            try
            {
                var linked = await NadjiParPrenosaAsync(cn, tr, d);
                if (linked == null)
                {
                    // The status override reaches only this single-document path; both halves of a
                    // pair are posted with null.
                    await KnjiziJedanAsync(cn, tr, d, rez, obrnutiStatus);
                    await tr.CommitAsync();
                    return (rez, null);
                }

                var (izlaz, prijem) = linked.Value;
                // The pair is validated before either half is written.
                await ProvjeriFinansijskiParAsync(cn, tr, izlaz, prijem);
                var rezIzlaz = new AutomatskoKnjizenjeRezultat();
                var rezPrijem = new AutomatskoKnjizenjeRezultat();

                await KnjiziJedanAsync(cn, tr, izlaz, rezIzlaz, null);
                await KnjiziJedanAsync(cn, tr, prijem, rezPrijem, null);

                var statusIzlaz = await DajStatusAsync(cn, tr, izlaz);
                var statusPrijem = await DajStatusAsync(cn, tr, prijem);
                // Example: if the outgoing half's rule turns GK on and the receipt's rule leaves
                // it off, only one half gets a journal entry; throwing here rolls back both
                // halves.
                if (statusIzlaz.GkKnjizeno != statusPrijem.GkKnjizeno)
                {
                    throw new InvalidOperationException("Za GK knjiženje prenosa moraju biti uključeni i izlaz i prijem.");
                }

                await tr.CommitAsync();
                // When RequiresSeparateReceiptJournal is true for the caller's type, the outgoing
                // half comes first; otherwise the receipt does. KnjiziAsync then adds the second
                // result's message after the first.
                return RobniDocumentRules.RequiresSeparateReceiptJournal(d.TipDok)
                    ? (rezIzlaz, rezPrijem)
                    : (rezPrijem, rezIzlaz);
            }
            catch
            {
                // After a commit or an earlier rollback the transaction has no connection, so a
                // second rollback is skipped.
                if (tr.Connection != null) await tr.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            // rez may already be partly filled by KnjiziJedanAsync. It is marked attempted even
            // when the failure came before any rule check.
            rez.Pokusano = true;
            rez.Greska = ex.Message;
            rez.Poruka = $"Finansijsko knjiženje nije uspjelo: {ex.Message}";
            // Logging the error is best effort; if it fails, the original message is still
            // returned.
            try { await UpisiGreskuAsync(d, ex.Message); } catch { }
            return (rez, null);
        }
    }

    // ========================================================================
    // JEZGRO — ulaz u transakciju s već određenim parametrima
    // ========================================================================

    private static async Task<AutomatskoKnjizenjeRezultat> KnjiziJedanAsync(
        SqlConnection cn, SqlTransaction tr, RobniDokument d,
        AutomatskoKnjizenjeRezultat rez,
        FinansijskiStatusDokumenta? obrnutiStatus)
    {
        // Robno knjižen proizvodni RN ne smije se finansijski knjižiti kao trgovačka otprema.
        if (RobniDocumentRules.RequiresProductionLinkCheck(d.TipObj, d.TipDok))
        {
            // This check runs before any rule lookup, so a blocked document fails even when
            // automation is off for it.
            await FinansRepository.EnsureNotProductionLinkedAsync(cn, tr, d);
        }

        // Provjera smije li se fiskalni dokument knjižiti.
        await talriNix.Shared.Fiscal.FiscalCorrection.AssertCanPostAsync(
            cn, tr,
            talriNix.Shared.Fiscal.FiscalCorrection.DocumentKey(
                "ROB", d.TipObj, d.SifObj, d.TipDok, d.BrDok));

        // A non-null vehicle changes later steps: it skips the MP and PERIODICNO exits, counts as
        // a supported type, and sends posting to KnjiziVoziloAsync.
        d.PolovnoVozilo = await PolovnaVozilaRepository.LoadAsync(cn, tr, d);

        // A null config means no rule exists for this document.
        var cfg = await DajKonfigAsync(cn, tr, d);
        // The override makes the rule active and immediate and sets each part exactly as the given
        // status says. Example: GkKnjizeno true, KufKifKnjizeno true and type "KIF" give Gk and
        // Kif on and Kuf off.
        if (obrnutiStatus != null)
        {
            cfg ??= new Konfig();
            cfg.Aktivan = true;
            cfg.Nacin = "ODMAH";
            cfg.Gk = obrnutiStatus.GkKnjizeno;
            cfg.Kif = obrnutiStatus.KufKifKnjizeno && obrnutiStatus.KufKifTip == "KIF";
            cfg.Kuf = obrnutiStatus.KufKifKnjizeno && obrnutiStatus.KufKifTip == "KUF";
        }
        // These exits leave Pokusano false, which marks the document as not attempted.
        if (cfg == null || !cfg.Aktivan || (!cfg.Gk && !cfg.Kuf && !cfg.Kif))
        {
            rez.Poruka = "Za ovaj dokument finansijska automatika nije uključena.";
            return rez;                 // "nije ni pokušano"
        }
        if (string.Equals(cfg.Nacin, "NE_KNJIZI", StringComparison.OrdinalIgnoreCase))
        {
            rez.Poruka = "Pravilo dokumenta je podešeno na NE_KNJIZI.";
            return rez;
        }

        // An MP invoice (type 101) without a used vehicle is booked financially by the MP day
        // close, not here.
        var mpRacunUPripremi =
            string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase) &&
            d.TipDok == 101 && d.PolovnoVozilo == null;
        if (mpRacunUPripremi ||
            (d.PolovnoVozilo == null && string.Equals(cfg.Nacin, "PERIODICNO", StringComparison.OrdinalIgnoreCase)))
        {
            rez.Poruka = mpRacunUPripremi
                ? "MP račun je robno knjižen; finansijsko knjiženje ide kroz Zaključi MP dan."
                : "Dokument je podešen za PERIODIČNO finansijsko knjiženje — direktni GK/KUF/KIF nije pokrenut.";
            return rez;
        }

        // Tipovi dokumenata koje ovaj servis podržava.
        var podrzano = d.TipDok is 1 or 2 or 3 or 4 or 5 or 6 or 30 or 31
            or 51 or 52 or 53 or 54 or 55 or 56 or 110 or 111
            || (d.TipObj == "V" && d.TipDok == 101)
            || d.PolovnoVozilo != null;
        // An unsupported type returns before Pokusano is set.
        if (!podrzano)
        {
            rez.Poruka = "Finansijska pravila za ovaj tip dokumenta još nisu aktivirana.";
            return rez;
        }
        // From here on the result counts as attempted, even if nothing ends up written.
        rez.Pokusano = true;

        // Both the lock and the status read use the current transaction.
        await ZakljucajStatusAsync(cn, tr, d);
        var postojeci = await DajStatusAsync(cn, tr, d);

        // Za vozilo firme koja nije PDV obveznik ne knjiže se KUF ni KIF.
        var vozilo = d.PolovnoVozilo;
        // This is applied after the override, so even a status with KUF/KIF booked can't turn them
        // back on for such a vehicle.
        if (vozilo != null && !vozilo.FirmaPdvObveznik)
        {
            cfg.Kuf = false;
            cfg.Kif = false;
        }

        // A part the rule doesn't ask for counts as done. Example: Gk on, Kuf and Kif off, and GK
        // already booked give true and true, so the document is finished.
        var potrebniGk = cfg.Gk ? postojeci.GkKnjizeno : true;
        var potrebniPdv = (cfg.Kuf || cfg.Kif) ? postojeci.KufKifKnjizeno : true;
        if (potrebniGk && potrebniPdv)
        {
            // Only a stale error on the status row is cleared here; nothing new is posted.
            await using (var clr = new SqlCommand(@"
UPDATE dbo.DokumentFinansijskiStatus SET LASTERROR=NULL,UPDATED=SYSDATETIME()
WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b AND LASTERROR IS NOT NULL", cn, tr))
            {
                PDoc(clr, d);
                await clr.ExecuteNonQueryAsync();
            }
            rez.Uspjesno = true; rez.GkKnjizeno = postojeci.GkKnjizeno; rez.BrNalog = postojeci.BrNalog;
            rez.KufKifKnjizeno = postojeci.KufKifKnjizeno; rez.KufKifTip = postojeci.KufKifTip;
            // This cast is unchecked, while the one below is checked and throws on overflow.
            rez.KufKifDio = postojeci.KufKifId.HasValue ? (int)postojeci.KufKifId.Value : null;
            rez.Poruka = "Finansijsko knjiženje je već provedeno — nema dupliranja.";
            return rez;
        }

        // Već provedeni dijelovi se ne ponavljaju; knjiži se samo ono što nedostaje.
        int? dio = postojeci.KufKifKnjizeno && postojeci.KufKifId.HasValue
            ? checked((int)postojeci.KufKifId.Value)
            : null;
        // Earlier results are carried over, and each part already booked is switched off. Example:
        // with GK done and KUF pending, cfg.Gk turns false, brNal keeps the old journal number,
        // and only KUF is written.
        var kkTip = postojeci.KufKifKnjizeno ? postojeci.KufKifTip : "";
        var brNal = postojeci.GkKnjizeno ? postojeci.BrNalog : null;
        cfg.Gk = cfg.Gk && !postojeci.GkKnjizeno;
        cfg.Kuf = cfg.Kuf && !postojeci.KufKifKnjizeno;
        cfg.Kif = cfg.Kif && !postojeci.KufKifKnjizeno;

        // Polovna vozila knjiže se posebnim postupkom.
        if (d.PolovnoVozilo != null)
        {
            // The vehicle results replace earlier values only when they are non-null or, for the
            // type, non-empty.
            var (dioVozilo, kkTipVozilo, brNalVozilo) = await KnjiziVoziloAsync(cn, tr, d, cfg, null);
            dio = dioVozilo ?? dio;
            if (!string.IsNullOrEmpty(kkTipVozilo)) kkTip = kkTipVozilo!;
            brNal = brNalVozilo ?? brNal;
        }
        else
        {
            switch (d.TipDok)
            {
                case 1:                  // prijemnica/faktura dobavljača
                    var uv = await DajUlazSumAsync(cn, tr, d);
                    // For a reversal the VAT rate is made negative, so the KUF and GK entries come
                    // out negated.
                    if (JeStorno(d)) uv.PdvProc = -Math.Abs(uv.PdvProc);
                    if (cfg.Kuf) { kkTip = "KUF"; dio = await UpisiKufUvozIliRedovniAsync(cn, tr, d, uv); }
                    if (cfg.Gk) brNal = await UpisiGkUlazAsync(cn, tr, d, uv);
                    break;
                case 5:                  // ulaz u proizvodnju
                case 56:                 // povrat iz proizvodnje
                    var up = await DajUlazSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkProizvodnjaAsync(cn, tr, d, up, d.TipDok == 56);
                    break;
                case 2:                  // prenos — ulaz
                case 6:
                    var pr = await DajPrenosSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkPrenosUlazAsync(cn, tr, d, pr);
                    break;
                case 51: case 54: case 55:   // prenos — izlaz
                    var izS = await DajPrenosSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkPrenosIzlazAsync(cn, tr, d, izS);
                    break;
                case 30:
                case 31:
                    var nv = await DajNivelacijuAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkNivelacijaAsync(cn, tr, d, nv);
                    break;
                case 110:
                case 111:
                    var nf = await DajIzlazSumAsync(cn, tr, d);
                    if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, nf); }
                    if (cfg.Gk) brNal = await UpisiGkInterniAsync(cn, tr, d, nf);
                    break;
                case 3:                  // povrat kupca
                    var pk = await DajIzlazSumAsync(cn, tr, d);
                    // Storno mora stornirati originalnu iznos/PDV strukturu.
                    Negiraj(pk);
                    if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, pk); }
                    if (cfg.Gk) brNal = await UpisiGkPovratKupcaAsync(cn, tr, d, pk);
                    break;
                case 4: case 52:         // visak/otpis
                    var vo = await DajPrenosSumAsync(cn, tr, d);
                    if (cfg.Gk) brNal = await UpisiGkVisakOtpisAsync(cn, tr, d, vo, d.TipDok == 52);
                    break;
                case 53:                 // povrat dobavljaču → KUF
                    var pd = await DajUlazSumAsync(cn, tr, d);
                    // As with customer returns, both KUF and GK are written with the negated
                    // totals.
                    Negiraj(pd);
                    if (cfg.Kuf) { kkTip = "KUF"; dio = await UpisiKufAsync(cn, tr, d, pd); }
                    if (cfg.Gk) brNal = await UpisiGkPovratDobavljacuAsync(cn, tr, d, pd);
                    break;

                // ------------------- DIREKTNA PRODAJA --------------------------
                case 101:                // VP račun, MP račun... → KIF + GK
                    // The wholesale variant writes KIF and the VP journal from the outgoing
                    // totals.
                    if (d.TipObj == "V")
                    {
                        var izV = await DajIzlazSumAsync(cn, tr, d);
                        if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, izV); }
                        if (cfg.Gk) brNal = await UpisiGkIzlazVpAsync(cn, tr, d, izV);
                    }
                    else if (d.TipObj == "M" && d.KomitId > 0) // MP dokument sa komitentom
                    {
                        var izK = await DajIzlazSumAsync(cn, tr, d);
                        if (cfg.Kif) { kkTip = "KIF"; dio = await UpisiKifAsync(cn, tr, d, izK); }
                        if (cfg.Gk) brNal = await UpisiGkIzlazMpAsync(cn, tr, d, izK);
                    }
                    break;

                default:
                    // nema pravila za ovaj tip dok.
                    break;
            }
        }

        // Povezani dokumenti knjiže se zajedno s osnovnim GK nalogom (ne za vozila).
        if (cfg.Gk && d.PolovnoVozilo == null)
            await BookLinkedLevelsAsync(cn, tr, d);

        // The status is saved with the merged old and new values, even when this run wrote no new
        // part.
        await SnimiStatusAsync(cn, tr, d, dio, kkTip, brNal);
        // The audit row is written when any journal or KUF/KIF part exists, including one carried
        // over from an earlier run.
        if (dio.HasValue || brNal.HasValue)
            await DokumentAuditRepository.UpisiUTransakcijiAsync(cn, tr, d,
                Guid.NewGuid(), "KNJIŽI FIN", "USPJEH",
                $"GK nalog {brNal}; {kkTip} dio {dio}");

        // The flags describe the combined state after this run, not only what this run wrote.
        rez.Uspjesno = true;
        rez.KufKifKnjizeno = dio.HasValue;
        rez.KufKifTip = kkTip;
        rez.KufKifDio = dio;
        rez.GkKnjizeno = brNal.HasValue;
        rez.BrNalog = brNal;
        rez.Poruka = SastaviPoruku(rez);
        return rez;
    }
}
