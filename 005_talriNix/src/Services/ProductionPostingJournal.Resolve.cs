/*
 * Finds, records and undoes production postings against a general-ledger (GK) journal number.
 * ResolveAsync turns an order or a linked document into that journal number. RegisterLegacyAsync
 * builds an Operation for a journal posted outside this ledger: it captures its tables through
 * CaptureTablesAsync and adds one stock leg per distinct stock key. It then stores the Operation
 * as JSON in the Podaci column, so it can be reversed later. The other helpers use saved rows and
 * KeyColumns to delete or re-mark those rows, restore stock, reset the order and read the audit
 * history.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Inventory;

namespace talriNix.Services;

/// <summary>Production's own ledger/audit/reversal so storage Izlaz stays standard.</summary>
public static partial class ProductionPostingJournal
{
    /// <summary>
    /// With an orderId it reads the newest posting for that order. Without one it finds the newest
    /// posting linked to the given document, where newest means the highest ID. If nothing matches
    /// it falls back to journal and throws only when that is null. For example, orderId null,
    /// journal 57 and no link row returns 57.
    /// </summary>
    public static async Task<int> ResolveAsync(SqlConnection cn, int? orderId, string table, string tip, int site, int type, int number, int? journal)
    {
        using var r = new SqlCommand(orderId == null ? "SELECT TOP 1 K.BrNalGK FROM dbo.talriNix_ProizvodnjaKnjizenje K JOIN dbo.talriNix_ProizvodnjaVeza V ON V.KnjizenjeID=K.ID WHERE V.Tabela=@tb AND V.Tip=@t AND V.Objekat=@s AND V.TipDok=@d AND V.Broj=@b ORDER BY K.ID DESC" : "SELECT TOP 1 BrNalGK FROM dbo.talriNix_ProizvodnjaKnjizenje WHERE NalogID=@n ORDER BY ID DESC", cn);
        // Both query shapes share one parameter set, and @n is bound as DBNull when orderId is
        // null.
        r.Parameters.AddWithValue("@n", (object?)orderId ?? DBNull.Value); r.Parameters.AddWithValue("@tb", table); r.Parameters.AddWithValue("@t", tip); r.Parameters.AddWithValue("@s", site); r.Parameters.AddWithValue("@d", type); r.Parameters.AddWithValue("@b", number);
        var x = await r.ExecuteScalarAsync(); if (x is null or DBNull) { if (journal is null) throw new InvalidOperationException("Dokument nema knjiženje."); return journal.Value; } return Convert.ToInt32(x);
    }
    private static async Task LinkAsync(SqlConnection cn, SqlTransaction tx, int id, string table, Dictionary<string, JsonElement> r)
    {
        // Every table except RobaDokument is read with warehouse columns (TIPMAG/MAGID) instead of
        // object columns (TIPOBJ/SIFOBJ). The INSERT has no column list, so its values must match
        // the link table's column order.
        bool kpo = table != "RobaDokument";
        using var c = new SqlCommand("INSERT dbo.talriNix_ProizvodnjaVeza VALUES(@i,@tb,@t,@s,@d,@b)", cn, tx);
        c.Parameters.AddWithValue("@i", id); c.Parameters.AddWithValue("@tb", table); c.Parameters.AddWithValue("@t", S(r, kpo ? "TIPMAG" : "TIPOBJ"));
        c.Parameters.AddWithValue("@s", (int)N(r, kpo ? "MAGID" : "SIFOBJ")); c.Parameters.AddWithValue("@d", (int)N(r, "TIPDOK")); c.Parameters.AddWithValue("@b", (int)N(r, "BRDOK")); await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Makes an older GK journal reversible. The checks require at least one GK line and exactly
    /// one journal header. They also require at least one goods or material document, reject a
    /// header typed PRST (already a reversal) and reject journals with price-leveling documents.
    /// Each Single call throws unless exactly one captured table has that name.
    /// </summary>
    private static async Task RegisterLegacyAsync(SqlConnection cn, SqlTransaction tx, int journal)
    {
        var op = new Operation { Journal = journal, Legacy = true, Kind = "STARI" };
        await CaptureTablesAsync(cn, tx, op);
        if (op.Tables.Single(x => x.Name == "GlavnaKnjiga").Rows.Count == 0 || op.Tables.Single(x => x.Name == "OpisNaloga").Rows.Count != 1) throw new InvalidOperationException("Stari dokument nema kompletan GK nalog za storno.");
        if (!op.Tables.Where(x => x.Name is "RobaDokument" or "DokumentMaterijal").Any(x => x.Rows.Count > 0)) throw new InvalidOperationException("GK nalog nije povezan s proizvodnim dokumentima.");
        if (op.Tables.Single(x => x.Name == "OpisNaloga").Rows.Any(x => S(x, "TIPNAL") == "PRST")) throw new InvalidOperationException("Ovo je već dokument storna. Otvori izvorni dokument i njegovu historiju.");
        if (op.Tables.Single(x => x.Name == "RobaNivelacijaDokument").Rows.Count > 0) throw new InvalidOperationException("Stari prenos sa nivelacijom zahtijeva provjeru veze nivelacije prije storna.");
        // UPDLOCK and HOLDLOCK hold the matching order rows until the transaction ends. If no
        // order matches, OrderId stays null and Date stays default, which triggers the fallback
        // below.
        using (var c = new SqlCommand("SELECT NalogID,Datum FROM ProizvodnjaNalog WITH(UPDLOCK,HOLDLOCK) WHERE BrNalGK=@g", cn, tx))
        {
            c.Parameters.AddWithValue("@g", journal);
            await using var r = await c.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                op.OrderId = Convert.ToInt32(r[0]); op.Date = Convert.ToDateTime(r[1]);
                if (await r.ReadAsync()) throw new InvalidOperationException("Više radnih naloga dijeli isti GK nalog.");
            }
        }
        // The date falls back to the header's DATUM. Rows.Single is safe here because the check
        // above requires exactly one header row. DateTime.Parse uses the current culture.
        if (op.Date == default) op.Date = DateTime.Parse(S(op.Tables.Single(x => x.Name == "OpisNaloga").Rows.Single(), "DATUM"));
        // Keying by Stock.Key merges repeated card lines for the same stock into one entry, so
        // each stock gets exactly one leg. Goods keys always get ItemType "M".
        var keys = new Dictionary<string, Stock>();
        foreach (var t in op.Tables.Where(x => x.Name is "RobaKartica" or "KarticaMaterijala"))
            foreach (var x in t.Rows)
            {
                bool mat = t.Name == "KarticaMaterijala"; var k = new Stock { Kind = mat ? "MAT" : "GP", Tip = S(x, mat ? "TIPMAG" : "TIPOBJ"), Site = (int)N(x, mat ? "MAGID" : "SIFOBJ"), Item = (int)N(x, mat ? "MATID" : "SIFROB"), ItemType = mat ? S(x, "TIPMAT") : "M" };
                keys[k.Key] = k;
            }
        foreach (var key in keys.Values)
        {
            var current = await CurrentAsync(cn, tx, key);
            var (qty, value) = Movement(op, key);
            // Before and After are both the current stock, so the earlier state is not rebuilt.
            // Only quantity and value come from the captured rows through Movement.
            op.Legs.Add(new Leg { Before = current, After = current, Quantity = qty, Value = value, VatRate = await VatRateAsync(cn, tx, key) });
        }
        // OUTPUT inserted.ID returns the new posting's ID, and the audit entry is attached to that
        // ID.
        using var insert = new SqlCommand("INSERT dbo.talriNix_ProizvodnjaKnjizenje(Vrsta,NalogID,Datum,BrNalGK,Status,Podaci,Korisnik) OUTPUT inserted.ID VALUES('STARI',@n,@d,@g,'KNJIZEN',@j,@u)", cn, tx);
        insert.Parameters.AddWithValue("@n", (object?)op.OrderId ?? DBNull.Value); insert.Parameters.AddWithValue("@d", op.Date); insert.Parameters.AddWithValue("@g", journal);
        insert.Parameters.AddWithValue("@j", JsonSerializer.Serialize(op)); insert.Parameters.AddWithValue("@u", User());
        int trace = Convert.ToInt32(await insert.ExecuteScalarAsync());
        await AuditAsync(cn, tx, trace, "STARI_DOKUMENT", "Preuzete izvorne kartice i finansije za storno; istorijska NC nije rekonstruisana.");
    }

    /// <summary>
    /// Returns 0 for materials, for goods whose Tip is not M or V, and for companies that do not
    /// pay VAT. It throws when the company's VAT status is unset. Otherwise it returns the item's
    /// tariff rate. A missing tariff gives 0 through ISNULL, and a missing item gives a null
    /// scalar, which Convert.ToDecimal turns into 0.
    /// </summary>
    private static async Task<decimal> VatRateAsync(SqlConnection cn, SqlTransaction tx, Stock key)
    {
        if (key.Kind == "MAT" || key.Tip is not ("M" or "V")) return 0;
        var payer = await CompanyInventorySettings.ReadVatPayerAsync(cn, tx);
        if (payer is null) throw new InvalidOperationException("Odredi PDV status firme u centralnim podešenjima.");
        if (!payer.Value) return 0;
        using var c = new SqlCommand("SELECT ISNULL(T.PPP,0) FROM Robe R LEFT JOIN Tarife T ON T.SIFTAR=R.TARID WHERE R.SIFROB=@r", cn, tx);
        c.Parameters.AddWithValue("@r", key.Item); return Convert.ToDecimal(await c.ExecuteScalarAsync());
    }

    private static decimal RetailMovement(Operation op, Stock key)
    {
        decimal value = 0;
        foreach (var x in op.Tables.Single(x => x.Name == "RobaKartica").Rows)
            if (S(x, "TIPOBJ") == key.Tip && N(x, "SIFOBJ") == key.Site && N(x, "SIFROB") == key.Item) value += N(x, "KOLICINA") * N(x, "MULT") * N(x, "CIJENA");
        foreach (var x in op.Tables.Single(x => x.Name == "RobaNivelacijaKartica").Rows)
            if (S(x, "TIPOBJ") == key.Tip && N(x, "SIFOBJ") == key.Site && N(x, "SIFROB") == key.Item) value += N(x, "KOLICINA") * (N(x, "NCIJENA") - N(x, "SCIJENA"));
        return value;
    }

    /// <summary>
    /// If the stock row existed before the posting, its quantity and prices are overwritten with
    /// the saved values. Otherwise the row the posting created is deleted. Material rows get Nc
    /// written into CIJENA. Only an UPDATE that does not hit exactly one row throws; the number of
    /// deleted rows is not checked.
    /// </summary>
    private static async Task RestoreAsync(SqlConnection cn, SqlTransaction tx, Stock s)
    {
        bool mat = s.Kind == "MAT"; var t = mat ? "MaterijalKolicina" : "RobaKolicina"; var keys = mat ? "TIPMAG=@t AND MAGID=@s AND TIPMAT=@mt AND MATID=@i" : "TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@i";
        var q = s.Exists ? $"UPDATE {t} SET KOLICINA=@q,{(mat ? "CIJENA=@n" : "FC=@f,NC=@n,CIJENA=@p")} WHERE {keys}" : $"DELETE FROM {t} WHERE {keys}";
        using var c = new SqlCommand(q, cn, tx); c.Parameters.AddWithValue("@t", s.Tip); c.Parameters.AddWithValue("@s", s.Site); c.Parameters.AddWithValue("@mt", s.ItemType); c.Parameters.AddWithValue("@i", s.Item); c.Parameters.AddWithValue("@q", s.Qty); c.Parameters.AddWithValue("@f", s.Fc); c.Parameters.AddWithValue("@n", s.Nc); c.Parameters.AddWithValue("@p", s.Price);
        if (await c.ExecuteNonQueryAsync() != 1 && s.Exists) throw new InvalidOperationException("Nedostaje slog zalihe za vraćanje prethodnog stanja.");
    }

    /// <summary>
    /// Columns that identify one saved row in each table. Any table not listed throws, so rows can
    /// only be deleted or marked for these tables.
    /// </summary>
    private static string[] KeyColumns(string table) => table switch
    {
        "RobaDokument" or "RobaNivelacijaDokument" => new[] { "TIPOBJ", "SIFOBJ", "TIPDOK", "BRDOK" },
        "talriNix_MaterijalDokMeta" or "DokumentMaterijal" => new[] { "TIPMAG", "MAGID", "TIPDOK", "BRDOK" },
        "RobaKartica" or "RobaNivelacijaKartica" => new[] { "TIPOBJ", "SIFOBJ", "TIPDOK", "BRDOK", "RBR" },
        "KarticaMaterijala" or "talriNix_MaterijalFakturaStavke" => new[] { "TIPMAG", "MAGID", "TIPDOK", "BRDOK", "RBR" },
        "KPDokument" => new[] { "TIPMAG", "MAGID", "BRDOK" },
        "KPDokumentKartica" => new[] { "TIPMAG", "MAGID", "BRDOK", "RBR" },
        "OpisNaloga" => new[] { "BRNAL" },
        "GlavnaKnjiga" => new[] { "BRNAL", "RBR" },
        "KufKifKartica" => new[] { "TIP", "TIPOBJ", "SIFOBJ", "DIO", "RBR" },
        _ => throw new InvalidOperationException("Nepodržan ključ tabele.")
    };

    private static SqlCommand KeyCommand(SqlConnection cn, SqlTransaction tx, string table, Dictionary<string, JsonElement> row, string prefix)
    {
        var columns = KeyColumns(table); var cmd = new SqlCommand(prefix + " WHERE " + string.Join(" AND ", columns.Select((k, i) => $"{Q(k)}=@k{i}")), cn, tx);
        for (int i = 0; i < columns.Length; i++) { var v = row[columns[i]]; cmd.Parameters.AddWithValue("@k" + i, v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : v.GetString()); }
        return cmd;
    }

    /// <summary>
    /// Fixed order: tax-book cards first, then GK lines, then the journal header, so child rows go
    /// before the header. Table names are matched without regard to case.
    /// </summary>
    private static IEnumerable<SavedTable> FinancialDeleteOrder(Operation op) => new[] { "KufKifKartica", "GlavnaKnjiga", "OpisNaloga" }
        .SelectMany(name => op.Tables.Where(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));

    private static async Task DeleteRowsAsync(SqlConnection cn, SqlTransaction tx, SavedTable t)
    {
        foreach (var row in t.Rows) { using var c = KeyCommand(cn, tx, t.Name, row, "DELETE FROM dbo." + Q(t.Name)); await c.ExecuteNonQueryAsync(); }
    }

    /// <summary>
    /// Sets KNJIZENO to 1 or 0. Leveling documents also get KNJIZENO2. Other documents get BRNALDOK
    /// set back to the saved journal number, or NULL when unposting.
    /// </summary>
    private static async Task MarkAsync(SqlConnection cn, SqlTransaction tx, SavedTable t, bool posted)
    {
        foreach (var row in t.Rows)
        {
            using var cmd = KeyCommand(cn, tx, t.Name, row, $"UPDATE dbo.{Q(t.Name)} SET KNJIZENO={(posted ? 1 : 0)}" + (t.Name == "RobaNivelacijaDokument" ? $",KNJIZENO2={(posted ? 1 : 0)}" : ",BRNALDOK=" + (posted ? "@g" : "NULL")));
            if (posted && t.Name != "RobaNivelacijaDokument") cmd.Parameters.AddWithValue("@g", N(row, "BRNALDOK")); await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// When unposting, it also clears the journal number, both document numbers and the closing
    /// date.
    /// </summary>
    private static async Task OrderStateAsync(SqlConnection cn, SqlTransaction tx, int id, string status, bool posted)
    {
        using var c = new SqlCommand("UPDATE ProizvodnjaNalog SET Status=@s,Knjizeno=@p" + (posted ? "" : ",BrNalGK=NULL,BrDokMat=NULL,BrDokGP=NULL,DatumZatvaranja=NULL") + " WHERE NalogID=@i", cn, tx);
        c.Parameters.AddWithValue("@s", status); c.Parameters.AddWithValue("@p", posted); c.Parameters.AddWithValue("@i", id); await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns audit entries for every posting that carries this GK number, in insertion order by
    /// history ID.
    /// </summary>
    public static async Task<DataTable> HistoryAsync(SqlConnection cn, int journal)
    {
        var dt = new DataTable();
        using var c = new SqlCommand("SELECT H.Vrijeme,H.Korisnik,H.Akcija,H.Napomena FROM dbo.talriNix_ProizvodnjaHistorija H JOIN dbo.talriNix_ProizvodnjaKnjizenje K ON K.ID=H.KnjizenjeID WHERE K.BrNalGK=@g ORDER BY H.ID", cn);
        c.Parameters.AddWithValue("@g", journal); await using var r = await c.ExecuteReaderAsync(); dt.Load(r); return dt;
    }
}
