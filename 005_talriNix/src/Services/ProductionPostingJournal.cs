/*
 * Re-posts a production posting journal entry that was previously unposted, restoring it from the
 * JSON snapshot saved with it. RepostAsync runs in one serializable transaction. It locks the
 * journal row, loads the Operation, and checks that stock and the saved card and invoice rows
 * still match that snapshot. It then re-inserts the ledger rows, renumbers the KUF/KIF rows, and
 * restores or creates stock quantities. Finally it marks the document tables, sets the status to
 * KNJIZEN and writes an audit entry. Any failure rolls the whole transaction back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public static partial class ProductionPostingJournal
{
    /// <summary>
    /// Thirteen table names; every table name that RepostAsync looks up in op.Tables is in this
    /// list.
    /// </summary>
    static readonly string[] Allowed =
    {
        "RobaDokument","RobaKartica","DokumentMaterijal","KarticaMaterijala",
        "KPDokument","KPDokumentKartica","RobaNivelacijaDokument",
        "RobaNivelacijaKartica","OpisNaloga","GlavnaKnjiga","KufKifKartica",
        "talriNix_MaterijalFakturaStavke","talriNix_MaterijalDokMeta"
    };
    /// <summary>Kartice koje Rasknjiži briše, a Ponovo knjiži vraća.</summary>
    static readonly string[] Kartice = { "RobaKartica", "KarticaMaterijala", "KPDokumentKartica", "RobaNivelacijaKartica" };

    /// <summary>
    /// Snapshot of one stock quantity row. Kind "MAT" selects the material tables, and any other
    /// Kind (default "GP") selects the goods tables. Key joins the identifying fields, e.g. Kind
    /// "MAT", Tip "M", Site 3, ItemType "M", Item 42 gives "MAT/M/3/M/42".
    /// </summary>
    public sealed class Stock
    {
        public string Kind { get; set; } = "GP";
        public string Tip { get; set; } = "";
        public int Site { get; set; }
        public string ItemType { get; set; } = "M";
        public int Item { get; set; }
        /// <summary>
        /// False means no quantity row existed, so reposting inserts a new row instead of restoring
        /// one.
        /// </summary>
        public bool Exists { get; set; }
        public decimal Qty { get; set; }
        public decimal Nc { get; set; }
        public decimal Fc { get; set; }
        public decimal Price { get; set; }
        public string Fingerprint { get; set; } = "";
        public string Key => $"{Kind}/{Tip}/{Site}/{ItemType}/{Item}";
    }
    /// <summary>
    /// One stock movement. Before must still equal the live stock for a repost to go ahead, and
    /// After is the state written back.
    /// </summary>
    public sealed class Leg
    {
        public Stock Before { get; set; } = new();
        public Stock After { get; set; } = new();
        public decimal Quantity { get; set; }
        public decimal Value { get; set; }
        public decimal VatRate { get; set; }
    }
    /// <summary>
    /// Saved rows of one table, each row keyed by column name.
    /// </summary>
    public sealed class SavedTable
    {
        public string Name { get; set; } = "";
        public List<Dictionary<string, JsonElement>> Rows { get; set; } = new();
    }
    /// <summary>
    /// Snapshot stored as JSON in the Podaci column and rewritten on repost.
    /// </summary>
    public sealed class Operation
    {
        public int Id { get; set; }
        public int? OrderId { get; set; }
        public string Kind { get; set; } = "";
        public int Journal { get; set; }
        public DateTime Date { get; set; }
        public List<Stock> Before { get; set; } = new();
        public List<Leg> Legs { get; set; } = new();
        public List<SavedTable> Tables { get; set; } = new();
        public bool Legacy { get; set; }
    }

    /// <summary>
    /// Throws InvalidOperationException when the entry is missing or not unposted, when it belongs
    /// to a work order, or when stock or saved rows have changed since unposting.
    /// </summary>
    public static async Task RepostAsync(SqlConnection cn, int journal)
    {
        // Serializable isolation keeps the rows that are checked below unchanged until the writes
        // commit.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            Operation op;
            int id;
            // UPDLOCK,HOLDLOCK holds the journal row, so two concurrent reposts cannot both pass
            // the status check.
            await using (var c = new SqlCommand("SELECT ID,Podaci,Status FROM dbo.talriNix_ProizvodnjaKnjizenje WITH(UPDLOCK,HOLDLOCK) WHERE BrNalGK=@g", cn, tx))
            {
                c.Parameters.AddWithValue("@g", journal);
                await using var r = await c.ExecuteReaderAsync();
                if (!await r.ReadAsync() || r.GetString(2) != "RASKNJIZEN")
                    throw new InvalidOperationException("Dokument nije rasknjižen.");
                id = Convert.ToInt32(r[0]);
                op = System.Text.Json.JsonSerializer.Deserialize<Operation>(r.GetString(1))!;
            }
            // Entries tied to a work order are refused here and must be posted again through the
            // work-order close.
            if (op.OrderId != null)
                throw new InvalidOperationException("Ponovo zatvori radni nalog kroz ZATVORI / KNJIŽI RN.");

            foreach (var current in op.Tables)
                current.Rows = current.Rows.Select(Copy).ToList();

            // The accounting period for the operation date is checked before anything is written.
            await CheckPeriodAsync(cn, tx, op.Date);
            // Every leg's saved Before state must equal the current stock; otherwise stock moved
            // after unposting and the snapshot is stale.
            foreach (var leg in op.Legs)
            {
                var before = leg.Before;
                var current = await CurrentAsync(cn, tx, leg.Before);
                if (!Equal(before, current))
                    throw new InvalidOperationException("Zaliha ili promet su promijenjeni nakon rasknjižavanja. Kreiraj novi dokument po aktuelnom stanju.");
            }

            // A card row that has been deleted is re-inserted from the snapshot. Any other case
            // requires the live row to match the saved row canonically.
            foreach (var t in op.Tables.Where(x => Kartice.Contains(x.Name) || x.Name == "talriNix_MaterijalFakturaStavke"))
                foreach (var old in t.Rows)
                {
                    var key = KeyColumns(t.Name);
                    // Parameters are built from the key columns: JSON numbers become decimal,
                    // everything else a string. Key ["A","B"] gives the filter "Q(A)=@p0 AND
                    // Q(B)=@p1".
                    var p = key.Select((k, i) => ("@p" + i,
                        old[k].ValueKind == JsonValueKind.Number ? (object)old[k].GetDecimal() : old[k].GetString())).ToArray();
                    var current = await ReadTableAsync(cn, tx, t.Name,
                        string.Join(" AND ", key.Select((k, i) => $"{Q(k)}=@p{i}")), p);
                    if (current.Rows.Count == 0 && Kartice.Contains(t.Name)) await InsertAsync(cn, tx, t.Name, old);
                    else if (Canonical(new() { old }) != Canonical(current.Rows))
                        throw new InvalidOperationException("Stavke rasknjiženog dokumenta su promijenjene. Kreiraj novi dokument za novi obračun.");
                }

            foreach (var t in op.Tables.Where(x => x.Name == "OpisNaloga"))
                foreach (var r in t.Rows) await InsertAsync(cn, tx, t.Name, r);
            foreach (var t in op.Tables.Where(x => x.Name == "GlavnaKnjiga"))
                foreach (var r in t.Rows) await InsertAsync(cn, tx, t.Name, r);
            // Single throws unless exactly one KufKifKartica table was saved.
            foreach (var r in op.Tables.Single(x => x.Name == "KufKifKartica").Rows)
            {
                CheckVatPeriod(op.Date, S(r, "TIPOBJ"), (int)N(r, "SIFOBJ"));
                // RBR is renumbered within TIP/TIPOBJ/SIFOBJ/DIO and written into the row itself,
                // so the snapshot saved below holds the new numbers.
                r["RBR"] = J(await NextNumberAsync(cn, tx, "KufKifKartica", "RBR",
                    "TIP=@v AND TIPOBJ=@t AND SIFOBJ=@s AND DIO=@d",
                    ("@v", S(r, "TIP")), ("@t", S(r, "TIPOBJ")), ("@s", (int)N(r, "SIFOBJ")), ("@d", (int)N(r, "DIO"))));
                await InsertAsync(cn, tx, "KufKifKartica", r);
            }
            foreach (var leg in op.Legs)
            {
                // When the stock row did not exist before, a new quantity row is inserted from
                // After; otherwise the existing row is restored to After.
                if (!leg.Before.Exists)
                {
                    var mat = leg.After.Kind == "MAT";
                    var row = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase)
                    {
                        [mat ? "TIPMAG" : "TIPOBJ"] = J(leg.After.Tip),
                        [mat ? "MAGID" : "SIFOBJ"] = J(leg.After.Site),
                        [mat ? "MATID" : "SIFROB"] = J(leg.After.Item),
                        ["KOLICINA"] = J(leg.After.Qty)
                    };
                    if (mat) { row["TIPMAT"] = J(leg.After.ItemType); row["CIJENA"] = J(leg.After.Nc); }
                    else { row["FC"] = J(leg.After.Fc); row["NC"] = J(leg.After.Nc); row["CIJENA"] = J(leg.After.Price); }
                    await InsertStockAsync(cn, tx, leg.After, row);
                }
                else await RestoreAsync(cn, tx, leg.After);
            }
            // Only the four document header tables are marked as posted.
            foreach (var t in op.Tables.Where(x => x.Name is "RobaDokument" or "DokumentMaterijal" or "KPDokument" or "RobaNivelacijaDokument"))
                await MarkAsync(cn, tx, t, true);

            // The updated snapshot, including the renumbered RBR values, replaces Podaci.
            await using (var c = new SqlCommand("UPDATE dbo.talriNix_ProizvodnjaKnjizenje SET Status='KNJIZEN',Podaci=@j WHERE ID=@i", cn, tx))
            { c.Parameters.AddWithValue("@i", id); c.Parameters.AddWithValue("@j", JsonSerializer.Serialize(op)); await c.ExecuteNonQueryAsync(); }
            await AuditAsync(cn, tx, id, "PONOVNO_KNJIZENJE", "Ponovljeno iz zapamćenih, neizmijenjenih stavki.");
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Inserts a quantity row into MaterijalKolicina when Kind is "MAT", otherwise into
    /// RobaKolicina. All seven parameters are always added and their values are taken from stock.
    /// </summary>
    static async Task InsertStockAsync(SqlConnection cn, SqlTransaction tx, Stock stock, Dictionary<string, JsonElement> row)
    {
        var sql = stock.Kind == "MAT"
            ? "INSERT MaterijalKolicina(TIPMAG,MAGID,TIPMAT,MATID,KOLICINA,CIJENA) VALUES(@t,@s,@mt,@i,@q,@n)"
            : "INSERT RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA) VALUES(@t,@s,@i,@q,@f,@n,@p)";
        await using var c = new SqlCommand(sql, cn, tx);
        c.Parameters.AddWithValue("@t", stock.Tip); c.Parameters.AddWithValue("@s", stock.Site);
        c.Parameters.AddWithValue("@mt", stock.ItemType); c.Parameters.AddWithValue("@i", stock.Item);
        c.Parameters.AddWithValue("@q", stock.Qty); c.Parameters.AddWithValue("@f", stock.Fc);
        c.Parameters.AddWithValue("@n", stock.Nc); c.Parameters.AddWithValue("@p", stock.Price);
        await c.ExecuteNonQueryAsync();
    }
}
