/*
 * Keeps a one-to-one link between rows of dbo.Robe and material rows (TIP='M') of dbo.Materijal,
 * recorded twice: in Materijal.sifrob and in dbo.RobeMaterijal. The public Ensure methods find an
 * item's counterpart or create one by copying name, unit, price, minimum quantity, assortment and
 * tariff, then call Link, which checks both directions before writing both records. All statements
 * run on the caller's connection and transaction, and the lock hints hold the rows read until it
 * ends. EnsureSchemaAsync must run first; conflicts and missing reference data raise
 * InvalidOperationException.
 */
namespace talriNix.Shared.Inventory;

using System.Data;
using System.Data.Common;
using System.Globalization;

/// <summary>Safe, explicit links between Finans items and talriNix materials.</summary>
public static class InventoryItemLinks
{
    /// <summary>
    /// Builds a command bound to the caller's transaction. A null argument is sent as DBNull, so
    /// the database receives SQL NULL.
    /// </summary>
    static DbCommand Cmd(
        DbConnection cn,
        DbTransaction tx,
        string sql,
        params (string Name, object Value)[] args
    )
    {
        var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        foreach (var a in args)
        {
            var p = c.CreateParameter();
            p.ParameterName = a.Name;
            p.Value = a.Value ?? DBNull.Value;
            c.Parameters.Add(p);
        }
        return c;
    }

    /// <summary>
    /// Reads every row into object arrays and disposes the reader before returning, so the next
    /// command can be issued on the same connection while the data is still at hand.
    /// </summary>
    static async Task<List<object[]>> Rows(
        DbConnection cn,
        DbTransaction tx,
        string sql,
        params (string Name, object Value)[] args
    )
    {
        await using var c = Cmd(cn, tx, sql, args);
        await using var r = await c.ExecuteReaderAsync();
        var list = new List<object[]>();
        while (await r.ReadAsync())
        {
            var row = new object[r.FieldCount];
            r.GetValues(row);
            list.Add(row);
        }
        return list;
    }

    /// <summary>
    /// Returns the first column of the first row as int. When the query returns no row, the scalar
    /// is null and Convert.ToInt32 gives 0, which Fit relies on.
    /// </summary>
    static async Task<int> Count(
        DbConnection cn,
        DbTransaction tx,
        string sql,
        params (string Name, object Value)[] args
    )
    {
        await using var c = Cmd(cn, tx, sql, args);
        return Convert.ToInt32(
            await c.ExecuteScalarAsync(),
            CultureInfo.InvariantCulture
        );
    }

    static async Task Exec(
        DbConnection cn,
        DbTransaction tx,
        string sql,
        params (string Name, object Value)[] args
    )
    {
        await using var c = Cmd(cn, tx, sql, args);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Text form of a database value, trimmed; null gives an empty string.
    /// </summary>
    static string S(object o) =>
        Convert.ToString(o, CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>
    /// Keeps the preferred code when it is positive and free; otherwise it takes the next code
    /// after the maximum. Example: preferred 5 with codes {1,2,5} gives 6, and preferred 0 on an
    /// empty table gives Math.Max(1, 0 + 1) = 1. A maximum of int.MaxValue would overflow, so that
    /// case throws instead.
    /// </summary>
    public static int SelectCode(int preferred, bool occupied, int maximum)
    {
        if (preferred > 0 && !occupied)
            return preferred;
        if (maximum == int.MaxValue)
            throw new InvalidOperationException("Nema slobodne šifre artikla.");
        return Math.Max(1, maximum + 1);
    }

    /// <summary>
    /// Codes of zero or below count as no link, and duplicates collapse. So {0, 7, 7} yields 7 and
    /// an empty set yields null, while two different positive codes such as {3, 7} stop the
    /// transfer with an exception.
    /// </summary>
    public static int? UniqueLink(IEnumerable<int> ids, string context)
    {
        var distinct = ids.Where(x => x > 0).Distinct().ToArray();
        if (distinct.Length > 1)
            throw new InvalidOperationException(
                $"Neusklađena veza {context}: {string.Join(", ", distinct)}. Prenos je zaustavljen."
            );
        return distinct.Length == 0 ? null : distinct[0];
    }

    /// <summary>
    /// Runs outside any transaction and is idempotent, because each part is created only when
    /// absent. It must precede the other methods, which all query sifrob and RobeMaterijal.
    /// </summary>
    public static async Task EnsureSchemaAsync(DbConnection cn)
    {
        await using var c = cn.CreateCommand();
        c.CommandText = @"IF COL_LENGTH('dbo.Materijal','sifrob') IS NULL ALTER TABLE dbo.Materijal ADD sifrob int NULL;
IF OBJECT_ID('dbo.RobeMaterijal','U') IS NULL CREATE TABLE dbo.RobeMaterijal(SIFROB int NOT NULL,TIP char(1) NOT NULL,SIFMAT int NOT NULL);";
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads every code of the target table under UPDLOCK,HOLDLOCK, so another transaction
    /// allocating in the same table waits until this one ends and cannot take the same code. For
    /// materials, only TIP='M' rows are considered.
    /// </summary>
    static async Task<int> Allocate(
        DbConnection cn,
        DbTransaction tx,
        bool material,
        int preferred
    )
    {
        var table = material ? "dbo.Materijal" : "dbo.Robe";
        var field = material ? "SIFRA" : "SIFROB";
        var condition = material ? "WHERE TIP='M'" : "";
        var rows = await Rows(
            cn,
            tx,
            $"SELECT {field} FROM {table} WITH(UPDLOCK,HOLDLOCK) {condition}"
        );
        var existing = rows.Select(r => Convert.ToInt32(r[0])).ToHashSet();
        return SelectCode(preferred, existing.Contains(preferred), existing.DefaultIfEmpty(0).Max());
    }

    /// <summary>
    /// The tariff must exist exactly once, and HOLDLOCK keeps it in place until the insert that
    /// references it.
    /// </summary>
    static async Task CheckTariff(
        DbConnection cn,
        DbTransaction tx,
        int tariff
    )
    {
        if (
            await Count(cn, tx, "SELECT COUNT(*) FROM dbo.Tarife WITH(HOLDLOCK) WHERE SIFTAR=@t", ("@t", tariff))
            != 1
        )
            throw new InvalidOperationException(
                $"Izvorna tarifa {tariff} ne postoji. Artikal nije automatski kreiran."
            );
    }

    /// <summary>
    /// Checks, without truncating, that the value fits the column's declared character length.
    /// </summary>
    static async Task<string> Fit(
        DbConnection cn,
        DbTransaction tx,
        string table,
        string column,
        string value
    )
    {
        // sys.columns stores nvarchar/nchar length in bytes, so it is halved to characters:
        // nvarchar(50) reports 100 and yields 50. A MAX column reports -1 and is treated as 4000.
        // A missing column returns no row, which Count turns into 0.
        var length = await Count(
            cn,
            tx,
            "SELECT CASE WHEN max_length<0 THEN 4000 WHEN TYPE_NAME(system_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name=@c",
            ("@t", table),
            ("@c", column)
        );
        if (length <= 0)
            throw new InvalidOperationException($"Nedostaje polje {table}.{column}.");
        if (value.Length > length)
            throw new InvalidOperationException(
                $"Podatak {column} ima {value.Length} znakova, a {table} dopušta {length}. Skrati podatak prije prenosa; nije automatski promijenjen."
            );
        return value;
    }

    /// <summary>
    /// Maps an assortment from the source table to the target table and returns the code to use in
    /// the target.
    /// </summary>
    static async Task<int> CopyAssortment(
        DbConnection cn,
        DbTransaction tx,
        bool toMaterial,
        int sourceCode
    )
    {
        var source = toMaterial ? "dbo.Asortimani" : "dbo.MatAsortimani";
        var target = toMaterial ? "dbo.MatAsortimani" : "dbo.Asortimani";
        var rows = await Rows(
            cn,
            tx,
            $"SELECT SIFASORT,ISNULL(NAZIV,''),ISNULL(BEZKOL,0) FROM {source} WITH(HOLDLOCK) WHERE SIFASORT=@a",
            ("@a", sourceCode)
        );
        if (rows.Count != 1)
            throw new InvalidOperationException(
                $"Izvorni asortiman {sourceCode} ne postoji u {source}."
            );
        var name = S(rows[0][1]);
        var target_rows = await Rows(
            cn,
            tx,
            $"SELECT SIFASORT,ISNULL(NAZIV,''),ISNULL(BEZKOL,0) FROM {target} WITH(UPDLOCK,HOLDLOCK)"
        );
        // A target row with the same name, compared case-insensitively, is reused and nothing is
        // inserted. Among several such rows, the one whose code equals the source code comes
        // first.
        var exact = target_rows
            .Where(r =>
                string.Equals(S(r[1]), name, StringComparison.OrdinalIgnoreCase)
            )
            .OrderBy(r => Convert.ToInt32(r[0]) == sourceCode ? 0 : 1)
            .ToArray();
        if (exact.Length > 0)
            return Convert.ToInt32(exact[0][0]);
        // Without a name match, the source code is kept if it is free; otherwise max + 1 is used.
        // Example: source 4 with target codes {4, 9} inserts code 10.
        var used = target_rows.Select(r => Convert.ToInt32(r[0])).ToHashSet();
        var id = used.Contains(sourceCode)
            ? used.DefaultIfEmpty(0).Max() + 1
            : sourceCode;
        // Codes above short.MaxValue are refused, so 32767 is the last code that can be created.
        if (id < 0 || id > short.MaxValue)
            throw new InvalidOperationException("Nema slobodne šifre asortimana.");
        await Exec(
            cn,
            tx,
            $"INSERT {target}(SIFASORT,NAZIV,BEZKOL) VALUES(@a,@n,@b)",
            ("@a", id),
            ("@n", name),
            ("@b", rows[0][2])
        );
        return id;
    }

    /// <summary>
    /// Writes the roba–material link in both places after checking that neither side is linked
    /// elsewhere. Relinking the same pair passes both checks.
    /// </summary>
    static async Task Link(
        DbConnection cn,
        DbTransaction tx,
        int roba,
        int material
    )
    {
        // First direction: which items already point at this material through the link table. Any
        // other item aborts the link.
        var robaLinks = UniqueLink(
            (
                await Rows(
                    cn,
                    tx,
                    "SELECT SIFROB FROM dbo.RobeMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND SIFMAT=@m",
                    ("@m", material)
                )
            ).Select(r => Convert.ToInt32(r[0])),
            $"materijal M/{material}"
        );
        if (robaLinks.HasValue && robaLinks.Value != roba)
            throw new InvalidOperationException(
                $"Materijal {material} već je povezan s robom {robaLinks.Value}."
            );
        // Second direction: which materials this item reaches through either sifrob or the link
        // table. UNION merges both sources before UniqueLink checks them.
        var materialLinks = UniqueLink(
            (
                await Rows(
                    cn,
                    tx,
                    @"SELECT SIFRA FROM dbo.Materijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND sifrob=@r
UNION SELECT SIFMAT FROM dbo.RobeMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND SIFROB=@r",
                    ("@r", roba)
                )
            ).Select(r => Convert.ToInt32(r[0])),
            $"roba {roba}"
        );
        if (materialLinks.HasValue && materialLinks.Value != material)
            throw new InvalidOperationException(
                $"Roba {roba} već je povezana s materijalom {materialLinks.Value}."
            );
        // sifrob is overwritten, and the link row is inserted only when it is missing, so
        // repeating the call adds no duplicate rows.
        await Exec(
            cn,
            tx,
            @"UPDATE dbo.Materijal SET sifrob=@r WHERE TIP='M' AND SIFRA=@m;
IF NOT EXISTS(SELECT 1 FROM dbo.RobeMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r AND TIP='M' AND SIFMAT=@m)
INSERT dbo.RobeMaterijal(SIFROB,TIP,SIFMAT) VALUES(@r,'M',@m);",
            ("@r", roba),
            ("@m", material)
        );
    }

    /// <summary>
    /// Replaces the link of one material. A null or non-positive roba only clears it.
    /// </summary>
    public static async Task SetMaterialLinkAsync(
        DbConnection cn,
        DbTransaction tx,
        int material,
        int? roba
    )
    {
        if (
            roba is > 0
            && await Count(cn, tx, "SELECT COUNT(*) FROM dbo.Robe WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r", ("@r", roba.Value))
                != 1
        )
            throw new InvalidOperationException($"Roba {roba} ne postoji.");
        // The material's existing links are removed from both places before relinking. If Link
        // then throws because the item belongs to another material, this delete has already run
        // inside tx, so undoing it depends on the transaction not being committed.
        await Exec(
            cn,
            tx,
            "DELETE FROM dbo.RobeMaterijal WHERE TIP='M' AND SIFMAT=@m; UPDATE dbo.Materijal SET sifrob=NULL WHERE TIP='M' AND SIFRA=@m;",
            ("@m", material)
        );
        if (roba is > 0)
            await Link(cn, tx, roba.Value, material);
    }

    /// <summary>
    /// Returns the material linked to an item, creating a material when none exists.
    /// </summary>
    public static async Task<int> EnsureMaterialForRobaAsync(
        DbConnection cn,
        DbTransaction tx,
        int roba
    )
    {
        var robe = await Rows(
            cn,
            tx,
            "SELECT NAZIV,JMJ,NC,MINKOL,ASORTIMAN,TARID FROM dbo.Robe WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r",
            ("@r", roba)
        );
        if (robe.Count != 1)
            throw new InvalidOperationException($"Roba {roba} ne postoji.");
        var item = robe[0];
        var links = await Rows(
            cn,
            tx,
            @"SELECT SIFRA FROM dbo.Materijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND sifrob=@r
UNION SELECT SIFMAT FROM dbo.RobeMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND SIFROB=@r",
            ("@r", roba)
        );
        // UniqueLink throws when sifrob and the link table name different materials for this item.
        var material = UniqueLink(
            links.Select(x => Convert.ToInt32(x[0])),
            $"roba {roba}"
        );
        if (material.HasValue)
        {
            // The linked material must still exist, and its own sifrob must be empty, zero or this
            // item; otherwise the two records disagree.
            var pointer = await Rows(
                cn,
                tx,
                "SELECT sifrob FROM dbo.Materijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND SIFRA=@m",
                ("@m", material.Value)
            );
            if (pointer.Count != 1)
                throw new InvalidOperationException(
                    $"Veza robe {roba} pokazuje na nepostojeći materijal {material.Value}."
                );
            if (
                pointer[0][0] is not DBNull
                && Convert.ToInt32(pointer[0][0]) > 0
                && Convert.ToInt32(pointer[0][0]) != roba
            )
                throw new InvalidOperationException(
                    "Materijal.sifrob i RobeMaterijal pokazuju na različite artikle."
                );
        }
        else
        {
            // A new material prefers the item's own code, so item 120 becomes material 120 if that
            // code is free.
            material = await Allocate(cn, tx, true, roba);
            var tariff = Convert.ToInt32(item[5]);
            await CheckTariff(cn, tx, tariff);
            var name = await Fit(cn, tx, "dbo.Materijal", "NAZIV", S(item[0]));
            var jmj = await Fit(cn, tx, "dbo.Materijal", "JMJ", S(item[1]));
            var assortment = await CopyAssortment(cn, tx, true, Convert.ToInt32(item[4]));
            // Both CIJENA and FC take the item's NC, and KOLICINA starts at 0.
            await Exec(
                cn,
                tx,
                @"INSERT dbo.Materijal(TIP,SIFRA,NAZIV,JMJ,CIJENA,FC,MINKOL,KOLICINA,ASORTIMAN,SIFTAR,sifrob)
VALUES('M',@m,@n,@j,@nc,@nc,@min,0,@a,@t,@r)",
                ("@m", material.Value),
                ("@n", name),
                ("@j", jmj),
                ("@nc", item[2]),
                ("@min", item[3]),
                ("@a", assortment),
                ("@t", tariff),
                ("@r", roba)
            );
        }
        // Link runs on both paths. For an existing material it fills in whichever of the two link
        // records is missing; for a new one it adds the link table row.
        await Link(cn, tx, roba, material.Value);
        return material.Value;
    }

    /// <summary>
    /// Mirrors EnsureMaterialForRobaAsync: returns the item linked to a material, creating an item
    /// when none exists.
    /// </summary>
    public static async Task<int> EnsureRobaForMaterialAsync(
        DbConnection cn,
        DbTransaction tx,
        int material
    )
    {
        var materials = await Rows(
            cn,
            tx,
            "SELECT NAZIV,JMJ,CIJENA,MINKOL,ASORTIMAN,SIFTAR,sifrob FROM dbo.Materijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND SIFRA=@m",
            ("@m", material)
        );
        if (materials.Count != 1)
            throw new InvalidOperationException($"Materijal M/{material} ne postoji.");
        var m = materials[0];
        var links = (
            await Rows(
                cn,
                tx,
                "SELECT SIFROB FROM dbo.RobeMaterijal WITH(UPDLOCK,HOLDLOCK) WHERE TIP='M' AND SIFMAT=@m",
                ("@m", material)
            )
        )
            .Select(x => Convert.ToInt32(x[0]))
            .ToList();
        // The material's own sifrob joins the link table entries, so any disagreement between them
        // is caught by UniqueLink. A null sifrob is skipped, and a zero sifrob is filtered out by
        // UniqueLink.
        if (m[6] is not DBNull)
            links.Add(Convert.ToInt32(m[6]));
        var roba = UniqueLink(links, $"materijal M/{material}");
        bool exists = roba.HasValue;
        // A link to an item that no longer exists is an error, not a reason to create a new item.
        if (
            exists
            && await Count(
                cn,
                tx,
                "SELECT COUNT(*) FROM dbo.Robe WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r",
                ("@r", roba.Value)
            ) != 1
        )
            throw new InvalidOperationException(
                $"Materijal {material} pokazuje na nepostojeću robu {roba.Value}."
            );
        if (!exists)
        {
            // A new item prefers the material's code when that code is free in dbo.Robe.
            var id = await Allocate(cn, tx, false, material);
            roba = id;
            var tariff = Convert.ToInt32(m[5]);
            await CheckTariff(cn, tx, tariff);
            var name = await Fit(cn, tx, "dbo.Robe", "NAZIV", S(m[0]));
            var jmj = await Fit(cn, tx, "dbo.Robe", "JMJ", S(m[1]));
            var assortment = await CopyAssortment(cn, tx, false, Convert.ToInt32(m[4]));
            // Picks a cost row, preferring TIP=0 with TROSAK=0 and otherwise the lowest TIP, then
            // TROSAK. Its two values fill TIPTROSKA and TROSAKID.
            var cost = await Rows(
                cn,
                tx,
                "SELECT TOP 1 TIP,TROSAK FROM dbo.ZavisniTroskovi WITH(HOLDLOCK) ORDER BY CASE WHEN TIP=0 AND TROSAK=0 THEN 0 ELSE 1 END,TIP,TROSAK"
            );
            if (cost.Count != 1)
                throw new InvalidOperationException(
                    "Nedostaje šifrarnik ZavisniTroskovi za kreiranje robe."
                );
            // The new item sets TIPPROIZV 'D' and SIFPROIZV 1, so that Komitenti row is inserted
            // if it is missing.
            await Exec(
                cn,
                tx,
                @"IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WITH(UPDLOCK,HOLDLOCK) WHERE TIP='D' AND SIFRA=1)
INSERT dbo.Komitenti(TIP,SIFRA,NAZ1,KONTO,SIFOPST) VALUES('D',1,N'NEPOZNATI PROIZVOĐAČ','0',0);"
            );
            // The barcode starts as the code itself; while it is taken, M{id}X{n} is tried with n
            // = 1, 2 and so on. Example: id 42 with 42 and M42X1 taken gives M42X2. A candidate
            // longer than 15 characters ends the loop with an error.
            var barcode = id.ToString(CultureInfo.InvariantCulture);
            for (
                int attempt = 0;
                await Count(
                    cn,
                    tx,
                    "SELECT COUNT(*) FROM dbo.Robe WITH(UPDLOCK,HOLDLOCK) WHERE BARKOD=@b",
                    ("@b", barcode)
                )
                    > 0;
                attempt++
            )
            {
                barcode = $"M{id}X{attempt + 1}";
                if (barcode.Length > 15)
                    throw new InvalidOperationException(
                        "Nije moguće dodijeliti jedinstven barkod."
                    );
            }
            // NOVSIF gets the same code as SIFROB, and the remaining columns take fixed values.
            await Exec(
                cn,
                tx,
                @"INSERT dbo.Robe(SIFROB,BARKOD,NAZIV,ASORTIMAN,NC,JMJ,MINKOL,NOVSIF,PAK,PROIZVOD,TARID,ZAVTR,TIPTROSKA,TROSAKID,ZAUSTAVI,ESENC,IDESENC,KATID,TIPPROIZV,SIFPROIZV,FIXNAESENC,SYNC)
VALUES(@r,@b,@n,@a,@nc,@j,@min,@r,1,0,@t,0,@ct,@ci,0,0,0,NULL,'D',1,0,0)",
                ("@r", id),
                ("@b", barcode),
                ("@n", name),
                ("@a", assortment),
                ("@nc", m[2]),
                ("@j", jmj),
                ("@min", m[3]),
                ("@t", tariff),
                ("@ct", cost[0][0]),
                ("@ci", cost[0][1])
            );
        }
        // As in the mirror method, Link writes or completes both link records before the item code
        // is returned.
        await Link(cn, tx, roba.Value, material);
        return roba.Value;
    }
}
