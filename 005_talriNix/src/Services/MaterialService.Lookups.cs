using Microsoft.Data.SqlClient;
using talriNix.Models;
using talriNix.Shared.Inventory;
using talriNix.Shared.Security;

namespace talriNix.Services;

/// <summary>Veza sa poslovnom bazom, šifarnici skladišta/materijala/komitenata, pregled dokumenata i stanje lagera materijala.</summary>
public sealed partial class MaterialService
{
    /// <summary>
    /// Throws when no company database is selected, so every method here fails before any SQL runs.
    /// </summary>
    private static SqlConnection CreateConnection()
        => talriNix.Data.DbConnectionFactory.Create(AppSession.Config, AppSession.Firma?.Baza ?? throw new InvalidOperationException("Nije odabrana poslovna baza."));

    /// <summary>Datum dokumenta, datum prijema i rok plaćanja materijalnog dokumenta (kolone koje stara baza nema).</summary>
    private static async Task EnsureDocumentDateSchemaAsync(SqlConnection cn, SqlTransaction? tx)
    {
        // COL_LENGTH makes each ALTER a no-op on later calls. Column names come from this fixed
        // array because DDL cannot take parameters.
        foreach (var (column, type) in new[] { ("DATDOK", "smalldatetime"), ("DATPRIJEMA", "smalldatetime"), ("ROKPL", "int") })
        {
            await using var c = new SqlCommand($"IF COL_LENGTH('dbo.DokumentMaterijal','{column}') IS NULL ALTER TABLE dbo.DokumentMaterijal ADD {column} {type} NULL", cn, tx);
            await c.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Warehouses are Komitenti rows of the given TIP, "S" by default.
    /// </summary>
    public async Task<List<MaterialWarehouse>> GetWarehousesAsync(string tip = "S")
    {
        var list = new List<MaterialWarehouse>();
        await using var cn = CreateConnection(); await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT TIP,SIFRA,ISNULL(NAZ1,'') FROM dbo.Komitenti WHERE TIP=@t ORDER BY SIFRA", cn);
        cmd.Parameters.AddWithValue("@t", tip);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new MaterialWarehouse { Tip = r.GetString(0).Trim(), Sifra = Convert.ToInt32(r[1]), Naziv = r.GetString(2).Trim() });
        return list;
    }

    /// <summary>Materijal iz šifrarnika sa stanjem i prosječnom nabavnom cijenom u skladištu.</summary>
    public async Task<List<MaterialItem>> GetItemsAsync(string tipMag, int magId, string filter = "")
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var list = new List<MaterialItem>();
        await using var cn = CreateConnection(); await cn.OpenAsync();
        await InventoryItemLinks.EnsureSchemaAsync(cn);
        // The warehouse average price is preferred, then the master price, then 0. A missing stock
        // row gives quantity 0. An empty @q disables the filter, which matches substrings of the
        // code or the name. % and _ typed in the filter act as LIKE wildcards.
        const string sql = """
SELECT M.TIP,M.SIFRA,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,''),CAST(ISNULL(K.CIJENA,ISNULL(M.CIJENA,0)) AS decimal(19,4)),CAST(ISNULL(M.MINKOL,0) AS decimal(19,4)),
       CAST(ISNULL(K.KOLICINA,0) AS decimal(19,4)),ISNULL(M.ASORTIMAN,0),ISNULL(M.SIFTAR,0),M.sifrob
FROM dbo.Materijal M LEFT JOIN dbo.MaterijalKolicina K ON K.TIPMAG=@tm AND K.MAGID=@mi AND K.TIPMAT=M.TIP AND K.MATID=M.SIFRA
WHERE M.TIP='M' AND (@q='' OR CAST(M.SIFRA AS varchar(20)) LIKE '%'+@q+'%' OR M.NAZIV LIKE '%'+@q+'%')
ORDER BY M.NAZIV,M.SIFRA
""";
        await using var cmd = new SqlCommand(sql, cn);
        // A null filter becomes "" so the @q='' branch applies.
        cmd.Parameters.AddWithValue("@tm", tipMag); cmd.Parameters.AddWithValue("@mi", magId); cmd.Parameters.AddWithValue("@q", (filter ?? "").Trim());
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new MaterialItem
            {
                Tip = r.GetString(0).Trim(), Sifra = Convert.ToInt32(r[1]), Naziv = r.GetString(2).Trim(), Jmj = r.GetString(3).Trim(),
                Cijena = r.GetDecimal(4), MinKolicina = r.GetDecimal(5), Stanje = r.GetDecimal(6), Asortiman = Convert.ToInt32(r[7]),
                SifTar = Convert.ToInt32(r[8]), SifRob = r.IsDBNull(9) ? null : Convert.ToInt32(r[9])
            });
        return list;
    }

    public async Task<List<MaterialPartner>> GetPartnersAsync(string tip, string filter = "")
    {
        var list = new List<MaterialPartner>();
        await using var cn = CreateConnection(); await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT TIP,SIFRA,ISNULL(NAZ1,'') FROM dbo.Komitenti WHERE TIP=@t AND (@q='' OR CAST(SIFRA AS varchar(20)) LIKE '%'+@q+'%' OR NAZ1 LIKE '%'+@q+'%') ORDER BY NAZ1,SIFRA", cn);
        // A null tip defaults to "K" (suppliers).
        cmd.Parameters.AddWithValue("@t", (tip ?? "K").Trim()); cmd.Parameters.AddWithValue("@q", (filter ?? "").Trim());
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new MaterialPartner { Tip = r.GetString(0).Trim(), Sifra = Convert.ToInt32(r[1]), Naziv = r.GetString(2).Trim() });
        return list;
    }

    /// <summary>Novi dobavljač (Komitenti TIP=K), kao kod AI unosa troškova.</summary>
    public Task<int> CreateSupplierAsync(string naziv, string jib, string pdv, string adresa)
        => new AiExpenseService().CreateSupplierAsync(new talriNix.Shared.AI.AiDobavljac { Naziv = naziv ?? "", Idb = jib ?? "", Pdv = pdv ?? "", Adresa = adresa ?? "" });

    public async Task<List<MaterialDocumentRow>> GetDocumentsAsync(string tipMag, int magId, DateTime from, DateTime to, int? tipDok = null)
    {
        await ModuleAccess.DemandAsync("Materijalno", RightAction.View, tipMag, magId);
        var list = new List<MaterialDocumentRow>();
        await using var cn = CreateConnection(); await cn.OpenAsync();
        // The date columns must exist before the SELECT below reads them.
        await EnsureDocumentDateSchemaAsync(cn, null);
        // Missing document, receipt and due dates fall back to DATUM, and a missing ROKPL becomes
        // 0. The newest documents come first.
        const string sql = """
SELECT D.TIPDOK,D.BRDOK,D.DATUM,ISNULL(D.DATDOK,D.DATUM),ISNULL(D.DATPRIJEMA,D.DATUM),ISNULL(D.POZDATUM,D.DATUM),ISNULL(D.ROKPL,0),
       ISNULL(D.TIPKOM,''),ISNULL(D.KOMITID,0),ISNULL(K.NAZ1,''),ISNULL(D.OPIS,''),ISNULL(D.POZNABR,''),ISNULL(D.KNJIZENO,0),ISNULL(D.PDV,0),D.BRNALDOK
FROM dbo.DokumentMaterijal D LEFT JOIN dbo.Komitenti K ON K.TIP=D.TIPKOM AND K.SIFRA=D.KOMITID
WHERE D.TIPMAG=@tm AND D.MAGID=@mi AND D.DATUM>=@od AND D.DATUM<DATEADD(day,1,@do) AND (@td IS NULL OR D.TIPDOK=@td)
ORDER BY D.DATUM DESC,D.TIPDOK,D.BRDOK DESC
""";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@tm", tipMag); cmd.Parameters.AddWithValue("@mi", magId);
        cmd.Parameters.AddWithValue("@od", from.Date); cmd.Parameters.AddWithValue("@do", to.Date);
        // The typed Int parameter lets DBNull be sent. A null tipDok lists every document type.
        cmd.Parameters.Add("@td", System.Data.SqlDbType.Int).Value = (object?)tipDok ?? DBNull.Value;
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new MaterialDocumentRow
            {
                TipMag = tipMag, MagId = magId, TipDok = Convert.ToInt32(r[0]), BrDok = Convert.ToInt32(r[1]), Datum = r.GetDateTime(2),
                DatumDokumenta = r.GetDateTime(3), DatumPrijema = r.GetDateTime(4), DatumValute = r.GetDateTime(5), RokPlacanja = Convert.ToInt32(r[6]),
                TipKom = r.GetString(7).Trim(), KomitId = Convert.ToInt32(r[8]), Komitent = r.GetString(9).Trim(), Opis = r.GetString(10).Trim(),
                PozivNaBroj = r.GetString(11).Trim(), Knjizeno = Convert.ToInt32(r[12]) != 0, Pdv = Convert.ToInt32(r[13]) != 0,
                BrNalDok = r.IsDBNull(14) || Convert.ToInt32(r[14]) == 0 ? null : Convert.ToInt32(r[14])
            });
        return list;
    }

    public async Task<List<MaterialDocumentLine>> GetDocumentLinesAsync(MaterialDocumentRow d)
    {
        var list = new List<MaterialDocumentLine>();
        await using var cn = CreateConnection(); await cn.OpenAsync();
        // A NULL MULT is read as 1 and a NULL price as 0.
        await using var cmd = new SqlCommand("SELECT K.RBR,K.TIPMAT,K.MATID,ISNULL(M.NAZIV,''),ISNULL(M.JMJ,''),K.KOLICINA,ISNULL(K.CIJENA,0),ISNULL(K.MULT,1) FROM dbo.KarticaMaterijala K LEFT JOIN dbo.Materijal M ON M.TIP=K.TIPMAT AND M.SIFRA=K.MATID WHERE K.TIPMAG=@tm AND K.MAGID=@mi AND K.TIPDOK=@td AND K.BRDOK=@bd ORDER BY K.RBR", cn);
        cmd.Parameters.AddWithValue("@tm", d.TipMag); cmd.Parameters.AddWithValue("@mi", d.MagId); cmd.Parameters.AddWithValue("@td", d.TipDok); cmd.Parameters.AddWithValue("@bd", d.BrDok);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new MaterialDocumentLine { Rbr = Convert.ToInt32(r[0]), TipMat = r.GetString(1).Trim(), MatId = Convert.ToInt32(r[2]), Naziv = r.GetString(3).Trim(), Jmj = r.GetString(4).Trim(), Kolicina = r.GetDecimal(5), Cijena = r.GetDecimal(6), Mult = Convert.ToInt32(r[7]) });
        return list;
    }

    /// <summary>Fakturna vrijednost, raspodjela i zavisni troškovi uvozne primke; null kad dokument nije uvozni.</summary>
    public async Task<MaterialImportInfo?> GetImportInfoAsync(MaterialDocumentRow d)
    {
        // The accounting schema is ensured before the import data is loaded.
        await new MaterialAccountingService().EnsureSchemaAsync();
        await using var cn = CreateConnection(); await cn.OpenAsync();
        return await MaterialAccountingService.LoadImportAsync(cn, null, d);
    }

    /// <summary>Pomjera stanje (količinu i vrijednost) materijala u skladištu dokumenta; cijena ostaje prosječna.</summary>
    private static async Task UpdateStockAsync(SqlConnection cn, SqlTransaction tx, MaterialDocumentRow key, string tipMat, int matId, decimal qty, decimal value)
    {
        // This runs before the UPDATE, which changes nothing when no matching MaterijalKolicina
        // row exists.
        await InventoryIssuePolicy.EnsureSourceAsync(cn, tx, true, key.TipMag, key.MagId, matId, 0m, tipMat);
        // The new price is a weighted average. For 10 units at 2.00 plus qty 5 and value 13.00,
        // the price is (20+13)/15 = 2.2000. When the resulting quantity is 0, the old price is
        // kept to avoid dividing by zero.
        await using var cmd = new SqlCommand("""
UPDATE dbo.MaterijalKolicina SET
 CIJENA=CASE WHEN KOLICINA+@q=0 THEN CIJENA ELSE ROUND((KOLICINA*CIJENA+@v)/(KOLICINA+@q),4) END,
 KOLICINA=KOLICINA+@q
WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m
""", cn, tx);
        cmd.Parameters.AddWithValue("@q", qty); cmd.Parameters.AddWithValue("@v", value);
        cmd.Parameters.AddWithValue("@tm", key.TipMag); cmd.Parameters.AddWithValue("@mi", key.MagId); cmd.Parameters.AddWithValue("@t", tipMat); cmd.Parameters.AddWithValue("@m", matId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Zapis inventurnog unosa materijala (izvor, količina, napomena i pojedinosti unosa).</summary>
    public async Task CreateEntryAsync(string source, DateTime when, int matId, string jmj, decimal qty, string note, string details)
    {
        await using var cn = CreateConnection(); await cn.OpenAsync();
        // The table is created on first use in the same batch as the insert.
        await using var cmd = new SqlCommand("""
IF OBJECT_ID('dbo.talriNix_MaterijalUnos','U') IS NULL CREATE TABLE dbo.talriNix_MaterijalUnos(ID int IDENTITY(1,1) PRIMARY KEY,Izvor nvarchar(30) NOT NULL,Datum datetime NOT NULL,MATID int NOT NULL,JMJ nvarchar(10) NULL,Kolicina decimal(19,4) NOT NULL,Napomena nvarchar(200) NULL,Detalji nvarchar(400) NULL);
INSERT dbo.talriNix_MaterijalUnos(Izvor,Datum,MATID,JMJ,Kolicina,Napomena,Detalji) VALUES(@s,@d,@m,@j,@q,@n,@x);
""", cn);
        cmd.Parameters.AddWithValue("@s", source); cmd.Parameters.AddWithValue("@d", when); cmd.Parameters.AddWithValue("@m", matId); cmd.Parameters.AddWithValue("@j", jmj);
        // A null note or details are stored as empty strings.
        cmd.Parameters.AddWithValue("@q", qty); cmd.Parameters.AddWithValue("@n", note ?? ""); cmd.Parameters.AddWithValue("@x", details ?? "");
        await cmd.ExecuteNonQueryAsync();
    }
}
