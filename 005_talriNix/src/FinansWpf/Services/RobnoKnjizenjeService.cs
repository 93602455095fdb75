/*
 * Posts goods documents and then everything that follows from them. KnjiziAsync checks the user's
 * Create right and validates the document. The repository then does the goods posting, and the
 * other steps follow in this order: general-ledger posting through AutomatskoKnjizenjeService, a
 * TKM entry for M objects, ledger and TKM posting of the receipt created automatically for
 * transfers, and fiscalization for type 101. The result collects every outcome into a single
 * message. StornirajAsync chains the same way for reversals, and the two preview methods run the
 * same validation without writing anything.
 */
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Services;

/// <summary>
/// Orkestracija pravila: validacija prije upisa, robno knjiženje (u repozitoriju),
/// automatsko GK knjiženje nakon uspješnog robnog, TKM i fiskalizacija.
/// </summary>
public sealed class RobnoKnjizenjeService
{
    private readonly FinansRepository _repo;
    /// <summary>
    /// The connection string is kept because each call builds fresh AutomatskoKnjizenjeService,
    /// FiskalizacijaService and TKM repositories from it.
    /// </summary>
    private readonly string _connectionString;

    public RobnoKnjizenjeService(string connectionString)
    {
        _connectionString = connectionString;
        _repo = new FinansRepository(connectionString);
    }

    /// <summary>
    /// Only the repository can be supplied here. The other services are still created from the
    /// connection string.
    /// </summary>
    public RobnoKnjizenjeService(string connectionString, FinansRepository repository)
    {
        _connectionString = connectionString;
        _repo = repository;
    }

    public static void ValidirajZaKnjizenje(RobniDokument d)
    {
        if (d is null) throw new ArgumentNullException(nameof(d));
        // A non-positive BrDok means the document has no number yet, so it has not been saved.
        if (d.BrDok <= 0)
            throw new InvalidOperationException("Dokument prvo mora biti snimljen.");
        if (d.Knjizeno)
            throw new InvalidOperationException("Dokument je već knjižen.");
        if (d.Stavke.Count == 0)
            throw new InvalidOperationException("Dokument nema stavki.");
        // Only the first bad item is reported, by its Rbr. Any item with no article or with a
        // quantity of zero or less fails.
        var losa = d.Stavke.FirstOrDefault(x => x.SifRob <= 0 || x.Kolicina <= 0);
        if (losa is not null)
            throw new InvalidOperationException(
                $"Stavka #{losa.Rbr} nije ispravna. Artikal i količina moraju biti uneseni prije knjiženja.");
        // TipKom "-" means no partner is needed. Any other TipKom requires a positive KomitId.
        if (!string.Equals(d.TipKom, "-", StringComparison.OrdinalIgnoreCase) && d.KomitId <= 0)
            throw new InvalidOperationException("Dokument zahtijeva odabranog komitenta/objekat.");
        // For type 54 the destination must be an M or V object of the same type as the source, and
        // a different object. For example, V3 to V3 is rejected, and V3 to M2 is rejected with a
        // pointer to type 51.
        if (d.TipDok == 54)
        {
            if ((!string.Equals(d.TipKom, "M", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(d.TipKom, "V", StringComparison.OrdinalIgnoreCase)) || d.KomitId <= 0)
                throw new InvalidOperationException(
                    "TIP 54 mora imati odabran odredišni MP/VP objekat. Knjiženje je zaustavljeno da ne nastane samo izlaz bez ulaza.");
            if (!string.Equals(d.TipKom, d.TipObj, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("TIP 54 je prenos u objekat ISTOG tipa (MP→MP ili VP→VP). Za MP↔VP koristi TIP 51.");
            if (d.KomitId == d.SifObj)
                throw new InvalidOperationException("Izvorni i odredišni objekat prenosa ne mogu biti isti.");
        }
        if (d.TipDok == 51)
        {
            // Type 51 requires the opposite object type: a V source needs an M destination. Any
            // other source type, including M, needs a V destination.
            var gornji = string.Equals(d.TipObj, "V", StringComparison.OrdinalIgnoreCase) ? "M" : "V";
            if (!string.Equals(d.TipKom, gornji, StringComparison.OrdinalIgnoreCase) || d.KomitId <= 0)
                throw new InvalidOperationException($"TIP 51 mora imati odabran odredišni {gornji} objekat.");
        }
        // Relocation type 55 requires a material warehouse S as the destination, with a positive
        // KomitId.
        if (d.TipDok == 55 && (!string.Equals(d.TipKom, "S", StringComparison.OrdinalIgnoreCase) || d.KomitId <= 0))
            throw new InvalidOperationException("Relokacija TIP 55 mora imati odabrano odredišno skladište materijala (S).");
    }

    /// <summary>Pregled robnog knjiženja bez upisa (snimi prije toga).</summary>
    public Task<List<KnjizenjePregledRed>> PregledRobnogKnjizenjaAsync(RobniDokument d)
    {
        ValidirajZaKnjizenje(d);
        return _repo.DajPregledKnjizenjaAsync(d);
    }

    /// <summary>Pregled finansijskog (GK) knjiženja bez zapisa.</summary>
    public async Task<List<FinansijskiPregledRed>> PregledFinansijskogKnjizenjaAsync(RobniDokument d)
    {
        ValidirajZaKnjizenje(d);
        // Types without goods effect return an empty list and never reach the ledger service.
        return JeDokumentBezRobnogEfekta(d.TipDok)
            ? new List<FinansijskiPregledRed>()
            : await new AutomatskoKnjizenjeService(_connectionString).PregledAsync(d);
    }

    /// <summary>
    /// Robno knjiženje (GK ide u AutomatskoKnjizenjeService NAKON robnog knjiženja).
    /// Greška fiskalizacije ne prekida knjiženje nego se prikazuje kao posebna poruka.
    /// </summary>
    public async Task<RobnoKnjizenjeRezultat> KnjiziAsync(RobniDokument d)
    {
        // The Create right is demanded before validation, so a user without the right stops here
        // and nothing is written.
        await UserAccess.DemandAsync(_connectionString, d.TipObj, d.SifObj,
            talriNix.Shared.Security.RightAction.Create);
        ValidirajZaKnjizenje(d);
        // The initializer runs in order, so AutomatskiPrijemBrDok is read from d only after
        // KnjiziDokumentAsync has finished, and it picks up whatever the repository set.
        var rez = new RobnoKnjizenjeRezultat
        {
            BrojNivelacije = await _repo.KnjiziDokumentAsync(d),
            RobnoKnjizeno = true,
            AutomatskiPrijemBrDok = d.AutomatskiPrijemBrDok
        };
        var grana = d.TipDok;
        // At this point the goods posting is already done. If a transfer has no receipt number,
        // the method throws and skips ledger, TKM and fiscal steps. Receipt types are 55→1, 54→6
        // and 51→2.
        if (grana is 51 or 54 or 55)
        {
            if (d.AutomatskiPrijemBrDok <= 0)
                throw new InvalidOperationException(
                    $"Prenos {d.TipDok}-{d.BrDok} je knjižen kao izlaz, ali automatski prijem u odredišnom objektu nije pronađen. Provjeri TIPKOM/KOMITID i bazu prije nastavka.");
            rez.AutomatskiPrijemTipObj = d.TipKom;
            rez.AutomatskiPrijemSifObj = d.KomitId;
            rez.AutomatskiPrijemTipDok = d.TipDok == 55 ? 1 : d.TipDok == 54 ? 6 : 2;
        }

        var autoFin = new AutomatskoKnjizenjeService(_connectionString);
        // Types 21, 102, 122 and 132 get no ledger posting. All other types are posted here even
        // when the source is not M.
        if (!JeDokumentBezRobnogEfekta(d.TipDok))
            rez.Finansije = await autoFin.KnjiziAsync(d);

        if (d.TipObj.Equals("M", StringComparison.OrdinalIgnoreCase))
        {
            var tkm = await PokusajAutomatskiTkmAsync(d);
            rez.TkmBroj = tkm.Broj;
            rez.TkmGreska = tkm.Greska;
        }

        // Type 55 is excluded, so the material receipt from a relocation is mentioned in the
        // message but is not ledger-posted here. For 51 and 54 the receipt is reloaded from the
        // database by its key before posting.
        if (rez.AutomatskiPrijemBrDok > 0 && d.TipDok != 55)
        {
            var prijem = new RobniDokument
            {
                TipObj = rez.AutomatskiPrijemTipObj,
                SifObj = rez.AutomatskiPrijemSifObj,
                TipDok = rez.AutomatskiPrijemTipDok,
                BrDok = rez.AutomatskiPrijemBrDok,
            };
            // If the reload fails, the method throws, even though the source's goods and ledger
            // postings have already gone through.
            if (!await _repo.UcitajDokumentAsync(prijem))
                throw new InvalidOperationException(
                    $"Automatski prijem {prijem.TipObj}{prijem.SifObj}/{prijem.TipDok}-{prijem.BrDok} je dobio broj, ali ga nije moguće ponovo učitati. Finansijsko knjiženje prijema nije pokrenuto.");
            rez.FinansijePrijem = await autoFin.KnjiziAsync(prijem);
            if (prijem.TipObj.Equals("M", StringComparison.OrdinalIgnoreCase))
            {
                var tkmPrijem = await PokusajAutomatskiTkmAsync(prijem);
                rez.TkmBrojPrijem = tkmPrijem.Broj;
                rez.TkmGreskaPrijem = tkmPrijem.Greska;
            }
        }

        // Fiscalization never throws out of KnjiziAsync. Both a non-FISKALIZIRAN status and an
        // exception are recorded in the result, and posting still counts as done.
        if (d.TipDok == 101)
        {
            rez.FiskalizacijaPokusana = true;
            try
            {
                var st = await new FiskalizacijaService(_connectionString).FiskalizujAsync(d, false);
                rez.FiskalizacijaUspjesna = string.Equals(st.Status, "FISKALIZIRAN",
                    StringComparison.OrdinalIgnoreCase);
                rez.FiskalniBroj = st.FiskalniBroj ?? "";
                // When the service returns no error text, a fixed message is used, so a failed
                // fiscalization never shows an empty reason.
                if (!rez.FiskalizacijaUspjesna && string.IsNullOrWhiteSpace(rez.FiskalnaGreska))
                    rez.FiskalnaGreska = string.IsNullOrWhiteSpace(st.Greska) ? "Fiskalizacija nije potvrđena." : st.Greska;
            }
            catch (Exception ex)
            {
                rez.FiskalizacijaUspjesna = false;
                rez.FiskalnaGreska = ex.Message;
            }
        }

        rez.Poruka = SastaviPoruku(d, rez);
        return rez;
    }

    /// <summary>
    /// Storno robnog dokumenta = STORNO dokument u repozitoriju + finansijsko
    /// knjiženje storna preko AutomatskoKnjizenjeService, nakon uspješnog
    /// robnog storna.
    /// </summary>
    public async Task<(RobniDokument Storno, AutomatskoKnjizenjeRezultat Finansije, AutomatskoKnjizenjeRezultat FinansijePrijem)>
        StornirajAsync(RobniDokument izvor)
    {
        // Reversal needs the Reverse right on the source object, and that right is checked before
        // any of the rules below.
        await UserAccess.DemandAsync(_connectionString, izvor.TipObj, izvor.SifObj,
            talriNix.Shared.Security.RightAction.Reverse);
        if (izvor is null) throw new ArgumentNullException(nameof(izvor));
        if (!izvor.Knjizeno) throw new InvalidOperationException("Stornirati se može samo knjižen dokument.");
        if (JeDokumentBezRobnogEfekta(izvor.TipDok))
            throw new InvalidOperationException("Ovaj dokument nema robni efekat i ne stornira se kroz robni storno.");
        // The repository creates the storno document, and the ledger then posts that storno
        // document rather than the source.
        var st = await _repo.StornirajDokumentAsync(izvor);
        var autoFin = new AutomatskoKnjizenjeService(_connectionString);
        var fin = await autoFin.KnjiziAsync(st);
        var finPrijem = new AutomatskoKnjizenjeRezultat();
        // `is 51 or 54` applies to TipDok alone. Type 55 reversals therefore post only the storno
        // document. When there is no receipt, finPrijem stays a fresh, empty result.
        if (st.AutomatskiPrijemBrDok > 0 && st.TipDok is 51 or 54)
        {
            var prijem = new RobniDokument { TipObj = st.TipKom, SifObj = st.KomitId, TipDok = st.TipDok == 54 ? 6 : 2, BrDok = st.AutomatskiPrijemBrDok };
            if (!await _repo.UcitajDokumentAsync(prijem))
                throw new InvalidOperationException($"Storno prijem {prijem.TipObj}{prijem.SifObj}/{prijem.TipDok}-{prijem.BrDok} je kreiran, ali se ne može učitati za finansijsko knjiženje.");
            finPrijem = await autoFin.KnjiziAsync(prijem);
            // TKM results for the reversal are discarded. Pokusaj never throws, so a TKM failure
            // cannot stop a reversal.
            if (prijem.TipObj.Equals("M", StringComparison.OrdinalIgnoreCase)) await PokusajAutomatskiTkmAsync(prijem);
        }
        if (st.TipObj.Equals("M", StringComparison.OrdinalIgnoreCase))
            await PokusajAutomatskiTkmAsync(st);
        return (st, fin, finPrijem);
    }

    /// <summary>
    /// This method never throws. It returns (number, "") on success, (null, "") when no rule
    /// applies, and (null, message) on any failure or when the document is missing from the TKM
    /// source.
    /// </summary>
    private async Task<(int? Broj, string Greska)> PokusajAutomatskiTkmAsync(RobniDokument d)
    {
        try
        {
            var algorithm = await new AutomatikaRepository(_connectionString).DajPraviloAsync(d.TipObj, d.TipDok);
            // The rule must exist and be active, with KnjiziTkm set. Then either the document is
            // an M type 101 with a partner, or NacinKnjizenja is "ODMAH". For example, an M type 1
            // under a non-ODMAH rule is skipped silently.
            if (algorithm is null || !algorithm.Aktivan || !algorithm.KnjiziTkm ||
                (!(d.TipObj.Equals("M", StringComparison.OrdinalIgnoreCase) && d.TipDok == 101 && d.KomitId > 0) &&
                 !string.Equals(algorithm.NacinKnjizenja, "ODMAH", StringComparison.OrdinalIgnoreCase)))
                return (null, "");
            var repoTkm = new RobniSpecijalniIzvjestajiRepository(_connectionString);
            await repoTkm.OsigurajTkmEvidencijuAsync();
            // The matching TKM row is looked up for the document's date alone, ignoring pazar
            // rows, and matched on both type and number.
            var red = (await repoTkm.DajTkmAsync(d.SifObj, d.Datum.Date, d.Datum.Date, true)).FirstOrDefault(x => !x.JePazar && x.TipDok == d.TipDok && x.BrDok == d.BrDok);
            if (red is null) return (null, "TKM pravilo je uključeno, ali dokument nije pronađen u izvoru dajTK.");
            var broj = await repoTkm.KnjiziTkmAsync(red, Environment.UserName);
            return (broj, "");
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    private static bool JeDokumentBezRobnogEfekta(int tipDok) => tipDok is
        21 or 102 or 122 or 132;

    /// <summary>
    /// Each part is appended only when it applies: nivelacija, receipt, ledger for the source and
    /// the receipt, TKM for both, then fiscal.
    /// </summary>
    private static string SastaviPoruku(RobniDokument d, RobnoKnjizenjeRezultat r)
    {
        var s = $"Dokument {d.BrDok} KNJIŽEN.";
        if (r.BrojNivelacije > 0)
            s += $" Kreiran povezani dokument nivelacije/rabata broj {r.BrojNivelacije}.";
        // For type 55 the receipt is shown as S{object}/1-{number}, because relocation receipts
        // always get type 1.
        if (r.AutomatskiPrijemBrDok > 0)
            s += d.TipDok == 55
                ? $" Automatski kreiran i knjižen ULAZ MATERIJALA S{r.AutomatskiPrijemSifObj}/1-{r.AutomatskiPrijemBrDok}."
                : $" Automatski kreiran i ROBNO knjižen prijem {r.AutomatskiPrijemTipObj}{r.AutomatskiPrijemSifObj}/{r.AutomatskiPrijemTipDok}-{r.AutomatskiPrijemBrDok}.";
        if (r.Finansije.Pokusano)
            s += r.Finansije.Uspjesno ? " " + r.Finansije.Poruka : " FINANSIJE: GREŠKA — " + r.Finansije.Greska;
        if (r.FinansijePrijem.Pokusano)
            s += r.FinansijePrijem.Uspjesno ? " ULAZ-PRIJEM GK: " + r.FinansijePrijem.Poruka : " ULAZ-PRIJEM FINANSIJE: GREŠKA — " + r.FinansijePrijem.Greska;
        if (r.TkmBroj.HasValue)
            s += $" TKM {r.TkmBroj.Value} ✓.";
        else if (!string.IsNullOrWhiteSpace(r.TkmGreska))
            s += " TKM: " + r.TkmGreska;
        if (r.TkmBrojPrijem.HasValue)
            s += $" TKM PRIJEM {r.TkmBrojPrijem.Value} ✓.";
        else if (!string.IsNullOrWhiteSpace(r.TkmGreskaPrijem))
            s += " TKM PRIJEM: " + r.TkmGreskaPrijem;
        if (r.FiskalizacijaPokusana)
            s += r.FiskalizacijaUspjesna ? " FISKAL: " + r.FiskalniBroj + "." : " FISKALIZACIJA NIJE USPJELA: " + r.FiskalnaGreska;
        return s;
    }
}
