/*
 * Posts, unposts and reverses goods documents by chaining several steps: an access check, a
 * period-lock check, audit entries, the repository's goods posting, automatic general-ledger
 * posting, optional TKM registration and fiscalization. KnjiziAsync validates through
 * ValidirajZaKnjizenje, posts the goods side and then runs the financial, TKM and fiscal steps,
 * writing a start and a final audit entry under one operation Guid. Transfer types 51, 54, 55 and
 * 56 also yield an automatic receipt in the destination object, which is reloaded and processed on
 * its own when RobniDocumentRules requires a separate receipt journal. RasknjiziAsync reverses
 * financial postings inside the repository's unposting callback, and StornirajAsync creates a
 * reversal document and posts it.
 */
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Services;

public sealed class RobnoKnjizenjeService
{
    /// <summary>
    /// Shared by every method for document reads and writes; either built from the connection
    /// string or supplied by the caller.
    /// </summary>
    private readonly FinansRepository _repo;
    /// <summary>
    /// Every other repository and service is created per call from this string, so the injected
    /// repository and these helpers are expected to refer to the same data.
    /// </summary>
    private readonly string _connectionString;

    public RobnoKnjizenjeService(string connectionString)
    {
        _connectionString = connectionString;
        _repo = new FinansRepository(connectionString);
    }

    public RobnoKnjizenjeService(string connectionString, FinansRepository repository)
    {
        _connectionString = connectionString;
        _repo = repository;
    }

    /// <summary>
    /// Static and side-effect free; it throws on the first rule that fails, in this order: null,
    /// unsaved (BrDok not positive), already posted, no line items, invalid line item, missing
    /// partner, then the type-specific transfer rules.
    /// </summary>
    public static void ValidirajZaKnjizenje(RobniDokument d)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        if (d.BrDok <= 0) throw new InvalidOperationException("Dokument prvo mora biti snimljen.");
        if (d.Knjizeno) throw new InvalidOperationException("Dokument je već knjižen.");
        if (d.Stavke.Count == 0) throw new InvalidOperationException("Dokument nema stavki.");

        // An item fails if its article code or quantity is not positive, or if any numeric field
        // is NaN or infinite; price, Nc, Fc, Rabat and PdvProc may still be zero or negative. Only
        // the first failing item's Rbr is reported.
        var invalidStavka = d.Stavke.FirstOrDefault(x =>
            x.SifRob <= 0 ||
            !double.IsFinite(x.Kolicina) || x.Kolicina <= 0 ||
            !double.IsFinite(x.Cijena) ||
            !double.IsFinite(x.Nc) ||
            !double.IsFinite(x.Fc) ||
            !double.IsFinite(x.Rabat) ||
            !double.IsFinite(x.PdvProc));
        if (invalidStavka != null)
            throw new InvalidOperationException(
                $"Stavka #{invalidStavka.Rbr} nije ispravna. Artikal i količina moraju biti uneseni prije knjiženja.");

        // Retail objects (TipObj "M") may post types 101 to 103 to a customer of kind "K" with
        // KomitId 0; these comparisons are exact and case-sensitive, unlike the later ones.
        var dopustiKupcaBezSifre =
            d.TipObj == "M" &&
            d.TipKom == "K" &&
            d.KomitId == 0 &&
            d.TipDok is 101 or 102 or 103;

        // In every other case a positive KomitId is required unless TipKom is "-". Example: TipObj
        // "V", TipKom "K", KomitId 0 throws here.
        if (!dopustiKupcaBezSifre &&
            !string.Equals(d.TipKom, "-", StringComparison.OrdinalIgnoreCase) &&
            d.KomitId <= 0)
            throw new InvalidOperationException("Dokument zahtijeva odabranog komitenta/objekat.");

        // Type 54 needs an M or V destination with a positive id, of the same kind as the source
        // and not the source itself. Example: M5 to M5 is rejected as the same object, and M5 to
        // V3 is rejected with a pointer to type 51.
        if (d.TipDok == 54)
        {
            if ((!string.Equals(d.TipKom, "M", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(d.TipKom, "V", StringComparison.OrdinalIgnoreCase))
                || d.KomitId <= 0)
                throw new InvalidOperationException(
                    "TIP 54 mora imati odabran odredišni MP/VP objekat. Knjiženje je zaustavljeno da ne nastane samo izlaz bez ulaza.");
            if (!string.Equals(d.TipKom, d.TipObj, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "TIP 54 je prenos u objekat ISTOG tipa (MP→MP ili VP→VP). Za MP↔VP koristi TIP 51.");
            if (d.KomitId == d.SifObj)
                throw new InvalidOperationException("Izvorni i odredišni objekat prenosa ne mogu biti isti.");
        }

        if (d.TipDok == 51)
        {
            // Type 51 is a cross-kind transfer: a V source needs an M destination, and any other
            // source needs a V destination.
            var dozvoljenTipKom = string.Equals(d.TipObj, "V", StringComparison.OrdinalIgnoreCase) ? "M" : "V";
            if (!string.Equals(d.TipKom, dozvoljenTipKom, StringComparison.OrdinalIgnoreCase) || d.KomitId <= 0)
                throw new InvalidOperationException($"TIP 51 mora imati odabran odredišni {dozvoljenTipKom} objekat.");
        }

        if (d.TipDok == 55)
        {
            if (!string.Equals(d.TipKom, "S", StringComparison.OrdinalIgnoreCase) || d.KomitId <= 0)
                throw new InvalidOperationException(
                    "Relokacija TIP 55 mora imati odabrano odredišno skladište materijala (S).");
        }
    }

    /// <summary>
    /// Validation runs first, so an invalid document never reaches the repository preview query.
    /// </summary>
    public Task<List<KnjizenjePregledRed>> PregledRobnogKnjizenjaAsync(RobniDokument d)
    {
        ValidirajZaKnjizenje(d);
        return _repo.DajPregledKnjizenjaAsync(d);
    }

    public async Task<List<FinansijskiPregledRed>> PregledFinansijskogKnjizenjaAsync(RobniDokument d)
    {
        ValidirajZaKnjizenje(d);
        // Draft-only types get an empty list without the automatic posting service being
        // contacted.
        if (JeDokumentBezRobnogEfekta(d.TipDok))
            return new List<FinansijskiPregledRed>();
        return await new AutomatskoKnjizenjeService(_connectionString).PregledAsync(d);
    }

    /// <summary>
    /// potvrdiMinus is passed unchanged to the repository's goods posting; the later steps run only
    /// after that posting has returned.
    /// </summary>
    public async Task<RobnoKnjizenjeRezultat> KnjiziAsync(RobniDokument d, Func<string, bool>? potvrdiMinus = null)
    {
        await UserAccess.DemandAsync(_connectionString, d.TipObj, d.SifObj, talriNix.Shared.Security.RightAction.Post);
        // Loaded before validation; a non-null result later suppresses fiscalization of type 101.
        d.PolovnoVozilo = await new PolovnaVozilaRepository(_connectionString).LoadAsync(d);
        ValidirajZaKnjizenje(d);
        await new PeriodLockRepository(_connectionString).ProvjeriDozvoluAsync(d.Datum, "knjiženje dokumenta");
        var audit = new DokumentAuditRepository(_connectionString);
        // One Guid ties the start entry to the final USPJEH or DJELOMIČNO entry of this operation.
        var auditOp = Guid.NewGuid();
        await audit.UpisiSigurnoAsync(d, auditOp, "KNJIŽI", "POČETAK", $"Stavki: {d.Stavke.Count}");
        // Initializer assignments run in written order, so AutomatskiPrijemBrDok is read from d
        // only after the awaited posting call has returned.
        var rez = new RobnoKnjizenjeRezultat
        {
            BrojNivelacije = await _repo.KnjiziDokumentAsync(d, potvrdiMinus),
            RobnoKnjizeno = true,
            AutomatskiPrijemBrDok = d.AutomatskiPrijemBrDok
        };

        if (d.TipDok is 51 or 54 or 55 or 56)
        {
            // This check runs after the goods side is already posted; throwing here does not undo
            // that posting, and the final audit entry is not written.
            if (d.AutomatskiPrijemBrDok <= 0)
                throw new InvalidOperationException(
                    $"Prenos {d.TipDok}-{d.BrDok} je knjižen kao izlaz, ali automatski prijem u odredišnom objektu nije pronađen. Provjeri TIPKOM/KOMITID i bazu prije nastavka.");

            rez.AutomatskiPrijemTipObj = d.TipKom;
            rez.AutomatskiPrijemSifObj = d.KomitId;
            // The receipt's type follows the transfer type: 55 gives 1, 54 gives 6, and 51 or 56
            // give 2; the destination object comes from TipKom and KomitId.
            rez.AutomatskiPrijemTipDok = d.TipDok == 55 ? 1 : d.TipDok == 54 ? 6 : 2;
        }

        var autoFin = new AutomatskoKnjizenjeService(_connectionString);
        // Draft-only types skip financial posting; a null receipt result leaves
        // rez.FinansijePrijem as it was initialised.
        if (!JeDokumentBezRobnogEfekta(d.TipDok))
        {
            var (fin, finPrijem) = await autoFin.KnjiziDokumentIParAsync(d);
            rez.Finansije = fin;
            if (finPrijem != null)
                rez.FinansijePrijem = finPrijem;
        }

        // TKM registration is attempted only for retail objects; its failures come back as text
        // and never stop the posting.
        if (string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase))
        {
            var (brojTkm, greskaTkm) = await PokusajAutomatskiTkmAsync(d);
            rez.TkmBroj = brojTkm;
            rez.TkmGreska = greskaTkm;
        }

        if (rez.AutomatskiPrijemBrDok > 0 && RobniDocumentRules.RequiresSeparateReceiptJournal(d.TipDok))
        {
            var prijem = new RobniDokument
            {
                TipObj = rez.AutomatskiPrijemTipObj,
                SifObj = rez.AutomatskiPrijemSifObj,
                TipDok = rez.AutomatskiPrijemTipDok,
                BrDok = rez.AutomatskiPrijemBrDok
            };
            // The receipt is reloaded by its key so that TKM works on its full content; if it
            // cannot be loaded, the goods side stays posted and an exception is thrown.
            if (!await _repo.UcitajDokumentAsync(prijem))
                throw new InvalidOperationException(
                    $"Automatski prijem {prijem.TipObj}{prijem.SifObj}/{prijem.TipDok}-{prijem.BrDok} je dobio broj, ali ga nije moguće ponovo učitati. Finansijsko knjiženje prijema nije pokrenuto.");

            if (string.Equals(prijem.TipObj, "M", StringComparison.OrdinalIgnoreCase))
            {
                var (brojTkmPrijem, greskaTkmPrijem) = await PokusajAutomatskiTkmAsync(prijem);
                rez.TkmBrojPrijem = brojTkmPrijem;
                rez.TkmGreskaPrijem = greskaTkmPrijem;
            }
        }

        // FiskalizacijaPokusana is set before the call, so an exception counts as an attempted,
        // failed fiscalization.
        if (d.TipDok == 101 && d.PolovnoVozilo == null)
        {
            rez.FiskalizacijaPokusana = true;
            try
            {
                var fisk = await new FiskalizacijaService(_connectionString).FiskalizujAsync(d);
                // Status NIJE_POTREBNO or NIJE_FISKALIZIRAN means no attempt; only FISKALIZIRAN
                // counts as success. Example: NIJE_POTREBNO gives attempted false and successful
                // false, so an error text is stored but left out of the message.
                rez.FiskalizacijaPokusana = fisk.Status is not ("NIJE_POTREBNO" or "NIJE_FISKALIZIRAN");
                rez.FiskalizacijaUspjesna = string.Equals(fisk.Status, "FISKALIZIRAN", StringComparison.OrdinalIgnoreCase);
                rez.FiskalniBroj = fisk.FiskalniBroj ?? "";
                if (!rez.FiskalizacijaUspjesna && string.IsNullOrWhiteSpace(rez.FiskalnaGreska))
                    rez.FiskalnaGreska = string.IsNullOrWhiteSpace(fisk.Greska) ? "Fiskalizacija nije potvrđena." : fisk.Greska;
            }
            catch (Exception ex)
            {
                rez.FiskalizacijaUspjesna = false;
                rez.FiskalnaGreska = ex.Message;
            }
        }

        rez.Poruka = SastaviPoruku(d, rez);
        // DJELOMIČNO is recorded when any attempted financial or fiscal step failed; TKM errors do
        // not affect this status.
        var ust = (rez.Finansije.Pokusano && !rez.Finansije.Uspjesno) ||
                  (rez.FinansijePrijem.Pokusano && !rez.FinansijePrijem.Uspjesno) ||
                  (rez.FiskalizacijaPokusana && !rez.FiskalizacijaUspjesna)
            ? "DJELOMIČNO"
            : "USPJEH";
        await audit.UpisiSigurnoAsync(d, auditOp, "KNJIŽI", ust, rez.Poruka);
        return rez;
    }

    /// <summary>
    /// Returns the repository's message followed by one line each for the receipt and document
    /// financial reversals.
    /// </summary>
    public async Task<string> RasknjiziAsync(RobniDokument d)
    {
        await UserAccess.DemandAsync(_connectionString, d.TipObj, d.SifObj, talriNix.Shared.Security.RightAction.Unpost);
        if (d == null) throw new ArgumentNullException(nameof(d));
        if (!d.Knjizeno) throw new InvalidOperationException("Dokument nije knjižen.");
        if (d.BrDok <= 0) throw new InvalidOperationException("Dokument nema važeći broj.");
        await new PeriodLockRepository(_connectionString).ProvjeriDozvoluAsync(d.Datum, "rasknjižavanje dokumenta");
        var audit = new DokumentAuditRepository(_connectionString);
        var auditOp = Guid.NewGuid();
        await audit.UpisiSigurnoAsync(d, auditOp, "RASKNJIŽI", "POČETAK");

        // Fiskalizirani TIP 101 se ne smije klasično rasknjižiti.
        if (d.TipDok == 101)
        {
            // A fiscalized receipt of type 101 must go through storno, so plain unposting stops
            // here, after the start audit entry has already been written.
            var fiskStatus = await new FiskalizacijaService(_connectionString).DajStatusAsync(d);
            if (string.Equals(fiskStatus.Status, "FISKALIZIRAN", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Račun je fiskaliziran{(string.IsNullOrWhiteSpace(fiskStatus.FiskalniBroj) ? "" : " (" + fiskStatus.FiskalniBroj + ")")}. Ne može se klasično rasknjižiti; koristi STORNO.");
        }

        await new AutomatikaRepository(_connectionString).EnsureSchemaAsync();
        await _repo.ValidirajRasknjizavanjeAsync(d);
        // The linked transfer receipt is read before unposting so that the callback can reverse
        // its financial posting.
        var prijem = await _repo.DajPovezaniPrijemPrenosaAsync(d);

        var autoFin = new AutomatskoKnjizenjeService(_connectionString);
        var poruke = new List<string>();

        // The callback receives the repository's connection and transaction, so the financial
        // reversals share them with the goods unposting; the receipt is reversed before the
        // document.
        var poruka = await _repo.RasknjiziDokumentAsync(d, async (cn, tr) =>
        {
            if (prijem != null && RobniDocumentRules.RequiresSeparateReceiptJournal(d.TipDok))
            {
                var porukaPrijem = await autoFin.RasknjiziFinansijeAsync(prijem, cn, tr);
                poruke.Add("Prijem: " + porukaPrijem);
            }

            var porukaDokument = await autoFin.RasknjiziFinansijeAsync(d, cn, tr);
            poruke.Add("Dokument: " + porukaDokument);
        });

        // The repository's own message goes first, ahead of the receipt and document lines.
        poruke.Insert(0, poruka);
        var porukaKonacna = string.Join(Environment.NewLine, poruke);
        await audit.UpisiSigurnoAsync(d, auditOp, "RASKNJIŽI", "USPJEH", porukaKonacna);
        return porukaKonacna;
    }

    /// <summary>
    /// Returns the new reversal document, the financial result for it and a receipt result that is
    /// never null.
    /// </summary>
    public async Task<(RobniDokument stornoDokument, AutomatskoKnjizenjeRezultat robno, AutomatskoKnjizenjeRezultat finansije)> StornirajAsync(
        RobniDokument izvor,
        DateTime? datumStorna = null)
    {
        await UserAccess.DemandAsync(_connectionString, izvor.TipObj, izvor.SifObj, talriNix.Shared.Security.RightAction.Storno);
        if (izvor == null) throw new ArgumentNullException(nameof(izvor));
        if (!izvor.Knjizeno) throw new InvalidOperationException("Stornirati se može samo knjižen dokument.");
        if (JeDokumentBezRobnogEfekta(izvor.TipDok)) throw new InvalidOperationException("Ovaj dokument nema robni efekat i ne stornira se kroz robni storno.");

        // The result of this call is not used; the permission check that follows is made against
        // the reversal date.
        await new PeriodLockRepository(_connectionString).JeZakljucanAsync(izvor.Datum);

        // A fiscalized type 101 can be reversed only after its refund status is REFUNDIRAN.
        if (izvor.TipDok == 101)
        {
            var status = await new FiskalizacijaService(_connectionString).DajStatusAsync(izvor);
            if (string.Equals(status.Status, "FISKALIZIRAN", StringComparison.OrdinalIgnoreCase))
            {
                var refund = await new FiskalizacijaService(_connectionString).DajRefundStatusAsync(izvor);
                if (!string.Equals(refund.Status, "REFUNDIRAN", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Fiskaliziran račun prvo mora imati potvrđen fiskalni REFUND. Otvorite račun i pokrenite Storno kroz njegovu formu.");
            }
        }

        // The reversal date defaults to today, with the time part removed.
        var datum = (datumStorna ?? DateTime.Today).Date;
        await new PeriodLockRepository(_connectionString).ProvjeriDozvoluAsync(datum, "knjiženje storno dokumenta");
        var audit = new DokumentAuditRepository(_connectionString);
        var auditOp = Guid.NewGuid();
        await audit.UpisiSigurnoAsync(izvor, auditOp, "STORNO", "POČETAK", $"Datum storna: {datum:dd.MM.yyyy}");
        var storno = await _repo.StornirajDokumentAsync(izvor, datum);

        // Draft-only sources were rejected above, so financial posting is run without that check.
        var (fin, finPrijem) = await new AutomatskoKnjizenjeService(_connectionString).KnjiziDokumentIParAsync(storno);
        finPrijem ??= new AutomatskoKnjizenjeRezultat();

        if (storno.AutomatskiPrijemBrDok > 0 && RobniDocumentRules.RequiresSeparateReceiptJournal(storno.TipDok))
        {
            // The reversal receipt uses type 6 when the reversal is type 54 and type 2 otherwise.
            var prijem = new RobniDokument
            {
                TipObj = storno.TipKom,
                SifObj = storno.KomitId,
                TipDok = storno.TipDok == 54 ? 6 : 2,
                BrDok = storno.AutomatskiPrijemBrDok
            };
            if (!await _repo.UcitajDokumentAsync(prijem))
                throw new InvalidOperationException(
                    $"Storno prijem {prijem.TipObj}{prijem.SifObj}/{prijem.TipDok}-{prijem.BrDok} je kreiran, ali se ne može učitati za finansijsko knjiženje.");

            if (string.Equals(prijem.TipObj, "M", StringComparison.OrdinalIgnoreCase))
                await PokusajAutomatskiTkmAsync(prijem);
        }

        if (string.Equals(storno.TipObj, "M", StringComparison.OrdinalIgnoreCase))
            await PokusajAutomatskiTkmAsync(storno);

        await audit.UpisiSigurnoAsync(izvor, auditOp, "STORNO", "USPJEH",
            $"Kreiran {storno.TipObj}{storno.SifObj}/{storno.TipDok}-{storno.BrDok} datum {storno.Datum:dd.MM.yyyy}");
        return (storno, fin, finPrijem);
    }

    /// <summary>
    /// Ako je pravilo za vrstu dokumenta uključeno u Automatika (TKM = DA i
    /// način = ODMAH), odmah upisuje dokument u TKM izvještaj.
    /// </summary>
    private async Task<(int? broj, string greska)> PokusajAutomatskiTkmAsync(RobniDokument d)
    {
        // Any exception is turned into an error string, so TKM problems never propagate to the
        // posting flow.
        try
        {
            var repoAuto = new AutomatikaRepository(_connectionString);
            var pravilo = await repoAuto.DajPraviloAsync(d.TipObj, d.TipDok);
            // A missing, inactive or TKM-disabled rule is a silent no-op: no number and an empty
            // error.
            if (pravilo == null || !pravilo.Aktivan || !pravilo.KnjiziTkm)
                return (null, "");

            // MP 101 NE ulazi u TKM.
            if (string.Equals(d.TipObj, "M", StringComparison.OrdinalIgnoreCase) && d.TipDok == 101)
                return (null, "");

            // Any way of posting other than ODMAH is also a silent no-op here.
            if (!string.Equals(pravilo.NacinKnjizenja, "ODMAH", StringComparison.OrdinalIgnoreCase))
                return (null, "");

            var repoTkm = new RobniSpecijalniIzvjestajiRepository(_connectionString);
            await repoTkm.OsigurajTkmEvidencijuAsync();

            // Queries the object's TKM source for the document's single day and takes the first
            // non-pazar row whose type and number match the document.
            var tkmi = await repoTkm.DajTkmAsync(d.SifObj, d.Datum.Date, d.Datum.Date);
            var tkm = tkmi.FirstOrDefault(x => !x.JePazar && x.TipDok == d.TipDok && x.BrDok == d.BrDok);
            if (tkm == null)
                return (null, "TKM pravilo je uključeno, ali dokument nije pronađen u izvoru dajTK.");

            // The current operating system user name is recorded as the poster.
            var broj = await repoTkm.KnjiziTkmAsync(tkm, Environment.UserName);
            return (broj, "");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    private static bool JeDokumentBezRobnogEfekta(int tipDok) => RobniDocumentRules.IsDraftOnly(tipDok);

    /// <summary>
    /// Builds one line of text in a fixed order: goods, linked price-level document, automatic
    /// receipt, finances, receipt finances, TKM, receipt TKM, fiscalization.
    /// </summary>
    private static string SastaviPoruku(RobniDokument d, RobnoKnjizenjeRezultat r)
    {
        var poruka = $"Dokument {d.BrDok} KNJIŽEN.";
        if (r.BrojNivelacije > 0)
            poruka += $" Kreiran povezani dokument nivelacije/rabata broj {r.BrojNivelacije}.";
        if (r.AutomatskiPrijemBrDok > 0)
            poruka += d.TipDok == 55
                ? $" Automatski kreiran i knjižen ULAZ MATERIJALA S{r.AutomatskiPrijemSifObj}/1-{r.AutomatskiPrijemBrDok}."
                : $" Automatski kreiran i ROBNO knjižen prijem {r.AutomatskiPrijemTipObj}{r.AutomatskiPrijemSifObj}/{r.AutomatskiPrijemTipDok}-{r.AutomatskiPrijemBrDok}.";

        if (r.Finansije.Pokusano)
            poruka += r.Finansije.Uspjesno
                ? " " + r.Finansije.Poruka
                : " FINANSIJE: GREŠKA — " + r.Finansije.Greska;

        if (r.FinansijePrijem.Pokusano)
            poruka += r.FinansijePrijem.Uspjesno
                ? " ULAZ-PRIJEM GK: " + r.FinansijePrijem.Poruka
                : " ULAZ-PRIJEM FINANSIJE: GREŠKA — " + r.FinansijePrijem.Greska;

        // A TKM number takes precedence; the error text is shown only when no number was returned.
        if (r.TkmBroj.HasValue)
            poruka += $" TKM {r.TkmBroj.Value} ✓.";
        else if (!string.IsNullOrWhiteSpace(r.TkmGreska))
            poruka += " TKM: " + r.TkmGreska;

        if (r.TkmBrojPrijem.HasValue)
            poruka += $" TKM PRIJEM {r.TkmBrojPrijem.Value} ✓.";
        else if (!string.IsNullOrWhiteSpace(r.TkmGreskaPrijem))
            poruka += " TKM PRIJEM: " + r.TkmGreskaPrijem;

        if (r.FiskalizacijaPokusana)
            poruka += r.FiskalizacijaUspjesna
                ? " FISKAL: " + r.FiskalniBroj + "."
                : " FISKALIZACIJA NIJE USPJELA: " + r.FiskalnaGreska;

        return poruka;
    }
}
