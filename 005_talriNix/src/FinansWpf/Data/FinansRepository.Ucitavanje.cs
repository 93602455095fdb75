/*
 * Loads one goods document into the given RobniDokument: its header from RobaDokument, then its
 * items ordered by RBR. LoadAsync first awaits a Preview access check, then reads the header on
 * one connection. It then picks an item table and reads the items on that same connection,
 * deriving each item's net base, discounted price and margin.
 */
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    public async Task<bool> LoadAsync(RobniDokument d)
    {
        await UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj, RightAction.Preview);
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using (var cmd = new SqlCommand("SELECT TOP 1 DATUM,TIPKOM,KOMITID,ISNULL(VOZILOID,0),ISNULL(BRDOP,''),ISNULL(BRFAK,''),FAKDAT,DOPDAT,\r\nISNULL(OPIS,''),ISNULL(PLACENO,0),ISNULL(ROKPL,0),ISNULL(NAPOMENA,''),ISNULL(PDV,0),ISNULL(FISKRACUN,0),ISNULL(SIFRABAT,0),ISNULL(KNJIZENO,0)\r\nFROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn))
        {
            AddKey(cmd, d);
            await using var rdr = await cmd.ExecuteReaderAsync();
            // With no header row the method returns false, leaving the document's fields and
            // Stavke unchanged.
            if (!await rdr.ReadAsync()) return false;
            // Datum is set first because null FakDat and DopDat fall back to it.
            d.Datum = rdr.IsDBNull(0) ? DateTime.Today : rdr.GetDateTime(0);
            d.TipKom = rdr.IsDBNull(1) ? "-" : rdr.GetString(1).Trim();
            d.KomitId = rdr.IsDBNull(2) ? 0 : Convert.ToInt32(rdr.GetValue(2));
            d.VoziloId = Convert.ToInt32(rdr.GetValue(3));
            d.BrDop = Convert.ToString(rdr.GetValue(4))?.Trim() ?? "";
            d.BrFak = Convert.ToString(rdr.GetValue(5))?.Trim() ?? "";
            d.FakDat = rdr.IsDBNull(6) ? d.Datum : rdr.GetDateTime(6);
            d.DopDat = rdr.IsDBNull(7) ? d.Datum : rdr.GetDateTime(7);
            d.Opis = Convert.ToString(rdr.GetValue(8))?.Trim() ?? "";
            d.Placeno = Convert.ToInt32(rdr.GetValue(9)) != 0;
            d.RokPl = Convert.ToInt32(rdr.GetValue(10));
            d.Napomena = Convert.ToString(rdr.GetValue(11))?.Trim() ?? "";
            d.Pdv = Convert.ToInt32(rdr.GetValue(12)) != 0;
            d.FiskRacun = Convert.ToInt32(rdr.GetValue(13));
            d.SifRabat = Convert.ToInt64(rdr.GetValue(14));
            d.Knjizeno = Convert.ToInt32(rdr.GetValue(15)) != 0;
        }
        // For document types 0, 4 and 52, any partner and vehicle values that were read are
        // overwritten with "-" and 0.
        if (d.TipDok is 0 or 4 or 52) { d.TipKom = "-"; d.KomitId = 0; d.VoziloId = 0; }
        // Stavke is cleared only after the header is found, so a reload replaces the items instead
        // of appending to them.
        d.Stavke.Clear();

        // The table name comes from two fixed literals only. Booked documents read RobaKartica,
        // while unbooked ones use RobaKarticaPredracuna when ImaStavkiAsync finds rows there.
        string robTable = KoristiPredracunskuKarticu(d.TipDok)
            ? "RobaKarticaPredracuna"
            : d.Knjizeno
                ? "RobaKartica"
                : await ImaStavkiAsync(cn, "RobaKarticaPredracuna", d) ? "RobaKarticaPredracuna" : "RobaKartica";
        string q = "SELECT K.RBR,K.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),K.KOLICINA,K.FC,K.NC,K.CIJENA,K.DUZCIJENA,ISNULL(K.RABAT,0),\r\nISNULL(T.TAR,''),ISNULL(T.PPP,0),ISNULL(Q.KOLICINA,0)\r\nFROM " + robTable + " K\r\nLEFT JOIN Robe R ON R.SIFROB=K.SIFROB\r\nLEFT JOIN Tarife T ON T.SIFTAR=R.TARID\r\nLEFT JOIN RobaKolicina Q ON Q.TIPOBJ=K.TIPOBJ AND Q.SIFOBJ=K.SIFOBJ AND Q.SIFROB=K.SIFROB\r\nWHERE K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.TIPDOK=@td AND K.BRDOK=@bd ORDER BY K.RBR";
        await using var stm = new SqlCommand(q, cn); AddKey(stm, d);
        await using var reader = await stm.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            double fc = Convert.ToDouble(reader.GetValue(6)), nc = Convert.ToDouble(reader.GetValue(7)), cijena = Convert.ToDouble(reader.GetValue(8)), rabat = Convert.ToDouble(reader.GetValue(10)), pdv = Convert.ToDouble(reader.GetValue(12));
            // For object type M, VAT is stripped from the price: cijena 121 with pdv 21 gives
            // osnova 100.
            double osnova = d.TipObj == "M" && pdv > 0 ? cijena / (1 + pdv / 100) : cijena;
            // Only types above 100 apply the discount: osnova 100 with rabat 10 gives pprab 90.
            double pprab = d.TipDok > 100 ? osnova * (100 - rabat) / 100 : osnova;
            var rs = new RobnaStavka
            {
                Rbr = Convert.ToInt32(reader.GetValue(0)), SifRob = Convert.ToInt32(reader.GetValue(1)), BarKod = reader.GetString(2).Trim(), NazivRobe = reader.GetString(3).Trim(), Jmj = reader.GetString(4).Trim(),
                Kolicina = Convert.ToDouble(reader.GetValue(5)), Fc = fc, ZavisniTrosak = nc - fc, Nc = nc, Cijena = cijena, DuzCijena = Convert.ToDouble(reader.GetValue(9)), Rabat = rabat,
                Ruc = nc != 0 ? 100 * (pprab - nc) / nc : 0, PdvProc = pdv
            };
            d.Stavke.Add(rs);
        }
        return true;
    }
}
