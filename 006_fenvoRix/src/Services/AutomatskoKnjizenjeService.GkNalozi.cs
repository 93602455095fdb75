/*
 * Turns goods documents into accounting entries, all inside the caller's connection and
 * transaction, so they commit or roll back with the caller's work. UpisiKifAsync writes one
 * output-invoice row into dbo.KufKifKartica. The UpisiGk methods each build a list of GkRed rows
 * with a left and a right amount, then return what UpisiNalogAsync returns for that list. Accounts
 * come from AnalitickiKonto, or from AutoKonto with a numeric key when IsZero holds for the found
 * account. Optional rows are added only when the Abs check on their amount passes, and amounts
 * pass through R2.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Services;

public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Writes one 'I' register row and returns the section number (dio) it used. The section is
    /// named after the document's year and the row number follows the highest RBR in it. BRFAK is
    /// built from the object and the document, e.g. TipObj "V", SifObj 3, TipDok 20, BrDok 15 gives
    /// "V3/20-15". With Gross 117 and Tax 17 the row holds OSNOVICA 100, PDV 17 and IZNOSSAPDV 117,
    /// with both deductible columns set to 0.
    /// </summary>
    private static async Task<int> UpisiKifAsync(
        SqlConnection cn,
        SqlTransaction tr,
        RobniDokument d,
        IzlazSum s,
        string? taxOwner = null)
    {
        // When the caller supplies taxOwner, this unlinked-KIF check is skipped and that owner is
        // written in place of KufKifVlasnik(d).
        if (taxOwner is null)
            await ProvjeriDaNemaNepovezanogKifAsync(cn, tr, d.TipObj, d.SifObj, KufKifVlasnik(d));

        var tipFak = await DajTipFaktureAsync(cn, tr, "I", d, s.KomitentPdv, s.Lokacija);
        var dio = await DajIliKreirajDioAsync(cn, tr, "I", d, $"Automatski KIF {d.Datum:yyyy}");
        // Must follow the dio lookup, because numbering runs per TIP, TIPOBJ, SIFOBJ and DIO.
        var r = await SljedeciRbrAsync(cn, tr, "I", d, dio);
        var bf = $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}";
        var rab = R2(s.Duzi - s.Gross);
        await using var c = new SqlCommand("""
        INSERT dbo.KufKifKartica(TIP,TIPOBJ,SIFOBJ,DIO,RBR,TIPFAK,DATFAK,BRFAK,TIPKOM,SIFKOM,OSNOVICA,PDV,IZNOSSAPDV,PDVZAODBITI,PDVNEODBITI,DATUM,talriNix_RobniDokument)
        VALUES('I',@o,@s,@dio,@r,@tf,@df,@bf,@tk,@sk,@os,@pdv,@sa,0,0,@dat,@owner)
        """, cn, tr);
        c.Parameters.AddWithValue("@owner", taxOwner ?? KufKifVlasnik(d));
        c.Parameters.AddWithValue("@o", d.TipObj); c.Parameters.AddWithValue("@s", d.SifObj);
        c.Parameters.AddWithValue("@dio", dio); c.Parameters.AddWithValue("@r", r);
        c.Parameters.AddWithValue("@tf", tipFak); c.Parameters.AddWithValue("@df", d.Datum);
        c.Parameters.AddWithValue("@bf", bf); c.Parameters.AddWithValue("@tk", d.TipKom);
        c.Parameters.AddWithValue("@sk", d.KomitId);
        c.Parameters.AddWithValue("@os", R2(s.Gross - s.Tax)); c.Parameters.AddWithValue("@pdv", R2(s.Tax));
        c.Parameters.AddWithValue("@sa", R2(s.Gross)); c.Parameters.AddWithValue("@rab", rab);
        c.Parameters.AddWithValue("@dat", d.Datum);
        await c.ExecuteNonQueryAsync();
        return dio;
    }

    /// <summary>
    /// Returns true when at least one KufKifTipFakture row has the given TIP and TIPFAK.
    /// </summary>
    private static async Task<bool> TipFakturePostoji(SqlConnection cn, SqlTransaction tr, string tip, string tf)
    {
        await using var c = new SqlCommand("SELECT COUNT(*) FROM dbo.KufKifTipFakture WHERE TIP=@t AND TIPFAK=@f", cn, tr);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@f", tf);
        return Convert.ToInt32(await c.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// An empty section yields 1, and existing numbers 1 to 7 yield 8. UPDLOCK with HOLDLOCK keeps
    /// the range locked until the transaction ends, so a concurrent transaction numbering the same
    /// section waits instead of reading the same maximum. The insert that uses the number must
    /// therefore run in the same transaction.
    /// </summary>
    private static async Task<int> SljedeciRbrAsync(SqlConnection cn, SqlTransaction tr, string tip, RobniDokument d, int dio)
    {
        await using var c = new SqlCommand("SELECT ISNULL(MAX(RBR),0)+1 FROM dbo.KufKifKartica WITH (UPDLOCK,HOLDLOCK) WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@d", cn, tr);
        c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@o", d.TipObj); c.Parameters.AddWithValue("@s", d.SifObj); c.Parameters.AddWithValue("@d", dio);
        return Convert.ToInt32(await c.ExecuteScalarAsync());
    }

    /// <summary>
    /// Posts a receipt calculation. The object's stock account takes the left side, backed by input
    /// tax and dependent costs. Each separate cost gets its own cost, tax and liability rows. The
    /// supplier (fallback key 4), RUC and, for "M" objects, the tax built into retail prices take
    /// the right side.
    /// </summary>
    private static async Task<int> UpisiGkUlazAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, UlazSum s)
    {
        var kontoObj = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(kontoObj)) kontoObj = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
        var kontoDob = s.KontoDob;
        if (IsZero(kontoDob)) kontoDob = await AutoKonto(cn, tr, 4);

        var rows = new List<GkRed>();
        // With Iznos 120 and Porez 20, a "V" object is posted at 100, while any other object is
        // posted at 120. For "M" the 20 is balanced by the "Ukalkulisani PDV" row near the end.
        var objekatNetoIznos = d.TipObj == "V" ? R2(s.Iznos - s.Porez) : R2(s.Iznos);
        Add(rows, kontoObj, d.TipObj, d.SifObj, objekatNetoIznos, 0m, "Objekat");
        // When PdvProc is positive it goes left on key 2 and right on key 3, so the two cancel.
        // Otherwise only Pretporez is posted, with no counter row.
        var pret = s.PdvProc > 0 ? s.PdvProc : s.Pretporez;
        if (Abs(pret)) Add(rows, await AutoKonto(cn, tr, 2), d.TipObj, d.SifObj, pret, 0, "Pretporez");
        if (s.PdvProc > 0) Add(rows, await AutoKonto(cn, tr, 3), d.TipObj, d.SifObj, 0, s.PdvProc, "Protukonto pretporeza");
        Add(rows, kontoDob, d.TipKom, d.KomitId, 0, s.Fi, s.NazivKom);
        var kontoZt = await AutoKonto(cn, tr, 7);
        var uvozni = await DajUvozneTroskoveAsync(cn, tr, d);
        // Protukonta gets s.Zt, the UNc costs as (account, amount) pairs, and kontoZt as the
        // default. Each pair it returns becomes a right-side row on the object.
        foreach (var protukonto in KalkulacijaTrosakKonta.Protukonta(
                    s.Zt,
                    uvozni.Where(x => x.UNc).Select(x => (x.KontoTroska, x.Iznos)),
                    kontoZt))
        {
            if (Abs(protukonto.Value))
                Add(rows, protukonto.Key, d.TipObj, d.SifObj, 0, protukonto.Value, "Zavisni troškovi");
        }
        var kontoDobTroska = await AutoKonto(cn, tr, 4);
        var kontoPretporezTroska = await AutoKonto(cn, tr, 2);
        // Each cost with a nonzero amount or tax forms its own balanced group. UNc costs charge
        // the cost row to the object, and all others charge it to the cost's own partner.
        foreach (var t in uvozni)
        {
            var iznos = R2(t.Iznos);
            var pdv = R2(t.Pdv);
            if (!Abs(iznos) && !Abs(pdv)) continue;
            // A cost without its own partner type or code falls back to the document's partner.
            var tipKom = string.IsNullOrWhiteSpace(t.TipKom) ? d.TipKom : t.TipKom;
            var sifKom = t.SifKom > 0 ? t.SifKom : d.KomitId;
            var dok = $"{t.DokVrsta} {t.Broj}".Trim();
            var konto = KalkulacijaTrosakKonta.Konto(t.KontoTroska, kontoZt);
            if (Abs(iznos))
                Add(rows, konto, t.UNc ? d.TipObj : tipKom,
                    t.UNc ? d.SifObj : sifKom, iznos, 0,
                    string.IsNullOrWhiteSpace(dok) ? "Trošak kalkulacije" : dok);
            // PDV troška ne ide cijeli automatski na pretporez: odbitni dio ide
            // na pretporez, a neodbitni ostatak na konto troška.
            var odbitni = R2(pdv * Math.Clamp(t.PdvOdbitakProc, 0m, 100m) / 100m);
            // Taking the remainder keeps the two parts summing exactly to pdv. With pdv 20 and
            // PdvOdbitakProc 60, odbitni is 12 and neodbitni is 8. The clamp makes 150 act as 100,
            // so all of it is deductible, and -10 act as 0.
            var neodbitni = R2(pdv - odbitni);
            if (Abs(odbitni))
                Add(rows, kontoPretporezTroska, tipKom, sifKom, odbitni, 0,
                    "Odbitni PDV — " + dok);
            // Unlike the cost row, this uses KontoTroska as given, or kontoZt when it is blank,
            // without going through KalkulacijaTrosakKonta.Konto.
            if (Abs(neodbitni))
                Add(rows, string.IsNullOrWhiteSpace(t.KontoTroska) ? kontoZt : t.KontoTroska,
                    tipKom, sifKom, neodbitni, 0, "Neodbitni PDV — " + dok);
            // The liability covers cost plus full tax, e.g. 100 + 20 = 120, balancing the cost row
            // and both tax rows.
            var obaveza = R2(iznos + pdv);
            if (Abs(obaveza))
                Add(rows, kontoDobTroska, tipKom, sifKom, 0, obaveza,
                    string.IsNullOrWhiteSpace(dok) ? "Obaveza za trošak" : dok);
        }
        if (Abs(s.Ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, 0, s.Ruc, "RUC");
        if (d.TipObj == "M" && Abs(s.Porez)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, 0, s.Porez, "Ukalkulisani PDV");

        // Whatever rows were added are handed over together under the description "Kalkulacija
        // robe".
        return await UpisiNalogAsync(cn, tr, d, rows, "Kalkulacija robe");
    }

    /// <summary>MP: kupac oduzima robu iz MP, a prihod/PDV od prodaje je uvijek MP.</summary>
    private static async Task<int> UpisiGkIzlazMpAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, IzlazSum s)
    {
        // The buyer account falls back to key 15 and the shop's stock account to key 1. The stock
        // account is always looked up as "M", whatever d.TipObj holds.
        var kup = s.KontoKup;
        if (IsZero(kup)) kup = await AutoKonto(cn, tr, 15);
        var obj = await AnalitickiKonto(cn, tr, "M", d.SifObj, "KONTO");
        if (IsZero(obj)) obj = await AutoKonto(cn, tr, 1);

        // Goods and services are split so that only goods touch stock. With GoodsGross 117,
        // GoodsTax 17 and GoodsNc 80, goodsNet is 100 and ruc is 20.
        var goodsNet = R2(s.GoodsGross - s.GoodsTax);
        var serviceNet = R2(s.ServiceGross - s.ServiceTax);
        var ruc = R2(goodsNet - s.GoodsNc);
        var rows = new List<GkRed>();
        // The buyer carries the full Gross on the left, against revenue and tax on the right.
        Add(rows, kup, d.TipKom, d.KomitId, s.Gross, 0, s.NazivKom);
        if (Abs(goodsNet)) Add(rows, await AutoKonto(cn, tr, 9), "M", d.SifObj, 0, goodsNet, "Prihod maloprodaje");
        if (Abs(serviceNet)) Add(rows, await AutoKonto(cn, tr, 33), "M", d.SifObj, 0, serviceNet, "Prihod usluga");
        if (Abs(s.Tax)) Add(rows, await AutoKonto(cn, tr, 11), "M", d.SifObj, 0, s.Tax, "Obaveza za PDV MP");
        // Stock leaves at retail gross, offset by its built-in tax, RUC and purchase value. In the
        // example, 17 + 20 + 80 equals the 117 removed.
        if (Abs(s.GoodsGross))
        {
            Add(rows, obj, "M", d.SifObj, 0, s.GoodsGross, "Roba u prodavnici");
            if (Abs(s.GoodsTax)) Add(rows, await AutoKonto(cn, tr, 6), "M", d.SifObj, s.GoodsTax, 0, "Ukalkulisani PDV");
            if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), "M", d.SifObj, ruc, 0, "Ukalkulisani RUC");
            if (Abs(s.GoodsNc)) Add(rows, await AutoKonto(cn, tr, 13), "M", d.SifObj, s.GoodsNc, 0, "Nabavna vrijednost prodate robe");
        }
        return await UpisiNalogAsync(cn, tr, d, rows, "MP faktura kupcu");
    }

    private static async Task<int> UpisiGkIzlazVpAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, IzlazSum s)
    {
        // Same buyer fallback as retail, but the stock account comes from the document's own
        // object, with key 16 as the fallback.
        var kup = s.KontoKup;
        if (IsZero(kup)) kup = await AutoKonto(cn, tr, 15);
        var obj = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(obj)) obj = await AutoKonto(cn, tr, 16);

        var goodsNet = R2(s.GoodsGross - s.GoodsTax);
        var serviceNet = R2(s.ServiceGross - s.ServiceTax);
        var ruc = R2(goodsNet - s.GoodsNc);
        var rows = new List<GkRed>();
        Add(rows, kup, d.TipKom, d.KomitId, s.Gross, 0, s.NazivKom);
        if (Abs(goodsNet)) Add(rows, await AutoKonto(cn, tr, 10), d.TipObj, d.SifObj, 0, goodsNet, "Prihod VP");
        if (Abs(serviceNet)) Add(rows, await AutoKonto(cn, tr, 33), d.TipObj, d.SifObj, 0, serviceNet, "Prihod usluge");
        if (Abs(s.Tax)) Add(rows, await AutoKonto(cn, tr, 12), d.TipObj, d.SifObj, 0, s.Tax, "PDV VP");
        // Wholesale stock is reduced at goodsNet rather than gross.
        if (Abs(goodsNet))
        {
            Add(rows, obj, d.TipObj, d.SifObj, 0, goodsNet, "Roba VP");
            // For an account starting with "12", one key-36 row for the full goodsNet replaces the
            // RUC and cost rows.
            if (obj.StartsWith("12", StringComparison.Ordinal))
                Add(rows, await AutoKonto(cn, tr, 36), d.TipObj, d.SifObj, goodsNet, 0, "Smanjenje zalihe proizvodnje");
            else
            {
                if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, ruc, 0, "RUC");
                // goodsNet equals ruc plus GoodsNc, so these two rows balance the stock row.
                if (Abs(s.GoodsNc)) Add(rows, await AutoKonto(cn, tr, 32), d.TipObj, d.SifObj, s.GoodsNc, 0, "Trošak robe");
            }
        }
        return await UpisiNalogAsync(cn, tr, d, rows, "VP izlazni račun");
    }

    /// <summary>
    /// Incoming transfer: stock goes left, and the transferred purchase value (key 14), RUC and,
    /// for "M", built-in tax go right.
    /// </summary>
    private static async Task<int> UpisiGkPrenosUlazAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, PrenosSum s)
    {
        var zaliha = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(zaliha)) zaliha = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
        var rows = new List<GkRed>();
        // The "M" value includes tax and the "V" value excludes it. The entry balances only when
        // inputV equals Ni + Ruc, plus Porez for "M".
        var inputV = d.TipObj == "M" ? s.Iznos : R2(s.Iznos - s.Porez);
        Add(rows, zaliha, d.TipObj, d.SifObj, inputV, 0, "Prijem robe");
        Add(rows, await AutoKonto(cn, tr, 14), d.TipObj, d.SifObj, 0, s.Ni, "Nabavna vrijednost prenosa");
        if (Abs(s.Ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, 0, s.Ruc, "RUC prenosa");
        if (d.TipObj == "M" && Abs(s.Porez)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, 0, s.Porez, "Ukalkulisani PDV");
        return await UpisiNalogAsync(cn, tr, d, rows, "Ulazni prenos robe");
    }

    /// <summary>
    /// Outgoing transfer, mirroring the incoming one with the sides swapped.
    /// </summary>
    private static async Task<int> UpisiGkPrenosIzlazAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, PrenosSum s)
    {
        var zaliha = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(zaliha)) zaliha = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
        var rows = new List<GkRed>();
        var outputV = d.TipObj == "M" ? s.Iznos : R2(s.Iznos - s.Porez);
        Add(rows, zaliha, d.TipObj, d.SifObj, 0, outputV, "Izlaz robe iz objekta");
        if (Abs(s.Ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, s.Ruc, 0, "RUC prenosa");
        if (d.TipObj == "M" && Abs(s.Porez)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, s.Porez, 0, "Ukalkulisani PDV");
        // Document type 55 to partner type "S" (any letter case) sends the purchase value to that
        // warehouse's account, with key 14 as the fallback. It then returns early under its own
        // description.
        if (d.TipDok == 55 && string.Equals(d.TipKom, "S", StringComparison.OrdinalIgnoreCase))
        {
            var materijal = await AnalitickiKonto(cn, tr, "S", d.KomitId, "KONTO");
            if (IsZero(materijal)) materijal = await AutoKonto(cn, tr, 14);
            Add(rows, materijal, "S", d.KomitId, s.Ni, 0, "Ulaz u skladište materijala");
            return await UpisiNalogAsync(cn, tr, d, rows, "Relokacija robe u materijalno");
        }
        Add(rows, await AutoKonto(cn, tr, 14), d.TipObj, d.SifObj, s.Ni, 0, "Nabavna vrijednost prenosa");
        return await UpisiNalogAsync(cn, tr, d, rows, "Izlazni prenos robe");
    }

    /// <summary>
    /// otpis picks the side: a surplus raises stock against RUC, tax and key-38 income, while a
    /// write-off lowers stock against key-39 cost.
    /// </summary>
    private static async Task<int> UpisiGkVisakOtpisAsync(
        SqlConnection cn, SqlTransaction tr, RobniDokument d, PrenosSum s, bool otpis)
    {
        var zaliha = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(zaliha)) zaliha = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
        var valueV = d.TipObj == "M" ? R2(s.Iznos) : R2(s.Iznos - s.Porez);
        var nc = R2(s.Ni);
        // For "M" with Iznos 120, Porez 20 and Ni 70, valueV is 120 and ruc is 30. For "V" with
        // the same inputs, valueV is 100 and ruc is again 30. In both cases the stock row equals
        // ruc + nc, plus tax for "M".
        var ruc = R2(valueV - (d.TipObj == "M" ? s.Porez : 0) - nc);
        var rows = new List<GkRed>();
        if (!otpis)
        {
            Add(rows, zaliha, d.TipObj, d.SifObj, valueV, 0, "Višak robe - zaliha");
            if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, 0, ruc, "RUC na višku");
            if (d.TipObj == "M" && Abs(s.Porez)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, 0, s.Porez, "Ukalkulisani PDV na višku");
            Add(rows, await AutoKonto(cn, tr, 38), d.TipObj, d.SifObj, 0, nc, "Prihod od viška robe");
        }
        else
        {
            Add(rows, zaliha, d.TipObj, d.SifObj, 0, valueV, "Otpis robe - zaliha");
            if (Abs(ruc)) Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, ruc, 0, "RUC na otpisu");
            if (d.TipObj == "M" && Abs(s.Porez)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, s.Porez, 0, "Ukalkulisani PDV na otpisu");
            Add(rows, await AutoKonto(cn, tr, 39), d.TipObj, d.SifObj, nc, 0, "Trošak otpisa / manjka robe");
        }
        return await UpisiNalogAsync(cn, tr, d, rows, otpis ? "Otpis / manjak robe" : "Višak robe");
    }

    /// <summary>
    /// Price change. "V" objects post only the margin change. Other objects post the full Iznos
    /// against margin plus tax. TipDok 30 selects the "Nivelacija cijena" description.
    /// </summary>
    private static async Task<int> UpisiGkNivelacijaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument d, NivelacijaSum s)
    {
        var zaliha = await AnalitickiKonto(cn, tr, d.TipObj, d.SifObj, "KONTO");
        if (IsZero(zaliha)) zaliha = await AutoKonto(cn, tr, d.TipObj == "M" ? 1 : 16);
        // With Iznos 12 and Porez 2, ruc is 10. A "V" object posts 10 on both sides, and any other
        // posts 12 against 10 + 2.
        var ruc = R2(s.Iznos - s.Porez);
        var rows = new List<GkRed>();
        if (d.TipObj == "V")
        {
            Add(rows, zaliha, d.TipObj, d.SifObj, ruc, 0, "Nivelacija VP");
            Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, 0, ruc, "RUC nivelacije");
        }
        else
        {
            Add(rows, zaliha, d.TipObj, d.SifObj, s.Iznos, 0, "Nivelacija MP");
            Add(rows, await AutoKonto(cn, tr, 5), d.TipObj, d.SifObj, 0, ruc, "RUC nivelacije");
            if (Abs(s.Porez)) Add(rows, await AutoKonto(cn, tr, 6), d.TipObj, d.SifObj, 0, s.Porez, "PDV nivelacije");
        }
        return await UpisiNalogAsync(cn, tr, d, rows, d.TipDok == 30 ? "Nivelacija cijena" : "Rabat / promjena cijene");
    }
}
