/*
 * Builds the data for a monthly VAT return from the output (I) and input (U) VAT books that
 * VatBookService loads. Rows are split by TipFak into base and VAT fields P11–P51. End-consumption
 * VAT is computed for three locations. Company name, address, place and ID number come from the
 * selected business database. Open requires AppSession.Firma to be set, so BuildAsync fails before
 * writing anything when no database is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed class PdvReturnService
{
    /// <summary>
    /// Only creates the connection; callers must open it.
    /// </summary>
    private SqlConnection Open()
    {
        if (AppSession.Firma == null)
            throw new InvalidOperationException("Nije odabrana poslovna baza.");
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    public async Task<PdvReturnData> BuildAsync(int godina, int mjesec, string tipObj, int sifObj)
    {
        var od = new DateTime(godina, mjesec, 1);
        // The period runs from the first to the last day of the month, e.g. the 30th for month 4.
        var doDatuma = od.AddMonths(1).AddDays(-1);
        var svc = new VatBookService();
        var kif = await svc.LoadAsync("I", tipObj, sifObj, mjesec, null, null);
        var kuf = await svc.LoadAsync("U", tipObj, sifObj, mjesec, null, null);
        var d = new PdvReturnData { Period = $"{od:dd.MM.yyyy}-{doDatuma:dd.MM.yyyy}" };
        await FillCompanyAsync(d);
        // When Osnovica is zero, ValueForTaxBase falls back to gross minus VAT.
        d.P12 = kif.Where(x => x.TipFak == "I").Sum(x => x.ValueForTaxBase());
        d.P13 = kif.Where(x => x.TipFak == "O").Sum(x => x.ValueForTaxBase());
        d.P11 = kif.Where(x => x.TipFak != "I" && x.TipFak != "O").Sum(x => x.ValueForTaxBase());
        // P51 sums VAT over all output rows, whatever their type.
        d.P51 = kif.Sum(x => x.Pdv);
        d.P22 = kuf.Where(x => x.TipFak == "U").Sum(x => x.Osnovica);
        d.P23 = kuf.Where(x => x.TipFak == "P").Sum(x => x.Osnovica);
        d.P21 = kuf.Where(x => x.TipFak != "U" && x.TipFak != "P").Sum(x => x.Osnovica);
        d.P42 = kuf.Where(x => x.TipFak == "U").Sum(x => x.PdvZaOdbiti);
        // For type P the field takes the flat-rate compensation, not deductible VAT.
        d.P43 = kuf.Where(x => x.TipFak == "P").Sum(x => x.KufPausalnaNaknada);
        d.P41 = kuf.Where(x => x.TipFak != "U" && x.TipFak != "P").Sum(x => x.PdvZaOdbiti);
        // Location codes are 0, 1 and 2, one field each.
        d.P32FbiH = EndConsumption(kif, kuf, 0);
        d.P33Rs = EndConsumption(kif, kuf, 1);
        d.P34Brcko = EndConsumption(kif, kuf, 2);
        return d;
    }

    private static decimal EndConsumption(IEnumerable<VatBookRow> kif, IEnumerable<VatBookRow> kuf, int lokacija)
    {
        // Output VAT counts only for buyers not registered for VAT, placed by the resolver. Input
        // non-deductible VAT is placed by the object's own location, and the two sums are added.
        var o = kif.Where(x => x.Pdv != 0 && !x.KomitentRegistrovanPdv
            && VatLocationResolver.SupplyConsumptionLocation(x) == lokacija)
            .Sum(x => x.Pdv);
        var n = kuf.Where(x => x.PdvNeOdbiti != 0 && x.ObjekatLokacija == lokacija)
            .Sum(x => x.PdvNeOdbiti);
        return o + n;
    }

    private async Task FillCompanyAsync(PdvReturnData d)
    {
        await using var cn = Open();
        await cn.OpenAsync();
        await using (var c = new SqlCommand("SELECT TOP 1 ISNULL(FIRMA1,''),ISNULL(FIRMA2,''),ISNULL(FIRMA3,'') FROM Podesenja", cn))
        await using (var r = await c.ExecuteReaderAsync())
        {
            if (await r.ReadAsync())
            {
                d.Naziv = r.GetString(0).Trim();
                d.Adresa = r.GetString(1).Trim();
                d.Mjesto = r.GetString(2).Trim();
            }
        }
        string rawPdv = "";
        await using (var c = new SqlCommand("SELECT TOP 1 ISNULL(FIRMA5,'') FROM dbo.Podesenja", cn))
            rawPdv = (await c.ExecuteScalarAsync())?.ToString() ?? "";
        var digits = new string(rawPdv.Where(char.IsDigit).ToArray());
        // A value with fewer than 12 digits triggers a second lookup in the company's own
        // Komitenti row.
        if (digits.Length < 12)
        {
            await using (var c = new SqlCommand("SELECT TOP 1 ISNULL(NULLIF(NAZ3,''),NULLIF(PDVBROJ,''),'') "
                + "FROM dbo.Komitenti WHERE TIP='F' AND SIFRA=0", cn))
            {
                rawPdv = (await c.ExecuteScalarAsync())?.ToString() ?? "";
                digits = new string(rawPdv.Where(char.IsDigit).ToArray());
            }
        }
        // Keeps the first 12 digits. If neither source gives 12, whatever digits were found are
        // kept, possibly none.
        d.IdBroj = digits.Length >= 12 ? digits[..12] : digits;
    }
}

internal static class VatRowExtensions
{
    public static decimal ValueForTaxBase(this VatBookRow x)
        => x.Osnovica != 0 ? x.Osnovica : x.IznosSaPdv - x.Pdv;
}
