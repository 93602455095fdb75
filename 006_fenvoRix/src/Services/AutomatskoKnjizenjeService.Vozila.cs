using Microsoft.Data.SqlClient;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Services;

public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Knjiži otkup ili prodaju polovnog vozila: GK nalog i, za PDV obveznika, KUF ili KIF zapis.
    /// </summary>
    private static async Task<(int? Dio, string Knjiga, int? NalogId)> KnjiziVoziloAsync(
        SqlConnection cn, SqlTransaction tr, RobniDokument d, Konfig cfg, string? taxOwner)
    {
        // Validate runs first because PolovnoVozilo is dereferenced below with the null-forgiving
        // operator.
        FinansWpf.Data.PolovnaVozilaRepository.Validate(d);
        var vozilo = d.PolovnoVozilo!;
        var izr = PolovnaVozilaObracun.Izracunaj(vozilo);
        // Only the first item's quantity scales every amount. Indexing [0] throws when Stavke is
        // empty.
        decimal kol = (decimal)d.Stavke[0].Kolicina;

        string konto = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        // With no analytical account for the object, the automatic account depends on the object
        // type: "M" uses 1, all others use 16.
        if (IsZero(konto))
            konto = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);

        int? nalogId = null;
        int? dio = null;
        string info = "";
        var redovi = new List<GkRed>();

        if (d.TipDok == 1)
        {
            if (cfg.Gk)
            {
                string protuKonto = await AnalitickiKonto(cn, tr, d.TipKom, d.KomitId, "PROTUKONTO");
                if (IsZero(protuKonto))
                    protuKonto = await AutoKonto(cn, tr, 4);
                Add(redovi, konto, d.TipObj, d.SifObj, kol * izr.KnjigovodstvenaNc, 0m, "Otkup vozila — nabavna vrijednost");
                Add(redovi, protuKonto, d.TipKom, d.KomitId, 0m, kol * izr.Otkup, "Obaveza po ugovoru o otkupu");
                // Book purchase cost minus buyout price, rounded to 2 decimals. For example, NC
                // 10,250.00 and Otkup 10,000.00 give 250.00. That amount is credited so the debit
                // at NC equals the two credits.
                decimal zavisni = R2(izr.KnjigovodstvenaNc - izr.Otkup);
                if (Abs(zavisni))
                    Add(redovi, await AutoKonto(cn, tr, 7), d.TipObj, d.SifObj, 0m, kol * zavisni, "Zavisni troškovi uključeni u NC vozila");
                nalogId = await UpisiNalogAsync(cn, tr, d, redovi, "Otkup polovnog vozila");
            }

            if (cfg.Kuf && vozilo.FirmaPdvObveznik)
            {
                // This is a purchase from a non-VAT payer, so every base equals the buyout price
                // and no input VAT is claimed.
                var ulaz = new UlazSum
                {
                    Fi = kol * izr.Otkup,
                    Ni = kol * izr.Otkup,
                    Iznos = kol * izr.Otkup,
                    PdvProc = 0m,
                    Pretporez = 0m,
                    Porez = 0m
                };
                // This is checked before writing, so a missing type N fails before any KUF row is
                // added in the transaction.
                if (!await TipFakturePostoji(cn, tr, "U", "N"))
                    throw new InvalidOperationException("Nedostaje KUF tip N za nabavku od neobveznika.");
                dio = await UpisiKufAsync(cn, tr, d, ulaz, taxOwner);
                info = "KUF";
                // The row just written is re-typed to N. The owner fallback here must match the
                // one UpisiKufAsync used, otherwise no row is updated.
                await using var cmd = new SqlCommand(
                    "UPDATE dbo.KufKifKartica SET TIPFAK='N' WHERE TIP='U' AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio AND talriNix_RobniDokument=@owner", cn, tr);
                PDoc(cmd, d);
                cmd.Parameters.AddWithValue("@dio", dio.Value);
                cmd.Parameters.AddWithValue("@owner", taxOwner ?? KufKifVlasnik(d));
                await cmd.ExecuteNonQueryAsync();
            }
        }
        else
        {
            if (cfg.Gk)
            {
                string kupacKonto = await AnalitickiKonto(cn, tr, d.TipKom, d.KomitId, "KONTO");
                if (IsZero(kupacKonto))
                    kupacKonto = await AutoKonto(cn, tr, 15);
                // The entry balances only when Naplata equals PrihodBezPdv plus Pdv. The cost and
                // inventory lines below are an equal pair at NC.
                Add(redovi, kupacKonto, d.TipKom, d.KomitId, kol * izr.Naplata, 0m, "Kupac — polovno vozilo");
                Add(redovi, await AutoKonto(cn, tr, d.TipObj == "M" ? 9 : 10), d.TipObj, d.SifObj, 0m, kol * izr.PrihodBezPdv, "Prihod prodaje vozila");
                if (Abs(izr.Pdv))
                    Add(redovi, await AutoKonto(cn, tr, d.TipObj == "M" ? 11 : 12), d.TipObj, d.SifObj, 0m, kol * izr.Pdv, "PDV sadržan u pozitivnoj razlici");
                Add(redovi, await AutoKonto(cn, tr, d.TipObj == "M" ? 13 : 32), d.TipObj, d.SifObj, kol * izr.KnjigovodstvenaNc, 0m, "Nabavna vrijednost prodatog vozila");
                Add(redovi, konto, d.TipObj, d.SifObj, 0m, kol * izr.KnjigovodstvenaNc, "Razduženje vozila po NC");
                nalogId = await UpisiNalogAsync(cn, tr, d, redovi, "Prodaja vozila — poseban postupak");
            }

            if (cfg.Kif && vozilo.FirmaPdvObveznik)
            {
                // The check for an unlinked KIF runs only when no owner was passed in.
                if (taxOwner is null)
                    await ProvjeriDaNemaNepovezanogKifAsync(cn, tr, d.TipObj, d.SifObj, KufKifVlasnik(d));
                var (kupacPoznat, kupacId) = await DajVoziloKupcaAsync(cn, tr, d);
                string tipFakture = await DajTipFaktureAsync(cn, tr, "I", d, kupacPoznat, kupacId);
                if (tipFakture is not ("R" or "N" or "G"))
                    throw new InvalidOperationException("Za domaću prodaju vozila nedostaje odgovarajući domaći KIF tip (R/N/G).");
                // The KIF part is kept per calendar year of the document date.
                dio = await DajIliKreirajDioAsync(cn, tr, "I", d, $"KIF vozila {d.Datum:yyyy}");
                int rbr = await SljedeciRbrAsync(cn, tr, "I", d, dio.Value);

                await using (var cmd = new SqlCommand(
                    @"INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM,talriNix_RobniDokument)
VALUES('I',@o,@s,@dio,@r,@tf,@dt,@br,@tk,@sk,@os,@pdv,@iz,0,0,@dt,@owner)", cn, tr))
                {
                    PDoc(cmd, d);
                    cmd.Parameters.AddWithValue("@owner", taxOwner ?? KufKifVlasnik(d));
                    cmd.Parameters.AddWithValue("@dio", dio.Value);
                    cmd.Parameters.AddWithValue("@r", rbr);
                    cmd.Parameters.AddWithValue("@tf", tipFakture);
                    cmd.Parameters.AddWithValue("@dt", d.Datum);
                    // The invoice number has the form object/type-number, e.g. "M5/2-17".
                    cmd.Parameters.AddWithValue("@br", $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}");
                    cmd.Parameters.AddWithValue("@tk", d.TipKom);
                    cmd.Parameters.AddWithValue("@sk", d.KomitId);
                    cmd.Parameters.AddWithValue("@os", kol * izr.PoreskaOsnovica);
                    cmd.Parameters.AddWithValue("@pdv", kol * izr.Pdv);
                    cmd.Parameters.AddWithValue("@iz", kol * izr.Naplata);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Stores the KIF position on the vehicle document so the entry can be found from
                // it.
                await using (var cmd = new SqlCommand(
                    "UPDATE dbo.FinansVoziloDokument SET KIF_DIO=@dio,KIF_RBR=@r WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b", cn, tr))
                {
                    PDoc(cmd, d);
                    cmd.Parameters.AddWithValue("@dio", dio.Value);
                    cmd.Parameters.AddWithValue("@r", rbr);
                    await cmd.ExecuteNonQueryAsync();
                }

                info = "KIF";
            }
        }

        // Dio stays null and Knjiga stays empty when neither a KUF nor a KIF entry was written.
        return (dio, info, nalogId);
    }
}
