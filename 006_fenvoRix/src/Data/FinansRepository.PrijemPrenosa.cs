/*
 * Finds or creates the automatic receipt document that a stock transfer produces in its
 * destination object, linked to the source document by a text key of the form
 * "{TipObj}{SifObj}/{TipDok}-{BrDok}" stored in BRDOP. The lookup method opens its own connection,
 * while the posting method runs inside the caller's connection and transaction and writes the
 * receipt header, its lines, the destination stock rows and, when the selling price changes, a
 * price-levelling document. Because every lookup and number read in the posting takes
 * UPDLOCK,HOLDLOCK, concurrent postings to the same object wait on each other until the
 * transaction ends.
 */
using FinansWpf.Models;
using Microsoft.Data.SqlClient;
using System.Data;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>Automatski prijem koji je knjiženje prenosa napravilo u odredišnom objektu (veza preko BRDOP), ili null.</summary>
    public async Task<RobniDokument?> DajPovezaniPrijemPrenosaAsync(RobniDokument d)
    {
        // Only transfer types 51, 54, 55 and 56 produce a linked receipt; any other type returns
        // null without touching the database.
        if (d.TipDok is not (51 or 54 or 55 or 56)) return null;
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // The receipt lives in the destination object, so TipKom/KomitId of the transfer become
        // TIPOBJ/SIFOBJ here.
        await using var cmd = new SqlCommand("SELECT TOP 1 BRDOK FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOP=@veza", cn);
        cmd.Parameters.AddWithValue("@to", d.TipKom);
        cmd.Parameters.AddWithValue("@so", d.KomitId);
        cmd.Parameters.AddWithValue("@td", UlazniTipZaPrenos(d.TipDok));
        // For example, object M3 transferring document 51-17 gives the key "M3/51-17", which must
        // match the BRDOP written at posting.
        cmd.Parameters.AddWithValue("@veza", $"{d.TipObj}{d.SifObj}/{d.TipDok}-{d.BrDok}");
        var broj = await cmd.ExecuteScalarAsync();
        // No row, or a NULL BRDOK, means the transfer has no receipt yet.
        if (broj == null || broj is DBNull) return null;
        var prijem = new RobniDokument { TipObj = d.TipKom, SifObj = d.KomitId, TipDok = UlazniTipZaPrenos(d.TipDok), BrDok = Convert.ToInt32(broj) };
        // The document is returned only if UcitajDokumentAsync reports a successful load;
        // otherwise null.
        return await UcitajDokumentAsync(prijem) ? prijem : null;
    }

    /// <summary>
    /// Runs within the caller's transaction, so any exception thrown here leaves the caller to undo
    /// everything written so far; returns the receipt's document number.
    /// </summary>
    static async Task<int> KreirajIProknjiziPrijemPrenosaAsync(SqlConnection cn, SqlTransaction tr, RobniDokument izvor)
    {
        // Transfers of type 55 to an "S" destination skip the receipt entirely and return whatever
        // RelocirajSkladiste returns.
        if (izvor.TipDok == 55 && izvor.TipKom == "S")
            return await RelocirajSkladiste(izvor, cn, tr);

        var komitTip = izvor.TipKom;
        var komitId = izvor.KomitId;
        var tipDok = UlazniTipZaPrenos(izvor.TipDok);
        // Same link key format as the lookup method; it is what ties the receipt back to its
        // source.
        var brojVeze = $"{izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}";

        // The locked lookup keeps a second posting of the same transfer from passing this check
        // before the first one commits.
        await using (var veza = new SqlCommand(@"SELECT TOP 1 BRDOK FROM RobaDokument WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOP=@veza", cn, tr))
        {
            veza.Parameters.AddWithValue("@to", komitTip);
            veza.Parameters.AddWithValue("@so", komitId);
            veza.Parameters.AddWithValue("@td", tipDok);
            veza.Parameters.AddWithValue("@veza", brojVeze);
            var postojeci = await veza.ExecuteScalarAsync();
            // A receipt already carrying this link stops the posting instead of adding stock
            // twice.
            if (postojeci != null && postojeci is not DBNull)
                throw new InvalidOperationException($"Za ovaj prenos već postoji prijemni dokument {komitTip}{komitId}/{tipDok}-{Convert.ToInt32(postojeci)}. Knjiženje je zaustavljeno da se ne napravi dupli ulaz.");
        }

        // For "G" destinations the next number is one above the highest BRDOK across both
        // RobaDokument and KPDokument of that object, regardless of type; otherwise it counts only
        // this document type in RobaDokument. With no rows ISNULL yields 0, so numbering starts at
        // 1.
        var brojSql = komitTip == "G"
            ? "SELECT ISNULL(MAX(BRDOK),0)+1 FROM (SELECT BRDOK FROM RobaDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so UNION ALL SELECT BRDOK FROM KPDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@to AND MAGID=@so) X"
            : "SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td";
        int brdok;
        await using (var broj = new SqlCommand(brojSql, cn, tr))
        {
            broj.Parameters.AddWithValue("@to", komitTip);
            broj.Parameters.AddWithValue("@so", komitId);
            broj.Parameters.AddWithValue("@td", tipDok);
            brdok = Convert.ToInt32(await broj.ExecuteScalarAsync());
        }

        // Called with the source object's keys, before the header is written with VOZILOID 0.
        await OsigurajDefaultVoziloAsync(cn, tr, izvor.TipObj, izvor.SifObj);

        // The header is posted at once (KNJIZENO 1) with BROJNIV -1, and DATUM, FAKDAT and DOPDAT
        // all take the transfer's date.
        await using (var hcmd = new SqlCommand(@"INSERT INTO RobaDokument
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,PDV,FISKRACUN,SIFRABAT,LASTEDIT,SYNC)
VALUES(@to,@so,@td,@bd,@dat,@tk,@kom,0,@veza,@brf,@dat,@dat,-1,1,@opis,0,0,@nap,@pdv,0,0,0,0)", cn, tr))
        {
            hcmd.Parameters.AddWithValue("@to", komitTip);
            hcmd.Parameters.AddWithValue("@so", komitId);
            hcmd.Parameters.AddWithValue("@td", tipDok);
            hcmd.Parameters.AddWithValue("@bd", brdok);
            hcmd.Parameters.AddWithValue("@dat", izvor.Datum);
            // TIPKOM/KOMITID point back at the source object, the mirror of the transfer's own
            // fields.
            hcmd.Parameters.AddWithValue("@tk", izvor.TipObj);
            hcmd.Parameters.AddWithValue("@kom", izvor.SifObj);
            hcmd.Parameters.AddWithValue("@veza", brojVeze);
            hcmd.Parameters.AddWithValue("@brf", brojVeze);
            hcmd.Parameters.AddWithValue("@opis", "AUTOMATSKI PRIJEM PRENOSA " + brojVeze);
            hcmd.Parameters.AddWithValue("@nap", "Automatski kreirano knjiženjem prenosa " + brojVeze);
            hcmd.Parameters.AddWithValue("@pdv", izvor.Pdv ? 1 : 0);
            await hcmd.ExecuteNonQueryAsync();
        }

        // "G" destinations also get a header in the separate table written by the legacy helper,
        // numbered with the same brdok.
        if (komitTip == "G")
            await InsertGpReturnLegacyHeaderAsync(cn, tr, izvor, brdok, brojVeze);

        // A reversal is recognised only by this description prefix, compared case-insensitively;
        // it changes how prices are carried over below.
        var jeStorno = (izvor.Opis ?? "").StartsWith("STORNO DOKUMENTA ", StringComparison.OrdinalIgnoreCase);
        int rb = 0;
        var inventoryDoc = new RobniDokument { TipObj = komitTip, SifObj = komitId, TipDok = tipDok, BrDok = brdok, Datum = izvor.Datum };
        // Snapshots for the new receipt are cleared once before any line is written, then saved
        // per item inside the loop.
        await ClearInventorySnapshotsAsync(cn, tr, inventoryDoc);
        int nextNiv = 0, nivRB = 0;
        foreach (var stavka in izvor.Stavke)
        {
            // For "G" the receipt price and the value passed to the legacy line come from
            // ReadUniqueGpReturnPriceAsync; elsewhere the transfer line's own price is used, with
            // 0 in place of the first value.
            var gpPovrat = komitTip == "G"
                ? await ReadUniqueGpReturnPriceAsync(cn, tr, stavka.SifRob)
                : (0, stavka.Cijena);
            var prijemnaCijena = gpPovrat.Item2;

            await using (var script = new SqlCommand(@"INSERT INTO RobaKartica
(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)
VALUES(@to,@so,@td,@bd,@rbr,@sr,@kol,@fc,@nc,@cij,@duz,1,0)", cn, tr))
            {
                script.Parameters.AddWithValue("@to", komitTip);
                script.Parameters.AddWithValue("@so", komitId);
                script.Parameters.AddWithValue("@td", tipDok);
                script.Parameters.AddWithValue("@bd", brdok);
                // Line numbers run 1, 2, 3 in item order and are reused for the legacy line and
                // levelling rows keyed by rb.
                script.Parameters.AddWithValue("@rbr", ++rb);
                script.Parameters.AddWithValue("@sr", stavka.SifRob);
                script.Parameters.AddWithValue("@kol", stavka.Kolicina);
                script.Parameters.AddWithValue("@fc", stavka.Fc);
                script.Parameters.AddWithValue("@nc", stavka.Nc);
                script.Parameters.AddWithValue("@cij", prijemnaCijena);
                // A missing or non-positive DuzCijena falls back to the line's Cijena.
                script.Parameters.AddWithValue("@duz", stavka.DuzCijena > 0 ? stavka.DuzCijena : stavka.Cijena);
                await script.ExecuteNonQueryAsync();
            }

            if (komitTip == "G")
                await InsertGpReturnLegacyLineAsync(cn, tr, komitId, brdok, rb, gpPovrat.Item1, stavka.Kolicina, prijemnaCijena, stavka.Nc);

            // Saved after the card line is inserted but before RobaKolicina changes for this item.
            await SaveInventorySnapshotAsync(cn, tr, inventoryDoc, stavka.SifRob);

            double stanje = 0, staraCijena = 0, staraNc = 0, staraFc = 0; bool postoji = false;
            // The locked read of the destination stock row returns nothing when the item was never
            // stocked there; the values then stay 0 and postoji stays false.
            await using (var read = new SqlCommand(@"SELECT ISNULL(KOLICINA,0),ISNULL(CIJENA,0),ISNULL(NC,0),ISNULL(FC,0) FROM RobaKolicina WITH (UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr", cn, tr))
            {
                read.Parameters.AddWithValue("@to", komitTip); read.Parameters.AddWithValue("@so", komitId); read.Parameters.AddWithValue("@sr", stavka.SifRob);
                await using var r = await read.ExecuteReaderAsync();
                if (await r.ReadAsync()) { postoji = true; stanje = Convert.ToDouble(r.GetValue(0)); staraCijena = Convert.ToDouble(r.GetValue(1)); staraNc = Convert.ToDouble(r.GetValue(2)); staraFc = Convert.ToDouble(r.GetValue(3)); }
            }

            // Quantities are kept to three decimals; negative line quantities (reversals) lower
            // the stock.
            var novoStanje = Math.Round(stanje + stavka.Kolicina, 3);
            // Only a decreasing line can fail here: with stock 2 and quantity -3 the result is -1
            // and posting stops, while a positive quantity is accepted even on negative stock.
            if (stavka.Kolicina < -0.0005 && novoStanje < -0.0005)
                throw new InvalidOperationException($"Storno prenosa nije moguć: odredišni objekat {komitTip}{komitId} nema dovoljno artikla {stavka.SifRob}. Stanje {stanje:N3}, potrebno {Math.Abs(stavka.Kolicina):N3}.");

            if (postoji)
            {
                await using var up = new SqlCommand(@"UPDATE RobaKolicina SET KOLICINA=@kol,FC=@fc,NC=@nc,CIJENA=@cij
WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr", cn, tr);
                up.Parameters.AddWithValue("@to", komitTip); up.Parameters.AddWithValue("@so", komitId); up.Parameters.AddWithValue("@sr", stavka.SifRob);
                up.Parameters.AddWithValue("@kol", novoStanje);
                // A reversal keeps the stored FC; a normal receipt overwrites it with the line's
                // value.
                up.Parameters.AddWithValue("@fc", jeStorno ? staraFc : stavka.Fc);
                // NC is blended through InventoryCost.WeightedAverage from the old quantity and NC
                // with the incoming quantity and NC.
                up.Parameters.AddWithValue("@nc", Services.InventoryCost.WeightedAverage(stanje, staraNc, stavka.Kolicina, stavka.Nc));
                // A reversal or a "G" destination keeps the old selling price; otherwise the
                // line's Cijena replaces it.
                up.Parameters.AddWithValue("@cij", (jeStorno || komitTip == "G") ? staraCijena : stavka.Cijena); await up.ExecuteNonQueryAsync();
            }
            else
            {
                await using var ins = new SqlCommand(@"INSERT INTO RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA)
VALUES(@to,@so,@sr,@kol,@fc,@nc,@cij)", cn, tr);
                // A new stock row takes the line's FC and NC directly and the receipt price chosen
                // above.
                ins.Parameters.AddWithValue("@to", komitTip); ins.Parameters.AddWithValue("@so", komitId); ins.Parameters.AddWithValue("@sr", stavka.SifRob); ins.Parameters.AddWithValue("@kol", novoStanje); ins.Parameters.AddWithValue("@fc", stavka.Fc); ins.Parameters.AddWithValue("@nc", stavka.Nc); ins.Parameters.AddWithValue("@cij", prijemnaCijena); await ins.ExecuteNonQueryAsync();
            }

            // Levelling applies only to "M" or "V" destinations on a normal receipt where stock
            // already existed, was positive, and its selling price differs from the incoming one;
            // small tolerances absorb rounding noise.
            if ((komitTip == "M" || komitTip == "V") && !jeStorno && postoji && stanje > 0.0008 && Math.Abs(staraCijena - stavka.Cijena) > 0.00008)
            {
                // nextNiv stays 0 until the first price change, so at most one levelling header is
                // created per posting and later items add lines to it.
                if (nextNiv == 0)
                {
                    // Levelling number is one above the highest type-30 document of the object,
                    // starting at 1.
                    await using (var nb = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaNivelacijaDokument WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=30", cn, tr))
                    {
                        nb.Parameters.AddWithValue("@to", komitTip); nb.Parameters.AddWithValue("@so", komitId);
                        nextNiv = Convert.ToInt32(await nb.ExecuteScalarAsync());
                    }
                    await using var nh = new SqlCommand(@"INSERT INTO RobaNivelacijaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,OPIS,POZIV,DATUMPOZIVA,KNJIZENO,SYNC)
VALUES(@to,@so,30,@bn,@dat,@op,@poz,@dat,1,0)", cn, tr);
                    // POZIV references the new receipt, e.g. "M3/…-brdok", tying the levelling to
                    // it.
                    nh.Parameters.AddWithValue("@to", komitTip); nh.Parameters.AddWithValue("@so", komitId); nh.Parameters.AddWithValue("@bn", nextNiv); nh.Parameters.AddWithValue("@dat", izvor.Datum); nh.Parameters.AddWithValue("@op", "AUTOMATSKA NIVELACIJA CIJENE PRI PRIJEMU PRENOSA"); nh.Parameters.AddWithValue("@poz", $"{komitTip}{komitId}/{tipDok}-{brdok}"); await nh.ExecuteNonQueryAsync();
                }
                await using var nl = new SqlCommand(@"INSERT INTO RobaNivelacijaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,NC,SCIJENA,NCIJENA)
VALUES(@to,@so,30,@bn,@rbr,@sr,@kol,@nc,@st,@nov)", cn, tr);
                nl.Parameters.AddWithValue("@to", komitTip); nl.Parameters.AddWithValue("@so", komitId); nl.Parameters.AddWithValue("@bn", nextNiv); nl.Parameters.AddWithValue("@rbr", ++nivRB);
                // The levelled quantity is the stock before this receipt: stock 10 at old price 5
                // and new price 6 gives a line of 10 pieces from 5 to 6.
                nl.Parameters.AddWithValue("@sr", stavka.SifRob); nl.Parameters.AddWithValue("@kol", stanje); nl.Parameters.AddWithValue("@nc", stavka.Nc); nl.Parameters.AddWithValue("@st", staraCijena); nl.Parameters.AddWithValue("@nov", stavka.Cijena);
                await nl.ExecuteNonQueryAsync();
            }
        }
        // With no items, only the header and cleared snapshots exist, and this number is still
        // returned.
        return brdok;
    }
}
