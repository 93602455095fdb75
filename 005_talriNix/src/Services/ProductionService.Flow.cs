/*
 * Moves stock lines from a GP or MAT source to a destination object, or invoices them to a
 * partner, working directly against SQL Server through SqlClient. The lookup methods load
 * partners, destinations and candidate lines for the UI: GP lines from Kalk4 with a computed price
 * including tax, and MAT lines from a material warehouse. ExecuteProductionFlowAsync validates the
 * selected lines and hands them to SaveInvoiceAsync or TransferProductionStockAsync according to
 * Action. CreateProductionInvoiceAsync does all its work in one transaction: header and lines,
 * source stock movement, destination price checks, fiscal document, then destination stock and
 * price writes. Any exception rolls the whole transaction back. Destination pricing is split into
 * two steps. ApplyDestinationPricesAsync locks and reads current stock and tax rates, and
 * FinishDestinationPricesAsync writes the new quantity, cost and price and logs the movement.
 */
using talriNix.Models;
using talriNix.Shared.Inventory;
using Microsoft.Data.SqlClient;
using System.Data;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    /// <summary>
    /// Creates three tables only when they are missing: a GP sales price table keyed by SIFROB, a
    /// V2 table keyed by KpSifRob, and an audit table of old and new net prices with the SQL user.
    /// The OBJECT_ID guards make a second run a no-op for tables that already exist.
    /// </summary>
    private const string GpPriceSchema = """
IF OBJECT_ID('dbo.talriNix_GpSalesPrice','U') IS NULL CREATE TABLE dbo.talriNix_GpSalesPrice(SIFROB int NOT NULL PRIMARY KEY,NetPrice decimal(19,4) NOT NULL,Markup decimal(9,4) NOT NULL DEFAULT(0),Changed datetime NOT NULL DEFAULT(GETDATE()));
IF OBJECT_ID('dbo.talriNix_GpSalesPriceV2','U') IS NULL CREATE TABLE dbo.talriNix_GpSalesPriceV2(KpSifRob int NOT NULL PRIMARY KEY,NetPrice decimal(19,4) NOT NULL,Markup decimal(9,4) NOT NULL DEFAULT(0),Changed datetime NOT NULL DEFAULT(GETDATE()));
IF OBJECT_ID('dbo.talriNix_GpSalesPriceAuditV2','U') IS NULL CREATE TABLE dbo.talriNix_GpSalesPriceAuditV2(ID bigint IDENTITY PRIMARY KEY,KpSifRob int NOT NULL,OldNet decimal(19,4) NULL,NewNet decimal(19,4) NOT NULL,Changed datetime NOT NULL DEFAULT(GETDATE()),SqlUser nvarchar(128) NULL);
""";

    /// <summary>
    /// A type "S" destination returns the line's own Nc without a query, and a line without a
    /// positive SifRob yields null. Otherwise the stored CIJENA goes to GpPriceMath.PreferredPrice;
    /// only GP lines offer their CijenaSaPdv as the alternative, and MAT lines pass null.
    /// </summary>
    public async Task<decimal?> GetDestinationPriceAsync(string tip, int site, ProductionFlowLine line)
    {
        if (tip == "S")
            return line.Nc;
        if (line.SifRob is not > 0)
            return null;
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT CIJENA FROM RobaKolicina WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r", cn);
        cmd.Parameters.AddWithValue("@t", tip);
        cmd.Parameters.AddWithValue("@s", site);
        cmd.Parameters.AddWithValue("@r", line.SifRob!.Value);
        var v = await cmd.ExecuteScalarAsync();
        // A missing row or a NULL column gives a null stored price.
        var storedPrice = v is null or DBNull ? (decimal?)null : Convert.ToDecimal(v);
        return GpPriceMath.PreferredPrice(
            storedPrice,
            line.SourceKind == "GP" ? line.CijenaSaPdv : null);
    }

    private static async Task<List<DestinationPriceChange>> ApplyDestinationPricesAsync(
        SqlConnection cn, SqlTransaction tx,
        ProductionFlowRequest req, List<ProductionFlowLine> lines)
    {
        var changes = new List<DestinationPriceChange>();
        // Type "S" destinations return an empty list, with nothing locked or checked.
        if (req.DestinationType == "S")
            return changes;
        // The company's VAT payer status must be set: null stops the transfer, and false makes
        // every rate 0.
        var payer = await CompanyInventorySettings.ReadVatPayerAsync(
            cn, tx);
        if (payer == null)
            throw new InvalidOperationException(
                "U centralnim podešenjima odredi PDV status firme prije prenosa.");
        // Builds one entry per distinct SifRob from the first line in its group. A null or
        // non-positive SifRob throws just below.
        foreach (var line in lines.GroupBy(x => x.SifRob)
            .Select(x => x.First()))
        {
            if (line.SifRob is not > 0)
                throw new InvalidOperationException(
                    line.Naziv + " nema vezu sa Robe artiklom.");
            decimal qty = 0, nc = 0, old = 0, rate = 0;

            // UPDLOCK with HOLDLOCK keeps the row, or the gap where it would be, locked until the
            // transaction ends, so FinishDestinationPricesAsync builds on values no one else
            // changed in between. With no row, qty, nc and old stay 0, and Finish inserts a row.
            await using (var cmd = new SqlCommand("""
SELECT KOLICINA,NC,CIJENA FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK)
WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r
""", cn, tx))
            {
                cmd.Parameters.AddWithValue("@t", req.DestinationType);
                cmd.Parameters.AddWithValue("@s", req.DestinationId);
                cmd.Parameters.AddWithValue("@r", line.SifRob!.Value);
                await using var rd = await cmd.ExecuteReaderAsync();
                if (await rd.ReadAsync())
                {
                    qty = Convert.ToDecimal(rd.GetValue(0));
                    nc = Convert.ToDecimal(rd.GetValue(1));
                    old = Convert.ToDecimal(rd.GetValue(2));
                }
            }
            // Thanks to the LEFT JOIN and ISNULL, an article without a tariff gets rate 0.
            // ExecuteScalar returns null only when the Robe row itself is missing, and that case
            // throws.
            await using (var cmd = new SqlCommand("""
SELECT ISNULL(T.PPP,0) FROM Robe R LEFT JOIN Tarife T ON T.SIFTAR=R.TARID
WHERE R.SIFROB=@r
""", cn, tx))
            {
                cmd.Parameters.AddWithValue("@r", line.SifRob!.Value);
                var raw = await cmd.ExecuteScalarAsync() ??
                    throw new InvalidOperationException(
                        "Ne postoji Robe artikal za prijem.");
                rate = payer.Value ? Convert.ToDecimal(raw) : 0;
            }
            // .Value throws InvalidOperationException when the line has no OdredisnaCijena.
            changes.Add(new DestinationPriceChange
            {
                Item = line.SifRob!.Value,
                Qty = qty,
                Nc = nc,
                OldPrice = old,
                NewPrice = line.OdredisnaCijena!.Value,
                VatRate = rate
            });
        }
        // Only the first line's price is recorded per article, so every line of the same article
        // must carry the same destination price. For example, two lines of article 15 priced 10
        // and 12 give a Distinct count of 2 and throw.
        foreach (var item in lines.GroupBy(x => x.SifRob))
        {
            if (item.Select(x => x.OdredisnaCijena).Distinct().Count() != 1)
                throw new InvalidOperationException(
                    "Isti odredišni artikal ima različite cijene u istom prenosu.");
        }
        return changes;
    }

    /// <summary>
    /// Must run in the same transaction, after ApplyDestinationPricesAsync, whose locks it relies
    /// on; journal links the log entries to the movement journal.
    /// </summary>
    private static async Task FinishDestinationPricesAsync(
        SqlConnection cn, SqlTransaction tx,
        ProductionFlowRequest req,
        List<DestinationPriceChange> changes, int journal)
    {
        foreach (var c in changes)
        {
            // GpPriceMath.RecalculatedCost receives the existing quantity and cost, the new price,
            // the incoming req.Quantity and the tax rate.
            var newCost = GpPriceMath.RecalculatedCost(
                c.Qty,
                c.Nc,
                c.NewPrice,
                req.Quantity,
                c.VatRate);
            // Updates the row, or inserts it when @@ROWCOUNT is 0. KOLICINA grows by req.Quantity.
            // NC is kept as it is when @q is 0, and CIJENA always becomes the new price.
            string sql = """
UPDATE RobaKolicina SET KOLICINA=KOLICINA+@q,NC=CASE WHEN @q=0 THEN NC ELSE @n END,CIJENA=@c,DatumPromjene=GETDATE(),KorIme=@kor
WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@i
IF @@ROWCOUNT=0
INSERT RobaKolicina(SkladIspostava,TIPOBJ,SIFOBJ,SIFROB,KOLICINA,MINKOLICINA,NC,CIJENA,UVIJEK,DatumKreiranja,DatumPromjene,KorIme)
VALUES(0,@t,@s,@i,@q,0,@n,@c,0,GETDATE(),GETDATE(),@kor);
""";
            await using var cmd = new SqlCommand(sql, cn, tx);
            cmd.Parameters.AddWithValue("@q", req.Quantity);
            cmd.Parameters.AddWithValue("@n", newCost);
            cmd.Parameters.AddWithValue("@c", c.NewPrice);
            cmd.Parameters.AddWithValue("@kor", req.SqlUser);
            cmd.Parameters.AddWithValue("@t", req.DestinationType);
            cmd.Parameters.AddWithValue("@s", req.DestinationId);
            cmd.Parameters.AddWithValue("@i", c.Item);
            await cmd.ExecuteNonQueryAsync();
            // The log uses cn and tx, so it commits or rolls back with the update. The value is
            // req.Quantity × newCost, and the tax is quantity × price × rate / 100, for example 2
            // × 50 × 10 / 100 = 10.
            await using var svc = new InventoryMovementService();
            await svc.LogAsync(cn, tx, req.DestinationType, req.DestinationId,
                c.Item, 602, journal, req.SourceDoc, req.SourceNo, "4010", "1320",
                req.Quantity, c.NewPrice, req.Quantity * newCost,
                c.VatRate,
                req.Quantity * c.NewPrice * c.VatRate / 100,
                req.SqlUser, req.Notes);
        }
    }

    /// <summary>
    /// Throws SQL error 50001, which reaches the caller as a SqlException, when the partner does
    /// not exist. It also makes sure a vehicle row with SIFRA 0 and placeholder values exists. The
    /// lock hints hold the checked keys until the transaction ends, so no other transaction can get
    /// between the check and the insert.
    /// </summary>
    private static async Task EnsureDocumentPartnerAsync(SqlConnection cn, SqlTransaction tx, string tip, int sifra)
    {
        await using var cmd = new SqlCommand("""
IF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WITH(UPDLOCK,HOLDLOCK) WHERE TIP=@t AND SIFRA=@s)
    THROW 50001,N'Komitent / radna jedinica dokumenta nije definisana u šifarniku komitenata.',1;
IF NOT EXISTS(SELECT 1 FROM dbo.KomitentiVozila WITH(UPDLOCK,HOLDLOCK) WHERE TIPKOM=@t AND SIFKOM=@s AND SIFRA=0)
    INSERT dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS,SYNC)
    VALUES(@t,@s,0,'-',N'NEPOZNATO',N'',N'',0);
""", cn, tx);
        cmd.Parameters.AddWithValue("@t", tip);
        cmd.Parameters.AddWithValue("@s", sifra);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns at most 500 partners of type 'K', ordered by name and then code. An empty or blank
    /// search matches all of them; otherwise the code as text or the name must contain it, so "12"
    /// finds code 312 as well as names containing 12.
    /// </summary>
    public async Task<List<ProductionPartner>> GetProductionPartnersAsync(string search = "")
    {
        var list = new List<ProductionPartner>();
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        var sql = """
SELECT TOP 500 TIP,SIFRA,ISNULL(NAZ1,'') NAZIV,ISNULL(KONTO,'') KONTO,ISNULL(NAZ5,'') ADRESA,ISNULL(PDVBROJ,'') JIB
FROM Komitenti WHERE TIP='K' AND (@q='' OR CAST(SIFRA AS varchar(20)) LIKE '%'+@q+'%' OR NAZ1 LIKE '%'+@q+'%') ORDER BY NAZ1,SIFRA
""";
        await using var cmd = new SqlCommand(sql, cn); cmd.Parameters.AddWithValue("@q", search.Trim());
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new ProductionPartner { Tip = r[0]?.ToString()?.Trim() ?? "K", Sifra = Convert.ToInt32(r[1]), Naziv = r[2]?.ToString()?.Trim() ?? "", Konto = r[3]?.ToString()?.Trim() ?? "", Adresa = r[4]?.ToString() ?? "", Jib = r[5]?.ToString()?.Trim() ?? "" });
        return list;
    }

    public async Task<List<ProductionWarehouseItem>> GetProductionDestinationsAsync()
    {
        var list = new List<ProductionWarehouseItem>();
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // Lists destinations of types M, V, G and S, sorted by type, then name, then code.
        await using var cmd = new SqlCommand("SELECT TIP,SIFRA,ISNULL(NAZ1,'') FROM Komitenti WHERE TIP IN('M','V','G','S') ORDER BY TIP,NAZ1,SIFRA", cn);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(new ProductionWarehouseItem { Tip = r[0]?.ToString()?.Trim() ?? "", Sifra = Convert.ToInt32(r[1]), Naziv = r[2]?.ToString()?.Trim() ?? "" });
        return list;
    }

    public async Task<List<ProductionFlowLine>> GetGpFlowLinesAsync(string tip, int sifObj, int? orderId = null)
    {
        var lines = new List<ProductionFlowLine>();
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        // CijenaSaPdv is NetPrice × (1 + PPP/100) rounded to 4 places, so 100 at rate 10 gives
        // 110.0000. With no saved price, or a result of 0, NULLIF/ISNULL fall back to KpIznosPrc.
        // NcSaPDV is always 0 here.
        await using var cmd = new SqlCommand("""
SELECT k.ID,k.F3 RN,k.KpSifRob SifRob,k.F4 Artikal,k.F5 Naziv,ISNULL(r.F3,'') Jmj,k.KpKolOst Kol,0 NcSaPDV,
ISNULL(NULLIF(ROUND(w.NetPrice*(1+ISNULL(t.PPP,0)/100.0),4),0),k.KpIznosPrc) CijenaSaPdv,k.KpDatOtp
FROM Kalk4 k LEFT JOIN KpRobe r ON r.SifRob=k.KpSifRob LEFT JOIN dbo.talriNix_GpSalesPrice w ON w.SIFROB=k.KpSifRob LEFT JOIN dbo.vwRobeTarife t ON t.SIFROB=w.SIFROB
""" + "\n" + (orderId is not null ? """
JOIN KalkCatsSaved s ON s.KpSifKom=k.KpSifKom
JOIN KalkRadniNal n ON n.SifStavNa=s.KntRnSifra AND n.KpSifRob=k.KpSifRob
WHERE n.KpBrojRn=@o AND s.KntRnSifra=@o
""" : """
WHERE k.F8=0 AND k.KpSifKom=@s ORDER BY k.Datum DESC,k.ID DESC
""") + (orderId is null ? "" : " AND k.F8=0 ORDER BY k.ID"), cn);
        // Without an order number: lines of object sifObj with F8 = 0, newest first. With one:
        // joined through KalkCatsSaved and KalkRadniNal, limited to that order and F8 = 0, and
        // ordered by ID. Only the parameter that the chosen SQL text uses is added.
        if (orderId is null) cmd.Parameters.AddWithValue("@s", sifObj);
        else cmd.Parameters.AddWithValue("@o", orderId.Value);
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync()) lines.Add(new ProductionFlowLine
        {
            SourceKind = "GP",
            Id = Convert.ToInt32(rd["ID"]),
            Ident = rd["RN"]?.ToString()?.Trim() ?? "",
            SifRob = rd["SifRob"] as int?,
            Artikal = rd["Artikal"]?.ToString()?.Trim() ?? "",
            Naziv = rd["Naziv"]?.ToString() ?? "",
            Jmj = rd["Jmj"]?.ToString()?.Trim() ?? "",
            Kolicina = Convert.ToDecimal(rd["Kol"]),
            Nc = Convert.ToDecimal(rd["NcSaPDV"]),
            CijenaSaPdv = Convert.ToDecimal(rd["CijenaSaPdv"])
        });
        return lines;
    }

    public async Task<List<ProductionFlowLine>> GetGpFlowLinesWithNcAsync(
        string tip, int sifObj, int? orderId = null)
    {
        // Enriches the lines from GetGpStockLinesAsync with cost and price from RobaKolicina for
        // the given object.
        var lines = await GetGpStockLinesAsync(tip, sifObj, orderId);
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        foreach (var x in lines)
        {
            // Runs one query per line on a shared connection. Each reader is disposed at the end
            // of its iteration, before the next command, because the connection holds only one
            // open reader at a time. The lookup key is SifRob, or Id when SifRob is null.
            await using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(NC,0),ISNULL(CIJENA,0) FROM RobaKolicina WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r", cn);
            cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@s", sifObj); cmd.Parameters.AddWithValue("@r", x.SifRob ?? x.Id);
            // Nc is overwritten whenever a row exists. CijenaSaPdv is filled from CIJENA only when
            // it is not already positive, and a non-positive stored price gives 0.
            await using var rd = await cmd.ExecuteReaderAsync(); if (await rd.ReadAsync()) { x.Nc = Convert.ToDecimal(rd[0]); var c = Convert.ToDecimal(rd[1]); if (x.CijenaSaPdv <= 0) x.CijenaSaPdv = c > 0 ? c : 0; }
        }
        return lines;
    }

    public async Task<List<ProductionFlowLine>> GetMaterialFlowLinesAsync(string tip, int magId)
    {
        var lines = new List<ProductionFlowLine>();
        var settings = await GetSettingsAsync();
        // The loaded settings are changed in memory so the material lookup below works on the
        // requested warehouse.
        settings.TipMagMaterijal = tip;
        settings.MagIdMaterijal = magId;
        await new MaterialAccountingService().EnsureSchemaAsync();
        var mats = await GetMaterialsForWarehouseAsync(tip, magId, settings);
        await using var cn = CreateConnection();
        await cn.OpenAsync();
        foreach (var x in mats)
        {
            decimal prod = 0;
            // A missing row or DBNull leaves prod at 0.
            await using (var cmd = new SqlCommand("SELECT CijenaSaPDV FROM dbo.talriNix_MaterijalProdajnaCijena WHERE TIP=@t AND MATID=@m", cn)) { cmd.Parameters.AddWithValue("@t", x.Tip); cmd.Parameters.AddWithValue("@m", x.Sifra); var v = await cmd.ExecuteScalarAsync(); if (v != null && v != DBNull.Value) prod = Convert.ToDecimal(v); }
            // When no positive sales price is saved, the cost times 1.17 is used, rounded to 2
            // places: 10.00 gives 11.70.
            lines.Add(new ProductionFlowLine { SourceKind = "MAT", Id = x.Sifra, SifRob = x.SifRob, Naziv = x.Naziv, Jmj = x.Jmj, Stanje = x.Stanje, Nc = x.Cijena, CijenaSaPdv = prod > 0 ? prod : Math.Round(x.Cijena * 1.17m, 2) });
        }
        return lines;
    }

    public async Task<ProductionFlowResult> ExecuteProductionFlowAsync(
        ProductionFlowRequest req,
        Func<string, bool>? confirmShortage = null)
    {
        await EnsureSchemaAsync();
        if (req.SourceKind != "MAT" && req.SourceKind != "GP")
            throw new InvalidOperationException("Nepoznat izvor prenosa/fakture.");
        if (req.SourceKind == "MAT")
            await new MaterialAccountingService().EnsureSchemaAsync();
        // A GP invoice is rejected if any selected line with positive quantity has a price of 0 or
        // less. This check comes before the negative check, so a negative GP price on an invoice
        // gets this message.
        if (req.SourceKind == "GP" && req.Action == "FAKTURA" && req.Lines.Any(x => x.Odabrano && x.Kolicina > 0 && x.CijenaSaPdv <= 0)) throw new InvalidOperationException("Unesite prodajnu cijenu GP prije fakturisanja.");
        if (req.Lines.Any(x => x.Kolicina < 0 || x.CijenaSaPdv < 0))
            throw new InvalidOperationException("Količina i cijena ne smiju biti negativne.");
        // Only selected lines with a positive quantity continue; selected lines with quantity 0
        // are dropped without an error.
        var lines = req.Lines.Where(x => x.Odabrano && x.Kolicina > 0).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Odaberite barem jednu stavku i količinu.");
        if (req.Action == "FAKTURA")
            return await SaveInvoiceAsync(req, lines, confirmShortage);
        return await TransferProductionStockAsync(req, lines, confirmShortage);
    }

    private async Task<ProductionFlowResult> CreateProductionInvoiceAsync(
        ProductionFlowRequest req, List<ProductionFlowLine> lines,
        Func<string, bool>? confirmShortage = null)
    {
        await using var cn = CreateConnection(); await cn.OpenAsync(); await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        // fin is set only after the commit, so the finally block rolls back on any exception,
        // including the validations below.
        bool fin = false; try
        {
            int invoiceId,destJournal;
            List<DestinationPriceChange> changedDestinations;
            FiscalDocument sourceFiscal=new();
            // goodsValue is replaced later by the value returned from ApplyLinesAsync. total goes
            // into Uplaceno and the fiscal document.
            decimal total=CalculatePostedTotal(req,lines),goodsValue=CalculatePostedGoodsValue(req,lines);
            // Destinations of type S or G are refused, so the "S" shortcut in
            // ApplyDestinationPricesAsync never applies on this path.
            if (req.DestinationType is "S" or "G")
                throw new InvalidOperationException(
                    "Faktura sa maloprodaje/knjiženja mora koristiti posebno fiskalno-knjiženje.");
            SqlCommand cmd = new("""
INSERT dbo.talriNix_FakturaRobno(DatumStorno,StanjeRacuna,NacinPlacanja,TipKom,Sifra,ValutaUplate,BrojValutnogRacuna,ValutaValuta,PrethodniZFN,BrojRacuna,KratakOpis,NazivFirme,MjestoStampe,VrstaIzdavanja,NacinSaobracaja,NacinPrevoza,FakturaRobno,Skladiste,DatumRacuna,DatumValuta,DatumOtpreme,VrijemeOtpreme) VALUES(@dat,0,N'GOTOVINA',@tip,@sif,N'BAM',N'',N'BAM',0,@br,@opis,N'PREDUZEĆE',N'RUDO',N'BEZGOTOVINSKI',N'PREVOZ U VLASTITOM SAOBRAĆAJU',N'PREVOZ U VLASTITOM SAOBRAĆAJU','R',@tipSkl,@datum,@datum,@datum,@vrij); SELECT CAST(SCOPE_IDENTITY() AS int);
""",cn,tx); cmd.Parameters.AddWithValue("@dat",req.DateIssued); cmd.Parameters.AddWithValue("@tip",req.DestinationType); cmd.Parameters.AddWithValue("@sif",req.DestinationId); cmd.Parameters.AddWithValue("@br",req.DocumentNo); cmd.Parameters.AddWithValue("@opis",DbText(req.Notes,25)); cmd.Parameters.AddWithValue("@tipSkl",req.SourceKind=="MAT"?"M":"V"); cmd.Parameters.AddWithValue("@datum",req.DateIssued.Date); cmd.Parameters.AddWithValue("@vrij",req.DateIssued.ToString("yyyy-MM-ddTHH:mm:ss")); invoiceId=(int)(await cmd.ExecuteScalarAsync())!;
            foreach(var x in lines)
            {
                // If the Robe article is missing, THROW aborts the batch; the resulting
                // SqlException rolls the transaction back. A second THROW fires when the insert
                // wrote no row.
                await using var insertCmd=new SqlCommand("""
IF NOT EXISTS(SELECT 1 FROM dbo.Robe WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r)
THROW 50001,N'Artikal iz maloprodaje nema isti šifrar u Robe artiklu.',1;
INSERT dbo.talriNix_FakturaRobnoStavke(FakturaID,PrometVrsta,EdStavkaID,Artikal,NazivArtikla,KolicinaF,CijCijena,CijenaProdKolicine,ProdajnaCijena,Razlika,DatPromjene,KorIme,Popust,PopustTip,PopCijena,NcKol,NcNc,FNC,NormativnaKalkulacijaKljuc,NormativnaKalkulacijaSifra,NormativnaKalkulacijaNaziv,PartijaBroj) VALUES(@fid,7,NEWID(),@r,@a,@k,@c,@t,@t,0,GETDATE(),@u,0,0,0,0,@t,@nc,0,NULL,NULL,NULL,@p);
IF @@ROWCOUNT=0 THROW 50002,N'Fakturna stavka nije sačuvana.',1;
""",cn,tx);
                // @c is quantity × price, and @nc is quantity × Nc × 1.17, so 3 × 10 × 1.17 =
                // 35.10. SifRob!.Value throws for a line without SifRob.
                insertCmd.Parameters.AddWithValue("@fid",invoiceId);insertCmd.Parameters.AddWithValue("@r",x.SifRob!.Value);insertCmd.Parameters.AddWithValue("@a",x.Artikal);insertCmd.Parameters.AddWithValue("@k",x.Kolicina);insertCmd.Parameters.AddWithValue("@c",x.Kolicina*x.CijenaSaPdv);insertCmd.Parameters.AddWithValue("@t",x.CijenaSaPdv);insertCmd.Parameters.AddWithValue("@u",req.SqlUser);insertCmd.Parameters.AddWithValue("@nc",x.Kolicina*x.Nc*1.17m);insertCmd.Parameters.AddWithValue("@p",x.PartijaBroj);await insertCmd.ExecuteNonQueryAsync();
            }
            // 4 for the mixer destination of type M and 1 for every other destination; the value
            // is passed to ApplyLinesAsync.
            var removedUnit = req.DestinationType == "M" &&
                req.DestinationId == WarehouseCatalogue.MaterialMixerDestination
                    ? 4 : 1;
            await using(var ic=new InventoryMovementService())
            {
                destJournal=await ic.NextJournalIdAsync(cn,tx);
                // The journal ID drawn here is also used by FinishDestinationPricesAsync. A
                // negative value is clamped to 0, and a zero value throws just below. The source
                // account falls back to "1310".
                goodsValue=Math.Max(0,await ic.ApplyLinesAsync(cn,tx,
                    req.SourceKind,req.SourceId,
                    lines.Select(x=>new InventoryMovementService.InventoryLine(
                        x.SifRob!.Value,x.Kolicina)),1110,removedUnit,req.DateIssued,"FAKF",
                    destJournal,req.DocumentNo,
                    (await ReadAnalyticAccountAsync(cn,tx,req.SourceKind,req.SourceId))??"1310","1110",
                    req.Notes,req.SqlUser));
                if(goodsValue<=0) throw new InvalidOperationException("Fakturna nulta vrijednost zaliha nije dozvoljena.");
                // Writes a single summary entry at the destination, with item 0, the total
                // quantity and goodsValue.
                await ic.LogAsync(cn,tx,req.DestinationType,req.DestinationId,0,1101,destJournal,"FAKF",req.DocumentNo,(await ReadAnalyticAccountAsync(cn,tx,req.DestinationType,req.DestinationId))??"4010",(await ReadAnalyticAccountAsync(cn,tx,req.SourceKind,req.SourceId))??"1310",lines.Sum(x=>x.Kolicina),0,goodsValue,0,0,req.SqlUser,req.Notes);
            }
            // Locks and validates destination prices before fiscalization, so a price conflict or
            // a missing Robe article aborts before a fiscal document exists.
            changedDestinations = await ApplyDestinationPricesAsync(cn, tx, req, lines);
            cmd=new SqlCommand("UPDATE dbo.talriNix_FakturaRobno SET Uplaceno=@u WHERE ID=@id",cn,tx); cmd.Parameters.AddWithValue("@id",invoiceId); cmd.Parameters.AddWithValue("@u",total); await cmd.ExecuteNonQueryAsync();
            // The fiscal document is created inside the same transaction, and confirmShortage is
            // passed through for its decisions.
            await using(var fs=new FiscalizationService())sourceFiscal=await fs.CreateAfterDocumentAsync(cn,tx,"FAKTURA",invoiceId,req.SqlUser,FiscalizationService.InvoiceBits,total,confirmShortage);
            // Destination stock and prices are written last, under the journal drawn above.
            await FinishDestinationPricesAsync(cn, tx, req, changedDestinations, destJournal);
            await tx.CommitAsync(); fin = true; return new ProductionFlowResult { SourceSavedDocument = invoiceId.ToString(), SourceSavedDocumentNo = req.DocumentNo, FiscalInfo = sourceFiscal.InfoText };
        }
        finally { if (!fin) await tx.RollbackAsync(); }
    }

    /// <summary>
    /// Treats null as empty, trims, then cuts to max characters: "  abcdef " with max 3 gives
    /// "abc".
    /// </summary>
    private static string DbText(string value, int max) { var s = (value ?? string.Empty).Trim(); return s.Length <= max ? s : s[..max]; }
}
