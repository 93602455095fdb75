/*
 * Turns a relocation goods document into an automatic material intake (document type 1) in
 * warehouse S plus the source's KomitId, all inside the caller's connection and transaction. It
 * checks that the warehouse exists and has no intake for this relocation yet, takes the next
 * document number and writes the header. For each item it then adds a card line and rebuilds the
 * material's stock row. Last, it stores the new document's reference back on the source document.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using FinansWpf.Models;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Returns the new intake number. Any exception leaves earlier inserts in the caller's
    /// transaction, so the caller decides whether to roll back.
    /// </summary>
    public static async Task<int> RelocirajSkladiste(RobniDokument izvor, SqlConnection cn, SqlTransaction tr)
    {
        var idz = izvor.KomitId;
        // Link string that ties the intake to its source. For example TipObj "M", SifObj 3, TipDok
        // 55 and BrDok 12 give "M3/55-12".
        var veza = $"{izvor.TipObj}{izvor.SifObj}/{izvor.TipDok}-{izvor.BrDok}";
        await using (var kk = new SqlCommand("SELECT COUNT(*) FROM Komitenti WHERE TIP='S' AND SIFRA=@s", cn, tr))
        { kk.Parameters.AddWithValue("@s", idz); if (Convert.ToInt32(await kk.ExecuteScalarAsync()) == 0) throw new InvalidOperationException($"Odredišno skladište materijala S{idz} ne postoji u šifarniku Komitenti."); }
        // POZNABR holds the link string, so any hit means this relocation was already posted. The
        // range lock keeps a parallel transaction from inserting the same link before this one
        // commits.
        await using (var ev = new SqlCommand("SELECT TOP 1 BRDOK FROM DokumentMaterijal WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1 AND POZNABR=@v", cn, tr))
        { ev.Parameters.AddWithValue("@m", idz); ev.Parameters.AddWithValue("@v", veza); if (await ev.ExecuteScalarAsync() is not null and not DBNull and var ve) throw new InvalidOperationException($"Za ovaj TIP 55 već postoji materijalni ulaz S{idz}/1-{Convert.ToInt32(ve)}."); }
        // Numbering restarts at 1 for each warehouse. The lock stops two transactions from reading
        // the same maximum.
        int broj; await using (var bcm = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM DokumentMaterijal WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPMAG='S' AND MAGID=@m AND TIPDOK=1", cn, tr))
        { bcm.Parameters.AddWithValue("@m", idz); broj = Convert.ToInt32(await bcm.ExecuteScalarAsync()); }
        await using (var hd = new SqlCommand("INSERT INTO DokumentMaterijal\r\n(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,KNJIZENOPLACANJE,PLACENO,PDV,FISKRACUN)\r\nVALUES('S',@m,1,@b,@tk,@ko,@dt,@op,@poz,@dt,1,@nap,0,0,0,0)", cn, tr))
        { hd.Parameters.AddWithValue("@m", idz); hd.Parameters.AddWithValue("@b", broj); hd.Parameters.AddWithValue("@tk", izvor.TipObj); hd.Parameters.AddWithValue("@ko", izvor.SifObj); hd.Parameters.AddWithValue("@dt", izvor.Datum); hd.Parameters.AddWithValue("@op", "AUTOMATSKI ULAZ IZ RELOKACIJE " + veza); hd.Parameters.AddWithValue("@poz", veza); hd.Parameters.AddWithValue("@nap", "Automatski kreirano knjiženjem relokacije " + veza); await hd.ExecuteNonQueryAsync(); }
        var rbr = 0;
        foreach (var s in izvor.Stavke)
        {
            // Gets the material id matching the item's goods code. Every later query for this item
            // is keyed on that id.
            var mat = await talriNix.Shared.Inventory.InventoryItemLinks.EnsureMaterialForRobaAsync(cn, tr, s.SifRob);
            // A purchase price above zero wins; otherwise the Fc price is used.
            var cij = s.Nc > 0 ? s.Nc : s.Fc;
            // Negative quantities reverse an earlier relocation. With a tolerance of 0.0005, stock
            // 2 and quantity -2.0003 still pass, but -2.001 throws.
            if (s.Kolicina < -0.0005)
            { await using var nst = new SqlCommand("SELECT ISNULL(KOLICINA,0) FROM MaterijalKolicina WITH (UPDLOCK,HOLDLOCK)\r\nWHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat", cn, tr); nst.Parameters.AddWithValue("@m", idz); nst.Parameters.AddWithValue("@mat", mat); var v = await nst.ExecuteScalarAsync(); var dostupno = v == null || v is DBNull ? 0 : Convert.ToDouble(v); if (dostupno + s.Kolicina < -0.0005) throw new InvalidOperationException($"Storno relokacije nije moguć: skladište S{idz} nema dovoljno materijala {mat}. Stanje {dostupno:N3}, potrebno {Math.Abs(s.Kolicina):N3}."); }
            // Line numbers start at 1 and increase only as lines are written.
            await using (var sm = new SqlCommand("INSERT INTO KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC)\r\nVALUES('S',@m,1,@b,@rbr,'M',@mat,@kol,@c,@vr,1,@fc)", cn, tr))
            { sm.Parameters.AddWithValue("@m", idz); sm.Parameters.AddWithValue("@b", broj); sm.Parameters.AddWithValue("@rbr", ++rbr); sm.Parameters.AddWithValue("@mat", mat); sm.Parameters.AddWithValue("@kol", s.Kolicina); sm.Parameters.AddWithValue("@c", cij); sm.Parameters.AddWithValue("@vr", Math.Round(s.Kolicina * cij, 2)); sm.Parameters.AddWithValue("@fc", s.Fc); await sm.ExecuteNonQueryAsync(); }
            double stanje = 0, vrijednost = 0;
            // Stock and value are summed again from every card line of this material in this
            // warehouse, including the line just written, not updated by a delta.
            await using (var pk = new SqlCommand("SELECT ISNULL(SUM(ROUND(KOLICINA*MULT,3)),0),ISNULL(SUM(ROUND(VRIJEDNOST*MULT,2)),0)\r\nFROM KarticaMaterijala WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat", cn, tr))
            { pk.Parameters.AddWithValue("@m", idz); pk.Parameters.AddWithValue("@mat", mat); await using var r = await pk.ExecuteReaderAsync(); if (await r.ReadAsync()) { stanje = Convert.ToDouble(r.GetValue(0)); vrijednost = Convert.ToDouble(r.GetValue(1)); } }
            // Average price is value divided by quantity, so 25 over 10 gives 2.5. Stock below
            // 0.001 gives 0 to avoid dividing by zero.
            double prosjecnaCijena = Math.Abs(stanje) >= 0.001 ? vrijednost / stanje : 0;
            // When existing stock drops to about zero, the stored price is kept rather than
            // overwritten with 0.
            await using var mk = new SqlCommand("IF EXISTS(SELECT 1 FROM MaterijalKolicina WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat)\r\n UPDATE MaterijalKolicina SET KOLICINA=@kol,CIJENA=CASE WHEN ABS(@kol)>=0.001 THEN @c ELSE CIJENA END WHERE TIPMAG='S' AND MAGID=@m AND TIPMAT='M' AND MATID=@mat\r\nELSE INSERT INTO MaterijalKolicina(TIPMAG,MAGID,TIPMAT,MATID,KOLICINA,CIJENA) VALUES('S',@m,'M',@mat,@kol,@c)", cn, tr);
            mk.Parameters.AddWithValue("@m", idz); mk.Parameters.AddWithValue("@mat", mat); mk.Parameters.AddWithValue("@kol", stanje); mk.Parameters.AddWithValue("@c", prosjecnaCijena); await mk.ExecuteNonQueryAsync();
        }
        await using (var link = new SqlCommand("UPDATE RobaDokument SET BRDOP=@p WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn, tr))
        { AddKey(link, izvor); link.Parameters.AddWithValue("@p", $"S{idz}/1-{broj}"); await link.ExecuteNonQueryAsync(); }
        return broj;
    }
}
