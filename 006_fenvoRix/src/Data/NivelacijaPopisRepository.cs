/*
 * Reads and writes two kinds of stock documents, price levelling and inventory count, each made of
 * a header row and numbered item rows keyed by object type, object code, document type and
 * document number. DajDokumenteAsync lists headers, and UcitajAsync picks one of them and adds its
 * items. NoviAsync builds an unsaved document with a provisional number and remembers it in _novi.
 * SnimiAsync then assigns the final number under a lock, writes the header, and replaces all items
 * in one transaction. Saving a levelling also sets the object's current price for each item.
 */
using System.Data;
using FinansWpf.Models;
using FinansWpf.Services;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data;

/// <summary>Repozitorij dokumenata nivelacije i inventurnog popisa (RobaNivelacijaDokument/Kartica).</summary>
public sealed class NivelacijaPopisRepository
{
    /// <summary>
    /// Connection string; each method opens and disposes its own connection.
    /// </summary>
    private readonly string _cs;
    /// <summary>
    /// Documents returned by NoviAsync that have not yet been committed, so SnimiAsync knows to
    /// renumber them.
    /// </summary>
    private readonly HashSet<NivelacijaPopisDokument> _novi = new();
    public NivelacijaPopisRepository(string cs) { _cs = cs; }

    private static void AddKey(SqlCommand c, string tipObj, int sifObj, int tipDok, int brDok)
    {
        c.Parameters.AddWithValue("@to", tipObj); c.Parameters.AddWithValue("@so", sifObj);
        c.Parameters.AddWithValue("@td", tipDok); c.Parameters.AddWithValue("@bd", brDok);
    }

    /// <summary>
    /// Returns headers only, with Stavke left empty, highest number first. A NULL call date falls
    /// back to the document date, and any nonzero KNJIZENO counts as posted.
    /// </summary>
    public async Task<List<NivelacijaPopisDokument>> DajDokumenteAsync(string tipObj, int sifObj, int tipDok)
    {
        var r0 = new List<NivelacijaPopisDokument>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(
            @"SELECT BRDOK,DATUM,ISNULL(POZIV,''),ISNULL(DATUMPOZIVA,DATUM),ISNULL(KNJIZENO,0),ISNULL(OPIS,'')
FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td ORDER BY BRDOK DESC", cn);
        cmd.Parameters.AddWithValue("@to", tipObj); cmd.Parameters.AddWithValue("@so", sifObj); cmd.Parameters.AddWithValue("@td", tipDok);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) r0.Add(new NivelacijaPopisDokument
        {
            TipObj = tipObj, SifObj = sifObj, TipDok = tipDok,
            BrDok = Convert.ToInt32(r[0]), Datum = Convert.ToDateTime(r[1]), Poziv = Convert.ToString(r[2]) ?? "",
            DatumPoziva = Convert.ToDateTime(r[3]), Knjizeno = Convert.ToInt32(r[4]) != 0, Opis = Convert.ToString(r[5]) ?? ""
        });
        return r0;
    }

    public async Task<NivelacijaPopisDokument?> UcitajAsync(string tipObj, int sifObj, int tipDok, int brDok)
    {
        // Finds the header by listing all documents for the key, so a missing number yields null
        // before any item query runs.
        var liste = await DajDokumenteAsync(tipObj, sifObj, tipDok);
        var d = liste.FirstOrDefault(x => x.BrDok == brDok);
        if (d is null) return null;
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Type codes below 100 are levelling documents; the rest are read from the count table.
        bool nivelacija = tipDok < 100;
        // Both queries return the same column positions, but columns 7 and 8 mean old/new price
        // for levelling and price/counted quantity for a count. The inner join on Robe drops items
        // whose article no longer exists, and a missing tariff gives empty Tar and zero Ppp.
        string sql = nivelacija
            ? @"SELECT K.RBR,K.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),K.KOLICINA,K.NC,K.SCIJENA,K.NCIJENA,ISNULL(T.TAR,''),ISNULL(T.PPP,0)
FROM RobaNivelacijaKartica K JOIN Robe R ON R.SIFROB=K.SIFROB LEFT JOIN Tarife T ON T.SIFTAR=R.TARID
WHERE K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.TIPDOK=@td AND K.BRDOK=@bd ORDER BY K.RBR"
            : @"SELECT K.RBR,K.SIFROB,ISNULL(R.BARKOD,''),ISNULL(R.NAZIV,''),ISNULL(R.JMJ,''),K.KOLICINA,K.NC,K.CIJENA,K.SKOLICINA,ISNULL(T.TAR,''),ISNULL(T.PPP,0)
FROM KarticaPopisa K JOIN Robe R ON R.SIFROB=K.SIFROB LEFT JOIN Tarife T ON T.SIFTAR=R.TARID
WHERE K.TIPOBJ=@to AND K.SIFOBJ=@so AND K.TIPDOK=@td AND K.BRDOK=@bd ORDER BY K.RBR";
        await using var cmd = new SqlCommand(sql, cn);
        AddKey(cmd, tipObj, sifObj, tipDok, brDok);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // A count has no new price, so NovaCijena repeats column 7.
            d.Stavke.Add(new NivelacijaPopisStavka
            {
                Rbr = Convert.ToInt32(r[0]), SifRob = Convert.ToInt32(r[1]), Barkod = Convert.ToString(r[2]) ?? "",
                NazivRobe = Convert.ToString(r[3]) ?? "", Jmj = Convert.ToString(r[4]) ?? "",
                Kolicina = Convert.ToDouble(r[5]), Nc = Convert.ToDouble(r[6]),
                StaraCijena = Convert.ToDouble(r[7]),
                NovaCijena = nivelacija ? Convert.ToDouble(r[8]) : Convert.ToDouble(r[7]),
                StvarnaKolicina = tipDok > 100 ? Convert.ToDouble(r[8]) : 0,
                Tar = Convert.ToString(r[9]) ?? "", Ppp = Convert.ToDouble(r[10])
            });
        }
        return d;
    }

    /// <summary>Novi dokument sa sljedećim brojem; popis (tipDok>100) se puni inicijalnim popisom,
    /// samo šifre koje se koriste u objektu ako je sveSifre=false.</summary>
    public async Task<NivelacijaPopisDokument> NoviAsync(string tipObj, int sifObj, int tipDok, bool sveSifre)
    {
        // Both dates start as today; the caller can change them before saving.
        var d = new NivelacijaPopisDokument { TipObj = tipObj, SifObj = sifObj, TipDok = tipDok, Datum = DateTime.Today, DatumPoziva = DateTime.Today };
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Provisional number only: with documents 1 to 7 stored this gives 8, with none it gives
        // 1. SnimiAsync recomputes it.
        await using (var cmd = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td", cn))
        {
            cmd.Parameters.AddWithValue("@to", tipObj); cmd.Parameters.AddWithValue("@so", sifObj); cmd.Parameters.AddWithValue("@td", tipDok);
            d.BrDok = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }
        _novi.Add(d);

        // Count documents are pre-filled from the stored procedure; samoKoristene is 1 when
        // sveSifre is false, limiting the list to codes used in the object.
        if (tipDok > 100)
        {
            await using var cmd = new SqlCommand("DajInicijalniPopis", cn) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("@tipObj", tipObj);
            cmd.Parameters.AddWithValue("@sifObj", sifObj);
            cmd.Parameters.AddWithValue("@samoKoristene", sveSifre ? 0 : 1);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Items are numbered 1, 2, 3 in reader order, and both prices start equal to the
                // current CIJENA.
                d.Stavke.Add(new NivelacijaPopisStavka
                {
                    Rbr = d.Stavke.Count + 1,
                    SifRob = Convert.ToInt32(r["SIFROB"]),
                    Barkod = Convert.ToString(r["BARKOD"]) ?? "",
                    NazivRobe = Convert.ToString(r["NAZIVROBE"]) ?? "",
                    Jmj = Convert.ToString(r["JMJ"]) ?? "",
                    Kolicina = Convert.ToDouble(r["KOLICINA"]),
                    StvarnaKolicina = Convert.ToDouble(r["SKOLICINA"]),
                    Nc = Convert.ToDouble(r["NC"]),
                    StaraCijena = Convert.ToDouble(r["CIJENA"]),
                    NovaCijena = Convert.ToDouble(r["CIJENA"])
                });
            }
        }
        return d;
    }

    /// <summary>Spremi dokument (zaglavlje+stavke) u jednoj transakciji; popis se upisuje u KarticaPopisa, nivelacija u RobaNivelacijaKartica (NC se sprema u obje).</summary>
    public async Task SnimiAsync(NivelacijaPopisDokument d)
    {
        // Edit rights on the document's object are checked before any connection or transaction is
        // opened.
        await UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj, RightAction.Edit);
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using SqlTransaction tr = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            // Novi dokument dobija broj tek pri snimanju, da ne preuzme dokument koji je u međuvremenu snimio drugi korisnik.
            if (_novi.Contains(d))
                await using (var c = new SqlCommand("SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaNivelacijaDokument WITH (UPDLOCK, HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td", cn, tr))
                { AddKey(c, d.TipObj, d.SifObj, d.TipDok, 0); d.BrDok = Convert.ToInt32(await c.ExecuteScalarAsync()); }
            // Upsert of the header; only the UPDATE branch resets SYNC to 0.
            const string upZag = @"IF EXISTS(SELECT 1 FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd)
UPDATE RobaNivelacijaDokument SET DATUM=@dat,OPIS=@op,POZIV=@poz,DATUMPOZIVA=@dp,SYNC=0 WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd
ELSE INSERT INTO RobaNivelacijaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,OPIS,POZIV,DATUMPOZIVA) VALUES(@to,@so,@td,@bd,@dat,@op,@poz,@dp)";
            await using (var c = new SqlCommand(upZag, cn, tr))
            {
                AddKey(c, d.TipObj, d.SifObj, d.TipDok, d.BrDok);
                c.Parameters.AddWithValue("@dat", d.Datum); c.Parameters.AddWithValue("@op", d.Opis ?? "");
                c.Parameters.AddWithValue("@poz", d.Poziv ?? ""); c.Parameters.AddWithValue("@dp", d.DatumPoziva);
                await c.ExecuteNonQueryAsync();
            }

            // ktab is always one of two fixed table names, which is why it can be interpolated
            // into the SQL.
            string ktab = d.JePopis ? "KarticaPopisa" : "RobaNivelacijaKartica";
            // Existing items are deleted and rewritten, so items removed in the UI disappear and
            // the stored order follows the list.
            await using (var c = new SqlCommand($"DELETE FROM {ktab} WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd", cn, tr))
            { AddKey(c, d.TipObj, d.SifObj, d.TipDok, d.BrDok); await c.ExecuteNonQueryAsync(); }

            int rb = 0;
            foreach (var s in d.Stavke)
            {
                // Rbr is renumbered from 1 on the in-memory items as well, closing any gaps left
                // by deletions.
                s.Rbr = ++rb;
                string sql = d.JePopis
                    ? @"INSERT INTO KarticaPopisa(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,SKOLICINA,NC,CIJENA) VALUES(@to,@so,@td,@bd,@rb,@sr,@kol,@sk,@nc,@cij)"
                    : @"INSERT INTO RobaNivelacijaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,NC,SCIJENA,NCIJENA) VALUES(@to,@so,@td,@bd,@rb,@sr,@kol,@nc,@sc,@ncij)";
                await using var c = new SqlCommand(sql, cn, tr);
                AddKey(c, d.TipObj, d.SifObj, d.TipDok, d.BrDok);
                c.Parameters.AddWithValue("@rb", rb); c.Parameters.AddWithValue("@sr", s.SifRob);
                c.Parameters.AddWithValue("@kol", s.Kolicina); c.Parameters.AddWithValue("@nc", s.Nc);
                if (d.JePopis) { c.Parameters.AddWithValue("@sk", s.StvarnaKolicina); c.Parameters.AddWithValue("@cij", s.StaraCijena); }
                else { c.Parameters.AddWithValue("@sc", s.StaraCijena); c.Parameters.AddWithValue("@ncij", s.NovaCijena); }
                await c.ExecuteNonQueryAsync();
                // The same command and its bound parameters are reused, so @ncij, @to, @so and @sr
                // set the object's stock price for this article to the new levelling price.
                if (!d.JePopis) { c.CommandText = "UPDATE RobaKolicina SET CIJENA=@ncij WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr"; await c.ExecuteNonQueryAsync(); }
            }
            // Only after commit is the document dropped from _novi, so later saves update this
            // number instead of taking a new one.
            await tr.CommitAsync();
            _novi.Remove(d);
        }
        catch { await tr.RollbackAsync(); throw; }
    }
}
