/*
 * Keeps per-document snapshots of stock rows in FinansLagerPrijeDokumenta so that unposting a
 * document can put RobaKolicina back, first refusing if a later posted document touched the same
 * article. It also links storno documents to their originals and copies matching price-level
 * documents with negated quantities. Margin settings are read, saved and checked per article, and
 * helpers serve returns of finished products (GP) into KPDokument. The remaining checks refuse
 * changes to production-linked documents and list stock shortages for outgoing documents. Every
 * helper taking a SqlConnection and SqlTransaction runs inside the caller's transaction.
 */
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;
namespace FinansWpf.Data;
public sealed partial class FinansRepository
{
    private static async Task ClearInventorySnapshotsAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
    {
        await using var cmd=new SqlCommand("DELETE FROM dbo.FinansLagerPrijeDokumenta WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);
        AddKey(cmd,d); await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Writes one snapshot per document and article, only if none exists yet, so repeated calls
    /// keep the stock as it was before the first one. The single-row derived table on the left of
    /// the LEFT JOIN makes a row appear even without stock: POSTOJAO is then 0 and all values 0.
    /// UPDLOCK,HOLDLOCK keeps the stock row, or its empty range, locked until the transaction ends.
    /// </summary>
    internal static async Task SaveInventorySnapshotAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,int article)
    {
        await using var cmd=new SqlCommand("IF NOT EXISTS(SELECT 1 FROM dbo.FinansLagerPrijeDokumenta WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd AND SIFROB=@r)\r\nINSERT dbo.FinansLagerPrijeDokumenta(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB,POSTOJAO,KOLICINA,FC,NC,CIJENA)\r\nSELECT @to,@so,@td,@bd,@r,CASE WHEN K.SIFROB IS NULL THEN 0 ELSE 1 END,\r\nISNULL(K.KOLICINA,0),ISNULL(K.FC,0),ISNULL(K.NC,0),ISNULL(K.CIJENA,0)\r\nFROM (SELECT @r SIFROB) A LEFT JOIN RobaKolicina K WITH(UPDLOCK,HOLDLOCK) ON K.SIFROB=A.SIFROB AND K.TIPOBJ=@to AND K.SIFOBJ=@so",cn,tr);
        AddKey(cmd,d); cmd.Parameters.AddWithValue("@r",article);
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Rows that existed before the document get their saved quantity and prices back. Rows with
    /// POSTOJAO=0 did not exist before, so they are deleted from RobaKolicina rather than zeroed.
    /// </summary>
    private static async Task RestoreInventorySnapshotsAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
    {
        await using var cmd=new SqlCommand("UPDATE K SET KOLICINA=S.KOLICINA,FC=S.FC,NC=S.NC,CIJENA=S.CIJENA\r\nFROM RobaKolicina K JOIN dbo.FinansLagerPrijeDokumenta S ON S.TIPOBJ=K.TIPOBJ AND S.SIFOBJ=K.SIFOBJ AND S.SIFROB=K.SIFROB\r\nWHERE S.TIPOBJ=@to AND S.SIFOBJ=@so AND S.TIPDOK=@td AND S.BRDOK=@bd AND S.POSTOJAO=1;\r\nDELETE K FROM RobaKolicina K JOIN dbo.FinansLagerPrijeDokumenta S ON S.TIPOBJ=K.TIPOBJ AND S.SIFOBJ=K.SIFOBJ AND S.SIFROB=K.SIFROB\r\nWHERE S.TIPOBJ=@to AND S.SIFOBJ=@so AND S.TIPDOK=@td AND S.BRDOK=@bd AND S.POSTOJAO=0;",cn,tr);
        AddKey(cmd,d); await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Looks for a snapshot with a higher ID, on the same object and article, that belongs to
    /// another posted document (KNJIZENO=1). Restoring past such a document would overwrite the
    /// stock values that document left behind. The first match by ID is reported and the operation
    /// stops with an exception.
    /// </summary>
    private static async Task EnsureNoNewerInventorySnapshotsAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
    {
        await using var cmd=new SqlCommand("SELECT TOP 1 N.TIPDOK,N.BRDOK,N.SIFROB\r\nFROM dbo.FinansLagerPrijeDokumenta S JOIN dbo.FinansLagerPrijeDokumenta N WITH(UPDLOCK,HOLDLOCK)\r\n ON N.TIPOBJ=S.TIPOBJ AND N.SIFOBJ=S.SIFOBJ AND N.SIFROB=S.SIFROB AND N.ID>S.ID\r\nJOIN RobaDokument D WITH(UPDLOCK,HOLDLOCK) ON D.TIPOBJ=N.TIPOBJ AND D.SIFOBJ=N.SIFOBJ AND D.TIPDOK=N.TIPDOK AND D.BRDOK=N.BRDOK\r\nWHERE S.TIPOBJ=@to AND S.SIFOBJ=@so AND S.TIPDOK=@td AND S.BRDOK=@bd AND ISNULL(D.KNJIZENO,0)=1\r\n AND NOT(N.TIPDOK=S.TIPDOK AND N.BRDOK=S.BRDOK) ORDER BY N.ID",cn,tr);
        AddKey(cmd,d); await using var rd=await cmd.ExecuteReaderAsync();
        if(await rd.ReadAsync()) throw new InvalidOperationException($"Artikal {rd.GetInt32(2)} ima kasnije knjižen dokument {rd.GetInt32(0)}-{rd.GetInt32(1)}. Prvo rasknjižite zavisni dokument.");
    }
    /// <summary>
    /// The existence check and the insert run in one batch under UPDLOCK,HOLDLOCK, so a second
    /// storno of the same original fails with error 51001 raised as a SqlException. The audit entry
    /// is then written in the same transaction.
    /// </summary>
    private static async Task LinkStornoInTransactionAsync(SqlConnection cn,SqlTransaction tr,RobniDokument original,RobniDokument storno)
    {
        await using var cmd=new SqlCommand("IF EXISTS(SELECT 1 FROM dbo.VezeDokumenata WITH(UPDLOCK,HOLDLOCK)\r\n WHERE IZVOR_TIPOBJ=@to AND IZVOR_SIFOBJ=@so AND IZVOR_TIPDOK=@td AND IZVOR_BRDOK=@bd AND VRSTAVEZE='STORNO')\r\n THROW 51001,N'Dokument je već storniran.',1;\r\nINSERT dbo.VezeDokumenata(IZVOR_TIPOBJ,IZVOR_SIFOBJ,IZVOR_TIPDOK,IZVOR_BRDOK,CILJ_TIPOBJ,CILJ_SIFOBJ,CILJ_TIPDOK,CILJ_BRDOK,VRSTAVEZE)\r\nVALUES(@to,@so,@td,@bd,@ct,@cs,@cd,@cb,'STORNO');",cn,tr);
        AddKey(cmd,original);
        cmd.Parameters.AddWithValue("@ct",storno.TipObj);cmd.Parameters.AddWithValue("@cs",storno.SifObj);cmd.Parameters.AddWithValue("@cd",storno.TipDok);cmd.Parameters.AddWithValue("@cb",storno.BrDok);
        await cmd.ExecuteNonQueryAsync();
        await DokumentAuditRepository.UpisiUTransakcijiAsync(cn,tr,original,Guid.NewGuid(),"STORNO","USPJEH ROBNO",$"Povezani obrnuti dokument {storno.TipObj}{storno.SifObj}/{storno.TipDok}-{storno.BrDok}",null);
    }
    /// <summary>
    /// Returns the number of the last price-level header created, or 0 when the original has no
    /// type 30 or 31 level documents.
    /// </summary>
    private static async Task<int> CloneStornoLevelsAsync(SqlConnection cn,SqlTransaction tr,RobniDokument original,RobniDokument storno,string reference)
    {
        // Matches are collected before any insert because the reader must be closed before further
        // commands run on this connection.
        var levels=new List<(int TipDok,int BrDok)>();
        await using(var query=new SqlCommand("SELECT TIPDOK,BRDOK FROM RobaNivelacijaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND POZIV=@p AND TIPDOK IN(30,31)",cn,tr))
        {
            AddKeyObj(query,original);
            // POZIV holds the original's reference in the form TipObj SifObj/TipDok-BrDok; for
            // example "M", 3, 1, 15 gives "M3/1-15".
            query.Parameters.AddWithValue("@p",$"{original.TipObj}{original.SifObj}/{original.TipDok}-{original.BrDok}");
            await using var rd=await query.ExecuteReaderAsync();
            while(await rd.ReadAsync()) levels.Add((Convert.ToInt32(rd[0]),Convert.ToInt32(rd[1])));
        }
        int last=0;
        foreach(var level in levels)
        {
            // Each source level gets its own new header for the storno, with the same TIPDOK and a
            // description naming the source level.
            last=await KreirajNivelacijaZaglavljeAsync(cn,tr,storno,level.TipDok,reference,$"STORNO NIVELACIJE {level.TipDok}-{level.BrDok}");
            // Lines are copied with their row numbers and prices kept and the quantity sign
            // flipped, so that 4 becomes -4, under the new header number.
            await using var copy=new SqlCommand("INSERT RobaNivelacijaKartica(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,NC,SCIJENA,NCIJENA)\r\nSELECT TIPOBJ,SIFOBJ,TIPDOK,@new,RBR,SIFROB,-KOLICINA,NC,SCIJENA,NCIJENA FROM RobaNivelacijaKartica\r\nWHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tr);
            copy.Parameters.AddWithValue("@new",last);copy.Parameters.AddWithValue("@to",original.TipObj);copy.Parameters.AddWithValue("@so",original.SifObj);copy.Parameters.AddWithValue("@td",level.TipDok);copy.Parameters.AddWithValue("@bd",level.BrDok);
            await copy.ExecuteNonQueryAsync();
        }
        return last;
    }
    /// <summary>
    /// Opens its own connection and passes no transaction to the shared contact reader.
    /// </summary>
    public async Task<string> UcitajMailKomitentaAsync(string tip,int sifra)
    {await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
     return await talriNix.Shared.Invoices.CustomerContact.ReadAsync(cn,tip,sifra,null);}
    /// <summary>
    /// Creates the margin settings table on first use; every margin read calls this first.
    /// </summary>
    private static async Task OsigurajMarzeAsync(SqlConnection cn)
    {using var c=new SqlCommand("IF OBJECT_ID('dbo.RobaMarzePostavke','U') IS NULL\r\nBEGIN\r\n CREATE TABLE dbo.RobaMarzePostavke(SIFROB int NOT NULL PRIMARY KEY,MINMARZA float NOT NULL DEFAULT 0,PREDLOZENA float NOT NULL DEFAULT 0);\r\nEND",cn);await c.ExecuteNonQueryAsync();}
    /// <summary>
    /// Returns (0,0,0) when the article is not in Robe; missing values on a found article also read
    /// as 0.
    /// </summary>
    public async Task<(double Min,double Nabavna,double Predlozena)> DajMarzeArtiklaAsync(int sifra)
    {await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await OsigurajMarzeAsync(cn);
     using var has=new SqlCommand("SELECT COL_LENGTH('dbo.Asortimani','MINMARZ')",cn);
     // COL_LENGTH yields NULL when MINMARZ is absent, and the query then selects the literal 0.
     // Only one of these two fixed texts is ever concatenated into the SQL.
     var nabavna=await has.ExecuteScalarAsync() is null or DBNull ? "0" : "ISNULL(A.MINMARZ,0)";
     using var c=new SqlCommand("SELECT ISNULL(M.MINMARZA,0),"+nabavna+",ISNULL(M.PREDLOZENA,0)\r\nFROM Robe R LEFT JOIN Asortimani A ON A.SIFASORT=R.ASORTIMAN LEFT JOIN dbo.RobaMarzePostavke M ON M.SIFROB=R.SIFROB WHERE R.SIFROB=@s",cn);
     c.Parameters.AddWithValue("@s",sifra);await using var rd=await c.ExecuteReaderAsync();
     return await rd.ReadAsync()? (Convert.ToDouble(rd[0]),Convert.ToDouble(rd[1]),Convert.ToDouble(rd[2])) : (0,0,0);}
    private static async Task SnimiMarzeAsync(SqlConnection cn,Roba r)
    {
        // Saves nothing unless both margins are set.
        if(!r.MinMarzaArtikla.HasValue || !r.PredlozenaMarza.HasValue) return;
        // The result of this call is discarded; it is made before the write, with 0 in the middle
        // position.
        MarzaArtikla.Odredi(r.MinMarzaArtikla.Value,0,r.PredlozenaMarza.Value);
        // Update-then-insert runs in its own transaction. SERIALIZABLE with UPDLOCK keeps two
        // concurrent saves for the same SIFROB from both inserting.
        using var c=new SqlCommand("SET XACT_ABORT ON; BEGIN TRANSACTION;\r\nUPDATE dbo.RobaMarzePostavke WITH(UPDLOCK,SERIALIZABLE) SET MINMARZA=@m,PREDLOZENA=@p WHERE SIFROB=@s;\r\nIF @@ROWCOUNT=0 INSERT dbo.RobaMarzePostavke(SIFROB,MINMARZA,PREDLOZENA) VALUES(@s,@m,@p);\r\nCOMMIT;",cn);
        c.Parameters.AddWithValue("@s",r.SifRob);c.Parameters.AddWithValue("@m",r.MinMarzaArtikla.Value);c.Parameters.AddWithValue("@p",r.PredlozenaMarza.Value);
        await c.ExecuteNonQueryAsync();
    }
    private async Task ProvjeriMinimalneMarzeAsync(RobniDokument d)
    {
        // Only document types 1 and 21 are checked. Documents with a PolovnoVozilo and those whose
        // Opis starts with "STORNO DOKUMENTA " are skipped.
        if ((d.TipDok!=1 && d.TipDok!=21) || d.PolovnoVozilo!=null ||
            (d.Opis??"").StartsWith("STORNO DOKUMENTA ",StringComparison.OrdinalIgnoreCase)) return;
        // Margins are read once per article, each read on a new connection, and then every line of
        // that article is checked against the policy.
        foreach(var grupa in d.Stavke.GroupBy(s=>s.SifRob))
        {
            var m=await DajMarzeArtiklaAsync(grupa.Key);
            var politika=MarzaArtikla.Odredi(m.Min,m.Nabavna,m.Predlozena);
            foreach(var s in grupa) politika.Provjeri(s.Nc,s.Cijena,s.PdvProc,s.SifRob);
        }
    }
    /// <summary>
    /// Requires exactly one KPOpis row whose SIFPROIZV is the given article. No row or more than
    /// one throws, and a NULL CIJENA reads as 0.
    /// </summary>
    private static async Task<(int Roba,double UlazCijena)> ReadUniqueGpReturnPriceAsync(SqlConnection cn,SqlTransaction tx,int roba)
    {
        await using var c=new SqlCommand("SELECT SIFROB,ISNULL(CIJENA,0) FROM dbo.KPOpis WITH(UPDLOCK,HOLDLOCK) WHERE SIFPROIZV=@r",cn,tx);
        c.Parameters.AddWithValue("@r",roba); await using var r=await c.ExecuteReaderAsync();
        if(!await r.ReadAsync()) throw new InvalidOperationException($"Artikal {roba} nema vezu s gotovim proizvodom. Povrat u GP skladište nije moguć.");
        var kp=Convert.ToInt32(r.GetValue(0)); var price=Convert.ToDouble(r.GetValue(1));
        if(await r.ReadAsync()) throw new InvalidOperationException($"Više GP koristi isti Robe artikal {roba}. Ispravite vezu u šifrarniku prije povrata, da se ne promijeni zaliha drugog GP.");
        return (kp,price);
    }
    private static async Task InsertGpReturnLegacyHeaderAsync(SqlConnection cn,SqlTransaction tx,RobniDokument source,int number,string reference)
    {
        // The header is written already posted (KNJIZENO=1) under TIPMAG 'G', with the source's
        // KomitId as MAGID. The source object is stored as the counterparty, and the reference
        // fills both POZNABR and NAPOMENA.
        await using var c=new SqlCommand("INSERT KPDokument(TIPMAG,MAGID,BRDOK,DATUM,TIPKOM,KOMITID,POZNABR,POZDATUM,KNJIZENO,OPIS,NAPOMENA,AUTOGEN,PLACENO,DATUMPLACANJA,BRNALDOK,BRNALPLACANJA,KNJIZENOPLACANJE,FISKAL,FISKRACUN,PDV)\r\nVALUES('G',@s,@b,@d,@t,@i,@v,@d,1,N'Povrat GP iz MP/VP',@v,NULL,0,NULL,NULL,NULL,0,0,0,0)",cn,tx);
        // Datum is cut to the day before storing.
        c.Parameters.AddWithValue("@s",source.KomitId);c.Parameters.AddWithValue("@b",number);c.Parameters.AddWithValue("@d",source.Datum.Date);c.Parameters.AddWithValue("@t",source.TipObj);c.Parameters.AddWithValue("@i",source.SifObj);c.Parameters.AddWithValue("@v",reference);
        await c.ExecuteNonQueryAsync();
    }
    private static async Task InsertGpReturnLegacyLineAsync(SqlConnection cn,SqlTransaction tx,int site,int number,int row,int kp,double quantity,double price,double nc)
    {
        // The same nc value fills both NC and STVARNACIJ.
        await using var c=new SqlCommand("INSERT KPDokumentKartica(TIPMAG,MAGID,BRDOK,RBR,SIFROB,KOLICINA,CIJENA,NC,STVARNACIJ) VALUES('G',@s,@b,@r,@k,@q,@p,@n,@n)",cn,tx);
        c.Parameters.AddWithValue("@s",site);c.Parameters.AddWithValue("@b",number);c.Parameters.AddWithValue("@r",row);c.Parameters.AddWithValue("@k",kp);c.Parameters.AddWithValue("@q",quantity);c.Parameters.AddWithValue("@p",price);c.Parameters.AddWithValue("@n",nc);
        await c.ExecuteNonQueryAsync();
    }
    internal static async Task EnsureNotProductionLinkedAsync(SqlConnection cn,SqlTransaction tx,RobniDokument d)
    {
        // A type 2 receipt on a 'G' object whose description starts with the automatic-receipt
        // text counts as linked and is refused.
        if(d.TipObj=="G" && d.TipDok==2)
        {
            await using var automatic=new SqlCommand("SELECT COUNT(*) FROM dbo.RobaDokument WHERE TIPOBJ='G' AND SIFOBJ=@s AND TIPDOK=2 AND BRDOK=@b AND OPIS LIKE 'AUTOMATSKI PRIJEM PRENOSA %'",cn,tx);
            automatic.Parameters.AddWithValue("@s",d.SifObj);automatic.Parameters.AddWithValue("@b",d.BrDok);
            if(Convert.ToInt32(await automatic.ExecuteScalarAsync()) > 0) throw new InvalidOperationException("GP prijem je povezan s povratom tip 56. Rasknjižite ili stornirajte izvorni MP/VP povrat zajedno s prijemom.");
        }
        await using var schema=new SqlCommand("SELECT OBJECT_ID('dbo.talriNix_ProizvodnjaVeza','U')",cn,tx);
        // When the link table does not exist in this database, no further check is made.
        var table=await schema.ExecuteScalarAsync(); if(table==null || table is DBNull) return;
        await using var c=new SqlCommand("SELECT COUNT(*) FROM dbo.talriNix_ProizvodnjaVeza WHERE Tabela='RobaDokument' AND Tip=@t AND Objekat=@s AND TipDok=@d AND Broj=@b",cn,tx);
        c.Parameters.AddWithValue("@t",d.TipObj);c.Parameters.AddWithValue("@s",d.SifObj);c.Parameters.AddWithValue("@d",d.TipDok);c.Parameters.AddWithValue("@b",d.BrDok);
        if(Convert.ToInt32(await c.ExecuteScalarAsync())>0) throw new InvalidOperationException("Dokument je dio povezanog proizvodnog/materijalnog prenosa. Rasknjižite ili stornirajte izvorni dokument u tom modulu, zajedno sa svim povezanim dokumentima.");
    }
    private async Task ProvjeriZalihuZaIzlazAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d,Func<string,bool>? potvrdiMinus)
    {
        // In Allow mode no stock is checked at all.
        var mode=(StockControlMode)await talriNix.Shared.Inventory.CompanyInventorySettings.ReadStockModeAsync(cn,tr,d.TipObj,d.SifObj);
        if(mode==StockControlMode.Allow) return;
        var shortages=new List<string>();
        await using var schema=new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Asortimani','BEZKOL') IS NULL THEN 0 ELSE 1 END",cn,tr);
        // The BEZKOL column is probed once per call; when it is absent, no article is exempt.
        var hasBezKol=Convert.ToInt32(await schema.ExecuteScalarAsync())!=0;
        foreach(var group in d.Stavke.GroupBy(s=>s.SifRob))
        {
            if(hasBezKol)
            {
                await using var exempt=new SqlCommand("SELECT COUNT(*) FROM Robe R JOIN Asortimani A ON A.SIFASORT=R.ASORTIMAN WHERE R.SIFROB=@sr AND ISNULL(A.BEZKOL,0)<>0",cn,tr);
                exempt.Parameters.AddWithValue("@sr",group.Key);
                if(Convert.ToInt32(await exempt.ExecuteScalarAsync())>0) continue;
            }
            // Quantities are summed per article, so two lines of 3 and 2 need 5; a total of zero
            // or less needs no stock.
            double required=group.Sum(s=>s.Kolicina); if(required<=0) continue;
            await using var cmd=new SqlCommand("SELECT ISNULL(KOLICINA,0) FROM RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND SIFROB=@sr",cn,tr);
            AddKeyObj(cmd,d); cmd.Parameters.AddWithValue("@sr",group.Key);
            // A missing stock row counts as stock 0; the row stays locked until the transaction
            // ends.
            var o=await cmd.ExecuteScalarAsync(); double stock=o==null||o is DBNull?0:Convert.ToDouble(o);
            // The 0.0005 tolerance absorbs rounding. Stock 4.9996 against 5 passes, since 5.0001
            // is not below 5, while stock 4.999 gives 4.9995 and is listed as a shortage.
            if(stock+0.0005<required) shortages.Add($"{group.Key} — {group.First().NazivRobe}: stanje {stock:N3}, izlaz {required:N3}, novo stanje {stock-required:N3}");
        }
        // The collected shortages, the mode and the confirmation callback are handed on to decide
        // the outcome.
        StockControlSettings.ValidateShortages(mode,shortages,potvrdiMinus);
    }
}
