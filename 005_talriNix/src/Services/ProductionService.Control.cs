/*
 * Builds read-only production reports as DataTables: planned quantities and values per finished
 * product and unit, a log of manufacturing postings, and a list of pass/fail consistency checks.
 * Each method opens its own connection from CreateConnection, runs one SQL text per result (or one
 * per check), and copies reader rows into the table. Date filters cover whole days, and a null
 * unitId turns off the unit filter through the @j IS NULL test.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public sealed partial class ProductionService
{
    
public async Task<DataTable> GetPlannedCostsAsync(DateTime from, DateTime to, int? unitId=null)
{
    var dt=new DataTable();
    // Rows are filled by position, so this caption order must match the SELECT column order below.
    foreach(var c in new[]{"Šifra GP","Gotov proizvod","Broj naloga","Plan kol.","Stvarno kol.","Planska vrijednost","Proizvodnja"}) dt.Columns.Add(c);
    await using var cn=CreateConnection();
    await cn.OpenAsync();
    // The upper bound is the day after to, so rows late on the last day are kept. Grouping by
    // product and unit name gives one row per product per unit, and COUNT(DISTINCT) counts an
    // order once even if it has several lines for that product.
    string sql="SELECT G.SifRobGP,G.NazivGP,COUNT(DISTINCT N.NalogID) BROJ,SUM(G.KolicinaPlanska) PLANIRANO,SUM(G.KolicinaStvarna) STV,SUM(G.PlanskaVrijednost) VRIJ,J.Naziv FROM ProizvodnjaNalogGP G JOIN ProizvodnjaNalog N ON N.NalogID=G.NalogID JOIN ProizvodnjaJedinica J ON J.JedinicaID=N.JedinicaID WHERE N.Datum>=@od AND N.Datum<DATEADD(day,1,@do) AND (@j IS NULL OR N.JedinicaID=@j) GROUP BY G.SifRobGP,G.NazivGP,J.Naziv ORDER BY G.NazivGP,J.Naziv";
    await using var cmd=new SqlCommand(sql,cn);
    cmd.Parameters.AddWithValue("@od",from.Date);
    cmd.Parameters.AddWithValue("@do",to.Date);
    // DBNull.Value is passed instead of null because SqlClient does not send a parameter whose
    // value is null, and the query would then fail.
    cmd.Parameters.AddWithValue("@j",unitId.HasValue?unitId.Value:DBNull.Value);
    await using var r=await cmd.ExecuteReaderAsync();
    while(await r.ReadAsync())
        dt.Rows.Add(r[0],r[1],r[2],r[3],r[4],r[5],r[6]);
    return dt;
}

public async Task<DataTable> GetManufacturingPostingLogAsync(
    DateTime from,
    DateTime to,
    int? unitId=null)
{
    var dt=new DataTable();
    foreach(var c in new[]{"Datum","Vrijeme","Log ID","Proizvodnja","HTTP poslana","Šifra GP","Gotov proizvod","Količina","Delta","BrDokGP","BrDokMatOut","Materijal pre","Materijal posle","Vrijednost MAT","Greška"}) dt.Columns.Add(c);
    await using var cn=CreateConnection();
    await cn.OpenAsync();
    // The inner join to the integration config drops log rows with no config entry. The LEFT JOIN
    // keeps rows whose product code has no ROBA match, with an empty name. Ties on timestamp are
    // ordered by ID, newest first.
    string sql="SELECT CAST(L.DatumLog AS date) Datum,CONVERT(time,L.DatumLog) Vrijeme,L.ProizvodnjaID,L.ManufacturingHttpMessageId,L.HttpUspjesno,L.GpSifra,R.NAZIVROB,L.Kolicina,L.Delta,L.BrDokGP,L.BrDokMatOut,L.KolMatPre,L.KolMatPosle,L.VrijMAT,L.PorukaGreske FROM ProizvodnjaKnjizenjaLog L JOIN ProizvodnjaIntegrationConfig C ON C.ProizvodnjaID=L.ProizvodnjaID LEFT JOIN ROBA R ON R.SIFRA=L.GpSifra WHERE L.DatumLog>=@od AND L.DatumLog<DATEADD(day,1,@do) AND (@j IS NULL OR C.JedinicaID=@j) ORDER BY L.DatumLog DESC,L.ID DESC";
    await using var cmd=new SqlCommand(sql,cn);
    cmd.Parameters.AddWithValue("@od",from.Date);
    cmd.Parameters.AddWithValue("@do",to.Date);
    cmd.Parameters.AddWithValue("@j",unitId.HasValue?unitId.Value:DBNull.Value);
    await using var r=await cmd.ExecuteReaderAsync();
    while(await r.ReadAsync())
        dt.Rows.Add(r[0],r[1],r[2],r[3],r[4],r[5],r[6],r[7],r[8],r[9],r[10],r[11],r[12],r[13],r[14]);
    return dt;
}

public async Task<DataTable> ProductionControlAsync()
{
    var dt=new DataTable();
    foreach(var c in new[]{"Status","Kontrola","Detalj"}) dt.Columns.Add(c);
    await using var cn=CreateConnection();
    await cn.OpenAsync();

    // Count and Add share the single open connection, so each check is awaited before the next one
    // starts.
    async Task<int> Count(string sql)
    {
        await using var cmd=new SqlCommand(sql,cn);
        // The COUNT(*) result is converted from the scalar object to int.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    async Task Add(string name,string sql,string detail)
    {
        int n=await Count(sql);
        // For example, three closed orders missing a document give the row GRESKA, the check name
        // and "naloga bez kompletne veze: 3".
        dt.Rows.Add(n==0?"OK":"GRESKA",name,detail+": "+n);
    }

    await Add("Zatvoreni nalozi imaju MAT/GP/GK dokument",
        "SELECT COUNT(*) FROM ProizvodnjaNalog WHERE Status='ZATVOREN' AND (BrDokMat IS NULL OR BrDokGP IS NULL OR BrNalGK IS NULL)",
        "naloga bez kompletne veze");
    // The -0.0005 threshold ignores rounding residue: a quantity of -0.0003 passes, while -0.001
    // is counted.
    await Add("Nema negativnog lagera materijala",
        "SELECT COUNT(*) FROM MaterijalKolicina WHERE KOLICINA<-0.0005",
        "stavki sa negativnim stanjem");
    await Add("Nema negativnog lagera robe/GP",
        "SELECT COUNT(*) FROM RobaKolicina WHERE KOLICINA<-0.0005",
        "stavki sa negativnim stanjem");
    await Add("Knjižene robne/GP fakture imaju GK",
        "SELECT COUNT(*) FROM RobaDokument WHERE TIPDOK=101 AND KNJIZENO<>0 AND BRNALDOK IS NULL",
        "faktura bez GK naloga");
    await Add("Knjižene fakture materijala imaju GK",
        "SELECT COUNT(*) FROM DokumentMaterijal WHERE TIPDOK=101 AND KNJIZENO<>0 AND BRNALDOK IS NULL",
        "faktura materijala bez GK naloga");
    // The expected KIF invoice number is built as TIPOBJ, SIFOBJ, "/101-", BRDOK. With TIPOBJ 'K',
    // SIFOBJ 15 and BRDOK 42 it is 'K15/101-42', and only an exact string match counts.
    await Add("Robne/GP fakture imaju KIF",
        "SELECT COUNT(*) FROM RobaDokument D WHERE D.TIPDOK=101 AND D.KNJIZENO<>0 AND NOT EXISTS(SELECT 1 FROM KufKifKartica K WHERE K.TIP='I' AND K.BRFAK=D.TIPOBJ+CAST(D.SIFOBJ AS varchar(20))+'/101-'+CAST(D.BRDOK AS varchar(20)))",
        "faktura bez KIF zapisa");
    await Add("Fakture materijala imaju KIF",
        "SELECT COUNT(*) FROM DokumentMaterijal D WHERE D.TIPDOK=101 AND D.KNJIZENO<>0 AND NOT EXISTS(SELECT 1 FROM KufKifKartica K WHERE K.TIP='I' AND K.BRFAK=D.TIPMAG+CAST(D.MAGID AS varchar(20))+'/101-'+CAST(D.BRDOK AS varchar(20)))",
        "faktura materijala bez KIF zapisa");
    // ISNULL treats a missing fiscal flag as not fiscalized and a missing fiscal number as zero.
    await Add("Fiskalizovani robni računi imaju fiskalni broj",
        "SELECT COUNT(*) FROM RobaDokument WHERE TIPDOK=101 AND ISNULL(FISKAL,0)<>0 AND ISNULL(FISKRACUN,0)=0",
        "fiskalizovanih računa bez broja");

    return dt;
}
}
