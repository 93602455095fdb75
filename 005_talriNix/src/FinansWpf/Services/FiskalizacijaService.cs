/*
 * Sends a saved, posted invoice of document type 101 to the fiscal system chosen in the per-object
 * setting and records the result. The system is TRING over HTTP with XML, ESET RS/OFS over a JSON
 * REST call, or CONFIG/FPrint through a shared folder or a serial port. FiskalizujAsync is the
 * main path: it checks rights, enters the fiscal-device gate, rejects documents listed in
 * FinansVoziloDokument, and then works inside one serializable transaction. In that transaction it
 * claims the FinansFiskalniStatus row, marks it in progress, resolves the payment method, calls
 * the system-specific sender, and writes the fiscal number to both the status row and
 * RobaDokument. On failure it stores the error on the status row and rethrows. TestVezeAsync runs
 * a lighter reachability check against the same settings.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Xml.Linq;
using FinansWpf.Data;
using FinansWpf.Models;

namespace FinansWpf.Services;

public sealed class FiskalizacijaService
{
    /// <summary>
    /// One HttpClient shared by every instance and call; its 25-second timeout bounds each test and
    /// OFS request sent through it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Kept so FiskalizujAsync can open its own connections and transactions alongside those the
    /// repository opens.
    /// </summary>
    private readonly string _cs;
    private readonly FiskalizacijaRepository _repo;
    public FiskalizacijaService(string connectionString)
    {
        _cs=connectionString;
        _repo=new(connectionString);
    }
    public Task<FiskalnaPostavka> DajPostavkuAsync(string tipObj,int sifObj)=>_repo.DajPostavkuAsync(tipObj,sifObj);
    /// <summary>
    /// Every lookup and SQL statement here keys a document by the four values TipObj, SifObj,
    /// TipDok and BrDok.
    /// </summary>
    public Task<FiskalniStatusDokumenta> DajStatusAsync(RobniDokument d)=>_repo.DajStatusAsync(d.TipObj,d.SifObj,d.TipDok,d.BrDok);

    /// <summary>
    /// HTTP status codes, including errors, come back as text rather than exceptions; only missing
    /// settings, an unknown system or transport failures such as timeouts throw. In COM mode the
    /// port is not opened at all.
    /// </summary>
    public async Task<string> TestVezeAsync(FiskalnaPostavka p)
    {
        if(p.Sistem=="NEMA")return "Fiskalizacija je isključena.";
        if(p.Sistem=="TRING")
        {
            var url=(p.TringUrl??"").TrimEnd('/');
            if(string.IsNullOrWhiteSpace(url))throw new InvalidOperationException("Unesi Tring HTTP adresu.");
            using var resp=await Http.GetAsync(url+"/test");
            return $"TRING HTTP: {(int)resp.StatusCode} {resp.ReasonPhrase}";
        }
        if(p.Sistem=="ESET_RS")
        {
            var url=OfsBase(p);
            using var req=new HttpRequestMessage(HttpMethod.Get,url+"/api/invoices");
            if(!string.IsNullOrWhiteSpace(p.OfsApiKljuc))req.Headers.Add("Authorization","Bearer "+p.OfsApiKljuc.Trim());
            using var resp=await Http.SendAsync(req);
            return $"ESET RS / OFS: {(int)resp.StatusCode} {resp.ReasonPhrase}";
        }
        if(p.Sistem=="CONFIG")
        {
            if(string.Equals(p.ConfigNacin,"FOLDER",StringComparison.OrdinalIgnoreCase))
            {
                if(string.IsNullOrWhiteSpace(p.ConfigFolder))throw new InvalidOperationException("Unesi CONFIG/FPrint folder.");
                // CreateDirectory does nothing if the folder exists and throws if it cannot be
                // created, so reaching the return means the folder is there.
                Directory.CreateDirectory(p.ConfigFolder);
                return "CONFIG folder je dostupan.";
            }
            if(string.IsNullOrWhiteSpace(p.ConfigComPort))throw new InvalidOperationException("Unesi COM port.");
            return "CONFIG je podešen na "+p.ConfigComPort+". Veza će se potvrditi pri prvoj komandi.";
        }
        throw new InvalidOperationException("Nepoznat fiskalni sistem.");
    }

    /// <summary>
    /// When rucno is false, the device is contacted only if the setting has Automatski on;
    /// otherwise the stored status is returned unchanged.
    /// </summary>
    public async Task<FiskalniStatusDokumenta> FiskalizujAsync(RobniDokument d,bool rucno=false)
    {
        await UserAccess.DemandAsync(_cs,d.TipObj,d.SifObj,talriNix.Shared.Security.RightAction.Izmjena);
        // The gate handle is disposed only when the method returns, so it stays held across the
        // device call and all database writes.
        using var fiscalDevice=await talriNix.Services.FiscalDeviceGate.EnterAsync();
        await using(var guardCn=new Microsoft.Data.SqlClient.SqlConnection(_cs))
        {
            await guardCn.OpenAsync();
            // OBJECT_ID lets databases without the vehicle table pass, because the query then
            // returns 0; any matching row blocks fiscalization.
            await using var q=new Microsoft.Data.SqlClient.SqlCommand(
                "IF OBJECT_ID('dbo.FinansVoziloDokument','U') IS NOT NULL SELECT COUNT(*) FROM dbo.FinansVoziloDokument WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b ELSE SELECT 0",guardCn);
            q.Parameters.AddWithValue("@o",d.TipObj);q.Parameters.AddWithValue("@s",d.SifObj);q.Parameters.AddWithValue("@t",d.TipDok);q.Parameters.AddWithValue("@b",d.BrDok);
            if(Convert.ToInt32(await q.ExecuteScalarAsync())>0)
                throw new InvalidOperationException("Vozilo u posebnom postupku se ne šalje kroz običan fiskalni obračun na cijelu cijenu. Poseban TRING postupak još nije povezan.");
        }
        // These document checks run before the schema step and settings read, so a bad document
        // never reaches the device.
        if(d.TipDok!=101)throw new InvalidOperationException("Fiskalizacija je omogućena za račun TIP 101.");
        if(d.BrDok<=0)throw new InvalidOperationException("Račun prvo mora biti snimljen.");
        if(!d.Knjizeno)throw new InvalidOperationException("Račun prvo mora biti knjižen/završen.");
        // Runs before the settings read and before the raw SQL below that uses
        // FinansFiskalniStatus.
        await _repo.OsigurajShemuAsync();
        var p=await _repo.DajPostavkuAsync(d.TipObj,d.SifObj);
        // NEMA returns without creating or changing any status row.
        if(p.Sistem=="NEMA")return new FiskalniStatusDokumenta{Status="NIJE_POTREBNO",Sistem="NEMA"};
        if(!rucno&&!p.Automatski)return await _repo.DajStatusAsync(d.TipObj,d.SifObj,d.TipDok,d.BrDok);
        await using var cn=new Microsoft.Data.SqlClient.SqlConnection(_cs);
        await cn.OpenAsync();
        // Serializable isolation plus UPDLOCK,HOLDLOCK keeps the status row, or its key range when
        // absent, locked until commit or rollback. Two concurrent calls for one document therefore
        // cannot both read a non-FISKALIZIRAN status and both print.
        await using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            string status,postojeci;
            // Inserts a NIJE_FISKALIZIRAN row if none exists, so the following SELECT always
            // yields one row; ISNULL lets GetString(1) read an empty string when no number is
            // stored yet.
            await using(var q=new Microsoft.Data.SqlClient.SqlCommand(
                "IF NOT EXISTS(SELECT 1 FROM FinansFiskalniStatus WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd)\r\n" +
                "INSERT INTO FinansFiskalniStatus(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SISTEM,STATUS,DATUMPOKUSAJA) VALUES(@to,@so,@td,@bd,@sis,'NIJE_FISKALIZIRAN',SYSDATETIME());\r\n" +
                "SELECT STATUS,ISNULL(FISKALNIBROJ,'') FROM FinansFiskalniStatus WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd;",cn,tx))
            {
                q.Parameters.AddWithValue("@to",d.TipObj);q.Parameters.AddWithValue("@so",d.SifObj);q.Parameters.AddWithValue("@td",d.TipDok);q.Parameters.AddWithValue("@bd",d.BrDok);q.Parameters.AddWithValue("@sis",p.Sistem);
                await using(var r=await q.ExecuteReaderAsync())
                {
                    await r.ReadAsync();
                    status=r.GetString(0);postojeci=r.GetString(1);
                }
            }
            // An already fiscalized document returns its stored number without another device
            // call; the commit releases the locks.
            if(status=="FISKALIZIRAN"){await tx.CommitAsync();return new FiskalniStatusDokumenta{Status=status,FiskalniBroj=postojeci,Sistem=p.Sistem};}
            // Sets U_TOKU and clears the previous error before the device call; if anything later
            // fails, the catch block overwrites this with NEFISKALIZIRAN.
            await using(var q=new Microsoft.Data.SqlClient.SqlCommand("UPDATE FinansFiskalniStatus SET STATUS='U_TOKU',SISTEM=@sis,GRESKA='',DATUMPOKUSAJA=SYSDATETIME() WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tx))
            {q.Parameters.AddWithValue("@sis",p.Sistem);q.Parameters.AddWithValue("@to",d.TipObj);q.Parameters.AddWithValue("@so",d.SifObj);q.Parameters.AddWithValue("@td",d.TipDok);q.Parameters.AddWithValue("@bd",d.BrDok);await q.ExecuteNonQueryAsync();}
            // Reads the payment method on the same connection and transaction; only the resolved
            // name is used and the numeric id is discarded.
            var (_,nacin)=await DajNacinUplateUTxAsync(cn,tx,d);
            // The device call runs while the transaction holds its locks, so the lock time grows
            // with the call. The bounds are 25 s per OFS request, about 15 s of folder polling and
            // 15 s per serial read.
            var broj=p.Sistem switch{"TRING"=>await TringAsync(p,d,nacin),"CONFIG"=>await ConfigAsync(p,d,nacin),"ESET_RS"=>await EsetRsAsync(p,d,nacin),_=>throw new InvalidOperationException("Nepodržan fiskalni sistem: "+p.Sistem)};
            if(string.IsNullOrWhiteSpace(broj))throw new InvalidOperationException("Fiskalni uređaj nije vratio fiskalni broj.");
            // Legacy number example: "AB12-0345" has trailing digits "0345", which become 345.
            // "X12Y" has none, and an empty digit run or an int overflow gives 0.
            var legacy=IzvuciLegacyBroj(broj);
            // Both updates go in one batch inside the transaction, so the status row and
            // RobaDokument's FISKAL/FISKRACUN commit or roll back together.
            await using(var q=new Microsoft.Data.SqlClient.SqlCommand(
                "UPDATE FinansFiskalniStatus SET STATUS='FISKALIZIRAN',FISKALNIBROJ=@fb,GRESKA='',DATUMUSPJEHA=SYSDATETIME() WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd;\r\n" +
                "UPDATE RobaDokument SET FISKAL=1,FISKRACUN=@legacy WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd;",cn,tx))
            {q.Parameters.AddWithValue("@fb",broj);q.Parameters.AddWithValue("@legacy",legacy);q.Parameters.AddWithValue("@to",d.TipObj);q.Parameters.AddWithValue("@so",d.SifObj);q.Parameters.AddWithValue("@td",d.TipDok);q.Parameters.AddWithValue("@bd",d.BrDok);await q.ExecuteNonQueryAsync();}
            await tx.CommitAsync();
            // Set only after the commit succeeds, so the in-memory document never carries a number
            // that was rolled back.
            d.FiskRacun=legacy;
            // DatumUspjeha is local client time, while the stored DATUMUSPJEHA comes from
            // SYSDATETIME on the server.
            return new FiskalniStatusDokumenta{Status="FISKALIZIRAN",FiskalniBroj=broj,Sistem=p.Sistem,DatumUspjeha=DateTime.Now};
        }
        catch(Exception ex)
        {
            // legacy here only flags that recording the error failed. On success the commit
            // persists NEFISKALIZIRAN with the message cut to 950 characters. Otherwise a rollback
            // is attempted and its own failure is swallowed, and either way throw rethrows the
            // original exception with its stack trace.
            int legacy=0;
            try
            {
                await using(var q=new Microsoft.Data.SqlClient.SqlCommand("UPDATE FinansFiskalniStatus SET STATUS='NEFISKALIZIRAN',GRESKA=@g,DATUMPOKUSAJA=SYSDATETIME() WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",cn,tx))
                {q.Parameters.AddWithValue("@g",ex.Message.Length>950?ex.Message[..950]:ex.Message);q.Parameters.AddWithValue("@to",d.TipObj);q.Parameters.AddWithValue("@so",d.SifObj);q.Parameters.AddWithValue("@td",d.TipDok);q.Parameters.AddWithValue("@bd",d.BrDok);await q.ExecuteNonQueryAsync();await tx.CommitAsync();}
            }
            catch{legacy=1;}
            if(legacy==1)try{await tx.RollbackAsync();}catch{}
            throw;
        }
    }

    /// <summary>
    /// LEFT JOIN means an UPLATA id with no NacinUplate row yields a null name, which is rejected
    /// like a missing document or null UPLATA. The id and name are then resolved through
    /// FiscalPaymentMapping within the same transaction.
    /// </summary>
    private static async Task<(int Uplata,string Nacin)> DajNacinUplateUTxAsync(
        Microsoft.Data.SqlClient.SqlConnection cn,Microsoft.Data.SqlClient.SqlTransaction tx,RobniDokument d)
    {
        await using var c=new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT D.UPLATA,U.Naziv FROM dbo.RobaDokument D LEFT JOIN dbo.NacinUplate U ON U.UID=D.UPLATA " +
            "WHERE D.TIPOBJ=@to AND D.SIFOBJ=@so AND D.TIPDOK=@td AND D.BRDOK=@bd",cn,tx);
        c.Parameters.AddWithValue("@to",d.TipObj);c.Parameters.AddWithValue("@so",d.SifObj);c.Parameters.AddWithValue("@td",d.TipDok);c.Parameters.AddWithValue("@bd",d.BrDok);
        int id;
        string name;
        await using(var reader=await c.ExecuteReaderAsync())
        {
            if(!await reader.ReadAsync()||reader[0] is DBNull||reader[1] is DBNull)
                throw new InvalidOperationException("Dokument nema ispravan snimljen način plaćanja. Odaberite način plaćanja i snimite dokument.");
            id=Convert.ToInt32(reader[0]);
            name=Convert.ToString(reader[1])??"";
        }
        return(id,await talriNix.Shared.Fiscal.FiscalPaymentMapping.ResolveAsync(cn,tx,id,name));
    }

    private static int IzvuciLegacyBroj(string broj)
        =>int.TryParse(new string((broj??"").Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()),out var x)?x:0;

    private static string TringPlacanje(string n) => talriNix.Shared.Fiscal.FiscalPaymentMapping.Tring(n);
    private static string EsirPlacanje(string n) => talriNix.Shared.Fiscal.FiscalPaymentMapping.Ofs(n);

    /// <summary>
    /// TRING sends the operator login first and checks the reply with TringInvoice, so a rejected
    /// login stops before the invoice is printed. A blank operator becomes "0" and a null password
    /// becomes "0", but an empty password is sent empty.
    /// </summary>
    private static async Task<string> TringAsync(FiskalnaPostavka p,RobniDokument d,string nacin)
    {
        var url=(p.TringUrl??"").TrimEnd('/');
        if(string.IsNullOrWhiteSpace(url))throw new InvalidOperationException("TRING HTTP adresa nije podešena.");
        XNamespace xsi="http://www.w3.org/2001/XMLSchema-instance",xsd="http://www.w3.org/2001/XMLSchema";
        var op=new XElement("Operator",new XAttribute(XNamespace.Xmlns+"xsi",xsi),new XAttribute(XNamespace.Xmlns+"xsd",xsd),
            new XElement("BrojOperatora",string.IsNullOrWhiteSpace(p.TringOperator)?"0":p.TringOperator),
            new XElement("Lozinka",p.TringLozinka??"0"));
        Task<XElement> Pozovi(string komanda,XElement xml)
            =>talriNix.Shared.Fiscal.TringHttp.PostAsync(url,komanda,xml);
        // A non-VAT payer always gets "A"; for a VAT payer a rate of 17 gives "E", while 0 or
        // anything under 1 gives "K".
        string Stopa(double pdv)
            =>p.PdvObveznik?(pdv>=1?"E":"K"):"A";
        // The name is cut to 28 characters and the unit to 2. Invariant culture always writes "."
        // as the decimal point, and quantity keeps up to three decimals, so 1.5 gives "1.5" and 2
        // gives "2".
        XElement Stavka(RobnaStavka s)
            =>new XElement("RacunStavka",
                new XElement("artikal",
                    new XElement("Sifra",s.SifRob),
                    new XElement("Naziv",Skrati(s.NazivRobe,28)),
                    new XElement("JM",Skrati(s.Jmj,2)),
                    new XElement("Cijena",s.Cijena.ToString("0.00",Inv)),
                    new XElement("Stopa",Stopa(s.PdvProc)),
                    new XElement("Grupa",0),
                    new XElement("PLU",0)),
                new XElement("Kolicina",s.Kolicina.ToString("0.###",Inv)),
                new XElement("Rabat","0"));
        TringInvoice(await Pozovi("inicijalizacija",op),"TRING inicijalizacija");
        var stavke=new XElement("StavkeRacuna",d.Stavke.Select(Stavka));
        var rac=new XElement("RacunZahtjev",new XAttribute(XNamespace.Xmlns+"xsi",xsi),new XAttribute(XNamespace.Xmlns+"xsd",xsd),
            new XElement("BrojZahtjeva",d.BrDok),new XElement("VrstaZahtjeva",0),
            new XElement("NoviObjekat",stavke,
                new XElement("VrstePlacanja",new XElement("VrstaPlacanja",new XElement("Oznaka",TringPlacanje(nacin)),new XElement("Iznos","0"))),
                new XElement("Napomena",Skrati(d.Napomena,60)),new XElement("BrojRacuna",d.BrDok)));
        var rsp=await Pozovi("stampatifiskalniracun",rac);
        TringInvoice(rsp,$"TRING račun {d.BrDok}");
        // The fiscal number is read from the Odgovor whose Naziv is BrojFiskalnogRacuna; any
        // missing element yields "", which FiskalizujAsync turns into an exception.
        return rsp.Element("Odgovori")?.Elements("Odgovor").FirstOrDefault(o=>o.Element("Naziv")?.Value=="BrojFiskalnogRacuna")?.Element("Vrijednost")?.Value??"";
    }

    private static async Task<string> EsetRsAsync(FiskalnaPostavka p,RobniDokument d,string nacin)
    {
        if(string.IsNullOrWhiteSpace(p.OfsApiKljuc))throw new InvalidOperationException("ESET RS / OFS API ključ nije podešen.");
        // A non-payer with OfsLabelaNijeObveznik set gets that label for every rate; otherwise the
        // label is chosen by rate. A missing required label throws before any request is sent.
        string SaleLabel(double pdv)
        {
            if(!p.PdvObveznik && !string.IsNullOrWhiteSpace(p.OfsLabelaNijeObveznik))return p.OfsLabelaNijeObveznik;
            if(pdv>=1)return string.IsNullOrWhiteSpace(p.OfsLabelaPuna)?throw new InvalidOperationException("OFS labela za opću stopu nije podešena."):p.OfsLabelaPuna;
            return string.IsNullOrWhiteSpace(p.OfsLabelaOslobodjeno)?throw new InvalidOperationException("OFS labela za oslobođeno nije podešena."):p.OfsLabelaOslobodjeno;
        }
        // Line prices and totals are rounded to 2 decimals and quantities to 3. The payment amount
        // is rounded once over the unrounded sum of line values, not summed from the rounded line
        // totals.
        var saleItems=d.Stavke.Select(s=>new{name=s.NazivRobe,code=BarkodOfs(s),label=new[]{SaleLabel(s.PdvProc)},unitPrice=Math.Round(s.Cijena,2),quantity=Math.Round(s.Kolicina,3),totalAmount=Math.Round(s.Vrijednost,2)}).ToArray();
        var req=new{invoiceRequest=new{invoiceType="Normal",transactionType="Sale",
            payment=new[]{new{amount=Math.Round(d.Stavke.Sum(x=>x.Vrijednost),2),paymentType=EsirPlacanje(nacin)}},
            saleItems=saleItems,cashier="FinansWpf"}};
        var url=OfsBase(p)+"/api/invoices";
        using var msg=new HttpRequestMessage(HttpMethod.Post,url);
        msg.Headers.Add("Authorization","Bearer "+p.OfsApiKljuc.Trim());
        msg.Content=new StringContent(System.Text.Json.JsonSerializer.Serialize(req),Encoding.UTF8,"application/json");
        using var resp=await Http.SendAsync(msg);
        var body=await resp.Content.ReadAsStringAsync();
        // The response body goes into the message, so on failure the OFS error text reaches
        // GRESKA, truncated.
        if(!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"OFS ESIR odgovorio {(int)resp.StatusCode}: {body}");
        // An accepted request with an empty body still ends as NEFISKALIZIRAN, and the message
        // tells the operator to check the device before retrying.
        if(string.IsNullOrWhiteSpace(body))
            throw new InvalidOperationException("OFS je prihvatio zahtjev, ali nije vratio tijelo sa invoiceNumber. Provjeri račun na uređaju prije ponavljanja.");
        using var jdoc=System.Text.Json.JsonDocument.Parse(body);
        return jdoc.RootElement.TryGetProperty("invoiceNumber",out var n)?(n.GetString()??""):"";
    }

    private static string OfsBase(FiskalnaPostavka p)
        => "http://" + (string.IsNullOrWhiteSpace(p.OfsHost)?"127.0.0.1":p.OfsHost.Trim()) + ":" + (string.IsNullOrWhiteSpace(p.OfsPort)?"4566":p.OfsPort.Trim());

    /// <summary>
    /// Builds one Cbm header line carrying FirmaJib, or thirteen zeros when blank, then two lines
    /// per item and a total line and a closing line, all joined with CRLF.
    /// </summary>
    private static async Task<string> ConfigAsync(FiskalnaPostavka p,RobniDokument d,string nacin)
    {
        var linije=new List<string>();
        linije.Add(Cbm(48,string.IsNullOrWhiteSpace(p.FirmaJib)?"0000000000000":p.FirmaJib,"1","0000","1"));
        foreach(var s in d.Stavke)
        {
            linije.Add(Cbm(107,"2",CfgGrupa(s.PdvProc,ref p),s.SifRob.ToString(),s.Cijena.ToString("0.00",Inv),Skrati(s.NazivRobe,20)));
            linije.Add(Cbm(52,s.SifRob.ToString(),s.Kolicina.ToString("0.###",Inv)));
        }
        linije.Add(Cbm(53,Math.Round(d.Stavke.Sum(x=>x.Vrijednost),2).ToString("0.00",Inv)));
        linije.Add(Cbm(56));
        var tekst=string.Join("\r\n",linije);
        string odgovor=string.Equals(p.ConfigNacin,"FOLDER",StringComparison.OrdinalIgnoreCase)
            ?await ConfigFolderAsync(p.ConfigFolder,tekst)
            :await ConfigComAsync(p.ConfigComPort,tekst);
        if(string.IsNullOrWhiteSpace(odgovor))throw new InvalidOperationException("CONFIG/FPrint nije vratio odgovor.");
        // Takes the last all-digit token of at least three characters. "OK;12;004567" gives
        // "004567" because "12" is too short, and IzvuciLegacyBroj later turns it into 4567.
        var posljednji=odgovor.Split(new[]{',',';','\r','\n'},StringSplitOptions.RemoveEmptyEntries).LastOrDefault(x=>x.Trim().All(char.IsDigit)&&x.Trim().Length>=3)?.Trim();
        return string.IsNullOrWhiteSpace(posljednji)?throw new InvalidOperationException("CONFIG/FPrint nije vratio fiskalni broj: "+odgovor):posljednji;
    }

    /// <summary>
    /// The request and response file names share one millisecond timestamp, which pairs them.
    /// Polling runs 150 times at 100 ms, about 15 s. ASCII encoding writes any non-ASCII character,
    /// such as č, as '?'.
    /// </summary>
    private static async Task<string> ConfigFolderAsync(string folder,string tekst)
    {
        if(string.IsNullOrWhiteSpace(folder))throw new InvalidOperationException("CONFIG folder nije podešen.");
        Directory.CreateDirectory(folder);
        string stamp=DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
        string zahtjev=Path.Combine(folder,"zahtjev_48_"+stamp+".txt");
        string odgovor=Path.Combine(folder,"odgovor_48_"+stamp+".txt");
        await File.WriteAllTextAsync(zahtjev,tekst,Encoding.ASCII);
        // FPrint WIN obrađuje fajl-protokolom: upisuje odgovor pored zahtjeva. Ne čita se stari fajl.
        for(int i=0;i<150&&!File.Exists(odgovor);i++)await Task.Delay(100);
        if(!File.Exists(odgovor))throw new InvalidOperationException($"Nema odgovora od FPrint WIN u folderu '{folder}'. Provjeri šemu zahtjev/odgovor fajlova.");
        string odg=await File.ReadAllTextAsync(odgovor,Encoding.ASCII);
        // Delete failures are ignored, so a locked file cannot turn a received answer into an
        // error.
        try{File.Delete(zahtjev);File.Delete(odgovor);}catch{}
        return odg.Trim();
    }

    /// <summary>
    /// Opens the port at 9600 baud, 8N1, and writes each line with CRLF. Only the first reply line
    /// is read, and port errors other than a read timeout propagate unchanged. Task.Run keeps the
    /// blocking serial I/O off the caller's thread.
    /// </summary>
    private static async Task<string> ConfigComAsync(string port,string tekst)
    {
        if(string.IsNullOrWhiteSpace(port))throw new InvalidOperationException("CONFIG COM port nije podešen.");
        return await Task.Run(() => {
            using var sp = new System.IO.Ports.SerialPort(port,9600,System.IO.Ports.Parity.None,8,System.IO.Ports.StopBits.One){NewLine="\r\n",ReadTimeout=15000,WriteTimeout=15000};
            sp.Open();
            foreach(var x in tekst.Split(new[]{"\r\n"},StringSplitOptions.None))sp.WriteLine(x);
            try{return sp.ReadLine();}catch(TimeoutException){throw new InvalidOperationException("Fiskalni printer ("+port+") nije odgovorio.");}
        });
    }

    /// <summary>
    /// Null or empty gives ""; longer text is cut, so Skrati("Mlijeko",4) returns "Mlij".
    /// </summary>
    private static string Skrati(string s,int n) => string.IsNullOrEmpty(s)?"":(s.Length<=n?s:s[..n]);

    /// <summary>
    /// A barcode of 8 to 14 digits is sent as is; otherwise SifRob is left-padded with zeros, so
    /// 123 becomes "00000123", and anything longer than 14 characters is cut to 14.
    /// </summary>
    internal static string BarkodOfs(RobnaStavka s)
    {
        string code = (s.BarKod ?? "").Trim();
        if(code.Length is >= 8 and <= 14 && code.All(char.IsDigit))return code;
        string sifra=s.SifRob.ToString().PadLeft(8,'0');
        return sifra.Length>14?sifra[..14]:sifra;
    }

    internal static void TringInvoice(XElement x,string opis)
    {
        talriNix.Shared.Fiscal.TringHttp.EnsureOk(x,opis);
    }

    /// <summary>
    /// Any blank group setting falls back to "1"; the VAT-payer case picks the full or exempt group
    /// by the same rate threshold of 1.
    /// </summary>
    private static string CfgGrupa(double pdv,ref FiskalnaPostavka p)
    {
        if(p.PdvObveznik)
            return pdv>=1?(string.IsNullOrWhiteSpace(p.ConfigGrupaPuna)?"1":p.ConfigGrupaPuna):(string.IsNullOrWhiteSpace(p.ConfigGrupaOslobodjeno)?"1":p.ConfigGrupaOslobodjeno);
        return string.IsNullOrWhiteSpace(p.ConfigGrupaNijeObveznik)?"1":p.ConfigGrupaNijeObveznik;
    }

    /// <summary>
    /// Cbm(52,"7","2") gives "52,1,______,_,__;7;2;", while Cbm(56) gives "56,1,______,_,__;" with
    /// no extra separator.
    /// </summary>
    internal static string Cbm(int kod,params string[] a)
        => $"{kod},1,______,_,__;"+string.Join(";",a)+(a.Length>0?";":"");
}
