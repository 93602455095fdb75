/*
 * Posts a production order in one serializable transaction. It issues the actual material
 * quantities from the unit's material warehouse at their stored average price. It adds
 * recipe-based extra costs grouped by account. It receives the finished goods into the unit's
 * goods object at an allocated cost, updating a weighted average. It then writes a journal that
 * debits and credits a work-in-progress account, links both documents to it and closes the order.
 * Access, status, validation, unit lookup and table checks run before the transaction opens. Any
 * exception inside rolls everything back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using talriNix.Models;
using Microsoft.Data.SqlClient;
using talriNix.Shared.Security;

namespace talriNix.Services
{
    public sealed partial class ProductionService
    {
        /// <summary>
        /// confirmShortage is only handed to InventoryIssuePolicy, whose CheckAsync is later given
        /// each material's stock and issued quantity.
        /// </summary>
        public async Task LockOrderAsync(ProductionOrder n, Func<string, bool>? confirmShortage = null)
        {
            await ModuleAccess.DemandAsync("Materijalno", RightAction.Edit);
            var policy = new InventoryIssuePolicy(confirmShortage);
            // An order that is already closed or posted is rejected before any connection or
            // transaction is opened.
            if (n.Status == "ZATVOREN" || n.Knjizeno) throw new InvalidOperationException("Nalog je već zatvoren/knjižen.");
            ProductionCostMath.Validate(n);
            // The unit record supplies every warehouse, object, document-type and partner code
            // used by the inserts below; an unknown JedinicaId stops the posting here.
            await EnsureSchemaAsync(); var jed = (await GetUnitsAsync(false)).FirstOrDefault(x => x.JedinicaId == n.JedinicaId); if (jed == null) throw new InvalidOperationException("Proizvodna jedinica nije pronađena.");
            await using var cn = CreateConnection(); await cn.OpenAsync(); await EnsureGpPriceSchemaAsync(cn);
            // Both groups of material and goods tables are checked before the transaction begins,
            // so a missing table fails without any partial write.
            if (!await TableExistsAsync(cn, "DokumentMaterijal") || !await TableExistsAsync(cn, "KarticaMaterijala") || !await TableExistsAsync(cn, "MaterijalKolicina")) throw new InvalidOperationException("Stare MFC materijalne tabele nisu pronađene.");
            if (!await TableExistsAsync(cn, "RobaDokument") || !await TableExistsAsync(cn, "RobaKartica") || !await TableExistsAsync(cn, "RobaKolicina")) throw new InvalidOperationException("Stare MFC robne tabele nisu pronađene.");
            // Serializable isolation, together with the UPDLOCK/HOLDLOCK reads below, keeps the
            // stock rows that were read locked until commit, so two postings cannot both read the
            // same stock and then both subtract from it.
            await using var tr = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                // These five calls run before any document is written; the snapshot in posting is
                // needed again by CompleteAsync at the end.
                await ProductionPostingJournal.CheckPeriodAsync(cn, tr, n.Datum);
                await LockOpenOrderAsync(cn,tr,n.NalogId);
                await CheckOrderIdentityAsync(cn,tr,n);
                var posting=await SnapshotOrderAsync(cn,tr,n,jed);
                await SaveActualsInsideAsync(cn,tr,n);

                // Material document type 81 is numbered within the material warehouse; matDoc is
                // reused for the card rows, the posted flag update and the order's BrDokMat.
                int matDoc = await NextDocAsync(cn, tr, "DokumentMaterijal", "TIPMAG", jed.TipMagMaterijal, "MAGID", jed.MagIdMaterijal, 81);
                await using(var m=new SqlCommand("INSERT DokumentMaterijal(TIPMAG,MAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,OPIS,POZNABR,POZDATUM,KNJIZENO,NAPOMENA,TIPPROM,PROMETID,TIPODG,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PLACENO,PDV,FISKRACUN) VALUES(@tm,@mi,@td,@bd,@tk,@ki,@dt,@op,@pz,@dt,1,@nap,NULL,NULL,NULL,0,NULL,NULL,NULL,0,0,0)",cn,tr)){
                    // TIPKOM takes the first character of the unit type; appending "P" makes an
                    // empty type give "P" instead of failing in Substring.
                    m.Parameters.AddWithValue("@tm",jed.TipMagMaterijal);m.Parameters.AddWithValue("@mi",jed.MagIdMaterijal);m.Parameters.AddWithValue("@td",81);m.Parameters.AddWithValue("@bd",matDoc);m.Parameters.AddWithValue("@tk",(jed.TipRadneJedinice+"P").Substring(0,1));m.Parameters.AddWithValue("@ki",jed.SifRadneJedinice);m.Parameters.AddWithValue("@dt",n.Datum);m.Parameters.AddWithValue("@op",$"Proizvodni nalog P-{n.BrNalog}");m.Parameters.AddWithValue("@pz",$"P-{n.BrNalog}");m.Parameters.AddWithValue("@nap",n.Napomena??"");await m.ExecuteNonQueryAsync();
                }
                int matItem=0;decimal materialCost=0;
                // Lines with zero or negative actual quantity are skipped entirely: no stock
                // check, card row or cost.
                foreach(var m0 in n.Materijal.Where(x=>x.KolicinaStvarna>0))
                {
                    // EnsureSourceAsync still sees the order's old price, because Cijena is
                    // overwritten only after the stock row is read.
                    await InventoryIssuePolicy.EnsureSourceAsync(cn,tr,true,jed.TipMagMaterijal,jed.MagIdMaterijal,m0.MatId,m0.Cijena,m0.TipMat);

                    decimal stanje=0,srednja=0;
await using(var q=new SqlCommand(
"SELECT KOLICINA,CIJENA FROM MaterijalKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m",cn,tr))
{
    q.Parameters.AddWithValue("@tm",jed.TipMagMaterijal);
    q.Parameters.AddWithValue("@mi",jed.MagIdMaterijal);
    q.Parameters.AddWithValue("@t",m0.TipMat);
    q.Parameters.AddWithValue("@m",m0.MatId);

    await using(var r=await q.ExecuteReaderAsync())
    {
        if(await r.ReadAsync())
        {
            stanje=Convert.ToDecimal(r[0]);
            srednja=Convert.ToDecimal(r[1]);
        }
        else
        {
            // A material with no stock row in this warehouse aborts the whole posting through the
            // rollback below.
            throw new InvalidOperationException(
                $"Materijal {m0.MatId} nema stanje u skladištu {jed.TipMagMaterijal}/{jed.MagIdMaterijal}.");
        }
    }
}

// The policy check runs before any write for this material, so a rejected shortage leaves its
// stock untouched.
await policy.CheckAsync(
    cn,
    tr,
    jed.TipMagMaterijal,
    jed.MagIdMaterijal,
    $"{m0.MatId} - {m0.Naziv}",
    stanje,
    m0.KolicinaStvarna);

// Cost uses the warehouse average price, not the planned price, and each line is rounded before
// summing; e.g. 12.5 × 3.1234 = 39.0425 becomes 39.04.
decimal iznos=Math.Round(m0.KolicinaStvarna*srednja,2);materialCost+=iznos;
m0.Cijena=srednja;

// The order line keeps the price it was actually issued at, both in memory and in the table.
await using(var u=new SqlCommand(
    "UPDATE ProizvodnjaNalogMaterijal SET Cijena=@c WHERE NalogID=@id AND Rbr=@r",
    cn,
    tr))
{
    u.Parameters.AddWithValue("@c",srednja);
    u.Parameters.AddWithValue("@id",n.NalogId);
    u.Parameters.AddWithValue("@r",m0.Rbr);
    await u.ExecuteNonQueryAsync();
}

// Card rows are numbered 1, 2, 3… in the order issued lines are processed, with MULT -1 and FC set
// to the same average price.
await using(var kk=new SqlCommand(
    "INSERT KarticaMaterijala(TIPMAG,MAGID,TIPDOK,BRDOK,RBR,TIPMAT,MATID,KOLICINA,CIJENA,VRIJEDNOST,MULT,FC) VALUES(@tm,@mi,@td,@bd,@r,@t,@m,@q,@c,@v,-1,@c)",
    cn,
    tr))
{
    kk.Parameters.AddWithValue("@tm",jed.TipMagMaterijal);
    kk.Parameters.AddWithValue("@mi",jed.MagIdMaterijal);
    kk.Parameters.AddWithValue("@td",81);
    kk.Parameters.AddWithValue("@bd",matDoc);
    kk.Parameters.AddWithValue("@r",++matItem);
    kk.Parameters.AddWithValue("@t",m0.TipMat);
    kk.Parameters.AddWithValue("@m",m0.MatId);
    kk.Parameters.AddWithValue("@q",m0.KolicinaStvarna);
    kk.Parameters.AddWithValue("@c",srednja);
    kk.Parameters.AddWithValue("@v",iznos);
    await kk.ExecuteNonQueryAsync();
}

// Stock is reduced and the price is rewritten with the value just read, so an issue never changes
// the average.
await using(var upd=new SqlCommand(
    "UPDATE MaterijalKolicina SET KOLICINA=KOLICINA-@q,CIJENA=@c WHERE TIPMAG=@tm AND MAGID=@mi AND TIPMAT=@t AND MATID=@m",
    cn,
    tr))
{
    upd.Parameters.AddWithValue("@q",m0.KolicinaStvarna);
    upd.Parameters.AddWithValue("@c",srednja);
    upd.Parameters.AddWithValue("@tm",jed.TipMagMaterijal);
    upd.Parameters.AddWithValue("@mi",jed.MagIdMaterijal);
    upd.Parameters.AddWithValue("@t",m0.TipMat);
    upd.Parameters.AddWithValue("@m",m0.MatId);
    await upd.ExecuteNonQueryAsync();
}
                }
                // Extra costs are keyed by account code, ignoring case.
                var acc=new Dictionary<string,decimal>(StringComparer.OrdinalIgnoreCase);
                // Each recipe cost is scaled by actual output over recipe quantity; e.g. cost 200
                // for a recipe of 50, output 120 gives 480. NULLIF turns a zero recipe quantity
                // into NULL, which becomes 0 below.
                await using(var t=new SqlCommand("SELECT RTRIM(ISNULL(V.Konto,'')) Konto,\r\n       SUM(T.Iznos * G.KolicinaStvarna / NULLIF(R.Kolicina,0)) Iznos\r\nFROM ProizvodnjaNalogGP G\r\nJOIN talriNix_KPOpisExtra R ON R.SIFROB=G.ReceptID\r\nJOIN ProizvodnjaReceptTrosak T ON T.ReceptID=G.ReceptID\r\nJOIN ProizvodnjaVrstaTroska V ON V.VrstaID=T.VrstaID\r\nWHERE G.NalogID=@id AND G.KolicinaStvarna>0\r\nGROUP BY V.Konto",cn,tr))
                {
                    t.Parameters.AddWithValue("@id",n.NalogId);
                    await using(var r=await t.ExecuteReaderAsync())
                        while(await r.ReadAsync())
                        {
                            string key=r[0]?.ToString()?.Trim()??"";
                            decimal value=r.IsDBNull(1)?0:Convert.ToDecimal(r[1]);
                            // Zero sums are dropped, so an account whose costs net to zero gets no
                            // journal lines.
                            if(value!=0) acc[key]=acc.ContainsKey(key)?acc[key]+value:value;
                        }
                }
                // Extra costs are summed before rounding, then added to the already rounded
                // material cost to give the total to spread over finished goods.
                decimal extraCost=Math.Round(acc.Values.Sum(),2);
                decimal productionCost=Math.Round(materialCost+extraCost,2);

                // MFC transakcija: robni ulaz gotovih proizvoda.
                int robDoc=await NextDocAsync(cn,tr,"RobaDokument","TIPOBJ",jed.TipObjGp,"SIFOBJ",jed.SifObjGp,jed.TipDokGpUlaz);
                // The partner is ensured with the same TIPKOM/KOMITID values the goods document
                // header uses.
                await EnsureDocumentPartnerAsync(cn,tr,(jed.TipRadneJedinice+"P").Substring(0,1),jed.SifRadneJedinice);
                await using(var h=new SqlCommand("INSERT RobaDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,KNJIZENOPLACANJE,BRNALDOK,BRNALPLACANJA,DATUMPLACANJA,PDV,KORISNIK,KASA,UPLATA,FISKAL,FISKRACUN,SIFRABAT,LASTEDIT,SYNC) VALUES(@to,@so,@td,@bd,@dt,@tk,@ki,0,@dop,'',@dt,@dt,0,1,@op,0,0,@nap,0,NULL,NULL,NULL,0,NULL,NULL,NULL,0,0,0,0,0)",cn,tr)){
                    h.Parameters.AddWithValue("@to",jed.TipObjGp);h.Parameters.AddWithValue("@so",jed.SifObjGp);h.Parameters.AddWithValue("@td",jed.TipDokGpUlaz);h.Parameters.AddWithValue("@bd",robDoc);h.Parameters.AddWithValue("@dt",n.Datum);h.Parameters.AddWithValue("@tk",(jed.TipRadneJedinice+"P").Substring(0,1));h.Parameters.AddWithValue("@ki",jed.SifRadneJedinice);h.Parameters.AddWithValue("@dop",$"P-{n.BrNalog}");h.Parameters.AddWithValue("@op",$"Ulaz GP po nalogu P-{n.BrNalog}");h.Parameters.AddWithValue("@nap",n.Napomena??"");await h.ExecuteNonQueryAsync();
                }
                var producedGp=n.Proizvodi.Where(x=>x.KolicinaStvarna>0).ToList();
                // When nothing was actually produced, the material already issued in this
                // transaction is undone by the rollback.
                if(producedGp.Count==0) throw new InvalidOperationException("Nema stvarno proizvedene količine GP.");
                // gpAlloc is indexed like producedGp, so gpAlloc[iGp] is the share of production
                // cost for producedGp[iGp], weighted by planned value.
                var gpAlloc=ProductionCostMath.Allocate(productionCost,producedGp.Select(x=>x.PlanskaVrijednost).ToArray());
                int robItem=0;
                for(int iGp=0;iGp<producedGp.Count;iGp++)
                {
                    var gp=producedGp[iGp];
                    int robId;
                    await using(var gpCmd=new SqlCommand("SELECT SIFPROIZV FROM KPOpis WHERE SIFROB=@kp",cn,tr))
                    {
                        gpCmd.Parameters.AddWithValue("@kp",gp.SifRobGp);
                        object? produkt=await gpCmd.ExecuteScalarAsync();
                        // The GP code must map through KPOpis.SIFPROIZV to a positive goods code;
                        // NULL or a value of 0 or below is rejected.
                        if(produkt==null || produkt==DBNull.Value || Convert.ToInt32(produkt)<=0) throw new InvalidOperationException($"GP {gp.SifRobGp} - {gp.NazivGp} nema vezu KPOpis.SIFPROIZV -> Robe.SIFROB.");
                        robId=Convert.ToInt32(produkt);
                    }

await using(var rz=new SqlCommand("SELECT COUNT(*) FROM Robe WHERE SIFROB=@r",cn,tr){})
{
    rz.Parameters.AddWithValue("@r",robId);
    if(Convert.ToInt32(await rz.ExecuteScalarAsync())==0) throw new InvalidOperationException($"GP {gp.SifRobGp} je povezan sa Robe {robId}, ali taj Robe artikal ne postoji.");
}


                    decimal gpVr=gpAlloc[iGp];
                    // producedGp holds only quantities above zero, so this divides; e.g. 480 / 120
                    // gives a unit cost of 4.
                    decimal nc=gp.KolicinaStvarna==0?0:gpVr/gp.KolicinaStvarna;
                    decimal staraKol=0, staraNc=0, prodajnaCijena=0;bool postojiRob=false;
                    await using(var z=new SqlCommand("SELECT KOLICINA,NC,FC,CIJENA FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r",cn,tr))
                    {
                        z.Parameters.AddWithValue("@t",jed.TipObjGp);z.Parameters.AddWithValue("@s",jed.SifObjGp);z.Parameters.AddWithValue("@r",robId);
                        // A missing row leaves old quantity, cost and sale price at 0 and selects
                        // the insert branch below.
                        await using(var r=await z.ExecuteReaderAsync())if(await r.ReadAsync()){postojiRob=true;staraKol=Convert.ToDecimal(r[0]);staraNc=Convert.ToDecimal(r[1]);Convert.ToDecimal(r[2]);prodajnaCijena=Convert.ToDecimal(r[3]);}
                    }
                    await ValidateGpLinkUniqueAsync(cn,tr,gp.SifRobGp,robId);
                    var gpPrice=await ReadGpPriceAsync(cn,tr,gp.SifRobGp);
                    // A GP without a positive net price blocks posting even when the goods row
                    // already has a sale price.
                    if(gpPrice.Net<=0) throw new InvalidOperationException("GP "+gp.NazivGp+" nema prodajnu cijenu. Odredite je u šifrarniku GP prije knjiženja.");
                    // For object type "G" a missing sale price is filled from the GP gross price.
                    if(prodajnaCijena<=0 && jed.TipObjGp=="G") prodajnaCijena=gpPrice.Gross;
                    decimal novaKol=staraKol+gp.KolicinaStvarna;
                    // Weighted average rounded to 4 places; e.g. 100 at 5 plus 50 at 4 gives 700 /
                    // 150 = 4.6667.
                    decimal fc=novaKol==0?nc:Math.Round((staraKol*staraNc+gp.KolicinaStvarna*nc)/novaKol,4);
                    // The card row stores this receipt's unit cost nc in both FC and NC, not the
                    // new average.
                    await using(var rk=new SqlCommand("INSERT RobaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT) VALUES(@t,@s,@d,@b,@rr,@r,@q,@fc,@nc,@pc,0,1,0)",cn,tr)){
                        rk.Parameters.AddWithValue("@t",jed.TipObjGp);rk.Parameters.AddWithValue("@s",jed.SifObjGp);rk.Parameters.AddWithValue("@d",jed.TipDokGpUlaz);rk.Parameters.AddWithValue("@b",robDoc);rk.Parameters.AddWithValue("@rr",++robItem);rk.Parameters.AddWithValue("@r",robId);rk.Parameters.AddWithValue("@q",gp.KolicinaStvarna);rk.Parameters.AddWithValue("@fc",nc);rk.Parameters.AddWithValue("@nc",nc);rk.Parameters.AddWithValue("@pc",prodajnaCijena);await rk.ExecuteNonQueryAsync();
                    }
                    if(postojiRob)
{
    // NC and FC both take the new average; CIJENA is replaced only when it is 0 or below on a "G"
    // object.
    await using(var ru=new SqlCommand(
        "UPDATE RobaKolicina SET KOLICINA=@q,NC=@nc,FC=@fc,CIJENA=CASE WHEN CIJENA<=0 AND TIPOBJ='G' THEN @pc ELSE CIJENA END WHERE TIPOBJ=@t AND SIFOBJ=@s AND SIFROB=@r",
        cn,
        tr))
    {
        ru.Parameters.AddWithValue("@q",novaKol);
        ru.Parameters.AddWithValue("@nc",fc);
        ru.Parameters.AddWithValue("@fc",fc);
        ru.Parameters.AddWithValue("@pc",prodajnaCijena);
        ru.Parameters.AddWithValue("@t",jed.TipObjGp);
        ru.Parameters.AddWithValue("@s",jed.SifObjGp);
        ru.Parameters.AddWithValue("@r",robId);
        await ru.ExecuteNonQueryAsync();
    }
}
else
{
    // With no prior row, novaKol equals the produced quantity and fc equals nc.
    await using(var ru=new SqlCommand(
        "INSERT RobaKolicina(TIPOBJ,SIFOBJ,SIFROB,KOLICINA,FC,NC,CIJENA) VALUES(@t,@s,@r,@q,@nc,@nc,@pc)",
        cn,
        tr))
    {
        ru.Parameters.AddWithValue("@t",jed.TipObjGp);
        ru.Parameters.AddWithValue("@s",jed.SifObjGp);
        ru.Parameters.AddWithValue("@r",robId);
        ru.Parameters.AddWithValue("@q",novaKol);
        ru.Parameters.AddWithValue("@nc",fc);
        ru.Parameters.AddWithValue("@pc",prodajnaCijena);
        await ru.ExecuteNonQueryAsync();
    }
}
                }

                // The WIP account must be configured; matAcc belongs to the goods object and
                // magAcc to the material warehouse.
                var glavne=await LoadAutoAccountsAsync(cn,tr);
                string prod=RequireAutoAccount(glavne,PostingType.ProizvodnjaUToku,"Proizvodnja u toku / WIP");
                string matAcc=await MaterialAccountingService.WarehouseAccountAsync(cn,tr,jed.TipObjGp,jed.SifObjGp);
                string magAcc=await MaterialAccountingService.WarehouseAccountAsync(cn,tr,jed.TipMagMaterijal,jed.MagIdMaterijal);
                int gkBr=await NextGkAsync(cn,tr);

                await using(var h=new SqlCommand("INSERT OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,ODDOK,DODOK,NAPOMENA,SYNC) VALUES(@b,@d,@o,'PROD',@r,@r,@n,0)",cn,tr)){h.Parameters.AddWithValue("@b",gkBr);h.Parameters.AddWithValue("@d",n.Datum);h.Parameters.AddWithValue("@o",$"Proizvodnja P-{n.BrNalog} - {jed.Naziv}");h.Parameters.AddWithValue("@r",$"P-{n.BrNalog}");h.Parameters.AddWithValue("@n",n.Napomena??"");await h.ExecuteNonQueryAsync();}
                int gv=0;
                // Line numbers gv run 1, 2, 3… in insert order; each pair below has equal debit
                // and credit.
                await InsertGkAsync(cn,tr,gkBr,++gv,n.Datum,prod,materialCost,0,$"P-{n.BrNalog}","Utrošak materijala");
                await InsertGkAnalyticAsync(cn,tr,gkBr,++gv,n.Datum,magAcc,jed.TipMagMaterijal,jed.MagIdMaterijal,0,materialCost,$"P-{n.BrNalog}","Izlaz materijala");
                foreach(var kv in acc)
                {
                    // A blank account key only reaches here with a non-zero amount, and it aborts
                    // the posting.
                    if(string.IsNullOrWhiteSpace(kv.Key)) throw new InvalidOperationException("Vrsta troška proizvodnje nema definisano konto.");
                    decimal val=Math.Round(kv.Value,2);
                    await InsertGkAsync(cn,tr,gkBr,++gv,n.Datum,prod,val,0,$"P-{n.BrNalog}","Dodatni trošak proizvodnje");
                    await InsertGkAsync(cn,tr,gkBr,++gv,n.Datum,kv.Key,0,val,$"P-{n.BrNalog}","Raspored troška u proizvodnju");
                }
                // The goods object is debited with the full production cost and the WIP account is
                // cleared by the matching credit.
                await InsertGkAnalyticAsync(cn,tr,gkBr,++gv,n.Datum,matAcc,jed.TipObjGp,jed.SifObjGp,productionCost,0,$"P-{n.BrNalog}","Ulaz gotovih proizvoda");
                await InsertGkAsync(cn,tr,gkBr,++gv,n.Datum,prod,0,productionCost,$"P-{n.BrNalog}","Zatvaranje proizvodnje");
                // Both stock documents are marked posted and linked to journal gkBr.
                await using(var sm=new SqlCommand("UPDATE DokumentMaterijal SET BRNALDOK=@g,KNJIZENO=1 WHERE TIPMAG=@t AND MAGID=@m AND TIPDOK=@td AND BRDOK=@b",cn,tr)){sm.Parameters.AddWithValue("@g",gkBr);sm.Parameters.AddWithValue("@t",jed.TipMagMaterijal);sm.Parameters.AddWithValue("@m",jed.MagIdMaterijal);sm.Parameters.AddWithValue("@td",81);sm.Parameters.AddWithValue("@b",matDoc);await sm.ExecuteNonQueryAsync();}
                await using(var sr=new SqlCommand("UPDATE RobaDokument SET BRNALDOK=@g,KNJIZENO=1 WHERE TIPOBJ=@t AND SIFOBJ=@s AND TIPDOK=@td AND BRDOK=@b",cn,tr)){sr.Parameters.AddWithValue("@g",gkBr);sr.Parameters.AddWithValue("@t",jed.TipObjGp);sr.Parameters.AddWithValue("@s",jed.SifObjGp);sr.Parameters.AddWithValue("@td",jed.TipDokGpUlaz);sr.Parameters.AddWithValue("@b",robDoc);await sr.ExecuteNonQueryAsync();}
                // The order stores the journal number, both document numbers and productionCost,
                // and gets its closing time from the database server.
                await using(var p=new SqlCommand("UPDATE ProizvodnjaNalog SET Status='ZATVOREN',Knjizeno=1,BrNalGK=@g,BrDokMat=@m,BrDokGP=@p,StvarniTrosak=@s,DatumZatvaranja=sysdatetime() WHERE NalogID=@id",cn,tr)){p.Parameters.AddWithValue("@g",gkBr);p.Parameters.AddWithValue("@m",matDoc);p.Parameters.AddWithValue("@p",robDoc);p.Parameters.AddWithValue("@s",productionCost);p.Parameters.AddWithValue("@id",n.NalogId);await p.ExecuteNonQueryAsync();}
                await ProductionPostingJournal.CompleteAsync(cn,tr,posting,"RN",n.NalogId,n.Datum,gkBr);
                // The journal must balance before commit; if it does not, the exception rolls back
                // every document, stock change and journal line.
                await JournalBalanceGuard.AssertBalancedAsync(cn,tr,gkBr);
                await tr.CommitAsync();
            }
            catch(Exception){await tr.RollbackAsync();throw;}
        }
    }
}
