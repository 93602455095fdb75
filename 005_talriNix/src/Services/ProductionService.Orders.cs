/*
 * Closes production orders, manages warehouse records, and serves read-only production and
 * material reports from SQL Server. CloseOrderAsync runs in a fixed order. It checks rights, reads
 * any application record before a transaction starts, and then, inside one transaction, runs
 * CheckOrderIdentityAsync and SaveActualsInsideAsync. After that it either commits early, or goes
 * on to stock checks, account checks and inventory movements before committing. The warehouse
 * methods and GetWarehouseAccountAsync reduce the type code to its first character, or "S" when it
 * is blank. Each report opens its own connection, demands the View right on "Proizvodnja" and
 * returns the rows as a DataTable.
 */
using System.Collections.Generic;
using System.Data;
using talriNix.Models;
using talriNix.Shared.Security;
using Microsoft.Data.SqlClient;
namespace talriNix.Services;
public sealed partial class ProductionService
{
    /// <summary>
    /// Reads the header's unit and date, plus counts of its material and product lines, all in one
    /// row. Throws if the row is missing or if any of these differs from the in-memory order. This
    /// catches an order that changed in another window since it was loaded. For example, the order
    /// holds 3 material lines but the database now has 4. Only the date part is compared, so a
    /// change to the time of day alone passes.
    /// </summary>
    private static async System.Threading.Tasks.Task CheckOrderIdentityAsync(SqlConnection cn, SqlTransaction tx, ProductionOrder n)
    {
        using var cmd = new SqlCommand("SELECT JedinicaID,Datum,(SELECT COUNT(*) FROM ProizvodnjaNalogMaterijal WHERE NalogID=@i),(SELECT COUNT(*) FROM ProizvodnjaNalogGP WHERE NalogID=@i) FROM ProizvodnjaNalog WHERE NalogID=@i", cn, tx);
        cmd.Parameters.AddWithValue("@i", n.NalogId);
        using var r = await cmd.ExecuteReaderAsync();
        // The && chain short-circuits, so a missing header (ReadAsync false) goes straight to the
        // throw without touching r[0].
        if (!(await r.ReadAsync() && Convert.ToInt32(r[0]) == n.JedinicaId && Convert.ToDateTime(r[1]).Date == n.Datum.Date && Convert.ToInt32(r[2]) == n.Materijal.Count && Convert.ToInt32(r[3]) == n.Proizvodi.Count))
            throw new System.InvalidOperationException("Radni nalog je izmijenjen u drugom prozoru. Osvježi i ponovo otvori nalog.");
    }
    /// <summary>
    /// Writes actual quantities and prices back to each material line and actual quantities to each
    /// product line, then stores the rounded total cost on the header. It runs inside the caller's
    /// transaction, so any throw here is undone by the caller's rollback.
    /// </summary>
    private static async System.Threading.Tasks.Task SaveActualsInsideAsync(SqlConnection cn, SqlTransaction tx, ProductionOrder n)
    {
        foreach (var d in n.Materijal)
        {
            using var cmd = new SqlCommand("UPDATE ProizvodnjaNalogMaterijal SET KolicinaStvarna=@q,Cijena=@c WHERE NalogID=@id AND Rbr=@r AND TIPMAT=@t AND MATID=@m", cn, tx);
            cmd.Parameters.AddWithValue("@q", d.KolicinaStvarna); cmd.Parameters.AddWithValue("@c", d.Cijena);
            cmd.Parameters.AddWithValue("@id", n.NalogId); cmd.Parameters.AddWithValue("@r", d.Rbr);
            cmd.Parameters.AddWithValue("@t", d.TipMat); cmd.Parameters.AddWithValue("@m", d.MatId);
            // Each line is matched on its full key. An affected count other than 1 means the line
            // was removed or re-keyed in the meantime, so the whole close is aborted.
            if (await cmd.ExecuteNonQueryAsync() != 1) throw new System.InvalidOperationException("Stavke naloga su promijenjene. Ponovo otvori nalog.");
        }
        foreach (var d in n.Proizvodi)
        {
            using var cmd = new SqlCommand("UPDATE ProizvodnjaNalogGP SET KolicinaStvarna=@q WHERE NalogID=@id AND Rbr=@r AND SifRobGP=@g", cn, tx);
            cmd.Parameters.AddWithValue("@q", d.KolicinaStvarna); cmd.Parameters.AddWithValue("@id", n.NalogId); cmd.Parameters.AddWithValue("@r", d.Rbr); cmd.Parameters.AddWithValue("@g", d.SifRobGp);
            if (await cmd.ExecuteNonQueryAsync() != 1) throw new System.InvalidOperationException("Stavke naloga su promijenjene. Ponovo otvori nalog.");
        }
        // The affected-row count is not checked here, because CheckOrderIdentityAsync already
        // required the header row earlier in the same transaction.
        using var save = new SqlCommand("UPDATE ProizvodnjaNalog SET StvarniTrosak=@s WHERE NalogID=@id", cn, tx);
        // Total is the sum of actual quantity times price, rounded with decimal Math.Round (ties
        // to even). Example: 1.5×2.00 + 3×0.333 = 3.999, which stores as 4.00; a raw 0.125 would
        // store as 0.12.
        save.Parameters.AddWithValue("@s", System.Math.Round(n.Materijal.Sum(x => x.KolicinaStvarna * x.Cijena), 2)); save.Parameters.AddWithValue("@id", n.NalogId);
        await save.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// confirmShortage receives a material name and returns true to go on despite too little stock.
    /// When it is null, any shortage aborts the close. The connection and transaction are local, so
    /// nothing stays open after return or throw.
    /// </summary>
    public async System.Threading.Tasks.Task CloseOrderAsync(ProductionOrder n, System.Func<string, bool> confirmShortage = null)
    {
        // The rights check runs before schema work or any connection is opened.
        await ModuleAccess.DemandAsync("Proizvodnja", talriNix.Shared.Security.RightAction.Post);
        await EnsureSchemaAsync();
        // An order whose NalogId is 0 has never been saved, so there are no database rows to check
        // or update.
        if (n.NalogId == 0) throw new System.InvalidOperationException("Sačuvaj novi nalog prije zatvaranja.");
        using var cn = CreateConnection(); await cn.OpenAsync();
        // This lookup deliberately runs before BeginTransaction. Once a local transaction is
        // pending, SqlClient rejects commands on that connection that do not carry it, and this
        // command has no tx.
        string applied = "";
        {
            using var chk = new SqlCommand("SELECT ApplyDate FROM dbo.ProductionOrderApplications WHERE OrderId=@id", cn);
            chk.Parameters.AddWithValue("@id", n.NalogId);
            var a = await chk.ExecuteScalarAsync();
            // Null or DBNull becomes the empty string. Any other ApplyDate becomes its string
            // form, so a non-empty applied means an application record exists.
            applied = a is null || a == System.DBNull.Value ? "" : Convert.ToString(a) ?? "";
        }
        using var tx = cn.BeginTransaction();
        // posted is set just before each Commit, so the catch never rolls back a committed
        // transaction. It also means an exception thrown by Commit itself is rethrown without a
        // Rollback call.
        var posted = false;
        try
        {
            // The identity check comes first, so actuals are never written over lines that changed
            // elsewhere. Saving comes before the applied test, so actuals are stored even on the
            // early-commit path.
            await CheckOrderIdentityAsync(cn, tx, n);
            await SaveActualsInsideAsync(cn, tx, n);
            // The inner join on the unit table means an order whose unit row is missing reads as
            // "not found" as well.
            await using var hdr = new SqlCommand("SELECT I.JedinicaID,I.Datum,I.Vrijeme,I.StavkaAnalitike,I.TipObjMaterijal,I.SifObjMaterijal,I.TipObjGP,I.SifObjGP,I.MagIDMaterijal,I.MagIDGP,ISNULL(J.Konto,'')JK,ISNULL(I.KontoMaterijal,'')KM,ISNULL(I.KontoGP,'')KG,ISNULL(I.KontoWIP,'')KW FROM ProizvodnjaNalog I JOIN ProizvodjacProizvodnihJedinica J ON J.JedinicaID=I.JedinicaID WHERE I.NalogID=@id", cn, tx);
            hdr.Parameters.AddWithValue("@id", n.NalogId);
            using var h = await hdr.ExecuteReaderAsync(); if (!await h.ReadAsync()) throw new System.InvalidOperationException("Nalog nije pronađen.");
            // The SQL ISNULL already turns missing accounts into '', so only trimming is needed. A
            // whitespace-only account ends up with length 0 and fails the check further down.
            var analitika = Convert.ToInt32(h["StavkaAnalitike"]); var unitKonto = h["JK"]?.ToString()?.Trim() ?? ""; var dat = Convert.ToDateTime(h["Datum"]);
            // magM stays null when the header has no material warehouse; the later commands then
            // pass 0 in its place.
            var tipM = h["TipObjMaterijal"].ToString() ?? "K"; var sifM = Convert.ToInt32(h["SifObjMaterijal"]); int? magM = h["MagIDMaterijal"] == System.DBNull.Value ? null : Convert.ToInt32(h["MagIDMaterijal"]);
            var km = h["KM"]?.ToString()?.Trim() ?? ""; var kg = h["KG"]?.ToString()?.Trim() ?? ""; var kw = h["KW"]?.ToString()?.Trim() ?? "";
            // The reader must be closed before the next command on this connection, because a
            // connection allows only one open reader unless multiple active result sets are
            // enabled.
            h.Close();
            // An order that already has an application record only gets its actuals saved and
            // committed. Stock checks and inventory movements are skipped.
            if (applied.Length != 0)
            { posted = true; tx.Commit(); return; }
            // Lists the order's materials that have a card row in the header's warehouse with the
            // material account and analytics. Current stock comes from a left join, so a missing
            // stock row reads as 0. @datFrom is echoed back as column 5 so the shortage report can
            // take the order date. Materials without a matching card row do not appear here; the
            // per-material check below rejects them.
            using (var chk = new SqlCommand("SELECT M.MatID,M.Naziv,M.KolicinaZahtjev,ISNULL(cur.Kolicina,0),ISNULL(cur.NabCijena,0),@datFrom FROM ProizvodnjaNalogMaterijal P JOIN KarticaMaterijala M ON M.TipMag=@tm AND M.MagID=@mag AND M.MatID=P.MATID AND M.KONTO=@km AND M.Analitika=@a LEFT JOIN MaterijalKolicina cur ON cur.TipMag=M.TIPMAG AND cur.MagID=M.MAGID AND cur.MatID=M.MatID AND cur.Konto=M.KONTO AND cur.Analitika=M.Analitika WHERE P.NalogID=@id", cn, tx))
            {
                chk.Parameters.AddWithValue("@tm", tipM);
                chk.Parameters.AddWithValue("@mag", magM is null ? 0 : magM);
                chk.Parameters.AddWithValue("@km", km);
                chk.Parameters.AddWithValue("@a", analitika);
                chk.Parameters.AddWithValue("@id", n.NalogId);
                chk.Parameters.AddWithValue("@datFrom", dat);
                using var q = await chk.ExecuteReaderAsync();
                while (await q.ReadAsync())
                {
                    // Column 2 is the card row's requested quantity and column 3 is the current
                    // stock. Both are read as decimal.
                    var qty = q.GetDecimal(2);
                    var stock = q.GetDecimal(3);
                    // Example: requested 10 with stock 7 is a shortage. The callback gets the
                    // material name. If it returns true, a shortage record with 10 and 7 is
                    // written inside the transaction. If it returns false, or there is no
                    // callback, the method throws with that name.
                    if (stock < qty)
                    {
                        if (confirmShortage is null || !confirmShortage(Convert.ToString(q[1]) ?? "")) throw new System.InvalidOperationException("Nema dovoljno robe na skladištu: " + q[1]);
                        await SkladistaService.ReportShortageAsync(cn, tx, tipM, magM ?? 0, q.GetInt32(0), q.GetString(1), qty, stock, System.Convert.ToDateTime(q[5]), "PRODUKCIJA");
                    }
                }
            }
            // These checks run after the shortage loop, so any shortage records written above are
            // rolled back if the analytics or an account is missing.
            if (analitika == 0) throw new System.InvalidOperationException("Nalog ima nevaljanu stavku analitike.");
            if (km.Length == 0 || kg.Length == 0 || kw.Length == 0 || unitKonto.Length == 0) throw new System.InvalidOperationException("Nalogna/GP/WIP konta ili konto jedinice nisu potpuna.");
            // The number comes from NextGkAsync under update and hold locks, which last until this
            // transaction ends. rbr starts at 1 and td at 0, and the loop below increases both.
            int brNal = await NextGkAsync(cn, tx), rbr = 1; decimal td = 0;
            foreach (var m in n.Materijal)
            {
                // Actual quantities are rounded to 2 decimals first; for example 0.004 rounds to
                // 0.00, and that line is skipped with no movement and no card check.
                decimal qty = System.Math.Round(m.KolicinaStvarna, 2); if (qty == 0) continue;
                var unit = m.Cijena;
                // Example: planned 5, actual 6, price 2.50 gives extra = 2.50 and total = 12.50.
                // extra is also 0 when the price is 0, even if the quantities differ.
                var extra = unit * (qty - m.KolicinaPlanska);
                var total = System.Math.Round(m.KolicinaPlanska * unit, 2);
                // Each material being moved must have a card row for this exact warehouse,
                // material, account and analytics; otherwise the close stops.
                using (var cnt = new SqlCommand("SELECT COUNT(*) FROM KarticaMaterijala WHERE TipMag=@tm AND MagID=@mag AND MatID=@m AND KONTO=@k AND Analitika=@a", cn, tx))
                {
                    cnt.Parameters.AddWithValue("@tm", tipM); cnt.Parameters.AddWithValue("@mag", magM ?? 0); cnt.Parameters.AddWithValue("@m", m.MatId); cnt.Parameters.AddWithValue("@k", km); cnt.Parameters.AddWithValue("@a", analitika);
                    if (Convert.ToInt32(await cnt.ExecuteScalarAsync()) == 0)
                        throw new System.InvalidOperationException("Nije moguće zatvoriti naloga jer isti materijal nije moguće poravnati sa istim magacinom, kontom i analitikom utroška.");
                }
                // The planned quantity is passed negated, with reference "PR" plus the order id;
                // for example order 42 gives "PR42". The order date is used as the movement date.
                await SkladistaService.InventoryOutAsync(cn, tx, tipM, magM ?? 0, m.MatId, -m.KolicinaPlanska, $"PR{n.NalogId}", dat);
                // The difference between actual and planned goes out separately under "PRX" plus
                // the order id. Example: planned 5, actual 6 passes -1, and planned 5, actual 4
                // passes 1.
                if (extra != 0) await SkladistaService.InventoryOutAsync(cn, tx, tipM, magM ?? 0, m.MatId, -(qty - m.KolicinaPlanska), $"PRX{n.NalogId}", dat);
                td += total; rbr++;
            }
            // The commit happens only after every material has passed its card check and had its
            // movements issued.
            posted = true; tx.Commit();
        }
        catch { if (!posted) tx.Rollback(); throw; }
    }
    /// <summary>
    /// Returns one more than the largest BRDOK in the given table for the two key values and
    /// document type, or 1 when no rows match. UPDLOCK with HOLDLOCK keeps the scanned range locked
    /// until the caller's transaction ends, so a second caller cannot read the same maximum. The
    /// table and column names are spliced into the text because identifiers cannot be parameters;
    /// only the values are sent as parameters.
    /// </summary>
    private static async System.Threading.Tasks.Task<int> NextDocAsync(SqlConnection cn, SqlTransaction tx, string table, string c1, string v1, string c2, int v2, int td)
    {
        var sql = $"SELECT ISNULL(MAX(BRDOK),0)+1 FROM {table} WITH(UPDLOCK,HOLDLOCK) WHERE {c1}=@v1 AND {c2}=@v2 AND TIPDOK=@td";
        using var cmd = new SqlCommand(sql, cn, tx);
        cmd.Parameters.AddWithValue("@v1", v1); cmd.Parameters.AddWithValue("@v2", v2); cmd.Parameters.AddWithValue("@td", td);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }
    /// <summary>
    /// Takes the highest number across both tables combined and adds one. Example: 120 in the first
    /// and 125 in the second gives 126; both empty gives 1. Both reads hold locks until the
    /// caller's transaction ends.
    /// </summary>
    private static async System.Threading.Tasks.Task<int> NextGkAsync(SqlConnection cn, SqlTransaction tx)
    {
        using var cmd = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM (SELECT BRNAL FROM OpisNaloga WITH(UPDLOCK,HOLDLOCK) UNION ALL SELECT BrNalGK FROM dbo.talriNix_ProizvodnjaKnjizenje WITH(UPDLOCK,HOLDLOCK)) X", cn, tx);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }
    /// <summary>
    /// Inserts one ledger line. It first makes sure the "-", 0 analytics exists, because the insert
    /// always uses that pair.
    /// </summary>
    private static async System.Threading.Tasks.Task InsertGkAsync(SqlConnection cn, SqlTransaction tx, int b, int r, System.DateTime d, string konto, decimal duguje, decimal potrazuje, string brdok, string opis)
    {
        // A blank account stops the method before the analytics call or the insert.
        if (string.IsNullOrWhiteSpace(konto)) throw new System.InvalidOperationException("Nisu podešena konta proizvodnje.");
        await JournalAnalyticsService.EnsureAsync(cn, tx, "-", 0);
        using var cmd = new SqlCommand("INSERT GlavnaKnjiga(brnal,rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@b,@r,@d,@k,'-',0,@du,@po,@bd,@o,@d,'KM')", cn, tx);
        cmd.Parameters.AddWithValue("@b", b); cmd.Parameters.AddWithValue("@r", r); cmd.Parameters.AddWithValue("@d", d);
        // The account is forced to exactly 9 characters: "1200" is padded with spaces, and
        // "1234567890" is cut to "123456789".
        cmd.Parameters.AddWithValue("@k", konto.PadRight(9).Substring(0, 9)); cmd.Parameters.AddWithValue("@du", duguje); cmd.Parameters.AddWithValue("@po", potrazuje);
        // The description is cut to its first 40 characters; shorter text passes unchanged.
        cmd.Parameters.AddWithValue("@bd", brdok); cmd.Parameters.AddWithValue("@o", opis.Length > 40 ? opis.Substring(0, 40) : opis); await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Maps each code to its trimmed account. If a code appears twice, the later row overwrites the
    /// earlier one, and a NULL account becomes "".
    /// </summary>
    private static async System.Threading.Tasks.Task<Dictionary<int, string>> LoadAutoAccountsAsync(SqlConnection cn, SqlTransaction tx)
    {
        var d = new Dictionary<int, string>();
        using var cmd = new SqlCommand("SELECT sifra,RTRIM(konto) FROM PodesenjaAutomatskogKnjizenja", cn, tx);
        using var r = await cmd.ExecuteReaderAsync(); while (await r.ReadAsync()) d[Convert.ToInt32(r[0])] = r[1]?.ToString()?.Trim() ?? "";
        return d;
    }
    private static string RequireAutoAccount(Dictionary<int, string> d, int id, string naziv)
    {
        // A missing code, a blank account or the value "0" all count as not configured. The
        // message names both the label and the code.
        if (!d.TryGetValue(id, out var k) || string.IsNullOrWhiteSpace(k) || k == "0") throw new System.InvalidOperationException($"Nije podešeno konto: {naziv} (šifra automatike {id}).");
        return k;
    }
    /// <summary>
    /// Lists warehouse entries of one type, ordered by code. An empty list is returned when the
    /// Komitenti table does not exist at all.
    /// </summary>
    public async System.Threading.Tasks.Task<List<ProductionWarehouseItem>> GetWarehousesAsync(string tip)
    {
        // The type is reduced to one character, with "S" as the fallback: " D " becomes "D" and ""
        // becomes "S".
        tip = (tip.Trim() + "S")[..1];
        using var cn = CreateConnection(); await cn.OpenAsync();
        if (!await TableExistsAsync(cn, "Komitenti")) return new List<ProductionWarehouseItem>();
        var list = new List<ProductionWarehouseItem>();
        using var cmd = new SqlCommand("SELECT TIP,SIFRA,ISNULL(NAZ1,'') NAZIV FROM Komitenti WHERE TIP=@t ORDER BY SIFRA", cn);
        cmd.Parameters.AddWithValue("@t", tip);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new ProductionWarehouseItem { Tip = Convert.ToString(r["TIP"])?.Trim() ?? tip, Sifra = Convert.ToInt32(r["SIFRA"]), Naziv = Convert.ToString(r["NAZIV"])?.Trim() ?? "" });
        return list;
    }
    /// <summary>
    /// Needs the Create right on "Materijalno". The new code is one more than the highest code in
    /// the whole table, regardless of type, and the account defaults to "0" when blank.
    /// </summary>
    public async System.Threading.Tasks.Task<ProductionWarehouseItem> CreateWarehouseAsync(string tip, string naziv, string konto = "0")
    {
        await ModuleAccess.DemandAsync("Materijalno", talriNix.Shared.Security.RightAction.Create);
        tip = (tip.Trim() + "S")[..1]; naziv = naziv.Trim();
        if (naziv.Length == 0) throw new System.InvalidOperationException("Unesi naziv skladišta.");
        using var cn = CreateConnection(); await cn.OpenAsync();
        // This command has no transaction, so it runs in autocommit and its locks last only for
        // this statement.
        int sifra; using (var c = new SqlCommand("SELECT ISNULL(MAX(SIFRA),0)+1 FROM dbo.Komitenti WITH(UPDLOCK,HOLDLOCK)", cn)) sifra = Convert.ToInt32(await c.ExecuteScalarAsync());
        using (var c = new SqlCommand("INSERT INTO dbo.Komitenti(TIP,SIFRA,NAZ1,NAZ2,KONTO,ZIP,ZiroRačun,RBROJ,IDBR,POREZBR,TELEFON,TELEFAKS,EMAIL,DATKREIRANJA,DATZATVARANJA,DATMODIFIKOVANJA,KorisnikKojiJeKreirao,KorisnikKojiJeNajnovijeModifikovao,KorisnikKojiJeZatvorio) VALUES(@t,@s,@naz,'',@konto,0,'','','',0,'','','',GETDATE(),NULL,GETDATE(),'1','1','1')", cn))
        { c.Parameters.AddWithValue("@t", tip); c.Parameters.AddWithValue("@s", sifra); c.Parameters.AddWithValue("@naz", naziv); c.Parameters.AddWithValue("@konto", string.IsNullOrWhiteSpace(konto) ? "0" : konto.Trim()); try { await c.ExecuteNonQueryAsync(); } catch (SqlException ex) { throw new System.InvalidOperationException("Nije moguće sačuvati skladište. Provjeri da je tabela Komitenti dostupna u bazi.", ex); } }
        return new ProductionWarehouseItem { Tip = tip, Sifra = sifra, Naziv = naziv };
    }
    /// <summary>
    /// Renames a warehouse and sets its account. A blank account is stored as "0".
    /// </summary>
    public async System.Threading.Tasks.Task<ProductionWarehouseItem> UpdateWarehouseAsync(string tip, int sifra, string naziv, string konto)
    {
        await ModuleAccess.DemandAsync("Materijalno", talriNix.Shared.Security.RightAction.Edit);
        tip = (tip.Trim() + "S")[..1]; naziv = (naziv ?? "").Trim(); konto = (konto ?? "").Trim();
        if (naziv.Length == 0) throw new System.InvalidOperationException("Naziv skladišta je obavezan.");
        if (konto.Length == 0) konto = "0";
        using var cn = CreateConnection(); await cn.OpenAsync();
        // Only an account other than "0" is checked, by comparing it with the trimmed accounts in
        // Konta.
        if (konto != "0")
        {
            using var chk = new SqlCommand("SELECT COUNT(*) FROM dbo.Konta WHERE RTRIM(KONTO)=@k", cn); chk.Parameters.AddWithValue("@k", konto);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0) throw new System.InvalidOperationException("Konto " + konto + " ne postoji u kontnom planu.");
        }
        using var cmd = new SqlCommand("UPDATE dbo.Komitenti SET NAZ1=@n,KONTO=@k WHERE TIP=@t AND SIFRA=@s", cn);
        cmd.Parameters.AddWithValue("@n", naziv); cmd.Parameters.AddWithValue("@k", konto); cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@s", sifra);
        // Exactly one row must change; zero means no warehouse with this type and code exists.
        if (await cmd.ExecuteNonQueryAsync() != 1) throw new System.InvalidOperationException("Skladište nije pronađeno.");
        return new ProductionWarehouseItem { Tip = tip, Sifra = sifra, Naziv = naziv };
    }
    /// <summary>
    /// Deletion needs only the Edit right. It is refused while any of five stock or document tables
    /// still refers to the warehouse.
    /// </summary>
    public async System.Threading.Tasks.Task DeleteWarehouseAsync(string tip, int sifra)
    {
        await ModuleAccess.DemandAsync("Materijalno", talriNix.Shared.Security.RightAction.Edit);
        tip = (tip.Trim() + "S")[..1];
        using var cn = CreateConnection(); await cn.OpenAsync();
        // The local helper counts rows in dbo.{t} where column c equals the warehouse type and
        // column m equals its code. It captures cn, tip and sifra from the enclosing method.
        async System.Threading.Tasks.Task<bool> IsUsedAsync(string t, string c, string m)
        {
            using var q = new SqlCommand($"SELECT COUNT(*) FROM dbo.{t} WHERE {c}=@t AND {m}=@s", cn);
            q.Parameters.AddWithValue("@t", tip); q.Parameters.AddWithValue("@s", sifra);
            return Convert.ToInt32(await q.ExecuteScalarAsync()) > 0;
        }
        // The || chain stops at the first table that has a match, so later tables are not queried.
        if (await IsUsedAsync("DokumentMaterijal", "TIPMAG", "MAGID") || await IsUsedAsync("KarticaMaterijala", "TIPMAG", "MAGID") || await IsUsedAsync("MaterijalKolicina", "TIPMAG", "MAGID") || await IsUsedAsync("MatPopisDok", "TIPMAG", "MAGID") || await IsUsedAsync("KPDokument", "TIPMAG", "MAGID"))
            throw new System.InvalidOperationException("Skladište je već korišteno u dokumentima ili lageru i ne može se obrisati. Promijenite naziv/konto ili ga više nemojte koristiti.");
        try
        {
            using var cmd = new SqlCommand("DELETE dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", cn); cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@s", sifra);
            // This InvalidOperationException passes through the catch below, which only wraps
            // SqlException, such as a foreign-key refusal.
            if (await cmd.ExecuteNonQueryAsync() != 1) throw new System.InvalidOperationException("Skladište nije pronađeno.");
        }
        catch (SqlException ex) { throw new System.InvalidOperationException("Skladište se ne može obrisati jer ga koriste drugi podaci u bazi.", ex); }
    }
    public async System.Threading.Tasks.Task<List<ProductionMaterialItem>> GetMaterialsForWarehouseAsync(string tip, int magId, ProductionSettings settings)
    {
        // Copies the settings but takes the material warehouse type and id from the arguments,
        // then delegates to GetMaterialsAsync.
        var s = new ProductionSettings { TipMagMaterijal = tip, MagIdMaterijal = magId, TipObjGp = settings.TipObjGp, SifObjGp = settings.SifObjGp, AsortimanGp = settings.AsortimanGp, AsortimanMaterijal = settings.AsortimanMaterijal, KontoMaterijal = settings.KontoMaterijal, KontoGp = settings.KontoGp, KontoWip = settings.KontoWip, KontoOdstupanje = settings.KontoOdstupanje }; return await GetMaterialsAsync(s);
    }
    public async System.Threading.Tasks.Task<List<ProductionGpItem>> GetGpForWarehouseAsync(string tip, int sifObj, ProductionSettings settings)
    {
        // Copies the settings but takes the finished-goods object type and code from the
        // arguments, then delegates to GetGpItemsAsync.
        var s = new ProductionSettings { TipMagMaterijal = settings.TipMagMaterijal, MagIdMaterijal = settings.MagIdMaterijal, TipObjGp = tip, SifObjGp = sifObj, AsortimanGp = settings.AsortimanGp, AsortimanMaterijal = settings.AsortimanMaterijal, KontoMaterijal = settings.KontoMaterijal, KontoGp = settings.KontoGp, KontoWip = settings.KontoWip, KontoOdstupanje = settings.KontoOdstupanje }; return await GetGpItemsAsync(s);
    }
    public async System.Threading.Tasks.Task<string> GetWarehouseAccountAsync(string tip, int sifra)
    {
        tip = (tip.Trim() + "S")[..1];
        using var cn = CreateConnection(); await cn.OpenAsync();
        using var cmd = new SqlCommand("SELECT RTRIM(ISNULL(KONTO,'')) FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s", cn);
        cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@s", sifra);
        // No matching row makes ExecuteScalar return null, which becomes "". A NULL account is
        // already '' from ISNULL.
        return (await cmd.ExecuteScalarAsync())?.ToString()?.Trim() ?? "";
    }
    /// <summary>
    /// Returns one material's movements in one warehouse for document types 16622 and 16624 with
    /// TIPPOD 'M', within the inclusive date range. The unit name is filled only for type-16622
    /// rows that link to an order.
    /// </summary>
    public async System.Threading.Tasks.Task<DataTable> MaterialCardAsync(string tip, int magId, int matId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // The link compares the first 7 characters of BRODOBR with the order id padded with zeros:
        // STR(42,7) gives "     42", which becomes "0000042". VRSTA falls back to MPVRSTA when it
        // is empty or NULL.
        const string sql = @"SELECT D.DATDOK,D.TIPDOK,D.BRDOK,D.RBR,ISNULL(P.NAZ1,'') NAZIV,D.KONTO,D.ANALITIKA,D.KOLDON,ISNULL(D.NABVRD,0) NABVRD,ISNULL(NULLIF(D.VRSTA,''),D.MPVRSTA) VRSTA,ISNULL(D.BRODOBR,'') BRODOBR,ISNULL(D.OPIS,'') OPIS,ISNULL(J.Naziv,'') JEDINICA
FROM DokumentMaterijal D
LEFT JOIN Komitenti P ON P.TIP='D' AND P.SIFRA=D.PARTNERID
LEFT JOIN ProizvodnjaNalog H ON D.TIPDOK=16622 AND LEFT(D.BRODOBR,7)=REPLACE(STR(H.NalogID,7),' ','0')
LEFT JOIN ProizvodjacProizvodnihJedinica J ON J.JedinicaID=H.JedinicaID
WHERE D.TIPMAG=@t AND D.MAGID=@m AND D.MATID=@mat AND D.TIPPOD='M' AND D.DATDOK BETWEEN @f AND @d AND D.TIPDOK IN (16622,16624)
ORDER BY D.DATDOK,D.BRDOK,D.RBR";
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@mat", matId); cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@d", to);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> MaterialDocumentsSummaryAsync(string tip, int magId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // Groups the same material movements per order, date, document number and partner.
        // TRY_CONVERT turns a prefix such as "0000042" into 42, and a non-numeric prefix into
        // NULL, which links to no order. Type-16624 rows always get a NULL NalogID.
        const string sql = @"SELECT H.NalogID,D.DATDOK,D.BRDOK,ISNULL(P.NAZ1,'') Partner,COUNT(*) BrojStavki,SUM(D.KOLDON) Kolicina,SUM(D.FAKTURISANO) Vrijednost,MAX(ISNULL(H.StanjeProi,0)) Stanje
FROM DokumentMaterijal D
LEFT JOIN Komitenti P ON P.TIP='D' AND P.SIFRA=D.PARTNERID
LEFT JOIN ProizvodnjaNalog H ON D.TIPDOK=16622 AND TRY_CONVERT(INT,LEFT(D.BRODOBR,7))=H.NalogID
WHERE D.TIPMAG=@t AND D.MAGID=@m AND D.TIPPOD='M' AND D.DATDOK BETWEEN @f AND @d AND D.TIPDOK IN (16622,16624)
GROUP BY H.NalogID,D.DATDOK,D.BRDOK,ISNULL(P.NAZ1,'')
ORDER BY D.DATDOK,D.BRDOK";
        using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@d", to);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> GpCardAsync(string tip, int sifObj, int sifRob, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // Finished-goods card: rows with TIPPOD 'P' for one object and assortment code, with no
        // document-type filter.
        const string sql = @"SELECT D.DATDOK,D.TIPDOK,D.BRDOK,D.RBR,ISNULL(P.NAZ1,'') NAZIV,D.ASORTIMAN,D.KOLDON,ISNULL(D.NABVRD,0) NABVRD,D.VRSTA,ISNULL(D.BRODOBR,'') BRODOBR,ISNULL(D.OPIS,'') OPIS
FROM DokumentMaterijal D
LEFT JOIN Komitenti P ON P.TIP='D' AND P.SIFRA=D.PARTNERID
WHERE D.TIPOBJ=@t AND D.SIFOBJ=@o AND D.ASORTIMAN=@r AND D.TIPPOD='P' AND D.DATDOK BETWEEN @f AND @d
ORDER BY D.DATDOK,D.BRDOK,D.RBR";
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@o", sifObj); cmd.Parameters.AddWithValue("@r", sifRob); cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@d", to);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> MaterialByPartnerAsync(string tip, int magId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // Joins documents to card rows on warehouse, type and number, then groups by partner name,
        // account and material name. BrojStavki counts card rows, not documents.
        const string sql = "SELECT ISNULL(P.NAZ1,'') Partner,P.KONTO,ISNULL(M.NAZIV,'') Materijal,COUNT(*) BrojStavki,SUM(K.KOLICINA) Kolicina,SUM(K.VRIJEDNOST) Vrijednost FROM DokumentMaterijal D JOIN KarticaMaterijala K ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK LEFT JOIN Komitenti P ON P.TIP=D.TIPKOM AND P.SIFRA=D.KOMITID LEFT JOIN Materijal M ON M.TIP=K.TIPMAT AND M.SIFRA=K.MATID WHERE D.TIPMAG=@t AND D.MAGID=@m AND K.TIPMAT='M' AND D.DATUM BETWEEN @f AND @d GROUP BY P.NAZ1,P.KONTO,M.NAZIV ORDER BY P.NAZ1,P.KONTO";
        using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@d", to);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> MaterialPostingControlAsync(string tip, int magId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // Lists type-81 documents linked to an order whose unit uses this material warehouse,
        // where either no credit ledger line with this warehouse as analytics exists, or no
        // matching line with the warehouse type as analytics type exists. Base is the document's
        // total card value.
        const string sql = @"SELECT D.DATUM DATDOK,D.TIPDOK,D.BRDOK,G.RBR,G.KONTO,G.ANALITIKA,(SELECT SUM(K.VRIJEDNOST) FROM KarticaMaterijala K WHERE K.TIPMAG=D.TIPMAG AND K.MAGID=D.MAGID AND K.TIPDOK=D.TIPDOK AND K.BRDOK=D.BRDOK) Base,ISNULL(G.DUGUJE,0) GlavnaDug,ISNULL(G.POTRAZUJE,0) GlavnaPot,ISNULL(I.DUGUJE,0) AnalitikaDug,ISNULL(I.POTRAZUJE,0) AnalitikaPot
FROM DokumentMaterijal D JOIN ProizvodnjaNalog H ON H.BrDokMat=D.BRDOK JOIN ProizvodnjaJedinica J ON J.JedinicaID=H.JedinicaID AND J.TipMagMaterijal=D.TIPMAG AND J.MagIDMaterijal=D.MAGID LEFT JOIN GlavnaKnjiga G ON G.BRNAL=H.BrNalGK AND G.ANALITIKA=D.MAGID AND G.POTRAZUJE<>0 LEFT JOIN GlavnaKnjiga I ON I.TIPANALITIKE=D.TIPMAG AND I.BRNAL=G.BRNAL AND I.RBR=G.RBR
WHERE D.TIPMAG=@t AND D.MAGID=@m AND D.DATUM BETWEEN @f AND @d AND D.TIPDOK=81 AND (G.BRNAL IS NULL OR I.BRNAL IS NULL) ORDER BY D.DATUM,D.BRDOK";
        using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@d", to);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> ProductionByProductAsync(int? unitId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // The unit filter goes into {0} through string.Format, while the unit id itself stays a
        // parameter. Odstupanje is actual minus theoretical; for example, 95 against 100 gives -5.
        string unit = unitId.HasValue ? " AND H.JedinicaID=@u" : ""; const string sql = "SELECT J.Naziv Jedinica,G.SifRobGP,ISNULL(R.Naziv,'') Proizvod,SUM(G.KolicinaTeorijska) Planirano,SUM(G.KolicinaStvarna) Stvarno,SUM(G.KolicinaStvarna-G.KolicinaTeorijska) Odstupanje FROM ProizvodnjaNalogGP G JOIN ProizvodnjaNalog H ON H.NalogID=G.NalogID JOIN ProizvodjacProizvodnihJedinica J ON J.JedinicaID=H.JedinicaID LEFT JOIN RobaGPProg R ON R.SifRob=G.SifRobGP WHERE H.DatumOd BETWEEN @f AND @d{0} GROUP BY J.Naziv,G.SifRobGP,R.Naziv ORDER BY Jedinica,Proizvod";
        using var cmd = new SqlCommand(string.Format(sql, unit), cn); cmd.Parameters.AddWithValue("@f", from.Date); cmd.Parameters.AddWithValue("@d", to.Date); if (unitId.HasValue) cmd.Parameters.AddWithValue("@u", unitId.Value);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> ProductionVarianceAsync(int? unitId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // Shows one row per order, with missing planned or actual amounts read as 0 before the
        // difference is taken.
        string unit = unitId.HasValue ? " AND H.JedinicaID=@u" : ""; const string sql = "SELECT H.NalogID,H.DatumOd,J.Naziv Jedinica,ISNULL(H.StavkaKolicinaTeorijska,0) Planirano,ISNULL(H.StavkaKolicinaStvarna,0) Stvarno,ISNULL(H.StavkaKolicinaStvarna,0)-ISNULL(H.StavkaKolicinaTeorijska,0) Odstupanje FROM ProizvodnjaNalog H JOIN ProizvodjacProizvodnihJedinica J ON J.JedinicaID=H.JedinicaID WHERE H.DatumOd BETWEEN @f AND @d{0} ORDER BY Jedinica,H.NalogID";
        using var cmd = new SqlCommand(string.Format(sql, unit), cn); cmd.Parameters.AddWithValue("@f", from.Date); cmd.Parameters.AddWithValue("@d", to.Date); if (unitId.HasValue) cmd.Parameters.AddWithValue("@u", unitId.Value);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> MaterialRealizationAsync(string tip, int magId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // M gives the planned quantity per material from orders in range whose unit uses this
        // warehouse. U adds card quantities on type-81 documents linked to orders. T adds signed
        // transfer quantities picked by the description prefix. C adds signed quantities on types
        // 3 and 53. Missing parts read as 0, and materials with zero planned total are dropped.
        const string sql = "SELECT M.MatID,M.Naziv,M.KolicinaZahtjev,ISNULL(U.Utrosak,0) Utrosak,ISNULL(T.Transfer,0) Transfer,ISNULL(C.Inventura,0) Inventura,@t TipMag,@m MagId FROM (SELECT P.MatID,MAX(P.Naziv) Naziv,SUM(P.KolicinaPlanska) KolicinaZahtjev FROM ProizvodnjaNalogMaterijal P JOIN ProizvodnjaNalog H ON H.NalogID=P.NalogID JOIN ProizvodnjaJedinica J ON J.JedinicaID=H.JedinicaID WHERE P.TipMat='M' AND H.Datum BETWEEN @f AND @d AND J.TipMagMaterijal=@t AND J.MagIDMaterijal=@m GROUP BY P.MatID) M LEFT JOIN (SELECT K.MATID,SUM(K.KOLICINA) Utrosak FROM KarticaMaterijala K JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK JOIN ProizvodnjaNalog H ON H.BrDokMat=K.BRDOK JOIN ProizvodnjaJedinica J ON J.JedinicaID=H.JedinicaID AND J.TipMagMaterijal=K.TIPMAG AND J.MagIDMaterijal=K.MAGID WHERE K.TIPMAT='M' AND D.DATUM BETWEEN @f AND @d AND K.TIPMAG=@t AND K.MAGID=@m AND K.TIPDOK=81 GROUP BY K.MATID) U ON U.MATID=M.MatID LEFT JOIN (SELECT K.MATID,SUM(K.KOLICINA*K.MULT) Transfer FROM KarticaMaterijala K JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK WHERE D.DATUM BETWEEN @f AND @d AND K.TIPMAG=@t AND K.MAGID=@m AND (D.OPIS LIKE 'Prenos materijala%' OR D.OPIS LIKE 'Prijem materijala%') GROUP BY K.MATID) T ON T.MATID=M.MatID LEFT JOIN (SELECT K.MATID,SUM(K.KOLICINA*K.MULT) Inventura FROM KarticaMaterijala K JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK WHERE K.TIPMAT='M' AND D.DATUM BETWEEN @f AND @d AND K.TIPMAG=@t AND K.MAGID=@m AND K.TIPDOK IN (3,53) GROUP BY K.MATID) C ON C.MATID=M.MatID WHERE M.KolicinaZahtjev<>0 ORDER BY M.Naziv";
        using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@d", to);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> AutoMaterialOutAsync(string tip, int magId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        // K.* returns every card column, so the result's columns follow the card table's
        // definition.
        const string sql = "SELECT D.DATUM,D.POZNABR,K.* FROM KarticaMaterijala K JOIN DokumentMaterijal D ON D.TIPMAG=K.TIPMAG AND D.MAGID=K.MAGID AND D.TIPDOK=K.TIPDOK AND D.BRDOK=K.BRDOK JOIN ProizvodnjaNalog H ON H.BrDokMat=K.BRDOK JOIN ProizvodnjaJedinica J ON J.JedinicaID=H.JedinicaID AND J.TipMagMaterijal=K.TIPMAG AND J.MagIDMaterijal=K.MAGID WHERE K.TIPMAT='M' AND K.TIPMAG=@t AND K.MAGID=@m AND D.DATUM BETWEEN @f AND @d AND K.TIPDOK=81 ORDER BY D.DATUM,K.BRDOK,K.RBR";
        using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@m", magId); cmd.Parameters.AddWithValue("@f", from); cmd.Parameters.AddWithValue("@d", to);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> ProductionOrdersReportAsync(int? unitId, System.DateTime from, System.DateTime to, string status = null)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection();
        await cn.OpenAsync();
        string filter = string.Empty;
        // Only the exact strings "Otvoren", "Zatvoren" and "Poravnat" filter the report; null or
        // any other value returns all statuses.
        if (status == "Otvoren") filter = " AND H.Zatvoren=0";
        else if (status == "Zatvoren") filter = " AND H.Zatvoren=1";
        else if (status == "Poravnat") filter = @" AND EXISTS(SELECT 1 FROM dbo.DokumentMaterijal D WHERE TRY_CONVERT(INT,LEFT(D.BRODOBR,7))=H.NalogID AND D.TIPPOD='M' AND D.TIPDOK IN (16622,16624))
AND NOT EXISTS(SELECT 1 FROM dbo.DokumentVozila V WHERE TRY_CONVERT(INT,LEFT(V.BRODOBR,7))=H.NalogID AND (LTRIM(RTRIM(V.PodBR))='' OR LEFT(V.PodBR,1) NOT IN ('M','P')))
AND NOT EXISTS(SELECT 1 FROM dbo.ProizvodnjaNalogGP GS LEFT JOIN dbo.talriNix_ProductionFinishedStockLocal L ON L.NalogID=GS.NalogID AND L.Rbr=GS.Rbr WHERE GS.NalogID=H.NalogID AND ISNULL(GS.KolicinaStvarna,0)>ISNULL(L.KolicinaPoravnata,0))";
        string unit = unitId.HasValue ? " AND H.JedinicaID=@unit" : "";
        // Realizacija repeats the three "Poravnat" conditions, but a closed order always shows
        // "Zatvoren" there, including when the "Poravnat" filter selected it. Utrosak per order is
        // PREBACENO for 16622 minus OTPISANO for 16624; other types produce NULL, which SUM
        // ignores. The product line is the one whose Rbr equals StavkaAnalitike.
        string sql = @"SELECT H.NalogID, CONVERT(DATE,H.Datum) Datum, H.BrojNaloga, ISNULL(J.Naziv,'') Jedinica, CASE WHEN H.Zatvoren=1 THEN 'Zatvoren' ELSE 'Otvoren' END Status, ISNULL(R.Naziv,'') Proizvod, H.StavkaKolicinaTeorijska KolicinaPlan, H.StavkaKolicinaStvarna KolicinaIzvrseno, ISNULL(M.Utrosak,0) Utrosak, ISNULL(X.IzdataVrijednost,0)IzdataVrijednost, CASE WHEN H.Zatvoren=1 THEN 'Zatvoren' WHEN EXISTS(SELECT 1 FROM dbo.DokumentMaterijal D WHERE TRY_CONVERT(INT,LEFT(D.BRODOBR,7))=H.NalogID AND D.TIPPOD='M' AND D.TIPDOK IN (16622,16624)) AND NOT EXISTS(SELECT 1 FROM dbo.DokumentVozila V WHERE TRY_CONVERT(INT,LEFT(V.BRODOBR,7))=H.NalogID AND (LTRIM(RTRIM(V.PodBR))='' OR LEFT(V.PodBR,1) NOT IN ('M','P'))) AND NOT EXISTS(SELECT 1 FROM dbo.ProizvodnjaNalogGP GS LEFT JOIN dbo.talriNix_ProductionFinishedStockLocal L ON L.NalogID=GS.NalogID AND L.Rbr=GS.Rbr WHERE GS.NalogID=H.NalogID AND ISNULL(GS.KolicinaStvarna,0)>ISNULL(L.KolicinaPoravnata,0)) THEN 'Poravnat' ELSE 'Otvoren' END Realizacija
FROM ProizvodnjaNalog H LEFT JOIN ProizvodnjaNalogGP GP ON GP.NalogID=H.NalogID AND GP.Rbr=H.StavkaAnalitike LEFT JOIN ProizvodjacProizvodnihJedinica J ON J.JedinicaID=H.JedinicaID LEFT JOIN RobaGPProg R ON R.SifRob=GP.SifRobGP LEFT JOIN dbo.IzdateProizvodneTerminske_Progresivna X ON X.NalogId=H.NalogID LEFT JOIN (SELECT TRY_CONVERT(INT,LEFT(BRODOBR,7)) NalogID,SUM(CASE WHEN TIPDOK=16622 THEN PREBACENO WHEN TIPDOK=16624 THEN -OTPISANO END) Utrosak FROM dbo.DokumentMaterijal WHERE TIPPOD='M' GROUP BY TRY_CONVERT(INT,LEFT(BRODOBR,7))) M ON M.NalogID=H.NalogID WHERE H.Datum BETWEEN @from AND @to" + unit + filter + " ORDER BY Jedinica,H.Datum DESC,Proizvod";
        using var cmd = new SqlCommand(sql, cn);
        // The upper bound becomes midnight after the last day, so any time on that day is
        // included; with BETWEEN, rows at exactly that midnight are included too.
        cmd.Parameters.AddWithValue("@from", from.Date); cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
        if (unitId.HasValue) cmd.Parameters.AddWithValue("@unit", unitId.Value);
        using var r = await cmd.ExecuteReaderAsync(); var d = new DataTable(); d.Load(r); return d;
    }
    public async System.Threading.Tasks.Task<DataTable> ProductionMaterialUsageAsync(int? unitId, System.DateTime from, System.DateTime to)
    {
        await ModuleAccess.DemandAsync("Proizvodnja", RightAction.View);
        using var cn = CreateConnection(); await cn.OpenAsync();
        string unit = unitId.HasValue ? " AND H.JedinicaID=@unit" : "";
        // E groups material lines per order and material. StvarnaCijena is a plain sum of the
        // prices, while ProcijenjeniTrosak sums quantity times price. O totals
        // OtpisaniMaterijalAvansa per header as the norm; a missing norm is 0, so the difference
        // equals the actual quantity. The inner join drops orders without a unit row.
        string sql = @"WITH E AS (SELECT H.NalogID,CONVERT(DATE,H.Datum) DatumNaloga,H.JedinicaID,M.Siroviny Materijal,SUM(M.KolicinaZahtjev) PlaniranaKol,SUM(M.KolicinaStvarna) StvarnaKol,SUM(M.KolicinaStvarna-M.KolicinaZahtjev) Odstupanje,SUM(M.Cijena) StvarnaCijena,SUM(M.KolicinaStvarna*M.Cijena) ProcijenjeniTrosak FROM ProizvodnjaNalog H JOIN ProizvodnjaNalogMaterijal M ON M.NalogID=H.NalogID WHERE H.Datum BETWEEN @from AND @to" + unit + @" GROUP BY H.NalogID,H.Datum,H.JedinicaID,M.Siroviny),O AS (SELECT HeaderId,SUM(Quantity) TeorijskiNorm FROM OtpisaniMaterijalAvansa GROUP BY HeaderId) SELECT E.*,J.Naziv Jedinica,ISNULL(O.TeorijskiNorm,0) TeorijskiNorm,E.StvarnaKol-ISNULL(O.TeorijskiNorm,0) RazlikaNormaStvarno FROM E JOIN ProizvodjacProizvodnihJedinica J ON J.JedinicaID=E.JedinicaID LEFT JOIN O ON O.HeaderId=E.NalogID ORDER BY Jedinica,E.DatumNaloga DESC,Materijal";
        using var cmd = new SqlCommand(sql,cn); cmd.Parameters.AddWithValue("@from",from.Date); cmd.Parameters.AddWithValue("@to",to.Date.AddDays(1)); if(unitId.HasValue)cmd.Parameters.AddWithValue("@unit",unitId.Value);
        using var r=await cmd.ExecuteReaderAsync(); var d=new DataTable(); d.Load(r); return d;
    }
    /// <summary>
    /// Reads the single settings row with ID 1 and returns default settings when it is absent.
    /// </summary>
    public async System.Threading.Tasks.Task<ProductionSettings> GetSettingsAsync()
    {
        await EnsureSchemaAsync();
        using var cn = CreateConnection(); await cn.OpenAsync();
        const string sql = "SELECT TipMagMaterijal,MagIDMaterijal,TipObjGP,SifObjGP,AsortimanGP,AsortimanMaterijal,ISNULL(KontoMaterijal,''),ISNULL(KontoGP,''),ISNULL(KontoWIP,''),ISNULL(KontoOdstupanje,'') FROM ProizvodnjaPodesenja WHERE ID=1";
        using var cmd = new SqlCommand(sql, cn);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return new ProductionSettings();
        // The konto columns are already '' when NULL. The typed getters need the other six columns
        // to be non-null, or the read throws.
        return new ProductionSettings
        {
            TipMagMaterijal = r.GetString(0), MagIdMaterijal = r.GetInt32(1),
            TipObjGp = r.GetString(2), SifObjGp = r.GetInt32(3),
            AsortimanGp = r.GetInt32(4), AsortimanMaterijal = r.GetInt32(5),
            KontoMaterijal = r.GetString(6), KontoGp = r.GetString(7), KontoWip = r.GetString(8),
            KontoOdstupanje = r.GetString(9)
        };
    }
}
