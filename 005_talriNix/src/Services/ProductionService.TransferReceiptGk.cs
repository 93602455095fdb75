/*
 * Posts the general-ledger and repricing entries for a production transfer received into a
 * warehouse, and builds the line list for a production transfer document.
 * AddTransferReceiptGkAsync runs inside the caller's transaction: it appends receipt rows to an
 * existing journal and, when selling prices change, also creates a repricing document with its own
 * item rows and ledger rows, all numbered after the journal's current highest row.
 * GetMaterialFlowLinesAsync opens its own connection and reads an order's production documents,
 * then its finished packages. It groups packaged items into box lines where the article has a box
 * code, and adds piece lines. It then passes the list through ApplyToProductionLinesAsync and
 * returns it sorted.
 */
using talriNix.Core;
using talriNix.Models;
using talriNix.Services;
using Microsoft.Data.SqlClient;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using ProductionFlowLine = talriNix.Models.ProductionFlowLine;

namespace talriNix.Services;

public sealed partial class ProductionService
{
  /// <summary>
  /// Only destination types M and V produce ledger or repricing rows; for any other type the totals
  /// stay zero and nothing is written, though both account lookups still run first.
  /// </summary>
  private async Task AddTransferReceiptGkAsync(SqlConnection cn, SqlTransaction tx, int journal, ProductionFlowRequest req, List<DestinationPriceChange> changes)
  {
    // Starts from the journal's highest row number, 0 for an empty journal, and every insert below
    // pre-increments it, so new rows continue the sequence (1, 2, 3 on an empty journal).
    int nextRbr;
    using (var cmd = new SqlCommand(
    "SELECT ISNULL(MAX(rbr),0) FROM GlavnaKnjiga WHERE brnal=@g",
    cn, tx))
    {
      cmd.Parameters.AddWithValue("@g", journal);
      nextRbr = Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    // The account list is read with RequireAcc at positions 5 (calculated margin) and 6
    // (calculated VAT) in both the receipt and repricing sections.
    var prodAccounts = await LoadProdAccountsAsync(cn, tx);

    var destAccount = await MaterialAccountingService.WarehouseAccountAsync(
        cn,
        tx,
        req.DestinationType,
        req.DestinationId
    );

    // Totals across all price changes, each product rounded to 2 decimals before it is added, so
    // the totals equal the sum of the rounded rows.
    decimal totalRucIncrease = 0m;
    decimal totalVatIncrease = 0m;

    foreach (var p in changes)
    {
      // Quantity is the sum over every selected request line for the item, while the old price
      // comes from the first such line; an item with no selected line makes First throw and abort
      // the transaction.
      decimal qty =
          req.Lines
              .Where(x =>
                      x.Odabrano &&
                      x.SifRob == p.Item)
              .Sum(x => x.Kolicina);

      // Nova cijena je PRODAJNA cijena SA PDV-om.
      decimal oldPrice =
          req.Lines
              .First(x =>
                      x.Odabrano &&
                      x.SifRob == p.Item)
              .Nc;
      decimal newPrice = p.NewPrice;

      // Strips VAT from the gross price, e.g. new price 117 at VatRate 17 gives 117 * 100 / 117 =
      // 100.
      decimal priceWithoutVat =
          newPrice * 100m / (100m + p.VatRate);

      // For M the margin total uses gross prices and VAT is tracked separately: qty 10, old 80,
      // new 117, VAT 17 gives margin 370 and VAT 170.
      if (req.DestinationType == "M")
      {
        totalRucIncrease +=
            Math.Round(qty * (newPrice - oldPrice), 2);

        totalVatIncrease +=
            Math.Round(qty * (newPrice - priceWithoutVat), 2);
      }
      else if (req.DestinationType == "V")
      {
        // For V only the net difference counts and VAT stays zero: the same numbers give 10 * (100
        // - 80) = 200.
        totalRucIncrease +=
            Math.Round(qty * (priceWithoutVat - oldPrice), 2);
      }
    }

    string type = req.DestinationType;

    if (type == "M" || type == "V")
    {
      // Prijem robe po novoj ukalkulisanoj prodajnoj vrijednosti.
      if (totalRucIncrease != 0m)
      {
        // The destination row carries the whole increase in the first amount argument; the margin
        // and VAT rows below carry the second, and their sum equals it (370 = 200 + 170 in the M
        // example), so the receipt balances.
        await InsertGkAnalyticAsync(
            cn,
            tx,
            journal,
            ++nextRbr,
            req.Datum,
            destAccount,
            req.DestinationType,
            req.DestinationId,
            totalRucIncrease,
            0m,
            "PRIJEM",
            "Prodajna vrijednost iznad NC"
        );
      }

      // Samo RUC razlika između stare NC robe i nove projektovane prodajne vrijednosti.
      decimal finalDelta = totalRucIncrease - totalVatIncrease;

      // Margin is what remains after VAT; for V the VAT total is zero, so it equals the whole
      // increase.
      if (finalDelta != 0m)
      {
        await InsertGkAnalyticAsync(
            cn,
            tx,
            journal,
            ++nextRbr,
            req.Datum,
            RequireAcc(prodAccounts, 5, "Ukalkulisani RUC"),
            req.DestinationType,
            req.DestinationId,
            0m,
            finalDelta,
            "PRIJEM",
            "RUC prijema prenosa"
        );
      }

      // Ukalkulisani PDV na cijelu projektovanu prodajnu vrijednost prijema.
      if (totalVatIncrease != 0m)
      {
        await InsertGkAnalyticAsync(
            cn,
            tx,
            journal,
            ++nextRbr,
            req.Datum,
            RequireAcc(prodAccounts, 6, "Ukalkulisani PDV"),
            req.DestinationType,
            req.DestinationId,
            0m,
            totalVatIncrease,
            "PRIJEM",
            "Ukalkulisani PDV prijema"
        );
      }
    }
    type = req.DestinationType;

    // Repricing uses each change's own Qty and old/new prices, not the request lines used for the
    // receipt above.
    if (type == "M" || type == "V")
    {
      // Nivelacija postojeće robe uvijek ide preko korektivnog nivelacijskog dokumenta.
      var changed = changes.Where(x => x.Qty != 0m && x.NewPrice != x.OldPrice).ToList();
      if (changed.Count > 0)
      {
        int nivelacijaRef;
        // UPDLOCK with HOLDLOCK keeps the read range locked until the transaction ends, so a
        // concurrent transaction computing the next number for the same object and document type
        // 30 waits instead of taking the same number.
        using (var cmd = new SqlCommand(
        "SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaNivelacijaDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=30",
        cn, tx))
        {
          cmd.Parameters.AddWithValue("@t", req.DestinationType);
          cmd.Parameters.AddWithValue("@s", req.DestinationId);
          nivelacijaRef = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        // The document is written already marked as posted in both flags, with the journal number
        // in the reference field (e.g. PROD-GK-512 for journal 512) linking it to these ledger
        // rows.
        using (var cmd = new SqlCommand(
        "INSERT RobaNivelacijaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,OPIS,POZIV,DATUMPOZIVA,KNJIZENO,KNJIZENO2,BRNALDOK,BRNALDOK2,NAPOMENA,SYNC) VALUES(@t,@s,30,@b,@d,N'Nivelacija uz proizvodni prenos',@p,@d,1,1,NULL,NULL,N'Povezana s prijemom proizvodnog prenosa',0)",
        cn, tx))
        {
          cmd.Parameters.AddWithValue("@t", req.DestinationType);
          cmd.Parameters.AddWithValue("@s", req.DestinationId);
          cmd.Parameters.AddWithValue("@b", nivelacijaRef);
          cmd.Parameters.AddWithValue("@d", req.Datum);
          cmd.Parameters.AddWithValue("@p", "PROD-GK-" + journal);
          await cmd.ExecuteNonQueryAsync();
        }

        // Repricing item rows are numbered from 1 within the new document, independently of the
        // journal row counter.
        int nivelacijaRbr = 0;
        decimal nivelacijaRucPlus = 0m;
        decimal nivelacijaVatPlus = 0m;

        foreach (var p in changed)
        {
          using (var cmd = new SqlCommand(
          "INSERT RobaNivelacijaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,NC,SCIJENA,NCIJENA) VALUES(@t,@s,30,@b,@r,@i,@q,@nc,@o,@n)",
          cn, tx))
          {
            cmd.Parameters.AddWithValue("@t", req.DestinationType);
            cmd.Parameters.AddWithValue("@s", req.DestinationId);
            cmd.Parameters.AddWithValue("@b", nivelacijaRef);
            cmd.Parameters.AddWithValue("@r", ++nivelacijaRbr);
            cmd.Parameters.AddWithValue("@i", p.Item);
            cmd.Parameters.AddWithValue("@q", p.Qty);
            cmd.Parameters.AddWithValue("@nc", p.Nc);
            cmd.Parameters.AddWithValue("@o", p.OldPrice);
            cmd.Parameters.AddWithValue("@n", p.NewPrice);
            await cmd.ExecuteNonQueryAsync();
          }

          // Example: Qty 5, old 100, new 117, VatRate 17 gives rucDelta 85.
          decimal rucDelta = Math.Round(p.Qty * (p.NewPrice - p.OldPrice), 2);

          // Despite the name, this is the VAT-free part of the value change, rounded: 85 * 100 /
          // 117 = 72.6496, rounded to 72.65.
          decimal priceWithoutPDV = Math.Round(rucDelta * 100m / (100m + p.VatRate), 2);

          // M books the gross change (85 in the example), V only its net part (72.65), and other
          // types add nothing.
          nivelacijaRucPlus +=
              req.DestinationType == "M"
                  ? rucDelta
                  : req.DestinationType == "V"
                      ? priceWithoutPDV
                      : 0m;

          // Only M carries VAT: 85 - 72.65 = 12.35.
          nivelacijaVatPlus +=
              req.DestinationType == "M"
                  ? rucDelta - priceWithoutPDV
                  : 0m;
        }

        // Repricing rows follow the receipt rows in the same journal, referenced as NIV- plus the
        // document number, and balance the same way: 85 = 72.65 + 12.35.
        if (nivelacijaRucPlus != 0m)
          await InsertGkAnalyticAsync(cn, tx, journal, ++nextRbr, req.Datum, destAccount, req.DestinationType, req.DestinationId, nivelacijaRucPlus, 0m, "NIV-" + nivelacijaRef, "Nivelacija postojeće zalihe");

        decimal nivelacijaRuc = nivelacijaRucPlus - nivelacijaVatPlus;

        if (nivelacijaRuc != 0m)
          await InsertGkAnalyticAsync(cn, tx, journal, ++nextRbr, req.Datum, RequireAcc(prodAccounts, 5, "RUC nivelacije"), req.DestinationType, req.DestinationId, 0m, nivelacijaRuc, "NIV-" + nivelacijaRef, "RUC nivelacije");

        // Ukalkulisani PDV nivelacije.
        if (nivelacijaVatPlus != 0m)
          await InsertGkAnalyticAsync(cn, tx, journal, ++nextRbr, req.Datum, RequireAcc(prodAccounts, 6, "PDV nivelacije"), req.DestinationType, req.DestinationId, 0m, nivelacijaVatPlus, "NIV-" + nivelacijaRef, "Ukalkulisani PDV nivelacije");
      }
    }
  }

  /// <summary>
  /// Builds lines for one order and one target type/object; an order with no matching rows yields
  /// an empty list, which is still passed to the apply step.
  /// </summary>
  internal async Task<List<ProductionFlowLine>> GetMaterialFlowLinesAsync(
    int? orderId,
    string? tip,
    int sifObj
)
  {
    var result = new List<ProductionFlowLine>();

    // No order means no lines; returns before any connection is opened.
    if (!orderId.HasValue)
      return result;

    var remaining = new Dictionary<int, decimal>();

    using var cn = DbFactory.Create();
    await cn.OpenAsync();

    // Reads production documents for the order that target this type and object; the ISNULL
    // defaults make unset targets match tip "" or object 0.
    string docQuery = @"
SELECT
    d.ProductionInventoryId,
    d.Koeficijent,
    ISNULL(d.ProducedQty,0) AS Proizvedeno,
    ISNULL(i.NazivProizvoda,'') AS Naziv,
    ISNULL(i.JedinicaMere,'kom') AS JM
FROM dbo.ProductionDocuments d
LEFT JOIN dbo.ProductionInventory i
  ON i.Id = d.ProductionInventoryId
WHERE d.OrderId = @orderId
  AND ISNULL(d.TargetTip,'') = @tip
  AND ISNULL(d.TargetSifObj,0) = @sifObj
";

    using (var cmd = new SqlCommand(docQuery, cn))
    {
      cmd.Parameters.AddWithValue("@orderId", orderId.Value);
      // A null tip defaults to V here and in the package destination filter below.
      cmd.Parameters.AddWithValue("@tip", tip ?? "V");
      cmd.Parameters.AddWithValue("@sifObj", sifObj);

      using var rd = await cmd.ExecuteReaderAsync();

      while (await rd.ReadAsync())
      {
        int inventoryId = Convert.ToInt32(rd["ProductionInventoryId"]);
        decimal koef = Convert.ToDecimal(rd["Koeficijent"]);
        decimal produced = Convert.ToDecimal(rd["Proizvedeno"]);
        string nazivProizvoda = rd["Naziv"]?.ToString() ?? "";
        string jmProizvoda = rd["JM"]?.ToString() ?? "";
        // Produced quantity times coefficient, e.g. 40 produced with coefficient 0.5 gives 20;
        // zero or negative results add no line.
        decimal qty = produced * koef;

        if (qty <= 0m)
          continue;

        remaining[inventoryId] =
            remaining.TryGetValue(inventoryId, out var cur)
                ? cur + qty
                : qty;

        // DOKUMENT ne dobija MULT, NIJE, ToHpo, StampParameters ni Namjena.
        // To su radni/proizvodni parametri i ostaju samo u WPROIZ worksheet-u.
        // Jedini dozvoljeni parametri za DOKUMENT je DoNotStock iz Barcode/NoStock dijaloga.
        string poruka = "Proizvodni prenos | " + nazivProizvoda;

        // Document lines start unselected with zero quantity and prices, so they carry only a
        // record quantity until other code fills them; a blank unit falls back to kom.
        result.Add(new ProductionFlowLine
        {
          Odabrano = false,
          SifRob = inventoryId,

          // DOKUMENT uvijek ide u evidencioni D stub (kol=0) sa koeficijentnom kolicinom u Pom.
          Kolicina = 0m,
          PomKolicina = qty,

          Cijena = 0m,
          Pdv = 0m,
          Nc = 0m,
          Knjizeno = false,

          Jm = string.IsNullOrWhiteSpace(jmProizvoda) ? "kom" : jmProizvoda,

          Porijeklo = 0,
          Parametri = 0,
          NParam = 0,
          KolicinaTezina = 0m,
          BrojKomadaKutija = 0m,
          PdvRate = 0m,
          StampParameters = "",
          AkcizaUkupno = 0m,
          Poruka = poruka,
          Namjena = null,
          RabatPosto = 0m,
          RabatUkupno = 0m

        });
      }
    }

    // Counts finished packages closed as TAG or MOVE so the grouped package query runs only when
    // at least one exists.
    int hasPackaging;
    using (var cmd = new SqlCommand(@"
SELECT COUNT(*)
FROM dbo.ProductionGpPackages WITH (READCOMMITTED)
WHERE OrderId = @orderId
  AND Status = N'ZAVRŠENO'
  AND AkcijaZatvaranja IN (N'TAG', N'MOVE')
", cn))
    {
      cmd.Parameters.AddWithValue("@orderId", orderId.Value);
      hasPackaging = Convert.ToInt32(cmd.ExecuteScalar());
    }

    var gpItems = new List<ProductionGpItem>();

    if (hasPackaging > 0)
    {
      // One row per package, item and the grouped barcode, name and mode values, with Qty and
      // DecreaseQty summed; the output barcode prefers the package label, then the line barcode,
      // the inventory barcode and finally the product code.
      string gpQuery = @"
SELECT
    pk.PackageNo,
    g.ProductionInventoryId,
    SUM(ISNULL(g.Qty,0)) AS Qty,
    SUM(ISNULL(g.DecreaseQty,0)) AS DecreaseQty,
    ISNULL(i.SifraProizvoda,'') AS SifraProizvoda,
    COALESCE(NULLIF(pk.BarcodeData,''), NULLIF(g.BarcodeData,''), NULLIF(i.BarkodBroj,''), NULLIF(i.SifraProizvoda,'')) AS BarcodeOut,
    ISNULL(i.NazivProizvoda,'') AS NazivProizvoda,
    ISNULL(NULLIF(g.ProductionMode,''), 'BARCODE') AS ProductionMode,
    ISNULL(NULLIF(g.ExplanationText,''), '') AS ExplanationText,
    CASE WHEN NULLIF(pk.BarcodeData,'') IS NOT NULL THEN 1 ELSE 0 END AS HasClosedLabel,
    ISNULL(NULLIF(pk.AkcijaZatvaranja,''), 'TAG') AS AkcijaZatvaranja,
    pk.DestinationTip,
    pk.DestinationSifObj

FROM dbo.ProductionGpPackages pk
JOIN dbo.ProductionGpLines g
  ON g.OrderId = pk.OrderId
 AND g.PackageNo = pk.PackageNo
LEFT JOIN dbo.ProductionInventory i
  ON i.Id = g.ProductionInventoryId

WHERE pk.OrderId = @orderId
  AND pk.Status = N'ZAVRŠENO'
  AND pk.AkcijaZatvaranja IN ('TAG','MOVE')

GROUP BY
    pk.PackageNo,
    pk.BarcodeData,
    pk.AkcijaZatvaranja,
    pk.DestinationTip,
    pk.DestinationSifObj,
    g.ProductionInventoryId,
    g.BarcodeData,
    i.BarkodBroj,
    i.SifraProizvoda,
    i.NazivProizvoda,
    g.ProductionMode,
    g.ExplanationText

ORDER BY pk.PackageNo, i.NazivProizvoda
";

      using (var cmd = new SqlCommand(gpQuery, cn))
      {
        cmd.Parameters.AddWithValue("@orderId", orderId.Value);

        using var rd = await cmd.ExecuteReaderAsync();

        while (await rd.ReadAsync())
        {
          string packageNo = rd["PackageNo"]?.ToString() ?? "";
          // These feed the destination filter: with tip V and sifObj 3, packages for V/0 and V/3
          // pass, while V/4 and any M package are skipped.
          string destinationTip = rd["DestinationTip"]?.ToString() ?? "";
          int destinationSifObj = Convert.ToInt32(rd["DestinationSifObj"]);


          // Zatvoreni GP paketi koji nisu evidentirani na izabranom lageru/VP ne smiju da ulaze u dokument.
          // Dokument je povratnica na izabrano skladište; paket sa destinacijom M ili drugim SifObj ostaje za drugi tok.
          if (destinationTip != (tip ?? "V") || (destinationSifObj != 0 && destinationSifObj != sifObj))
            continue;

          int inventoryId = Convert.ToInt32(rd["ProductionInventoryId"]);

          // Only what is left after decreases is transferred, e.g. 12 produced with 12 decreased
          // leaves 0 and the row is skipped.
          decimal qtyRemaining =
              Convert.ToDecimal(rd["Qty"]) -
              Convert.ToDecimal(rd["DecreaseQty"]);

          if (qtyRemaining <= 0m)
            continue;

          string barcode = rd["BarcodeOut"]?.ToString() ?? "";

          string sifra = rd["SifraProizvoda"]?.ToString() ?? "";

          string naziv = rd["NazivProizvoda"]?.ToString() ?? "";

          string hasLabelStr =
              rd["HasClosedLabel"]?.ToString() ?? "0";

          // A package counts as labelled when its own barcode field is non-empty; the query
          // returns this as 1 or 0.
          bool hasLabel = hasLabelStr == "1";

          string mode =
              rd["ProductionMode"]?.ToString() ?? "BARCODE";

          string explanation =
              rd["ExplanationText"]?.ToString() ?? "";

          string action =
              rd["AkcijaZatvaranja"]?.ToString() ?? "TAG";

          // U PT/proizvodni tok ulaze eksplicitno zatvoreni carinski paketi.
          // Razlika u odnosu na otvoren paket je samo ta što je sebestana cijena već obračunata kroz stopu CPV-a,
          // a PDV za paket i dalje ostaje PDV = 0.
          bool isCarinskiPaket = action == "TAG" && hasLabel;

          string poruka = "";

          // Set only for an M destination with a specific object, so with the default tip V it
          // stays empty.
          string serija =
              (destinationTip == "M" && destinationSifObj != 0)
                  ? "SECCIJA:" + destinationSifObj
                  : "";

          // Message is the package number, with " | explanation" appended when there is one, and
          // the customs prefix added after that.
          poruka = string.IsNullOrWhiteSpace(explanation)
              ? packageNo
              : packageNo + " | " + explanation;

          if (isCarinskiPaket)
          {
            poruka = "CARINSKI PAKET | " + poruka;
          }

          gpItems.Add(
              new ProductionGpItem
              {
                PackageNo = packageNo,
                ProductionInventoryId = inventoryId,
                QtyRemaining = qtyRemaining,
                BarcodeOut = barcode,
                Sifra = sifra,
                Naziv = naziv,
                HasClosedLabel = hasLabel,
                IsCarinskiPaket = isCarinskiPaket,
                ProductionMode = mode,
                ExplanationText = explanation,
                AkcijaZatvaranja = action,
                Serija = serija,
                Poruka = poruka
              });
        }
      }
    }

    // Paket sa kutijama iste artikle prodaje se kao kutija.
    // Ako se ista SifApi pojavi kao komad i kao kutija, spajamo ih u jednu kutijsku stavku.
    // Artikl bez kutijske veze ostaje komad.
    var apiCodes = gpItems
        .Select(x => x.Sifra)
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct()
        .ToArray();

    // Maps article code to box code; a null box code is stored as 0, and a duplicate article code
    // keeps the value of the last row read.
    var apiPackageMap = new Dictionary<string, int>();

    if (apiCodes.Length > 0)
    {
      // Builds one numbered parameter per distinct code, e.g. three codes give IN (@a0,@a1,@a2),
      // so no code is placed in the SQL text.
      string apiQuery = @"
SELECT
    SifApi,
    SifApiKut
FROM Artikl
WHERE SifApi IN (" + string.Join(",", apiCodes.Select((_, i) => "@a" + i)) + @")
";

      using var cmd = new SqlCommand(apiQuery, cn);

      for (int i = 0; i < apiCodes.Length; i++)
      {
        cmd.Parameters.AddWithValue(
            "@a" + i,
            apiCodes[i]
        );
      }

      using var rd = await cmd.ExecuteReaderAsync();

      while (await rd.ReadAsync())
      {
        string api = rd["SifApi"]?.ToString() ?? "";
        int apiKut = rd["SifApiKut"] == DBNull.Value ? 0 : Convert.ToInt32(rd["SifApiKut"]);

        if (!string.IsNullOrWhiteSpace(api))
          apiPackageMap[api] = apiKut;
      }
    }

    // Only items whose code maps to a positive box code are grouped; labelled and unlabelled,
    // customs and non-customs items of the same article form separate groups.
    var gpGroups = gpItems
        .Where(x => !string.IsNullOrWhiteSpace(x.Sifra) &&
                    apiPackageMap.TryGetValue(x.Sifra, out int pkg) &&
                    pkg > 0)
        .GroupBy(x => new
        {
          Package = apiPackageMap[x.Sifra],
          x.Sifra,
          x.HasClosedLabel,
          x.IsCarinskiPaket
        })
        .ToList();

    foreach (var g in gpGroups)
    {
      var first = g.First();

      // The box article is found through the cache by the box code as a string; a group whose box
      // code resolves to no positive id produces no line.
      int packageInventoryId =
          _cache.GetArtiklIdBySifraApi(
              g.Key.Package.ToString()
          );

      if (packageInventoryId <= 0)
        continue;

      decimal piecesPerBox;
      using (var cmd = new SqlCommand(
      "SELECT ISNULL(PAK,0) FROM Robe WHERE SIFROB=@s",
      cn))
      {
        cmd.Parameters.AddWithValue("@s", packageInventoryId);
        // Reads pieces per box from the box article; a missing row or null value gives 0, and the
        // group is then skipped, so there is no division by zero.
        piecesPerBox = Convert.ToDecimal(await cmd.ExecuteScalarAsync() ?? 0m);
      }

      if (piecesPerBox <= 0m)
        continue;

      // Box quantity is not rounded: 30 pieces at 12 per box gives 2.5 boxes. Only the packaging
      // lookups below round it, away from zero, to 3.
      decimal packageQty =
          g.Sum(x => x.QtyRemaining)
          / piecesPerBox;

      string barcode = string.Join(
          ",",
          g.Select(x => x.BarcodeOut)
           .Where(x => !string.IsNullOrWhiteSpace(x))
           .Distinct()
      );

      // Lists each contributing package number once, in first-seen order, for the line message.
      string packages = string.Join(
          ", ",
          g.Select(x => x.PackageNo)
           .Where(x => !string.IsNullOrWhiteSpace(x))
           .Distinct()
      );

      // The group line is preselected only for customs packages. Customs lines take their unit
      // from the box code and report no pieces per box. Other lines take unit and package name
      // from the box article's packaging for the rounded quantity.
      string poruka =
          g.Key.HasClosedLabel
          ? "DOKUMENT | ZATVORENI PAKET | " + packages
          : "DOKUMENT | " + packages;

      string mode =
          first.ProductionMode == "NSTMP"
          ? "NSTMP"
          : "BARCODE";

      string explanation =
          "Prijem paketa kutija iz razvoja robe";

      // DOKUMENT ne dobija MULT, NIJE, ToHpo, StampParameters ni Namjena.
      // To su radni/proizvodni parametri i ostaju samo u WPROIZ worksheet-u.
      // Jedini dozvoljeni parametri za DOKUMENT je DoNotStock iz Barcode/NoStock dijaloga.
      result.Add(
          new ProductionFlowLine
          {
            Odabrano = g.Key.IsCarinskiPaket,
            IsCarinskiPaket = g.Key.IsCarinskiPaket,
            SifRob = packageInventoryId,

            Kolicina = packageQty,

            Cijena = 0m,
            Pdv = 0m,
            Nc = 0m,
            Knjizeno = false,

            // Prvo pokušaj JM kutije artikla, npr. bot.
            // Ako ne postoji eksplicitni API amb, onda fallback na JM komada iz GP paketa.
            Jm =
                g.Key.IsCarinskiPaket
                    ? _cache.GetJmByWibSifra(
                        g.Key.Package.ToString()
                    )
                    : _cache.GetPackageAmbalaza(
                        packageInventoryId,
                        (int)Math.Round(
                            packageQty,
                            0,
                            MidpointRounding.AwayFromZero
                        ),
                        first.Naziv
                    ),

            Porijeklo = 0,
            Parametri = 0,
            NParam = 0,
            KolicinaTezina = 0,
            BrojKomadaKutija = g.Key.IsCarinskiPaket ? 0 : piecesPerBox,
            PdvRate = 0,
            StampParameters = "",
            AkcizaUkupno = 0,
            NazivPaketa =
                g.Key.IsCarinskiPaket
                    ? first.Naziv
                    : _cache.GetPackageAmbalaza(
                        packageInventoryId,
                        (int)Math.Round(
                            packageQty,
                            0,
                            MidpointRounding.AwayFromZero
                        ),
                        first.Naziv
                    ),
            Poruka = poruka,
            Namjena = null,
            RabatPosto = 0,
            RabatUkupno = 0,
            SifApi =
                g.Key.IsCarinskiPaket
                    ? g.Key.Package.ToString()
                    : g.Key.Sifra,

            DoNotStock = false,
          });
    }

    foreach (var g in gpItems)
    {
      // Adds a piece line for every package item except labelled, non-customs items whose article
      // has a positive box code. Unlabelled items and customs packages get a piece line here even
      // when a box line was built for them above.
      string apiKey = g.Sifra;
      // Zatvoreni paketi kutija već su grupisani po SifApi iznad i ulaze kao kutija.
      // Izuzetak: eksplicitni carinski paket ide odmah i komadno, sa PDV = 0.
      if (g.HasClosedLabel && !g.IsCarinskiPaket &&
          !string.IsNullOrWhiteSpace(apiKey) &&
          apiPackageMap.TryGetValue(apiKey, out int apiPacks) &&
          apiPacks > 0)
        continue;

      bool hasBarcode =
          !string.IsNullOrWhiteSpace(g.BarcodeOut);

      // Otvoreni paketi za ostale firmske G1 destinacije: barkod se knjiži
      // kao komad. DOKUMENT prenosa ide u evidencioni D stub (kol=0),
      // a kolicina komada ostaje u PomKolicina.
      // Carinski paketi idu odmah kao komad, bez TAG/MOVE i bez pakovanja, sa PDV = 0.
      bool dokumentQtyAsPom = hasBarcode || g.IsCarinskiPaket;

      // The message names only this item's package, with the closed-package marker when the
      // package carries a label and a customs prefix added on the line.
      string closedPieceLabel =
          g.HasClosedLabel
          ? "DOKUMENT | ZATVORENI PAKET | " + g.PackageNo
          : "DOKUMENT | " + g.PackageNo;

      // DOKUMENT ne dobija MULT, NIJE, ToHpo, StampParameters ni Namjena.
      // To su radni/proizvodni parametri i ostaju samo u WPROIZ worksheet-u.
      // Jedini dozvoljeni parametri za DOKUMENT je DoNotStock iz Barcode/NoStock dijaloga.
      result.Add(
          new ProductionFlowLine
          {
            Odabrano = g.IsCarinskiPaket,
            IsCarinskiPaket = g.IsCarinskiPaket,
            SifRob = g.ProductionInventoryId,

            // DOKUMENT uvijek ide u evidencioni D stub (kol=0) sa koeficijentnom kolicinom u Pom.
            Kolicina = 0m,
            PomKolicina = g.QtyRemaining,

            Cijena = 0m,
            Pdv = 0m,
            Nc = 0m,
            Knjizeno = false,

            Jm = g.IsCarinskiPaket ? _cache.GetArticleJmBySifraApi(g.Sifra) : _cache.GetArticleJmById(g.ProductionInventoryId),

            Porijeklo = 0,
            Parametri = 0,
            NParam = 0,
            KolicinaTezina = 0,
            BrojKomadaKutija = 0,
            PdvRate = 0,
            StampParameters = "",
            AkcizaUkupno = 0,
            Poruka = (g.IsCarinskiPaket ? "CARINSKI PAKET | " : "") + closedPieceLabel,
            Namjena = null,
            RabatPosto = 0,
            RabatUkupno = 0,
            SifApi = g.Sifra,
            DoNotStock = false,
          });
    }

    // Passes the whole list to the apply step on the same connection with no transaction, before
    // sorting.
    await EvidenciiInventuraRobasForPt.ApplyToProductionLinesAsync(
        result,
        cn,
        null
    );

    // Customs lines come first, then selected lines. Every line built in this method has Porijeklo
    // 0 and none sets SifApi to _INV_prva. Those two keys therefore only reorder lines whose
    // values differ after the apply call. The rest is ordered by origin, item and message.
    return result
      .OrderByDescending(x => x.IsCarinskiPaket)
      .ThenByDescending(x => x.Odabrano)
      .ThenBy(x => x.Porijeklo == 1000 ? 0 : 1)
      .ThenBy(x => x.SifApi == "_INV_prva" ? 1 : 0)
      .ThenBy(x => x.Porijeklo)
      .ThenBy(x => x.SifRob)
      .ThenBy(x => x.Poruka)
      .ToList();
  }
}
